/*
 * Keeps a construction job's material records, its cost summary and its site diary in a SQLite
 * database, with every public method opening its own connection through Db.Open. A material return
 * is written to obra_gastos as a row with negative quantity and amount, plus an obra_devoluciones
 * row pointing at it by gasto_id. MovimientosMaterial joins those tables back to tell withdrawals
 * from returns by the sign of the quantity. Calcular sums the same obra_gastos rows, so returns
 * lower the spent total. Diary entries keep up to three photos in the columns listed in ColFoto:
 * Bitacora reads only which slots hold one, and Foto fetches a single slot's bytes.
 */
using PrivoRix.Data;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Obras (construcción / terminaciones): estructura de partidas (presupuesto) y avance de obra.
/// El costo real sale de los gastos imputados a la obra; el presupuesto de venta se guarda
/// aparte para comparar rentabilidad.
/// </summary>
public static partial class ObrasService
{
    /// <summary>
    /// Code and label pairs for cost categories; Calcular walks this list in order to build
    /// PorTipo, matching each Codigo against obra_gastos.tipo and the partidas' cost by type.
    /// </summary>
    public static readonly IReadOnlyList<(string Codigo, string Nombre)> Tipos = new[]
    {
        ("MATERIAL", "Materiales"),
        ("MANO_OBRA", "Mano de obra"),
        ("EQUIPO", "Equipos y maquinaria"),
        ("SUBCONTRATO", "Subcontratos"),
        ("OTRO", "Otros"),
    };

    /// <summary>
    /// Code and label pairs for the job's states; the codes are stored values and the names are
    /// shown on screen.
    /// </summary>
    public static readonly IReadOnlyList<(string Codigo, string Nombre)> Estados = new[]
    {
        ("PRESUPUESTO", "En presupuesto"),
        ("EN_EJECUCION", "En ejecución"),
        ("TERMINADA", "Terminada"),
        ("ANULADA", "Anulada"),
    };

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Destinos posibles de un material devuelto desde la obra.</summary>
    public static readonly string[] DestinosDevolucion = { "Despensa", "Taller de maestranza" };

