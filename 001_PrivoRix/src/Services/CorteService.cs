using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Despiece y optimizador de corte: materiales (barras y planchas de un producto), el despiece de
/// cada producto en piezas de esos materiales, los retazos guardados y el plan de corte que
/// acomoda las piezas gastando lo menos posible. Tablas corte_materiales, corte_despieces y
/// corte_retazos; las medidas van en milímetros.
/// </summary>
public static class CorteService
{
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Medida para mostrar: «6.000 mm».</summary>
    public static string Mm(double v) => v.ToString("#,##0.#", Cl) + " mm";

    // ---------------------------------------------------------------- tipos

    /// <summary>Material de corte: el producto que se compra en barras (largo) o planchas (largo × ancho).</summary>
    public sealed record Material(long ProductoId, string Nombre, bool EsBarra, double Largo, double Ancho,
        double Kerf, double RetazoMin, bool Rotar)
    {
        public string Medidas => EsBarra ? $"barra de {Mm(Largo)}" : $"plancha de {Mm(Largo)} × {Mm(Ancho)}";
    }

    /// <summary>Una pieza a cortar (ancho 0 en barras).</summary>
    public sealed record Pieza(string Etiqueta, double Largo, double Ancho);

    /// <summary>Línea del despiece de un producto: por cada unidad, tantas piezas de ese material.</summary>
    public sealed record LineaDespiece(long MaterialId, string Etiqueta, double Largo, double Ancho, int Cantidad);

    /// <summary>Retazo guardado para usarlo en un próximo corte (ancho 0: de barra).</summary>
    public sealed record Retazo(long Id, long MaterialId, string Material, double Largo, double Ancho, string Origen, string Fecha);

    /// <summary>Un corte dentro de una barra: desde dónde y cuánto.</summary>
    public sealed record Corte(string Etiqueta, double Desde, double Largo);

    /// <summary>Barra del plan: nueva o un retazo guardado, con sus cortes en orden.</summary>
    public sealed class Barra
    {
        public double Largo { get; init; }
        public bool EsRetazo { get; init; }
        public long RetazoId { get; init; }
        public List<Corte> Cortes { get; } = new();

        /// <summary>Lo que ocupan los cortes con la hoja de la sierra de cada uno.</summary>
        public double Usado(double kerf) => Cortes.Sum(c => c.Largo) + kerf * Cortes.Count;

        /// <summary>Lo que sobra de la barra después de cortar todo.</summary>
        public double Sobrante(double kerf) => Math.Max(0, Largo - Usado(kerf));
    }

    /// <summary>Pieza puesta en una plancha: X a lo largo, Y a lo ancho.</summary>
    public sealed record PiezaColocada(string Etiqueta, double X, double Y, double Largo, double Ancho, bool Girada);

    /// <summary>Plancha del plan con sus piezas.</summary>
    public sealed class Plancha
    {
        public double Largo { get; init; }
        public double Ancho { get; init; }
        public List<PiezaColocada> Piezas { get; } = new();
        internal List<(double X, double Y, double L, double A)> Libres { get; } = new();
        public double Aprovechamiento => Largo * Ancho <= 0 ? 0 : Piezas.Sum(p => p.Largo * p.Ancho) / (Largo * Ancho) * 100;
    }

    /// <summary>Resultado de optimizar: las barras o planchas con sus piezas, o el error.</summary>
    public sealed class Plan
    {
        public Material Material { get; init; } = null!;
        public string? Error { get; init; }
        public List<Barra> Barras { get; } = new();
        public List<Plancha> Planchas { get; } = new();
        public int TotalPiezas { get; init; }
        public int BarrasNuevas => Barras.Count(b => !b.EsRetazo);
        public int RetazosUsados => Barras.Count(b => b.EsRetazo);
        /// <summary>Sobrantes de barra que alcanzan el largo mínimo de retazo: se guardan.</summary>
        public List<double> SobrantesUtiles => Barras.Select(b => b.Sobrante(Material.Kerf))
            .Where(s => s > 0 && s >= Material.RetazoMin).ToList();
        /// <summary>Lo que se pierde en barras: sierra y sobrantes muy cortos para guardarse.</summary>
        public double Desperdicio => Barras.Sum(b => b.Largo) - Barras.Sum(b => b.Cortes.Sum(c => c.Largo)) - SobrantesUtiles.Sum();
        /// <summary>Porcentaje del material usado que queda en piezas.</summary>
        public double Aprovechamiento
        {
            get
            {
                if (Material.EsBarra)
                {
                    var total = Barras.Sum(b => b.Largo);
                    return total <= 0 ? 0 : Barras.Sum(b => b.Cortes.Sum(c => c.Largo)) / total * 100;
                }
                var area = Planchas.Sum(p => p.Largo * p.Ancho);
                return area <= 0 ? 0 : Planchas.Sum(p => p.Piezas.Sum(z => z.Largo * z.Ancho)) / area * 100;
            }
        }
    }

