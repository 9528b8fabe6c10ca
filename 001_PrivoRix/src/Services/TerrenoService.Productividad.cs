using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Productividad en terreno:
/// <list type="bullet">
/// <item><c>terr_maestranza</c>: las órdenes de trabajo en taller, con sus horas HH y materiales cargados a la obra.</item>
/// <item><c>terr_maestranza_horas</c>: las horas HH de un operario en UNA orden con su valor/hora congelado al momento de
///     cargarlas.</item>
/// <item><c>terr_veh_km</c>: la cuenta por día de cada vehículo, imputable a una obra.</item>
/// </list></summary>
public static partial class TerrenoService
{
    // ===================== MAESTRANZA ======================
    // Órdenes de trabajo en taller: horas HH de un operario con su valor congelado y materiales cargados. Las órdenes
    // ANULADAS no cuentan.

    /// <summary>Empieza una hora de maestranza en una orden abierta, con el valor HH del trabajador congelado al cargarla.
    /// Un trabajador tiene a lo más una hora en curso.</summary>
    public static string? EmpezarMaestranza(long ordenId, long trabajadorId, DateTime? ahora = null)
    {
        using var cn = Db.Open();
        var (orden, e) = OrdenAbierta(cn, ordenId);
        if (orden is null) return e;
        var t = Trabajadores(cn).FirstOrDefault(x => x.Id == trabajadorId);
        if (t is null) return "Elige el trabajador.";
        // Worker id 0 as the order filter is taken to mean any order. The check is across all
        // orders, so a worker never has two hours running at once.
        var abierta = HorasMaestranza(cn, 0, trabajadorId, soloEnCurso: true).FirstOrDefault();
        if (abierta is not null)
            return abierta.OrdenId == ordenId ? "Ya estás trabajando en esta orden."
                                              : "Termina primero la orden en la que estás trabajando.";
        Db.Execute(cn, "INSERT INTO terr_maestranza_horas (orden_id, trabajador_id, inicio, valor_hh, usuario_id) VALUES ($m, $t, $i, $v, $u)",
            ("$m", ordenId), ("$t", trabajadorId), ("$i", FH(ahora ?? DateTime.Now)), ("$v", t.ValorHh), ("$u", Usuario));
        return null;
    }

