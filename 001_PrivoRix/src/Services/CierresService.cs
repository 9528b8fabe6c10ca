using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// Cierres de cuentas de planta: pago a trato y asientos de costo. Funcionan por el camino correcto:
/// el supervisor pide cerrar un período, el calculo queda CONGELADO en ese momento, y recien se
/// vuelve definitivo cuando alguien con el permiso de aprobar lo confirma con su clave.
///
/// Por que congelar los numeros y no recalcular al aprobar:
///   Los últimos días de un mes, los avances todavía están llegando. Si el aprobador revisa horas después
///   y los datos cambiaron, no está aprobando la misma cuenta que se le presentó. Lo que se liquida y se
///   contabiliza es exactamente lo que se le mostró a la hora de aprobar, y eso queda escrito.
///
/// Un cierre rechazado libera el período y se puede volver a pedir; el rechazado queda registrado.
public static class CierresService
{
    public sealed record Cierre(long Id, string Tipo, DateTime Desde, DateTime Hasta, string Estado,
        double Total, string Datos, string PedidoPor, string PedidoEn, string ResueltoPor, string ResueltoEn,
        string Comentario, string Sello)
    {
        /// <summary>
        /// Any type other than TRATOS is shown as production entries.
        /// </summary>
        public string TipoTxt => Tipo == CierresService.Tratos ? "Pago a trato" : "Asientos de producción";
        public string Periodo => $"{Desde:dd-MM-yyyy} al {Hasta:dd-MM-yyyy}";
        /// <summary>
        /// The seal is recomputed from the stored type, dates and frozen JSON, and compared as
        /// lowercase hex. Any change to one of those four fields, or to how they are formatted,
        /// makes it false.
        /// </summary>
        public bool SelloOk => Sello == CierresService.SelloDe(Tipo, Desde, Hasta, Datos);
    }

