using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// PDF de Venta / Cotización (nota de venta).
///
/// Logo + dirección/fono a la izquierda, cuadro rojo TIPO/número a la
/// derecha, luego los datos del cliente y la tabla de detalle (Código,
/// Producto, Cant., Precio NETO, Desc., Subtotal NETO) con totales bajo
/// el detalle.
///
/// Precio NETO y Subtotal NETO se obtienen dividiendo por (1+iva_rate).
/// Neto/IVA/Total salen de las columnas 'neto'/'iva'/'total' de la propia
/// venta, no se re-derivan de las líneas.
/// </summary>
public static class NotaVentaPdf
{
    private const double X0 = 57.0;          // 20 mm
    private const double X1 = 555.0;         // margen derecho
    private const double W = 498.0;          // ancho útil
    private const double YTope = 740.0;      // fondo útil de la página
    private const double Tam = 9.5;
    private const string Rojo = "#FF0000";
    private const string Negro = "#000000";
    private const string Gris = "#555555";

    // Separador de miles chileno: "35.590".
    private static readonly System.Globalization.CultureInfo Clp =
        System.Globalization.CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Amounts are rounded half away from zero and shown without decimals. For example, 35589.5
    /// becomes "35.590".
    /// </summary>
    private static string Num(double n) => Math.Round(n, MidpointRounding.AwayFromZero)
        .ToString("N0", Clp);

