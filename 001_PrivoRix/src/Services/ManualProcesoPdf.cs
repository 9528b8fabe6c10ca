/*
 * Builds a printable PDF manual for one manufacturing route and returns the path of the saved
 * file. Generar loads the route, its ordered stages and its products, and fills a map from stage
 * to per-product minutes. It then draws, in order, the cover with summary cards and a contents
 * list, a flowchart page, one page per stage with tasks, photos and quality controls, one recipe
 * table per product, and the signature lines. All drawing moves one shared vertical cursor `y`
 * through the local helpers Nueva, Alto and WrapY, which open a new page before a block would pass
 * `Pie`. The per-product map must be filled before Tiempo or the summary cards read it.
 */
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// El manual de un camino de fabricación en PDF: una carátula, un resumen y la receta de cada
/// producto. Lo que se anexa al SGI y lo que se imprime para que el operario lo lleve.
/// </summary>
public static class ManualProcesoPdf
{
    /// <summary>
    /// The es-CL culture sets the number format for N and for the cost columns, with dot grouping
    /// and comma decimals.
    /// </summary>
    static readonly System.Globalization.CultureInfo Cl =
        System.Globalization.CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// X is the left margin and also the top margin after a page break, because Nueva resets y to
    /// X. W is the usable width, and Pie is the lowest y that content may reach before Alto starts
    /// a new page.
    /// </summary>
    const double X = 40, W = 532, Pie = 732;

    // colores de la hoja (mismos del SGI)
    const string Naranjo = "#E67E22", Gris = "#5A6A80", Oscuro = "#1F2A37",
        Linea = "#DDE2EA", Suave = "#F4F6F9", Rojo = "#C0392B";

    /// <summary>
    /// Values of 100 or more lose their decimals, while smaller ones keep up to two: 1234.5 gives
    /// "1.235" and 2.5 gives "2,5".
    /// </summary>
    static string N(double v) => v.ToString(v >= 100 ? "#,##0" : "#,##0.##", Cl);

    /// <summary>Corta un texto hasta que entre en el ancho pedido, con puntos suspensivos.</summary>
    static string Recortar(Pdf pdf, string t, double ancho, double tam)
    {
        // Text that already fits is returned unchanged. Otherwise one character at a time is
        // dropped from the end until the text plus "…" fits, but at least one character always
        // stays, so a very narrow width can still overflow.
        if (pdf.Medir(t, tam) <= ancho) return t;
        while (t.Length > 1 && pdf.Medir(t + "…", tam) > ancho) t = t[..^1];
        return t + "…";
    }

    /// <summary>
    /// Zero or negative minutes print as a dash instead of a formatted duration.
    /// </summary>
    static string Min(double m) => m <= 0 ? "—" : BalanceoService.Min(m);

