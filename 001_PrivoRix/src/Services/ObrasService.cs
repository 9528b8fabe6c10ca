using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Presupuestos estimativos de obra / licitación: lo que pedía un cliente de
/// constructora — subir él mismo el Excel con partidas, precios unitarios, GG y utilidad, y que
/// Gescom lo guarde, lo versione y le arme el EEPP/EP al concluir la obra.
///
/// Aquí va toda la plata de las obras: el cuadro de partidas (mismo formato que el maestro del
/// cliente), avance físico parcial/total por periodo y estados de pago con acopio, anticipo,
/// retención y legales, gastos por obra y la curva S (programado vs ganado vs real). El precio
/// de cada partida se calcula en el servidor con la misma fórmula y el mismo redondeo que la
/// planilla del cliente («modelo de licitación V4»): Σ(cantidad × precio unitario) × (1 + GG +
/// utilidad) ROUND 0, Σ round(parcial) ROUND 0, plata entera.
/// </summary>
public static partial class ObrasService
{
    /// <summary>
    /// An unknown code finds no entry and is shown as the raw code itself.
    /// </summary>
    public static string NombreTipo(string c) => Tipos.FirstOrDefault(t => t.Codigo == c).Nombre ?? c;
    public static string NombreEstado(string c) => Estados.FirstOrDefault(t => t.Codigo == c).Nombre ?? c;

    private const string SqlObra =
        "SELECT o.*, IFNULL(c.razon_social,'') AS cliente FROM obras o LEFT JOIN clientes c ON c.id = o.cliente_id";

    public const int AdjuntoEpMaxBytes = 8 * 1024 * 1024;
    public const string CodigoProductoEp = "OBRA-EP";
    public const int ImportanciaMax = 3;
    public const int FotosMax = 3;
    public const int FotoMaxBytes = 4 * 1024 * 1024;

