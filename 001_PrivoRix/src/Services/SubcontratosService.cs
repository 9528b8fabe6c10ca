using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// Los envíos a proveedor cuando una orden sale del taller para una etapa que se hace afuera
/// (pintura, cromado, tratamiento térmico). Al enviar, la etapa queda EN_CURSO hasta que el
/// trabajo vuelve.
public static class SubcontratosService
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    public const string Enviado = "ENVIADO";
    public const string Recibido = "RECIBIDO";

    /// Un envío: `proveedor_id` apunta a la tabla de proveedores.
    /// El nombre se conserva también como texto para que los informes no se rompan si después
    /// cambia la razón social o se borra la fila.
    public sealed record Subcontrato(long Id, long OrdenId, long Numero, string Cliente, long EtapaId, string Etapa,
        string Color, long? ProveedorId, string Proveedor, double Costo, DateTime Enviado, DateTime Comprometido,
        DateTime? Recibido, string Documento, string Estado, string Observacion)
    {
        public bool Abierto => Estado == SubcontratosService.Enviado;
        /// <summary>
        /// Only the dates count, so a job promised for the 10th and received on the 10th at 18:00
        /// is on time. While a job is still out, today stands in for the arrival date, so an open
        /// job becomes late once today passes the promised date.
        /// </summary>
        public bool Atrasado(DateTime hoy) => (Recibido?.Date ?? hoy.Date) > Comprometido.Date;
        /// <summary>
        /// Fractional days up to arrival, or up to now while the job is out. For example, sent at
        /// 08:00 and received at 20:00 the next day gives 1.5. Never negative if `ahora` is earlier
        /// than the send time.
        /// </summary>
        public double DiasFuera(DateTime ahora) => Math.Max(0, ((Recibido ?? ahora) - Enviado).TotalDays);
    }

    /// <summary>
    /// The name saved on the envío wins, and the supplier table is used only when that name is
    /// empty. Otherwise the result is ''.
    /// </summary>
    private const string Select = @"SELECT s.id, s.orden_id, o.numero, IFNULL(c.razon_social,'') AS cliente, s.etapa_id, IFNULL(e.nombre,'') AS etapa,
                                           IFNULL(e.color,'#7F8C8D') AS color, s.proveedor_id, COALESCE(NULLIF(s.proveedor,''), p.razon_social, '') AS proveedor,
                                           s.costo, s.enviado_en, s.comprometido_para, s.recibido_en, s.documento, s.estado, s.observacion
                                      FROM fabrica_subcontratos s JOIN produccion_ordenes o ON o.id = s.orden_id
                                      LEFT JOIN clientes c ON c.id = o.cliente_id LEFT JOIN fabrica_etapas e ON e.id = s.etapa_id
                                      LEFT JOIN proveedores p ON p.id = s.proveedor_id";

    private static string Ts(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);

    /// <summary>
    /// Null, DBNull or unparseable text gives null. Leer then turns that into today for the send
    /// and promised dates.
    /// </summary>
    private static DateTime? LeerTs(object? v) =>
        v is null || v is DBNull ? null
        : DateTime.TryParse(Convert.ToString(v, Inv), Inv, System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    private static Subcontrato Leer(Dictionary<string, object?> r)
    {
        var cliente = Convert.ToString(r["cliente"]);
        return new Subcontrato(
            Convert.ToInt64(r["id"]), Convert.ToInt64(r["orden_id"]), Convert.ToInt64(r["numero"]),
            cliente is { Length: > 0 } ? cliente : "Local (stock propio)",
            Convert.ToInt64(r["etapa_id"]), Convert.ToString(r["etapa"]) ?? "", Convert.ToString(r["color"]) ?? "#7F8C8D",
            r["proveedor_id"] is null ? null : Convert.ToInt64(r["proveedor_id"]),
            Convert.ToString(r["proveedor"]) ?? "", Convert.ToDouble(r["costo"]),
            LeerTs(r["enviado_en"]) ?? DateTime.Today, LeerTs(r["comprometido_para"]) ?? DateTime.Today, LeerTs(r["recibido_en"]),
            Convert.ToString(r["documento"]) ?? "", Convert.ToString(r["estado"]) ?? Enviado,
            Convert.ToString(r["observacion"]) ?? "");
    }

    /// Las etapas cuyo centro de trabajo es un servicio externo, con ese centro.
    public static Dictionary<long, IndustriaService.Centro> EtapasExternas(SqliteConnection cn)
    {
        var centros = IndustriaService.Centros(cn, false).Where(c => c.EsExterno).ToDictionary(c => c.Id, c => c);
        return IndustriaService.CentroDeEtapas(cn)
            .Where(kv => centros.ContainsKey(kv.Value)).ToDictionary(kv => kv.Key, kv => centros[kv.Value]);
    }

    public static Subcontrato? Abierto(SqliteConnection cn, long ordenId, long etapaId) =>
        Db.Query(cn, Select + " WHERE s.orden_id = $o AND s.etapa_id = $e AND s.estado = 'ENVIADO' AND IFNULL(s.borrado,0) = 0 ORDER BY s.id DESC LIMIT 1",
            ("$o", ordenId), ("$e", etapaId)).Select(Leer).FirstOrDefault();

    public static List<Subcontrato> DeOrden(SqliteConnection cn, long ordenId) =>
        Db.Query(cn, Select + " WHERE s.orden_id = $o AND IFNULL(s.borrado,0) = 0 ORDER BY s.enviado_en, s.id", ("$o", ordenId)).Select(Leer).ToList();

    /// Todos los envíos del período más, siempre, los que siguen abiertos aunque su fecha sea
    /// vieja: un trabajo que lleva meses afuera no puede desaparecer del listado por eso.
    public static List<Subcontrato> Lista(DateTime desde, DateTime hasta, bool soloAbiertos = false)
    {
        using var cn = Db.Open();
        // `estado = 'RECIBIDO'` sorts as 0/1, so open jobs come first, then by promised date. The
        // range compares the first 10 characters against yyyy-MM-dd and includes both ends.
        return Db.Query(cn, Select + @" WHERE IFNULL(s.borrado,0) = 0
                                          AND (s.estado = 'ENVIADO' OR ($ab = 0 AND substr(s.enviado_en,1,10) BETWEEN $d AND $h))
                                        ORDER BY s.estado = 'RECIBIDO', s.comprometido_para, s.id",
            ("$ab", soloAbiertos ? 1 : 0),
            ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)))
            .Select(Leer).ToList();
    }

    /// Con qué se precarga el diálogo: el proveedor y costo de la ficha del centro, y cuándo
    /// debería volver el por defecto.
    public static (long? ProveedorId, string Proveedor, double Costo, DateTime Comprometido) Sugerencia(long etapaId, DateTime? hoy = null)
    {
        using var cn = Db.Open();
        var hoyD = (hoy ?? DateTime.Today).Date;
        if (!EtapasExternas(cn).TryGetValue(etapaId, out var c))
            return (null, "", 0, hoyD.AddDays(1));
        // At least one day ahead, so a centre with 0 or negative days still suggests tomorrow.
        return (c.ProveedorId, c.Proveedor, c.CostoExterno, hoyD.AddDays(Math.Max(1, c.DiasExterno)));
    }

    public static long? ProveedorPorNombre(SqliteConnection cn, string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return null;
        // The name matches ignoring case and surrounding spaces, or the input matches the rut
        // exactly. Among several matches, active suppliers come first, then the lowest id.
        return Db.Query(cn, "SELECT id FROM proveedores WHERE lower(trim(razon_social)) = lower(trim($n)) OR (rut <> '' AND rut = trim($n)) ORDER BY activo DESC, id LIMIT 1",
            ("$n", nombre)).Select(r => (long?)Convert.ToInt64(r["id"])).FirstOrDefault();
    }

    /// El combo del diálogo se arma con los proveedores activos, no con una lista escrita a mano.
    public static List<string> NombresProveedores()
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT razon_social FROM proveedores WHERE activo = 1 AND trim(razon_social) <> '' ORDER BY razon_social")
            .Select(r => Convert.ToString(r["razon_social"]) ?? "").Distinct().ToList();
    }

    /// Manda la orden de trabajo al proveedor: registra el envío, deja `proveedor_id` apuntando
    /// a la fila del proveedor si existe, y pone la etapa EN_CURSO.
    public static (long SubcontratoId, string? Error) Enviar(long ordenId, long etapaId, string proveedor,
        double costo, DateTime vuelve, string documento = "", string observacion = "", DateTime? ahora = null)
    {
        var t = ahora ?? DateTime.Now;
        proveedor = (proveedor ?? "").Trim();
        if (proveedor.Length < 2) return (0, "Escribe o elige el proveedor que hace el trabajo.");
        if (costo < 0) return (0, "El costo no puede ser negativo.");
        // Only the date is checked, so a return date of today is accepted.
        if (vuelve.Date < t.Date) return (0, "La fecha en que vuelve no puede ser anterior a hoy.");

        using var cn = Db.Open();
        if (PerfilesFabricaService.EtapasDeOrden(cn, ordenId, FabricaService.Etapas(cn, true)).All(e => e.Id != etapaId))
            return (0, "Esta orden no pasa por esa etapa (no está en el camino de su perfil).");
        if (!EtapasExternas(cn).ContainsKey(etapaId))
            return (0, "Esa etapa no es un servicio externo: asígnale un centro de tipo «Servicio externo» en Industria → Centros de trabajo.");

        // Only one open envío per order and etapa, so the etapa cannot be sent out twice before it
        // comes back.
        var ya = Abierto(cn, ordenId, etapaId);
        if (ya is not null)
            return (0, $"Ya está en {ya.Proveedor} desde el {ya.Enviado:dd-MM-yyyy}: primero recíbela.");

        // The transaction covers putting the stage in progress and the insert. An early return
        // disposes it without Commit, which rolls back what PonerEnCurso wrote.
        using var tx = cn.BeginTransaction();
        var error = FabricaService.PonerEnCurso(cn, ordenId, etapaId, t);
        if (error is not null) return (0, error);

        var provId = ProveedorPorNombre(cn, proveedor);
        // The stored label is the supplier's current razón social when one matched, otherwise the
        // trimmed text that was typed.
        var renombre = provId is { } pid ? Db.Scalar<string>(cn, "SELECT razon_social FROM proveedores WHERE id = $p", ("$p", pid)) : null;
        // Si el proveedor existe, el rótulo es su razón social, no lo que tecleó.
        var rotulo = renombre ?? proveedor;

        Db.Execute(cn, @"INSERT INTO fabrica_subcontratos (orden_id, etapa_id, proveedor_id, proveedor, costo, enviado_en, comprometido_para, documento, estado, observacion, usuario_id)
                         VALUES ($o, $e, $p, $n, $c, $t, $v, $d, 'ENVIADO', $ob, $u)",
            ("$o", ordenId), ("$e", etapaId), ("$p", provId), ("$n", rotulo), ("$c", Math.Round(costo, 2)),
            ("$t", Ts(t)), ("$v", vuelve.ToString("yyyy-MM-dd", Inv)), ("$d", (documento ?? "").Trim()),
            ("$ob", (observacion ?? "").Trim()), ("$u", Session.UserId > 0 ? Session.UserId : null));
        // Read on the same connection before Commit, so it is the id of the row just inserted.
        var id = Db.LastInsertId(cn);
        tx.Commit();
        return (id, null);
    }

    /// Recibe el trabajo: marca el envío como recibido con la hora de llegada, guarda el costo
    /// final y suma la observación a la que ya tenía.
    public static string? Recibir(long id, double? costoFinal = null, string observacion = "", DateTime? ahora = null)
    {
        var t = ahora ?? DateTime.Now;
        if (costoFinal is < 0) return "El costo no puede ser negativo.";

        using var cn = Db.Open();
        var s = Db.Query(cn, Select + " WHERE s.id = $i AND IFNULL(s.borrado,0) = 0", ("$i", id)).Select(Leer).FirstOrDefault();
        if (s is null) return "Ese envío ya no existe.";
        // Only ENVIADO rows can be received, so receiving twice keeps the first arrival date.
        if (!s.Abierto) return $"Ya se recibió el {s.Recibido:dd-MM-yyyy}.";

        // Empty parts are dropped, so "a" plus "b" gives "a · b", and an empty new note leaves the
        // old one unchanged.
        var obs = string.Join(" · ", new[] { s.Observacion, (observacion ?? "").Trim() }.Where(x => x.Length > 0));
        Db.Execute(cn, @"UPDATE fabrica_subcontratos SET estado = 'RECIBIDO', recibido_en = $t, costo = $c, observacion = $ob,
                                    updated_at = datetime('now','localtime') WHERE id = $i",
            ("$t", Ts(t)), ("$c", Math.Round(costoFinal ?? s.Costo, 2)), ("$ob", obs), ("$i", id));

        // Sólo si la orden sigue PENDIENTE se da por terminada la etapa con la hora de recepción.
        if (Db.Scalar<string>(cn, "SELECT estado FROM produccion_ordenes WHERE id = $o", ("$o", s.OrdenId)) != "PENDIENTE")
            return null;
        var etapaId = s.EtapaId;
        var ordenId = s.OrdenId;
        // TerminarEtapa takes no connection, so this one is closed before the call. The receipt
        // update above is already written whether or not closing the stage then succeeds.
        cn.Close();
        return FabricaService.TerminarEtapa(ordenId, etapaId, saltar: false, ahora: t);
    }

    /// Borra un envío cargado por error.
    public static string? Quitar(long id)
    {
        using var cn = Db.Open();
        var s = Db.Query(cn, Select + " WHERE s.id = $i AND IFNULL(s.borrado,0) = 0", ("$i", id)).Select(Leer).FirstOrDefault();
        if (s is null) return "Ese envío ya no existe.";
        using var tx = cn.BeginTransaction();
        // The row is removed outright, not flagged in `borrado`.
        Db.Execute(cn, "DELETE FROM fabrica_subcontratos WHERE id = $i", ("$i", id));
        // Si la etapa quedó marcada EN_CURSO SOLO por este envío (ninguna sesión real), se
        // libera para no dejar el centro parado de por vida por un error de carga.
        if (s.Abierto)
            Db.Execute(cn, @"DELETE FROM fabrica_avance WHERE orden_id = $o AND etapa_id = $e AND estado = 'EN_CURSO'
                               AND NOT EXISTS (SELECT 1 FROM fabrica_tiempos t WHERE t.orden_id = $o AND t.etapa_id = $e)",
                ("$o", s.OrdenId), ("$e", s.EtapaId));
        tx.Commit();
        return null;
    }

    /// Resumen por proveedor y su desempeño: cuándo prometieron y cuándo volvió.
    public static List<PorProveedor> ResumenPorProveedor(IEnumerable<Subcontrato> envios, DateTime ahora) =>
        envios.GroupBy(s => s.Proveedor)
            .Select(g => new PorProveedor(g.Key, g.Count(), Math.Round(g.Sum(s => s.Costo)),
                Math.Round(g.Average(s => s.DiasFuera(ahora)), 1),
                ATiempo: g.Count(s => s.Recibido.HasValue && !s.Atrasado(ahora)),
                Recibidos: g.Count(s => s.Recibido.HasValue)))
            .OrderByDescending(p => p.Costo).ToList();

    public sealed record PorProveedor(string Proveedor, int Envios, double Costo, double DiasPromedio, int ATiempo, int Recibidos)
    {
        /// % de los que ya volvieron que vinieron en fecha (null si aún no ha vuelto ninguno).
        public double? PctATiempo => Recibidos > 0 ? ATiempo * 100.0 / Recibidos : null;
    }
}