    /// <summary>Cierra la hora abierta del trabajador (a lo más 12 horas) con la nota opcional de qué hizo. Devuelve las horas.</summary>
    public static (double Horas, string? Error) TerminarMaestranza(long trabajadorId, DateTime? ahora = null, string nota = "")
    {
        using var cn = Db.Open();
        var h = HorasMaestranza(cn, 0, trabajadorId, soloEnCurso: true).FirstOrDefault();
        if (h is null) return (0, "No tienes una orden de maestranza en curso.");
        var fin = ahora ?? DateTime.Now;
        // Hours are clamped to between 0 and 12 and rounded to two places. A clock set back gives
        // 0, a shift left open overnight is capped at 12, and 1 h 20 min is stored as 1.33.
        var horas = Math.Round(Math.Clamp((fin - h.Inicio).TotalHours, 0, 12), 2);
        Db.Execute(cn, "UPDATE terr_maestranza_horas SET fin = $f, horas = $h, nota = $n, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", FH(fin)), ("$h", horas), ("$n", (nota ?? "").Trim()), ("$i", h.Id));
        return (horas, null);
    }

    /// <summary>Quita un registro de horas cargado por error.</summary>
    public static string? QuitarHorasMaestranza(long id)
    {
        using var cn = Db.Open();
        return Db.Execute(cn, "DELETE FROM terr_maestranza_horas WHERE id = $i", ("$i", id)) > 0 ? null : "Ese registro de horas ya no existe.";
    }

    /// <summary>Oficina termina la orden: cierra las horas que siguieran abiertas y deja la orden TERMINADA, lista para
    /// despacho.</summary>
    public static string? TerminarOrdenMaestranza(long ordenId, DateTime? ahora = null)
    {
        using var cn = Db.Open();
        var (orden, e) = OrdenAbierta(cn, ordenId);
        if (orden is null) return e;
        var fin = ahora ?? DateTime.Now;
        // Any hours still running on the order are closed at the same time as the order, with the
        // same 0 to 12 cap, so no open hour is left on a finished order. No note is written for
        // these.
        foreach (var h in orden.Horas.Where(x => x.EnCurso))
            Db.Execute(cn, "UPDATE terr_maestranza_horas SET fin = $f, horas = $h, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$f", FH(fin)), ("$h", Math.Round(Math.Clamp((fin - h.Inicio).TotalHours, 0, 12), 2)), ("$i", h.Id));
        Db.Execute(cn, "UPDATE terr_maestranza SET estado = 'TERMINADA', etapa = 'LISTA', terminada_en = $f, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", F(fin)), ("$i", ordenId));
        return null;
    }

    /// <summary>La pieza sale del taller hacia la obra: solo una orden TERMINADA pasa a DESPACHADA.</summary>
    public static string? DespacharMaestranza(long ordenId, DateTime? fecha = null)
    {
        using var cn = Db.Open();
        // The state condition in the WHERE makes this a no-op for open, cancelled or already
        // dispatched orders. An id that does not exist gives the same message.
        return Db.Execute(cn, "UPDATE terr_maestranza SET estado = 'DESPACHADA', despachada_en = $f, updated_at = datetime('now','localtime') WHERE id = $i AND estado = 'TERMINADA'",
                   ("$f", F(fecha ?? DateTime.Today)), ("$i", ordenId)) > 0 ? null : "Solo se despacha una orden terminada (lista para despacho).";
    }

    /// <summary>Une una guía de reparto a la orden de maestranza que la registró.</summary>
    public static void VincularGuiaMaestranza(long guiaId, long ordenId)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE terr_guias SET maestranza_id = $m, updated_at = datetime('now','localtime') WHERE id = $g", ("$m", ordenId), ("$g", guiaId));
    }

    /// <summary>Reabre una orden terminada que todavía no se despacha: vuelve a ABIERTA y a revisión de pintura. Las horas
    /// ya cargadas se mantienen.</summary>
    public static string? ReabrirMaestranza(long ordenId)
    {
        using var cn = Db.Open();
        // Only a TERMINADA order matches, so a dispatched order can never be reopened. Loaded
        // hours and production stay attached to it.
        return Db.Execute(cn, "UPDATE terr_maestranza SET estado = 'ABIERTA', etapa = 'REVISION_PINTURA', terminada_en = NULL, updated_at = datetime('now','localtime') WHERE id = $i AND estado = 'TERMINADA'",
                   ("$i", ordenId)) > 0 ? null : "Solo se reabre una orden terminada que todavía no se despacha.";
    }

    /// <summary>Anula una orden que todavía no tiene nada cargado: horas ni material. NO es un borrado: queda el registro
    /// con estado ANULADA.</summary>
    public static string? AnularMaestranza(long ordenId)
    {
        using var cn = Db.Open();
        var (orden, e) = OrdenAbierta(cn, ordenId);
        if (orden is null) return e;
        // Any loaded hour row blocks cancelling, even one still running or one of zero hours.
        // Cancelled orders drop out of every report because they filter on state.
        if (orden.Horas.Count > 0 || orden.CostoMaterial > 0) return "La orden ya tiene horas o material cargados a la obra: termínala en vez de anularla.";
        Db.Execute(cn, "UPDATE terr_maestranza SET estado = 'ANULADA', updated_at = datetime('now','localtime') WHERE id = $i", ("$i", ordenId));
        return null;
    }

    // ============ PRODUCCIÓN — piezas por operario ============
    // Piezas producidas por operario, por día y por obra.
    public static List<ProduccionOperario> Produccion(SqliteConnection cn, DateTime desde, DateTime hasta, long obraId = 0, long trabajadorId = 0, long ordenId = 0) =>
        Db.Query(cn, @"SELECT p.*, m.numero, m.obra_id, o.codigo || ' · ' || o.nombre AS obra, t.nombre AS trabajador
                         FROM terr_maestranza_produccion p JOIN terr_maestranza m ON m.id = p.orden_id JOIN obras o ON o.id = m.obra_id
                         JOIN terr_trabajadores t ON t.id = p.trabajador_id
                        WHERE m.estado <> 'ANULADA' AND p.fecha >= $d AND p.fecha <= $h AND ($o = 0 OR m.obra_id = $o) AND ($t = 0 OR p.trabajador_id = $t) AND ($m = 0 OR p.orden_id = $m)
                        ORDER BY p.fecha, p.id", ("$d", F(desde)), ("$h", F(hasta)), ("$o", obraId), ("$t", trabajadorId), ("$m", ordenId))
            .Select(r => new ProduccionOperario(L(r["id"]), L(r["orden_id"]), L(r["numero"]), L(r["obra_id"]), S(r["obra"]), L(r["trabajador_id"]), S(r["trabajador"]),
                Fecha(r["fecha"]) ?? DateTime.Today, S(r["pieza"]), D(r["cantidad"]), S(r["nota"]))).ToList();

    /// <summary>Anota lo producido: una pieza de la orden con la cantidad que hizo un operario, en una fecha. La pieza tiene
    /// que ser una de las de la orden; sin pieza se toma la primera de la orden.</summary>
    public static (long Id, string? Error) AnotarProduccion(long ordenId, long trabajadorId, DateTime fecha, string pieza, double cantidad, string nota = "")
    {
        if (cantidad <= 0) return (0, "Indica cuántas piezas se produjeron.");
        using var cn = Db.Open();
        var orden = OrdenesMaestranza(cn, id: ordenId).FirstOrDefault();
        if (orden is null || orden.Estado == "ANULADA") return (0, "La orden de maestranza ya no existe.");
        if (Trabajadores(cn).All(x => x.Id != trabajadorId)) return (0, "Elige el trabajador.");
        pieza = (pieza ?? "").Trim();
        // An empty piece name takes the order's first piece. If the order has no pieces, an empty
        // name is stored.
        if (pieza.Length == 0) pieza = orden.Piezas.FirstOrDefault()?.Descripcion ?? "";
        else
        {
            var p = orden.Piezas.FirstOrDefault(q => string.Equals(q.Descripcion, pieza, StringComparison.OrdinalIgnoreCase));
            // The match ignores case, but the name is stored as written on the order, so reports
            // group under one spelling.
            if (p is not null) pieza = p.Descripcion;
            else return (0, $"«{pieza}» no es una pieza de la orden N° {orden.Numero}.");
        }
        Db.Execute(cn, "INSERT INTO terr_maestranza_produccion (orden_id, trabajador_id, fecha, pieza, cantidad, nota, usuario_id) VALUES ($m, $t, $f, $p, $c, $n, $u)",
            ("$m", ordenId), ("$t", trabajadorId), ("$f", F(fecha)), ("$p", pieza), ("$c", Math.Round(cantidad, 4)), ("$n", (nota ?? "").Trim()), ("$u", Usuario));
        return (Db.LastInsertId(cn), null);
    }

    /// <summary>
    /// This removes a production record outright. An unknown id returns a message instead of
    /// failing.
    /// </summary>
    public static string? QuitarProduccion(long id)
    {
        using var cn = Db.Open();
        return Db.Execute(cn, "DELETE FROM terr_maestranza_produccion WHERE id = $i", ("$i", id)) > 0 ? null : "Ese registro ya no existe.";
    }

    /// <summary>Horas de taller por trabajador y día en un rango (órdenes ANULADAS fuera).</summary>
    public static List<(long TrabajadorId, DateTime Dia, double Horas)> HorasTallerPorDia(SqliteConnection cn, DateTime desde, DateTime hasta, long obraId = 0, long trabajadorId = 0) =>
        Db.Query(cn, @"SELECT h.trabajador_id, substr(h.inicio, 1, 10) AS dia, SUM(h.horas) AS horas
                         FROM terr_maestranza_horas h JOIN terr_maestranza m ON m.id = h.orden_id
                        WHERE m.estado <> 'ANULADA' AND substr(h.inicio, 1, 10) >= $d AND substr(h.inicio, 1, 10) <= $h AND ($o = 0 OR m.obra_id = $o) AND ($t = 0 OR h.trabajador_id = $t)
                        GROUP BY h.trabajador_id, dia", ("$d", F(desde)), ("$h", F(hasta)), ("$o", obraId), ("$t", trabajadorId))
            .Select(r => (L(r["trabajador_id"]), Fecha(r["dia"]) ?? DateTime.Today, D(r["horas"]))).ToList();

    // =================== HORAS HOMBRE POR CENTRO DE COSTO ===================
    /// <summary>Horas hombre agrupadas por trabajador y centro de costo (obra): las jornadas de terreno y las horas cerradas
    /// de maestranza (horas × valor congelado), reportadas por separado.</summary>
    public static List<HorasHombre> HorasHombrePorCentro(SqliteConnection cn, DateTime desde, DateTime hasta, long obraId = 0, long trabajadorId = 0)
    {
        // Cargo del operario en una sola consulta.
        var cargos = Trabajadores(cn).ToDictionary(t => t.Id, t => t.Cargo);
        // Jornadas with no hours are dropped so they add neither a day nor a row. Field and
        // workshop hours for the same worker and site stay as separate rows, told apart by Tipo.
        var res = Jornadas(cn, desde, hasta, obraId, trabajadorId).Where(j => j.Horas > 0)
            .GroupBy(j => (j.TrabajadorId, j.ObraId))
            .Select(g => new HorasHombre(g.Key.TrabajadorId, g.First().Trabajador, cargos.GetValueOrDefault(g.Key.TrabajadorId) ?? "", g.Key.ObraId, g.First().Obra,
                "Instalación", Math.Round(g.Sum(j => j.Horas), 2), Math.Round(g.Sum(j => j.Costo)), g.Count())).ToList();
        // Cost is rounded per hour row before it is summed, so it matches the sum of the costs
        // shown per row. Days count distinct start dates, not records.
        res.AddRange(Db.Query(cn, @"SELECT h.trabajador_id, t.nombre, m.obra_id, o.codigo || ' · ' || o.nombre AS obra, SUM(h.horas) AS horas, SUM(ROUND(h.horas * h.valor_hh)) AS costo,
                                           COUNT(DISTINCT substr(h.inicio, 1, 10)) AS dias
                                      FROM terr_maestranza_horas h JOIN terr_maestranza m ON m.id = h.orden_id JOIN terr_trabajadores t ON t.id = h.trabajador_id
                                      JOIN obras o ON o.id = m.obra_id
                                     WHERE m.estado <> 'ANULADA' AND h.horas > 0 AND substr(h.inicio, 1, 10) >= $d AND substr(h.inicio, 1, 10) <= $h
                                       AND ($o = 0 OR m.obra_id = $o) AND ($t = 0 OR h.trabajador_id = $t)
                                     GROUP BY h.trabajador_id, m.obra_id", ("$d", F(desde)), ("$h", F(hasta)), ("$o", obraId), ("$t", trabajadorId))
            .Select(r => new HorasHombre(L(r["trabajador_id"]), S(r["nombre"]), cargos.GetValueOrDefault(L(r["trabajador_id"])) ?? "", L(r["obra_id"]), S(r["obra"]),
                "Maestranza", Math.Round(D(r["horas"]), 2), Math.Round(D(r["costo"])), (int)L(r["dias"]))));
        // Rows are sorted by worker, then site, then type, so a worker's field and workshop rows
        // for one site sit next to each other.
        return res.OrderBy(x => x.Trabajador).ThenBy(x => x.Centro).ThenBy(x => x.Tipo).ToList();
    }

    // ============ MAESTRANZA POR OBRA — para imputarla en el estado de resultado ============
    /// <summary>Horas y costo de maestranza por obra en un rango (sobre las HORAS CERRADAS con su valor congelado),
    /// para imputar y comparar el costo real por obra. ANULADAS fuera.</summary>
    public static Dictionary<long, (double Horas, double Costo)> MaestranzaPorObra(SqliteConnection cn, DateTime desde, DateTime hasta) =>
        Db.Query(cn, @"SELECT m.obra_id, SUM(h.horas) AS horas, SUM(ROUND(h.horas * h.valor_hh)) AS costo
                         FROM terr_maestranza_horas h JOIN terr_maestranza m ON m.id = h.orden_id
                        WHERE m.estado <> 'ANULADA' AND substr(h.inicio, 1, 10) >= $d AND substr(h.inicio, 1, 10) <= $h GROUP BY m.obra_id",
            ("$d", F(desde)), ("$h", F(hasta)))
            .ToDictionary(r => L(r["obra_id"]), r => (D(r["horas"]), D(r["costo"])));

    /// <summary>Costo de movilización por obra en un rango: el combustible de cada cuenta más los km recorridos desde la
    /// cuenta anterior de la misma máquina (o desde su km inicial) por su costo por km. Lo no imputado a obra queda en 0.</summary>
    public static Dictionary<long, double> MovilizacionPorObra(SqliteConnection cn, DateTime desde, DateTime hasta) =>
        Db.Query(cn, @"SELECT obra, SUM(monto_combustible + CASE WHEN recorrido > 0 THEN recorrido * costo_km ELSE 0 END) AS m FROM (
                           SELECT IFNULL(k.obra_id, 0) AS obra, k.fecha, k.monto_combustible, IFNULL(v.costo_km, 0) AS costo_km,
                                  k.km - COALESCE(LAG(k.km) OVER (PARTITION BY k.vehiculo_id ORDER BY k.fecha, k.id), v.km_inicial) AS recorrido
                             FROM terr_veh_km k JOIN terr_vehiculos v ON v.id = k.vehiculo_id)
                        WHERE fecha >= $d AND fecha <= $h GROUP BY obra",
            ("$d", F(desde)), ("$h", F(hasta)))
            .ToDictionary(r => L(r["obra"]), r => Math.Round(D(r["m"])));

    /// <summary>Fija el costo por km de una máquina propia.</summary>
    public static string? FijarCostoKm(long vehiculoId, double costoKm)
    {
        // Zero is accepted and means km add no cost. The value is rounded to two decimals, and an
        // unknown vehicle id changes nothing but still returns success.
        if (costoKm < 0) return "El costo por kilómetro no puede ser negativo.";
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE terr_vehiculos SET costo_km = $c, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$c", Math.Round(costoKm, 2)), ("$i", vehiculoId));
        return null;
    }

    /// <summary>Costo por km de la máquina (0 si no tiene).</summary>
    public static double CostoKm(long vehiculoId)
    {
        using var cn = Db.Open();
        // A missing vehicle and a null cost per km both give 0.
        return Db.Scalar<double?>(cn, "SELECT costo_km FROM terr_vehiculos WHERE id = $i", ("$i", vehiculoId)) ?? 0;
    }

    // ============================ Marcación de asistencia ============================
    public static string NombreMarcacion(string tipo) => tipo switch { "ENTRADA" => "Llegada", "SALIDA" => "Salida", "COLACION_INICIO" => "Sale a colación", "COLACION_FIN" => "Vuelve de colación", _ => tipo };

    /// <summary>Si el trabajador puede marcar por teléfono: necesita la marcación activada en su ficha y haber aceptado el
    /// acuerdo de uso. <c>null</c> si la marca puede seguir; si no, el mensaje de qué le falta.</summary>
    public static string? PermisoParaMarcar(Trabajador t)
        => !t.UsaGeo ? "Tu ficha no tiene activada la marcación por teléfono. Pídele a la oficina que la active." :
           t.ConsentEn is null ? "Antes de marcar tienes que leer y aceptar el acuerdo de uso del teléfono." : null;

    /// <summary>Si la última marcación del trabajador es la salida a colación.</summary>
    public static bool EnColacion(SqliteConnection cn, long trabajadorId)
    {
        var u = UltimaMarcacion(cn, trabajadorId);
        // This checks only the latest clock entry. A missing return-from-lunch entry leaves the
        // worker shown as at lunch until a later entry of any type is recorded.
        return u is not null && u.Tipo == "COLACION_INICIO";
    }
}
