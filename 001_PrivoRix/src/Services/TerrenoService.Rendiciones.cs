using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Parte de trabajo diario y horas: cuadrillas, obras diarias, terminación por obra.</summary>
public static partial class TerrenoService
{
    // ── Terminar con horas ──
    /// <summary>Termina una tarea con cuántas horas tomó (si va en 0, lo calcula del inicio al término).
    /// Devuelve un mensaje si no se pudo.</summary>
    public static string? TerminarTarea(long id, double horasReales, string? nota, DateTime? ahora = null, long trabajadorId = 0)
    {
        // Hours must stay between 0 and 400; 0 asks for the elapsed time to be used.
        if (horasReales < 0 || horasReales > 400) return "Las horas van entre 0 y 400.";
        using var cn = Db.Open();
        var t = Db.Query(cn, "SELECT t.*, '' AS obra, '' AS trabajador FROM terr_tareas t WHERE t.id = $i",
                ("$i", id)).Select(LeerTarea).FirstOrDefault();
        if (t?.TrabajadorId == 0 && trabajadorId <= 0) return "La tarea es de un cargo: indica quién la hizo.";
        if (t == null) return "La tarea ya no existe.";
        if (!t.Abierta) return $"La tarea ya está {NombreEstadoTarea(t.Estado).ToLowerInvariant()}.";

        var termino = ahora ?? DateTime.Now;
        // Zero hours means "compute from the start". If the elapsed time is not positive either,
        // the call fails below.
        var horas = horasReales > 0 ? horasReales
            : HorasCorridas(t, termino) is var corridas && corridas > 0 ? corridas : 0;
        if (horas <= 0) return "Indica cuántas horas tomó.";
        // A task finished without ever being started gets the finish time as its start too. The
        // worker is filled in only when the task had none.
        Db.Execute(cn, @"UPDATE terr_tareas SET estado = 'TERMINADA', inicio = IFNULL(inicio, $a), termino = $a, horas_reales = $h, nota_termino = $n,
                         trabajador_id = CASE WHEN trabajador_id IS NULL AND $w > 0 THEN $w ELSE trabajador_id END,
                         updated_at = datetime('now','localtime') WHERE id = $i",
            new("$a", termino.ToString("yyyy-MM-dd HH:mm:ss", Inv)), new("$h", Math.Round(horas, 2)),
            new("$n", (nota ?? "").Trim()), new("$w", trabajadorId), new("$i", id));
        return null;
    }

