/*
 * Builds PDF delivery receipts for a single customer's finished production orders, with an
 * optional summary sheet in front. Construir reads the company settings, each order with its
 * lines, and the customer from the database in one connection, then validates and sorts the orders
 * and draws every page. Generar wraps Construir and saves the result under a name made from the
 * customer's legal name and the order numbers. The drawing helpers take a running y coordinate,
 * draw below it and return the next free y, so each block is placed from the previous block's
 * result. Pages flow down to about 602, the fields and signatures use fixed positions near the
 * bottom, and the footer is drawn at 763.
 */
using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Comprobantes de entrega para firma del cliente, en PDF: una hoja por orden (producto,
/// cantidad entregada, precio con IVA y total) y, si se pide, una hoja resumen
/// para adjuntar a la factura del período.
///
/// Solo para ÓRDENES CON CLIENTE: las del propio local no llevan comprobante de entrega.
///
/// Los precios y los totales son los INFORMATIVOS con IVA (lo que el cliente ve
/// en su cuenta); los impuestos siguen yendo por la factura total del período.
/// </summary>
public static class ComprobanteEntregaPdf
{
    /// <summary>
    /// Hex colours passed straight to the Pdf drawing calls.
    /// </summary>
    private const string Negro = "#111111";
    private const string Gris = "#6b7280";
    private const string Borde = "#cbd5e1";
    private const string Cabecera = "#eef2f7";
    private const string Suave = "#f8fafc";
    /// <summary>
    /// Left and right page margins; W is their difference (566 − 46 = 520), the full content width
    /// used by boxes, rules and wrapping.
    /// </summary>
    private const double X0 = 46;
    private const double X1 = 566;
    private const double W = 520;

    /// <summary>Texto exacto de la declaración de recepción impreso en cada comprobante.
    /// Constancia de hecho: NO una exención contractual al derecho a retracto (que en Chile es
    /// irrenunciable y el retracto por ley no aplica a bienes perecederos ni a ventas presenciales).</summary>
    public const string Declaracion =
        $"El cliente, o quien firma en su representación, declara haber recibido a su entera "
      + $"conformidad los productos detallados en este comprobante, en la cantidad, calidad y "
      + $"estado indicados, y haberlos revisado al momento de la entrega. Toda diferencia de "
      + $"cantidad o defecto visible debe anotarse en «Observaciones» antes de firmar; firmado "
      + $"sin observaciones, la entrega se entiende conforme. Por tratarse de productos "
      + $"perecibles elaborados y entregados de forma presencial, no procede el derecho a "
      + $"retracto, que el artículo 3 bis de la Ley N° 19.496 reserva a los contratos a "
      + $"distancia y a las compras en reuniones convocadas por el proveedor. Nada de lo "
      + $"anterior limita los derechos irrenunciables que otorga la Ley N° 19.496 sobre "
      + $"Protección de los Derechos de los Consumidores, incluida la garantía legal por "
      + $"defectos no apreciables al momento de la entrega.";

    /// <summary>
    /// Chilean culture for money and quantities, so Peso(3570) gives "$3.570" and Num(2.5) gives
    /// "2,5".
    /// </summary>
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Genera el PDF y lo guarda. <paramref name="conResumen"/> antepone la hoja de
    /// resumen con totales del período.</summary>
    public static string Generar(IReadOnlyList<long> ordenIds, bool conResumen, string numFactura = "")
    {
        // Nums comes back in the sorted order, so the file name lists the order numbers oldest
        // first, joined by hyphens.
        var (pdf, baseName, nums) = Construir(ordenIds, conResumen, numFactura);
        string nombre = (conResumen ? "Entregas " : "Entrega ")
                      + baseName + " " + string.Join("-", nums);
        // The candidate name goes to Carpetas.RutaLibre, and the method returns whatever Guardar
        // returns for that path.
        return pdf.Guardar(Carpetas.RutaLibre(nombre, ".pdf"));
    }

    /// <summary>El PDF en memoria. Devuelve también la razón social del cliente y los
    /// números, para armar el nombre del archivo.</summary>
    public static (Pdf Pdf, string BaseName, List<long> Nums) Construir(
        IReadOnlyList<long> ordenIds, bool conResumen, string numFactura = "")
    {
        // An empty selection is rejected before the database is opened.
        if (ordenIds.Count == 0) throw new InvalidOperationException("No hay órdenes para imprimir.");
        using var cn = Db.Open();
        // A missing settings row becomes an empty dictionary, so every Txt lookup yields ""
        // instead of failing.
        var emp = Db.Query(cn, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault() ?? new();
        string Txt(string col) => ((emp.GetValueOrDefault(col) as string) ?? "").Trim();
        // VAT falls back to 0.19 when the setting is absent or not positive; with 0 the net values
        // would equal the totals.
        double iva = Convert.ToDouble(emp.GetValueOrDefault("iva") ?? 0.19);
        if (iva <= 0) iva = 0.19;

        var ordenes = new List<Orden>();
        foreach (long id in ordenIds)
        {
            // Each id is checked as it is read; the first bad order aborts the whole document with
            // a message naming it.
            var g = Db.Query(cn, "SELECT * FROM produccion_ordenes WHERE id = $id", ("$id", id)).FirstOrDefault()
                ?? throw new InvalidOperationException($"La orden {id} no existe.");
            if (g["cliente_id"] == null)
                throw new InvalidOperationException($"La orden N° {g["numero"]} es del propio local: el comprobante de entrega es para clientes.");
            if ((string)g["estado"] == "ANULADO") throw new InvalidOperationException($"La orden N° {g["numero"]} está anulada.");
            if ((string)g["estado"] == "PENDIENTE") throw new InvalidOperationException($"La orden N° {g["numero"]} está PENDIENTE: termínala antes de despacharla.");

            long clienteId = Convert.ToInt64(g["cliente_id"]);
            // The quantity is the delivered amount when recorded, otherwise the produced amount;
            // the price is the per-customer SQL expression from ProduccionService.
            var lineas = Db.Query(cn, $@"
                SELECT p.nombre, d.cantidad_pedida, IFNULL(d.cantidad_entregada, d.cantidad_producida) AS cantidad,
                       {ProduccionService.SqlPrecio(clienteId.ToString(CultureInfo.InvariantCulture), "d.producto_id")} AS precio_venta, p.iva_exento,
                       COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                  FROM produccion_ordenes_detalle d
                  JOIN productos p ON p.id = d.producto_id
                  LEFT JOIN unidades u ON u.id = p.unidad_id
                 WHERE d.orden_id = $o ORDER BY d.id", ("$o", id))
                .Select(r => new Linea(Convert.ToString(r["nombre"]) ?? "", Convert.ToDouble(r["cantidad"]),
                                       Convert.ToString(r["unidad"]) ?? "", Convert.ToDouble(r["precio_venta"]),
                                       Convert.ToInt64(r["iva_exento"]) == 1))
                .Where(l => l.Cantidad > 0).ToList();

            // If the date does not parse, fecha stays at DateTime's default value and the order
            // sorts first.
            DateTime.TryParse(Convert.ToString(g["fecha"]), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fecha);
            string entrega = "";
            // The delivery note is built only when entregada_en parses as a date; the receiver's
            // RUT is appended only when one is stored.
            if (g.TryGetValue("entregada_en", out object? formaEntrega) && formaEntrega != null
                && DateTime.TryParse(Convert.ToString(formaEntrega), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime fEntrega))
            {
                string rutTex = Convert.ToString(g.GetValueOrDefault("recibido_rut")) ?? "";
                entrega = $"Entrega registrada el {fEntrega:dd-MM-yyyy HH:mm} · recibió "
                        + $"{Convert.ToString(g.GetValueOrDefault("recibido_por"))}"
                        + (rutTex.Length > 0 ? " (RUT " + CotizacionPdf.FormatearRut(rutTex) + ")" : "");
            }
            ordenes.Add(new Orden(id, Convert.ToInt64(g["numero"]), fecha, (string)g["estado"],
                Convert.ToString(g["observaciones"]) ?? "", Convert.ToInt64(g["cliente_id"]), lineas, entrega,
                Convert.ToString(g.GetValueOrDefault("hora_entrega")) ?? "",
                ProduccionService.CodigoControl(Convert.ToInt64(g["numero"]), Convert.ToInt64(g.GetValueOrDefault("version") ?? 1L))));
        }

        // All orders must share one customer because a single customer box is drawn on every page.
        if (ordenes.Select(o => o.ClienteId).Distinct().Count() > 1)
            throw new InvalidOperationException("Las órdenes son de distintos clientes: imprime las de un cliente a la vez.");
        var cli = Db.Query(cn, "SELECT * FROM clientes WHERE id = $c", ("$c", ordenes[0].ClienteId)).FirstOrDefault()
            ?? throw new InvalidOperationException("El cliente de la orden ya no existe.");
        // S reads the customer row the same way Txt reads the company row: a trimmed string or "".
        string S(string col) => (cli.GetValueOrDefault(col) as string ?? "").Trim();

        // Más antiguas primero (fecha y luego hora), y #2 antes que #10.
        ordenes = ordenes.OrderBy(o => o.Fecha).ThenBy(o => ProduccionService.ClaveHora(o.Hora), StringComparer.Ordinal).ThenBy(o => o.Numero).ToList();

        var pdf = new Pdf();
        // NuevaHoja leaves the first sheet on the page the Pdf starts with and adds a page for
        // every later sheet, so the summary and each order begin on their own page.
        bool primera = true;
        void NuevaHoja()
        {
            if (!primera) pdf.NuevaPagina();
            primera = false;
        }
        // Draws a bold label and a write-in line that starts just after the label's measured width
        // plus a space and runs to x2.
        void Campo(double x1, double x2, double yy, string etiqueta)
        {
            pdf.Texto(x1, yy, etiqueta, 8.5, true, Negro, 0);
            pdf.Linea(x1 + pdf.Medir(etiqueta + " ", 8.5, true), yy + 11, x2, yy + 11, Borde, 0.8);
        }

        if (conResumen)
        {
            NuevaHoja();
            // The period spans the oldest to the newest order date; with a single date only that
            // day is shown.
            DateTime desde = ordenes.Min(o => o.Fecha);
            DateTime hasta = ordenes.Max(o => o.Fecha);
            string periodo = desde == hasta
                ? desde.ToString("dd-MM-yyyy")
                : $"{desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy}";
            double y = CabeceraEmpresa(pdf, Txt, "RESUMEN DE ENTREGAS",
                numFactura.Trim().Length > 0 ? "Factura N° " + numFactura.Trim() : "Para adjuntar a la factura",
                periodo, "Período", "");
            y = CajaCliente(pdf, y, S);

            // Column x positions indexed by use: 0 number, 1 date, 2 time, 5 products start, 3
            // products limit, 4 right edge of Neto. Products wrap to 416 − 206 − 8 = 202 points.
            double[] col = { X0, 104, 168, 416, 491, 206 };
            pdf.Rect(X0, y, W, 20, Cabecera, null, 0, 0, 0, 0, 0);
            pdf.Texto(col[0] + 6, y + 5, "Entrega", 8.5, true, Negro, 0);
            pdf.Texto(col[1] + 4, y + 5, "Fecha", 8.5, true, Negro, 0);
            pdf.Texto(col[2] + 4, y + 5, "Hora", 8.5, true, Negro, 0);
            pdf.Texto(col[5] + 4, y + 5, "Productos", 8.5, true, Negro, 0);
            pdf.Texto(col[4] - 6, y + 5, "Neto", 8.5, true, Negro, 2);
            pdf.Texto(560, y + 5, "Total", 8.5, true, Negro, 2);
            y += 22;

            double wRen = 0, wTot = 0;
            foreach (var o in ordenes)
            {
                // Each order's rounded net and total are added to the grand totals, so the grand
                // figures are sums of the per-row figures shown.
                var (n, t) = Totales(o, iva);
                wRen += n; wTot += t;
                string productos = string.Join(" · ", o.Lineas.Select(l => $"{l.Producto} {Num(l.Cantidad)} {l.Unidad}".Trim()));
                var renglones = pdf.Envolver(productos, col[3] - col[5] - 8, 8.5, false);
                // Row height grows with the wrapped product text: 3 lines give max(21, 3·11+5) =
                // 38.
                int alto = Math.Max(21, renglones.Count * 11 + 5);
                // A row that would pass 602 starts a new page at y 50; the column header is not
                // repeated there.
                if (y + alto > 602)
                {
                    pdf.NuevaPagina();
                    y = 50;
                }
                pdf.Texto(col[0] + 6, y + 3, "N° " + o.Numero, 8.5, false, Negro, 0);
                pdf.Texto(col[0] + 6, y + 12, o.Codigo, 6.5, false, Gris, 0);
                pdf.Texto(col[1] + 4, y + 3, o.Fecha.ToString("dd-MM-yyyy"), 8.5, false, Negro, 0);
                pdf.Texto(col[2] + 4, y + 3, o.Hora.Length > 0 ? o.Hora : "—", 8.5, false, Negro, 0);
                double yy = y + 3;
                foreach (string r in renglones)
                {
                    pdf.Texto(col[5] + 4, yy, r, 8.5, false, Negro, 0);
                    yy += 11;
                }
                pdf.Texto(col[4] - 6, y + 3, Peso(n), 8.5, false, Negro, 2);
                pdf.Texto(560, y + 3, Peso(t), 8.5, false, Negro, 2);
                y += alto;
                pdf.Linea(X0, y, X1, y, Borde, 0.5);
            }
            y += 6;
            pdf.Texto(col[4] - 6, y, "Neto " + Peso(wRen), 9.5, true, Negro, 2);
            pdf.Texto(560, y, "Total " + Peso(wTot), 9.5, true, Negro, 2);
            y += 22;

            string adjunto = $"Se adjuntan {ordenes.Count} comprobante(s) de entrega firmados por el cliente, que respaldan "
                           + "los productos incluidos en la factura. Valores con IVA al precio de lista vigente.";
            foreach (string renglon in pdf.Envolver(adjunto, W, 9, false))
            {
                pdf.Texto(X0, y, renglon, 9, false, Gris, 0);
                y += 12;
            }
            // Summary signatures sit at 642 or lower, at least 40 points below the note text.
            y = Math.Max(y + 40, 642);
            Firmas(pdf, y, ("Recibí conforme el resumen", "Nombre, RUT y firma del cliente"),
                ("Emitido por", Txt("nombre_fantasia").Length > 0 ? Txt("nombre_fantasia") : Txt("nombre")));
            PiePagina(pdf, "Resumen de entregas · documento interno, no reemplaza a la factura.");
        }

        foreach (var o in ordenes)
        {
            NuevaHoja();
            double y = CabeceraEmpresa(pdf, Txt, "COMPROBANTE DE ENTREGA",
                "N° " + o.Numero + (o.Hora.Length > 0 ? " · Entrega " + o.Hora : ""),
                o.Fecha.ToString("dd-MM-yyyy"), "Fecha de entrega", o.Codigo);
            y = CajaCliente(pdf, y, S);

            // Quantity, price and subtotal are right-aligned at 386, 468 and 560.
            double[] col = { X0, 316, 396, 476 };
            pdf.Rect(X0, y, W, 20, Cabecera, null, 0, 0, 0, 0, 0);
            pdf.Texto(col[0] + 6, y + 5, "Producto", 8.5, true, Negro, 0);
            pdf.Texto(col[1] + 70, y + 5, "Cantidad", 8.5, true, Negro, 2);
            pdf.Texto(col[2] + 72, y + 5, "Precio c/IVA", 8.5, true, Negro, 2);
            pdf.Texto(560, y + 5, "Subtotal", 8.5, true, Negro, 2);
            y += 22;

            // Every second line gets a light band behind it; the flag alternates per printed line.
            bool cebra = false;
            foreach (var l in o.Lineas)
            {
                // Same page-break rule as the summary: a 17-point row must end by 602.
                if (y + 17 > 602)
                {
                    pdf.NuevaPagina();
                    y = 50;
                }
                if (cebra) pdf.Rect(X0, y - 2, W, 17, Suave, null, 0, 0, 0, 0, 0);
                cebra = !cebra;
                pdf.Texto(col[0] + 6, y + 2, l.Producto, 9.5, false, Negro, 0);
                pdf.Texto(col[1] + 70, y + 2, (Num(l.Cantidad) + " " + l.Unidad).Trim(), 9.5, false, Negro, 2);
                pdf.Texto(col[2] + 72, y + 2, Peso(l.Precio), 9.5, false, Negro, 2);
                // Each subtotal is quantity × price, rounded to whole pesos only for display.
                pdf.Texto(560, y + 2, Peso(l.Cantidad * l.Precio), 9.5, false, Negro, 2);
                y += 17;
            }
            pdf.Linea(X0, y + 1, X1, y + 1, Borde, 0.8);

            // Precios y totales informativos con IVA.
            var (neto, total) = Totales(o, iva);
            y += 8;
            pdf.Texto(476, y, "Neto", 9, false, Gris, 2);
            pdf.Texto(560, y, Peso(neto), 9, false, Negro, 2);
            y += 13;
            pdf.Texto(476, y, "IVA", 9, false, Gris, 2);
            // IVA is printed as total minus net, so the three figures always add up exactly.
            pdf.Texto(560, y, Peso(total - neto), 9, false, Negro, 2);
            y += 13;
            pdf.Texto(476, y, "Total", 10.5, true, Negro, 2);
            pdf.Texto(560, y, Peso(total), 10.5, true, Negro, 2);
            y += 18;

            if (o.Entrega.Length > 0)
            {
                // When the delivery is already registered, the sheet is marked as a copy with who
                // received it and when.
                pdf.Texto(X0, y, "COPIA · " + o.Entrega, 8.5, true, "#15803d", 0);
                y += 13;
            }
            // Observations beginning with "Generada desde" are not printed; any other non-empty
            // note is wrapped to the full width.
            if (o.Observaciones.Trim().Length > 0 && !o.Observaciones.StartsWith("Generada desde", StringComparison.Ordinal))
            {
                foreach (string renglon in pdf.Envolver("Nota: " + o.Observaciones.Trim(), W, 8.5, false))
                {
                    if (y + 11 > 602)
                    {
                        pdf.NuevaPagina();
                        y = 50;
                    }
                    pdf.Texto(X0, y, renglon, 8.5, false, Gris, 0);
                    y += 11;
                }
            }
            y += 6;

            var decl = pdf.Envolver(Declaracion, 500, 8.2, false);
            // Box height is 10.5 points per wrapped line plus 26 for padding and title: 8 lines
            // give 110.
            double altoDecl = decl.Count * 10.5 + 26;
            // The declaration, observations and fields move together to a new page when the
            // fields would otherwise fall below 602.
            if (y + altoDecl + 10 + 16 + 60 + 24 > 602)
            {
                pdf.NuevaPagina();
                y = 50;
            }
            pdf.Rect(X0, y, W, altoDecl, Suave, Borde, 0.8, 4, 4, 4, 4);
            pdf.Texto(56, y + 7, "DECLARACIÓN DE RECEPCIÓN CONFORME", 8.5, true, Negro, 0);
            double yd = y + 21;
            foreach (string renglon in decl)
            {
                pdf.Texto(56, yd, renglon, 8.2, false, Negro, 0);
                yd += 10.5;
            }
            y += altoDecl + 10;

            pdf.Texto(X0, y, "Observaciones del cliente (diferencias o defectos visibles):", 8.5, true, Negro, 0);
            y += 16;
            // Three blank lines, 20 points apart, for the customer's handwritten remarks.
            for (int i = 0; i < 3; i++)
            {
                pdf.Linea(X0, y + 12, X1, y + 12, Borde, 0.6);
                y += 20;
            }

            // The name and RUT fields sit at 602. The signatures are always drawn at the fixed
            // height 656; content that would not fit above them moves to a new page.
            y = Math.Max(y + 24, 602);
            // Name takes the first 64% of the width and RUT starts at 67%; the second row holds
            // date (0–30%) and time (34–52%).
            Campo(X0, X0 + W * 0.64, y, "Nombre de quien recibe:");
            Campo(X0 + W * 0.67, X1, y, "RUT:");
            y += 24;
            Campo(X0, X0 + W * 0.3, y, "Fecha:");
            Campo(X0 + W * 0.34, X0 + W * 0.52, y, "Hora:");
            Firmas(pdf, 656, ("Firma de quien recibe", "Recibí conforme"), ("Entregado por", "Nombre y firma"));
            PiePagina(pdf, $"Comprobante de entrega N° {o.Numero} ({o.Codigo}) · documento interno, no tributario: "
                         + "los productos se facturan en la factura del período, a la que se adjunta.");
        }

        // The legal name and sorted numbers returned here feed Generar's file name.
        return (pdf, S("razon_social"), ordenes.Select(o => o.Numero).ToList());
    }

    /// <summary>
    /// Each line amount is rounded to cents before summing. Exempt lines count fully in the net,
    /// others are divided by 1 + VAT. Example: 3 × 1190 at 0.19 gives total 3570 and net 3000. Both
    /// sums are then rounded to whole pesos.
    /// </summary>
    private static (double Neto, double Total) Totales(Orden o, double iva)
    {
        double neto = 0, total = 0;
        foreach (var l in o.Lineas)
        {
            double linea = Math.Round(l.Cantidad * l.Precio, 2);
            total += linea;
            neto += l.Exento ? linea : linea / (1 + iva);
        }
        return (Math.Round(neto), Math.Round(total));
    }

    /// <summary>Logo, datos de la empresa a la izquierda y título/número/fecha a la derecha.
    /// Devuelve la altura donde sigue el contenido.</summary>
    private static double CabeceraEmpresa(Pdf pdf, Func<string, string> E, string titulo, string numero, string fecha,
                                          string etiquetaFecha = "Fecha de entrega", string control = "")
    {
        // Header content starts at y 42; yFin tracks the lowest point reached by the logo, the
        // company lines and the title block.
        double y0 = 42;
        double xTexto = X0;
        double yFin = y0;
        string logo = E("logo_base64");
        if (logo.Length > 0)
        {
            try
            {
                int coma = logo.IndexOf(',');
                // A "data:...;base64," style prefix is cut at the first comma; a string with no
                // comma, or one starting with a comma, is decoded whole.
                byte[] bytes = Convert.FromBase64String(coma <= 0 ? logo : logo[(coma + 1)..]);
                var (ancho, alto) = Pdf.MedirImagen(bytes);
                if (ancho > 0)
                {
                    // The scale never enlarges and caps the logo at 48 high and 110 wide: a
                    // 200×100 image gives k = 0.48, drawn 96×48.
                    double k = Math.Min(48.0 / alto, Math.Min(110.0 / ancho, 1));
                    pdf.Imagen(bytes, X0, y0, ancho * k, alto * k);
                    // Company text moves right of the logo with a 10-point gap.
                    xTexto = X0 + ancho * k + 10;
                    yFin = Math.Max(yFin, y0 + alto * k);
                }
            }
            catch
            {
                // Logo ilegible: la cabecera sale sin él.
            }
        }

        double y = y0;
        pdf.Texto(xTexto, y, E("nombre_fantasia").Length > 0 ? E("nombre_fantasia") : E("nombre"), 12, true, Negro, 0);
        y += 15;
        var datos = new[]
        {
            E("nombre_fantasia").Length > 0 ? E("nombre") : "",
            E("rut").Length > 0 ? "RUT " + CotizacionPdf.FormatearRut(E("rut")) : "",
            E("giro"),
            E("direccion"),
            (E("fono") + "   " + E("email")).Trim(),
        };
        foreach (string dato in datos.Where(s => s.Length > 0))
        {
            pdf.Texto(xTexto, y, dato, 7.8, false, Gris, 0);
            y += 10;
        }
        yFin = Math.Max(yFin, y);

        // Title, number and date are right-aligned at the right margin, stacked 19 and 15 points
        // apart.
        pdf.Texto(X1, y0, titulo, 14, true, Negro, 2);
        pdf.Texto(X1, y0 + 19, numero, 11, true, Negro, 2);
        pdf.Texto(X1, y0 + 34, etiquetaFecha + ": " + fecha, 8.5, false, Gris, 2);
        // The header reserves at least down to 88, or 98 with a control code, even without a logo
        // or company data.
        yFin = Math.Max(yFin, y0 + 46);
        if (control.Length > 0)
        {
            pdf.Texto(X1, y0 + 46, "Código de control " + control, 7, false, Gris, 2);
            yFin = Math.Max(yFin, y0 + 56);
        }
        pdf.Linea(X0, yFin + 8, X1, yFin + 8, Negro, 1);
        // A rule is drawn 8 points below the lowest element and content resumes 10 points below
        // the rule.
        return yFin + 18;
    }

    /// <summary>Recuadro con los datos del cliente en dos columnas; solo los campos con valor.</summary>
    private static double CajaCliente(Pdf pdf, double y, Func<string, string> C)
    {
        var campos = new List<(string Etiqueta, string Valor)>
        {
            ("Cliente", C("razon_social")),
            ("RUT", C("rut").Length > 0 ? CotizacionPdf.FormatearRut(C("rut")) : ""),
            ("Giro", C("giro")),
            ("Dirección", string.Join(", ", new[] { C("direccion"), C("comuna") }.Where(s => s.Length > 0))),
            ("Teléfono", C("telefono")),
            ("Contacto", C("contacto")),
        };
        var visibles = campos.Where(f => f.Valor.Length > 0).ToList();
        // One row per pair of visible fields: 5 fields give 3 rows and a box 12 + 45 + 4 = 61
        // high.
        double alto = 12 + Math.Ceiling(visibles.Count / 2.0) * 15 + 4;
        pdf.Rect(X0, y, W, alto, null, Borde, 0.8, 4, 4, 4, 4);
        double anchoCol = 260;
        for (int i = 0; i < visibles.Count; i++)
        {
            // Even-indexed fields go in the left column at x 56, odd ones 260 points to the right.
            double x = 56 + i % 2 * anchoCol;
            double yy = y + 8 + i / 2 * 15;
            pdf.Texto(x, yy, visibles[i].Etiqueta + ":", 8.5, true, Negro, 0);
            double anchoEtiqueta = pdf.Medir(visibles[i].Etiqueta + ": ", 8.5, true);
            string valor = visibles[i].Valor;
            // Long values lose two characters at a time until they fit in the column after the
            // label with a 20-point margin. No ellipsis is added, and values of 3 characters or
            // fewer are never cut.
            while (valor.Length > 3 && pdf.Medir(valor, 8.5, false) > anchoCol - anchoEtiqueta - 20)
                valor = valor.Substring(0, valor.Length - 2);
            pdf.Texto(x + anchoEtiqueta, yy, valor, 8.5, false, Negro, 0);
        }
        return y + alto + 12;
    }

    /// <summary>Dos líneas de firma lado a lado, con título y aclaración centrados.</summary>
    private static void Firmas(Pdf pdf, double y, (string Titulo, string Detalle) izq, (string Titulo, string Detalle) der)
    {
        // Two 235-wide blocks with a 50-point gap: the left spans 46–281 and the right 331–566,
        // ending at the right margin.
        double ancho = 235;
        foreach (var (i, f) in new[] { (0, izq), (1, der) })
        {
            double x = X0 + i * (ancho + 50);
            // The signature line is 44 below y, with the centred title and detail 5 and 17 points
            // under it.
            pdf.Linea(x, y + 44, x + ancho, y + 44, Negro, 0.8);
            pdf.Texto(x + ancho / 2, y + 49, f.Titulo, 9, true, Negro, 1);
            pdf.Texto(x + ancho / 2, y + 61, f.Detalle, 7.8, false, Gris, 1);
        }
    }

    private static void PiePagina(Pdf pdf, string texto)
    {
        // Footer lines are centred on x 306, the middle of the margins, starting at 763 and 9
        // points apart, whatever the page content above.
        double y = 772;
        foreach (string renglon in pdf.Envolver(texto, W, 7.2, false))
        {
            pdf.Texto(306, y - 9, renglon, 7.2, false, Gris, 1);
            y += 9;
        }
    }

    /// <summary>
    /// Rounds to whole pesos and groups thousands in the Chilean style.
    /// </summary>
    private static string Peso(double n) => "$" + Math.Round(n).ToString("N0", Cl);
    /// <summary>
    /// Shows up to three decimals and omits trailing zeros: 2 prints "2", 0.125 prints "0,125".
    /// </summary>
    private static string Num(double n) => n.ToString("0.###", Cl);

    /// <summary>
    /// One printed product line; Exento lines count wholly as net in Totales.
    /// </summary>
    private sealed record Linea(string Producto, double Cantidad, string Unidad, double Precio, bool Exento);
    private sealed record Orden(long Id, long Numero, DateTime Fecha, string Estado, string Observaciones,
                                long ClienteId, List<Linea> Lineas, string Entrega,
                                string Hora = "", string Codigo = "")
    {
        /// <summary>
        /// Sums line amounts rounded to cents, the same unrounded total that Totales accumulates.
        /// </summary>
        public double Total => Lineas.Sum(l => Math.Round(l.Cantidad * l.Precio, 2));
    }

}
