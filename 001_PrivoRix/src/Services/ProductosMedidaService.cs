using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Productos a medida: el modelo con las medidas (ancho, alto…), los materiales con su fórmula
/// y el cálculo del costo y del precio de una variante.
/// </summary>
/// <remarks>
/// <see cref="Probar"/> calcula el costo, el precio y los errores sin guardar nada, así se revisa
/// antes. <see cref="Crear"/> deja cada variante como un producto del catálogo con su costo, su
/// precio y su receta, y la fórmula queda guardada para hacer otra con distintas medidas.
/// </remarks>
public static class ProductosMedidaService
{
    private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Una medida del modelo (lo que el vendedor escribe): «ANCHO», «ALTO»… O «OPCION»,
    /// y entonces el vendedor ELIGE un valor de la lista, por ejemplo el COLOR.</summary>
    /// <param name="Variable">Cómo se nombra en las fórmulas («ANCHO»), o el texto cargado.</param>
    /// <param name="Etiqueta">Lo que se muestra al vendedor («Ancho del portón»).</param>
    /// <param name="Tipo"><see cref="Numero"/> u <see cref="Opcion"/>.</param>
    /// <param name="Minimo">Lo menor que se acepta; <c>null</c> es sin límite por abajo.</param>
    /// <param name="Maximo">Lo mayor; <c>null</c> es sin límite por arriba.</param>
    /// <param name="Opciones">Solo las de tipo <c>Opcion</c>: los valores para elegir.</param>
    public sealed record Medida(string Variable, string Etiqueta, string Tipo,
        double? Minimo, double? Maximo, IReadOnlyList<string> Opciones)
    {
        /// <summary>
        /// Any type other than OPCION counts as numeric, including an empty or unknown tipo read
        /// from the database.
        /// </summary>
        public bool EsNumero => Tipo != Opcion;
    }

    /// <summary>
    /// These two strings are stored in fabrica_modelo_medidas.tipo, so changing them breaks the
    /// reading of saved models.
    /// </summary>
    public const string Numero = "NUMERO";
    public const string Opcion = "OPCION";

    /// <summary>Un material del modelo: de dónde sale y la fórmula de cuánto.</summary>
    /// <param name="SiVariable">
    /// Si no está vacío, el material solo lleva algo cuando esa variable vale <paramref name="SiValor"/>:
    /// el color del pestillo, el motor cuando es corredera. Si no, falta y cuesta $0.
    /// </param>
    public sealed record Linea(long InsumoId, string Insumo, string Unidad, string Formula,
        string SiVariable, string SiValor);

    public sealed record Modelo(long Id, long ProductoId, string Producto, string Nombre, string FormulaPrecio,
        string Notas, bool Activo, IReadOnlyList<Medida> Medidas, IReadOnlyList<Linea> Lineas, int Variantes);

    public static List<Modelo> Modelos(bool soloActivos = false)
    {
        using var cn = Db.Open();
        // Each id is reloaded through Leer with the same connection, so a model comes back with
        // its measures, materials and variant count. A row that disappears between the two queries
        // is dropped rather than returned as null.
        return Db.Query(cn, "SELECT id FROM fabrica_modelos WHERE IFNULL(borrado,0) = 0 "
                            + (soloActivos ? "AND activo = 1" : "") + " ORDER BY nombre")
            .Select(r => Convert.ToInt64(r["id"])).ToList()
            .Select(i => Leer(cn, i)).Where(m => m != null).ToList()!;
    }

    public static Modelo? Leer(long id)
    {
        using var cn = Db.Open();
        return Leer(cn, id);
    }

