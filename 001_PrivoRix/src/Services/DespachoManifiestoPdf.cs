/*
 * Builds a printable delivery manifest for one dispatch, in PDF. Construir loads the dispatch
 * header and lines through DespachoService.Detalle and the issuer data from config_empresa. It
 * groups the lines by city, then client, then sale document, and draws the header, an indicator
 * panel, one section per city, a per-product summary, the observations and a closing panel onto a
 * Pdf. All local drawing functions share a vertical cursor y that grows down the page, a page
 * counter and caja, the top of the bordered card that is currently open. Every block calls ensure
 * before drawing so that a page break can close the open card and reopen it on the next page.
 * Generar only names the file and saves it.
 */
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Manifiesto del despacho: la hoja de ruta que entrega el camión al conductor.
/// Documento autocontenido, pensado para imprimir a tamaño carta (letter) y
/// para que el chofer deje la constancia de lo entregado.
///
/// Se apoya en <see cref="Pdf"/>, el trazador gráfico compartido.
/// Los valores del bloque de emisor vienen de <c>config_empresa</c>; datos
/// ausentes se omiten sin dejar huecos.
///
/// Paginación: la cabecera y los indicadores se dibujan una sola vez; al cortar
/// una página se repite una cabecera reducida rotulada "continuación" y la
/// tarjeta en curso se cierra y se reabre en la página siguiente.
///
/// Sólo lee: no modifica el despacho.
/// </summary>
public static class DespachoManifiestoPdf
{
    /// <summary>
    /// Hex colours shared by every drawing call in the class.
    /// </summary>
    private const string
        Negro = "#111111",
        Gris = "#64748b",
        GrisOscuro = "#475569",
        Borde = "#cbd5e1",
        BordeSuave = "#e2e8f0",
        FondoDoc = "#f1f5f9",
        Suave = "#f8fafc",
        Rojo = "#b91c1c",
        RojoAnulado = "#dc2626",
        Verde = "#15803d";

    /// <summary>
    /// The es-CL culture drives both the case-insensitive comparer used for sorting and grouping
    /// and the thousands and decimal separators in Peso and Num.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");

    // Márgenes y línea de corte de paginación, en puntos tipográficos.
    private const double X0 = 40, X1 = 572, W = X1 - X0;
    /// <summary>
    /// Letter pages are 792 points tall, so content stops at 752 and the footer, drawn at 770, sits
    /// in the strip below that line.
    /// </summary>
    private const double YTope = 752; // línea de corte: debajo se cambia de página

    /// <summary>Nombre del PDF: "Manifiesto despacho N° 12 - 25-06-2026" (para el título del archivo).</summary>
    public static string NombreArchivo(long numero, DateTime fecha)
        => $"Manifiesto despacho N° {numero} - {fecha:dd-MM-yyyy}";

    /// <summary>Genera el PDF del despacho y lo guarda en Descargas; devuelve la ruta.</summary>
    public static string Generar(long despachoId)
    {
        // Construir does all the drawing, and this method only picks a path and saves.
        var (pdf, numero, fecha) = Construir(despachoId);
        string archivo = NombreArchivo(numero, fecha);
        string ruta = Path.Combine(Carpetas.Descargas, archivo + ".pdf");
        // If the base name is taken, the loop tries " (2)", then " (3)" and so on; with both the
        // base name and (2) present, the file is saved as " (3).pdf".
        for (int i = 2; File.Exists(ruta); i++)
            ruta = Path.Combine(Carpetas.Descargas, $"{archivo} ({i}).pdf");
        // The path that is returned is whatever Guardar returns.
        return pdf.Guardar(ruta);
    }