    public static string Generar(long ventaId)
    {
        static string O(string valor, string vacio) => valor.Length > 0 ? valor : vacio;

        using var conn = Db.Open();

        var dets = Db.Query(conn, @"
            SELECT v.*, IFNULL(s.nombre,'') AS sucursal,
                   COALESCE(NULLIF(c.razon_social,''), NULLIF(v.razon_social,''), '-') AS cliente,
                   IFNULL(c.rut,'') AS cli_rut, IFNULL(c.direccion,'') AS cli_dir
              FROM ventas v
              LEFT JOIN sucursales s ON s.id = v.sucursal_id
              LEFT JOIN clientes c ON c.id = v.id_cliente
             WHERE v.id = $id", ("$id", ventaId));
        // There is no PDF for a sale id that does not exist.
        if (dets.Count == 0) throw new InvalidOperationException("El documento no existe.");
        var v = dets[0];
        // A missing company row gives an empty dictionary, so every Emp field reads as "".
        var emp = Db.Query(conn, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault() ?? new();
        string Emp(string col) => ((emp.GetValueOrDefault(col) as string) ?? "").Trim();
        string V(string col) => ((v.GetValueOrDefault(col) as string) ?? "").Trim();

        var pdf = new Pdf();
        double y = 40.0;

        // Cabecera: logo a la izquierda y empresa+fono en la misma banda
        // del margen izquierdo.
        var k = y;
        var logoB64 = Emp("logo_base64");
        if (logoB64.Length > 0)
        {
            try
            {
                var comma = logoB64.IndexOf(',');
                // A data-URI prefix such as "data:image/png;base64," is dropped by cutting at the
                // first comma. A comma at position 0 is not treated as a prefix.
                var raw = Convert.FromBase64String(comma > 0 ? logoB64[(comma + 1)..] : logoB64);
                var (lw, lh) = Pdf.MedirImagen(raw);
                // A zero width means the image size could not be read, so nothing is drawn and the
                // text band starts at the top.
                if (lw > 0)
                {
                    // The logo is limited to 75 points wide and never enlarged. For example, a
                    // 150×60 image is drawn at 75×30.
                    var escala = Math.Min(75.0 / lw, 1.0);
                    pdf.Imagen(raw, X0, k, lw * escala, lh * escala);
                    k += lh * escala + 4;
                }
            }
            catch { /* logo corrupto no debe impedir el PDF */ }
        }
        foreach (var ln in pdf.Envolver(Emp("direccion"), 300.0, Tam))
        {
            // Empty wrapped lines are skipped so they do not leave gaps in the header.
            if (ln.Length == 0) continue;
            pdf.Texto(X0, k, ln, Tam); k += 12;
        }
        var etF = pdf.Medir("Teléfono: ", Tam, true);
        pdf.Texto(X0, k, "Teléfono:", Tam, true);
        pdf.Texto(X0 + etF, k, Emp("fono"), Tam);
        k += 12;

        // Cuadro rojo alineado al fondo de la banda empresa+fono.
        var tipo = V("tipo_documento").ToUpperInvariant();
        // The tipo also selects the file name prefix: anything not starting with "COT", including
        // "---", is named as a Nota de Venta.
        if (tipo.Length == 0) tipo = "---";   // documentos sin tipo_documento
        var noDoc = V("doc_numero");
        if (noDoc.Length == 0) noDoc = "---";
        var lineaTipo = tipo;
        var lineaNo = "N° " + noDoc;
        // The box is at least 135 wide, or the wider of its two lines plus 28 (14 of padding per
        // side).
        var cajaAncho = Math.Max(135, Math.Max(pdf.Medir(lineaTipo, 15, true), pdf.Medir(lineaNo, 13.5, true)) + 28);
        var cajaAlto = 48.0;
        var cajaX = X1 - cajaAncho;
        pdf.Rect(cajaX, y, cajaAncho, cajaAlto, null, Rojo, 3);
        pdf.Texto(cajaX + cajaAncho / 2, y + 9, lineaTipo, 15, true, Rojo, 1);
        pdf.Texto(cajaX + cajaAncho / 2, y + 28, lineaNo, 13.5, true, Rojo, 1);
        // The customer block starts below whichever is taller: the logo/address/phone band or the
        // 48-point box.
        y = Math.Max(k, y + cajaAlto) + 6;
        pdf.Linea(X0, y, X1, y);
        y += 8;

        // Datos del cliente (etiqueta + valor en dos columnas).
        var fechaDmy = DateTime.TryParse(V("fecha"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var fdt) ? fdt.ToString("dd/MM/yyyy") : "---";
        void FilaDoble(string l1, string v1, string l2, string v2)
        {
            // The right column starts at 310.98, and the row advances by the taller of the two
            // fields. An empty second label leaves that column blank.
            var h = Math.Max(Campo(pdf, X0, y, 244.02, l1, v1), l2.Length > 0 ? Campo(pdf, 310.98, y, 244.02, l2, v2) : 0.0);
            y += h + 4;
        }
        FilaDoble("Fecha: ", fechaDmy, "Sucursal: ", V("sucursal"));
        FilaDoble("RUT: ", O(V("cli_rut"), "-"), "Razón Social: ", O(V("cliente"), "-"));
        FilaDoble("Dirección: ", O(V("cli_dir"), "-"), "Estado Pago: ", O(V("estado_pago"), "-"));
        FilaDoble("Atención: ", O(V("atencion"), "---"), "Validez Doc: ", O(V("validez_doc"), "---"));
        FilaDoble("Condiciones: ", O(V("condiciones"), "---"), "", "");
        y += Campo(pdf, X0, y, W, "Detalle Adicional: ", O(V("detalle"), "---")) + 4;
        y += 2;
        pdf.Linea(X0, y, X1, y);
        y += 10;

        // Tabla de detalle.
        var wSub = 45.0; var wIva = 62.0; var wDesc = 52.0; var wPu = 90.0; var wCod = 70.0;
        // There are seven edges for six columns, so column i spans xs[i]..xs[i+1]. From the right,
        // the widths are 90 (Subtotal), 52 (Desc.), 62 (Precio), 45 (Cant.). Producto takes what
        // is left, 179.
        var xs = new[] { X0, X0 + wCod, X1 - wPu - wDesc - wIva - wSub, X1 - wPu - wDesc - wIva, X1 - wPu - wDesc, X1 - wPu, X1 };
        var productoAncho = xs[2] - xs[1] - 8;

        void Cabecera()
        {
            pdf.Rect(X0, y, W, 16, null, Negro, 0.8);
            var h = new[] { "Código", "Producto", "Cant.", "Precio NETO", "Desc.", "Subtotal NETO" };
            for (var i = 0; i < 6; i++)
            {
                pdf.Texto((xs[i] + xs[i + 1]) / 2, y + 4, h[i], 8.5, true, Negro, 1);
                if (i > 0) pdf.Linea(xs[i], y, xs[i], y + 16, Negro, 0.6);
            }
            y += 16;
        }

        var det = Db.Query(conn, @"
            SELECT IFNULL(p.codigo,'') AS codigo, IFNULL(p.nombre,'') AS producto,
                   IFNULL(vd.descripcion,'') AS descripcion,
                   vd.cantidad, vd.precio_unitario, vd.descuento, vd.subtotal
              FROM ventas_detalles vd
              LEFT JOIN productos p ON p.id = vd.producto_id
             WHERE vd.venta_id = $id ORDER BY vd.id", ("$id", ventaId));

        // Neto/IVA/Total tomados de las columnas de la venta; la tasa de IVA
        // se deduce de ellos (0.19 si no hay montos).
        var neto = Convert.ToDouble(v["neto"] ?? 0);
        var iva = Convert.ToDouble(v["iva"] ?? 0);
        var total = Convert.ToDouble(v["total"] ?? 0);
        // The rate is inferred from the sale's stored amounts rather than from configuration. For
        // example, neto 30.000 and iva 5.700 give 0.19. If either amount is zero, 0.19 is used,
        // which also avoids dividing by a zero neto.
        var ivaRate = neto != 0 && iva != 0 ? iva / neto : 0.19;

        Cabecera();
        foreach (var d in det)
        {
            var cod = d["codigo"] as string ?? "";
            var nom = (d["producto"] as string ?? "").Trim();
            var des = (d["descripcion"] as string ?? "").Trim();
            // Si la descripción repite el nombre, se oculta; si el nombre
            // está vacío, la descripción pasa a ser el nombre.
            if (string.Equals(des, nom, StringComparison.OrdinalIgnoreCase)) des = "";
            // A line without a product name shows its description in the name's place, in the
            // normal font.
            if (nom.Length == 0) { nom = des; des = ""; }
            var lineasProd = pdf.Envolver(nom, productoAncho);
            var lineasDes = des.Length > 0 ? pdf.Envolver(des, productoAncho, 8.0) : new List<string>();
            var fontCod = Tam;
            while (fontCod > 6 && pdf.Medir(cod, fontCod) > wCod - 8) fontCod -= 0.5;
            var lineasCod = pdf.Envolver(cod, wCod - 8, fontCod);
            // The product lines take 12 each and the grey description lines 10 each, compared with
            // the code lines. 7 is added for padding. For example, 2 product lines and 1
            // description line give 34 + 7 = 41.
            var h = Math.Max(lineasProd.Count * 12 + lineasDes.Count * 10, lineasCod.Count * 12) + 7;
            // A row is never split across pages. The new page repeats the column header before the
            // row is drawn.
            if (y + h > YTope) { pdf.NuevaPagina(); y = 40; Cabecera(); }
            pdf.Rect(X0, y, W, h, null, Negro, 0.6);
            for (var i = 1; i < 6; i++) pdf.Linea(xs[i], y, xs[i], y + h, Negro, 0.6);

            var ly = y + 4;
            foreach (var ln in lineasCod) { pdf.Texto(xs[0] + 4, ly, ln, fontCod); ly += 12; }
            ly = y + 4;
            foreach (var ln in lineasProd) { pdf.Texto(xs[1] + 4, ly, ln); ly += 12; }
            foreach (var ln in lineasDes) { pdf.Texto(xs[1] + 4, ly, ln, 8, false, Gris); ly += 10; }

            var cant = Convert.ToDouble(d["cantidad"] ?? 0);
            var pu = Convert.ToDouble(d["precio_unitario"] ?? 0);
            var subReal = Convert.ToDouble(d["subtotal"] ?? 0);
            pdf.Texto(xs[3] - 4, y + 4, Num(cant), Tam, false, Negro, 2);
            // Stored unit prices include tax, so they are shown net. For example, 11.900 / 1.19 =
            // 10.000.
            pdf.Texto(xs[4] - 4, y + 4, Num(pu / (1 + ivaRate)), Tam, false, Negro, 2);
            pdf.Texto(xs[5] - 4, y + 4, Num(Convert.ToDouble(d["descuento"] ?? 0)), Tam, false, Negro, 2);
            // The line subtotal is converted to net the same way. Rounding per line means these
            // values need not add up exactly to the printed Neto.
            pdf.Texto(xs[6] - 4, y + 4, Num(subReal / (1 + ivaRate)), Tam, false, Negro, 2);
            y += h;
        }

        y += 10;

        // Totales: cuadro de información adicional a la izquierda y
        // Neto/IVA/Total a la derecha.
        var infoAdic = Emp("info_adicional");
        var infoLineas = infoAdic.Length > 0 ? pdf.Envolver(infoAdic, 332.0) : new List<string>();
        var cajaH = Math.Max(45, infoLineas.Count * 12 + 8);
        // The check uses at least 50 so that the three total rows (3 × 16 = 48) also fit, not just
        // the info box.
        if (y + Math.Max(cajaH, 50) > YTope) { pdf.NuevaPagina(); y = 40; }

        pdf.Rect(X0, y, 340, cajaH, null, Negro, 0.5);
        var aly = y + 4;
        foreach (var ln in infoLineas) { pdf.Texto(X0 + 4, aly, ln); aly += 12; }

        var tx = 405.0;
        var txR = 555.0;
        var ty = y;
        foreach (var (etq, mv) in new[] { ("Neto:", neto), ("IVA:", iva), ("Total:", total) })
        {
            pdf.Texto(tx, ty, etq, Tam, true);
            pdf.Texto(txR, ty, Num(mv), Tam, false, Negro, 2);
            ty += 16;
        }

        // Nombre de archivo: "Cotización 49 <Cliente>.pdf" o
        // "Nota de Venta 36 <Cliente>.pdf".
        var nombreBase = tipo.StartsWith("COT") ? "Cotización" : "Nota de Venta";
        // Slashes are removed so the customer name cannot add directory levels to the file path.
        var sinSlash = V("cliente").Replace("/", "").Replace("\\", "");
        // Trim removes the edge spaces left when the number or the customer is empty.
        var nombre = $"{nombreBase} {V("doc_numero")} {sinSlash}".Trim();
        // RutaLibre picks a name that is not already taken, so an earlier PDF of the same document
        // is not overwritten.
        var ruta = Carpetas.RutaLibre(nombre, ".pdf");
        return pdf.Guardar(ruta);
    }

    /// <summary>Etiqueta en negrita + valor a partir de (x,y), con ajuste de
    /// línea; devuelve la altura usada (12 por línea).</summary>
    private static double Campo(Pdf pdf, double x, double y, double ancho,
        string etiqueta, string valor)
    {
        var etF = pdf.Medir(etiqueta, Tam, true);
        // The label is measured with its trailing space, which separates it from the value, but is
        // drawn without it.
        pdf.Texto(x, y, etiqueta.TrimEnd(), Tam, true);
        // The wrap width is never below 40, even when the label fills almost the whole field.
        var lineas = pdf.Envolver(valor, Math.Max(40, ancho - etF));
        for (var i = 0; i < lineas.Count; i++)
            pdf.Texto(x + etF, y + i * 12, lineas[i]);
        return lineas.Count * 12;
    }
}