    public const string Tratos = "TRATOS";
    public const string Asientos = "ASIENTOS";
    public const string Pendiente = "PENDIENTE";
    public const string Aprobado = "APROBADO";
    public const string Rechazado = "RECHAZADO";
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
    /// <summary>
    /// Used both for the stored dates and inside the seal. Changing this format would break every
    /// existing seal.
    /// </summary>
    static string F(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    /// Sello de integridad: un hash de los datos congelados. Si alguien toca la base por fuera y cambia el
    /// total o la liquidación, el hash ya no calza y se nota al aprobar. No es seguridad contra alguien que
    /// además tenga acceso al fuente, es detección de manoseo casero, que es lo que pasa en la práctica.
    static string SelloDe(string tipo, DateTime desde, DateTime hasta, string datos) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{tipo}\u001f{F(desde)}\u001f{F(hasta)}\u001f{datos}"))).ToLowerInvariant();

    /// <summary>
    /// A null or empty filter means no filter. Ordering puts the newest periods first.
    /// </summary>
    public static List<Cierre> Lista(string? tipo = null, string? estado = null)
    {
        using var cn = Db.Open();
        return Db.Query(cn,
            "SELECT * FROM fabrica_cierres WHERE IFNULL(borrado,0) = 0 AND ($t = '' OR tipo = $t) AND ($e = '' OR estado = $e) ORDER BY desde DESC, id DESC",
            ("$t", tipo ?? ""), ("$e", estado ?? "")).Select(r => new Cierre(
                Convert.ToInt64(r["id"]), Convert.ToString(r["tipo"]) ?? "", DateTime.ParseExact(Convert.ToString(r["desde"])!, "yyyy-MM-dd", Inv),
                DateTime.ParseExact(Convert.ToString(r["hasta"])!, "yyyy-MM-dd", Inv), Convert.ToString(r["estado"]) ?? "",
                Convert.ToDouble(r["total"]), Convert.ToString(r["datos"]) ?? "",
                Convert.ToString(r["pedido_por"]) ?? "", Convert.ToString(r["pedido_en"]) ?? "",
                Convert.ToString(r["resuelto_por"]) ?? "", Convert.ToString(r["resuelto_en"]) ?? "",
                Convert.ToString(r["comentario"]) ?? "", Convert.ToString(r["sello"]) ?? "")).ToList();
    }

    /// El cierre aprobado o pendiente de ese tipo que se solapa con el período, o null; si hay uno aprobado, ese primero.
    /// Mientras exista, el período no se puede pedir de nuevo.
    public static Cierre? DelPeriodo(string tipo, DateTime desde, DateTime hasta)
        => Lista(tipo).Where(c => c.Estado != Rechazado && c.Desde <= hasta.Date && c.Hasta >= desde.Date)
                      .OrderByDescending(c => c.Estado == Aprobado).FirstOrDefault();

    /// <summary>
    /// When the full name is empty, the login name is used instead.
    /// </summary>
    static string Quien() => Session.NombreCompleto.Length > 0 ? Session.NombreCompleto : Session.Usuario;

    /// Pide un cierre: calcula en el momento, deja PENDIENTE y congela todo. Devuelve el id (0 si no se pudo) o el motivo.
    public static (long id, string? error) Pedir(string tipo, DateTime desde, DateTime hasta)
    {
        // Times are dropped so the overlap check and the seal work on whole days. The seal hashes
        // only the date, so a time part could never match it.
        desde = desde.Date; hasta = hasta.Date;
        if (hasta < desde) return (0, "La fecha final es anterior a la inicial.");
        // The overlap is inclusive at both ends. For example, 01-03 to 31-03 blocks a request for
        // 31-03 to 15-04. Rejected closings are ignored, which lets the period be requested again.
        var ya = DelPeriodo(tipo, desde, hasta);
        if (ya != null) return (0, ya.Estado == Aprobado
            ? $"Ese período ya está cerrado ({ya.Periodo}, aprobado por {ya.ResueltoPor})."
            : "Ya hay un cierre pendiente de aprobación (" + ya.Periodo + ").");

        string datos; double total;
        if (tipo == Tratos)
        {
            var lq = TratosService.Liquidar(desde, hasta);
            // This exact serialized string is what gets hashed and later deserialized for
            // reprinting. It must stay byte-for-byte as stored.
            datos = JsonSerializer.Serialize(lq);
            total = lq.Total;
            // The check comes after computing, because the empty case is only known once the
            // settlement has been calculated.
            if (lq.Operarios.Count == 0) return (0, "No hay nada que pagar a trato en ese período.");
        }
        else if (tipo == Asientos)
        {
            var ap = AsientosProduccionService.Calcular(desde, hasta);
            datos = JsonSerializer.Serialize(ap);
            total = ap.TotalDebe;
            if (ap.Lineas.Count == 0) return (0, "No hay asientos en ese período.");
            // An unbalanced entry set is never frozen, so a pending accounting closing always
            // balances when it is created.
            if (!ap.Cuadra) return (0, "Los asientos no cuadran: revísalos antes de cerrar.");
        }
        else return (0, "Ese tipo de cierre no existe.");

        using var cn = Db.Open();
        // The total column holds the amount rounded to whole pesos. The unrounded figures stay
        // inside the frozen data.
        Db.Execute(cn,
            @"INSERT INTO fabrica_cierres (tipo, desde, hasta, estado, total, datos, pedido_por, pedido_usuario, pedido_en, sello)
                         SELECT $t, $d, $h, 'PENDIENTE', $to, $da, $p, $pu, $en, $s
                         WHERE NOT EXISTS (SELECT 1 FROM fabrica_cierres WHERE IFNULL(borrado,0) = 0 AND tipo = $t
                                           AND estado <> 'RECHAZADO' AND desde <= $h AND hasta >= $d)",
            ("$t", tipo), ("$d", F(desde)), ("$h", F(hasta)), ("$to", Math.Round(total, 0)), ("$da", datos),
            ("$p", Quien()), ("$pu", Session.Usuario), ("$en", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv)),
            ("$s", SelloDe(tipo, desde, hasta, datos)));
        if (Db.Scalar<long>(cn, "SELECT changes()") == 0)
            return (0, "Ya hay un cierre pendiente o aprobado que se solapa con ese período.");
        // Read on the same connection as the INSERT, since the last inserted id is tracked per
        // connection.
        long id = Db.LastInsertId(cn);
        BitacoraPlanta.Anotar("Pidió un cierre", tipo == Tratos ? "Pago a trato" : "Contabilidad",
            $"{desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy}", "$" + total.ToString("#,##0", CultureInfo.GetCultureInfo("es-CL")) + " · espera aprobación");
        return (id, null);
    }