    /// <summary>
    /// Returns the unsaved document together with the dispatch number and date, which NombreArchivo
    /// needs.
    /// </summary>
    public static (Pdf pdf, long numero, DateTime fecha) Construir(long despachoId)
    {
        // The third element of the tuple from Detalle is not used here.
        var (cab, lineas, _) = DespachoService.Detalle(despachoId);
        if (cab is null) throw new InvalidOperationException("Despacho no encontrado.");

        using var conn = Db.Open();
        // Only the row with id 1 is read, and when it is missing an empty dictionary makes dato
        // return "" for every column, so the issuer lines are simply skipped.
        var emp = Db.Query(conn, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault()
                  ?? new Dictionary<string, object?>();

        // El reparto ordenado por ciudad; dentro de cada una se agrupa por
        // cliente y, dentro de cada cliente, por documento.
        string Ciudad(DespachoService.LineaDespacho l) => l.Ciudad.Length > 0 ? l.Ciudad : "Sin ciudad";
        // A single comparer serves the city sort, the city grouping and the product ordering, so
        // "Temuco" and "temuco" end up in the same city band.
        var cmp = StringComparer.Create(Cl, true);
        // The lines are sorted before grouping because GroupBy keeps the order in which keys first
        // appear: cities come out alphabetically, clients by company name, documents by date and
        // then sale id, and items by line id. The client key RazonSocial + "|" + Rut uses the
        // default comparer, so two names that differ only in case form separate clients.
        var ciudades = lineas
            .OrderBy(Ciudad, cmp).ThenBy(l => l.RazonSocial, cmp).ThenBy(l => l.Fecha).ThenBy(l => l.VentaId).ThenBy(l => l.LineaId)
            .ToList()
            .GroupBy(Ciudad, cmp)
            .Select(gc => (
                ciudad: gc.Key,
                cliGrupos: gc.GroupBy(l => l.RazonSocial + "|" + l.Rut)
                    .Select(gcl => (
                        cli: gcl.First(),
                        docGrupos: gcl.GroupBy(l => l.VentaId).Select(gd => (doc: gd.First(), items: gd.ToList())).ToList()))
                    .ToList()))
            .ToList();
        // A client whose lines fall in two cities is counted once in each city.
        int totalClientes = ciudades.Sum(c => c.cliGrupos.Count);
        var documentos = ciudades.SelectMany(c => c.cliGrupos).SelectMany(d => d.docGrupos).ToList();
        // cobro is read from the first line of each document, so the amount owed is counted once
        // per document and not once per line.
        double porCobrar = documentos.Sum(d => cobro(d.doc));
        // Value and units include annulled lines, whereas the per-product summary further down
        // excludes them.
        double valorDespachado = lineas.Sum(l => l.Subtotal);
        double totalCarga = lineas.Sum(l => l.Cantidad);

        var pdf = new Pdf();
        int pagina = 1;
        // caja is null when no bordered card is open; otherwise it holds the y at which that
        // card's border starts.
        double? caja = null;
        double y = 36;
        double cProd = 70;
        // Column x positions follow from cEnt: the value column ends at 442 and the quantity
        // column at 360.
        double cEnt = 454, cValorL = cEnt - 12, cCantL = cValorL - 82, cLin = 470, cVal = 560;

        // Returns the trimmed column value, or "" when the column is missing or does not hold a
        // string.
        string dato(string col) => (emp.GetValueOrDefault(col) as string ?? "").Trim();

        // Lo que queda por cobrar de un documento (nada si está pagado o anulado).
        static double cobro(DespachoService.LineaDespacho d)
            => d.EstadoPago == "PAGADO" || d.Anulada ? 0 : d.Adeudado;

        // ── Paginación ────────────────────────────────────────
        int contar(string e) => lineas.Count(l => l.Entrega == e);
        // Draws the header row for the item columns and moves y down 15 points in total.
        void cabeceraColumnas()
        {
            pdf.Texto(cProd, y, "PRODUCTO", 7.5, true, GrisOscuro);
            pdf.Texto(cCantL, y, "CANTIDAD", 7.5, true, GrisOscuro, 2);
            pdf.Texto(cValorL, y, "VALOR", 7.5, true, GrisOscuro, 2);
            pdf.Texto(cEnt, y, "ENTREGA", 7.5, true, GrisOscuro);
            y += 11;
            pdf.Linea(48, y, 564, y, Borde, 0.8);
            y += 4;
        }
        // The timestamp is taken each time the footer is drawn, so it can differ by a moment from
        // the EMITIDO cell.
        void pie()
        {
            pdf.Texto(306, 770, $"Manifiesto de despacho N° {cab.Numero} · página {pagina} · emitido {DateTime.Now:dd-MM-yyyy HH:mm}", 7.2, false, Gris, 1);
        }
        // Restarts y at 40, the same value as the left margin, and leaves y at 68 below the rule,
        // ready for body content.
        void cabeceraContinuacion()
        {
            y = X0;
            pdf.Texto(X0, y, "MANIFIESTO DE DESPACHO", 11, true);
            pdf.Texto(X1, y, $"Despacho N° {cab.Numero} · {cab.FechaDespacho:dd-MM-yyyy} (continuación)", 9, false, Gris, 2);
            y += 16;
            pdf.Linea(X0, y, X1, y, Negro, 1);
            y += 12;
        }
        // If a block of height alto still fits above YTope, nothing happens. Otherwise it draws
        // the open card's border down to the current y, adds the footer, starts a new page, draws
        // the continuation header and moves caja to the new y so the card continues. Example: with
        // y at 740, ensure(15) needs 755 > 752 and so breaks the page. The item column header is
        // not redrawn after a break.
        void ensure(double alto)
        {
            if (y + alto <= YTope) return;
            if (caja is double cb) pdf.Rect(X0, cb, W, y - cb, null, Borde, 0.8);
            pie();
            pdf.NuevaPagina();
            pagina++;
            cabeceraContinuacion();
            if (caja.HasValue) caja = y;
        }
        // Closes the open card's border; rBL is passed to the last two radius arguments, so
        // cerrarBloque(3) rounds those corners. Clearing caja stops later ensure calls from
        // drawing a border.
        void cerrarBloque(double rBL = 0)
        {
            if (caja is double cb)
                pdf.Rect(X0, cb, W, y - cb, null, Borde, 0.8, 0, 0, rBL, rBL);
            caja = null;
        }

        // ── Botón de chequeo ──
        void check(double x, double yy)
            => pdf.Rect(x, yy, 9.5, 9.5, null, GrisOscuro, 1.1, 1.5, 1.5, 1.5, 1.5);
        // A delivered line gets a filled green box with a white tick drawn as two strokes, a
        // failed delivery gets a red box with a cross, and any other state gets an empty box to be
        // marked by hand.
        void tilde(double x, double yy, string entrega)
        {
            if (entrega == "ENTREGADO")
            {
                pdf.Rect(x, yy, 9.5, 9.5, Verde, Verde, 1.1, 1.5, 1.5, 1.5, 1.5);
                pdf.Linea(x + 2.2, yy + 4.9, x + 4.1, yy + 6.9, "#ffffff", 1.3);
                pdf.Linea(x + 4.1, yy + 6.9, x + 7.5, yy + 2.6, "#ffffff", 1.3);
            }
            else if (entrega == "NO ENTREGADO")
            {
                pdf.Rect(x, yy, 9.5, 9.5, null, RojoAnulado, 1.1, 1.5, 1.5, 1.5, 1.5);
                pdf.Linea(x + 2.4, yy + 2.4, x + 7.1, yy + 7.1, RojoAnulado, 1.2);
                pdf.Linea(x + 7.1, yy + 2.4, x + 2.4, yy + 7.1, RojoAnulado, 1.2);
            }
            else check(x, yy);
        }
        // Any state not listed, PENDIENTE included, is drawn in amber.
        static string ColorEntrega(string entrega) => entrega switch
        {
            "ENTREGADO" => Verde,
            "NO ENTREGADO" => RojoAnulado,
            "ANULADO" => Gris,
            _ => "#b45309" // PENDIENTE: ámbar
        };

        // Fila de celdas con un número grande y su etiqueta debajo.
        void panel((string número, string etiqueta, bool rojo)[] celdas)
        {
            // The full width is split evenly; with five cells each one is 106.4 points wide, with
            // thin separators from the second cell on and a fixed height of 38.
            double ancho = W / celdas.Length;
            pdf.Rect(X0, y, W, 38, null, Borde, 0.8, 4, 4, 4, 4);
            for (int c = 0; c < celdas.Length; c++)
            {
                double cx = X0 + c * ancho + ancho / 2;
                if (c > 0) pdf.Linea(X0 + c * ancho, y, X0 + c * ancho, y + 38, BordeSuave, 0.8);
                pdf.Texto(cx, y + 6, celdas[c].número, 12.5, true, celdas[c].rojo ? Rojo : Negro, 1);
                pdf.Texto(cx, y + 24, celdas[c].etiqueta, 7.8, false, Gris, 1);
            }
            y += 38;
        }

        // Banda oscura de título de sección, con un rótulo a la derecha.
        void banda(string texto, string derecha)
        {
            // A dark title bar 20 points tall, with only its top corners rounded.
            pdf.Rect(X0, y, W, 20, Negro, null, 0, 3, 3, 0, 0);
            pdf.Texto(50, y + 5, texto, 10.5, true, "#ffffff");
            pdf.Texto(562, y + 6, derecha, 8.5, false, "#e5e7eb", 2);
            y += 20;
        }

        // Código y nombre del producto, con el nombre recortado al ancho disponible.
        void lineaProducto(double x, double yy, string codigo, string nombre, double maxAncho)
        {
            // Two characters are removed at a time until the name fits maxAncho minus the width of
            // the code prefix; an ellipsis is added only when something was cut, and names never
            // get shorter than 3 characters.
            string f = nombre;
            double prefijo = codigo.Length > 0 ? pdf.Medir(codigo + "  ", 9, false) : 0;
            while (f.Length > 3 && pdf.Medir(f, 9, false) > maxAncho - prefijo) f = f[..^2];
            if (f != nombre) f = f.TrimEnd() + "…";
            if (codigo.Length > 0) pdf.Texto(x, yy, codigo, 9, false, Gris);
            pdf.Texto(x + prefijo, yy, f, 9, false, Negro);
        }

        // ── Cabecera ──
        {
            // tx is where the header text starts, moved right when a logo is drawn; headerBottom
            // keeps track of the lowest point drawn so far.
            double tx = X0, headerBottom = y;
            string logoSrc = dato("logo_base64");
            if (logoSrc.Length > 0)
            {
                try
                {
                    // The logo may carry a data-URI prefix, so everything up to the first comma is
                    // discarded before decoding.
                    int com = logoSrc.IndexOf(',');
                    // Bad base64 or an unreadable image throws, and the empty catch then leaves
                    // the header without a logo.
                    byte[] logo = Convert.FromBase64String(com > 0 ? logoSrc[(com + 1)..] : logoSrc);
                    var (lw, lh) = Pdf.MedirImagen(logo);
                    if (lw > 0)
                    {
                        // The logo is scaled to fit 120 by 52 points and is never enlarged; a 240
                        // by 60 image gives k = min(0.867, 0.5, 1) = 0.5 and is drawn at 120 by
                        // 30.
                        double k = Math.Min(52.0 / lh, Math.Min(120.0 / lw, 1));
                        pdf.Imagen(logo, X0, y, lw * k, lh * k);
                        tx = X0 + lw * k + 12;
                        headerBottom = Math.Max(headerBottom, y + lh * k);
                    }
                }
                catch { }
            }
            double ty = y;
            pdf.Texto(tx, ty, "MANIFIESTO DE DESPACHO", 16, true, Negro);
            ty += 21;
            // The trade name is used when present, and the legal name otherwise.
            string razon = dato("nombre_fantasia").Length > 0 ? dato("nombre_fantasia") : dato("nombre");
            string identEmp = razon + (dato("rut").Length > 0 ? " · RUT " + CotizacionPdf.FormatearRut(dato("rut")) : "");
            pdf.Texto(tx, ty, identEmp, 9.5, true, Negro);
            ty += 12;
            // Address and phone are joined with " · ", and an empty one is left out without a
            // dangling separator.
            string dire = string.Join(" · ", new[] { dato("direccion"), dato("fono") }.Where(s => s.Length > 0));
            if (dire.Length > 0) { pdf.Texto(tx, ty, dire, 9, false, GrisOscuro); ty += 12; }
            headerBottom = Math.Max(headerBottom, ty);

            pdf.Texto(X1, y, "Despacho", 9.5, false, GrisOscuro, 2);
            pdf.Texto(X1, y + 13, $"N° {cab.Numero}", 17, true, Negro, 2);
            string est = DespachoService.EstadoTexto(cab.Estado);
            // The badge colour depends on the dispatch state, with grey for any unlisted state.
            string estColor = cab.Estado switch { "EN RUTA" => "#2563eb", "ENTREGADO" => "#16a34a", "ANULADO" => RojoAnulado, _ => Gris };
            // When EsEntregaParcial says so, given the state and the number of pending lines, the
            // badge label and colour are replaced.
            if (DespachoService.EsEntregaParcial(cab.Estado, lineas.Count(l => l.Entrega == "PENDIENTE")))
            { est = "Entrega parcial"; estColor = "#b45309"; }
            // The badge is as wide as its bold text plus 18 points and is right-aligned to X1.
            double bw = pdf.Medir(est, 8.5, true) + 18;
            pdf.Rect(X1 - bw, y + 35, bw, 15, estColor, null, 0, 7.5, 7.5, 7.5, 7.5);
            pdf.Texto(X1 - bw / 2, y + 38.5, est, 8.5, true, "#ffffff", 1);
            headerBottom = Math.Max(headerBottom, y + 52);

            // The heavy rule sits 8 points below the lowest of the logo, the company text and the
            // badge, which itself ends at y+52.
            y = headerBottom + 8;
            pdf.Linea(X0, y, X1, y, Negro, 1.6);
            y += 12;

            // Datos del viaje, en cuatro celdas.
            var celdas = new[]
            {
                (etiqueta: "FECHA DE DESPACHO", valor: cab.FechaDespacho.ToString("dd-MM-yyyy")),
                (etiqueta: "RESPONSABLE / CHOFER", valor: cab.Responsable.Length > 0 ? cab.Responsable : "—"),
                (etiqueta: "VEHÍCULO / PATENTE", valor: cab.Vehiculo.Length > 0 ? cab.Vehiculo : "—"),
                (etiqueta: "EMITIDO", valor: DateTime.Now.ToString("dd-MM-yyyy HH:mm"))
            };
            // Four equal cells of 133 points each; each value loses two characters at a time until
            // it fits within the cell minus 10, and here no ellipsis is added.
            double ancho = W / 4;
            for (int i = 0; i < celdas.Length; i++)
            {
                double cx = X0 + i * ancho;
                pdf.Texto(cx, y, celdas[i].etiqueta, 7.5, false, Gris);
                string v = celdas[i].valor;
                while (v.Length > 3 && pdf.Medir(v, 9.5, false) > ancho - 10) v = v[..^2];
                pdf.Texto(cx, y + 11, v, 9.5, false, Negro);
            }
            y += 32;
        }

        // ── Indicadores ──
        {
            (string número, string etiqueta, bool rojo)[] indicadores =
            {
                (ciudades.Count.ToString(Cl), "Ciudades", false),
                (totalClientes.ToString(Cl), "Clientes", false),
                (documentos.Count.ToString(Cl), "Documentos", false),
                (Num(totalCarga), "Unidades", false),
                (Peso(porCobrar), "Por cobrar en ruta", porCobrar > 0)
            };
            // The indicator panel is drawn once, on the first page only.
            panel(indicadores);
        }

        y += 8;
        if (lineas.Count > 0)
        {
            // The denominator leaves annulled lines out: with 10 lines, 2 of them annulled and 5
            // delivered, it reads "5 de 8".
            string resumen = $"Entrega: {contar("ENTREGADO")} de {lineas.Count - contar("ANULADO")} línea(s) entregada(s)"
                + (contar("PENDIENTE") > 0 ? $" · {contar("PENDIENTE")} pendiente(s)" : "")
                + (contar("NO ENTREGADO") > 0 ? $" · {contar("NO ENTREGADO")} no entregada(s)" : "")
                + (contar("ANULADO") > 0 ? $" · {contar("ANULADO")} anulada(s)" : "");
            pdf.Texto(X0, y, resumen, 9, false, GrisOscuro);
            y += 14;
        }

        // ── Despacho vacío ──
        y += 8;
        // Without cities there are no lines, so this message takes the place of every section; y
        // moves by 40, which is the X0 value.
        if (ciudades.Count == 0)
        {
            pdf.Texto(306, y + 12, "Este despacho no tiene líneas.", 10, false, Gris, 1);
            y += X0;
        }

        // The x position of the delivery check box on each item row.
        double colEntrega = 52;

        // ── Ciudades ──
        foreach (var (ciudad, cliGrupos) in ciudades)
        {
            // The city subtotal adds up all of its items, while the amount to collect is taken
            // once per document.
            double parcial = cliGrupos.SelectMany(d => d.docGrupos).SelectMany(d => d.items).Sum(l => l.Subtotal);
            double parcialCobro = cliGrupos.SelectMany(d => d.docGrupos).Sum(d => cobro(d.doc));
            // Reserves 100 points so that a city band is not left at the foot of a page with
            // nothing after it.
            ensure(100);
            banda(ciudad.ToUpper(Cl), cliGrupos.Count == 1 ? "1 cliente" : $"{cliGrupos.Count} clientes");

            foreach (var (cli, docGrupos) in cliGrupos)
            {
                string datosCli = string.Join(" · ", new[] {
                    cli.Rut.Length > 0 ? "RUT " + CotizacionPdf.FormatearRut(cli.Rut) : "",
                    cli.Direccion,
                    cli.Telefono.Length > 0 ? "Tel. " + cli.Telefono : "",
                    cli.Contacto }.Where(s => s.Length > 0));
                // Client details wrap within 262 points on the left half of the card, because the
                // right half holds the signature line.
                var direccion = datosCli.Length > 0 ? pdf.Envolver(datosCli, 262, 8.5, false) : new List<string>();
                // The card head is at least 50 points tall and grows 11 points per wrapped line;
                // four lines give 60.
                double alDom = Math.Max(16 + direccion.Count * 11, 50);
                // Reserves the smaller of the whole card and its head plus the first document with
                // up to three items. With a 50-point head and two documents of two items each, the
                // whole card needs 50+18+48+48+8 = 172 and the short form needs 50+18+18+30+8 =
                // 124, so 124 is reserved.
                ensure(Math.Min(alDom + 18 + docGrupos.Sum(d => 18 + d.items.Count * 15) + 8, alDom + 18 + 18 + 15 * Math.Min(3, docGrupos[0].items.Count) + 8));
                // Opens the client card; ensure and cerrarBloque later draw its border.
                caja = y;
                string razonCli = cli.RazonSocial;
                while (razonCli.Length > 3 && pdf.Medir(razonCli, 10.5, true) > 262) razonCli = razonCli[..^2];
                pdf.Texto(50, y + 8, razonCli, 10.5, true);
                double dy = y + 22;
                foreach (string l in direccion) { pdf.Texto(50, dy, l, 8.5, false, GrisOscuro); dy += 11; }
                // The signature line and its caption sit to the right, inside the card head.
                pdf.Linea(337, y + 34, 562, y + 34, "#94a3b8", 0.8);
                pdf.Texto(449.5, y + 37, "Recibe conforme (nombre, RUT y firma)", 7.5, false, Gris, 1);
                y += alDom;
                cabeceraColumnas();

                // ── Documentos ──
                foreach (var (doc, items) in docGrupos)
                {
                    // Reserves 33 points before the 20-point document header strip.
                    ensure(33);
                    pdf.Rect(48, y, 516, 17, FondoDoc, null, 0);
                    pdf.Linea(48, y + 17, 564, y + 17, Borde, 0.6);
                    string cab1 = $"{DespachoService.Documento(doc.TipoDocumento, doc.DocNumero, doc.VentaId)} · {doc.Fecha:dd-MM-yyyy}";
                    pdf.Texto(X0 + 14, y + 4, cab1, 9, true);
                    if (doc.Anulada) pdf.Texto(X0 + 14 + pdf.Medir(cab1 + " ", 9, true), y + 4, "· DOCUMENTO ANULADO", 9, true, RojoAnulado);
                    string estado, estadoColor;
                    // "Cobrar" appears only on a document that is not annulled, not paid and has a
                    // positive balance; an annulled one reads "No entregar", and any other,
                    // including an unpaid one with zero balance, reads "Pagado".
                    if (!doc.Anulada && doc.EstadoPago != "PAGADO" && doc.Adeudado > 0)
                    { estado = "Cobrar " + Peso(doc.Adeudado); estadoColor = Rojo; }
                    else if (doc.Anulada) { estado = "No entregar"; estadoColor = RojoAnulado; }
                    else { estado = "Pagado"; estadoColor = Verde; }
                    pdf.Texto(cVal, y + 4, estado, 9, true, estadoColor, 2);
                    // The document total is right-aligned so that it ends 4 points to the left of
                    // the status text.
                    pdf.Texto(cVal - pdf.Medir(estado, 9, true) - 4, y + 4, "Total " + Peso(doc.TotalDoc) + " ·", 9, true, Negro, 2);
                    y += 20;

                    // ── Líneas ──
                    foreach (var l in items)
                    {
                        ensure(15);
                        tilde(colEntrega, y - 0.5, l.Entrega);
                        // The product name may use up to 360 - 70 - 70 = 220 points.
                        lineaProducto(cProd, y, l.Codigo, l.Producto, cCantL - 70 - cProd);
                        pdf.Texto(cCantL, y, Num(l.Cantidad), 9, false, Negro, 2);
                        pdf.Texto(cValorL, y, Peso(l.Subtotal), 9, false, Negro, 2);
                        string en = DespachoService.EntregaTexto(l.Entrega);
                        pdf.Texto(cEnt, y, en, 8.5, true, ColorEntrega(l.Entrega));
                        // The time of a delivered or failed line is shown only when EntregaEn has
                        // at least 16 characters, as characters 0–4 followed by characters 10–15.
                        if ((l.Entrega == "ENTREGADO" || l.Entrega == "NO ENTREGADO") && l.EntregaEn.Length >= 16)
                            pdf.Texto(cEnt + pdf.Medir(en + " ", 8.5, true), y + 0.8, l.EntregaEn[..5] + l.EntregaEn[10..16], 7, false, Gris);
                        pdf.LineaPunteada(48, y + 12, 564, BordeSuave, 0.5);
                        y += 15;
                    }
                }
                // Adds 6 points of padding below the last item before the card border is closed.
                y += 6;
                cerrarBloque();
            }

            // ── Total por ciudad ──
            ensure(20);
            pdf.Rect(X0, y, W, 20, Suave, Borde, 0.8, 0, 0, 3, 3);
            string totLinea = "Total " + ciudad + ": " + Peso(parcial);
            // When something is owed in the city, the amount is drawn in red and the label is
            // right-aligned immediately to its left.
            if (parcialCobro > 0)
            {
                string cob = Peso(parcialCobro);
                pdf.Texto(X1 - 10, y + 5, cob, 9.5, true, Rojo, 2);
                pdf.Texto(X1 - 10 - pdf.Medir(cob, 9.5, true) - 3, y + 5, totLinea + " · Por cobrar:", 9.5, true, Negro, 2);
            }
            else
                pdf.Texto(X1 - 10, y + 5, totLinea, 9.5, true, Negro, 2);
            // The 20-point total row is followed by a 14-point gap.
            y += 34;
        }

        // ── Resumen por producto ──
        var porProducto = lineas.Where(l => !l.Anulada)
            .GroupBy(l => l.Codigo + "|" + l.Producto)
            .Select(g => (codigo: g.First().Codigo, producto: g.First().Producto, cantidad: g.Sum(l => l.Cantidad),
                          subtotal: g.Sum(l => l.Subtotal), docs: g.Select(l => l.VentaId).Distinct().Count()))
            .OrderBy(p => p.producto, cmp)
            .ToList();
        // Annulled lines are left out, products are grouped by code plus name with case kept as
        // written, and docs counts distinct sales. The ensure call reserves room for the band and
        // up to four rows.
        if (porProducto.Count > 0)
        {
            ensure(50 + 15 * Math.Min(4, porProducto.Count));
            banda("TOTAL POR PRODUCTO", porProducto.Count == 1 ? "1 producto" : $"{porProducto.Count} productos");
            // Opens a card right below the band, which cerrarBloque(3) closes with rounded bottom
            // corners.
            caja = y;
            y += 8;
            // Product names here may use up to 372 - 60 - 70 = 242 points.
            double cDocs = 372;
            pdf.Texto(cProd, y, "PRODUCTO", 7.5, true, GrisOscuro);
            pdf.Texto(cDocs, y, "DOCUMENTOS", 7.5, true, GrisOscuro, 2);
            pdf.Texto(cLin, y, "CANTIDAD TOTAL", 7.5, true, GrisOscuro, 2);
            pdf.Texto(cVal, y, "VALOR", 7.5, true, GrisOscuro, 2);
            y += 11;
            pdf.Linea(48, y, 564, y, Borde, 0.8);
            y += 4;
            foreach (var p in porProducto)
            {
                ensure(15);
                // An empty box for each product, to be ticked by hand.
                check(colEntrega, y - 0.5);
                lineaProducto(cProd, y, p.codigo, p.producto, cDocs - 60 - cProd);
                pdf.Texto(cDocs, y, p.docs.ToString(Cl), 9, false, Negro, 2);
                pdf.Texto(cLin, y, Num(p.cantidad), 9, true, Negro, 2);
                pdf.Texto(cVal, y, Peso(p.subtotal), 9, false, Negro, 2);
                pdf.LineaPunteada(48, y + 12, 564, BordeSuave, 0.5);
                y += 15;
            }
            ensure(20);
            y += 3;
            pdf.Texto(cProd, y, "Total", 9.5, true);
            pdf.Texto(cLin, y, Num(porProducto.Sum(p => p.cantidad)), 9.5, true, Negro, 2);
            pdf.Texto(cVal, y, Peso(porProducto.Sum(p => p.subtotal)), 9.5, true, Negro, 2);
            y += 16;
            cerrarBloque(3);
            y += 16;
        }

        // ── Observaciones ──
        string obs = (cab.Observaciones ?? "").Trim();
        if (obs.Length > 0)
        {
            // The label is wrapped together with the text so that the first line accounts for its
            // width; the box is 12 points per line plus 12 points tall.
            var lineas2 = pdf.Envolver("Observaciones: " + obs, W - 24, 9, false);
            ensure(lineas2.Count * 12 + 16);
            int alto = lineas2.Count * 12 + 12;
            pdf.Rect(X0, y, W, alto, Suave, null, 0);
            pdf.Rect(X0, y, 3, alto, "#94a3b8", null, 0);
            double oy = y + 6;
            bool primera = true;
            foreach (string l in lineas2)
            {
                // The label is drawn bold only when the first wrapped line actually begins with
                // it; the rest of that line follows in regular weight.
                if (primera && l.StartsWith("Observaciones:", StringComparison.Ordinal))
                {
                    pdf.Texto(X0 + 12, oy, "Observaciones:", 9, true, Negro);
                    pdf.Texto(X0 + 12 + pdf.Medir("Observaciones: ", 9, true), oy, l["Observaciones:".Length..].TrimStart(), 9, false, Negro);
                }
                else pdf.Texto(X0 + 12, oy, l, 9, false, Negro);
                primera = false;
                oy += 12;
            }
            y += alto + 14;
        }

        // ── Panel resumen y pie ──
        ensure(X0);
        {
            (string número, string etiqueta, bool rojo)[] paneles =
            {
                (Peso(valorDespachado), "Valor despachado", false),
                (Peso(porCobrar), "Por cobrar en ruta", porCobrar > 0),
                (documentos.Count.ToString(Cl), "Documentos", false),
                (Num(totalCarga), "Unidades", false),
                (ciudades.Count.ToString(Cl), "Ciudades", false)
            };
            // The closing panel repeats the totals, leads with the value dispatched and always
            // goes on the last page.
            panel(paneles);
        }
        // Footers on earlier pages come from ensure, and this one goes on the final page.
        pie();

        return (pdf, cab.Numero, cab.FechaDespacho);
    }

    /// <summary>
    /// Rounds to whole pesos with es-CL grouping, so 1234567.6 becomes "$1.234.568".
    /// </summary>
    private static string Peso(double n) => "$" + Math.Round(n).ToString("#,##0", Cl);
    /// <summary>
    /// Keeps up to two decimals with the es-CL separators, so 2.5 becomes "2,5" and 3 becomes "3".
    /// </summary>
    private static string Num(double n) => n.ToString("#,##0.##", Cl);
}
