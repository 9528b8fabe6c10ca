/*
 * Builds monospaced plain-text documents for the thermal printer and for on-screen previews: sale
 * vouchers, order vouchers, single-shift and whole-day cash closing reports, and production
 * orders. Each generator reads its rows from SQLite through the Db helpers (Open, Query, Scalar)
 * and writes the text line by line into a StringBuilder. Every layout depends on the width Ancho,
 * which comes from the print settings unless a preview has forced another width on the current
 * thread. A set of small helpers centres, truncates, right-aligns amounts with spaces or dots, and
 * formats pesos and quantities, and all generators share them. NombreArchivo works in the other
 * direction: it reads a finished text back to build a file name from its title line.
 */
using Microsoft.Data.Sqlite;
using static PrivoRix.Data.Db;

namespace PrivoRix.Services;

/// <summary>Voucher térmico en texto plano monoespaciado: listo para una impresora POS
/// o para previsualizar en pantalla.</summary>
public static class Voucher
{
    /// <summary>
    /// Chilean culture, so that "N0" groups thousands the local way, with a period between groups:
    /// 4090 becomes "4.090".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Clp =
        System.Globalization.CultureInfo.GetCultureInfo("es-CL");

    /// <summary>Columnas del voucher según el ancho del rollo.
    ///
    /// Hay un ancho forzado para las vistas previas: generan a 32 y a 48 columnas por
    /// API, sin cambiar nada de la empresa, y para eso el número no se pasa por cada
    /// llamada (son decenas) sino que se fija una vez.</summary>
    [ThreadStatic]
    private static int? _anchoForzado;
    /// <summary>
    /// Falls back to the configured printer columns whenever no override is set. Because
    /// _anchoForzado is ThreadStatic, a preview running on one thread does not change the width
    /// that vouchers on another thread use.
    /// </summary>
    private static int Ancho => _anchoForzado ?? ImpresionAjustes.Columnas;