    /// <summary>
    /// Detalle de los movimientos de un material en una obra — salida o devolución —
    /// con quién lo hizo y, en las devoluciones, el destino y el motivo.
    /// Las devoluciones llevan cantidad y monto negativos.
    /// </summary>
    public static List<MovimientoMaterial> MovimientosMaterial(long obraId, long productoId)
    {
        using var con = Db.Open();
        // Every join is a LEFT JOIN, so an expense with no withdrawal or return record still
        // appears, with trabajador, destino and the other joined columns null; rows come newest
        // first, and ties on fecha are broken by descending id.
        return Db.Query(con, @"SELECT g.id, g.fecha, g.created_at, g.proveedor, g.documento, g.cantidad, g.monto, IFNULL(us.usuario,'') AS usuario,
                                     t.nombre AS trabajador, d.destino, d.quien, d.momento, d.motivo
                                FROM obra_gastos g
                                LEFT JOIN usuarios us ON us.id = g.usuario_id
                                LEFT JOIN terr_retiros r ON r.gasto_id = g.id
                                LEFT JOIN terr_trabajadores t ON t.id = r.trabajador_id
                                LEFT JOIN obra_devoluciones d ON d.gasto_id = g.id
                               WHERE g.obra_id = $o AND g.producto_id = $p ORDER BY g.fecha DESC, g.id DESC",
            ("$o", obraId), ("$p", productoId)).Select(r =>
            {
                // A null cantidad becomes 0, and since only negative quantities count as returns,
                // such a row is shown as an outgoing movement.
                var qty = Convert.ToDouble(r["cantidad"] ?? 0.0);
                var proveedor = Convert.ToString(r["proveedor"]) ?? "";
                var doc = Convert.ToString(r["documento"]) ?? "";

                static string P(string? s) => s ?? "";

                // The movement time takes its day from fecha and its hour from created_at: a row
                // dated some day and created at 14:30 reads as that day at 14:30. If created_at
                // does not parse, fecha itself is used with its own time.
                static DateTime When(Dictionary<string, object?> r, DateTime fallbackDate)
                {
                    DateTime MomentOr(object? text)
                        => DateTime.TryParse(Convert.ToString(text), out var m)
                           ? m
                           : fallbackDate;

                    var txReal = MomentOr(r["created_at"]);

                    return (fallbackDate.Date + txReal.TimeOfDay);
                }

                // A fecha that LeerFecha cannot read falls back to today, so the row still gets a
                // date.
                var fecha = LeerFecha(r["fecha"]) ?? DateTime.Today;
                var momento = When(r, fecha);

                // A negative quantity marks a return written by DevolverMaterial. Its stored
                // destino code is turned back into a label, and its quien and motivo are used as
                // author and detail.
                if ((double)qty < 0)
                {
                    var dest = Convert.ToString(r["destino"]) == "MAESTRANZA" ? "Devuelto al taller de maestranza" : "Devuelto a la Despensa";
                    // The return's own recorded moment is preferred over the time rebuilt from
                    // fecha and created_at.
                    var horaDev = DateTime.TryParse(Convert.ToString(r["momento"]), out var m) ? m : momento;
                    return new MovimientoMaterial(
                        Convert.ToInt64(r["id"]), horaDev, dest, P(Convert.ToString(r["quien"])), qty,
                        Convert.ToDouble(r["monto"]), P(Convert.ToString(r["motivo"])));
                }

                // A worker name exists only when a terr_retiros row links to this expense, which
                // is how a store withdrawal is told apart from a load made at the site.
                var tray = r["trabajador"] as string;
                string By;
                string T;

                if (tray == null)
                {
                    var autor = Convert.ToString(r["usuario"]) ?? "";
                    // Direct purchases show no author; other site loads show the user who entered
                    // them.
                    By = proveedor == "Compra directa" ? "" : autor;
                    T = proveedor == "Compra directa" ? "Compra directa a la obra" : "Cargado directo desde la obra";
                }
                else
                {
                    // The document text decides the label: a document starting with "Requisición"
                    // (case ignored) is shown as a requisition delivered by the store.
                    var detalle = doc.StartsWith("Requisición", StringComparison.OrdinalIgnoreCase)
                            ? "Requisición entregada por la Despensa"
                            : "Retiro en la Despensa"
                        ;
                    T = detalle;
                    By = tray;
                }

                return new MovimientoMaterial(
                    Convert.ToInt64(r["id"]), momento, T, By, qty,
                    Convert.ToDouble(r["monto"]), doc);
            }).ToList();
        }

