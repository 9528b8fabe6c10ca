/*
 * Seeds a sample metal-fabrication workshop into the SQLite database and removes it again. Cargar
 * first checks for a session user and for any existing EJ- product. It then inserts units and
 * products directly on its own connection and hands recipes, cutting data, stages, operators,
 * yields and orders to the other services. Quitar deletes, in one transaction, everything tied to
 * orders whose observations start with the marker and to products coded EJ- whose names end in the
 * suffix. It sets references in unrelated tables to null instead of deleting them. Cargado and
 * Quitar find sample rows by the same code prefix, name suffix and marker, so these must stay in
 * step.
 */
using Microsoft.Data.Sqlite;
using static PrivoRix.Data.Db;

namespace PrivoRix.Services;

/// <summary>
/// Un ejemplo listo de fábrica de estructuras metálicas: materiales, productos con
/// receta y despiece, operarios, rendimientos, órdenes ya terminadas en las últimas
/// semanas y algunas en la planta.
/// Todo lo creado lleva «(ejemplo)» en el nombre y un código EJ-…, y las órdenes
/// llevan «[EJEMPLO]» en las observaciones; al quitarlo se bajan con ellos todos
/// los movimientos del ejemplo.
/// </summary>
public static class EjemploProduccion
{
    /// <summary>
    /// Quitar matches this text literally at the start of order observations, and Cargar writes the
    /// same literal text into observations and leftover notes, so changing this constant alone
    /// changes neither of them.
    /// </summary>
    public const string Marca = "[EJEMPLO]";
    /// <summary>
    /// Cargado uses this constant, but product and operator names get a hard-coded " (ejemplo)",
    /// and Quitar's SQL has the suffix written in, so all of them must match.
    /// </summary>
    private const string Sufijo = "(ejemplo)";