    /// <summary>Voucher de MUESTRA para la ventana de configuración. La tirilla de verdad se
    /// arma al cobrar con una venta real; aquí se usa la última que haya, y si todavía no
    /// hay ninguna se inventa una, para que el encargado alcance a ver cómo queda antes de
    /// hacer la primera.</summary>
    public static string GenerarVistaPrevia(int columnas)
    {
        // The override is set before any output is written, and the finally block clears it even
        // if a query throws. Without that, later real vouchers printed on this thread would keep
        // the preview width.
        _anchoForzado = columnas;
        try
        {
            using var cn = Open();
            // Picks the highest id among sales that are not annulled. IFNULL turns an empty table
            // into 0. The state is trimmed and uppercased before the comparison, so values such as
            // "anulado " are excluded too.
            long ultima = Scalar<long>(
                cn, @"
                SELECT IFNULL(MAX(id), 0) FROM ventas
                 WHERE UPPER(TRIM(estado_documento)) <> 'ANULADO'");
            // When a real sale exists, the preview is the real voucher itself. It is still inside
            // the try, so Generar lays it out at the forced width.
            if (ultima > 0) return Generar(ultima);

            // Expects the company row with id 1 to exist; indexing [0] throws if the query returns
            // no rows.
            var cfg = Query(cn, "SELECT * FROM config_empresa WHERE id = 1")[0];
            var sb = new System.Text.StringBuilder();
            Centrado(sb, (string)cfg["nombre"]);
            if (((string)cfg["rut"]).Length > 0) Centrado(sb, "RUT: " + (string)cfg["rut"]);
            sb.AppendLine();
            Centrado(sb, "COMPROBANTE DE VENTA N° 1");
            sb.AppendLine(new string('-', Ancho));
            sb.AppendLine($"Fecha    : {DateTime.Now:dd-MM-yyyy}   Hora: {DateTime.Now:HH:mm}");
            sb.AppendLine(new string('-', Ancho));
            // Invented lines with quantity 1, so the unit price and the line subtotal are the same
            // amount.
            foreach (var (detalle, total) in new[] { ("Pan corriente", 1890.0), ("Bebida 1,5 L", 2200.0) })
            {
                sb.AppendLine(Recortar(detalle, Ancho));
                string izq = "  1 x " + Plata(total), der = Plata(total);
                // Dots fill the gap so the amount ends in the last column. At 32 columns, "  1 x
                // $1.890" (12 chars) plus "$1.890" (6) leaves 14 dots.
                sb.AppendLine(izq + Puntos(izq.Length + der.Length) + der);
            }
            sb.AppendLine(new string('-', Ancho));
            // The sum of the two sample lines, 4090, prints as "$4.090" at the right edge.
            Linea(sb, "TOTAL", 1890.0 + 2200.0);
            sb.AppendLine();
            Centrado(sb, "Comprobante no válido como boleta");
            return sb.ToString();
        }
        finally
        {
            _anchoForzado = null;
        }
    }

    /// <summary>Genera el texto del voucher de la venta indicada (leído de la BD).</summary>
    public static string Generar(long ventaId)
    {
        using var cn = Open();
        // Throws through [0] if the sale id does not exist. The seller is the trimmed full name of
        // the linked staff record, or the login when that name is blank. The client join only
        // applies when id_cliente is above 0, so 0 means "no client".
        var v = Query(cn, @"
            SELECT v.*, s.nombre AS sucursal,
                   COALESCE(NULLIF(TRIM(IFNULL(p.nombres,'') || ' ' || IFNULL(p.apellidos,'')), ''),
                            u.usuario) AS vendedor,
                   IFNULL(c.razon_social,'') AS cli_rs, IFNULL(c.rut,'') AS cli_rut,
                   IFNULL(c.direccion,'') AS cli_dir, IFNULL(c.contacto,'') AS cli_contacto
              FROM ventas v
              JOIN sucursales s ON s.id = v.sucursal_id
              JOIN usuarios u ON u.id = v.usuario_id
              LEFT JOIN personal p ON p.id = u.personal_id
              LEFT JOIN clientes c ON c.id = v.id_cliente AND v.id_cliente > 0
             WHERE v.id = $id", ("$id", ventaId))[0];
        var cfg = Query(cn, "SELECT * FROM config_empresa WHERE id = 1")[0];
        var items = Query(cn, @"
            SELECT d.*, IFNULL(pr.codigo,'') AS codigo, IFNULL(pr.nombre,'') AS prod_nombre
            FROM ventas_detalles d
            LEFT JOIN productos pr ON pr.id = d.producto_id
            WHERE d.venta_id = $id ORDER BY d.id", ("$id", ventaId));

        // "COTIZACIÓN" se imprime como COTIZACIÓN; "NOTA DE VENTA" como NOTA DE VENTA;
        // cualquier otro tipo se imprime como comprobante de venta.
        string tipo = (string)v["tipo_documento"];
        // The match is exact and case-sensitive, so "Cotización" or an unaccented spelling falls
        // to COMPROBANTE DE VENTA. GenerarPedido, by contrast, uppercases the type and accepts
        // both spellings.
        string titulo = tipo switch
        {
            "COTIZACIÓN" => "COTIZACIÓN",
            "NOTA DE VENTA" => "NOTA DE VENTA",
            _ => "COMPROBANTE DE VENTA",
        };
        var sb = new System.Text.StringBuilder();
        Centrado(sb, (string)cfg["nombre"]);
        if (((string)cfg["rut"]).Length > 0) Centrado(sb, "RUT: " + (string)cfg["rut"]);
        if (((string)cfg["direccion"]).Length > 0) Centrado(sb, (string)cfg["direccion"]);
        sb.AppendLine();
        Centrado(sb, $"{titulo} N° {v["doc_numero"]}");
        sb.AppendLine(new string('-', Ancho));

        // Parsed with the current culture, so the stored text must be readable in that culture or
        // this line throws.
        var fecha = DateTime.Parse((string)v["fecha"]);
        sb.AppendLine($"Sucursal : {v["sucursal"]}");
        sb.AppendLine($"Vendedor : {v["vendedor"]}");
        sb.AppendLine($"Fecha    : {fecha:dd-MM-yyyy}   Hora: {fecha:HH:mm}");

        // Los datos del cliente guardados en la venta mandan; si faltan se toman de la
        // ficha del cliente.
        string cliente = Limpia(v["razon_social"] as string);
        if (cliente.Length == 0) cliente = Limpia(v["cli_rs"] as string);
        // A client name that contains no letter at all, such as "12345" or "...", is dropped
        // instead of printed.
        if (cliente.Length > 0 && !cliente.Any(char.IsLetter)) cliente = "";
        string rut = Limpia(v["rut_cliente"] as string);
        if (rut.Length == 0) rut = Limpia(v["cli_rut"] as string);
        string direccion = Limpia(v["cli_dir"] as string);
        string atencion = Limpia(v["atencion"] as string);
        if (atencion.Length == 0) atencion = Limpia(v["cli_contacto"] as string);
        // The list order is the print order: RUT, Cliente, Dirección, Atención. Only non-empty
        // values are added, and the block with its separator appears only when at least one value
        // exists.
        var datosCliente = new List<(string Etiqueta, string Valor)>();
        if (rut.Length > 0) datosCliente.Add(("RUT", rut));
        if (cliente.Length > 0) datosCliente.Add(("Cliente", cliente));
        if (direccion.Length > 0) datosCliente.Add(("Dirección", direccion));
        if (atencion.Length > 0) datosCliente.Add(("Atención", atencion));
        if (datosCliente.Count > 0)
        {
            sb.AppendLine(new string('-', Ancho));
            // Each label is left-aligned in 9 columns and followed by ": ", which takes 11 columns
            // in all. That is why the value is cut to Ancho - 11; "Dirección" fills the 9 columns
            // exactly.
            foreach (var (etq, val) in datosCliente)
                sb.AppendLine($"{etq,-9}: {Recortar(val, Ancho - 11)}");
        }

        string detalle = Limpia(v["detalle"] as string);
        if (detalle.Length > 0)
        {
            sb.AppendLine(new string('-', Ancho));
            // Carriage returns are removed and the text is split on newlines, so each typed line
            // starts a new printed line. A long line is wrapped by Partir, and an empty line still
            // prints as a blank line.
            foreach (var ln in detalle.Replace("\r", "").Split('\n'))
                foreach (var trozo in Partir(ln, Ancho)) sb.AppendLine(trozo);
        }

        sb.AppendLine(new string('-', Ancho));
        foreach (var it in items)
        {
            // Se incluye el CÓDIGO porque el nombre sólo no alcanzaba si hay presentaciones
            // o productos parecidos.
            // Columnas: código | nombre | cantidad x precio ........ subtotal.
            string codigo = (string)it["codigo"] ?? "";
            // Si el nombre viene vacío se usa la descripción
            string nombre = ((string)it["prod_nombre"] ?? "").Trim();
            string desc = ((string)it["descripcion"] ?? "").Trim();
            // When the product has no name, the description takes its place and is then cleared,
            // so the same text is not printed twice.
            if (nombre.Length == 0) { nombre = desc; desc = ""; }
            if (codigo.Length > 0) sb.AppendLine(Recortar(codigo, Ancho));
            sb.AppendLine(Recortar(nombre, Ancho));
            // La descripción sólo se repite cuando trae algo que el nombre no dice
            if (desc.Length > 0 && !string.Equals(desc, nombre, StringComparison.CurrentCultureIgnoreCase))
                foreach (var ln in Partir(desc.Replace("\r", "").Replace('\n', ' '), Ancho - 2))
                    sb.AppendLine("  " + ln);
            double cant = Convert.ToDouble(it["cantidad"]), precio = Convert.ToDouble(it["precio_unitario"]), sub = Convert.ToDouble(it["subtotal"]);
            // Quantity and unit price sit on the left, the stored line subtotal on the right, with
            // dots between them through Puntos.
            string izq = "  " + FormatoCantidad(cant) + " x " + Plata(precio), der = Plata(sub);
            sb.AppendLine(izq + Puntos(izq.Length + der.Length) + der);
        }

        sb.AppendLine(new string('-', Ancho));
        string total = Plata(Convert.ToDouble(v["total"]));
        // TOTAL is padded with spaces and keeps at least one space. At 32 columns with "$4.090",
        // the gap is 32 - 5 - 6 = 21 spaces.
        sb.AppendLine("TOTAL" + new string(' ', Math.Max(1, Ancho - 5 - total.Length)) + total);
        // Only the exact payment state "DEBE" adds the pending-payment line.
        if ((string)v["estado_pago"] == "DEBE") sb.AppendLine("ESTADO: PENDIENTE DE PAGO");
        BloquePuntos(sb, ventaId);
        sb.AppendLine();
        // The disclaimer appears only for the default title, not for quotations or sale notes.
        if (titulo == "COMPROBANTE DE VENTA") Centrado(sb, "Comprobante no válido como boleta");
        sb.AppendLine();

        // Las cotizaciones no llevan ticket de cambio.
        if (titulo != "COTIZACIÓN")
        {
            // Leer receives the same title-and-number label that the header shows. When it returns
            // null, nothing is added. Append is used rather than AppendLine, so the ticket text
            // goes in exactly as Texto returns it.
            var ticket = TicketCambio.Leer(cn, ventaId, $"{titulo} N° {v["doc_numero"]}");
            if (ticket != null) sb.Append(TicketCambio.Texto(ticket, Ancho));
        }
        return sb.ToString();
    }

    /// <summary>Bloque del programa de puntos de la venta, si la venta tiene resumen de puntos.</summary>
    private static void BloquePuntos(System.Text.StringBuilder sb, long ventaId)
    {
        // When the sale has no points summary, the method returns before writing anything, not
        // even the separator.
        var resumen = PuntosService.Resumen(ventaId);
        if (resumen is null) return;
        sb.AppendLine(new string('-', Ancho));
        Centrado(sb, "PROGRAMA DE PUNTOS");
        if (resumen.Canjeados > 0)
            sb.AppendLine($"Pagado con puntos: {resumen.Canjeados:N0} ({Plata(resumen.Descuento)})");
        // While points are still waiting for payment, a notice replaces the count of points
        // earned.
        sb.AppendLine(resumen.PorPagar ? "Los puntos se suman al pagar" : $"Ganados: {resumen.Ganados:N0}");
        sb.AppendLine($"Saldo: {resumen.Saldo:N0} puntos");
    }

    /// <summary>Quita los textos de relleno que sólo ensucian el comprobante.</summary>
    private static string Limpia(string? s)
    {
        // The whole trimmed value is compared, ignoring case, so only exact placeholders are
        // blanked. A partial match such as "sin detalle extra" is kept.
        string t = (s ?? "").Trim();
        foreach (var relleno in new[] { "-", "--", "---", "s/n", "Detalle Adicional", "sin detalle" })
            if (string.Equals(t, relleno, StringComparison.OrdinalIgnoreCase)) return "";
        return t;
    }

    /// <summary>Parte un texto en trozos de <paramref name="ancho"/> columnas.</summary>
    private static IEnumerable<string> Partir(string s, int ancho)
    {
        // Empty input yields one empty string, so blank lines survive. Otherwise the text is cut
        // into chunks of the given width: 70 chars at width 32 gives chunks of 32, 32 and 6. The
        // width is expected to be positive.
        if (s.Length == 0) { yield return ""; yield break; }
        for (int i = 0; i < s.Length; i += ancho)
            yield return s.Substring(i, Math.Min(ancho, s.Length - i));
    }

    /// <summary>Voucher de PEDIDO: código, descripción, cantidad, precio y subtotal de cada
    /// línea. En una cotización agrega el bloque del cliente, la nota de IVA incluido y las
    /// condiciones.</summary>
    public static string GenerarPedido(long ventaId)
    {
        using var cn = Open();
        // LEFT JOINs here mean that a missing branch, user or client gives blanks instead of
        // losing the row. A missing sale still throws at [0]. The seller shown is the login only,
        // not the staff name.
        var v = Query(cn, @"
            SELECT v.*, IFNULL(s.nombre,'') AS sucursal, IFNULL(u.usuario,'') AS vendedor,
                   IFNULL(c.rut,'') AS cli_rut, IFNULL(c.razon_social,'') AS cli_rs,
                   IFNULL(c.direccion,'') AS cli_dir, IFNULL(c.comuna,'') AS cli_comuna,
                   IFNULL(c.telefono,'') AS cli_tel
              FROM ventas v
              LEFT JOIN sucursales s ON s.id = v.sucursal_id
              LEFT JOIN usuarios u ON u.id = v.usuario_id
              LEFT JOIN clientes c ON c.id = v.id_cliente
             WHERE v.id = $id", ("$id", ventaId))[0];

        // Reads a column as text. A null value, or any value that is not a string, becomes "", and
        // the result is trimmed.
        string Fo(string col) => ((v[col] as string) ?? "").Trim();
        var cfg = Query(cn, "SELECT * FROM config_empresa WHERE id = 1")[0];
        // The line's own description wins when it is non-blank. Otherwise the product name is
        // used, then an empty string.
        var items = Query(cn, @"
            SELECT d.cantidad, d.precio_unitario, d.subtotal, IFNULL(pr.codigo,'') AS codigo,
                   COALESCE(NULLIF(TRIM(d.descripcion),''), pr.nombre, '') AS descripcion
              FROM ventas_detalles d
              LEFT JOIN productos pr ON pr.id = d.producto_id
             WHERE d.venta_id = $id ORDER BY d.id", ("$id", ventaId));

        // Uppercasing lets "cotización", "COTIZACION" and "COTIZACIÓN" all count as a quotation.
        string tipo = Fo("tipo_documento").ToUpperInvariant();
        bool esCoti = tipo == "COTIZACIÓN" || tipo == "COTIZACION";
        string titulo = esCoti ? "COTIZACIÓN" : tipo == "NOTA DE VENTA" ? "NOTA DE VENTA" : "COMPROBANTE DE VENTA";
        var sb = new System.Text.StringBuilder();
        Centrado(sb, (string)cfg["nombre"]);
        // The number in this header is the sale id, not doc_numero as in Generar, and
        // NombreArchivo will pick it up from this line.
        Centrado(sb, $"{titulo} N° {ventaId}");
        sb.AppendLine();
        // Parsed with the invariant culture. A missing or unreadable date falls back to the
        // current time.
        var fecha = DateTime.TryParse(Fo("fecha"), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var fv) ? fv : DateTime.Now;
        sb.AppendLine($"Sucursal  {Fo("sucursal")}");
        sb.AppendLine($"Vendedor  {Fo("vendedor")}");
        sb.AppendLine($"Fecha     {fecha:dd-MM-yyyy}");
        sb.AppendLine($"Hora      {fecha:HH:mm:ss}");

        // En cotización, datos del CLIENTE en su propio bloque y valores con IVA incluido.
        // Se prefieren los datos de la ficha del cliente; si faltan, los de la venta.
        if (esCoti)
        {
            var rut = Fo("cli_rut").Length > 0 ? Fo("cli_rut") : Fo("rut_cliente");
            var rs = Fo("cli_rs").Length > 0 ? Fo("cli_rs") : Fo("razon_social");
            // The RUT goes through CotizacionPdf.FormatearRut only when there is one; empty values
            // are filtered out below.
            var cli = new[] { ("R.U.T.", rut.Length > 0 ? CotizacionPdf.FormatearRut(rut) : ""), ("Cliente", rs),
                              ("Dirección", Fo("cli_dir")), ("Comuna", Fo("cli_comuna")),
                              ("Atención", Fo("atencion")), ("Teléfono", Fo("cli_tel")) };
            if (cli.Any(x => x.Item2.Length > 0))
            {
                sb.AppendLine(new string('-', Ancho));
                sb.AppendLine("CLIENTE");
                foreach (var (etq, val) in cli.Where(x => x.Item2.Length > 0))
                    sb.AppendLine(Recortar($"{etq,-10}{val}", Ancho));
            }
            sb.AppendLine(new string('-', Ancho));
            Centrado(sb, "Valores con IVA incluido");
        }

        sb.AppendLine(new string('-', Ancho));
        double subSum = 0;
        foreach (var it in items)
        {
            string codigo = (string)it["codigo"];
            if (codigo.Length > 0) sb.AppendLine(Recortar(codigo, Ancho));
            sb.AppendLine(Recortar(((string)it["descripcion"]).Trim(), Ancho));
            // subSum collects the printed subtotals, and the quotation total is taken from it.
            double cant = Convert.ToDouble(it["cantidad"]), sub = Convert.ToDouble(it["subtotal"]); subSum += sub;
            string izq = FormatoCantidad(cant) + " x " + Plata(Convert.ToDouble(it["precio_unitario"])), der = Plata(sub);
            // Amounts here are right-aligned with spaces rather than dots, and every item is
            // followed by its own separator line.
            sb.AppendLine(izq + new string(' ', Math.Max(1, Ancho - izq.Length - der.Length)) + der);
            sb.AppendLine(new string('-', Ancho));
        }

        // A quotation shows the sum of its printed lines. Other documents show the stored sale
        // total.
        string total = Plata(esCoti ? subSum : Convert.ToDouble(v["total"]));
        sb.AppendLine("TOTAL" + new string(' ', Math.Max(1, Ancho - 5 - total.Length)) + total);

        // Cotización: forma de pago, validez y observaciones guardadas en la venta.
        if (esCoti)
        {
            var bloque = new[] { ("Forma de pago", Fo("condiciones")), ("Validez", Fo("validez_doc")),
                                 ("Observaciones", Fo("detalle")) };
            if (bloque.Any(x => x.Item2.Length > 0))
            {
                sb.AppendLine(new string('-', Ancho));
                foreach (var (etq, val) in bloque.Where(x => x.Item2.Length > 0))
                    sb.AppendLine($"{etq}: {val}");
            }
        }

        sb.AppendLine();
        Centrado(sb, esCoti ? "Cotización sujeta a confirmación." : "¡Gracias por su compra!");
        if (titulo == "COMPROBANTE DE VENTA") Centrado(sb, "Comprobante no válido como boleta");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>Cierre de caja del día. Si <paramref name="conDetalle"/> lleva tras los totales
    /// resumidos el detalle de los movimientos: uno por cada venta que se pagó por caja (con
    /// fecha de la venta, fecha real del pago y medio) y uno por cada ingreso o egreso de
    /// efectivo.</summary>
    public static string GenerarCaja(long cajaId, bool conDetalle = true)
    {
        using var cn = Open();
        // Throws through [0] when the shift does not exist. The inner joins also need a matching
        // user and branch.
        var c = Query(cn, @"
            SELECT cc.*, u.usuario, s.nombre AS sucursal
              FROM cierres_caja cc
              JOIN usuarios u ON u.id = cc.usuario_id
              JOIN sucursales s ON s.id = cc.sucursal_id
             WHERE cc.id = $id", ("$id", cajaId))[0];
        var cfg = Query(cn, "SELECT * FROM config_empresa WHERE id = 1")[0];
        // All totals below come from CajaService.Resumen on the same connection; this method only
        // lays them out.
        var r = CajaService.Resumen(cn, cajaId);
        bool abierta = (string)c["status"] == "ABIERTA";
        DateTime apertura = DateTime.Parse((string)c["fecha_apertura"]);
        // Only a null value counts as "not closed"; any other value is parsed as a date.
        DateTime? cierre = c["fecha_cierre"] is null ? null : DateTime.Parse((string)c["fecha_cierre"]);

        var sb = new System.Text.StringBuilder();
        Centrado(sb, (string)cfg["nombre"]);
        if (((string)cfg["rut"]).Length > 0) Centrado(sb, "RUT: " + (string)cfg["rut"]);
        sb.AppendLine($"Fecha: {apertura:dd-MM-yyyy}");
        sb.AppendLine(new string('-', Ancho));
        sb.AppendLine(Recortar($"RESUMEN DE CAJA {c["usuario"]}", Ancho));
        sb.AppendLine(Recortar($"Sucursal: {c["sucursal"]} · Caja N° {cajaId}", Ancho));
        sb.AppendLine(Recortar(abierta ? $"Turno abierto desde {apertura:dd-MM-yy HH:mm}"
            : $"Turno {apertura:dd-MM-yy HH:mm} a {(cierre is DateTime ch ? (ch.Date == apertura.Date ? $"{ch:HH:mm}" : $"{ch:dd-MM-yy HH:mm}") : "—")}", Ancho));
        sb.AppendLine(new string('-', Ancho));
        Linea(sb, "Total Efectivo:", r.Efectivo);
        Linea(sb, "Total Tarjetas:", r.Tarjetas);
        Linea(sb, "Total Cheques:", r.Cheques);
        Linea(sb, "Total Transferencias:", r.Transferencias);
        sb.AppendLine();
        Linea(sb, "TOTAL VENTAS:", r.TotalVentas, negrita: true);
        Linea(sb, "TOTAL INGRESOS:", r.Ingresos, negrita: true);
        Linea(sb, "TOTAL EGRESOS:", r.Egresos, negrita: true);
        // Total a entregar: ventas más ingresos manuales menos egresos manuales.
        Linea(sb, "TOTAL A ENTREGAR:", r.TotalVentas + r.Ingresos - r.Egresos, negrita: true);
        sb.AppendLine(new string('-', Ancho));
        Linea(sb, "Fondo inicial:", r.MontoInicial);
        Linea(sb, "EFECTIVO ESPERADO EN GAVETA:", r.EfectivoEsperado, negrita: true);
        // Counted cash and the difference appear only for a closed shift that has a counted value
        // stored.
        if (!abierta && c["efectivo_contado"] is not null)
        {
            Linea(sb, "Efectivo contado:", Convert.ToDouble(c["efectivo_contado"]));
            Linea(sb, "DIFERENCIA:", Convert.ToDouble(c["diferencia"]), negrita: true);
        }
        sb.AppendLine(new string('-', Ancho));
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine();
        // The signature area is split into two halves. With an odd width, the right half gets the
        // extra column: at 33 columns the halves are 16 and 17.
        int mitad = Ancho / 2;
        // The signature rule is 6 columns shorter than a half but never under 6 dashes. At 32
        // columns that is 10 dashes in each 16-column half.
        string linea = new string('-', Math.Max(6, mitad - 6));
        sb.AppendLine(Centrar(linea, mitad) + Centrar(linea, Ancho - mitad));
        sb.AppendLine(Centrar("FIRMA", mitad) + Centrar("RECIBE", Ancho - mitad));

        if (conDetalle)
        {
            sb.AppendLine(new string('-', Ancho));
            sb.AppendLine(abierta ? "MOVIMIENTOS DEL TURNO ABIERTO"
                                  : $"MOVIMIENTOS DE: {apertura:dd-MM-yyyy}");
            sb.AppendLine(new string('-', Ancho));
            sb.AppendLine(Recortar("F.Venta F.Pago  Medio de Pago", Ancho));
            double totalMov = 0;
            // Each movement prints two lines: one with the sale date, payment date and payment
            // method, then one with the detail and the signed amount.
            foreach (var m in CajaService.MovimientosDia(cn, cajaId))
            {
                var fVenta = DateTime.Parse((string)m["fecha_venta"]);
                var fPago = DateTime.Parse((string)m["fecha_pago"]);
                double monto = Convert.ToDouble(m["monto"]);
                totalMov += monto;
                sb.AppendLine(Recortar($"{fVenta:dd-MM}   {fPago:dd-MM}   {(string)m["medio"]}", Ancho));
                bool esM = Convert.ToInt64(m["es_manual"]) == 1;
                string det = (string)m["detalle"];
                // Manual cash entries are marked as income or expense ahead of their detail text.
                if (esM) det = (Convert.ToInt64(m["es_ingreso"]) == 1 ? "Ingreso - " : "Egreso - ") + det;
                // The sign is written before the "$" and Plata receives the absolute value, so
                // -1500 prints "-$1.500" rather than "$-1.500".
                string signo = monto < 0 ? "-" : "", imonto = signo + Plata(Math.Abs(monto));
                // The detail is cut to leave room for the two-space indent, at least one space,
                // and the amount, with a minimum of 4 chars. At 32 columns with "$12.500" that
                // leaves 22 chars.
                string izq = "  " + Recortar(det, Math.Max(4, Ancho - 3 - imonto.Length));
                sb.AppendLine(izq + new string(' ', Math.Max(1, Ancho - izq.Length - imonto.Length)) + imonto);
            }
            sb.AppendLine(new string('-', Ancho));
            // The sum of the signed amounts of all movements listed above.
            Linea(sb, "TOTAL MOVIMIENTOS HOY", totalMov, negrita: true);
        }

        sb.AppendLine();
        sb.AppendLine($"Impreso: {DateTime.Now:dd-MM-yyyy HH:mm}");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>Igual que GenerarCaja pero con el resumen de TODOS los turnos (cajas) del
    /// día de la sucursal: totales del día más una línea por turno con su número, usuario
    /// y horario. Solo para impresión, no toca la lógica de caja.</summary>
    public static string GenerarCajaDia(long sucursalId, DateTime dia, bool conDetalle = true)
    {
        using var cn = Open();
        var cfg = Query(cn, "SELECT * FROM config_empresa WHERE id = 1")[0];
        // A missing branch makes Scalar give no value, and ?? turns that into an empty name.
        string sucursal = Scalar<string>(cn, "SELECT IFNULL(nombre,'') FROM sucursales WHERE id = $s",
            ("$s", sucursalId)) ?? "";
        var r = CajaService.ResumenDiaSucursal(cn, sucursalId, dia);
        var turnos = CajaService.TurnosDelDia(cn, sucursalId, dia);
        // The number of shifts still open; it decides both the header note and whether counted
        // cash is shown.
        int abiertos = turnos.Count(t => (string)t["status"] == "ABIERTA");

        var sb = new System.Text.StringBuilder();
        Centrado(sb, (string)cfg["nombre"]);
        if (((string)cfg["rut"]).Length > 0) Centrado(sb, "RUT: " + (string)cfg["rut"]);
        sb.AppendLine($"Fecha: {dia:dd-MM-yyyy}");
        sb.AppendLine(new string('-', Ancho));
        sb.AppendLine(Recortar("RESUMEN DE CAJA Todos", Ancho));
        sb.AppendLine(Recortar("Sucursal: " + sucursal + " · día completo", Ancho));
        sb.AppendLine(Recortar($"{turnos.Count} turno(s)" + (abiertos > 0 ? $", {abiertos} abierto(s)" : ""), Ancho));
        foreach (var t in turnos)
        {
            DateTime ap = DateTime.Parse((string)t["fecha_apertura"]);
            // A shift is shown as "abierto" when it has no close date or its status is ABIERTA,
            // even if a close date is set.
            string cierre = (t["fecha_cierre"] is null || (string)t["status"] == "ABIERTA") ? "abierto"
                : Hora(DateTime.Parse((string)t["fecha_cierre"]));
            sb.AppendLine(Recortar($"  N° {t["id"]} {t["usuario"]} {Hora(ap)} a {cierre}", Ancho));
        }
        sb.AppendLine(new string('-', Ancho));
        Linea(sb, "Total Efectivo:", r.Efectivo);
        Linea(sb, "Total Tarjetas:", r.Tarjetas);
        Linea(sb, "Total Cheques:", r.Cheques);
        Linea(sb, "Total Transferencias:", r.Transferencias);
        sb.AppendLine();
        Linea(sb, "TOTAL VENTAS:", r.TotalVentas, negrita: true);
        Linea(sb, "TOTAL INGRESOS:", r.Ingresos, negrita: true);
        Linea(sb, "TOTAL EGRESOS:", r.Egresos, negrita: true);
        Linea(sb, "TOTAL A ENTREGAR:", r.TotalVentas + r.Ingresos - r.Egresos, negrita: true);
        sb.AppendLine(new string('-', Ancho));
        Linea(sb, "Fondo inicial:", r.MontoInicial);
        Linea(sb, "EFECTIVO ESPERADO EN GAVETA:", r.EfectivoEsperado, negrita: true);
        // Counted cash and the difference are summed across shifts only when there is at least one
        // shift, none is open, and every shift has a counted value. Otherwise both lines are left
        // out, rather than showing a partial sum.
        if (turnos.Count > 0 && abiertos == 0 && turnos.All(t => t["efectivo_contado"] is not null))
        {
            Linea(sb, "Efectivo contado:", turnos.Sum(t => Convert.ToDouble(t["efectivo_contado"])));
            Linea(sb, "DIFERENCIA:", turnos.Sum(t => Convert.ToDouble(t["diferencia"])), negrita: true);
        }
        sb.AppendLine(new string('-', Ancho));
        sb.AppendLine();
        sb.AppendLine();
        sb.AppendLine();
        int mitad = Ancho / 2;
        string linea = new string('-', Math.Max(6, mitad - 6));
        sb.AppendLine(Centrar(linea, mitad) + Centrar(linea, Ancho - mitad));
        sb.AppendLine(Centrar("FIRMA", mitad) + Centrar("RECIBE", Ancho - mitad));

        if (conDetalle)
        {
            sb.AppendLine(new string('-', Ancho));
            sb.AppendLine($"MOVIMIENTOS DE: {dia:dd-MM-yyyy}");
            sb.AppendLine(new string('-', Ancho));
            sb.AppendLine(Recortar("F.Venta F.Pago  Medio de Pago", Ancho));
            double totalMov = 0;
            foreach (var m in CajaService.MovimientosDiaSucursal(cn, sucursalId, dia))
            {
                var fVenta = DateTime.Parse((string)m["fecha_venta"]);
                var fPago = DateTime.Parse((string)m["fecha_pago"]);
                double monto = Convert.ToDouble(m["monto"]);
                totalMov += monto;
                // The user is added to each movement because the day can contain several shifts.
                sb.AppendLine(Recortar($"{fVenta:dd-MM}   {fPago:dd-MM}   {(string)m["medio"]}  {(string)m["usuario"]}", Ancho));
                string det = (string)m["detalle"];
                if (Convert.ToInt64(m["es_manual"]) == 1)
                    det = (Convert.ToInt64(m["es_ingreso"]) == 1 ? "Ingreso - " : "Egreso - ") + det;
                string signo = monto < 0 ? "-" : "", imonto = signo + Plata(Math.Abs(monto));
                string izq = "  " + Recortar(det, Math.Max(4, Ancho - 3 - imonto.Length));
                sb.AppendLine(izq + new string(' ', Math.Max(1, Ancho - izq.Length - imonto.Length)) + imonto);
            }
            sb.AppendLine(new string('-', Ancho));
            Linea(sb, "TOTAL MOVIMIENTOS HOY", totalMov, negrita: true);
        }

        sb.AppendLine();
        sb.AppendLine($"Impreso: {DateTime.Now:dd-MM-yyyy HH:mm}");
        sb.AppendLine();
        return sb.ToString();

        // La hora sola si es del mismo día; si no, también el día y el mes.
        string Hora(DateTime momento) =>
            momento.Date == dia.Date ? momento.ToString("HH:mm") : momento.ToString("dd-MM HH:mm");
    }

    /// <summary>Centra <paramref name="texto"/> en <paramref name="ancho"/> columnas
    /// (truncando lo que no alcance). Lo usan las firmas del resumen de caja.</summary>
    private static string Centrar(string texto, int ancho)
    {
        // Unlike Centrado, this returns the text padded to the full width and does not append it,
        // so two halves can be joined on one line. "FIRMA" in 16 columns gets 5 spaces before it
        // and 6 after.
        texto = Recortar(texto, ancho);
        int pad = Math.Max(0, (ancho - texto.Length) / 2);
        return (new string(' ', pad) + texto).PadRight(ancho);
    }

    /// <summary>Voucher de una ORDEN DE PRODUCCIÓN para imprimir y llevar a planta.
    /// Las cantidades vienen de la orden guardada: mientras está pendiente se ven las
    /// pedidas; después, las PRODUCIDAS.</summary>
    public static string GenerarOrdenProduccion(long ordenId)
    {
        using var cn = Open();
        var o = Query(cn, @"
            SELECT o.*, IFNULL(c.razon_social,'') AS cliente, IFNULL(c.rut,'') AS cli_rut,
                   IFNULL(s.nombre,'') AS sucursal, IFNULL(u.usuario,'') AS usuario
              FROM produccion_ordenes o
              LEFT JOIN clientes c ON c.id = o.cliente_id
              LEFT JOIN sucursales s ON s.id = o.sucursal_id
              LEFT JOIN usuarios u ON u.id = o.usuario_id
             WHERE o.id = $id", ("$id", ordenId)).FirstOrDefault();
        // A missing order gives an empty string here, whereas the other generators throw.
        if (o is null) return "";
        // Pendiente todavía: la cantidad es la que se anotó. Terminada: la realidad.
        bool pendiente = (string)o["estado"] == "PENDIENTE";
        // The tuples are built in the shape that GenerarOrdenProduccionTexto expects: name,
        // quantity, unit, product id.
        var lineas = ProduccionService.LineasOrden(cn, ordenId)
            .Select(l => (l.Nombre, pendiente ? l.CantidadPedida : l.CantidadProducida,
                          l.Unidad, (long?)l.ProductoId)).ToList();
        var fecha = DateTime.TryParse(Convert.ToString(o["fecha"]),
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None,
            out var f) ? f : DateTime.Today;
        // GetValueOrDefault returns null when the row has no hora_entrega column, and the delivery
        // line is then left out.
        return GenerarOrdenProduccionTexto(cn, Convert.ToInt64(o["numero"]), fecha,
            (string)o["cliente"], (string)o["estado"], (string)o["sucursal"], (string)o["usuario"],
            (string)o["observaciones"], lineas, Convert.ToInt64(o["sucursal_id"]),
            Convert.ToString(o.GetValueOrDefault("hora_entrega")) ?? "", ProduccionService.CodigoControl(cn, ordenId));
    }

    /// <summary>Variante de texto de la orden de produccion (sirve también para la vista
    /// previa de un borrador), asi se ve exactamente como saldra impresa. Las lineas son
    /// (producto, cantidad, unidad, id producto).</summary>
    public static string GenerarOrdenProduccionTexto(SqliteConnection cn, long numero,
        DateTime fecha, string cliente, string estado, string sucursal, string usuario,
        string observaciones,
        IReadOnlyList<(string Nombre, double Cant, string Unidad, long? ProductoId)> lineas,
        long sucursalId, string hora = "", string codigo = "")
    {
        // This text version is shared by stored orders and drafts. A number of 0 or less prints
        // the draft title.
        var cfg = Query(cn, "SELECT * FROM config_empresa WHERE id = 1")[0];
        var sb = new System.Text.StringBuilder();
        Centrado(sb, (string)cfg["nombre"]);
        Centrado(sb, numero > 0 ? $"ORDEN DE PRODUCCIÓN N° {numero}" : "ORDEN DE PRODUCCIÓN (BORRADOR)");
        sb.AppendLine();
        // A blank client prints as local stock.
        sb.AppendLine(Recortar("Cliente   " + (cliente.Trim().Length > 0 ? cliente : "Local (stock propio)"), Ancho));
        sb.AppendLine($"Fecha     {fecha:dd-MM-yyyy}");
        if (hora.Length > 0) sb.AppendLine($"Entrega   {hora}");
        if (sucursal.Length > 0) sb.AppendLine(Recortar("Sucursal  " + sucursal, Ancho));
        if (usuario.Length > 0) sb.AppendLine(Recortar("Usuario   " + usuario, Ancho));
        if (estado.Length > 0) sb.AppendLine($"Estado    {estado}");
        if (codigo.Length > 0) sb.AppendLine($"Control   {codigo}");
        sb.AppendLine(new string('-', Ancho));
        sb.AppendLine("PRODUCIR");
        foreach (var (nom, cant, uni, _) in lineas)
        {
            var derIn = (FormatoCantidad(cant) + " " + uni).Trim();
            // The name is cut to leave room for the quantity and one space. At 32 columns, "2.5
            // kg" (6 chars) leaves up to 25 chars for the name.
            var izqIn = Recortar(nom, Math.Max(1, Ancho - derIn.Length - 1));
            sb.AppendLine(izqIn + new string(' ', Math.Max(1, Ancho - izqIn.Length - derIn.Length)) + derIn);
        }

        // Para los productos con receta se despliegan los insumos que hacen falta para
        // fabricar la cantidad pedida.
        var pidenConReceta = lineas.Where(l => l.ProductoId is > 0).Select(l => (l.ProductoId!.Value, l.Cant)).ToList();
        // Besides the list of needed inputs, InsumosPara fills conReceta with the product ids that
        // have a recipe, and the no-recipe list below relies on that set.
        var insumos = ProduccionService.InsumosPara(cn, pidenConReceta, sucursalId, out var conReceta);
        if (insumos.Count > 0)
        {
            sb.AppendLine(new string('-', Ancho));
            sb.AppendLine("INSUMOS NECESARIOS");
            foreach (var it in insumos)
            {
                var derIn = (FormatoCantidad(it.Necesario) + " " + it.Unidad).Trim();
                var izqIn = Recortar(it.Nombre, Math.Max(1, Ancho - derIn.Length - 1));
                sb.AppendLine(izqIn + new string(' ', Math.Max(1, Ancho - izqIn.Length - derIn.Length)) + derIn);
            }
        }

        // Los productos que no tienen receta se listan aparte.
        var items = lineas.Where(l => l.ProductoId is > 0 && !conReceta.Contains(l.ProductoId!.Value))
                          .Select(l => l.Nombre).ToList();
        // Lines without a positive product id appear in neither the inputs nor this list.
        if (items.Count > 0)
        {
            sb.AppendLine(new string('-', Ancho));
            // All names are joined with commas and cut to a single line.
            sb.AppendLine(Recortar("Sin receta: " + string.Join(", ", items), Ancho));
        }
        if (observaciones.Trim().Length > 0)
            { sb.AppendLine(new string('-', Ancho)); sb.AppendLine("Obs.: " + observaciones.Trim()); }
        sb.AppendLine(new string('-', Ancho));
        sb.AppendLine();
        sb.AppendLine("Preparado por: ______________________");
        sb.AppendLine();
        return sb.ToString();
    }

    /// <summary>Nombre legible para el archivo del comprobante: toma el tipo y el número
    /// del encabezado del documento («NOTA DE VENTA N° 15»), así queda como
    /// «Nota de venta 15». Si no lo encuentra, usa un nombre por fecha.</summary>
    public static string NombreArchivo(string textoVoucher)
    {
        // Holds the first plausible match. It is used only when no line carries one of the known
        // titles.
        string? primero = null;
        foreach (var ln in (textoVoucher ?? "").Split('\n'))
        {
            var l = ln.Trim();
            // Lines with no "N°", or that start with it, are skipped, because a type needs text
            // before the marker.
            int i = l.IndexOf("N°", StringComparison.Ordinal);
            if (i <= 0) continue;
            string tipo = l[..i].Trim();
            // The number is made of the letters, digits and hyphens right after "N°". "NOTA DE
            // VENTA N° 15" gives type "NOTA DE VENTA" and number "15", and the name becomes "Nota
            // de venta 15". The number must start with a digit to count.
            string numero = new string(l[(i + 2)..].Trim().TakeWhile(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
            if (tipo.Length > 0 && numero.Length > 0 && char.IsDigit(numero[0]))
            {
                char t = char.ToUpperInvariant(tipo[0]);
                string nombre = Carpetas.Limpiar(t + tipo[1..].ToLowerInvariant() + " " + numero);
                // A known document title wins over any earlier line (such as an address).
                if (new[] { "COTIZACIÓN", "NOTA DE VENTA", "COMPROBANTE DE VENTA", "ORDEN DE PRODUCCIÓN" }.Contains(tipo))
                    return nombre;
                primero ??= nombre;
            }
        }
        // Fallback when no line qualifies: a name built from the current date and time.
        return primero ?? $"Comprobante {DateTime.Now:dd-MM-yyyy HHmm}";
    }

    /// <summary>
    /// The label goes left and the amount right, with at least one space between them, so a long
    /// label makes the line longer than the width. At 32 columns, "EFECTIVO ESPERADO EN GAVETA:"
    /// (28 chars) plus "$50.000" makes 36 chars.
    /// </summary>
    private static void Linea(System.Text.StringBuilder sb, string etiqueta, double monto, bool negrita = false)
    {
        string m = Plata(monto);
        sb.AppendLine(etiqueta + new string(' ', Math.Max(1, Ancho - etiqueta.Length - m.Length)) + m);
    }

    private static void Centrado(System.Text.StringBuilder sb, string texto)
    {
        // The text is truncated, then padded on the left only. With an odd remainder, the extra
        // column stays unprinted on the right.
        texto = Recortar(texto, Ancho);
        int pad = Math.Max(0, (Ancho - texto.Length) / 2);
        sb.AppendLine(new string(' ', pad) + texto);
    }

    /// <summary>
    /// Cuts the text to max chars with no ellipsis, so max must not be negative.
    /// </summary>
    private static string Recortar(string s, int max) => s.Length <= max ? s : s[..max];

    /// <summary>
    /// At least one dot, even when the two texts already fill or pass the width.
    /// </summary>
    private static string Puntos(int usado) => new string('.', Math.Max(1, Ancho - usado));

    /// <summary>
    /// Rounds to whole pesos. Math.Round(double) rounds halves to even, so 1890.5 prints "$1.890"
    /// and 1891.5 prints "$1.892".
    /// </summary>
    private static string Plata(double monto) => "$" + Math.Round(monto).ToString("N0", Clp);

    /// <summary>
    /// Whole quantities print without decimals through the long cast. Fractional ones print up to
    /// three decimals with a dot separator: 2.5 gives "2.5" and 1.23456 gives "1.235".
    /// </summary>
    private static string FormatoCantidad(double c) =>
        c != Math.Floor(c)
            ? c.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            : ((long)c).ToString();
}