    /// <summary>
    /// Returns null on success or a message for the user. All input checks run before anything is
    /// written, and the stock, kardex and both inserts share one transaction.
    /// </summary>
    public static string? DevolverMaterial(long obraId, long productoId, double cantidad, string destino, string quien, DateTime momento, string motivo, long? sucursalId = null)
    {
        if (cantidad <= 0) return "Indica cuánto se devuelve (mayor que 0).";
        quien = (quien ?? "").Trim();
        motivo = (motivo ?? "").Trim();
        if (quien.Length < 2) return "Escribe el nombre de quien devuelve el material.";
        if (motivo.Length < 3) return "Escribe por qué se devuelve (ej.: material dañado).";
        // Five minutes of slack keeps a moment typed as "now" from being rejected over small clock
        // differences.
        if (momento > DateTime.Now.AddMinutes(5)) return "La fecha y hora no pueden ser futuras.";

        // Both a screen label such as "Taller de maestranza" and the raw code "MAESTRANZA" select
        // the workshop; any other text sends the material to the store.
        var aMaestranza = destino.Contains("maestranza", StringComparison.OrdinalIgnoreCase) || destino.Equals("MAESTRANZA", StringComparison.OrdinalIgnoreCase);
        // With no branch given, the session's branch receives the stock.
        var sucId = sucursalId ?? Session.SucursalId;

        using var con = Db.Open();
        var o = ObraPorId(con, obraId);
        if (o == null) return "La obra no existe.";

        var enObr = EnObra(con, obraId, productoId);
        var p = Db.Query(con, "SELECT nombre, manejainventario FROM productos WHERE id = $p", ("$p", productoId)).FirstOrDefault();
        if (p == null) return "El material no existe.";
        // The 1e-9 margin lets a return of exactly what is on site pass despite floating-point
        // rounding in the amount EnObra reports.
        if (cantidad > enObr + 1e-9)
            return $"En la obra hay {enObr.ToString("#,##0.##", InvComun.Cl)} de {p["nombre"]}: no se puede devolver más.";

        // Costo con el que salió hacia la obra (promedio de sus retiros; si nada, el costo neto hoy).
        var resm = Db.Query(con, "SELECT IFNULL(SUM(cantidad),0) AS c, IFNULL(SUM(monto),0) AS m FROM obra_gastos WHERE obra_id = $o AND producto_id = $p AND cantidad > 0",
                            ("$o", obraId), ("$p", productoId)).First();
        // Unit cost is the average of the positive withdrawals: 10 units that cost 5000 in total
        // give 500 each. With no withdrawals it falls back to the product's current net cost.
        var costo = Convert.ToDouble(resm["c"]) > 0 ? Convert.ToDouble(resm["m"]) / Convert.ToDouble(resm["c"]) : ProduccionService.CostoNeto(con, productoId);
        var dest = aMaestranza ? "taller de maestranza" : "Despensa";

        using var tx = con.BeginTransaction();

        // Only products that track inventory get stock and a kardex entry back; for the rest, the
        // expense and return records are still written.
        if (Convert.ToInt64(p["manejainventario"]) == 1)
        {
            InvComun.SumarStock(con, productoId, sucId, cantidad);   // vuelve al stock
            InvComun.Kardex(con, productoId, sucId, "DEVOLUCIÓN OBRA " + o.Codigo + " → " + dest, "OBRA", obraId, cantidad, 0, costo);
        }
        // The negated amount and quantity cancel part of the earlier withdrawals: returning 2
        // units at 500 writes -1000 and -2. The document field keeps at most the first 60
        // characters of the reason.
        Db.Execute(con, @"INSERT INTO obra_gastos (obra_id, fecha, tipo, descripcion, proveedor, documento, monto, producto_id, cantidad, sucursal_id, usuario_id)
                         VALUES ($o, $f, 'MATERIAL', $d, 'Devolución', $doc, $m, $pr, $c, $s, $u)",
            ("$o", obraId), ("$f", F(momento)), ("$d", p["nombre"] + " (devuelto a " + dest + ")"),
            ("$doc", motivo.Length > 60 ? motivo[..60] : motivo),
            ("$m", -Math.Round(cantidad * costo, 2)), ("$pr", productoId), ("$c", -Math.Round(cantidad, 4)), ("$s", sucId), ("$u", Usuario));
        // The new expense id is stored in the return row, and MovimientosMaterial uses it to join
        // the return's destination, person and reason.
        var gastoId = Db.LastInsertId(con);
        // The return row keeps the positive quantity, the unit cost used, the destination code and
        // the full reason.
        Db.Execute(con, @"INSERT INTO obra_devoluciones (obra_id, producto_id, cantidad, costo_unit, destino, quien, momento, motivo, gasto_id, sucursal_id, usuario_id)
                         VALUES ($o, $p, $c, $cu, $de, $q, $mo, $mt, $g, $s, $u)",
            ("$o", obraId), ("$p", productoId), ("$c", Math.Round(cantidad, 4)), ("$cu", costo),
            ("$de", aMaestranza ? "MAESTRANZA" : "DESPENSA"), ("$q", quien), ("$mo", momento.ToString("yyyy-MM-dd HH:mm:ss")), ("$mt", motivo),
            ("$g", gastoId), ("$s", sucId), ("$u", Usuario));

        // If the method returned before this commit, disposing the transaction would discard the
        // stock, kardex and insert changes together.
        tx.Commit();
        // The audit entry is written only after the commit, so a return that was not saved leaves
        // no audit line.
        ConsultaVentaService.Auditar("obras", "devolucion_material", "obra", obraId,
            $"Obra {o.Codigo}: {quien} devolvió {cantidad.ToString("#,##0.##", InvComun.Cl)} de {p["nombre"]} a {dest}. Motivo: {motivo}", "info");
        return null;

    }

    /// <summary>
    /// Builds the job summary from its partidas, its payment states still in force and its expenses
    /// grouped by type; hoy can be passed in to compute elapsed days against a fixed date.
    /// </summary>
    public static ObrasService.Resumen Calcular(long obraId, DateTime? hoy = null)
    {
        using var con = Db.Open();
        var o = ObraPorId(con, obraId)!;
        var ps = Partidas(con, obraId);
        // Payment states that are no longer in force are left out of collected, pending and
        // retained amounts.
        var estP = EstadosPago(con, obraId).Where(e => e.Vigente).ToList();
        // Expenses are summed by tipo, including the negative return rows, so Gastado is net of
        // returned material.
        var gastos = Db.Query(con, "SELECT tipo, SUM(monto) AS m FROM obra_gastos WHERE obra_id = $o GROUP BY tipo",
                              ("$o", obraId)).ToDictionary(r => Convert.ToString(r["tipo"]) ?? "", r => Convert.ToDouble(r["m"]));

        var presup = ps.Sum(p => p.Total);
        var avance = ps.Sum(p => p.ValorAvanzado);
        // AvancePct is null when the budget is zero, avoiding a division by zero; with 250
        // advanced out of 1000 it is 25.
        var hoyF = (hoy ?? DateTime.Today).Date;
        // The planned term counts both ends: a job that starts and ends on the same day has 1 day,
        // and a job missing either date has 0.
        var dias = o.Inicio is { } i && o.Termino is { } t ? (int)(t - i).TotalDays + 1 : 0;
        // Elapsed days are never negative: a start date later than hoy gives 0.
        var diasT = o.Inicio is { } i2 ? Math.Max(0, (int)(hoyF - i2).TotalDays + 1) : 0;
        return new Resumen(
            Contrato: presup,
            ContratoAdicionales: ps.Where(p => p.Adicional).Sum(p => p.Total),
            CostoDirecto: ps.Sum(p => p.CostoDirecto),
            ValorAvanzado: avance,
            AvancePct: presup > 0 ? avance / presup * 100 : null,
            Cobrado: estP.Sum(e => e.Total),
            PorCobrar: estP.Where(e => e.Estado == "EMITIDO").Sum(e => e.Total),
            Retenido: estP.Sum(e => e.Retencion),
            Gastado: gastos.Values.Sum(),
            PorTipo: Tipos.Select(x => (x.Nombre, ps.Sum(p => p.CostoPorTipo(x.Codigo)), gastos.GetValueOrDefault(x.Codigo))).ToList(),
            DiasPlazo: dias,
            DiasTranscurridos: diasT);
    }

    // ----------------------------------------------------------------- bitácora

    /// <summary>Etiqueta del nivel de importancia para la pantalla: "!" bajo, "!!" medio, "!!!" alto.</summary>
    public static string MarcaImportancia(int nivel) => new string('!', Math.Clamp(nivel, 1, 3));

    /// <summary>
    /// Out-of-range levels are clamped first, so 0 reads "Baja" and 5 reads "Alta".
    /// </summary>
    public static string NombreImportancia(int nivel) => Math.Clamp(nivel, 1, 3) switch { 2 => "Media", 3 => "Alta", _ => "Baja" };

    /// <summary>Los tipos válidos de la bitácora: ante algo inválido vuelve a "General".</summary>
    private static string TipoValido(string? tipo)
        => TiposNota.FirstOrDefault(t => string.Equals(t, (tipo ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) ?? TiposNota[0];

    /// <summary>La bitácora se trae SIN las fotos (sólo cuáles casillas traen foto): si no, abrir el diario cargaría a memoria todo su historial ilustrado. La foto de una casilla se pide al detalle con <see cref="Foto"/>.</summary>
    public static List<Nota> Bitacora(long obraId)
    {
        using var con = Db.Open();
        // The photo columns come back only as 1 or 0 from IS NOT NULL, plus their file names, so
        // no image bytes are loaded here.
        return Db.Query(con,
                @"SELECT b.id, b.fecha, b.texto, IFNULL(u.usuario,'') AS autor, b.tipo, b.importancia,
                                     b.foto IS NOT NULL AS f1, b.foto_nombre AS n1, b.foto2 IS NOT NULL AS f2, b.foto2_nombre AS n2,
                                     b.foto3 IS NOT NULL AS f3, b.foto3_nombre AS n3
                                FROM obra_bitacora b LEFT JOIN usuarios u ON u.id = b.usuario_id WHERE b.obra_id = $o ORDER BY b.fecha DESC, b.id DESC",
                ("$o", obraId))
            .Select(r =>
            {
                var tieneFoto = new List<(int casilla, string nombre)>();
                // Each slot that holds a photo adds its number and name. The Nota's single-photo
                // flag and name come from the first slot present.
                for (var i = 1; i <= 3; i++) if (Convert.ToInt64(r["f" + i]) == 1) tieneFoto.Add((i, Convert.ToString(r["n" + i]) ?? ""));
                return new Nota(Convert.ToInt64(r["id"]), LeerFecha(r["fecha"]) ?? DateTime.Today, Convert.ToString(r["texto"]) ?? "",
                    Convert.ToString(r["autor"]) ?? "", tieneFoto.Count > 0, tieneFoto.Count > 0 ? tieneFoto[0].nombre : "",
                    TipoValido(Convert.ToString(r["tipo"])), Math.Clamp(Convert.ToInt32(r["importancia"] ?? 1), 1, 3), tieneFoto);
            }).ToList();
    }

    /// <summary>Revisión común de una anotación antes de guardarla.</summary>
    private static string? RevisarNota(string texto, DateTime fecha, IReadOnlyList<(byte[] bytes, string nombre)> fotos)
    {
        // Shared by both methods that write every field of an entry: the text needs at least three
        // non-blank characters, the date may not be after today, and the photo count and size have
        // limits.
        if ((texto ?? "").Trim().Length < 3) return "Escribe lo que pasó en la obra.";
        if (fecha.Date > DateTime.Today) return "La fecha no puede ser futura.";
        if (fotos.Count > ColFoto.Length) return $"Una anotación lleva {ColFoto.Length} imágenes como máximo.";
        if (fotos.Any(f => f.bytes.Length > FotoMaxBytes)) return "Una imagen pesa más de 4 MB: achícala antes de adjuntarla.";
        return null;
    }

    /// <summary>Versión con una sola foto: registra una anotación "General" de importancia baja.</summary>
    public static string? AgregarNota(long obraId, DateTime fecha, string texto, byte[]? foto, string? fotoNombre)
        => AgregarNota(obraId, fecha, texto, TiposNota[0], 1, foto == null ? Array.Empty<(byte[] bytes, string nombre)>() : new[] { (foto, fotoNombre ?? "foto.jpg") });

    /// <summary>Registra una anotación en el diario de la obra con su tipo, su importancia y hasta tres fotos de campo.</summary>
    public static string? AgregarNota(long obraId, DateTime fecha, string texto, string tipo, int importancia, IReadOnlyList<(byte[] bytes, string nombre)> fotos)
    {
        // The first validation message stops the insert; nothing is written in that case.
        if (RevisarNota(texto, fecha, fotos) is { } error) return error;
        using var con = Db.Open();
        // Slots beyond the photos given are written as NULL with an empty name, so a one-photo
        // entry fills only the first column.
        var (f0, n0) = Casilla(0);
        var (f1, n1) = Casilla(1);
        var (f2, n2) = Casilla(2);
        Db.Execute(con, @"INSERT INTO obra_bitacora (obra_id, fecha, texto, tipo, importancia, foto, foto_nombre, foto2, foto2_nombre, foto3, foto3_nombre, usuario_id)
                         VALUES ($o, $f, $t, $ti, $im, $b1, $n1, $b2, $n2, $b3, $n3, $u)",
            ("$o", obraId), ("$f", F(fecha)), ("$t", texto.Trim()), ("$ti", TipoValido(tipo)), ("$im", Math.Clamp(importancia, 1, 3)),
            ("$b1", f0), ("$n1", n0),
            ("$b2", f1), ("$n2", n1),
            ("$b3", f2), ("$n3", n2), ("$u", Usuario));
        // The local Casilla helper gives an unnamed photo the name "foto.jpg".
        return null;

        (byte[]? bytes, string nombre) Casilla(int i)
            => i >= fotos.Count ? (null, "") : (fotos[i].bytes, fotos[i].nombre.Length > 0 ? fotos[i].nombre : "foto.jpg");
    }

    /// <summary>Foto de UNA casilla (1..3), pedida sólo al verla; null si la casilla no existe o no trae foto.</summary>
    public static byte[]? Foto(long notaId, int casilla = 1)
    {
        // Slots outside 1 to 3 return null before the column name is taken from ColFoto.
        if (casilla < 1 || casilla > ColFoto.Length) return null;
        using var con = Db.Open();
        return Db.Query(con, $"SELECT {ColFoto[casilla - 1]} AS foto FROM obra_bitacora WHERE id = $i", ("$i", notaId)).FirstOrDefault()?["foto"] as byte[];
    }

    // Las columnas de las tres fotos de campo de una anotación.
    private static readonly string[] ColFoto = { "foto", "foto2", "foto3" };

    /// <summary>Edita una entrada: su texto y su fecha. La foto se cambia, se quita o se deja como estaba.</summary>
    public static string? EditarNota(long notaId, DateTime fecha, string texto, byte[]? fotoNueva, string? fotoNombre, bool quitarFoto)
    {
        // Edits only the first photo column: a new photo replaces it, or quitarFoto clears it, and
        // a new photo wins when both are given. Type and importance stay as stored.
        if ((texto ?? "").Trim().Length < 3) return "Escribe lo que pasó en la obra.";
        if (fecha.Date > DateTime.Today) return "La fecha no puede ser futura.";
        if (fotoNueva != null && fotoNueva.Length > FotoMaxBytes) return "La foto pesa más de 4 MB: achícala antes de adjuntarla.";
        using var con = Db.Open();
        // Text and date are saved even when no photo change follows, and updated_at is stamped
        // with local time.
        Db.Execute(con, "UPDATE obra_bitacora SET fecha = $f, texto = $t, updated_at = datetime('now','localtime') WHERE id = $i", ("$f", F(fecha)), ("$t", texto.Trim()), ("$i", notaId));
        if (fotoNueva != null)
            Db.Execute(con, "UPDATE obra_bitacora SET foto = $fo, foto_nombre = $fn WHERE id = $i", ("$fo", fotoNueva), ("$fn", fotoNombre ?? "foto.jpg"), ("$i", notaId));
        else if (quitarFoto)
            Db.Execute(con, "UPDATE obra_bitacora SET foto = NULL, foto_nombre = '' WHERE id = $i", ("$i", notaId));
        return null;
    }

    /// <summary>Edita una entrada como se registra: tipo, importancia y fotos completas (las casillas que falten quedan sin foto).</summary>
    public static string? EditarNota(long notaId, DateTime fecha, string texto, string tipo, int importancia, IReadOnlyList<(byte[] bytes, string nombre)> fotos)
    {
        // Unlike the one-photo edit, this one rewrites all three slots, so a photo left out of the
        // list is removed.
        if (RevisarNota(texto, fecha, fotos) is { } error) return error;
        using var con = Db.Open();
        var (f0, n0) = Casilla(0);
        var (f1, n1) = Casilla(1);
        var (f2, n2) = Casilla(2);
        Db.Execute(con, @"UPDATE obra_bitacora SET fecha = $f, texto = $t, tipo = $ti, importancia = $im, foto = $b1, foto_nombre = $n1,
                                foto2 = $b2, foto2_nombre = $n2, foto3 = $b3, foto3_nombre = $n3, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$f", F(fecha)), ("$t", texto.Trim()), ("$ti", TipoValido(tipo)), ("$im", Math.Clamp(importancia, 1, 3)),
            ("$b1", f0), ("$n1", n0),
            ("$b2", f1), ("$n2", n1),
            ("$b3", f2), ("$n3", n2), ("$i", notaId));
        // The same Casilla rule as in AgregarNota applies to missing slots and empty names.
        return null;

        (byte[]? bytes, string nombre) Casilla(int i)
            => i >= fotos.Count ? (null, "") : (fotos[i].bytes, fotos[i].nombre.Length > 0 ? fotos[i].nombre : "foto.jpg");
    }

    /// <summary>
    /// Deletes the entry together with its photos; an id with no row deletes nothing.
    /// </summary>
    public static void QuitarNota(long notaId)
    {
        using var con = Db.Open();
        Db.Execute(con, "DELETE FROM obra_bitacora WHERE id = $i", ("$i", notaId));
    }

    /// <summary>Tipos de anotación del diario de obra.</summary>
    public static readonly string[] TiposNota = { "General", "Visita", "Entrega de material", "Instrucción del ITO", "Imprevisto", "Seguridad", "Clima", "Calidad" };
}
