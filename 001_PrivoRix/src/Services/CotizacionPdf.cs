/*
 * Builds a PDF sale note or quote for one sale. It reads the sale joined with its client, the
 * single company-config row and the detail lines, then derives neto, IVA, total and a factor that
 * turns gross unit prices into net ones. It draws the header, client box, item table, totals with
 * signature, and the conditions and transfer boxes, and returns what `pdf.Guardar` gives for the
 * chosen file path. A running `y` and the column positions live as locals shared with the nested
 * local functions, so they must be set before those functions run. Whenever the next block would
 * pass `YTope`, a new page starts at Y 42.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Nota de Venta / Cotización en PDF: logo + datos de empresa a la izquierda y N°/fecha a la derecha,
/// recuadro «ESTIMADOS SEÑORES», tabla con cabecera gris y zebra, y a la derecha Neto/IVA/Total más la
/// firma (pie_firma) y a la izquierda «Condiciones comerciales» y datos para transferencia.
/// </summary>
public static class CotizacionPdf
{
    /// <summary>
    /// Chilean culture for every number shown, so thousands use "." and decimals ",", as in
    /// «12.345.678-5».
    /// </summary>
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");

    const string Tinta = "#1f2d3d", Negro = "#111111", Gris = "#6b7280", GrisSub = "#64748b",
        GrisLbl = "#475569", BordeFila = "#e5ebf3", CabTabla = "#d9d9d9", CabCaja = "#f0f0f0", Zebra = "#f8fafc";

    /// <summary>
    /// Usable width is 572 − 40 = 532; Y grows downward, so `YTope` is the lowest Y content may
    /// reach.
    /// </summary>
    const double X0 = 40, X1 = 572, W = X1 - X0;
    const double YTope = 746;        // si se pasa de esta Y se empieza una página nueva

    /// <summary>
    /// `Peso` rounds to whole pesos (12345.6 → "$12.346"), `Peso2` keeps two decimals (1234.5 →
    /// "$1.234,50"), and `NumCorto` drops trailing zeros (2.50 → "2,5", 3 → "3").
    /// </summary>
    static string Peso(double n) => "$" + Math.Round(n).ToString("N0", Clp);
    static string Peso2(double n) => "$" + n.ToString("N2", Clp);
    static string NumCorto(double n) => n.ToString("0.##", Clp);

    public static string Generar(long ventaId)
    {
        Dictionary<string, object>? c;
        List<Dictionary<string, object>> detalles;
        double iva, ivaPct, bruto, neto, total, factorContado;
        bool esCot;
        string titulo;

        // Starts empty so `S` returns "" for every column even if no config row exists.
        Dictionary<string, object> emp = new();
        Pdf pdf = null!;
        List<(string, string)> campos = new();
        // Declared outside the `using` block because the local functions defined after it capture
        // these variables; variables declared inside the block would be out of their scope.
        double y = 0, xCenCant = 0, xFinPu = 0, xCenDsc = 0, xLbl = 0, yDer = 0, xVal = 0;
        bool tieneDscto = false;
        List<(string Etiqueta, string Texto)> condiciones = new();
        string transferencia = "";
        double colIzqW = 0, colDerW = 0;

        using (var cn = Db.Open())
        {
            // The LEFT JOIN keeps a sale whose client row is missing, and the IFNULLs turn those
            // client columns into empty strings.
            var filas = Db.Query(cn, @"
            SELECT v.*, IFNULL(c.rut,'') AS cli_rut, IFNULL(c.direccion,'') AS cli_dir,
                   IFNULL(c.comuna,'') AS cli_comuna, IFNULL(c.telefono,'') AS cli_tel,
                   IFNULL(c.giro,'') AS cli_giro, IFNULL(c.email,'') AS cli_email
              FROM ventas v LEFT JOIN clientes c ON c.id = v.id_cliente
             WHERE v.id = $id", ("$id", ventaId));
            if (filas.Count == 0) throw new InvalidOperationException("El documento no existe.");
            c = filas[0];
            // Company settings come only from row id 1; with no such row an empty dictionary is
            // used.
            emp = Db.Query(cn, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault() ?? new();

            // `detalle` is the trimmed line description, falling back to the product name and then
            // to ''. Rows are ordered by line id.
            detalles = Db.Query(cn, @"
            SELECT COALESCE(NULLIF(TRIM(vd.descripcion),''), p.nombre, '') AS detalle,
                   IFNULL(p.nombre,'') AS prod_nombre,
                   vd.cantidad, vd.precio_unitario, vd.descuento
              FROM ventas_detalles vd
              LEFT JOIN productos p ON p.id = vd.producto_id
             WHERE vd.venta_id = $id ORDER BY vd.id", ("$id", ventaId));

            // IVA is stored as a fraction, so a missing, zero or negative value falls back to
            // 0.19, and `ivaPct` becomes 19 for the label.
            double ivaPctCfg = Convert.ToDouble(emp.GetValueOrDefault("iva") ?? 0.19);
            if (ivaPctCfg <= 0) ivaPctCfg = 0.19;
            ivaPct = Math.Round(ivaPctCfg * 100);
            // Base desde el detalle (recalcula líneas/descuentos aunque la cabecera esté en 0)
            bruto = detalles.Sum(r => Math.Round(Convert.ToDouble(r["cantidad"] ?? 0)
                * Convert.ToDouble(r["precio_unitario"] ?? 0)
                * (1 - Convert.ToDouble(r["descuento"] ?? 0) / 100.0), 2));
            neto = Convert.ToDouble(c["neto"] ?? 0);
            iva = Convert.ToDouble(c["iva"] ?? 0);
            // Besides the empty-document case, `total` decides `factorContado`. If it is closer to
            // `bruto` than to `bruto` × (1 + IVA), prices already include IVA and the factor is
            // 1/1.19. Example: `bruto` 11900 and `total` 11900 give distances 0 versus 2261, so
            // the factor is 1/1.19. Ties also take that factor, and `bruto` 0 keeps 1.0.
            total = Convert.ToDouble(c["total"] ?? 0);
            // Example: one line of 3 × 1000 at 10% gives `bruto` 2700, so neto is 2700, IVA 513
            // and total 3213; that total is closer to `bruto` × 1.19, so the factor stays 1.0.
            if (total <= 0 && neto <= 0)         // documento vacío: calcular con el IVA vigente
            {
                neto = Math.Round(bruto, 2);
                iva = Math.Round(neto * ivaPctCfg, 2);
                total = Math.Round(neto + iva);
            }

            // Si el documento se guardó con la lista «CONTADO» (precio_unitario es bruto con IVA), se
            // descompone con el factor inverso; si se guardó con una lista NETO coincide con bruto.
            factorContado = bruto > 0 && Math.Abs(total - bruto) <= Math.Abs(total - bruto * (1 + ivaPctCfg))
                ? 1.0 / (1.0 + ivaPctCfg)
                : 1.0;
            // Any type containing "COTIZA", in any case, is a quote; everything else, including a
            // null type, is a sale note. `esCot` also chooses the file name.
            if ((c["tipo_documento"] as string ?? "")
                .ToUpperInvariant().Contains("COTIZA"))
            {
                esCot = true;
                titulo = "COTIZACIÓN";
            }
            else
            {
                esCot = false;
                titulo = "NOTA DE VENTA";
            }

            // A blank document number falls back to the sale id, which is used both in the box and
            // in the file name.
            var numero = (c["doc_numero"] as string ?? "").Trim();
            if (numero.Length == 0) numero = ventaId.ToString();
            // A null or unparsable date leaves the date text empty.
            string fechaTxt = DateTime.TryParse(c["fecha"] as string, out var fd) ? fd.ToString("dd-MM-yyyy") : "";

            // ---------------------------- Maquetación ----------------------------
            pdf = new Pdf();
            y = 42;

            // LOGO + ENCABEZADO DE EMPRESA (izquierda)    +  N° y FECHA (derecha)
            double xTxtEmp = X0;
            double yTop = y;
            // The logo may be a data URL, so anything up to the first comma is dropped before
            // base64 decoding.
            var logo = S("logo_base64");
            if (logo.Length > 0)
            {
                // If the base64 is invalid or the image cannot be measured, the header is drawn
                // without a logo and text stays at `X0`.
                try
                {
                    int comaB = logo.IndexOf(',');
                    var bytes = Convert.FromBase64String(comaB > 0 ? logo[(comaB + 1)..] : logo);
                    var (iw, ih) = Pdf.MedirImagen(bytes);
                    if (iw > 0)
                    {
                        // Fits the logo into 108 × 46 without enlarging it: 216 × 46 gives min(1,
                        // 0.5, 1) = 0.5, so 108 × 23.
                        double esc = Math.Min(46.0 / ih, Math.Min(108.0 / iw, 1.0));
                        pdf.Imagen(bytes, X0, y, iw * esc, ih * esc);
                        xTxtEmp = X0 + iw * esc + 9; yTop = Math.Max(yTop, y + ih * esc);
                    }
                }
                catch { /* logo ilegible */ }
            }
            double yEmp = y;
            // The trade name is preferred over the legal name.
            pdf.Texto(xTxtEmp, yEmp, S("nombre_fantasia").Length > 0 ? S("nombre_fantasia") : S("nombre"),
                11.5, true, Negro);
            yEmp += 14;
            // Empty entries are dropped so there are no blank gaps; phone and email share one
            // line, and `Trim` removes the spacing when one of them is missing.
            foreach (var linea in (new[] { S("rut").Length > 0 ? "RUT: " + S("rut") : "", S("giro"),
                S("direccion"), (S("fono") + "   " + S("email")).Trim(), S("sitio_web") })
                .Where(s => s.Length > 0))
            {
                pdf.Texto(xTxtEmp, yEmp, linea, 7.5, false, Gris);
                yEmp += 10;
            }
            // The header bottom is the lowest of the logo, the company text and the number/date
            // block (y + 48).
            yTop = Math.Max(yTop, yEmp - 3);

            // Caja N° + fecha a la derecha (fondo negro redondeado, número blanco)
            pdf.Texto(X1, y, titulo, 15, true, Negro, 2);
            var cajaTxt = "N° " + numero;
            // The black number box is the measured text width plus 18 of padding, anchored to the
            // right margin.
            double anchoNum = pdf.Medir(cajaTxt, 10.5, true) + 18;
            pdf.Rect(X1 - anchoNum, y + 19, anchoNum, 15, Negro, null, 1, 7.5, 7.5, 7.5, 7.5);
            pdf.Texto(X1 - anchoNum / 2, y + 22, cajaTxt, 10.5, true, "#ffffff", 1);
            pdf.Texto(X1, y + 40, "Fecha: " + fechaTxt, 8, false, Gris, 2);
            yTop = Math.Max(yTop, y + 48);

            y = yTop + 7;

            // Línea negra separadora
            pdf.Linea(X0, y, X1, y, Negro, 2.2);
            y += 10;

            // EMPRESA · DIRECCIÓN · RUT   ·   FECHA · ATENCIÓN A
            var cliRazon = (c["razon_social"] as string ?? "").Trim();
            // A blank company name shows "Cliente"; a blank client RUT falls back to the RUT
            // stored on the sale.
            if (cliRazon.Length == 0) cliRazon = "Cliente";
            var cliRut = (c["cli_rut"] as string ?? "").Trim();
            if (cliRut.Length == 0) cliRut = (c["rut_cliente"] as string ?? "").Trim();

            // `DatosCliente` lays these out two per row. `O` turns blanks into "—", while giro and
            // e-mail are added only when present.
            campos = new()
            {
                ("Empresa:",   cliRazon),
                ("R.U.T.:",    O(FormatearRut(cliRut))),
                ("Dirección:", O(c["cli_dir"] as string ?? "")),
                ("Comuna:",    O(c["cli_comuna"] as string ?? "")),
                ("Atención a:", O(c["atencion"] as string ?? "")),
                ("Teléfono:",  O(c["cli_tel"] as string ?? "")),
            };
            if ((c["cli_giro"] as string ?? "").Trim().Length > 0) campos.Add(("Giro:", c["cli_giro"]!.ToString()!));
            if ((c["cli_email"] as string ?? "").Trim().Length > 0) campos.Add(("E-mail:", c["cli_email"]!.ToString()!));

            y = Caja(pdf, y, X0, W, "ESTIMADOS SEÑORES", DatosCliente);
            y += 10;

            // Any nonzero discount on any line adds the DSCTO column to the whole table.
            tieneDscto = detalles.Any(r => Convert.ToDouble(r["descuento"] ?? 0) != 0);

            // Anchos de las columnas de importe (DSCTO solo si alguna línea tiene descuento)
            const double anchoPU = 80, anchoCant = 72, PADx = X0, anchoDscto = 40;
            double anchoImp = tieneDscto ? anchoDscto : 0;
            xFinPu = X1 - anchoPU - anchoImp;                 // borde derecho de P. UNIT. NETO
            xCenDsc = X1 - anchoPU - anchoImp / 2;            // centro de DSCTO
            xCenCant = xFinPu - anchoCant - PADx / 2;         // centro de CANT.
            // Without discount: `xFinPu` = 492, `xCenCant` = 400, `anchoDesc` = 322. With
            // discount: `xFinPu` = 452, `xCenDsc` = 472, `xCenCant` = 360, `anchoDesc` = 282.
            double anchoDesc = (xFinPu - anchoCant - PADx - X0) - 18;   // ⇐ lo que queda para DESCRIPCIÓN

            // Needs `y` and the column positions just set; it draws at `y` and moves it down 17.
            CabeceraTabla();
            int fila = 0;
            foreach (var row in detalles)
            {
                double cant = Convert.ToDouble(row["cantidad"] ?? 0);
                double puCont = Convert.ToDouble(row["precio_unitario"] ?? 0);
                // Unit price and line total are both converted with `factorContado`: 2 × 11900 at
                // 10% with factor 1/1.19 gives `pu` 10000 and a line total of 18000.
                double pu = Math.Round(puCont * factorContado, 2);   // P. Unit. Neto
                double dscto = Convert.ToDouble(row["descuento"] ?? 0);
                double totLinea = Math.Round(cant * pu * (1 - dscto / 100.0), 2);
                var descripcion = (row["detalle"] as string ?? "").Trim();
                var nombreProd = (row["prod_nombre"] as string ?? "").Trim();

                // Si la línea está personalizada, se muestra el nombre del producto y debajo el
                // detalle como subtítulo. Si no lo está, solo se muestra el detalle.
                bool personalizada = nombreProd.Length > 0
                    && !string.Equals(nombreProd, descripcion, StringComparison.OrdinalIgnoreCase);
                string principal = personalizada ? nombreProd : descripcion;
                string origen = personalizada ? descripcion : "";
                var lineasTit  = pdf.Envolver(principal, anchoDesc, 8, true);
                var lineasOrig = personalizada ? pdf.Envolver(origen, anchoDesc, 7.3) : new List<string>();
                // Row height is 6 + 10 per title line + 9 per subtitle line + 4; for example 2
                // title lines and 1 subtitle give 39.
                double altFila = 6 + lineasTit.Count * 10 + lineasOrig.Count * 9 + 4;

                // A row that does not fit moves to a new page, the column header is repeated and
                // the zebra counter restarts.
                if (y + altFila > YTope)
                {
                    pdf.NuevaPagina();
                    y = 42;
                    CabeceraTabla();
                    fila = 0;
                }

                // Odd rows are shaded, so the first row under each header is always plain.
                if (fila % 2 == 1)
                    pdf.Rect(X0, y, W, altFila, Zebra);

                double lY = y + 5;
                foreach (var l in lineasTit) { pdf.Texto(X0 + 9, lY, l, 8, true, Tinta); lY += 10; }
                foreach (var l in lineasOrig) { pdf.Texto(X0 + 9, lY, l, 7.3, false, GrisSub); lY += 9; }

                pdf.Texto(xCenCant, y + 5, NumCorto(cant), 8, false, Tinta, 1);
                pdf.Texto(xFinPu - 6, y + 5, Peso2(pu), 8, false, Tinta, 2);
                if (tieneDscto)
                    pdf.Texto(xCenDsc, y + 5, dscto != 0 ? NumCorto(dscto) + "%" : "—", 8, false, Tinta, 1);
                pdf.Texto(X1 - 6, y + 5, Peso2(totLinea), 8, false, Tinta, 2);

                y += altFila;
                pdf.Linea(X0, y, X1, y, BordeFila, 0.7);
                fila++;
            }

            y += 6;

            // Coordenadas de las columnas inferiores (IZQ. = condiciones/transferencia · DER. = Neto/IVA/Total/Firma)
            const double gap = 13;
            // Left column is 277 wide; `xDer` = 40 + 277 + 13 = 330 and `colDerW` = 242.
            colIzqW = 277;
            double xIzq = X0;
            double xDer = X0 + colIzqW + gap;
            colDerW = X1 - xDer;
            // At least 130 is reserved below the table so that both columns start together on the
            // same page.
            if (y + 130 > YTope)
            {
                pdf.NuevaPagina();
                y = 42;
            }

            double yIzq = y;

            // ---------- Columna DER.: Neto · IVA · Total enmarcados y Firma ----------
            yDer = y;
            // With `colDerW` 242, labels end at about 462.6 and values at 562.
            xLbl = xDer + colDerW * 0.30;
            xVal = X1 - 10;

            // Draws one label/value pair, advances 14 and underlines from about 450.7 to the right
            // margin.
            void LineaTotal(string lbl, string val)
            {
                pdf.Texto(xLbl + 60, yDer + 2, lbl, 8, true, GrisLbl, 2);
                pdf.Texto(xVal, yDer + 2, val, 8, false, Tinta, 2);
                yDer += 14;
                pdf.Linea(xVal - colDerW * 0.46, yDer - 1.5, X1, yDer - 1.5, BordeFila, 0.7);
            }
            LineaTotal("Neto", Peso2(neto));
            // IVA 0.19 is shown as "IVA 19%".
            LineaTotal("IVA " + $"{ivaPct:0}" + "%", Peso2(iva));
            pdf.Linea(xDer, yDer + 1.5, X1, yDer + 1.5, Negro, 1.6);
            pdf.Texto(xLbl + 60, yDer + 6, "TOTAL", 12.5, true, Negro, 2);
            // Neto and IVA show two decimals, but the total is rounded to whole pesos.
            pdf.Texto(xVal, yDer + 6, Peso(total), 12.5, true, Negro, 2);
            yDer += 24;

            // Firma (pie_firma puede ser multilínea; se deja espacio arriba para firmar)
            var firma = S("pie_firma");
            if (firma.Length > 0)
            {
                yDer += 34;
                double amp = colDerW * 0.78;
                pdf.Linea(xDer + (colDerW - amp) / 2, yDer,
                          xDer + (colDerW - amp) / 2 + amp, yDer, "#9aa7b8", 0.9);
                yDer += 6;
                // CRLF and lone CR become LF; blank lines are kept and take 11 each. Only the
                // first line is bold and black.
                var lineasFirma = firma.Replace("\r\n", "\n").Replace('\r', '\n')
                    .Split('\n', StringSplitOptions.None);
                for (int fl = 0; fl < lineasFirma.Length; fl++)
                {
                    pdf.Texto(xDer + colDerW / 2, yDer, lineasFirma[fl].Trim(), 8,
                        fl == 0, fl == 0 ? Negro : Tinta, 1);
                    yDer += 11;
                }
            }

            // ---------- Columna IZQ.: Condiciones comerciales y transferencia bancaria ----------
            condiciones = new();
            // Payment terms and validity on the sale take precedence over the company defaults;
            // observations come only from the sale.
            var pago = (c["condiciones"] as string ?? "").Trim();
            if (pago.Length == 0) pago = S("condiciones_pago");
            var validez = (c["validez_doc"] as string ?? "").Trim();
            if (validez.Length == 0) validez = S("validez_documento");
            var obsDoc = (c["detalle"] as string ?? "").Trim();
            if (pago.Length > 0)   condiciones.Add(("Forma de Pago", pago));
            if (validez.Length > 0) condiciones.Add(("Validez Cotización", validez));
            if (obsDoc.Length > 0)  condiciones.Add(("Observaciones", obsDoc));
            if (condiciones.Count > 0)
            {
                // 27 equals the `Caja` overhead (14 + 7 + 6), and each entry adds max(1, lines) ×
                // 10 + 2 at width 163, matching `CtxClausulas`. Two one-line entries give 51.
                double altCond = 27 + condiciones.Sum(t =>
                    Math.Max(1, pdf.Envolver(t.Texto, colIzqW - 24 - 90, 8, false).Count) * 10 + 2);
                if (yIzq + altCond > YTope) { pdf.NuevaPagina(); yIzq = 42; }
                yIzq = Caja(pdf, yIzq, xIzq, colIzqW, "CONDICIONES COMERCIALES", CtxClausulas);
                yIzq += 10;
            }

            transferencia = S("datos_transferencia");
            if (transferencia.Length > 0)
            {
                // Same overhead of 27 plus 10 per wrapped line, matching `CtxTransferencia`.
                double altTransf = 27 + pdf.Envolver(transferencia, colIzqW - 24, 8, false).Count * 10;
                if (yIzq + altTransf > YTope) { pdf.NuevaPagina(); yIzq = 42; }
                yIzq = Caja(pdf, yIzq, xIzq, colIzqW, "DATOS PARA TRANSFERENCIA", CtxTransferencia);
            }

            return pdf.Guardar(Carpetas.RutaLibre($"{(esCot ? "Cotización" : "Nota de Venta")} {numero}", ".pdf"));
        }

        // Trimmed text, or "—" when blank.
        string O(string s) => s.Trim().Length > 0 ? s.Trim() : "—";

        // Trimmed company-config text; a missing column or a non-string value gives "".
        string S(string col) => (emp.GetValueOrDefault(col) as string ?? "").Trim();

        // Body width is 508, so each half is `colN` = 244.5 and the second field starts at 315.5.
        // The value wraps in `colN` minus the label width. Its first line follows the label, and
        // later lines start under the label. Each row is as tall as the taller field (lines × 10 +
        // 1.5). Returns the height used.
        double DatosCliente(double alto)
        {
            const double ancho = W - 24;
            const double colN = (ancho - 19) / 2;
            double yIni = alto;
            for (int i = 0; i < campos.Count; i += 2)
            {
                double altoFila = 0;
                for (int k = i; k < Math.Min(i + 2, campos.Count); k++)
                {
                    double xEtq = 52 + (k - i) * (colN + 19);
                    double anchoEtq = pdf.Medir(campos[k].Item1.ToUpperInvariant(), 7, true) + 3;
                    pdf.Texto(xEtq, yIni + 1, campos[k].Item1.ToUpperInvariant(), 7, true, Gris);
                    var lineasV = pdf.Envolver(campos[k].Item2, colN - anchoEtq, 8, false);
                    for (int q = 0; q < lineasV.Count; q++)
                        pdf.Texto(q == 0 ? xEtq + anchoEtq : xEtq, yIni + q * 10, lineasV[q], 8, false, Tinta);
                    altoFila = Math.Max(altoFila, lineasV.Count * 10 + 1.5);
                }
                yIni += altoFila;
            }
            return yIni - alto;
        }

        // Uses the shared `y` and column positions, so its labels line up with the row values.
        void CabeceraTabla()
        {
            pdf.Rect(X0, y, W, 17, CabTabla);
            pdf.Texto(X0 + 9, y + 5, "DESCRIPCIÓN", 7, true, Negro);
            pdf.Texto(xCenCant, y + 5, "CANT.", 7, true, Negro, 1);
            pdf.Texto(xFinPu - 6, y + 5, "P. UNIT. NETO", 7, true, Negro, 2);
            if (tieneDscto) pdf.Texto(xCenDsc, y + 5, "DSCTO", 7, true, Negro, 1);
            pdf.Texto(X1 - 6, y + 5, "TOTAL NETO", 7, true, Negro, 2);
            y += 17;
        }

        // Labels sit at x 52 and text at x 142, wrapped at 163, which must stay equal to the width
        // used for `altCond`.
        double CtxClausulas(double alto)
        {
            double yIni = alto;
            foreach (var (etiq, texto) in condiciones)
            {
                pdf.Texto(52, yIni + 1, etiq.ToUpperInvariant(), 7, true, Gris);
                var lineas = pdf.Envolver(texto, colIzqW - 24 - 90, 8, false);
                for (int i = 0; i < lineas.Count; i++)
                    pdf.Texto(142, yIni + i * 10, lineas[i], 8, false, Tinta);
                yIni += Math.Max(1, lineas.Count) * 10 + 2;
            }
            return yIni - alto;
        }

        // Datos bancarios de la empresa (texto libre, puede ser multilínea)
        double CtxTransferencia(double alto)
        {
            // Wraps at 253 (277 − 24); the returned height must match `altTransf`.
            double yIni = alto;
            var anchoUtil = colIzqW - 24;
            var lineas = pdf.Envolver(transferencia, anchoUtil, 8, false);
            foreach (var l in lineas) { pdf.Texto(52, yIni, l, 8, false, Tinta); yIni += 10; }
            return yIni - alto;
        }
    }

    // Recuadro: franja gris redondeada arriba con el título, línea bajo ella y borde redondeado
    // alrededor del cuerpo. Devuelve la coordenada Y bajo la caja.
    static double Caja(Pdf pdf, double y, double x, double w, string titulo, Func<double, double> cuerpo)
    {
        // `cab` is the title band height. The body starts 7 below it and the box ends 6 below the
        // body, so the overhead is 27. The outer border is drawn after the body, once its height
        // is known.
        const double cab = 14;
        pdf.Rect(x, y, w, cab, CabCaja, null, 1, 6, 6, 0, 0);
        pdf.Texto(x + 12, y + 3.4, titulo, 7.5, true, Negro);
        pdf.Linea(x, y + cab, x + w, y + cab, Negro, 0.8);

        double altoCuerpo = cuerpo(y + cab + 7);
        double alt = cab + 7 + altoCuerpo + 6;
        pdf.Rect(x, y, w, alt, null, Negro, 0.9, 6, 6, 6, 6);
        return y + alt;
    }

    /// <summary>RUT chileno formateado: «12.345.678-5».</summary>
    public static string FormatearRut(string rut)
    {
        // Keeps only letters and digits, uppercased.
        var limpio = new string(rut.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // Anything shorter than two characters, or with a non-numeric body, is returned trimmed
        // but unformatted.
        if (limpio.Length < 2) return rut.Trim();
        var cuerpo = limpio[..^1];
        var dv = limpio[^1];
        if (!cuerpo.All(char.IsDigit)) return rut.Trim();
        // "12345678-k" becomes "12345678K", then "12.345.678-K".
        return $"{long.Parse(cuerpo).ToString("N0", Clp)}-{dv}";
    }
}