    /// Aprobar o rechazar, con la clave de quien aprueba; al rechazar el comentario es obligatorio.
    /// Quien lo pidió no puede aprobarse a sí mismo (a menos que sea el único usuario del sistema).
    public static string? Resolver(long id, bool aprobar, string usuario, string clave, string comentario)
    {
        // Deleted rows are filtered out by Lista, so a deleted closing is reported as no longer
        // existing.
        var c = Lista().FirstOrDefault(x => x.Id == id);
        if (c is null) return "Ese cierre ya no existe.";
        if (c.Estado != Pendiente) return "Ese cierre ya fue resuelto.";
        // The comment is required only when rejecting. Three characters after trimming is the
        // minimum.
        if (!aprobar && (comentario ?? "").Trim().Length < 3) return "Escribe por qué se rechaza (así quien lo pidió sabe qué corregir).";

        // The approver's password and the fab_aprobar permission are checked before any lookup of
        // who made the request.
        var err = Auth.VerificarPermiso(usuario, clave, "fab_aprobar");
        if (err != null) return err;

        string real; string pidioReal; long totalUsuarios;
        using (var cn = Db.Open())
        {
            // The login stored at request time is compared first. Rows without it fall back to
            // comparing the display name below.
            pidioReal = Db.Scalar<string>(cn, "SELECT pedido_usuario FROM fabrica_cierres WHERE id = $i", ("$i", id)) ?? "";
            // The approver's full name, or their login if they have none, is what gets recorded as
            // resuelto_por and in the log.
            real = Db.Scalar<string>(cn, "SELECT IFNULL(NULLIF(TRIM(nombre_completo),''), usuario) FROM usuarios WHERE usuario = $u AND borrado = 0", ("$u", usuario.Trim())) ?? usuario.Trim();
            // Only active, undeleted users count toward the "only user in the system" exception.
            totalUsuarios = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM usuarios WHERE borrado = 0 AND estado = 'Activo'");
        }
        // El que pidió no puede aprobarse a sí mismo, salvo que sea el único usuario del sistema (no hay nadie más que pueda hacerlo).
        bool mismoQuePidio = (pidioReal.Length > 0) ? pidioReal.Equals(usuario.Trim(), StringComparison.OrdinalIgnoreCase)
                                                     : real.Equals(c.PedidoPor, StringComparison.OrdinalIgnoreCase);
        // With a single active user, that user may approve their own request.
        if (mismoQuePidio && totalUsuarios > 1)
            return "Quien pidió el cierre no puede aprobarlo: tiene que hacerlo otra persona con permiso de aprobar.";

        // The seal is checked only after identity and permission, and before anything is written.
        // A rejection also needs a valid seal.
        if (!c.SelloOk) return "Los datos guardados de este cierre fueron alterados: no se puede aprobar. Pide el cierre de nuevo.";

        // The UPDATE only touches the row while it is still pending.
        using (var cn = Db.Open())
        {
            Db.Execute(cn,
                "UPDATE fabrica_cierres SET estado = $e, resuelto_por = $r, resuelto_en = $en, comentario = $c, updated_at = datetime('now','localtime') WHERE id = $i AND estado = 'PENDIENTE'",
                ("$e", aprobar ? Aprobado : Rechazado), ("$r", real), ("$en", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv)),
                ("$c", (comentario ?? "").Trim()), ("$i", id));
            if (Db.Scalar<long>(cn, "SELECT changes()") == 0) return "Ese cierre ya fue resuelto.";
        }
        BitacoraPlanta.Anotar(aprobar ? "Aprobó un cierre" : "Rechazó un cierre", c.Tipo == Tratos ? "Pago a trato" : "Contabilidad",
            c.Periodo, (aprobar ? "Firmado con su clave" : "Motivo: " + comentario.Trim()) + " · $" + c.Total.ToString("#,##0", CultureInfo.GetCultureInfo("es-CL")), real);
        return null;
    }

    /// El detalle de un cierre de pago a trato (lo que se le mostró al aprobador), para reimprimirlo.
    public static TratosService.Liquidacion? LiquidacionDe(Cierre c)
        => c.Tipo == Tratos ? JsonSerializer.Deserialize<TratosService.Liquidacion>(c.Datos) : null;

    public static AsientosProduccionService.Resultado? AsientosDe(Cierre c)
        => c.Tipo == Asientos ? JsonSerializer.Deserialize<AsientosProduccionService.Resultado>(c.Datos) : null;
}