    /// <summary>
    /// True when at least one product has an EJ- code and a name ending in the suffix; the LIKE
    /// pattern is built as '%' concatenated with the suffix.
    /// </summary>
    public static bool Cargado()
    {
        using var cn = Open();
        return Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE codigo LIKE 'EJ-%' AND nombre LIKE '%' || $s",
            ("$s", Sufijo)) > 0L;
    }

    /// <summary>
    /// Returns null on success or a Spanish message at the first failure; there is no transaction
    /// here, so the steps already written stay in the database. Passing a date fixes the current
    /// time at 15:00 of that day, and with the fixed seed the same order mix is generated for the
    /// same date.
    /// </summary>
    public static string Cargar(DateTime? hoyOpcional = null)
    {
        // Every order and audit written below needs a logged-in user.
        if (Session.UserId <= 0L) return "No hay ningún usuario en la sesión.";
        if (Cargado()) return "El ejemplo ya está cargado.";

        var hoy = (hoyOpcional ?? DateTime.Today).Date;
        var ahora = hoyOpcional is null ? DateTime.Now : hoy.AddHours(15);
        var rnd = new Random(2026);
        string error;
        List<FabricaService.Operario> ops;

        using var cn = Open();
        // Stricter than Cargado: any EJ- code at all blocks loading, because AsegurarProducto
        // inserts without checking for existing codes.
        if (Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE codigo LIKE 'EJ-%'") > 0L)
            return "Ya hay productos con código «EJ-…» que no son del ejemplo: no se carga para no mezclarlos.";

        // Existing units are reused when their abbreviation or name matches, ignoring case, so an
        // existing "KG" unit serves as kilo.
        long un = AsegurarUnidad("Unidad", "un");
        long kg = AsegurarUnidad("Kilo", "kg");
        long lt = AsegurarUnidad("Litro", "lt");
        // Raw materials get a net cost and a price of zero; the finished products below get a cost
        // of zero and a VAT-inclusive price.
        long p5050 = AsegurarProducto("EJ-P5050", "Perfil cuadrado 50x50x2 mm, barra 6 m", un, 18500, 0);
        long p2020 = AsegurarProducto("EJ-P2020", "Perfil cuadrado 20x20x1,5 mm, barra 6 m", un, 6900, 0);
        long p10050 = AsegurarProducto("EJ-P10050", "Perfil rectangular 100x50x3 mm, barra 6 m", un, 42000, 0);
        long plAcero = AsegurarProducto("EJ-PLACERO", "Plancha acero 2 mm 3000x1500", un, 96000, 0);
        long plDiam = AsegurarProducto("EJ-PLDIAM", "Plancha diamantada 3 mm 2400x1200", un, 118000, 0);
        long sold = AsegurarProducto("EJ-SOLD", "Alambre soldadura MIG 0,8 mm", kg, 4800, 0);
        long antic = AsegurarProducto("EJ-ANTIC", "Anticorrosivo gris", lt, 6200, 0);
        long esmal = AsegurarProducto("EJ-ESMAL", "Esmalte sintético negro", lt, 7400, 0);
        long perno = AsegurarProducto("EJ-PERNO", "Perno 3/8\" con tuerca", un, 180, 0);
        long bisag = AsegurarProducto("EJ-BISAG", "Bisagra pesada para portón", un, 7900, 0);
        long kitRue = AsegurarProducto("EJ-KITRUE", "Kit ruedas y riel portón corredera", un, 54000, 0);
        long porCor = AsegurarProducto("EJ-PORCOR", "Portón corredera 4 m", un, 0, 595_000);
        long porBat = AsegurarProducto("EJ-PORBAT", "Portón batiente 3 m", un, 0, 399_000);
        long reja = AsegurarProducto("EJ-REJA", "Reja de ventana 1,2 x 1,0 m", un, 0, 79_000);
        long escal = AsegurarProducto("EJ-ESCAL", "Escalera metálica 14 peldaños", un, 0, 890_000);

        // Each recipe lists its components with quantities per finished unit; Materiales adds the
        // empty description that GuardarReceta expects.
        foreach (var (prod, desc, comp) in new[]
        {
            (porCor, "Dos marcos de 50x50, panel de plancha y kit de ruedas",
                Materiales(new[] { (p5050, 5.2), (plAcero, 0.65), (kitRue, 1.0), (sold, 1.1), (antic, 1.2), (esmal, 1.5), (perno, 16.0) })),
            (porBat, "Dos hojas con marco 50x50 y barrotes 20x20",
                Materiales(new[] { (p5050, 2.2), (p2020, 5.2), (bisag, 4.0), (sold, 0.8), (antic, 1.0), (esmal, 1.2), (perno, 12.0) })),
            (reja, "Marco y barrotes de 20x20",
                Materiales(new[] { (p2020, 2.3), (sold, 0.2), (antic, 0.35), (esmal, 0.35) })),
            (escal, "Zancas 100x50, peldaños de plancha diamantada y pasamanos",
                Materiales(new[] { (p10050, 1.2), (plDiam, 1.3), (p2020, 2.0), (sold, 1.2), (antic, 1.5), (esmal, 2.0), (perno, 24.0) })),
        })
        {
            // The second item of the returned tuple carries the error text, and null means the
            // recipe was saved.
            if ((error = ProduccionService.GuardarReceta(null, prod, desc, true, comp, 1, null, null, null).Item2) != null)
                return "Receta: " + error;
        }

        // Cutting materials, cut lists and leftovers are only written when the session has
        // despiece turned on; the rest of the sample does not depend on them.
        if (Session.DespieceActivo())
        {
            // Each stock material gets its length and width in mm (width 0 for bars), the saw
            // value and the minimum useful leftover length.
            foreach (var (mat, tipo, largo, ancho, sierra, retazoMin) in new[]
            {
                (p5050, "BARRA", 6000.0, 0.0, 3.0, 300.0),
                (p2020, "BARRA", 6000.0, 0.0, 2.0, 250.0),
                (p10050, "BARRA", 6000.0, 0.0, 3.0, 400.0),
                (plAcero, "PLANCHA", 3000.0, 1500.0, 2.0, 300.0),
                (plDiam, "PLANCHA", 2400.0, 1200.0, 2.0, 300.0),
            })
            {
                if ((error = CorteService.GuardarMaterial(mat, tipo, largo, ancho, sierra, retazoMin, true)) != null)
                    return "Material: " + error;
            }

            // Cut list for each product: source material, piece name, length, width and number of
            // pieces.
            foreach (var (prod, piezas) in new[]
            {
                (porCor, new[] { (p5050, "Larguero", 3950.0, 0.0, 4), (p5050, "Montante", 1800.0, 0.0, 6),
                                 (p5050, "Diagonal", 2150.0, 0.0, 2), (plAcero, "Panel", 1900.0, 980.0, 2) }),
                (porBat, new[] { (p5050, "Larguero hoja", 1480.0, 0.0, 4), (p5050, "Montante hoja", 1750.0, 0.0, 4),
                                 (p2020, "Barrote", 1690.0, 0.0, 18) }),
                (reja, new[] { (p2020, "Marco horizontal", 1200.0, 0.0, 2), (p2020, "Marco vertical", 960.0, 0.0, 2),
                               (p2020, "Barrote", 960.0, 0.0, 9) }),
                (escal, new[] { (p10050, "Zanca", 3350.0, 0.0, 2), (plDiam, "Peldaño", 900.0, 280.0, 14),
                                (p2020, "Pasamanos", 3400.0, 0.0, 1), (p2020, "Parante", 950.0, 0.0, 7) }),
            })
            {
                if ((error = CorteService.GuardarDespiece(prod, piezas)) != null)
                    return "Despiece: " + error;
            }

            // Leftovers carry the marker in their note; Quitar removes them by material, not by
            // this note.
            foreach (var (mat, largo) in new[] { (p5050, 2350.0), (p5050, 1220.0), (p2020, 1540.0), (p2020, 820.0), (p10050, 2400.0) })
                CorteService.AgregarRetazo(mat, largo, 0, "[EJEMPLO] cortes anteriores");
        }

        // The stage template is applied only when no active stages exist, so a workshop's own
        // stages are kept and the yields below are built on them.
        if (FabricaService.Etapas(true).Count == 0)
            FabricaService.AplicarPlantilla("Estructuras metálicas");

        foreach (var (nombre, valorHora) in new[] { ("Juan Rivas", 6500.0), ("Pedro Soto", 5200.0), ("Luis Pérez", 4800.0), ("Ana Muñoz", 5000.0) })
        {
            if ((error = FabricaService.GuardarOperario(null, nombre + " (ejemplo)", valorHora, true)) != null)
                return "Operario: " + error;
        }

        // The stages are re-read after the template may have been applied; only operators whose
        // names end in the suffix are used for the orders.
        var etapas = FabricaService.Etapas(true);
        ops = FabricaService.Operarios(true).Where(o => o.Nombre.EndsWith(Sufijo)).ToList();

        // Relative workload per product. The yield is minutes × operators × factor, rounded to one
        // decimal: welding at 70 minutes with 2 operators on the swing gate gives 70 × 2 × 0.8 =
        // 112.0.
        var factor = new Dictionary<long, double> { [porCor] = 1, [porBat] = 0.8, [reja] = 0.25, [escal] = 1.6 };
        for (int e = 0; e < etapas.Count; e++)
        {
            var (ids, min) = Estacion(e, etapas[e].Nombre);
            foreach (var (prod, f) in factor)
                RendimientoService.GuardarPorProducto(etapas[e].Id, prod, Math.Round(min * ids.Length * f, 1));
        }

        var clientes = new[] { "Constructora Los Lagos", "Inmobiliaria Rahue", "Agrícola Pilauco", "Colegio Los Alerces", "Ferretería El Sur", "un particular" };
        // Quantity range per product for the finished orders; the staircase is always 1.
        var mezcla = new (long Prod, double Min, double Max)[] { (porCor, 1, 3), (porBat, 1, 2), (reja, 2, 8), (escal, 1, 1) };

        // Órdenes terminadas en las últimas cuatro semanas, sin domingos.
        int terminadas = 0;
        // Steps back 2 or 3 days at a time (the upper bound of Next is exclusive) from 28 days ago
        // down to 2. This gives at most 14 dates before Sundays are skipped.
        for (int atras = 28; atras >= 2; atras -= rnd.Next(2, 4))
        {
            var dia = hoy.AddDays(-atras);
            if (dia.DayOfWeek == DayOfWeek.Sunday) continue;

            var (prod, min, max) = mezcla[rnd.Next(mezcla.Length)];
            // The quantity is rounded to a whole number; for the window grille, 2 + 0.5 × 6 gives
            // 5.
            double cant = Math.Round(min + rnd.NextDouble() * (max - min));
            // The slot text runs from 08:00 to 15:00.
            var (ordenId, _, err) = ProduccionService.CrearOrden(0, dia, new[] { (prod, cant) },
                "[EJEMPLO] Para " + clientes[rnd.Next(clientes.Length)], $"{8 + rnd.Next(8):00}:00");
            if (err != null) return "Orden: " + err;

            // Work starts between 8:00 and 8:49 on the order's day.
            var t = dia.AddHours(8).AddMinutes(rnd.Next(0, 50));
            for (int e = 0; e < etapas.Count; e++)
            {
                var (ids, minutos) = Estacion(e, etapas[e].Nombre);
                FabricaService.Empezar(ordenId, etapas[e].Id, ids, t);
                // Stage duration is minutes × factor × quantity × a random 0.8 to 1.3; cutting 5
                // grilles at factor 1.0 gives 35 × 0.25 × 5 = 43.75 minutes.
                t = t.AddMinutes(minutos * factor[prod] * cant * (0.8 + rnd.NextDouble() * 0.5));
                FabricaService.TerminarEtapa(ordenId, etapas[e].Id, false, t);
                t = t.AddMinutes(rnd.Next(5, 40));
                // After a 5 to 39 minute gap, a time at 18:00 or later moves to 8:00 the next day.
                // The stage itself may already run past 18:00.
                if (t.Hour >= 18) t = t.Date.AddDays(1).AddHours(8);
            }

            // About 30% of orders get an outside cost of 25,000 to 65,000 in steps of 10,000.
            if (rnd.NextDouble() < 0.3)
                FabricaService.AgregarOtroCosto(ordenId,
                    rnd.NextDouble() < 0.5 ? "Galvanizado (terceros)" : "Corte láser (terceros)",
                    25000 + rnd.Next(0, 5) * 10000);

            // Each line is finished with the quantity ordered on it.
            var producido = ProduccionService.LineasOrden(cn, ordenId).ToDictionary(l => l.Id, l => l.CantidadPedida);
            // Here the first item of the returned tuple is the error text.
            if ((error = ProduccionService.Terminar(ordenId, producido).Item1) != null)
                return "Terminar: " + error;
            terminadas++;
        }

        // Órdenes en la planta: algunas etapas hechas y, en varias, un operario trabajando ahora.
        var pendientes = new List<(long Orden, long Etapa, long Operario, DateTime Inicio)>();
        // n sets the order date (today plus 0, 1 or 2 days), the client and the slot from 09:00 to
        // 13:00.
        int n = 0;
        // Each entry gives the product, the quantity, how many stages are already done, and the
        // operator name prefix working on the next stage; an empty prefix leaves no one working.
        foreach (var (prod, cant, hechas, quien) in new[]
        {
            (porCor, 2.0, 2, "Juan"), (reja, 6.0, 0, "Ana"), (porBat, 1.0, 3, "Luis"), (escal, 1.0, 1, ""), (reja, 4.0, 4, "Pedro"),
        })
        {
            var (ordenId, _, err) = ProduccionService.CrearOrden(0, hoy.AddDays(n % 3), new[] { (prod, cant) },
                "[EJEMPLO] Para " + clientes[n % clientes.Length], $"{9 + n:00}:00");
            if (err != null) return "Orden: " + err;

            // Completed stages run back to back from six hours ago, each lasting minutes ×
            // quantity × 0.4, with no gaps.
            var t = ahora.AddHours(-6);
            for (int e = 0; e < Math.Min(hechas, etapas.Count); e++)
            {
                var (ids, minutos) = Estacion(e, etapas[e].Nombre);
                FabricaService.Empezar(ordenId, etapas[e].Id, ids, t);
                t = t.AddMinutes(minutos * cant * 0.4);
                FabricaService.TerminarEtapa(ordenId, etapas[e].Id, false, t);
            }

            // The bound check keeps etapas[hechas] in range: the grille with 4 stages done only
            // gets someone working if there are more than 4 stages. Start times are 20 + 11n
            // minutes ago, so Juan started 20 minutes ago and Pedro 64.
            if (quien.Length > 0 && hechas < etapas.Count)
                pendientes.Add((ordenId, etapas[hechas].Id, AsegurarOperario(quien), ahora.AddMinutes(-(20 + n * 11))));
            n++;
        }

        // These stages are started but never finished, so they show as work in progress at their
        // recorded start times.
        foreach (var (orden, etapa, operario, inicio) in pendientes)
            FabricaService.Empezar(orden, etapa, new[] { operario }, inicio);

        // The text always reports 5 orders in the plant, even when some got no work in progress.
        ConsultaVentaService.Auditar("produccion", "ejemplo_cargar", "fabrica", 0,
            $"Ejemplo de Fábrica cargado ({terminadas} órdenes terminadas y 5 en la planta)", "info", null);
        return null;

        // Local helpers capture cn and the ops list, so AsegurarOperario and Estacion only work
        // after ops has been filled.
        long AsegurarUnidad(string nombre, string abr)
        {
            // IFNULL turns "no match" into 0, which leads to the insert.
            var yaEsta = Scalar<long>(cn,
                "SELECT IFNULL((SELECT id FROM unidades WHERE lower(abreviatura) = lower($a) OR lower(nombre) = lower($n) LIMIT 1), 0)",
                ("$a", abr), ("$n", nombre));
            if (yaEsta > 0) return yaEsta;
            Execute(cn, "INSERT INTO unidades (nombre, abreviatura) VALUES ($n, $a)", ("$n", nombre), ("$a", abr));
            return LastInsertId(cn);
        }

        // Always inserts. costo_promedio is the net cost × 1.19, so 18500 becomes 22015.00; the
        // inventory and online flags are off and the product is active.
        long AsegurarProducto(string cod, string nombre, long unidad, double costoNeto, double precioConIva)
        {
            Execute(cn,
                @"INSERT INTO productos (codigo, nombre, unidad_id, costo, costo_promedio, precio_venta, manejainventario, venta_online, activo)
                             VALUES ($c, $n, $u, $co, $cp, $p, 0, 0, 1)",
                ("$c", cod), ("$n", nombre + " (ejemplo)"), ("$u", unidad), ("$co", costoNeto),
                ("$cp", Math.Round(costoNeto * 1.19, 2)), ("$p", precioConIva));
            return LastInsertId(cn);
        }

        // Takes the first sample operator whose name starts with the given text; First throws when
        // none matches, which would abort Cargar.
        long AsegurarOperario(string ini)
            => ops.First(o => o.Nombre.StartsWith(ini)).Id;

        // Operarios y minutos por unidad de cada etapa; las etapas no previstas rotan entre los operarios.
        (long[] Ops, double Min) Estacion(int i, string etapa)
            => etapa switch
            {
                "Corte" => (new[] { AsegurarOperario("Ana") }, 35),
                "Perforado" => (new[] { AsegurarOperario("Pedro") }, 15),
                "Soldadura" => (new[] { AsegurarOperario("Juan"), AsegurarOperario("Pedro") }, 70),
                "Pintura" => (new[] { AsegurarOperario("Luis") }, 40),
                "Armado" => (new[] { AsegurarOperario("Pedro") }, 45),
                _ => (new[] { ops[i % ops.Count].Id }, 30),
            };
    }

    /// <summary>
    /// Deletes dependent rows before their parents: order children, then orders, then recipe,
    /// kanban, planning, stock and cutting rows, then operators and finally products. Returns null
    /// on success or a message when a sample product is still used elsewhere.
    /// </summary>
    public static string Quitar()
    {
        const string Ord = "SELECT id FROM produccion_ordenes WHERE observaciones LIKE '[EJEMPLO]%'";
        const string Prod = "SELECT id FROM productos WHERE codigo LIKE 'EJ-%' AND nombre LIKE '%(ejemplo)'";
        // Operators are only removed when they have no time records left, after this method has
        // already deleted the sample orders' times.
        const string OpsEj = "SELECT id FROM fabrica_operarios WHERE nombre LIKE '%(ejemplo)' AND id NOT IN (SELECT operario_id FROM fabrica_tiempos)";

        using var cn = Open(); using var tx = cn.BeginTransaction();
        // Rows that belong to sample orders are deleted before the orders themselves.
        foreach (var t in new[] { "fabrica_tiempos", "fabrica_avance", "fabrica_otros_costos", "fabrica_secuencia",
            "fabrica_herramental_uso", "produccion_ordenes_detalle" })
            Execute(cn, $"DELETE FROM {t} WHERE orden_id IN ({Ord})");
        // Las órdenes sembradas pueden venir tocadas por la operación real (reclamos,
        // desviaciones HACCP): se sueltan también esas huellas antes de irlas a borrar.
        Execute(cn, $"UPDATE fabrica_reclamos SET orden_id = NULL WHERE orden_id IN ({Ord})");
        // Complaints and HACCP deviations are kept and only detached from the sample orders.
        Execute(cn, $"UPDATE fabrica_haccp_desviaciones SET orden_id = NULL, inspeccion_id = NULL WHERE orden_id IN ({Ord})");
        Execute(cn, $"DELETE FROM produccion_ordenes WHERE id IN ({Ord})");

        // Returning here skips Commit, and disposing the uncommitted transaction rolls back the
        // order deletions above as well.
        if (Scalar<long>(cn, $"SELECT COUNT(*) FROM produccion_ordenes_detalle WHERE producto_id IN ({Prod})") > 0L)
            return "Un producto «(ejemplo)» está en una orden que no es del ejemplo: anúlala o cámbiala primero.";

        Execute(cn, $"DELETE FROM produccion_recetas_detalle WHERE receta_id IN (SELECT id FROM produccion_recetas WHERE producto_id IN ({Prod}))");
        Execute(cn, $"DELETE FROM produccion_receta_subproductos WHERE receta_id IN (SELECT id FROM produccion_recetas WHERE producto_id IN ({Prod})) OR producto_id IN ({Prod})");
        Execute(cn, $"DELETE FROM produccion_receta_versiones WHERE receta_id IN (SELECT id FROM produccion_recetas WHERE producto_id IN ({Prod}))");
        Execute(cn, $"DELETE FROM fabrica_kanban_senales WHERE kanban_id IN (SELECT id FROM fabrica_kanban WHERE producto_id IN ({Prod}))");
        Execute(cn, $"DELETE FROM fabrica_kanban WHERE producto_id IN ({Prod})");
        Execute(cn, $"DELETE FROM fabrica_producto_estrategia WHERE producto_id IN ({Prod})");
        Execute(cn, $"DELETE FROM fabrica_plan_maestro WHERE producto_id IN ({Prod})");
        Execute(cn, $"DELETE FROM fabrica_formatos WHERE producto_id IN ({Prod})");
        Execute(cn, $"DELETE FROM fabrica_herramental_productos WHERE producto_id IN ({Prod})");
        // Records in these tables stay in place and only lose their link to the product.
        foreach (var t in new[] { "fabrica_documentos", "fabrica_cambios", "fabrica_reclamos", "fabrica_recepciones", "fabrica_haccp_peligros" })
            Execute(cn, $"UPDATE {t} SET producto_id = NULL WHERE producto_id IN ({Prod})");
        Execute(cn, $"DELETE FROM bodega_stock WHERE producto_id IN ({Prod})");
        Execute(cn, $"DELETE FROM produccion_recetas WHERE producto_id IN ({Prod})");
        Execute(cn, $"DELETE FROM fabrica_estandar WHERE producto_id IN ({Prod})");
        // Leftovers and cutting rows are matched by material as well as by product, because sample
        // materials are themselves products.
        Execute(cn, $"DELETE FROM corte_retazos WHERE material_id IN ({Prod})");
        Execute(cn, $"DELETE FROM corte_despieces WHERE producto_id IN ({Prod}) OR material_id IN ({Prod})");
        Execute(cn, $"DELETE FROM corte_materiales WHERE producto_id IN ({Prod})");
        Execute(cn, $"DELETE FROM fabrica_asistencia WHERE operario_id IN ({OpsEj})");
        Execute(cn, $"DELETE FROM fabrica_habilidades WHERE operario_id IN ({OpsEj})");
        // Same condition as OpsEj, run after the operators' attendance and skill rows are gone.
        Execute(cn, "DELETE FROM fabrica_operarios WHERE nombre LIKE '%(ejemplo)' AND id NOT IN (SELECT operario_id FROM fabrica_tiempos)");
        // Products go last, once nothing from the sample still points at them.
        Execute(cn, $"DELETE FROM productos WHERE id IN ({Prod})");
        tx.Commit();

        // The audit entry is written after the commit, so it is only recorded once the removal has
        // been saved.
        ConsultaVentaService.Auditar("produccion", "ejemplo_quitar", "fabrica", 0, "Ejemplo de Fábrica quitado", "info", null);
        return null;
    }

    /// <summary>Componentes de receta con la descripción vacía.</summary>
    internal static List<(long Id, double Cant, string Desc)> Materiales(
        (long Id, double Cant)[] x) =>
        x.Select(i => (i.Id, i.Cant, "")).ToList();
}