    public static string? ReabrirTarea(long id)
    {
        using var cn = Db.Open();
        // Reopening wipes start, finish and hours, so a later finish recalculates them from
        // scratch.
        return Db.Execute(cn, @"UPDATE terr_tareas SET estado = 'PENDIENTE', inicio = NULL, termino = NULL, horas_reales = 0, updated_at = datetime('now','localtime')
                                WHERE id = $i AND estado IN ('TERMINADA','ANULADA','EN_CURSO')", ("$i", id)) > 0 ? null : "La tarea no se puede reabrir.";
    }

    public static string? AnularTarea(long id)
    {
        using var cn = Db.Open();
        // Cancelling is allowed from any other state, including finished.
        return Db.Execute(cn, "UPDATE terr_tareas SET estado = 'ANULADA', updated_at = datetime('now','localtime') WHERE id = $i AND estado <> 'ANULADA'",
            ("$i", id)) > 0 ? null : "La tarea ya estaba anulada.";
    }

    /// <summary>
    /// Eficiencia relativa de la cuadrilla en un período: cuánto rinde cada uno en lo que le toca
    /// hacer, comparado con sus compañeros de los mismos días. No es un puntaje de prestigio sino
    /// para repartir mejor: quién rinde, quién necesita ayuda, dónde conviene mandar a quién.
    /// Solo cuenta el trabajo del rendimiento (lo que lleva unidad de medida y rendimiento esperado).
    /// </summary>
    public static List<Eficiencia> RankingEficiencia(SqliteConnection cn,
        DateTime desde, DateTime hasta)
    {
        // Only finished tasks with a real load (over 0.05 hours) and an expected yield enter the
        // ranking.
        var tareas = Tareas(cn, desde, hasta, 0, 0, "TERMINADA")
            .Where(t => t.HorasEstimadas > 0.05 && t.Rendimiento > 0).ToList();
        var indicePorTarea = new Dictionary<long, List<double>>(); // trabajador → un índice por tarea
        // Se compara a cada uno con lo que rindieron sus COMPAÑEROS el mismo día, en la
        // misma obra y con el mismo material. El índice es 1,0 si rindió igual que el resto; más de 1 si rindió más.
        // Cada día pesa según las horas trabajadas. Es relativo a la cuadrilla, no a un estándar
        // absoluto (que depende del material, la altura, el acceso, los días).
        // Las horas de cada uno ese día en esa obra salen de sus jornadas.
        var horasDia = Jornadas(cn, desde, hasta).GroupBy(j => (j.ObraId, j.TrabajadorId, j.Entrada.Date)).ToDictionary(g => g.Key, g => g.Sum(j => j.Horas));
        foreach (var grp in Retiros(cn, desde, hasta).GroupBy(r => (r.ObraId, r.ProductoId)))
        {
            // This accumulates weight and weighted ratio per worker across all days of one obra and material.
            // Each task then yields one index per worker, and a worker's tasks are averaged
            // equally, whatever their length.
            var acumulado = new Dictionary<long, (double Peso, double Suma)>();
            foreach (var dia in grp.GroupBy(r => r.Fecha.Date.Ticks))
            {
                var por = dia.GroupBy(r => r.TrabajadorId)
                    .ToDictionary(g => g.Key, g =>
                    {
                        var horas = horasDia.GetValueOrDefault((grp.Key.ObraId, g.Key, new DateTime(dia.Key)));
                        // With no hours recorded, the quantity is divided by 1, so the rate is the
                        // raw quantity.
                        return (Ritmo: g.Sum(r => r.Cantidad) / (horas <= 0 ? 1 : horas), Horas: horas);
                    });
                // A worker alone that day has no teammates to compare against, so the day does not
                // count toward anyone's index.
                if (por.Count < 2) continue;
                var promedio = por.Values.Average(v => v.Ritmo);
                // This guards the division below: if nobody produced anything that day, there is
                // no ratio to take.
                if (promedio <= 0) continue;
                foreach (var (trab, v) in por)
                {
                    acumulado.TryGetValue(trab, out var a);
                    // Each worker's day is weighted by their hours, but never by less than one.
                    // This keeps a short visit from being nearly ignored. Example: a rate of 12
                    // against a crew average of 10 adds 1.2 times the weight.
                    var peso = Math.Max(v.Horas, 1);
                    acumulado[trab] = (a.Peso + peso, a.Suma + peso * v.Ritmo / promedio);
                }
            }
            foreach (var (trab, a) in acumulado)
            {
                indicePorTarea.TryGetValue(trab, out var lista);
                (lista ??= indicePorTarea[trab] = []).Add(a.Suma / a.Peso);
            }
        }
        var rows = new List<Eficiencia>();
        foreach (var w in Trabajadores(cn, true))
        {
            var mias = tareas.Where(t => t.TrabajadorId == w.Id).ToList();
            var indice = indicePorTarea.TryGetValue(w.Id, out var l) && l.Count > 0 ? Math.Round(l.Average(), 2) : (double?)null;
            // A worker with no qualifying finished tasks still appears, with zeros and flagged as
            // little data, but keeps their comparative index.
            if (mias.Count == 0) { rows.Add(new Eficiencia(w.Id, w.Nombre, w.Cargo, 0, 0, 0, 0, 0, 0, indice, 0, true)); continue; }
            var indices = mias.GroupBy(t => t.TrabajadorId).Select(g => g.Average(t => t.Rendimiento ?? 0)).ToList();
            var rdm = indices.Average();
            var cumple = mias.Count(t => !t.Atrasada(DateTime.Now)) * 100.0 / mias.Count;
            // Puntaje combinado: 0-100 (100 = rindió bien los días que le tocó y entregó completo).
            // Si no hay dato comparativo (trabaja solo o no se registraron retiros), no castiga.
            var puntaje = 0.5 * CalcularOpacidadBruja(rdm) + 0.3 * cumple + 0.2 * (indice.HasValue ? CalcularOpacidadBruja(indice.Value) : 50);
            rows.Add(new Eficiencia(w.Id, w.Nombre, w.Cargo, mias.Count,
                indices.Count, Math.Round(mias.Sum(t => t.HorasEstimadas), 1),
                Math.Round(mias.Sum(t => t.HorasReales), 1),
                Math.Round(rdm, 2), Math.Round(cumple, 0), indice, Math.Round(puntaje, 0), mias.Count < 3));
        }
        // Rows with little data (PocosDatos true) sort after the rest, because false orders before
        // true.
        var ordenado = rows.OrderBy(r => r.PocosDatos).ThenByDescending(r => r.Puntaje).ThenBy(r => r.Trabajador).ToList();
        int lugar = 0;
        // Only rows with enough data get a consecutive place starting at 1. Little-data rows keep
        // place 0.
        return ordenado.Select(r => r with { Lugar = r.PocosDatos ? 0 : ++lugar }).ToList();
    }

    // ── Rendiciones mensuales (gastos por trabajador) ──────────────

    public static string NombreEstadoRendicion(string e) => e switch
    {
        "POR_REVISAR" => "Por revisar", "APROBADA" => "Aprobada", "RECHAZADA" => "Rechazada", _ => e
    };

    /// <summary>Rinde de trabajadores. Vacíos = todos. Estado "" = todos.</summary>
    public static List<Rendicion> Rendiciones(SqliteConnection cn, DateTime? desde = null, DateTime? hasta = null,
        string estado = "", long trabajadorId = 0, long obraId = -1)
    {
        const string sql = @"SELECT r.id, r.trabajador_id, r.obra_id, r.fecha, r.tipo, r.proveedor, r.rut, r.documento, r.folio, r.neto, r.iva, r.total, r.estado, r.origen,
                              r.confianza, r.nota, r.motivo, r.foto IS NOT NULL AS con_foto, w.nombre AS trabajador, IFNULL(o.codigo || ' · ' || o.nombre, '') AS obra
                         FROM terr_rendiciones r JOIN terr_trabajadores w ON w.id = r.trabajador_id LEFT JOIN obras o ON o.id = r.obra_id
                        WHERE ($d = '' OR r.fecha >= $d) AND ($h = '' OR r.fecha <= $h) AND ($e = '' OR r.estado = $e) AND ($w = 0 OR r.trabajador_id = $w)
                          AND ($o < 0 OR IFNULL(r.obra_id, 0) = $o)
                        ORDER BY r.estado = 'POR_REVISAR' DESC, r.fecha DESC, r.id DESC";
        // An empty date or state and a worker of 0 mean no filter. For the site, -1 means all
        // sites and 0 means claims with no site.
        return Db.Query(cn, sql, new("$d", desde == null ? "" : F(desde.Value)), new("$h", hasta == null ? "" : F(hasta.Value)),
                new("$e", estado), new("$w", trabajadorId), new("$o", obraId))
            .Select(r => new Rendicion(L(r["id"]), L(r["trabajador_id"]), S(r["trabajador"]),
                Ln(r["obra_id"]), S(r["obra"]), Fecha(r["fecha"]) ?? DateTime.Today, S(r["tipo"]), S(r["proveedor"]), S(r["rut"]),
                S(r["documento"]), S(r["folio"]), D(r["neto"]), D(r["iva"]), D(r["total"]), L(r["con_foto"]) == 1,
                S(r["estado"]), S(r["origen"]), D(r["confianza"]), S(r["nota"]), S(r["motivo"])))
            .ToList();
    }

    public static byte[]? FotoRendicion(long id)
    {
        using var cn = Db.Open();
        return Db.Scalar<byte[]>(cn, "SELECT foto FROM terr_rendiciones WHERE id = $i", ("$i", id));
    }

    /// <summary>Guarda una rendición (nueva o editada). Devuelve el id.</summary>
    public static (long id, string? error) GuardarRendicion(long? id, long trabajadorId, long? obraId, DateTime fecha,
        string tipo, string proveedor, string rut, string documento, string folio, double neto, double iva, double total,
        byte[]? foto, string origen, double confianza, string nota)
    {
        if (trabajadorId <= 0) return (0, "Elige quién rinde el gasto.");
        // A missing total is rebuilt from net plus tax before the amount check.
        if (total <= 0 && neto > 0) total = Math.Round(neto + iva);
        if (total <= 0) return (0, "Indica el monto del gasto.");
        if (neto < 0 || iva < 0) return (0, "Los montos no pueden ser negativos.");
        // Tomorrow is still accepted; only later dates are rejected.
        if (fecha.Date > DateTime.Today.AddDays(1)) return (0, "La fecha del gasto no puede ser futura.");
        // An unrecognized type or document falls back to "Otro" or "Boleta", so only listed values
        // are stored.
        tipo = TiposRendicion.FirstOrDefault(t => string.Equals(t, (tipo ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Otro";
        documento = DocumentosRendicion.FirstOrDefault(t => string.Equals(t, (documento ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Boleta";
        // For an invoice with no net amount, the total is taken to include 19% tax. Example: a
        // total of 11900 gives a net of 10000 and tax of 1900.
        if (documento == "Factura" && neto <= 0) { neto = Math.Round(total / 1.19); iva = total - neto; }
        if (foto != null && foto.Length > FotoMaxBytes) return (0, "La foto pesa demasiado.");

        using var cn = Db.Open();
        var p = new (string, object?)[]
        {
            ("$w", trabajadorId), ("$o", obraId is > 0 ? obraId : null), ("$f", F(fecha)), ("$t", tipo), ("$p", (proveedor ?? "").Trim()),
            ("$r", (rut ?? "").Trim()), ("$d", documento), ("$fo", (folio ?? "").Trim()), ("$n", Math.Round(neto)), ("$iv", Math.Round(iva)),
            ("$to", Math.Round(total)), ("$or", origen == "IA" ? "IA" : "MANUAL"), ("$c", Math.Round(confianza, 2)), ("$no", (nota ?? "").Trim()),
            ("$u", Usuario), ("$i", id ?? 0)
        };
        if (id is > 0)
        {
            // Edits are allowed only while the claim is pending review; reviewed claims must be
            // reopened first.
            var estado = Db.Scalar<string>(cn, "SELECT estado FROM terr_rendiciones WHERE id = $i", ("$i", id));
            if (estado == null) return (0, "La rendición ya no existe.");
            if (estado != "POR_REVISAR") return (0, $"La rendición ya fue {NombreEstadoRendicion(estado).ToLowerInvariant()}: reábrela para cambiarla.");
            Db.Execute(cn, @"UPDATE terr_rendiciones SET trabajador_id = $w, obra_id = $o, fecha = $f, tipo = $t, proveedor = $p, rut = $r, documento = $d, folio = $fo,
                             neto = $n, iva = $iv, total = $to, nota = $no, updated_at = datetime('now','localtime') WHERE id = $i", p);
            // The photo is replaced only when a new one is given. A null photo leaves the stored
            // one untouched.
            if (foto != null) Db.Execute(cn, "UPDATE terr_rendiciones SET foto = $x WHERE id = $i", new("$x", foto), new("$i", id));
            return (id.Value, null);
        }
        // Evita duplicar el mismo documento (mismo RUT + folio + montos).
        if ((folio ?? "").Trim().Length > 0 && Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM terr_rendiciones WHERE folio = $fo AND total = $to AND estado <> 'RECHAZADA'
                                                                      AND (rut = $r OR proveedor = $p)", p) > 0)
            return (0, "Ese documento ya está rendido (mismo folio y monto).");
        Db.Execute(cn, @"INSERT INTO terr_rendiciones (trabajador_id, obra_id, fecha, tipo, proveedor, rut, documento, folio, neto, iva, total, origen, confianza, nota, usuario_id)
                         VALUES ($w, $o, $f, $t, $p, $r, $d, $fo, $n, $iv, $to, $or, $c, $no, $u)", p);
        // The new id is read right after the insert, on the same connection, so the photo lands on
        // this row.
        var nuevo = Db.LastInsertId(cn);
        if (foto != null) Db.Execute(cn, "UPDATE terr_rendiciones SET foto = $x WHERE id = $i", new("$x", foto), new("$i", nuevo));
        return (nuevo, null);
    }

    /// <summary>Rechaza una rendición con el motivo que verá el trabajador.</summary>
    public static string? RechazarRendicion(long id, string? motivo)
    {
        motivo = (motivo ?? "").Trim();
        // A reason of fewer than three characters is refused because the worker will read it.
        if (motivo.Length < 3) return "Escribe por qué se rechaza: el trabajador lo verá.";
        using var cn = Db.Open();
        // Only pending claims can be rejected. A second rejection or a rejection of an approved
        // claim returns the message.
        return Db.Execute(cn, @"UPDATE terr_rendiciones SET estado = 'RECHAZADA', motivo = $m, revisado_por = $u, revisado_en = datetime('now','localtime'),
                                updated_at = datetime('now','localtime') WHERE id = $i AND estado = 'POR_REVISAR'",
            new("$m", motivo), new("$u", Usuario), new("$i", id)) > 0 ? null : "La rendición ya fue revisada.";
    }

    /// <summary>Vuelve a dejarla por revisar (borra el gasto en obra que se había generado).</summary>
    public static string? ReabrirRendicion(long id)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, "SELECT estado, gasto_id FROM terr_rendiciones WHERE id = $i", ("$i", id)).FirstOrDefault();
        if (r == null) return "La rendición ya no existe.";
        if (S(r["estado"]) == "POR_REVISAR") return "La rendición ya está por revisar.";
        // Resetting the claim and deleting its generated expense happen together, so neither is
        // left half done.
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, @"UPDATE terr_rendiciones SET estado = 'POR_REVISAR', gasto_id = NULL, motivo = '', revisado_por = NULL, revisado_en = NULL, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
        // The expense id was read before the update cleared it, so it is still available here for
        // the delete.
        var gid = Ln(r["gasto_id"]);
        if (gid is { } g) Db.Execute(cn, "DELETE FROM obra_gastos WHERE id = $g", ("$g", g));
        tx.Commit();
        return null;
    }

    /// <summary>Lee un gasto (boleta/factura) con la IA. Devuelve null + mensaje si no se pudo.</summary>
    public static (GastoLeido? gasto, string? error) LeerGastoConIa(byte[] imagen, string mime = "image/jpeg")
    {
        var (datos, costo, modelo, error, _) = NubeService.LeerFacturaConIa(imagen, mime, "", TiposRendicion);
        if (error != null || datos is null) return (null, error ?? "La IA no respondió.");
        return (GastoDesde(datos.Value, modelo, costo), null);
    }

    /// <summary>Interpreta el JSON del OCR genérico como un gasto: mapea el tipo de documento y adivina el tipo de gasto por el rubro.</summary>
    public static GastoLeido GastoDesde(JsonElement d, string modelo = "", double costo = 0)
    {
        var f = EscanerFacturas.Desde(d);
        // An unknown document type makes the expense type be guessed from the issuer, line of
        // business and line descriptions.
        var tipo = TiposRendicion.FirstOrDefault(x => string.Equals(x, f.TipoDoc, StringComparison.OrdinalIgnoreCase))
                   ?? AdivinarTipo(f.RazonSocial + " " + f.Giro + " " + string.Join(" ", f.Lineas.Select(l => l.Descripcion)));
        // Anything that is not an invoice or a receipt is treated as a voucher.
        var documento = f.TipoDoc.Contains("Factura", StringComparison.OrdinalIgnoreCase) ? "Factura"
            : f.TipoDoc.Contains("Boleta", StringComparison.OrdinalIgnoreCase) ? "Boleta" : "Vale o recibo";
        // A date the reader could not give as yyyy-MM-dd stays null instead of failing.
        DateTime? fecha = DateTime.TryParseExact(f.Fecha, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var dt) ? dt : null;
        return new GastoLeido(tipo, f.RazonSocial, f.RutEmisor, documento, f.Folio, fecha, f.Neto, f.Iva, f.Total, f.Confianza, modelo, costo);
    }
}
