using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Secuencia manual de la fábrica y el agrupador por formato.
///   Se juntan las órdenes del mismo formato (aunque sean de clientes
///   distintos) dentro de una ventana de días. Lo que no tiene formato solo
///   se junta con las órdenes de su mismo producto.</summary>
public static class SecuenciaService
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Ventana (días) por defecto: cuánto más tarde puede vencer una
    /// orden para entrar en el bloque de la primera de su formato.</summary>
    public const int VentanaPorDefecto = 3;

    // ---- Formato de cada producto ------------------------------------------

    /// <summary>productoId → formato (ej.: «Matriz 50×50»), los activos.</summary>
    public static Dictionary<long, string> Formatos(SqliteConnection cn)
    {
        // If several active rows share a producto_id, the last one returned wins.
        return Db.Query(cn,
                @"SELECT producto_id, formato FROM fabrica_formatos
                   WHERE IFNULL(borrado,0) = 0 AND formato <> ''")
            .GroupBy(r => Convert.ToInt64(r["producto_id"]))
            .ToDictionary(g => g.Key, g => Convert.ToString(g.Last()["formato"]) ?? "");
    }

    /// <summary>Fija (o quita, si va vacío) el formato de un producto.</summary>
    public static string? FijarFormato(long productoId, string formato)
    {
        formato = (formato ?? "").Trim();
        // The length check runs after trimming, so surrounding spaces do not count toward the
        // 60-character limit.
        if (formato.Length > 60)
            return "El formato va corto (ej.: Matriz 50×50, Molde A, Blanco).";
        using var cn = Db.Open();
        var uuid = Db.Scalar<string>(cn, "SELECT uuid FROM productos WHERE id = $p", ("$p", productoId));
        // The key is the product's uuid, or its id when the uuid is empty. Setting an empty format
        // stores "" and does not delete anything. Formatos then drops the row through formato <>
        // ''.
        var clave = !string.IsNullOrEmpty(uuid) ? uuid : productoId.ToString(Inv);
        Db.Execute(cn,
            @"INSERT INTO fabrica_formatos (clave, producto_id, formato) VALUES ($c, $p, $f)
                         ON CONFLICT(clave) DO UPDATE SET formato = excluded.formato, borrado = 0, updated_at = datetime('now','localtime')",
            ("$c", clave), ("$p", productoId), ("$f", formato));
        return null;
    }

    /// <summary>Formato de cada orden pendiente: el de su producto principal
    /// (la línea que más pesa); si no tiene, «P:producto» — es decir,
    /// solo se junta con las órdenes de ese mismo producto.</summary>
    public static Dictionary<long, string> FormatoDeOrdenes(SqliteConnection cn, IEnumerable<long> ordenes)
    {
        var fmt = Formatos(cn);
        var ids = ordenes.ToList();
        // Returning early avoids building an invalid "IN ()" clause.
        if (ids.Count == 0) return new Dictionary<long, string>();
        return Db.Query(cn,
                "SELECT orden_id, producto_id, cantidad_pedida FROM produccion_ordenes_detalle " +
                $"WHERE orden_id IN ({string.Join(",", ids)})")
            .GroupBy(r => Convert.ToInt64(r["orden_id"]))
            .ToDictionary(g => g.Key, g => {
                // The principal product is the line with the largest cantidad_pedida. On a tie,
                // the first row the query returns wins.
                var principal = Convert.ToInt64(g.OrderByDescending(r => Convert.ToDouble(r["cantidad_pedida"])).First()["producto_id"]);
                // The F: and P: prefixes stop a format name from ever matching a product id.
                // Lowercasing makes "Molde A" and "molde a" group together.
                return fmt.TryGetValue(principal, out var f) && f.Length > 0
                    ? "F:" + f.ToLowerInvariant()
                    : "P:" + principal.ToString(Inv);
            });
    }

    /// <summary>La secuencia fijada por el planificador: ordenId → posición.
    /// Solo cuenta la de las órdenes hoy PENDIENTES: el resto, lo que ya
    /// bajó, queda fuera.</summary>
    public static Dictionary<long, double> Posiciones(SqliteConnection cn)
    {
        return Db.Query(cn,
                @"SELECT s.orden_id, s.posicion FROM fabrica_secuencia s JOIN produccion_ordenes o ON o.id = s.orden_id
                        WHERE IFNULL(s.borrado,0) = 0 AND o.estado = 'PENDIENTE' AND IFNULL(o.borrado,0) = 0")
            .GroupBy(r => Convert.ToInt64(r["orden_id"]))
            .ToDictionary(g => g.Key, g => Convert.ToDouble(g.Last()["posicion"]));
    }

    public static bool HaySecuencia()
    {
        using var cn = Db.Open();
        // Only positions of orders that are still pending count toward having a sequence.
        return Posiciones(cn).Count > 0;
    }

    /// <summary>Las órdenes con posición fijada van en su orden; las sueltas
    /// (por compromiso) se intercalan delante de la primera fijada que vence
    /// después que ellas, para que una orden nueva no te baraje media fábrica.
    /// Las que quedan van al final.</summary>
    public static List<long> Ordenar(IReadOnlyList<(long Id, DateTime Compromiso)> porCompromiso, IReadOnlyDictionary<long, double> posiciones)
    {
        var fijadas = porCompromiso.Where(o => posiciones.ContainsKey(o.Id)).OrderBy(o => posiciones[o.Id]).ToList();
        // Loose orders keep the incoming order, so the caller must pass porCompromiso already
        // sorted by compromise.
        var sueltas = porCompromiso.Where(o => !posiciones.ContainsKey(o.Id)).ToList();   // ya vienen por compromiso
        var orden = new List<long>();
        int i = 0;
        foreach (var f in fijadas)
        {
            while (i < sueltas.Count && sueltas[i].Compromiso < f.Compromiso) orden.Add(sueltas[i++].Id);
            orden.Add(f.Id);
        }
        while (i < sueltas.Count) orden.Add(sueltas[i++].Id);
        return orden;
    }

    public static void Guardar(IReadOnlyList<long> ordenes)
    {
        using var cn = Db.Open();
        // All positions are written in one transaction, so a failure part way through commits none
        // of them.
        using var tx = cn.BeginTransaction();
        for (int k = 0; k < ordenes.Count; k++)
        {
            // The key is the order's uuid when it has one, otherwise its id as invariant text. The
            // ON CONFLICT upsert therefore reuses the same row and clears borrado on it.
            var uuid = Db.Scalar<string>(cn, "SELECT uuid FROM produccion_ordenes WHERE id = $o", ("$o", ordenes[k]));
            var clave = !string.IsNullOrEmpty(uuid) ? uuid : ordenes[k].ToString(Inv);
            Db.Execute(cn,
                @"INSERT INTO fabrica_secuencia (clave, orden_id, posicion) VALUES ($c, $o, $p)
                             ON CONFLICT(clave) DO UPDATE SET posicion = excluded.posicion, borrado = 0, updated_at = datetime('now','localtime')",
                ("$c", clave), ("$o", ordenes[k]), ("$p", (k + 1) * 10d));
        }
        tx.Commit();
    }

    /// <summary>Quitar la secuencia: las órdenes vuelven a ordenarse solas por
    /// compromiso (las posiciones se borran).</summary>
    public static void Restablecer()
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE fabrica_secuencia SET borrado = 1, updated_at = datetime('now','localtime') WHERE IFNULL(borrado,0) = 0");
    }

    /// <summary>La secuencia efectiva, la de
    /// <see cref="IndustriaService.Programar"/>.</summary>
    public static List<long> Actual() => IndustriaService.Programar().Orden.ToList();

    // ---- Mover órdenes -------------------------------------------------------

    /// <summary>Mueve una orden entre las pendientes: antes de otra, o al final
    /// (<paramref name="antesDe"/> = null).</summary>
    public static string? Mover(long ordenId, long? antesDe)
    {
        // Moving an order before itself is a no-op and saves nothing.
        if (antesDe == ordenId) return null;
        var orden = Actual();
        // Remove fails when the order is not in the current sequence, which means it is no longer
        // pending.
        if (!orden.Remove(ordenId)) return "Esa orden ya no está pendiente.";
        // If antesDe is null or no longer pending, the order goes to the end.
        int idx = antesDe is long a ? orden.IndexOf(a) : -1;
        if (idx < 0) orden.Add(ordenId); else orden.Insert(idx, ordenId);
        Guardar(orden);
        return null;
    }

    /// <summary>Mueve una orden justo después de otra.</summary>
    public static string? MoverDespues(long ordenId, long despuesDe)
    {
        // Moving an order after itself is a no-op and saves nothing.
        if (despuesDe == ordenId) return null;
        var orden = Actual();
        if (!orden.Remove(ordenId)) return "Esa orden ya no está pendiente.";
        int idx = orden.IndexOf(despuesDe);
        // If despuesDe is not found, the order goes to the end.
        if (idx < 0) orden.Add(ordenId); else orden.Insert(idx + 1, ordenId);
        Guardar(orden);
        return null;
    }

    /// <summary>Los productos con receta activa, con su formato («» si no tiene).</summary>
    public static List<(long Id, string Codigo, string Nombre, string Formato)> ProductosConFormato()
    {
        using var cn = Db.Open();
        var fmt = Formatos(cn);
        return Db.Query(cn,
                @"SELECT p.id, p.codigo, p.nombre FROM productos p WHERE p.activo = 1
                                AND EXISTS (SELECT 1 FROM produccion_recetas r WHERE r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0)
                              ORDER BY p.nombre")
            .Select(r => (Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "",
                          fmt.GetValueOrDefault(Convert.ToInt64(r["id"]), "")))
            .ToList();
    }

    // ---- El agrupador -------------------------------------------------------

    /// <summary>Lo que se mide de una secuencia: los cambios de formato, los
    /// minutos de preparación y las órdenes atrasadas.</summary>
    public sealed record Resultado(int Cambios, double MinPreparacion, int Atrasadas);

    /// <summary>Una orden del agrupador: su número, su compromiso y su formato.</summary>
    public sealed record OrdenSec(long Id, long Numero, DateTime Compromiso, string Formato);

    /// <summary>
    /// La secuencia propuesta, con la medida del orden de hoy y la del
    /// propuesto, y la ventana con la que se agrupó.
    /// </summary>
    public sealed record Propuesta(IReadOnlyList<long> Orden, Resultado Antes, Resultado Despues, int Ventana)
    {
        /// <summary>Merece la pena: menos cambios y sin más atrasos.</summary>
        public bool Mejora => Despues.Cambios < Antes.Cambios && Despues.Atrasadas <= Antes.Atrasadas;
        /// <summary>
        /// The value is clamped at zero, so a proposal that needs more preparation time shows 0
        /// rather than a negative saving.
        /// </summary>
        public double MinAhorrados => Math.Max(0, Antes.MinPreparacion - Despues.MinPreparacion);
    }

    /// <summary>Lo que se mide de un programa.</summary>
    static Resultado Medir(IndustriaService.Programa p) =>
        new(p.Cambios, Math.Round(p.MinPreparacion, 1), p.OrdenesAtrasadas);

    /// <summary>
    /// Agrupa por FORMATO. Empieza con la ventana pedida y, mientras la
    /// propuesta no tenga menos cambios sin más atrasos, la reduce a la mitad
    /// hasta llegar a cero. Si ninguna sale a cuenta, deja el orden de hoy.
    /// </summary>
    public static Propuesta Agrupar(int ventanaDias = VentanaPorDefecto, DateTime? ahora = null)
    {
        var t0 = ahora ?? DateTime.Now;
        var plan = IndustriaService.Programar(t0);                        // el orden de hoy
        var antes = Medir(plan);
        using var cn = Db.Open();
        var fmt = FormatoDeOrdenes(cn, plan.Orden);
        // Number and compromise come from the first block of each order. Orders with no block are
        // dropped from the grouping below.
        var comp = plan.Bloques.GroupBy(b => b.OrdenId).ToDictionary(g => g.Key, g => (g.First().Numero, g.First().Compromiso));
        var ordenes = plan.Orden.Where(comp.ContainsKey)
            .Select(id => new OrdenSec(id, comp[id].Numero, comp[id].Compromiso, fmt.GetValueOrDefault(id, "?"))).ToList();

        // Each pass halves the window and gives up after zero. With 3 it tries 3, 1, 0 and then
        // stops, because a window of 0 sets v to -1.
        for (int v = Math.Max(0, ventanaDias); v >= 0; v = v == 0 ? -1 : v / 2)   // cada vez más estricta, a la mitad
        {
            var lista = AgruparLista(ordenes, v);
            // If a window reproduces today's order, there is nothing to measure, so it tries the
            // next smaller one. At zero there is nothing smaller left.
            if (lista.SequenceEqual(plan.Orden))                          // ya está así
            {
                if (v == 0) break;
                continue;
            }
            var despues = Medir(IndustriaService.Programar(t0, lista));
            // Sale a cuenta: menos cambios y no más atrasos.
            if (despues.Atrasadas <= antes.Atrasadas && despues.Cambios < antes.Cambios)
                return new Propuesta(lista, antes, despues, v);
            if (v == 0) break;
        }
        // When no window pays off, today's order is returned with Antes == Despues and window 0.
        // Mejora is then false.
        return new Propuesta(plan.Orden, antes, antes, 0);   // no sale a cuenta: se queda como está
    }

    /// <summary>
    /// Recorre las órdenes en el orden dado; detrás de cada una entran seguidas
    /// las que quedan del mismo formato cuyo compromiso cae dentro de la ventana.
    /// </summary>
    public static List<long> AgruparLista(IReadOnlyList<OrdenSec> ordenes, int ventanaDias)
    {
        var porCompromiso = ordenes.ToList();
        var lista = new List<long>();
        while (porCompromiso.Count > 0)
        {
            var o = porCompromiso[0];
            porCompromiso.RemoveAt(0);
            lista.Add(o.Id);
            // The window is measured from the compromise of the order heading the block, not from
            // the last one added. With a window of 3 and a head due on day 10, anything due by day
            // 13 joins, including orders due earlier. Keys are compared with ==, so formats that
            // differ only in case were already merged by FormatoDeOrdenes. The ToList copy lets
            // the loop remove items from porCompromiso while iterating.
            foreach (var x in porCompromiso.Where(x => x.Formato == o.Formato && x.Compromiso <= o.Compromiso.AddDays(ventanaDias)).ToList())
            { porCompromiso.Remove(x); lista.Add(x.Id); }
        }
        return lista;
    }
}
