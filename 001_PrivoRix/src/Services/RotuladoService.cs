using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Rotulado nutricional de alimentos (Decreto 13/2015, Ministerio de Salud; Ley 20.606).
///
/// La información nutricional se declara POR 100 g (o 100 ml) y por PORCIÓN del envase. Cuando un nutriente añadido supera su límite, se
/// resalta con los SELLOS NEGROS «ALTO EN»: calorías, azúcares, grasas saturadas y sodio.
///
/// Torrenex calcula los valores A PARTIR DE LA RECETA. La nutrición que se captura por ingrediente se pondera por cuánto lleva la receta, y los
/// elaborados se suman desde sus propios ingredientes. El resultado es un CÁLCULO DE REFERENCIA: antes de imprimir la etiqueta lo valida el
/// responsable del producto (idealmente con un análisis de laboratorio).
/// </summary>
public static class RotuladoService
{
    /// <summary>Lo que el usuario captura por ingrediente (valores por 100 g o 100 ml).</summary>
    public sealed record Nutricion(
        long ProductoId, double? Energia, double? Proteinas, double? Grasas, double? Saturadas, double? Trans, double? Hc, double? Azucares,
        double? Sodio, bool Liquido, double Densidad, double? PesoUnidadG, double? PorcionG, double? Porciones,
        bool AzucarAnadida, bool SodioAnadido, bool GrasaAnadida, string Fuente)
    {
        public bool TieneValores => Energia is not null || Proteinas is not null || Grasas is not null || Hc is not null || Azucares is not null || Sodio is not null;
    }

    public static Nutricion? Leer(long productoId)
    {
        using var cn = Db.Open();
        return Leer(cn, productoId);
    }

    /// <summary>
    /// Memoised per product id; the cache scope is opened in Calcular.
    /// </summary>
    static Nutricion? Leer(SqliteConnection cn, long productoId) => CacheCalculo.Memo("nutricion:" + productoId, () =>
    {
        // Only the latest non-deleted row counts.
        var r = Db.Query(cn,
            "SELECT * FROM fabrica_nutricion WHERE producto_id = $p AND IFNULL(borrado,0) = 0 ORDER BY id DESC LIMIT 1", ("$p", productoId))
            .FirstOrDefault();
        if (r == null) return null;

        // Column nulls become null values, so "not captured" stays distinct from zero.
        static double? D(string k, Dictionary<string, object?> r) => r[k] == null ? null : Convert.ToDouble(r[k]);
        static bool B(string k, Dictionary<string, object?> r) => r[k] != null && Convert.ToInt64(r[k]) == 1;
        // A missing or non-positive density falls back to 1 g/ml so conversions never divide or
        // multiply by zero.
        return new Nutricion(productoId,
            D("energia_kcal", r), D("proteinas_g", r), D("grasas_g", r), D("saturadas_g", r), D("trans_g", r), D("hc_g", r), D("azucares_g", r),
            D("sodio_mg", r), B("liquido", r), D("densidad", r) is > 0 ? D("densidad", r)!.Value : 1,
            D("peso_unidad_g", r), D("porcion_g", r), D("porciones_envase", r),
            B("azucar_anadida", r), B("sodio_anadido", r), B("grasa_anadida", r), Convert.ToString(r["fuente"]) ?? "");
    });