    private static Modelo? Leer(Microsoft.Data.Sqlite.SqliteConnection cn, long id)
    {
        var m = Db.Query(cn, @"SELECT m.*, IFNULL(p.nombre,'') AS producto FROM fabrica_modelos m LEFT JOIN productos p ON p.id = m.producto_id
                               WHERE m.id = $i AND IFNULL(m.borrado,0) = 0", ("$i", id)).FirstOrDefault();
        if (m == null) return null;

        // The options are stored joined by '|'. Blank pieces are dropped on reading, so
        // "Negro||Blanco " reads as two options.
        var medidas = Db.Query(cn, "SELECT * FROM fabrica_modelo_medidas WHERE modelo_id = $i ORDER BY orden, id", ("$i", id))
            .Select(x => new Medida(Convert.ToString(x["variable"]) ?? "", Convert.ToString(x["etiqueta"]) ?? "",
                                    Convert.ToString(x["tipo"]) ?? Numero,
                                    x["minimo"] != null ? Convert.ToDouble(x["minimo"]) : null,
                                    x["maximo"] != null ? Convert.ToDouble(x["maximo"]) : null,
                                    (Convert.ToString(x["opciones"]) ?? "").Split('|',
                                        StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)))
            .ToList();

        // Materials are ordered by orden and then id, the same order Guardar writes them in, so
        // formulas evaluate and list in the order the user entered them.
        var lineas = Db.Query(cn, @"SELECT l.*, IFNULL(p.nombre,'') AS insumo, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                      FROM fabrica_modelo_lineas l LEFT JOIN productos p ON p.id = l.insumo_id LEFT JOIN unidades u ON u.id = p.unidad_id
                                     WHERE l.modelo_id = $i ORDER BY l.orden, l.id", ("$i", id))
            .Select(x => new Linea(Convert.ToInt64(x["insumo_id"]), Convert.ToString(x["insumo"]) ?? "", Convert.ToString(x["unidad"]) ?? "",
                                   Convert.ToString(x["formula"]) ?? "",
                                   Convert.ToString(x["si_variable"]) ?? "", Convert.ToString(x["si_valor"]) ?? ""))
            .ToList();

        // Soft-deleted variants are not counted. This matches the check Eliminar makes before it
        // lets a model go.
        int variantes = (int)Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_modelo_variantes WHERE modelo_id = $i AND IFNULL(borrado,0) = 0", ("$i", id));

        return new Modelo(id, Convert.ToInt64(m["producto_id"]), Convert.ToString(m["producto"]) ?? "", Convert.ToString(m["nombre"]) ?? "",
            Convert.ToString(m["formula_precio"]) ?? "", Convert.ToString(m["notas"]) ?? "", Convert.ToInt64(m["activo"]) == 1, medidas, lineas, variantes);
    }

    /// <summary>Lo que impide guardar el modelo; <c>null</c> si no hay nada raro.</summary>
    /// <remarks>
    /// Prueba cada fórmula con valores de prueba (el mínimo de cada medida, o el máximo, o 1) y
    /// costo 1000: lo que no se puede evaluar en algún valor plausible no se puede guardar.
    /// Así no se le descubre en una venta.
    /// </remarks>
    public static string? Validar(string nombre, long productoId, IReadOnlyList<Medida> medidas,
        IReadOnlyList<Linea> lineas, string formulaPrecio)
    {
        if ((nombre ?? "").Trim().Length < 2) return "Escribe el nombre del modelo (por ejemplo «Portón corredera»).";
        if (productoId <= 0) return "Elige el producto que sirve de base (de él se copian su categoría, su unidad y su camino de fabricación).";

        if (medidas.Count == 0) return "Agrega al menos una medida (por ejemplo ancho y alto).";
        // The comparison is exact, so "ANCHO" and "ancho" pass as different variables here.
        var repetida = medidas.GroupBy(m => m.Variable).FirstOrDefault(g => g.Count() > 1);
        if (repetida != null) return $"Hay dos medidas que se llaman «{repetida.Key}».";
        foreach (var m in medidas)
        {
            if (m.Variable.Length == 0) return "Hay una medida sin nombre.";
            // An option measure needs at least two values, because with one there is nothing to
            // choose.
            if (!m.EsNumero && m.Opciones.Count < 2) return $"«{m.Etiqueta}» es una opción: escribe al menos dos valores (por ejemplo Negro | Blanco).";
            if (m.EsNumero && m.Minimo is { } lo && m.Maximo is { } hi && lo > hi)
                return $"En «{m.Etiqueta}» el mínimo es mayor que el máximo.";
        }

        if (lineas.Count == 0) return "Agrega al menos un material con su fórmula.";

        // Con valores de prueba: el mínimo si es positivo, si no el máximo, si no 1.
        var probar = medidas.Where(m => m.EsNumero)
                            .ToDictionary(m => m.Variable, m => m.Minimo is { } lo && lo > 0 ? lo
                                                           : m.Maximo is { } hi && hi > 0 ? hi : 1d);
        foreach (var l in lineas)
        {
            // Every line must point to a real input, and the base product cannot be its own input.
            // Otherwise the recipe would consume the product it makes.
            if (l.InsumoId <= 0) return "Hay un material sin elegir.";
            if (l.InsumoId == productoId) return "El producto base no puede ser material de sí mismo.";

            var (_, error) = FormulaMedidas.Evaluar(l.Formula, probar);
            // Division by zero is tolerated because the test values come only from the limits or
            // 1, so a formula like 1/(ANCHO-1) can hit zero here and still be valid for real
            // sizes.
            if (error != null && !error.Contains("división por cero"))
                return $"La fórmula de «{l.Insumo}» no se entiende: {error}";

            // El valor de la condición tiene que ser una de las opciones de esa medida.
            if (l.SiVariable.Length > 0)
            {
                var medida = medidas.FirstOrDefault(m => m.Variable == l.SiVariable);
                if (medida == null)
                    return $"«{l.Insumo}» va solo si «{l.SiVariable}», pero esa opción no existe.";
                // The check against the option list applies only when the condition names an
                // option measure. A condition on a numeric measure is accepted with any value.
                if (!medida.EsNumero && !medida.Opciones.Contains(l.SiValor, StringComparer.OrdinalIgnoreCase))
                    return $"«{l.Insumo}» va solo si {medida.Etiqueta} = «{l.SiValor}», pero esa opción no tiene ese valor.";
            }
        }

        if ((formulaPrecio ?? "").Trim().Length > 0)
        {
            // The price formula is tried with costo = 1000 plus the same test measures, so it may
            // refer to both the cost and the dimensions.
            var conCosto = new Dictionary<string, double>(probar) { ["costo"] = 1000 };
            var (_, error) = FormulaMedidas.Evaluar(formulaPrecio, conCosto);
            if (error != null) return "La fórmula del precio no se entiende: " + error;
        }
        return null;
    }

    /// <summary>Guarda el modelo (crea o actualiza) con sus medidas y sus materiales.</summary>
    public static (long Id, string? Error) Guardar(long? id, string nombre, long productoId, string formulaPrecio,
                                                   string notas, bool activo,
                                                   IReadOnlyList<Medida> medidas, IReadOnlyList<Linea> lineas)
    {
        // Las variables vacías se sacan de la etiqueta y se quitan los espacios ANTES de
        // validar: así las reglas que miran «la variable» miran la que se guarda.
        medidas = medidas.Select(m => m with
        {
            Variable = m.Variable.Length > 0 ? m.Variable : FormulaMedidas.NombreVariable(m.Etiqueta),
            Etiqueta = m.Etiqueta.Trim()
        }).ToList();
        // Formulas and condition values are trimmed before validation so a trailing space cannot
        // make a condition fail to match later.
        lineas = lineas.Select(l => l with { Formula = l.Formula.Trim(), SiValor = l.SiValor.Trim() }).ToList();
        // Nothing is written until validation passes, so a rejected model leaves the database
        // untouched.
        var error = Validar(nombre, productoId, medidas, lineas, formulaPrecio);
        if (error != null) return (0, error);

        using var cn = Db.Open();
        // The header, the deletion of the old children and the new inserts share one transaction,
        // so a failure leaves the previous measures and materials intact.
        using var tx = cn.BeginTransaction();

        if (id.HasValue && id.Value > 0)
        {
            Db.Execute(cn, @"UPDATE fabrica_modelos SET producto_id = $p, nombre = $n, formula_precio = $f, notas = $no, activo = $a,
                             updated_at = datetime('now','localtime') WHERE id = $i",
                ("$p", productoId), ("$n", nombre.Trim()), ("$f", (formulaPrecio ?? "").Trim()), ("$no", (notas ?? "").Trim()), ("$a", activo ? 1 : 0), ("$i", id));
            // On update the children are replaced rather than edited. The orden column is rebuilt
            // from 0 in list order.
            Db.Execute(cn, "DELETE FROM fabrica_modelo_medidas WHERE modelo_id = $i", ("$i", id));
            Db.Execute(cn, "DELETE FROM fabrica_modelo_lineas WHERE modelo_id = $i", ("$i", id));
        }
        else
        {
            Db.Execute(cn, "INSERT INTO fabrica_modelos (producto_id, nombre, formula_precio, notas, activo) VALUES ($p, $n, $f, $no, $a)",
                ("$p", productoId), ("$n", nombre.Trim()), ("$f", (formulaPrecio ?? "").Trim()), ("$no", (notas ?? "").Trim()), ("$a", activo ? 1 : 0));
            // On create the new id replaces the null, so id.Value at the end always has a value.
            id = Db.LastInsertId(cn);
        }
        int orden = 0;
        foreach (var m in medidas)
            Db.Execute(cn, @"INSERT INTO fabrica_modelo_medidas (modelo_id, variable, etiqueta, tipo, minimo, maximo, opciones, orden)
                             VALUES ($m, $v, $e, $t, $mi, $ma, $op, $o)",
                ("$m", id), ("$v", m.Variable), ("$e", m.Etiqueta), ("$t", m.EsNumero ? Numero : Opcion),
                ("$mi", m.Minimo), ("$ma", m.Maximo), ("$op", string.Join("|", m.Opciones)), ("$o", orden++));
        orden = 0;
        foreach (var l in lineas)
            Db.Execute(cn, @"INSERT INTO fabrica_modelo_lineas (modelo_id, insumo_id, formula, si_variable, si_valor, orden)
                             VALUES ($m, $i, $f, $sv, $sx, $o)",
                ("$m", id), ("$i", l.InsumoId), ("$f", l.Formula), ("$sv", l.SiVariable), ("$sx", l.SiValor), ("$o", orden++));

        tx.Commit();
        // The log entry is written only after the commit.
        BitacoraPlanta.Anotar("Guardó un modelo a medida", "Modelo a medida", nombre.Trim(), $"{medidas.Count} medida(s), {lineas.Count} material(es)");
        return (id.Value, null);
    }

    /// <summary>
    /// No se puede eliminar un modelo que ya tiene variantes (o se borran también sus productos,
    /// con sus costos y sus ventas): se desactiva. Devuelve el aviso, o <c>null</c> si se borró.
    /// </summary>
    public static string? Eliminar(long id)
    {
        using var cn = Db.Open();
        // Only live variants block deletion. Once all have been soft-deleted, the model can be
        // deleted.
        int vars = (int)Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_modelo_variantes WHERE modelo_id = $i AND IFNULL(borrado,0) = 0", ("$i", id));
        if (vars > 0) return "Este modelo ya tiene variantes creadas: desactívalo en vez de eliminarlo (las variantes siguen siendo productos).";
        // Deletion is a soft delete. Every read filters on borrado, so the row is kept but
        // disappears from all listings.
        Db.Execute(cn, "UPDATE fabrica_modelos SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
        return null;
    }

    /// <summary>
    /// Prueba una variante SIN crearla: devuelve el costo, los materiales usados y los errores.
    /// <paramref name="valores"/> trae, por cada medida, lo que el vendedor escribió (el nombre de
    /// la variable como clave): el número en las medidas numéricas, o la OPCIÓN elegida del
    /// desplegable en las otras.
    /// </summary>
    public static Prueba Probar(long modeloId, IReadOnlyDictionary<string, string> valores)
    {
        using var cn = Db.Open();
        var m = Leer(cn, modeloId) ?? throw new InvalidOperationException("Ese modelo ya no existe.");
        var errores = new List<string>();
        var numeros = new Dictionary<string, double>();          // las NUMÉRICAS (las que hay en las fórmulas)
        var opciones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);   // las que se eligieron

        foreach (var med in m.Medidas)
        {
            var texto = valores.TryGetValue(med.Variable, out var v) ? (v ?? "").Trim() : "";
            if (med.EsNumero)
            {
                // A measure left empty or not numeric adds one error and skips its range checks.
                // It also stays out of numeros, so formulas that use it are never evaluated.
                if (XlsxLector.Numero(texto) is not { } n) { errores.Add($"Escribe {med.Etiqueta}."); continue; }
                if (n <= 0) errores.Add($"{med.Etiqueta} debe ser mayor que 0.");
                // The 1e-9 tolerance keeps a value typed exactly at the limit from being rejected
                // by floating-point rounding.
                if (med.Minimo is { } lo && n < lo - 1e-9) errores.Add($"{med.Etiqueta}: lo mínimo es {Num(lo)}.");
                if (med.Maximo is { } hi && n > hi + 1e-9) errores.Add($"{med.Etiqueta}: lo máximo es {Num(hi)}.");
                numeros[med.Variable] = n;
            }
            else
            {
                // La opción tiene que ser una de las escritas en el modelo (aunque el vendedor
                // haya escrito distinto al elegir, como «negro» en vez de «Negro»).
                var eleccion = med.Opciones.FirstOrDefault(o => string.Equals(o, texto, StringComparison.OrdinalIgnoreCase));
                if (eleccion == null) errores.Add($"Elige {med.Etiqueta}.");
                else opciones[med.Variable] = eleccion;
            }
        }

        // Los materiales: los que no correspondan a la variante (el color equivocado, la
        // corredera con pestillo) no llevan nada y no cuestan nada.
        var lineas = new List<LineaCalculada>();
        // Formulas run only when every input was valid. Otherwise a missing variable would produce
        // misleading formula errors on top of the real one.
        if (errores.Count == 0)
        {
            foreach (var l in m.Lineas)
            {
                // ¿Va este material en esta variante? Si su «si» no se cumple con lo elegido,
                // simplemente no lleva nada: no es un error, es la variante sin esa pieza.
                if (l.SiVariable.Length > 0)
                {
                    // A condition on a numeric measure compares the formatted value, so a width of
                    // 2.5 matches SiValor "2,5" and not "2.5".
                    string elegido = opciones.TryGetValue(l.SiVariable, out var o) ? o
                                   : numeros.TryGetValue(l.SiVariable, out var n) ? Num(n) : "";
                    if (!string.Equals(elegido, l.SiValor, StringComparison.OrdinalIgnoreCase)) continue;
                }

                var (cant, err) = FormulaMedidas.Evaluar(l.Formula, numeros);
                // A negative quantity is treated as a formula error, so it cannot reduce the cost.
                if (err == null && cant < 0) err = "da un número negativo";
                double costo = ProduccionService.CostoNeto(cn, l.InsumoId);
                // A failed line keeps quantity 0, so it adds nothing to the cost while its error
                // is still reported.
                lineas.Add(new LineaCalculada(l.InsumoId, l.Insumo, l.Unidad, err == null ? Math.Round(cant, 4) : 0, costo, err));
                if (err != null) errores.Add($"{l.Insumo}: {err}");
            }
        }

        // Varias líneas del mismo insumo (por ejemplo el mismo material en dos fórmulas) se suman.
        lineas = lineas.GroupBy(x => x.InsumoId).Select(g => g.First() with
        {
            Cantidad = Math.Round(g.Sum(x => x.Cantidad), 4),
            Error = g.Select(x => x.Error).FirstOrDefault(e => e != null)
        }).ToList();
        if (errores.Count == 0)
        {
            // This catches sizes that satisfy every check yet make all the formulas give zero,
            // which would produce a free product.
            if (lineas.All(x => x.Cantidad <= 0)) errores.Add("Con estas medidas ningún material lleva cantidad.");
        }

        // Each line's cost is its quantity times the net unit cost of its input, after grouping.
        // For example, 2.5 m at 4000 gives 10000.
        double costoTotal = lineas.Sum(x => x.Costo);
        double? precioNeto = null;
        if (m.FormulaPrecio.Length > 0 && errores.Count == 0)
        {
            var pv = new Dictionary<string, double>(numeros) { ["costo"] = costoTotal };
            var (p, perr) = FormulaMedidas.Evaluar(m.FormulaPrecio, pv);
            // The net price is rounded to a whole number, e.g. 83333.4 becomes 83333.
            if (perr != null) errores.Add("Precio: " + perr); else precioNeto = Math.Round(p);
        }

        var valoresTexto = m.Medidas.Where(x => x.EsNumero && numeros.ContainsKey(x.Variable))
                                    .Select(x => Num(numeros[x.Variable])).ToList();
        // Las elegidas también son parte del nombre («Portón corredera 2 × 1,5 Negro»).
        var elegidas = m.Medidas.Where(x => !x.EsNumero && opciones.ContainsKey(x.Variable))
                                .Select(x => opciones[x.Variable]).ToList();
        // For example: "Portón corredera 2 × 1,5 Negro". Numbers follow the measure order and use
        // Num, so they have a decimal comma.
        string nombre = $"{m.Nombre} {string.Join(" × ", valoresTexto)}{(elegidas.Count > 0 ? " " + string.Join(" ", elegidas) : "")}".Trim();
        string baseCod = Db.Scalar<string>(cn, "SELECT IFNULL(codigo,'') FROM productos WHERE id = $p", ("$p", m.ProductoId)) ?? "";
        // When the base product has no code, the first six letters or digits of the model name are
        // used, with accents removed and in upper case. "Portón corredera" gives "PORTON".
        if (baseCod.Length == 0) baseCod = new string(BusquedaTexto.SinTildes(m.Nombre).ToUpperInvariant().Where(char.IsLetterOrDigit).Take(6).ToArray());
        // The decimal comma becomes a dot so the code is readable as a reference. For example,
        // base "PORTON" with 2, 1,5 and Negro gives "PORTON-2X1.5-NEGRO". TrimEnd removes a
        // dangling dash when there are no values.
        string codigo = (baseCod + "-" + string.Join("X", valoresTexto.Select(n => n.Replace(",", ".")))
                                + string.Concat(elegidas.Select(o => "-" + new string(BusquedaTexto.SinTildes(o).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray())))).TrimEnd('-');

        // This string is the identity of a variant, e.g. "ANCHO=2;ALTO=1.5;COLOR=Negro". It uses
        // the invariant culture and a fixed measure order so the same inputs always produce the
        // same text. Changing the format would stop existing variants from being found again.
        string valoresGuardados = string.Join(";", m.Medidas.Select(x => x.Variable + "=" + (x.EsNumero
            ? (numeros.TryGetValue(x.Variable, out var n) ? n.ToString("0.####", Inv) : "") : (opciones.TryGetValue(x.Variable, out var o) ? o : ""))));
        // The variant counts as existing only while both its variant row and its product are live.
        // If the product has been deleted, a new one is created.
        long? yaHay = Db.Scalar<long?>(cn, @"SELECT v.producto_id FROM fabrica_modelo_variantes v JOIN productos p ON p.id = v.producto_id
                                        WHERE v.modelo_id = $m AND v.valores = $v AND IFNULL(v.borrado,0) = 0 AND IFNULL(p.borrado,0) = 0 LIMIT 1",
            ("$m", modeloId), ("$v", valoresGuardados));

        return new Prueba(lineas, costoTotal, precioNeto, nombre, codigo, valoresGuardados, errores, yaHay);
    }

    public sealed record LineaCalculada(long InsumoId, string Insumo, string Unidad, double Cantidad, double CostoUnit, string? Error)
    { public double Costo => Cantidad * CostoUnit; }
    public sealed record Prueba(IReadOnlyList<LineaCalculada> Lineas, double Costo, double? PrecioNeto,
                                string Nombre, string Codigo, string Valores, IReadOnlyList<string> Errores, long? YaExiste);

    /// <summary>
    /// Crea la variante: un producto nuevo en el catálogo (con su costo y su precio, IVA
    /// incluido salvo que el producto base sea exento) y su receta con las cantidades de esta
    /// variante. Si ya existe una variante con los mismos valores, devuelve esa.
    /// </summary>
    /// <remarks>
    /// El costo es la suma de lo que cuestan los materiales y el precio es lo que la fórmula del
    /// modelo dé con ese costo, o el precio del producto base si el modelo no tiene fórmula.
    /// </remarks>
    public static (long ProductoId, bool Creado, string? Error) Crear(long modeloId, IReadOnlyDictionary<string, string> valores)
    {
        var p = Probar(modeloId, valores);
        if (p.Errores.Count > 0) return (0, false, string.Join(" ", p.Errores));
        // Asking for a variant that already exists returns its product with Creado false instead
        // of creating a duplicate.
        if (p.YaExiste is { } ya) return (ya, false, null);

        var modelo = Leer(modeloId)!;
        using var cn = Db.Open();
        var baseProd = Db.Query(cn, "SELECT * FROM productos WHERE id = $p", ("$p", modelo.ProductoId)).FirstOrDefault();
        if (baseProd == null) return (0, false, "El producto base del modelo ya no existe.");
        // iva is used as a fraction. A neto of 100000 with iva 0.19 gives a price of 119000, while
        // an exempt base keeps 100000.
        double iva = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
        bool exenta = Convert.ToInt64(baseProd["iva_exento"] ?? 0) == 1;
        // El precio es lo que da la fórmula (con IVA si no es exento). Si no hay fórmula, es el
        // precio de la base (así la variante vende igual que el producto de donde sale).
        double pv = p.PrecioNeto is { } neto
            ? Math.Round(exenta ? neto : neto * (1 + iva))
            : Convert.ToDouble(baseProd["precio_venta"] ?? 0d);

        string codigo = p.Codigo; int n = 2;
        // The generated code may already be taken, for example by an earlier product with the same
        // sizes. Suffixes -2, -3 and so on are tried until one is free.
        while (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE codigo = $c", ("$c", codigo)) > 0)
            codigo = p.Codigo + "-" + n++;

        // Unit, category, exemption and inventory handling are copied from the base product. The
        // new product always starts active and not sold online.
        Db.Execute(cn, @"INSERT INTO productos (codigo, nombre, unidad_id, categoria_id, costo, costo_promedio, precio_venta, iva_exento, manejainventario, venta_online, activo)
                         VALUES ($c, $n, $u, $cat, $co, $cp, $pv, $ex, $mi, 0, 1)",
            ("$c", codigo), ("$n", p.Nombre), ("$u", baseProd["unidad_id"]), ("$cat", baseProd["categoria_id"]),
            ("$co", Math.Round(p.Costo, 2)), ("$cp", Math.Round(p.Costo * (1 + iva), 2)), ("$pv", pv),
            ("$ex", exenta ? 1 : 0), ("$mi", baseProd["manejainventario"] ?? 1));
        long prodId = Db.LastInsertId(cn);

        // La receta: los materiales del modelo con las cantidades DE ESTA variante. Si no se
        // puede guardar, el producto queda creado con su costo y se avisa.
        string? rec = ProduccionService.GuardarReceta(null, prodId,
            "Modelo a medida «" + modelo.Nombre + "»: " + p.Valores, true,
            p.Lineas.Where(l => l.Cantidad > 0).Select(l => (l.InsumoId, l.Cantidad, l.Unidad)).ToList()).Error;
        // If the recipe fails, the product already exists, so Creado is true with its id and the
        // message. The variant row is not recorded in this case.
        if (rec != null) return (prodId, true, "Se creó el producto, pero no su receta: " + rec);

        // Si el producto base tiene un perfil de fabricación, la variante queda con el mismo.
        if (PerfilesFabricaService.PerfilDeProducto(cn, modelo.ProductoId) is { } perfil)
        {
            PerfilesFabricaService.AsignarProducto(perfil, prodId);
        }

        // This row links the product to its values string, which lets Probar report YaExiste on
        // the next request with the same values.
        Db.Execute(cn, @"INSERT INTO fabrica_modelo_variantes (modelo_id, producto_id, valores) VALUES ($m, $p, $v)",
            ("$m", modeloId), ("$p", prodId), ("$v", p.Valores));

        BitacoraPlanta.Anotar("Creó una variante a medida", "Producto", p.Nombre,
            $"Modelo «{modelo.Nombre}» · {p.Valores} · costo ${Math.Round(p.Costo):#,##0}");
        return (prodId, true, null);
    }

    /// <summary>Las variantes ya creadas de un modelo (con su precio, el de hoy).</summary>
    public sealed record Variante(long ProductoId, string Codigo, string Nombre, string Valores,
                                  double Precio, DateTime Creada);

    public static List<Variante> Variantes(long modeloId)
    {
        using var cn = Db.Open();
        // The price shown is the product's current price_venta, not the price it had when the
        // variant was created.
        return Db.Query(cn, @"SELECT v.producto_id, IFNULL(p.codigo,'') AS codigo, p.nombre, v.valores, IFNULL(p.precio_venta,0) AS precio, v.created_at
                                FROM fabrica_modelo_variantes v JOIN productos p ON p.id = v.producto_id
                               WHERE v.modelo_id = $m AND IFNULL(v.borrado,0) = 0 AND IFNULL(p.borrado,0) = 0 ORDER BY v.id DESC", ("$m", modeloId))
            .Select(r => new Variante(Convert.ToInt64(r["producto_id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "",
                                      Convert.ToString(r["valores"]) ?? "", Convert.ToDouble(r["precio"]),
                                      DateTime.TryParse(Convert.ToString(r["created_at"]), out var d) ? d : DateTime.Today))
            .ToList();
    }

    /// <summary>Cómo se escribe un número en un mensaje («2,5», sin ceros de sobra).</summary>
    private static string Num(double n) => n.ToString("0.###", Cl);
}