    // ---------------------------------------------------------------- materiales

    public static List<Material> Materiales()
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT m.producto_id, IFNULL(p.nombre, '') AS nombre, m.tipo, m.largo, m.ancho, m.kerf, m.retazo_min, m.rotar
                                FROM corte_materiales m LEFT JOIN productos p ON p.id = m.producto_id
                               WHERE IFNULL(m.borrado, 0) = 0
                               ORDER BY p.nombre")
            .Select(LeerMaterial).ToList();
    }

    private static Material LeerMaterial(Dictionary<string, object?> r) => new(
        Convert.ToInt64(r["producto_id"]), Convert.ToString(r["nombre"]) ?? "",
        !string.Equals(Convert.ToString(r["tipo"]), "PLANCHA", StringComparison.OrdinalIgnoreCase),
        Convert.ToDouble(r["largo"] ?? 0d), Convert.ToDouble(r["ancho"] ?? 0d), Convert.ToDouble(r["kerf"] ?? 0d),
        Convert.ToDouble(r["retazo_min"] ?? 0d), Convert.ToInt64(r["rotar"] ?? 1L) != 0);

    private static Material? MaterialDe(SqliteConnection cn, long productoId)
        => Db.Query(cn, @"SELECT m.producto_id, IFNULL(p.nombre, '') AS nombre, m.tipo, m.largo, m.ancho, m.kerf, m.retazo_min, m.rotar
                            FROM corte_materiales m LEFT JOIN productos p ON p.id = m.producto_id
                           WHERE m.producto_id = $p AND IFNULL(m.borrado, 0) = 0", ("$p", productoId))
            .Select(LeerMaterial).FirstOrDefault();

    /// <summary>Crea o corrige el material de un producto. tipo: «BARRA» o «PLANCHA». Error o null.</summary>
    public static string? GuardarMaterial(long productoId, string tipo, double largo, double ancho, double kerf, double retazoMin, bool rotar)
    {
        if (productoId <= 0) return "Elige el producto que se corta.";
        bool plancha = string.Equals(tipo, "PLANCHA", StringComparison.OrdinalIgnoreCase);
        if (largo <= 0) return "Indica el largo en mm.";
        if (plancha && ancho <= 0) return "Una plancha lleva también el ancho en mm.";
        if (kerf < 0 || retazoMin < 0) return "El corte y el retazo mínimo no pueden ser negativos.";
        if (kerf >= largo) return "El corte de la sierra no puede ser mayor que el material.";
        using var cn = Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE id = $p", ("$p", productoId)) == 0)
            return "El producto no existe.";
        var id = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(id), 0) FROM corte_materiales WHERE producto_id = $p", ("$p", productoId));
        var pars = new (string, object?)[]
        {
            ("$p", productoId), ("$t", plancha ? "PLANCHA" : "BARRA"), ("$l", largo), ("$a", plancha ? ancho : 0),
            ("$k", kerf), ("$r", retazoMin), ("$g", rotar ? 1 : 0), ("$id", id),
        };
        if (id > 0)
            Db.Execute(cn, @"UPDATE corte_materiales SET tipo = $t, largo = $l, ancho = $a, kerf = $k, retazo_min = $r, rotar = $g, borrado = 0
                             WHERE id = $id", pars);
        else
            Db.Execute(cn, @"INSERT INTO corte_materiales (producto_id, tipo, largo, ancho, kerf, retazo_min, rotar)
                             VALUES ($p, $t, $l, $a, $k, $r, $g)", pars);
        return null;
    }

    /// <summary>Saca el producto del optimizador (el producto sigue en el inventario). Error o null.</summary>
    public static string? EliminarMaterial(long productoId)
    {
        using var cn = Db.Open();
        var usos = Db.Scalar<long>(cn, "SELECT COUNT(DISTINCT producto_id) FROM corte_despieces WHERE material_id = $p AND IFNULL(borrado, 0) = 0",
            ("$p", productoId));
        if (usos > 0) return $"Está en el despiece de {usos} producto(s): quítalo de ahí primero.";
        Db.Execute(cn, "UPDATE corte_materiales SET borrado = 1 WHERE producto_id = $p", ("$p", productoId));
        Db.Execute(cn, "UPDATE corte_retazos SET borrado = 1 WHERE material_id = $p AND IFNULL(borrado, 0) = 0", ("$p", productoId));
        return null;
    }

    // ---------------------------------------------------------------- despiece

    public static List<LineaDespiece> Despiece(long productoId)
    {
        using var cn = Db.Open();
        return Despiece(cn, productoId);
    }

    private static List<LineaDespiece> Despiece(SqliteConnection cn, long productoId)
        => Db.Query(cn, @"SELECT material_id, etiqueta, largo, ancho, cantidad FROM corte_despieces
                           WHERE producto_id = $p AND IFNULL(borrado, 0) = 0 ORDER BY id", ("$p", productoId))
            .Select(r => new LineaDespiece(Convert.ToInt64(r["material_id"]), Convert.ToString(r["etiqueta"]) ?? "",
                Convert.ToDouble(r["largo"] ?? 0d), Convert.ToDouble(r["ancho"] ?? 0d), Convert.ToInt32(r["cantidad"] ?? 0L)))
            .ToList();

    /// <summary>Reemplaza el despiece de un producto (piezas por unidad). Error o null.</summary>
    public static string? GuardarDespiece(long productoId, IEnumerable<(long MaterialId, string Etiqueta, double Largo, double Ancho, int Cantidad)> piezas)
    {
        if (productoId <= 0) return "Elige el producto.";
        var lista = piezas.ToList();
        using var cn = Db.Open();
        var materiales = Materiales().ToDictionary(m => m.ProductoId);
        int fila = 0;
        foreach (var p in lista)
        {
            fila++;
            var nombre = (p.Etiqueta ?? "").Trim().Length > 0 ? $"«{p.Etiqueta.Trim()}»" : $"de la fila {fila}";
            if (!materiales.TryGetValue(p.MaterialId, out var m)) return $"Elige el material de la pieza {nombre}.";
            if (p.Largo <= 0 || p.Cantidad <= 0) return $"Indica el largo y la cantidad de la pieza {nombre}.";
            if (!m.EsBarra && p.Ancho <= 0) return $"La pieza {nombre} es de plancha: indica también el ancho.";
            if (!Cabe(m, p.Largo, m.EsBarra ? 0 : p.Ancho))
                return $"La pieza {nombre} no cabe en {m.Nombre} ({m.Medidas}).";
        }
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, "DELETE FROM corte_despieces WHERE producto_id = $p", ("$p", productoId));
        fila = 0;
        foreach (var p in lista)
        {
            fila++;
            var m = materiales[p.MaterialId];
            Db.Execute(cn, @"INSERT INTO corte_despieces (producto_id, material_id, etiqueta, largo, ancho, cantidad)
                             VALUES ($p, $m, $e, $l, $a, $c)",
                ("$p", productoId), ("$m", p.MaterialId),
                ("$e", (p.Etiqueta ?? "").Trim().Length > 0 ? p.Etiqueta.Trim() : $"P{fila}"),
                ("$l", p.Largo), ("$a", m.EsBarra ? 0 : p.Ancho), ("$c", p.Cantidad));
        }
        tx.Commit();
        return null;
    }

    /// <summary>Piezas para fabricar tantas unidades del producto, agrupadas por material.</summary>
    public static Dictionary<long, List<Pieza>> PiezasDeProducto(SqliteConnection cn, long productoId, double unidades)
    {
        var porMaterial = new Dictionary<long, List<Pieza>>();
        foreach (var l in Despiece(cn, productoId))
        {
            // Unidades fraccionarias: la pieza que falta entera se corta igual.
            var n = (int)Math.Ceiling(l.Cantidad * unidades - 1e-9);
            if (n <= 0) continue;
            if (!porMaterial.TryGetValue(l.MaterialId, out var lista)) porMaterial[l.MaterialId] = lista = new();
            for (int i = 0; i < n; i++) lista.Add(new Pieza(l.Etiqueta, l.Largo, l.Ancho));
        }
        return porMaterial;
    }

    /// <summary>Piezas de todos los productos de una orden de producción (cantidad pedida), por material.</summary>
    public static Dictionary<long, List<Pieza>> PiezasDeOrden(long ordenId)
    {
        using var cn = Db.Open();
        var total = new Dictionary<long, List<Pieza>>();
        foreach (var d in Db.Query(cn, "SELECT producto_id, cantidad_pedida FROM produccion_ordenes_detalle WHERE orden_id = $o ORDER BY id",
                     ("$o", ordenId)))
        {
            var porMaterial = PiezasDeProducto(cn, Convert.ToInt64(d["producto_id"] ?? 0L), Convert.ToDouble(d["cantidad_pedida"] ?? 0d));
            foreach (var (mat, piezas) in porMaterial)
            {
                if (!total.TryGetValue(mat, out var lista)) total[mat] = lista = new();
                lista.AddRange(piezas);
            }
        }
        return total;
    }

    // ---------------------------------------------------------------- retazos

    public static List<Retazo> Retazos()
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT r.id, r.material_id, IFNULL(p.nombre, '') AS material, r.largo, r.ancho, IFNULL(r.origen, '') AS origen,
                                     IFNULL(r.fecha, '') AS fecha
                                FROM corte_retazos r LEFT JOIN productos p ON p.id = r.material_id
                               WHERE IFNULL(r.borrado, 0) = 0 AND IFNULL(r.estado, 'DISPONIBLE') = 'DISPONIBLE'
                               ORDER BY p.nombre, r.largo DESC")
            .Select(r => new Retazo(Convert.ToInt64(r["id"]), Convert.ToInt64(r["material_id"]), Convert.ToString(r["material"]) ?? "",
                Convert.ToDouble(r["largo"] ?? 0d), Convert.ToDouble(r["ancho"] ?? 0d), Convert.ToString(r["origen"]) ?? "",
                Convert.ToString(r["fecha"]) ?? ""))
            .ToList();
    }

    /// <summary>Guarda un retazo del material (ancho 0 en barras). Error o null.</summary>
    public static string? AgregarRetazo(long materialId, double largo, double ancho, string origen)
    {
        using var cn = Db.Open();
        var m = MaterialDe(cn, materialId);
        if (m == null) return "Elige el material del retazo.";
        var error = MedidaRetazo(m, largo, ancho);
        if (error != null) return error;
        InsertarRetazo(cn, materialId, largo, m.EsBarra ? 0 : ancho, origen);
        return null;
    }

    private static string? MedidaRetazo(Material m, double largo, double ancho)
    {
        if (largo <= 0) return "Indica el largo del retazo en mm.";
        if (largo > m.Largo) return $"Un retazo no puede ser más largo que el material ({Mm(m.Largo)}).";
        if (!m.EsBarra && (ancho <= 0 || ancho > m.Ancho)) return $"Indica el ancho del retazo (hasta {Mm(m.Ancho)}).";
        return null;
    }

    private static void InsertarRetazo(SqliteConnection cn, long materialId, double largo, double ancho, string origen)
        => Db.Execute(cn, @"INSERT INTO corte_retazos (material_id, largo, ancho, origen, fecha, estado)
                             VALUES ($m, $l, $a, $o, datetime('now', 'localtime'), 'DISPONIBLE')",
            ("$m", materialId), ("$l", largo), ("$a", ancho), ("$o", origen ?? ""));

    /// <summary>Corrige las medidas de un retazo (se midió de nuevo). Error o null.</summary>
    public static string? EditarRetazo(long id, double largo, double ancho)
    {
        using var cn = Db.Open();
        var materialId = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(material_id), 0) FROM corte_retazos WHERE id = $id", ("$id", id));
        var m = MaterialDe(cn, materialId);
        if (m == null) return "El retazo ya no existe.";
        var error = MedidaRetazo(m, largo, ancho);
        if (error != null) return error;
        Db.Execute(cn, "UPDATE corte_retazos SET largo = $l, ancho = $a WHERE id = $id",
            ("$l", largo), ("$a", m.EsBarra ? 0 : ancho), ("$id", id));
        return null;
    }

    public static void DescartarRetazo(long id)
    {
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE corte_retazos SET estado = 'DESCARTADO' WHERE id = $id", ("$id", id));
    }

    /// <summary>Después de cortar una barra según el plan: los retazos que usó dejan de estar
    /// disponibles y los sobrantes útiles quedan como retazos nuevos. Devuelve cuántos de cada uno.</summary>
    public static (int Usados, int Nuevos) AplicarRetazos(Plan plan, string origen)
    {
        if (plan.Error != null || !plan.Material.EsBarra) return (0, 0);
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        int usados = 0, nuevos = 0;
        foreach (var b in plan.Barras)
        {
            if (b.EsRetazo && b.RetazoId > 0)
                usados += Db.Execute(cn, "UPDATE corte_retazos SET estado = 'USADO' WHERE id = $id AND IFNULL(estado, 'DISPONIBLE') = 'DISPONIBLE'",
                    ("$id", b.RetazoId));
            var s = b.Sobrante(plan.Material.Kerf);
            if (s > 0 && s >= plan.Material.RetazoMin)
            {
                InsertarRetazo(cn, plan.Material.ProductoId, Math.Floor(s), 0, origen);
                nuevos++;
            }
        }
        tx.Commit();
        return (usados, nuevos);
    }

    // ---------------------------------------------------------------- optimizar

    private static bool Cabe(Material m, double largo, double ancho)
        => m.EsBarra ? largo <= m.Largo
            : (largo <= m.Largo && ancho <= m.Ancho) || (m.Rotar && ancho <= m.Largo && largo <= m.Ancho);

    /// <summary>Acomoda las piezas en el material: barras (primero los retazos guardados si se pide)
    /// o planchas. Las piezas van de la más grande a la más chica, cada una donde menos sobra.</summary>
    public static Plan Optimizar(Material mat, List<Pieza> piezas, bool usarRetazos)
    {
        if (piezas.Count == 0) return new Plan { Material = mat, Error = "No hay piezas que cortar." };
        var grande = piezas.FirstOrDefault(p => !Cabe(mat, p.Largo, p.Ancho));
        if (grande != null)
            return new Plan
            {
                Material = mat,
                Error = $"La pieza «{grande.Etiqueta}» ({(mat.EsBarra ? Mm(grande.Largo) : Mm(grande.Largo) + " × " + Mm(grande.Ancho))}) no cabe en {mat.Medidas}.",
            };
        return mat.EsBarra ? OptimizarBarras(mat, piezas, usarRetazos) : OptimizarPlanchas(mat, piezas);
    }

    private static Plan OptimizarBarras(Material mat, List<Pieza> piezas, bool usarRetazos)
    {
        var plan = new Plan { Material = mat, TotalPiezas = piezas.Count };
        var retazos = usarRetazos
            ? Retazos().Where(r => r.MaterialId == mat.ProductoId && r.Ancho <= 0 && r.Largo > 0).OrderBy(r => r.Largo).ToList()
            : new List<Retazo>();
        foreach (var p in piezas.OrderByDescending(p => p.Largo))
        {
            // La barra ya abierta donde menos sobra al cortar la pieza; la sierra va entre corte y corte.
            Barra? mejor = null;
            double menor = double.MaxValue;
            foreach (var b in plan.Barras)
            {
                var queda = b.Largo - b.Usado(mat.Kerf) - p.Largo;
                if (queda >= -1e-9 && queda < menor) { menor = queda; mejor = b; }
            }
            if (mejor == null)
            {
                // Primero el retazo más corto que alcance; si no hay, una barra nueva.
                var r = retazos.FirstOrDefault(x => x.Largo >= p.Largo - 1e-9);
                if (r != null)
                {
                    retazos.Remove(r);
                    mejor = new Barra { Largo = r.Largo, EsRetazo = true, RetazoId = r.Id };
                }
                else mejor = new Barra { Largo = mat.Largo };
                plan.Barras.Add(mejor);
            }
            mejor.Cortes.Add(new Corte(p.Etiqueta, mejor.Usado(mat.Kerf), p.Largo));
        }
        // Los retazos primero (se cortan antes), luego las barras nuevas.
        plan.Barras.Sort((a, b) => b.EsRetazo.CompareTo(a.EsRetazo));
        return plan;
    }

    private static Plan OptimizarPlanchas(Material mat, List<Pieza> piezas)
    {
        var plan = new Plan { Material = mat, TotalPiezas = piezas.Count };
        var k = mat.Kerf;
        foreach (var p in piezas.OrderByDescending(p => p.Largo * p.Ancho).ThenByDescending(p => Math.Max(p.Largo, p.Ancho)))
        {
            if (!Colocar(plan.Planchas, p, mat, k))
            {
                var nueva = new Plancha { Largo = mat.Largo, Ancho = mat.Ancho };
                nueva.Libres.Add((0, 0, mat.Largo, mat.Ancho));
                plan.Planchas.Add(nueva);
                Colocar(new List<Plancha> { nueva }, p, mat, k);
            }
        }
        return plan;
    }

    /// <summary>Corte en guillotina: la pieza va en el hueco libre donde su lado más justo sobra
    /// menos; el hueco se parte en dos (a la derecha y abajo), descontando la sierra.</summary>
    private static bool Colocar(List<Plancha> planchas, Pieza p, Material mat, double k)
    {
        Plancha? mejorPlancha = null;
        int mejorHueco = -1;
        bool mejorGirada = false;
        double mejorPuntaje = double.MaxValue;
        foreach (var pl in planchas)
            for (int i = 0; i < pl.Libres.Count; i++)
            {
                var h = pl.Libres[i];
                foreach (var girada in mat.Rotar ? new[] { false, true } : new[] { false })
                {
                    double l = girada ? p.Ancho : p.Largo, a = girada ? p.Largo : p.Ancho;
                    if (l > h.L + 1e-9 || a > h.A + 1e-9) continue;
                    var puntaje = Math.Min(h.L - l, h.A - a);
                    if (puntaje < mejorPuntaje) { mejorPuntaje = puntaje; mejorPlancha = pl; mejorHueco = i; mejorGirada = girada; }
                }
            }
        if (mejorPlancha == null) return false;
        var hueco = mejorPlancha.Libres[mejorHueco];
        mejorPlancha.Libres.RemoveAt(mejorHueco);
        double pl2 = mejorGirada ? p.Ancho : p.Largo, pa = mejorGirada ? p.Largo : p.Ancho;
        mejorPlancha.Piezas.Add(new PiezaColocada(p.Etiqueta, hueco.X, hueco.Y, pl2, pa, mejorGirada));
        // Lo que queda a la derecha y abajo de la pieza, después del paso de la sierra.
        double restoL = hueco.L - pl2 - k, restoA = hueco.A - pa - k;
        // El corte largo va por el lado que deja el hueco más grande entero.
        if (restoL * hueco.A >= hueco.L * restoA)
        {
            if (restoL > 0) mejorPlancha.Libres.Add((hueco.X + pl2 + k, hueco.Y, restoL, hueco.A));
            if (restoA > 0) mejorPlancha.Libres.Add((hueco.X, hueco.Y + pa + k, pl2, restoA));
        }
        else
        {
            if (restoL > 0) mejorPlancha.Libres.Add((hueco.X + pl2 + k, hueco.Y, restoL, pa));
            if (restoA > 0) mejorPlancha.Libres.Add((hueco.X, hueco.Y + pa + k, hueco.L, restoA));
        }
        return true;
    }
}