    /// <summary>
    /// Throws InvalidOperationException when perfilId is not among the current routes. Otherwise it
    /// writes the PDF into carpeta and returns the full file path.
    /// </summary>
    public static string Generar(long perfilId, string carpeta)
    {
        var perfil = PerfilesFabricaService.Perfiles().FirstOrDefault(p => p.Id == perfilId)
            ?? throw new InvalidOperationException("Ese camino ya no existe.");
        // The order of this list gives the stage numbers used in the contents list, the diagram
        // and the stage pages.
        var pasos = EditorProcesoService.Pasos(perfilId);
        var productos = PerfilesFabricaService.ProductosDe(perfilId);

        // tiempos por producto: los de la máquina que corresponda (o los directos de la etapa)
        var porProducto = new Dictionary<long, List<(string Producto, double Min)>>();
        string nom;
        using (var db = Db.Open())
        {
            // The company name comes from configuration row 1 and becomes an empty string when it
            // is null.
            nom = Db.Scalar<string>(db, "SELECT nombre FROM config_empresa WHERE id = 1") ?? "";
            // Only standards with positive minutes are read. Rows for products that are not on
            // this route are skipped, and the rest are grouped by stage id as (product name,
            // minutes) pairs.
            foreach (var f in Db.Query(db,
                "SELECT e.etapa_id, e.producto_id, e.minutos FROM fabrica_estandar e WHERE e.minutos > 0"))
            {
                var pp = productos.FirstOrDefault(x => x.ProductoId == Convert.ToInt64(f["producto_id"]));
                if (pp == null) continue;
                long eid = Convert.ToInt64(f["etapa_id"]);
                // Creates the stage's list the first time that stage appears.
                if (!porProducto.TryGetValue(eid, out var lista)) porProducto[eid] = lista = new();
                lista.Add((pp.Producto, Convert.ToDouble(f["minutos"])));
            }
        }

        // The local functions at the end capture `pdf` and `y`, so every helper call reads and
        // moves this same cursor.
        var (pdf, y) = (new Pdf(), 0.0);

        // ---------- CARÁTULA ----------
        // El título y la empresa van una sola vez (en la banda naranja de arriba): así no se
        // repiten y la portada queda limpia.
        pdf.Rect(X, X, W, 150, Naranjo, null, 0, 14, 14, 14, 14);
        pdf.Texto(X + 24, X + 22, "MANUAL DE PROCESOS", 12, true, "#FFFFFF");
        // Only the first two wrapped lines of the route name are drawn, 34 points apart, so a
        // longer name is cut inside the 150-high band.
        foreach (var (l, i) in pdf.Envolver(perfil.Nombre, W - 48, 30, true).Select((l, i) => (l, i)).Take(2))
            pdf.Texto(X + 24, X + 44 + i * 34, l, 30, true, "#FFFFFF");
        pdf.Texto(X + 24, X + 126, nom, 11, false, "#FFFFFF");
        // Places y 24 points below the orange band.
        y = X + 174;

        WrapY("Este manual describe cómo se fabrica cada producto de este camino: sus etapas en orden, "
            + "la máquina o el puesto donde se hace cada una, cuánto demora, el paso a paso de cada "
            + "tarea y los controles de calidad que hay que hacer. Se armó solo con lo que está "
            + "configurado en Gescom, así que siempre está al día.", 11, false, Oscuro);
        y += 8;

        // un resumen en cuatro tarjetas
        (string, string)[] res =
        {
            ("ETAPAS", pasos.Count.ToString(Cl)),
            ("CONTROLES", pasos.Sum(p => p.Controles.Count).ToString(Cl)),
            ("PRODUCTOS", productos.Count.ToString(Cl)),
            ("TIEMPO TOTAL POR UNIDAD", pasos.Any(p =>
                p.Etapa.MinEstandar <= 0 && porProducto.ContainsKey(p.Etapa.Id)) ? "Según producto" :
                Min(pasos.Sum(p => p.Etapa.MinEstandar))),
        };
        // Four cards with three 10-point gaps share the width: (532 − 30) / 4 = 125.5 each.
        double gw = (W - 30) / 4;
        for (int i = 0; i < 4; i++)
        {
            double tx = X + i * (gw + 10);
            pdf.Rect(tx, y, gw, 58, Suave, Linea, 0.8, 8, 8, 8, 8);
            pdf.Texto(tx + 10, y + 9, res[i].Item1, 7.5, true, Gris);
            pdf.Texto(tx + 10, y + 24, res[i].Item2, 18, true, Oscuro);
        }
        y += 76;

        // ---------- ÍNDICE ----------
        pdf.Texto(X, y, "Contenido", 13, true, Oscuro);
        y += 20;
        int k = 1;
        foreach (var p in pasos)
        {
            pdf.Texto(X + 10, y, $"{k++}. {p.Etapa.Nombre}", 10.5);
            y += 15;
            // The list stops adding stages once y passes 692, so the last entry stays above the
            // date line drawn at 726.
            if (y > Pie - 40) break;
        }
        if (productos.Count > 0)
        {
            // la sección de recetas viene después de todas las etapas
            pdf.Texto(X + 10, y, $"{k}. Recetas de los productos", 10.5);
            y += 15;
        }

        // pie de la carátula: la fecha
        y += 10;
        // The issue date uses a fixed y near the page foot, whatever the list's height.
        pdf.Texto(X, 726, $"Emitido el {DateTime.Today:dd-MM-yyyy} con Gescom.", 8.5, false, Gris);

        // ---------- EL CAMINO DEL PRODUCTO (diagrama) ----------
        // Lo mismo del Editor y del mimo del SGI: una orden entra, las etapas van pasando y
        // sale el producto terminado. Las figuras son las de la norma ISO 5807.
        Nueva();
        // The flowchart always begins on a new page.
        pdf.Texto(X, y, "El camino del producto", 16, true, Oscuro);
        y += 24;
        const double fw = 280;
        // The stage boxes are 280 wide and centred on cx = 290, so they span x 150 to 430. Flecha
        // also draws its arrows along cx.
        double cx = 290, fx = cx - fw / 2;
        // etapas hechas por un servicio externo
        var preIds = pasos.Where(p => p.Centro != null && p.Centro.EsExterno)
            .Select(p => p.Etapa.Id).ToHashSet();

        // entra la orden
        pdf.Figura("TERMINAL", cx - 80, y, 160, 22, "#107C10");
        // The opening terminal figure is always drawn, so its text is fixed.
        pdf.Texto(cx, y + 6, "Orden de producción", 10, true, "#FFFFFF", 1);
        y += 22;
        // Each arrow is 16 points tall, and y moves past it right after.
        Flecha(y, y + 16);
        y += 16;

        // y lo que entra con ella viene de los datos del producto
        string materiales;
        // The materials text is read on its own short-lived connection.
        using (var db = Db.Open()) materiales = EditorProcesoService.Materiales(db, perfilId);
        pdf.Figura("DATOS", cx - 130, y, 260, 34, "#F4ECF7", "#8E44AD");
        pdf.Texto(cx, y + 6, "Entran los materiales", 10, true, Oscuro, 1);
        pdf.Texto(cx, y + 19, materiales, 8, false, Gris, 1);
        y += 34;

        // The shapes drawn are recorded so the legend lists only those. TERMINAL and DATOS are
        // drawn on every manual, so they are seeded here.
        int n = 1;
        var usadas = new HashSet<string> { "TERMINAL", "DATOS" };
        foreach (var p in pasos)
        {
            bool tieneC = p.Controles.Count > 0;
            // The record box grows 11 points per control, up to four: three controls give 20 + 33
            // = 53.
            int docH = 20 + Math.Min(p.Controles.Count, 4) * 11;
            // Reserves the whole stage block before drawing its arrow, so a box and its control
            // block stay on one page. With 3 controls this is 74 + 53 + 30 = 157; without controls
            // it is 70.
            Alto(tieneC ? 74 + Math.Max(50, docH) + 30 : 70);
            Flecha(y, y + 16);
            y += 16;
            string color = string.IsNullOrEmpty(p.Etapa.Color) ? Naranjo : p.Etapa.Color;
            // etapas de un servicio externo = figura predefinido (trapecio)
            string nom2 = preIds.Contains(p.Etapa.Id) ? "PREDEFINIDO" : "PROCESO";
            usadas.Add(nom2);
            // bx keeps the top of this 42-high box so the retry line can come back to its vertical
            // middle at bx + 21.
            double bx = y, bw = fw, sx = fx;
            pdf.Figura(nom2, sx, y, bw, 42, "#FFFFFF", color, 1.2);
            // Text sits further in on the trapezoid so it clears the slanted side.
            double tx = sx + (nom2 == "PREDEFINIDO" ? 20 : 12);
            pdf.Texto(tx, y + 7, $"{n++}. {p.Etapa.Nombre}", 11, true, Oscuro);
            pdf.Texto(tx, y + 24, (p.Centro?.Nombre ?? "sin máquina") +
                (Tiempo(p) == "sin tiempo" ? "" : " · " + Tiempo(p)), 8.5, false, Gris);
            y += 42;

            if (tieneC)
            {
                // control de calidad: una decisión con el registro al lado y la vuelta abajo
                usadas.Add("DECISION"); usadas.Add("DOCUMENTO");
                Flecha(y, y + 14);
                y += 14;
                // The block is at least 50 high, the height of the diamond, and medio is its
                // vertical centre, shared by the diamond and the record box.
                int hBloque = Math.Max(50, docH);
                double medio = y + hBloque / 2;
                pdf.Figura("DECISION", cx - 70, medio - 25, 140, 50, "#FDF2E9", Naranjo);
                pdf.Texto(cx, medio - 4, "¿Pasa el control?", 8.5, true, Oscuro, 1);

                // The record box goes 18 points left of the diamond: 290 − 70 − 18 − 150 = 52.
                double dx = cx - 70 - 18 - 150;
                pdf.Figura("DOCUMENTO", dx, medio - docH / 2.0, 150, docH, "#FFFFFF", Naranjo, 0.8);
                pdf.Texto(dx + 7, medio - docH / 2.0 + 5, "Se registra", 7.5, true, Gris);
                double ty = medio - docH / 2.0 + 16;
                // At most four controls are listed, each cut to 136 points.
                foreach (var c in p.Controles.Take(4))
                {
                    pdf.Texto(dx + 7, ty, Recortar(pdf, "• " + c.Nombre, 136, 7.5), 7.5, false, Oscuro);
                    ty += 11;
                }
                // del documento a la decisión
                pdf.LineaPunteada(dx + 150, medio, cx - 70, Gris, 0.8);

                // si la decisión falla, se vuelve a hacer la etapa: la línea sale del rombo por
                // la derecha, baja por detrás de las etapas y entra por la izquierda, donde
                // dice "No: se repite".
                double derecha = fx + fw + 30;
                // The retry path goes right from the diamond's tip (x 360) to 460, up to the stage
                // box's middle, and left to just past its right edge (431). The next two strokes
                // form the arrowhead there.
                pdf.Linea(cx + 70, medio, derecha, medio, Gris, 1);
                pdf.Linea(derecha, medio, derecha, bx + 21, Gris, 1);
                pdf.Linea(derecha, bx + 21, fx + fw + 1, bx + 21, Gris, 1);
                pdf.Linea(fx + fw + 7, bx + 17.5, fx + fw + 1, bx + 21, Gris, 1);
                pdf.Linea(fx + fw + 7, bx + 24.5, fx + fw + 1, bx + 21, Gris, 1);
                pdf.Texto(cx + 76, medio - 12, "No: se repite", 7.5, true, Rojo);
                // y moves past the whole decision block, and "Sí" labels the downward path to the
                // next stage.
                y += hBloque;
                pdf.Texto(cx + 5, y + 3, "Sí", 7.5, true, "#107C10");
            }
        }

        // fin: el producto terminado
        Alto(70);
        // The final arrow and terminal; the 34 added afterwards is the 22-high figure plus a
        // 12-point gap.
        Flecha(y, y + 16);
        y += 16;
        pdf.Figura("TERMINAL", cx - 95, y, 190, 22, Oscuro);
        pdf.Texto(cx, y + 6, "Producto terminado", 10, true, "#FFFFFF", 1);
        y += 34;

        // leyenda de las figuras que se usaron
        var leyenda = FigurasIso.Leyenda.Where(l => usadas.Contains(l.Forma)).ToList();
        // The legend uses two columns of 22-high rows: 5 shapes need 3 rows, so 66 + 30 is
        // reserved.
        Alto(30 + ((leyenda.Count + 1) / 2) * 22);
        pdf.Texto(X, y, "Figuras (norma ISO 5807)", 9, true, Gris);
        y += 14;
        for (int i = 0; i < leyenda.Count; i++)
        {
            // Even entries go in the left column and odd ones 266 points to the right, with each
            // pair sharing a row.
            double lx = X + (i % 2) * 266, ly = y + (i / 2) * 22;
            pdf.Figura(leyenda[i].Forma, lx, ly, 26, 15, "#F3F4F6", Gris, 0.8);
            pdf.Texto(lx + 32, ly + 3, leyenda[i].Nombre + ": " + leyenda[i].Significa, 8);
        }
        y += ((leyenda.Count + 1) / 2) * 22;

        // ---------- CADA ETAPA ----------
        n = 1;
        // Each stage gets its own page, numbered again from 1 in list order.
        foreach (var p in pasos)
        {
            Nueva();
            string color = string.IsNullOrEmpty(p.Etapa.Color) ? Naranjo : p.Etapa.Color;
            // banda de la etapa
            pdf.Rect(X, y, W, 46, color, null, 0, 10, 10, 10, 10);
            pdf.Texto(X + 16, y + 8, $"ETAPA {n++} DE {pasos.Count}", 8.5, true, "#FFFFFF");
            pdf.Texto(X + 16, y + 21, p.Etapa.Nombre, 17, true, "#FFFFFF");
            y += 58;

            // datos de la etapa
            var lin = new List<string>();
            // The machine line names the centre. For an external service it adds the provider when
            // one is set; otherwise it gives hours per day × days per week.
            lin.Add("Máquina o puesto: " + (p.Centro == null ? "sin asignar"
                : p.Centro.Nombre + (p.Centro.EsExterno
                    ? " (servicio externo" + (string.IsNullOrEmpty(p.Centro.Proveedor) ? "" : ", lo hace " + p.Centro.Proveedor) + ")"
                    : $" ({N(p.Centro.HorasDia)} h × {p.Centro.DiasSemana} días)")));
            // Preparation time per order is appended only when it is positive.
            lin.Add("Tiempo estándar: " + Tiempo(p) +
                (p.Etapa.MinPreparacion > 0 ? " · preparación " + Min(p.Etapa.MinPreparacion) + " por orden" : ""));
            // si el tiempo depende del producto, se ponen los de todos
            if (p.Etapa.MinEstandar <= 0 && porProducto.TryGetValue(p.Etapa.Id, out var tips))
                foreach (var (prod, mn) in tips) lin.Add("    · " + prod + ": " + Min(mn) + " por unidad");
            // Each data line is wrapped on its own, so long per-product lists can run onto the
            // next page.
            foreach (var l in lin) WrapY(l, 10.5);
            y += 8;

            // tareas, con su número (1, 1.1, 2...)
            Alto(30);
            pdf.Texto(X, y, "Paso a paso", 13, true, Oscuro);
            y += 18;
            if (p.Tareas.Count == 0)
                WrapY("Esta etapa todavía no tiene tareas anotadas.", 10, false, Gris);
            // Tasks with a PadreId are numbered under the latest top-level task, so the list must
            // have children after their parent. Top, child, child, top gives 1, 1.1, 1.2, 2, and a
            // child before any top task gets 0.1.
            int ni = 0, sub = 0;
            foreach (var t in p.Tareas)
            {
                bool es = t.PadreId != null;
                if (!es) { ni++; sub = 0; } else sub++;
                string num = es ? $"{ni}.{sub}" : $"{ni}";
                Alto(22);
                // Sub-tasks are indented 22 points and drawn with a light badge and smaller,
                // non-bold text.
                int dx = es ? 22 : 0;
                pdf.Rect(X + dx, y - 1, 22, 15, es ? Suave : color, es ? Linea : null, 0.6, 7, 7, 7, 7);
                pdf.Texto(X + dx + 11, y + 2, num, 8, true, es ? Oscuro : "#FFFFFF", 1);
                pdf.Texto(X + dx + 30, y + 1, t.Nombre + (t.MinEstimado > 0 ? "  (" + Min(t.MinEstimado) + ")" : ""), es ? 10 : 11, !es, Oscuro);
                y += 18;
                // The instruction is fetched once per task, and its trimmed text is indented to
                // line up with the task name.
                var ins = PerfilesFabricaService.InstruccionDe(t.Id);
                if (ins.Texto.Trim().Length > 0) WrapY(ins.Texto.Trim(), 9.5, color: "#333333", sangria: dx + 30);
                // la foto del paso: a lo más 220 de ancho y 180 de alto, sin deformarla
                var foto = ins.Foto;
                if (foto != null && foto.Length > 0)
                {
                    // Images whose size reads as zero are skipped. The rest are scaled to fit 220
                    // wide and 180 high while keeping their proportions: 800×1200 px gives
                    // 220×330, which is then capped to 120×180.
                    var (anchoPx, altoPx) = Pdf.MedirImagen(foto);
                    if (anchoPx > 0 && altoPx > 0)
                    {
                        double aw = Math.Min(220, W - dx - 30), ah = aw * altoPx / anchoPx;
                        if (ah > 180) { ah = 180; aw = ah * anchoPx / altoPx; }
                        Alto(ah + 8);
                        // If drawing the image fails, the error is logged and y does not advance,
                        // so the task continues without the photo.
                        try
                        {
                            pdf.Imagen(foto, X + dx + 30, y, aw, ah);
                            y += ah + 8;
                        }
                        catch (Exception ex)
                        {
                            Bitacora.Escribir("Manual: foto", ex);
                        }
                    }
                }
                y += 3;
            }

            // controles
            if (p.Controles.Count > 0)
            {
                y += 6;
                Alto(40);
                pdf.Texto(X, y, "Controles de calidad", 13, true, Oscuro);
                y += 18;
                foreach (var c in p.Controles)
                {
                    // A control box is 34 high, plus 13 when a critical point has a failure action
                    // to print on a third line.
                    int alt = 34 + (c.EsPcc && c.PccAccion.Length > 0 ? 13 : 0);
                    Alto(alt + 6);
                    pdf.Rect(X, y, W, alt, c.EsPcc ? "#FDEDEC" : Suave, c.EsPcc ? Rojo : Linea, 0.8, 8, 8, 8, 8);
                    pdf.Texto(X + 12, y + 7, c.Nombre, 10.5, true, c.EsPcc ? Rojo : Oscuro);
                    // The badge follows this priority: critical point first, then measurement,
                    // otherwise yes/no.
                    pdf.Texto(X + W - 12, y + 7, c.EsPcc ? "PUNTO CRÍTICO" : c.EsMedida ? "MEDIDA" : "SÍ / NO", 8, true, c.EsPcc ? Rojo : Gris, 2);
                    // Frequency appears only above one order, the sample only when positive, and
                    // the critical-point frequency only when it is set.
                    pdf.Texto(X + 12, y + 20, "Aceptado: " + c.RangoTxt +
                        (c.CadaNOrdenes <= 1 ? "" : $" · cada {c.CadaNOrdenes} órdenes") +
                        (c.PiezasMuestra <= 0 ? "" : $" · {c.PiezasMuestra} piezas") +
                        (c.EsPcc && c.PccFrecuencia.Length > 0 ? " · " + c.PccFrecuencia : ""), 9, false, Gris);
                    if (c.EsPcc && c.PccAccion.Length > 0)
                        pdf.Texto(X + 12, y + 33, "Si falla: " + c.PccAccion, 9, false, Rojo);
                    y += alt + 6;
                }
            }
        }

        // ---------- RECETA DE LOS PRODUCTOS ----------
        // Cada camino de fabricación puede tener varios productos, y cada uno tiene su receta.
        // Acá se incluyen todas las recetas, una por producto del camino.
        if (productos.Count > 0)
        {
            // Recipes start on a new page, with one table per product of the route.
            Nueva();
            pdf.Texto(X, y, "Recetas de los productos", 16, true, Oscuro);
            y += 26;
            foreach (var pp in productos)
            {
                var ing = EditorProcesoService.Ingredientes(pp.ProductoId);
                // Reserves the header plus every row, so a short recipe stays on one page. Longer
                // ones break row by row through Alto(15).
                Alto(50 + ing.Count * 15);
                // cabecera del producto
                pdf.Texto(X, y, pp.Producto, 12, true, Oscuro);
                y += 17;
                // A product without ingredients prints "Sin receta." and moves on to the next
                // product.
                if (ing.Count == 0) { WrapY("Sin receta.", 10, false, Gris); y += 8; continue; }
                // encabezado de la tabla
                pdf.Rect(X, y, W, 16, Oscuro, null, 0, 4, 4, 0, 0);
                pdf.Texto(X + 8, y + 3, "Ingrediente", 9, true, "#FFFFFF");
                pdf.Texto(X + 340, y + 3, "Cantidad", 9, true, "#FFFFFF", 2);
                pdf.Texto(X + 350, y + 3, "Unidad", 9, true, "#FFFFFF");
                pdf.Texto(X + W - 8, y + 3, "Costo (neto)", 9, true, "#FFFFFF", 2);
                y += 18;
                double total = 0;
                int j = 0;
                foreach (var i in ing)
                {
                    Alto(15);
                    // Every second row gets a shaded background.
                    if (j++ % 2 == 1) pdf.Rect(X, y - 2, W, 15, Suave, null, 0, 0, 0, 0, 0);
                    pdf.Texto(X + 8, y, i.Nombre + (i.EsElaborado ? " (se elabora)" : ""), 9.5);
                    pdf.Texto(X + 340, y, N(i.Cantidad), 9.5, false, Oscuro, 2);
                    pdf.Texto(X + 350, y, i.Unidad, 9.5, false, Gris);
                    // The line cost is quantity × unit cost, added to the product total. A zero
                    // unit cost prints "sin costo" in red.
                    double c = i.Cantidad * i.CostoUnit; total += c;
                    pdf.Texto(X + W - 8, y, i.CostoUnit > 0 ? "$" + c.ToString("#,##0", Cl) : "sin costo", 9.5, false, i.CostoUnit > 0 ? Oscuro : Rojo, 2);
                    y += 15;
                }
                pdf.Texto(X + W - 8, y + 2, "Total: $" + total.ToString("#,##0", Cl), 10, true, Oscuro, 2);
                y += 26;
            }
        }

        // ---------- PIE: FIRMAS ----------
        Alto(90);
        // Signatures go 30 points below the content, but never above y 672, so on a short last
        // page they sit near the foot.
        y = Math.Max(y + 30, 672);
        pdf.Linea(X, y, X + 200, y, "#000000", 0.6);
        pdf.Texto(X, y + 4, "Elaboró", 9, false, Gris);
        pdf.Linea(X + 332, y, X + 532, y, "#000000", 0.6);
        pdf.Texto(X + 332, y + 4, "Aprobó", 9, false, Gris);
        pdf.Texto(X, y + 22, $"Revisión del {DateTime.Today:dd-MM-yyyy}. Una copia impresa vale solo para esta fecha: la versión vigente es la de Gescom.", 8, false, Gris);

        // ---------- GUARDAR ----------
        Directory.CreateDirectory(carpeta);
        // Characters that are invalid in file names are removed from the route name.
        var limpio = new string(perfil.Nombre.Where(ch => !Path.GetInvalidFileNameChars().Contains(ch)).ToArray()).Trim();
        // The timestamp is taken to the second, so two manuals made in different seconds get
        // different file names.
        var archivo = Path.Combine(carpeta, $"Manual de procesos {limpio} {DateTime.Now:yyyy-MM-dd HHmmss}.pdf");
        pdf.Guardar(archivo);
        return archivo;

        // Starts a page and moves y back to the top margin.
        void Nueva() { pdf.NuevaPagina(); y = X; }
        // Starts a new page only when a block of the given height would pass Pie.
        void Alto(double alto) { if (y + alto > Pie) Nueva(); }
        // Wraps to the width left after the indent. Each line checks 1.4 × size of room but
        // advances 1.38 × size.
        void WrapY(string t, double tam = 10, bool neg = false, string color = Oscuro, double sangria = 0)
        {
            foreach (var l in pdf.Envolver(t, W - sangria, tam, neg))
            {
                Alto(tam * 1.4);
                pdf.Texto(X + sangria, y, l, tam, neg, color);
                y += tam * 1.38;
            }
        }
        // el tiempo de la etapa: el estándar, o el de cada producto si depende de él
        string Tiempo(EditorProcesoService.Paso paso) =>
            paso.Etapa.MinEstandar > 0 ? Min(paso.Etapa.MinEstandar) + " por unidad"
            : porProducto.ContainsKey(paso.Etapa.Id) ? "según el producto" : "sin tiempo";
        // Draws a vertical line on cx that stops 5 points short, then two strokes meeting at
        // `hasta` to form the arrowhead.
        void Flecha(double desde, double hasta)
        {
            pdf.Linea(cx, desde, cx, hasta - 5, Gris, 1);
            pdf.Linea(cx - 3.5, hasta - 6, cx, hasta, Gris, 1);
            pdf.Linea(cx + 3.5, hasta - 6, cx, hasta, Gris, 1);
        }
    }
}