    private static string F(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    private static DateTime? LeerFecha(object? v)
    {
        // Only the first ten characters are parsed, so stored values with a time part still read
        // as a date; anything shorter or unparseable gives null.
        var s = Convert.ToString(v, Inv) ?? "";
        return DateTime.TryParseExact(s.Length >= 10 ? s[..10] : "", "yyyy-MM-dd", Inv,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;
    }

    private static double Iva(SqliteConnection cn)
    {
        var iva = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
        // A zero or missing rate in config_empresa falls back to 19 %.
        return iva > 0 ? iva : 0.19;
    }

    /// <summary>
    /// A session without a logged-in user (id 0 or less) is recorded as NULL rather than 0.
    /// </summary>
    private static long? Usuario => Session.UserId > 0 ? Session.UserId : null;

    // ========== Obras ==========
    public static List<Obra> Obras(SqliteConnection cn, string estado = "", string texto = "")
        => Db.Query(cn, SqlObra + @" WHERE ($e = '' OR o.estado = $e)
                                    AND ($t = '' OR o.codigo LIKE '%' || $t || '%' OR o.nombre LIKE '%' || $t || '%' OR c.razon_social LIKE '%' || $t || '%')
                                  ORDER BY o.estado = 'ANULADA', o.estado = 'TERMINADA', IFNULL(o.fecha_inicio,'') DESC, o.id DESC LIMIT 500",
              ("$e", estado), ("$t", texto.Trim())).Select(LeerObra).ToList();

    private static Obra LeerObra(Dictionary<string, object?> r) => new(Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "",
        Convert.ToString(r["nombre"]) ?? "", r["cliente_id"] is null ? null : Convert.ToInt64(r["cliente_id"]),
        Convert.ToString(r["cliente"]) ?? "", Convert.ToString(r["direccion"]) ?? "",
        LeerFecha(r["fecha_inicio"]), LeerFecha(r["fecha_termino"]), Convert.ToString(r["estado"]) ?? "",
        Convert.ToDouble(r["gg_pct"]), Convert.ToDouble(r["util_pct"]), Convert.ToDouble(r["retencion_pct"]),
        Convert.ToDouble(r["anticipo"]), Convert.ToString(r["observaciones"]) ?? "");

    public static Obra? ObraPorId(SqliteConnection cn, long id)
        => Db.Query(cn, SqlObra + " WHERE o.id = $i", ("$i", id)).Select(LeerObra).FirstOrDefault();
    public static Obra? ObraPorId(long id) { using var cn = Db.Open(); return ObraPorId(cn, id); }

    public static string NuevoCodigo(SqliteConnection cn, DateTime hoy)
    {
        var pref = $"OB-{hoy.Year}-";
        var max = Db.Query(cn, "SELECT codigo FROM obras WHERE codigo LIKE $p || '%'", ("$p", pref))
            .Select(r =>
            {
                var cod = Convert.ToString(r["codigo"]) ?? "";
                // The numeric tail after the prefix is parsed; codes typed by hand that aren't
                // numeric there count as 0 and don't block numbering.
                return int.TryParse(cod[pref.Length..], out var n) ? n : 0;
            }).DefaultIfEmpty(0).Max();
        // Numbering restarts each year and pads to at least three digits: with "OB-2026-007" as
        // the highest, the next is "OB-2026-008". Two concurrent saves can read the same maximum;
        // the duplicate-code check in GuardarObra is what rejects the second.
        return pref + (max + 1).ToString("000", Inv);
    }

    /// <summary>Crea o edita la cabecera de una obra. El código es el que escribe el cliente
    /// («OB-2026-0007», de su Excel) y no se reemplaza. Devuelve (id, error).</summary>
    public static (long Id, string? Error) GuardarObra(long? id, string codigo, string nombre, long? clienteId,
        string direccion, DateTime? inicio, DateTime? termino, double gg, double util, double retencion, double anticipo, string observaciones)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 3) return (0, "Escribe el nombre de la obra.");
        if (inicio.HasValue && termino.HasValue && termino < inicio) return (0, "La fecha de término no puede ser anterior al inicio.");
        if (gg < 0 || util < 0 || gg > 100 || util > 100) return (0, "Los gastos generales y la utilidad van de 0 a 100 %.");
        if (retencion < 0 || retencion > 30) return (0, "La retención va de 0 a 30 %.");
        if (anticipo < 0) return (0, "El anticipo no puede ser negativo.");
        using var cn = Db.Open();
        codigo = (codigo ?? "").Trim();
        if (codigo.Length == 0) codigo = NuevoCodigo(cn, DateTime.Today);
        // The obra's own row is excluded when editing; a new obra passes id 0, which no stored row
        // is expected to have.
        var otra = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM obras WHERE codigo = $c AND id <> $i", ("$c", codigo), ("$i", id ?? 0));
        if (otra > 0) return (0, $"Ya existe una obra con el código {codigo}.");
        var p = new (string, object?)[]
        {
            ("$c", codigo), ("$n", nombre), ("$cl", clienteId is > 0 ? clienteId : null), ("$d", (direccion ?? "").Trim()),
            ("$fi", inicio is null ? null : F(inicio.Value)), ("$ft", termino is null ? null : F(termino.Value)),
            ("$gg", gg), ("$ut", util), ("$re", retencion), ("$an", Math.Round(anticipo, 2)),
            ("$ob", (observaciones ?? "").Trim()), ("$i", id ?? 0),
        };
        if (id is > 0)
            Db.Execute(cn, @"UPDATE obras SET codigo = $c, nombre = $n, cliente_id = $cl, direccion = $d, fecha_inicio = $fi, fecha_termino = $ft,
                             gg_pct = $gg, util_pct = $ut, retencion_pct = $re, anticipo = $an, observaciones = $ob, updated_at = datetime('now','localtime')
                             WHERE id = $i", p);
        else
            Db.Execute(cn, @"INSERT INTO obras (codigo, nombre, cliente_id, direccion, fecha_inicio, fecha_termino, gg_pct, util_pct, retencion_pct, anticipo, observaciones)
                         VALUES ($c, $n, $cl, $d, $fi, $ft, $gg, $ut, $re, $an, $ob)", p);
        return (id is > 0 ? id.Value : Db.LastInsertId(cn), null);
    }

    public static string? CambiarEstado(long obraId, string estado)
    {
        if (Estados.All(e => e.Codigo != estado)) return "Estado desconocido.";
        using var cn = Db.Open();
        // Annulling is refused while any payment state other than ANULADO exists; other state
        // changes have no such check.
        if (estado == "ANULADA" && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM obra_estados_pago WHERE obra_id = $o AND estado <> 'ANULADO'", ("$o", obraId)) > 0)
            return "La obra tiene estados de pago vigentes: anúlalos primero.";
        Db.Execute(cn, "UPDATE obras SET estado = $e, updated_at = datetime('now','localtime') WHERE id = $o", ("$e", estado), ("$o", obraId));
        return null;
    }

    /// <summary>Elimina una obra cargada por error, junto con su presupuesto. Solo se permite
    /// mientras no tenga avance, estados de pago ni gastos: en cuanto hay movimiento, la obra
    /// queda como historia y se anula («cambiar estado») — borrarla dejaría
    /// huecos en la trazabilidad de plata real. La auditoría conserva la huella.</summary>
    public static string? EliminarObra(long obraId)
    {
        using var cn = Db.Open();
        var o = ObraPorId(cn, obraId);
        if (o is null) return "La obra no existe.";
        // Any progress, payment state or expense blocks deletion, even when annulled; the obra
        // must then be annulled instead.
        foreach (var (tabla, que) in new[] { ("obra_avances", "avance"), ("obra_estados_pago", "estados de pago"), ("obra_gastos", "gastos") })
            if (Db.Scalar<long>(cn, $"SELECT COUNT(*) FROM {tabla} WHERE obra_id = $o", ("$o", obraId)) > 0)
                return $"La obra ya tiene {que}: no se elimina (quedaría sin historia). Si no va, cámbiala a «Anulada».";
        // Child rows go first, APU lines before their partidas, and the obra row last, inside one
        // transaction so a failure leaves nothing half deleted.
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, "DELETE FROM obra_apu WHERE partida_id IN (SELECT id FROM obra_partidas WHERE obra_id = $o)", ("$o", obraId));
        Db.Execute(cn, "DELETE FROM obra_partidas WHERE obra_id = $o", ("$o", obraId));
        Db.Execute(cn, "DELETE FROM obra_bitacora WHERE obra_id = $o", ("$o", obraId));
        Db.Execute(cn, "DELETE FROM obras WHERE id = $o", ("$o", obraId));
        tx.Commit();
        // The audit entry is written only after the commit, so a failed delete leaves no record
        // claiming it happened.
        ConsultaVentaService.Auditar("obras", "eliminar_obra", "obra", obraId, $"Obra {o.Codigo} eliminada (estaba en presupuesto)", "warning");
        return null;
    }

    // ========== Cuadro de partidas ==========
    /// <summary>Partidas de una obra con su precio unitario calculado. Si <paramref name="hasta"/>
    /// viene, el avance que ve cada partida es solo el de los periodos hasta esa fecha (para el
    /// estado de pago); si no, el avance total.</summary>
    public static List<Partida> Partidas(SqliteConnection cn, long obraId, DateTime? hasta = null)
    {
        var ob = Db.Query(cn, "SELECT gg_pct, util_pct FROM obras WHERE id = $o", ("$o", obraId)).FirstOrDefault();
        // GG and utilidad are stored as percentages and summed into one multiplier, e.g. 15 and 10
        // give 1.25; a missing obra row leaves the factor at 1.
        var factor = ob is null ? 1d : 1d + (Convert.ToDouble(ob["gg_pct"]) + Convert.ToDouble(ob["util_pct"])) / 100d;
        var apu = Db.Query(cn, "SELECT a.* FROM obra_apu a JOIN obra_partidas p ON p.id = a.partida_id WHERE p.obra_id = $o ORDER BY a.id", ("$o", obraId))
            .GroupBy(r => Convert.ToInt64(r["partida_id"]))
            .ToDictionary(g => g.Key, g => (IReadOnlyList<LineaApu>)g.Select(r => new LineaApu(Convert.ToString(r["tipo"]) ?? "OTRO",
                r["producto_id"] is null ? null : Convert.ToInt64(r["producto_id"]), Convert.ToString(r["descripcion"]) ?? "",
                Convert.ToString(r["unidad"]) ?? "", Convert.ToDouble(r["cantidad"]), Convert.ToDouble(r["costo_unit"]))).ToList());
        // An empty $h disables the date filter, so without "hasta" all progress is summed; dates
        // compare as "yyyy-MM-dd" text, which orders the same as the dates.
        var avance = Db.Query(cn, @"SELECT partida_id, SUM(cantidad) AS c FROM obra_avances WHERE obra_id = $o AND ($h = '' OR fecha <= $h) GROUP BY partida_id",
            ("$o", obraId), ("$h", hasta is null ? "" : F(hasta.Value)))
            .ToDictionary(r => Convert.ToInt64(r["partida_id"]), r => Convert.ToDouble(r["c"]));
        // The SQL order is replaced by the in-memory sort below, which orders items numerically
        // through ClaveItem; additional items always come after the base ones.
        return Db.Query(cn, "SELECT * FROM obra_partidas WHERE obra_id = $o ORDER BY es_adicional, orden, id", ("$o", obraId))
            .Select(r =>
            {
                var id = Convert.ToInt64(r["id"]);
                return new Partida(id, obraId, Convert.ToString(r["item"]) ?? "", Convert.ToString(r["descripcion"]) ?? "",
                    Convert.ToString(r["unidad"]) ?? "", Convert.ToDouble(r["cantidad"]),
                    r["precio_manual"] is null ? null : Convert.ToDouble(r["precio_manual"]),
                    Convert.ToInt64(r["es_adicional"]) == 1, LeerFecha(r["fecha_inicio"]), LeerFecha(r["fecha_fin"]),
                    Convert.ToInt32(r["orden"]), apu.GetValueOrDefault(id) ?? [], factor,
                    Math.Round(avance.GetValueOrDefault(id), 4));
            })
            .OrderBy(p => p.Adicional).ThenBy(p => ClaveItem(p.Item), StringComparer.Ordinal).ThenBy(p => p.Orden).ThenBy(p => p.Id)
            .ToList();
    }

    /// <summary>Clave de orden numérica de un ítem del maestro: «2.10» va después de «2.9».
    /// Ítems no numéricos (si un sistema los usa) van al final, tal cual venían.</summary>
    public static string ClaveItem(string item)
    {
        var partes = (item ?? "").Trim().TrimEnd('.').Split('.');
        // A segment that is empty, longer than six characters or not all digits makes the whole
        // item non-numeric; the "~" prefix sorts it after every numeric key under ordinal
        // comparison, keeping its own text as tiebreak.
        if (partes.Length == 0 || partes.Any(x => x.Length == 0 || x.Length > 6 || !x.All(char.IsDigit)))
            return "~" + (item ?? "").Trim();
        // Each segment is zero-padded to six digits so ordinal string order matches numeric order:
        // "2.9" becomes "000002.000009" and "2.10" becomes "000002.000010".
        return string.Join(".", partes.Select(x => x.PadLeft(6, '0')));
    }

    /// <summary>Nivel del ítem en el árbol: 0 = partida de primer nivel (1, 2, 3…), 1 = 1.1, 2 = 1.1.1.</summary>
    public static int NivelItem(string item)
    {
        var c = ClaveItem(item);
        // Non-numeric items count as top level; otherwise the level is the number of dots in the
        // key, so "1.1.1" gives 2.
        return c.StartsWith('~') ? 0 : c.Count(ch => ch == '.');
    }

    /// <summary>Próximo código al agregar un ítem: sin padre, el siguiente de primer nivel; con
    /// padre («2.1.3»), el siguiente hijo de ese padre («2.1.4»).</summary>
    public static string SiguienteItem(IEnumerable<string> existentes, string? padre = null)
    {
        // Only numeric codes take part, so int.Parse below never sees a non-digit segment; a
        // trailing dot is dropped so "2." counts as "2".
        var codigos = existentes.Select(x => (x ?? "").Trim().TrimEnd('.')).Where(x => !ClaveItem(x).StartsWith('~')).ToList();
        padre = (padre ?? "").Trim().TrimEnd('.');
        // A missing or non-numeric parent falls back to the next top-level number, e.g. existing
        // "1", "2.3", "3" gives "4"; with no codes at all it gives "1".
        if (padre.Length == 0 || ClaveItem(padre).StartsWith('~'))
            return (codigos.Select(x => int.Parse(x.Split('.')[0])).DefaultIfEmpty(0).Max() + 1).ToString();
        var hijos = codigos.Where(x => x.StartsWith(padre + ".", StringComparison.Ordinal)
                                       && x.Count(c => c == '.') == padre.Count(c => c == '.') + 1)
                           .Select(x => int.Parse(x[(padre.Length + 1)..]));
        return $"{padre}.{hijos.DefaultIfEmpty(0).Max() + 1}";
    }

    public static List<Partida> Partidas(long obraId) { using var cn = Db.Open(); return Partidas(cn, obraId); }
}