    public static string? Guardar(Nutricion n)
    {
        // Every captured amount must be zero or more; nulls pass as "not captured".
        foreach (var v in new[] { n.Energia, n.Proteinas, n.Grasas, n.Saturadas, n.Trans, n.Hc, n.Azucares, n.Sodio, n.PesoUnidadG, n.PorcionG, n.Porciones })
            if (v is < 0) return "Los valores no pueden ser negativos.";
        // The 1e-9 margin tolerates rounding when both values are equal.
        if (n.Saturadas is double s && n.Grasas is double g && s > g + 1e-9) return "Las grasas saturadas no pueden ser más que las grasas totales.";
        if (n.Azucares is double a && n.Hc is double hc && a > hc + 1e-9) return "Los azúcares no pueden ser más que los hidratos de carbono.";

        using var cn = Db.Open();
        var uuid = Db.Scalar<string>(cn, "SELECT uuid FROM productos WHERE id = $p", ("$p", n.ProductoId));
        // The product's uuid is the row key, so one nutrition row per product is kept.
        if (string.IsNullOrEmpty(uuid)) return "Ese producto ya no existe.";

        var datos = new (string, object?)[]
        {
            ("$c", uuid), ("$p", n.ProductoId), ("$e", n.Energia), ("$pr", n.Proteinas), ("$g", n.Grasas), ("$s", n.Saturadas),
            ("$t", n.Trans), ("$h", n.Hc), ("$a", n.Azucares), ("$so", n.Sodio), ("$l", n.Liquido ? 1 : 0), ("$d", n.Densidad > 0 ? n.Densidad : 1),
            ("$pu", n.PesoUnidadG), ("$po", n.PorcionG), ("$pe", n.Porciones), ("$aa", n.AzucarAnadida ? 1 : 0), ("$sa", n.SodioAnadido ? 1 : 0),
            ("$ga", n.GrasaAnadida ? 1 : 0), ("$f", (n.Fuente ?? "").Trim())
        };
        // Upsert by key: an existing row, even one marked deleted, is overwritten and revived with
        // borrado = 0.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_nutricion WHERE clave = $c", ("$c", uuid)) > 0)
            Db.Execute(cn, @"UPDATE fabrica_nutricion SET producto_id = $p, energia_kcal = $e, proteinas_g = $pr, grasas_g = $g, saturadas_g = $s, trans_g = $t, hc_g = $h, azucares_g = $a,
                             sodio_mg = $so, liquido = $l, densidad = $d, peso_unidad_g = $pu, porcion_g = $po, porciones_envase = $pe, azucar_anadida = $aa, sodio_anadido = $sa,
                             grasa_anadida = $ga, fuente = $f, borrado = 0, updated_at = datetime('now','localtime') WHERE clave = $c", datos);
        else
            Db.Execute(cn, @"INSERT INTO fabrica_nutricion (clave, producto_id, energia_kcal, proteinas_g, grasas_g, saturadas_g, trans_g, hc_g, azucares_g, sodio_mg, liquido, densidad,
                             peso_unidad_g, porcion_g, porciones_envase, azucar_anadida, sodio_anadido, grasa_anadida, fuente)
                             VALUES ($c, $p, $e, $pr, $g, $s, $t, $h, $a, $so, $l, $d, $pu, $po, $pe, $aa, $sa, $ga, $f)", datos);
        return null;
    }

    // --- Cálculo --------------------------------------------------------------------------------------------------------------------------------------

    /// <summary>Los valores que aporta una cantidad (por 100 g / 100 ml en el ingrediente; totales en la suma).</summary>
    public sealed record Valores(double Energia, double Proteinas, double Grasas, double Saturadas, double Trans, double Hc, double Azucares, double Sodio)
    {
        public static readonly Valores Cero = new(0, 0, 0, 0, 0, 0, 0, 0);
        public Valores Mas(Valores o) => new(Energia + o.Energia, Proteinas + o.Proteinas, Grasas + o.Grasas, Saturadas + o.Saturadas,
            Trans + o.Trans, Hc + o.Hc, Azucares + o.Azucares, Sodio + o.Sodio);
        public Valores Por(double f) => new(Energia * f, Proteinas * f, Grasas * f, Saturadas * f, Trans * f, Hc * f, Azucares * f, Sodio * f);
    }

    public sealed record Falta(long ProductoId, string Texto);

    /// <summary>El resultado de declarar la receta: por 100 g (o 100 ml), por porción, y los sellos que resultan.</summary>
    public sealed record Resultado(long ProductoId, string Producto, Valores Por100, Valores? PorPorcion, double? PorcionG, double? Porciones,
        bool Liquido, IReadOnlyList<string> Sellos, IReadOnlyList<Falta> Faltan, IReadOnlyList<string> Avisos, bool DesdeReceta, double PesoUnidadG)
    {
        /// <summary>La base declarada: 100 g (100 ml en un producto líquido).</summary>
        public string Base => Liquido ? "100 ml" : "100 g";
        /// <summary>La unidad de la porción: g, o ml en un producto líquido.</summary>
        public string UnidadPorcion => Liquido ? "ml" : "g";
    }

    /// <summary>Aporte de UNA unidad de producto final: suma desde los insumos; un elaborado usa su propia receta.</summary>
    static (Valores aporte, double pesoG, bool azAn, bool naAn, bool graAn) Aporte(SqliteConnection cn, long productoId, List<Falta> faltan,
        HashSet<long> camino, int nivel)
    {
        // A product with its own captured values and no active recipe is taken as is; a recipe,
        // when present, always wins over captured values.
        var n = Leer(cn, productoId);
        var receta = ProduccionService.RecetaActiva(cn, productoId);

        // Un producto sin receta que lleva sus propios datos: se usan tal cual, por el peso de una unidad.
        if (n is not null && n.TieneValores && receta == null)
        {
            // Weight of one unit: from its own unit if that is a measure, else the noted net
            // weight, else 100 g. With 100 g of a solid the captured per-100 values pass through unchanged.
            var p = Gramos(1, RendimientoService.UnidadDe(cn, productoId), n) ?? n.PesoUnidadG ?? 100;
            var v = new Valores(n.Energia ?? 0, n.Proteinas ?? 0, n.Grasas ?? 0, n.Saturadas ?? 0, n.Trans ?? 0, n.Hc ?? 0, n.Azucares ?? 0, n.Sodio ?? 0);
            // Captured values are per 100 g (per 100 ml, that is 100 × density g, for a liquid), so they
            // are scaled to one unit, e.g. 250 kcal/100 g at 40 g per unit gives 100 kcal.
            return (v.Por(p / (n.Liquido ? 100.0 * n.Densidad : 100.0)), p, n.AzucarAnadida, n.SodioAnadido, n.GrasaAnadida);
        }

        // Missing recipe, depth beyond 6 levels, or a product already on the current path (a
        // cycle) all end here: it is listed as missing and contributes zero, but its unit weight
        // is still returned so the parent can convert units to grams.
        if (receta == null || nivel > 6 || !camino.Add(productoId))
        {
            faltan.Add(new Falta(productoId, Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", productoId)) ?? $"producto {productoId}"));
            return (Valores.Cero, Gramos(1, RendimientoService.UnidadDe(cn, productoId), n) ?? n?.PesoUnidadG ?? 0, n?.AzucarAnadida ?? false, n?.SodioAnadido ?? false, n?.GrasaAnadida ?? false);
        }

        var total = Valores.Cero;
        var pesoTotal = 0.0;
        var azAn = n?.AzucarAnadida ?? false; var naAn = n?.SodioAnadido ?? false; var graAn = n?.GrasaAnadida ?? false;
        foreach (var ing in ProduccionService.Insumos(cn, receta.Value))
        {
            var ni = Leer(cn, ing.InsumoId);
            // Null when the ingredient's unit is not a weight or volume measure and it has no unit
            // weight noted.
            var gr = Gramos(ing.Cantidad, ing.Unidad, ni);
            // Recursing before the null check means every ingredient's missing data is collected,
            // even when its quantity cannot be converted.
            var (a, pesoHecho, ia, iso, igr) = Aporte(cn, ing.InsumoId, faltan, camino, nivel + 1);
            if (gr is null)
            {
                // un elaborado dentro la receta: lo que lleva son las UNIDADES que se producen con ella
                if (pesoHecho > 0) gr = ing.Cantidad * pesoHecho;
                else { faltan.Add(new Falta(ing.InsumoId, ing.Nombre + " (cuánto pesa 1 " + ing.Unidad + ")")); continue; }
            }
            // The child's contribution is per produced unit; dividing grams used by the unit
            // weight gives how many units the recipe consumes, e.g. 300 g of a 600 g batch takes
            // half its values. A zero weight contributes nothing.
            var f = pesoHecho > 0 ? (gr.Value / pesoHecho) : 0;
            total = total.Mas(a.Por(f));
            pesoTotal += gr.Value;
            // A nutrient counts as added if any ingredient at any depth is marked, or the product
            // itself.
            azAn |= ia; naAn |= iso; graAn |= igr;
        }
        // Removing the product after its ingredients lets the same product appear in sibling
        // branches without being taken as a cycle.
        camino.Remove(productoId);

        // El peso de cada unidad que esta receta produce: en una unidad de medida, lo que esa medida pesa; si no, el peso neto anotado
        // o, a falta de él, la suma de sus ingredientes.
        var rendimiento = RendimientoService.UnidadDe(cn, productoId);
        // For kg, litre or ml yields the measure fixes the unit weight; otherwise a noted positive
        // net weight beats the raw sum of ingredients, which ignores cooking losses.
        double pesoUnidad = EsMedida(rendimiento)
            ? (Gramos(1, rendimiento, n) ?? pesoTotal)
            : (n?.PesoUnidadG is { } pu && pu > 0 ? pu : pesoTotal);
        return (total, pesoUnidad, azAn, naAn, graAn);
    }

    /// <summary>La unidad de medida exacta (kg, gramo, litro, ml, cc, mililitro(s)); en otra unidad el peso de la unidad depende de la receta.</summary>
    static bool EsMedida(string unidad)
    {
        return RendimientoService.NombreUnidad(unidad) is "kg" or "ml" or "cc" or "gramo" or "litro" or "mililitro" or "mililitros";
    }

    /// <summary>Cuántos gramos son esa cantidad, cuando la unidad es en peso o en volumen exacta; null si depende de la receta.</summary>
    static double? Gramos(double cantidad, string unidad, Nutricion? n)
    {
        // Density is g/ml; without captured data, 1 is assumed, so 1 litre counts as 1000 g.
        var densidad = n?.Densidad ?? 1;  // g/ml
        return RendimientoService.NombreUnidad(unidad) switch
        {
            "kg" => cantidad * 1000,
            "gramo" => cantidad,
            "litro" => cantidad * 1000 * densidad,
            "ml" or "cc" or "mililitro" or "mililitros" => cantidad * densidad,
            _ => n?.PesoUnidadG is { } pu && pu > 0 ? cantidad * pu : null
        };
    }

    public static Resultado Calcular(long productoId)
    {
        // Opens the calculation cache scope so repeated reads of the same product during the
        // recursion are memoised.
        using var _ = CacheCalculo.Abrir();
        using var cn = Db.Open();
        var nombre = Db.Scalar<string>(cn, "SELECT nombre FROM productos WHERE id = $p", ("$p", productoId)) ?? "";
        var nProd = Leer(cn, productoId);
        var faltan = new List<Falta>();
        var avisos = new List<string>();

        var (aporte, pesoUnidad, azAn, naAn, graAn) = Aporte(cn, productoId, faltan, new HashSet<long>(), 0);
        var receta = ProduccionService.RecetaActiva(cn, productoId);
        bool desdeReceta = receta != null;
        bool liquido = nProd?.Liquido ?? false;
        // For liquids the base is 100 ml turned into grams, e.g. density 1.03 gives 103 g, because
        // the recipe totals are in grams.
        double baseG = liquido ? 100 * (nProd?.Densidad ?? 1) : 100;   // el peso de 100 g o de 100 ml en gramos (para multiplicar por la porción)

        // Scales one unit to the base, e.g. 500 kcal per 250 g unit gives 200 kcal per 100 g.
        var por100 = pesoUnidad > 0 ? aporte.Por(baseG / pesoUnidad) : Valores.Cero;
        // The portion is entered in ml for liquids and converted with density before dividing by
        // the unit weight; without a positive portion there is no per-portion column.
        var porPorcion = nProd?.PorcionG is { } pg && pg > 0 && pesoUnidad > 0 ? aporte.Por((liquido ? pg * (nProd.Densidad) : pg) / pesoUnidad) : null;

        // Sin peso por unidad no se puede pasar a 100 g; si se tomó de la suma de los ingredientes, se avisa para que se anote el peso neto.
        if (pesoUnidad <= 0)
            avisos.Add("No se sabe cuánto pesa una unidad del producto: anota su peso neto (en «Envase y porción»).");
        // Warn only when the weight could have come from the ingredient sum: recipe-based, no net
        // weight noted, and yield not a measure.
        if (desdeReceta && (nProd?.PesoUnidadG is null) && !EsMedida(RendimientoService.UnidadDe(cn, productoId)))
            avisos.Add("El peso de cada unidad se tomó como la suma de sus ingredientes: si pierde agua al cocinarse, anota su peso neto final.");

        // Los sellos «ALTO EN» se ponen cuando el nutriente añadido supera su límite; si lo supera sin nada marcado como añadido, se avisa.
        var (lim100Ener, lim100So, lim100Az, lim100Sat) = liquido
            ? (kcal: 70d, sodio: 100d, az: 5d, sat: 3d) : (kcal: 275d, sodio: 400d, az: 10d, sat: 4d);
        var sellos = new List<string>();
        // Calories get a seal only if sugar or fat was added, matching the rule that only added
        // nutrients trigger seals.
        if ((azAn || graAn) && por100.Energia > lim100Ener) sellos.Add("CALORÍAS");
        if (azAn && por100.Azucares > lim100Az) sellos.Add("AZÚCARES");
        if (graAn && por100.Saturadas > lim100Sat) sellos.Add("GRASAS SATURADAS");
        if (naAn && por100.Sodio > lim100So) sellos.Add("SODIO");
        // High values with nothing marked as added produce a warning instead of a seal, so the
        // user can correct the marks.
        if (!azAn && por100.Azucares > lim100Az) avisos.Add("Tiene muchos azúcares, pero ninguno marcado como añadido: si lleva azúcar, miel o jarabe, márcalo en ese ingrediente.");
        if (!naAn && por100.Sodio > lim100So) avisos.Add("Tiene mucho sodio, pero ninguno marcado como añadido: si lleva sal, márcala en ese ingrediente.");

        // Missing items are deduplicated by text because the same ingredient can be reached
        // through several recipes.
        return new Resultado(productoId, nombre, por100, porPorcion, nProd?.PorcionG, nProd?.Porciones, liquido,
            sellos, faltan.DistinctBy(f => f.Texto).ToList(), avisos, desdeReceta, Math.Round(pesoUnidad, 1));
    }

    /// <summary>
    /// Numbers are formatted with Chilean culture, e.g. 1234.5 prints as "1.234,5".
    /// </summary>
    static string F(double v, int dec = 1) => v.ToString(dec == 0 ? "#,##0" : "#,##0.0", Cl);

    // --- Etiqueta PDF ---------------------------------------------------------------------------------------------------------------------------------

    /// <summary>La etiqueta nutricional: sellos negros arriba, tabla nutricional y pie. Para el envase.</summary>
    public static string EtiquetaPdf(long productoId, string carpeta)
    {
        var r = Calcular(productoId);
        var pdf = new Pdf();
        double x = 60, y = 60;
        pdf.Texto(x, y, r.Producto, 18, true, "#1F2328"); y += 30;

        // Sellos negros: octógonos, que en la norma son el sello de «ALTO EN».
        double sx = x;
        foreach (var sello in r.Sellos)
        {
            Octogono(pdf, sx, y, 92);
            pdf.Texto(sx + 46, y + 22, "ALTO EN", 12, true, "#FFFFFF", 1);
            // This seal name is split into two lines so it fits in the octagon.
            var lineas = sello == "GRASAS SATURADAS" ? new[] { "GRASAS", "SATURADAS" } : new[] { sello };
            // Lines longer than 8 characters use a smaller font for the same reason.
            for (int i = 0; i < lineas.Length; i++) pdf.Texto(sx + 46, y + 38 + i * 14, lineas[i], lineas[i].Length > 8 ? 9.5 : 11, true, "#FFFFFF", 1);
            pdf.Texto(sx + 46, y + 72, "Ministerio de Salud", 6.5, false, "#FFFFFF", 1);
            sx += 104;
        }
        // Each seal row takes 108 points: 92 for the octagon plus spacing.
        y += r.Sellos.Count > 0 ? 108 : 0;
        if (r.Sellos.Count == 0) { pdf.Texto(x, y, "Sin sellos «ALTO EN» según su receta.", 11, color: "#107C10"); y += 26; }

        // Tabla nutricional
        double w = 300, c1 = x + 8, c2 = x + 175, c3 = x + 290;
        pdf.Rect(x, y, w, 24, "#1F2328");
        pdf.Texto(c1, y + 7, "INFORMACIÓN NUTRICIONAL", 10.5, true, "#FFFFFF"); y += 24;
        if (r.PorcionG is double pg) { pdf.Texto(c1, y + 6, "Porción: " + F(pg, 0) + " " + r.UnidadPorcion, 9, color: "#1F2328"); y += 16; }
        if (r.Porciones is double np) { pdf.Texto(c1, y + 4, "Porciones por envase: " + F(np, 0), 9, color: "#1F2328"); y += 16; }
        pdf.Linea(x, y + 2, x + w, y + 2, "#1F2328", 1.5); y += 6;
        pdf.Texto(c2, y + 4, r.Base, 9, true, "#1F2328", 2); if (r.PorPorcion is not null) pdf.Texto(c3, y + 4, "1 porción", 9, true, "#1F2328", 2);
        y += 18;

        var p = r.PorPorcion;
        void Fila(string nombre, double a, double? b, string u, int dec = 1, bool sangria = false)
        {
            pdf.Linea(x, y, x + w, y, "#9AA0A6", .5);
            pdf.Texto(c1 + (sangria ? 12 : 0), y + 4, nombre, 9, !sangria, "#1F2328");
            pdf.Texto(c2, y + 4, F(a, dec) + " " + u, 9, color: "#1F2328", align: 2);
            if (b is double v) pdf.Texto(c3, y + 4, F(v, dec) + " " + u, 9, color: "#1F2328", align: 2);
            y += 16;
        }
        Fila("Energía", r.Por100.Energia, p?.Energia, "kcal", 0);
        Fila("Proteínas", r.Por100.Proteinas, p?.Proteinas, "g");
        Fila("Grasas totales", r.Por100.Grasas, p?.Grasas, "g");
        Fila("Grasas saturadas", r.Por100.Saturadas, p?.Saturadas, "g", 1, true);
        Fila("Grasas trans", r.Por100.Trans, p?.Trans, "g", 1, true);
        Fila("Hidratos de carbono disp.", r.Por100.Hc, p?.Hc, "g");
        Fila("Azúcares totales", r.Por100.Azucares, p?.Azucares, "g", 1, true);
        Fila("Sodio", r.Por100.Sodio, p?.Sodio, "mg", 0);
        pdf.Linea(x, y, x + w, y, "#1F2328", 1.5); y += 20;

        foreach (var aviso in r.Avisos.Concat(r.Faltan.Select(f => "Falta la información nutricional de: " + f.Texto)))
            foreach (var l in pdf.Envolver("• " + aviso, 480, 8.5))
            {
                pdf.Texto(x, y, l, 8.5, color: "#5D6570");
                y += 12;
            }
        y += 6;
        foreach (var l in pdf.Envolver(
            "Cálculo de referencia hecho por Torrenex con la receta y la información nutricional de cada ingrediente. Antes de imprimir la etiqueta, el responsable del producto debe validarla (idealmente con un análisis de laboratorio). Límites: Decreto 13/2015, Ministerio de Salud (Ley 20.606).", 480, 8))
        { pdf.Texto(x, y, l, 8, color: "#5D6570"); y += 11; }

        Directory.CreateDirectory(carpeta);
        // Invalid file-name characters are replaced by underscores; RutaLibreEn picks a path that
        // does not overwrite an existing file.
        var ruta = Carpetas.RutaLibreEn(carpeta, string.Join("_", ("Rotulado " + r.Producto).Split(Path.GetInvalidFileNameChars())).Trim() + ".pdf");
        pdf.Guardar(ruta);
        return ruta;
    }

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Los 8 vértices de un octógono de lado <paramref name="lado"/> en la esquina superior izquierda <paramref name="x"/>,<paramref name="y"/>.</summary>
    public static (double x, double y)[] Vertices(double x, double y, double lado)
    {
        // 0.2929 is 1 − 1/√2, the cut that makes all eight sides equal: for side 92 each corner
        // cut is about 26.9.
        var c = lado * 0.2929;   // cada esquina se corta a 45° en el 29 %
        return new[] { (x + c, y), (x + lado - c, y), (x + lado, y + c), (x + lado, y + lado - c), (x + lado - c, y + lado), (x + c, y + lado), (x, y + lado - c), (x, y + c) };
    }

    static void Octogono(Pdf pdf, double x, double y, double lado)
    {
        pdf.Poligono(Vertices(x, y, lado), "#000000");
        // The inset white outline is drawn 4 points inside the black fill.
        pdf.Poligono(Vertices(x + 4, y + 4, lado - 8), null, "#FFFFFF", 1.6);
    }

    /// <summary>Productos que pueden llevar etiqueta: los que se elaboran con receta o entran en ella como ingrediente.</summary>
    public sealed record Fila(long ProductoId, string Codigo, string Nombre, string Unidad, bool TieneReceta, bool TieneDatos, bool EsIngrediente);

    public static List<Fila> Lista()
    {
        using var cn = Db.Open();
        // Lists only non-deleted products that have an active recipe or appear as ingredient of
        // one; recipe products sort first.
        return Db.Query(cn, @"
            WITH elaborados AS (SELECT DISTINCT producto_id AS id FROM produccion_recetas WHERE activo = 1 AND IFNULL(borrado,0) = 0),
                 ingredientes AS (SELECT DISTINCT d.insumo_id AS id FROM produccion_recetas_detalle d JOIN produccion_recetas r ON r.id = d.receta_id
                                   WHERE r.activo = 1 AND IFNULL(r.borrado,0) = 0)
            SELECT p.id, IFNULL(p.codigo,'') AS codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad,
                   p.id IN (SELECT id FROM elaborados) AS con_receta, p.id IN (SELECT id FROM ingredientes) AS es_ing,
                   EXISTS (SELECT 1 FROM fabrica_nutricion n WHERE n.producto_id = p.id AND IFNULL(n.borrado,0) = 0
                            AND (n.energia_kcal IS NOT NULL OR n.grasas_g IS NOT NULL OR n.hc_g IS NOT NULL OR n.sodio_mg IS NOT NULL)) AS con_datos
              FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE IFNULL(p.borrado,0) = 0 AND (p.id IN (SELECT id FROM elaborados) OR p.id IN (SELECT id FROM ingredientes))
             ORDER BY con_receta DESC, p.nombre")
            .Select(r => new Fila(Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "", Convert.ToString(r["unidad"]) ?? "",
                Convert.ToInt64(r["con_receta"]) == 1, Convert.ToInt64(r["con_datos"]) == 1, Convert.ToInt64(r["es_ing"]) == 1)).ToList();
    }
}
