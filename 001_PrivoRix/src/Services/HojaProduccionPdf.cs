using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// "Hoja de producción" en PDF. (1) Los ingredientes de cada producto según su receta, ya
/// multiplicados por la cantidad, con las unidades "bonitas" (gramos y centilitros pasan a
/// kilos y litros al pasar de 1.000). (2) El total de ingredientes a sacar de bodega, con lo
/// que hay y lo que falta. (3) Lo que hay que producir, por hora de salida si las entregas
/// llevan hora. (4) Para quién va cada cosa. (5) El costo por cliente y consolidado. Al final,
/// espacio para las observaciones y para las dos firmas.
/// </summary>
public static class HojaProduccionPdf
{
    private const string Negro = "#111111", Gris = "#6b7280", Borde = "#cbd5e1", Cabecera = "#eeeeee",
        Suave = "#f7f7f7", Banda = "#e6e6e6", Rojo = "#c62828", Azul = "#0063b1";
    /// <summary>
    /// These are page coordinates in points. The printable width W is 566 − 46 = 520.
    /// </summary>
    private const double X0 = 46, X1 = 566, W = X1 - X0, YTope = 748;

    /// <summary>
    /// Una línea para mostrar y calcular: lo que se pide o lo que se produjo de un producto.
    /// </summary>
    public sealed record Linea(long ProductoId, string Nombre, double Cantidad, string Unidad);

    /// <summary>
    /// Una porción de una venta: para quién va, qué producto, cuánto, a qué hora hay que
    /// entregarla y con qué código de control.
    /// </summary>
    public sealed record Reparto(string Cliente, string Producto, double Cantidad, string Unidad,
        long ProductoId = 0, string Hora = "", string Codigo = "");

    /// <summary>
    /// Imprime la hoja de una orden de producción y devuelve la ruta del PDF.
    /// </summary>
    public static string GenerarOrden(long ordenId) => ConstruirOrden(ordenId) is var (pdf, numero, para)
        ? pdf.Guardar(Carpetas.RutaLibre($"Hoja de produccion N {numero} {para}", ".pdf"))
        : "";

    /// <summary>
    /// Arma la hoja de una orden: el número, el cliente, lo pedido o lo producido según cómo
    /// quedó la orden, las observaciones, la hora de entrega y el código de control.
    /// </summary>
    public static (Pdf Pdf, long Numero, string Para) ConstruirOrden(long ordenId)
    {
        using var cn = Db.Open();
        var o = Db.Query(cn, @"SELECT o.*, IFNULL(c.razon_social, '') AS cliente FROM produccion_ordenes o
                                 LEFT JOIN clientes c ON c.id = o.cliente_id WHERE o.id = $id", ("$id", ordenId))
            .FirstOrDefault() ?? throw new InvalidOperationException("La orden no existe.");
        var estado = (string)o["estado"];
        if (estado == "ANULADO")
            throw new InvalidOperationException($"La orden N° {o["numero"]} está anulada.");

        // Pending orders print what was ordered; finished ones print what was produced. Lines
        // whose chosen quantity is 0 or less are dropped, so a finished order that produced
        // nothing fails in Construir with "No hay productos para imprimir."
        var pendiente = estado == "PENDIENTE";
        var lineas = ProduccionService.LineasOrden(cn, ordenId)
            .Select(l => new Linea(l.ProductoId, l.Nombre, pendiente ? l.CantidadPedida : l.CantidadProducida, l.Unidad))
            .Where(l => l.Cantidad > 0)
            .ToList();

        // If the date does not parse, fecha keeps default(DateTime), and the header prints that
        // value instead of failing.
        DateTime.TryParse(Convert.ToString(o["fecha"]), CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var fecha);
        var cliente = (string)o["cliente"];
        var para = cliente.Length > 0 ? cliente : "Local (stock propio)";
        var numero = Convert.ToInt64(o["numero"]);
        var sucursal = Convert.ToInt64(o["sucursal_id"]);

        // Las observaciones técnicas ("Generada desde …") no salen impresas.
        var observaciones = Convert.ToString(o["observaciones"]) ?? "";
        // The match is an ordinal, case-sensitive prefix match. Only notes beginning exactly with
        // "Generada desde" are blanked.
        if (observaciones.StartsWith("Generada desde", StringComparison.Ordinal))
            observaciones = "";
        var hora = o.TryGetValue("hora_entrega", out var h) ? Convert.ToString(h) ?? "" : "";
        var codigo = ProduccionService.CodigoControl(cn, ordenId);
        // The barcode and QR are drawn only while the industry mode is active. An empty string
        // skips them in Encabezado.
        var barra = Session.IndustriaActiva() ? $"OP-{numero}" : "";
        return (Construir(cn, $"Orden N° {numero}", fecha, para, pendiente ? "PENDIENTE" : "TERMINADA",
            lineas, observaciones, sucursal > 0 ? sucursal : Session.SucursalId,
            RepartoDe(para, lineas, hora, codigo), hora, codigo, barra), numero, para);
    }

    /// <summary>
    /// Todas las líneas para un mismo destino, con la misma hora de entrega y código.
    /// </summary>
    public static List<Reparto> RepartoDe(string para, IEnumerable<Linea> lineas,
        string hora = "", string codigo = "")
        => lineas.Select(l => new Reparto(para, l.Nombre, l.Cantidad, l.Unidad, l.ProductoId, hora, codigo)).ToList();

    /// <summary>
    /// Imprime la hoja de una venta, con el reparto por cliente si lo hay, y devuelve la ruta del PDF.
    /// </summary>
    public static string Generar(string titulo, DateTime fecha, string para,
        IReadOnlyList<Linea> lineas, string observaciones,
        IReadOnlyList<Reparto>? reparto = null, string hora = "")
    {
        using var cn = Db.Open();
        // A sale prints with no state, code or barcode, using the session's branch.
        return Construir(cn, titulo, fecha, para, "", lineas, observaciones, Session.SucursalId, reparto, hora)
            .Guardar(Carpetas.RutaLibre($"Hoja de produccion {titulo} {fecha:dd-MM-yyyy}", ".pdf"));
    }

    /// <summary>
    /// ¿La hoja se arma por horario? Sí cuando las porciones llevan hora de entrega y hay más
    /// de una combinación de cliente y hora.
    /// </summary>
    public static bool EsPorHora(IReadOnlyList<Reparto>? reparto)
        => reparto?.Any(r => r.Hora.Length > 0) == true
            && reparto.Select(r => (r.Cliente, r.Hora)).Distinct().Count() > 1;

    /// <summary>
    /// Arma la hoja: ingredientes por producto, total de ingredientes, total a producir, para
    /// quién va, costo por cliente y consolidado, observaciones y firmas.
    /// </summary>
    public static Pdf Construir(SqliteConnection cn, string titulo, DateTime fecha, string para,
        string estado, IReadOnlyList<Linea> lineas, string observaciones, long sucursalId,
        IReadOnlyList<Reparto>? reparto = null, string hora = "", string codigo = "", string barra = "")
    {
        // This is evaluated before the empty-lines check. It is true only when some portion
        // carries an hour and there are at least two distinct (client, hour) pairs. A single
        // client with a single hour still gets the plain layout of sections 3 and 4.
        var porHorario = EsPorHora(reparto);
        if (lineas.Count == 0) throw new InvalidOperationException("No hay productos para imprimir.");
        var emp = Db.Query(cn, "SELECT * FROM config_empresa WHERE id = 1").FirstOrDefault()
            ?? new Dictionary<string, object?>();
        // A missing column, or a non-text column, becomes an empty string. With no company row,
        // both name lookups are empty.
        string Emp(string col) => (emp.GetValueOrDefault(col) as string ?? "").Trim();

        var pdf = new Pdf();
        double y = 0;
        var pagina = 1;
        void Encabezado()
        {
            // Every page restarts its layout at y = 40.
            y = 40;
            pdf.Texto(X0, y, Emp("nombre_fantasia").Length > 0 ? Emp("nombre_fantasia") : Emp("nombre"),
                12, true, Negro);
            pdf.Texto(X1, y, "HOJA DE PRODUCCIÓN", 14, true, Negro, 2);
            y += 20;
            pdf.Texto(X0, y, $"{titulo} · {fecha:dd-MM-yyyy}" + (hora.Length > 0 ? " · Entrega " + hora : ""),
                10.5, true, Azul);
            pdf.Texto(X1, y, "Para: " + para + (estado.Length > 0 ? " · " + estado : ""), 9.5, false, Gris, 2);
            if (codigo.Length > 0)
            {
                y += 13;
                pdf.Texto(X1, y, "Código de control " + codigo, 7.5, false, Gris, 2);
            }
            y += 16;

            // El código de barras y el QR con el número de orden, solo en la página 1.
            if (barra.Length > 0 && pagina == 1)
            {
                CodigoQr.Dibujar(pdf, barra, X1 - 66, y - 6, 66);
                Code128.Dibujar(pdf, barra, X0 + 258, y + 10, 190, 24);
                pdf.Texto(X0, y + 14, "Escanea el código de barras o el QR en la Planta",
                    8, false, Gris);
                pdf.Texto(X0, y + 25, "para abrir la ficha de esta orden.", 8, false, Gris);
                y += 64;
            }
            pdf.Linea(X0, y, X1, y, Negro, 1.0);
            y += 12;
        }
        // El pie con el número de página y la fecha de impresión.
        void Pie()
        {
            pdf.Texto((X0 + X1) / 2, 770, $"Hoja de producción · {titulo}" + (codigo.Length > 0 ? " · control " + codigo : "")
                + $" · página {pagina} · impresa {DateTime.Now:dd-MM-yyyy HH:mm}", 7.2, false, Gris, 1);
        }
        void Saltar(double alto)
        {
            // This is the only page-break point. A block that would end past YTope (748) moves to
            // a new page. The footer is drawn first, at y = 770 below YTope, so it belongs to the
            // page being closed. The page counter is raised before Encabezado runs, which keeps
            // the QR and barcode on page 1 only.
            if (y + alto <= YTope) return;
            Pie();
            pdf.NuevaPagina();
            pagina++;
            Encabezado();
        }
        void Titulo(string t)
        {
            Saltar(40);
            pdf.Texto(X0, y, t, 12, true, Negro);
            y += 20;
        }
        void Casilla(double x, double yy) => pdf.Rect(x, yy, 10, 10, null, Negro, 0.8);
        void Encabezados((string Nombre, double X, int Alinear)[] cols)
        {
            pdf.Rect(X0, y, W, 18, Cabecera);
            foreach (var (nombre, cx, al) in cols) pdf.Texto(cx, y + 4, nombre, 8.5, true, Negro, al);
            y += 20;
        }
        // Lo que hay que producir de cada producto, con una casilla para marcarlo.
        void Filas(IEnumerable<(string Nombre, double Cantidad, string Unidad)> filas, double tamano)
        {
            Encabezados([("Producto", X0 + 8, 0), ("Cantidad", X1 - 110, 2), ("Listo", X1 - 22, 1)]);
            var zebra = false;
            foreach (var f in filas)
            {
                Saltar(20);
                // Alternating rows get a light band. The toggle is local to each table, so every
                // table starts unshaded.
                if (zebra) pdf.Rect(X0, y - 3, W, 19, Suave);
                zebra = !zebra;
                pdf.Texto(X0 + 8, y + 1, f.Nombre, tamano, true, Negro);
                pdf.Texto(X1 - 110, y + 1, (Num(f.Cantidad) + " " + f.Unidad).Trim(), tamano, true, Negro, 2);
                Casilla(X1 - 27, y + 1);
                y += 19;
            }
        }
        // Lo que se lleva un cliente: cada producto con su cantidad y una casilla para marcarlo.
        void Tanda(string cliente, List<Reparto> filas, string colorTitulo, double sangria)
        {
            // Juntar por producto: cada producto del cliente se imprime en una sola línea.
            var agr = filas.GroupBy(r => (r.ProductoId, r.Producto, r.Unidad))
                .Select(g => new Reparto(cliente, g.Key.Producto, g.Sum(r => r.Cantidad), g.Key.Unidad, g.Key.ProductoId))
                .ToList();
            // This reserves room for the band plus up to four rows, so a client's title is never
            // left alone at the bottom of a page. Longer lists still break row by row through
            // Saltar(18).
            Saltar(26 + 18 * Math.Min(agr.Count, 4));
            pdf.Rect(X0 + sangria, y, W - sangria, 20, sangria > 0 ? Suave : Banda);
            pdf.Texto(X0 + sangria + 8, y + 4, cliente, 10.5, true, colorTitulo);
            var codigos = string.Join(", ", filas.Select(r => r.Codigo).Where(c => c.Length > 0).Distinct());
            pdf.Texto(X1 - 8, y + 5, (codigos.Length > 0 ? codigos + " · " : "")
                + (agr.Count == 1 ? "1 producto" : $"{agr.Count} productos"), 8, false, Gris, 2);
            y += 24;

            foreach (var a in agr)
            {
                Saltar(18);
                pdf.Texto(X0 + sangria + 22, y, a.Producto, 10.5, false, Negro);
                pdf.Texto(X1 - 110, y, (Num(a.Cantidad) + " " + a.Unidad).Trim(), 10.5, true, Negro, 2);
                Casilla(X1 - 27, y);
                pdf.Linea(X0 + sangria + 16, y + 14, X1, y + 14, Borde, 0.4);
                y += 18;
            }
            y += 6;
        }
        // Las líneas de un reparto que vienen sin el identificador del producto se reconocen por el nombre.
        Reparto Completo(Reparto r) => r.ProductoId > 0 ? r
            : r with { ProductoId = lineas.FirstOrDefault(l => l.Nombre == r.Producto)?.ProductoId ?? 0 };

        Encabezado();

        // 1. La receta de cada producto, multiplicada por la cantidad a producir.
        Titulo("1. Ingredientes por producto");
        pdf.Texto(X0, y - 4, "La receta de cada producto ya multiplicada por la cantidad a producir. Marca cada ingrediente al pesarlo.", 8.5, false, Gris);
        y += 10;
        var sinReceta = new List<string>();
        foreach (var linea in lineas)
        {
            var receta = ProduccionService.RecetaActiva(cn, linea.ProductoId);
            if (receta is null)
            {
                sinReceta.Add(linea.Nombre);
                continue;
            }
            var insumos = ProduccionService.Insumos(cn, receta.Value);
            var rinde = ProduccionService.Rinde(cn, receta.Value);
            // The same rule applies here: a product's band moves together with its first
            // ingredients, up to four.
            Saltar(26 + 18 * Math.Min(insumos.Count, 4));
            pdf.Rect(X0, y, W, 20, Banda);
            pdf.Texto(X0 + 8, y + 4, $"{linea.Nombre} · {Num(linea.Cantidad)} {linea.Unidad}".Trim(), 10.5, true, Azul);
            pdf.Texto(X1 - 8, y + 5, ("receta: rinde " + Num(rinde) + " " + linea.Unidad).Trim(), 8, false, Gris, 2);
            y += 24;
            foreach (var insumo in insumos)
            {
                Saltar(18);
                // This scales the recipe to the quantity ordered: quantity per recipe × quantity
                // to produce ÷ yield. For example, 200 g of flour in a recipe that yields 10, for
                // 25 units, gives 200 × 25 / 10 = 500 g.
                var (cant, uni) = Legible(insumo.CantidadReceta * linea.Cantidad / rinde, insumo.UnidadReceta);
                pdf.Texto(X0 + 22, y, insumo.Nombre, 10.5, false, Negro);
                pdf.Texto(X1 - 110, y, (Num(cant) + " " + uni).Trim(), 10.5, true, Negro, 2);
                Casilla(X1 - 27, y);
                pdf.Linea(X0 + 16, y + 14, X1, y + 14, Borde, 0.4);
                y += 18;
            }
            y += 8;
        }
        if (sinReceta.Count > 0)
        {
            Saltar(16);
            pdf.Texto(X0, y, "Sin receta (no se calculan ingredientes): " + string.Join(", ", sinReceta),
                8.5, false, Rojo);
            y += 16;
        }
        y += 6;

        // 2. Lo que hay que sacar de bodega para hacer todo y cuánto hay.
        var faltantes = ProduccionService.InsumosPara(cn,
            lineas.Select(l => (l.ProductoId, l.Cantidad)).ToList(), sucursalId, out _);
        if (faltantes.Count > 0)
        {
            // Stock and shortfall columns are hidden only for finished orders. Sales pass an empty
            // state, so they always show them.
            var conSaldo = estado != "TERMINADA";
            Titulo("2. Total de ingredientes (para sacar de bodega)");
            if (conSaldo)
                Encabezados([("Ingrediente", X0 + 8, 0), ("Total", X1 - 230, 2), ("En bodega", X1 - 130, 2), ("Falta", X1 - 50, 2)]);
            else
                Encabezados([("Ingrediente", X0 + 8, 0), ("Total", X1 - 230, 2)]);
            var zebra = false;
            foreach (var i in faltantes)
            {
                Saltar(18);
                if (zebra) pdf.Rect(X0, y - 3, W, 17, Suave);
                zebra = !zebra;
                var (cant, uni) = Legible(i.Necesario, i.Unidad);
                pdf.Texto(X0 + 8, y, i.Nombre, 10, false, Negro);
                pdf.Texto(X1 - 230, y, (Num(cant) + " " + uni).Trim(), 10, true, Negro, 2);
                if (!conSaldo) { y += 17; continue; }
                pdf.Texto(X1 - 130, y, i.ControlaStock ? (Num(i.Stock) + " " + i.Unidad).Trim() : "—",
                    10, false, Gris, 2);
                pdf.Texto(X1 - 50, y, i.Falta ? (Num(i.Faltante) + " " + i.Unidad).Trim() : "—",
                    10, i.Falta, i.Falta ? Rojo : Gris, 2);
                y += 17;
            }
            y += 4;
            if (conSaldo)
            {
                Saltar(14);
                pdf.Texto(X0, y, "Lo que falta es solo un aviso: se puede producir igual.", 8, false, Gris);
                y += 14;
            }
            y += 10;
        }

        // 3. Por cada hora de entrega, lo que hay que producir para esa salida, y después el
        //    total del día. Sin horas queda un solo total.
        var horas = porHorario
            ? reparto!.Select(r => r.Hora).Distinct()
                      .OrderBy(ProduccionService.ClaveHora, StringComparer.Ordinal).ToList()
            : [];
        string Salida(string et) => et.Length > 0 ? "Salida " + et : "Sin hora de entrega";

        if (porHorario)
        {
            Titulo("3. Total a producir por hora de salida");
            pdf.Texto(X0, y - 4, "Lo que tiene que estar listo para cada salida, en el orden del día. Marca cada producto al terminarlo.", 8.5, false, Gris);
            y += 10;
            foreach (var h in horas)
            {
                // The sum is grouped by product id, name and unit together. The same product in
                // two different units yields two rows.
                var tanda = reparto!.Where(r => r.Hora == h).ToList();
                var producir = tanda.GroupBy(r => (r.ProductoId, r.Producto, r.Unidad))
                    .Select(g => (g.Key.Producto, Cantidad: g.Sum(r => r.Cantidad), g.Key.Unidad))
                    .Where(p => p.Cantidad > 0)
                    .OrderBy(p => p.Producto, StringComparer.CurrentCulture)
                    .ToList();
                // An hour whose products all sum to 0 or less gets no block here, but it still
                // counts toward the "N salidas" total.
                if (producir.Count == 0)
                    continue;

                var destinos = tanda.Select(r => r.Cliente).Distinct().ToList();
                Saltar(48 + 19 * Math.Min(producir.Count, 3));
                pdf.Rect(X0, y, W, 20, Banda);
                pdf.Texto(X0 + 8, y + 4, Salida(h), 10.5, true, Azul);
                // Los nombres se acortan hasta caber; si se cortaron, terminan en "…".
                var nombres = string.Join(", ", destinos);
                // This drops two characters at a time until the client list measures at most 370
                // points at size 8, or until four characters or fewer remain. The ellipsis is
                // added only if the text was actually cut, so a list that fits is printed
                // unchanged.
                while (nombres.Length > 4 && pdf.Medir(nombres, 8) > 370)
                    nombres = nombres[..^2];
                // Trailing commas and spaces left by the cut are removed before "…" is appended,
                // so the list never ends in ", …".
                if (nombres != string.Join(", ", destinos)) nombres = nombres.TrimEnd(',', ' ') + "…";
                pdf.Texto(X1 - 8, y + 5, nombres, 8, false, Gris, 2);
                y += 24;
                Filas(producir, 10.5);
                y += 8;
            }
            // Y todo el día junto.
            Saltar(48 + 19 * Math.Min(lineas.Count, 3));
            pdf.Rect(X0, y, W, 20, Banda);
            pdf.Texto(X0 + 8, y + 4, "Total del día", 10.5, true, Negro);
            pdf.Texto(X1 - 8, y + 5, horas.Count == 1 ? "1 salida" : $"{horas.Count} salidas", 8, false, Gris, 2);
            y += 24;
            Filas(lineas.Select(l => (l.Nombre, l.Cantidad, l.Unidad)), 11);
            y += 10;
        }
        else
        {
            Titulo("3. Total a producir");
            Filas(lineas.Select(l => (l.Nombre, l.Cantidad, l.Unidad)), 11);
            y += 10;
        }

        // 4. Lo que cada uno se lleva: por hora de entrega y dentro de cada hora, por cliente.
        //    Sin horas, solo por cliente. El stock propio va primero.
        IEnumerable<IGrouping<string, Reparto>> PorCliente(IEnumerable<Reparto> r)
            => r.GroupBy(x => x.Cliente).OrderBy(ev => ev.Key == "Local (stock propio)" ? 0 : 1)
                .ThenBy(ex => ex.Key, StringComparer.CurrentCulture);
        if (reparto is { Count: > 0 } && porHorario)
        {
            Titulo("4. Para quién va (por hora de salida y cliente)");
            pdf.Texto(X0, y - 4, "En el orden de despacho: separa lo de cada cliente y marca cuando esté listo para salir.", 8.5, false, Gris);
            y += 10;
            foreach (var h in horas)
            {
                // Zero and negative portions are filtered out here, so an hour with nothing to
                // hand out is skipped entirely.
                var tanda = reparto.Where(r => r.Hora == h && r.Cantidad > 0).ToList();
                if (tanda.Count == 0) continue;
                Saltar(54);
                pdf.Rect(X0, y, W, 20, Banda);
                pdf.Texto(X0 + 8, y + 4, Salida(h), 10.5, true, Azul);
                var destinos = tanda.Select(r => r.Cliente).Distinct().Count();
                pdf.Texto(X1 - 8, y + 5, destinos == 1 ? "1 despacho" : $"{destinos} despachos",
                    8, false, Gris, 2);
                y += 24;
                foreach (var g in PorCliente(tanda))
                    Tanda(g.Key, [.. g], Negro, 12);
                y += 4;
            }
        }
        else if (reparto is { Count: > 0 })
        {
            Titulo("4. Para quién va (reparto por cliente)");
            pdf.Texto(X0, y - 4, "Separa lo de cada cliente y marca cuando esté listo para despacho.", 8.5, false, Gris);
            y += 10;
            foreach (var g in PorCliente(reparto))
                Tanda(g.Key, [.. g], Azul, 0);
            y += 2;
        }

        // 5. Lo que vale esta producción, por cliente y en total, según la receta de cada
        //    producto (o su costo en el maestro), con el IVA aparte.
        var iva = Convert.ToDouble(emp.GetValueOrDefault("iva") ?? 0.19);
        // A missing VAT value, or one that is zero or negative, falls back to 0.19. With 0.19, a
        // net cost of 1.000 shows 190 of VAT and 1.190 with VAT.
        if (iva <= 0) iva = 0.19;
        var costoUnit = new Dictionary<long, double>();
        // Unit cost is cached per product id. A product with an active recipe takes the recipe's
        // unit cost; otherwise it takes the master's net cost. Id 0 always costs 0 and queries
        // nothing.
        double CostoU(long productoId)
        {
            if (costoUnit.TryGetValue(productoId, out var c)) return c;
            long? id = productoId > 0 ? ProduccionService.RecetaActiva(cn, productoId) : null;
            c = id.HasValue ? ProduccionService.CostoUnidad(cn, id.Value)
              : productoId > 0 ? ProduccionService.CostoNeto(cn, productoId) : 0;
            return costoUnit[productoId] = c;
        }
        // Without a split, section 5 costs every line as if it all goes to the sheet's single
        // destination.
        IReadOnlyList<Reparto> base5 = reparto is null || reparto.Count == 0 ? RepartoDe(para, lineas) : reparto;
        var porCosto = base5.Select(Completo).ToList();
        const double cxCant = X1 - 300, cxUnit = X1 - 210, cxNeto = X1 - 110, cxIva = X1 - 8;
        void CabeceraCosto(string primera) => Encabezados([(primera, X0 + 8, 0), ("Cantidad", cxCant, 2),
            ("Costo unit. neto", cxUnit, 2), ("Costo neto", cxNeto, 2), ("Costo c/IVA", cxIva, 2)]);
        double Subtotal(Reparto r) => r.Cantidad * CostoU(r.ProductoId);
        (string Nombre, string Unidad, double Cantidad, double Unit) Consolidado(
            IGrouping<(long, string, string), Reparto> g)
            => (g.Key.Item2, g.Key.Item3, g.Sum(r => r.Cantidad), CostoU(g.Key.Item1));

        Titulo("5. Costo de producción por cliente");
        pdf.Texto(X0, y - 4, $"Costo de los ingredientes según la receta (costo neto de bodega). Con IVA = neto + {iva * 100:0.#}%.", 8.5, false, Gris);
        y += 10;
        foreach (var g in PorCliente(porCosto))
        {
            // A client's hours appear next to the name only when there are two or more.
            var horasCli = g.Select(r => r.Hora).Where(h => h.Length > 0).Distinct()
                .OrderBy(h => h, StringComparer.Ordinal).ToList();
            var filas = g.GroupBy(r => (r.ProductoId, r.Producto, r.Unidad))
                .Select(x => new Reparto(g.Key, x.Key.Producto, x.Sum(r => r.Cantidad), x.Key.Unidad, x.Key.ProductoId))
                .ToList();
            // The client total is net. The with-VAT figure is always derived as total × (1 + iva).
            var total = filas.Sum(Subtotal);
            Saltar(46 + 18 * Math.Min(filas.Count, 4));
            pdf.Rect(X0, y, W, 20, Banda);
            pdf.Texto(X0 + 8, y + 4, g.Key, 10.5, true, Azul);
            if (horasCli.Count > 1)
                pdf.Texto(X0 + 14 + pdf.Medir(g.Key, 10.5, true), y + 5, "(" + string.Join(" · ", horasCli) + ")", 8, false, Gris);
            pdf.Texto(X1 - 8, y + 5, "Neto " + Peso(total) + " · c/IVA " + Peso(total * (1 + iva)), 8.5, true, Negro, 2);
            y += 24;
            CabeceraCosto("Producto");
            var zebra = false;
            foreach (var p in filas)
            {
                Saltar(18);
                if (zebra) pdf.Rect(X0, y - 3, W, 17, Suave);
                zebra = !zebra;
                var unit = CostoU(p.ProductoId);
                pdf.Texto(X0 + 8, y, p.Producto, 9.5, false, Negro);
                pdf.Texto(cxCant, y, (Num(p.Cantidad) + " " + p.Unidad).Trim(), 9.5, false, Negro, 2);
                pdf.Texto(cxUnit, y, unit > 0 ? Peso(unit, 1) : "—", 9.5, false, Gris, 2);
                pdf.Texto(cxNeto, y, Peso(p.Cantidad * unit), 9.5, false, Negro, 2);
                pdf.Texto(cxIva, y, Peso(p.Cantidad * unit * (1 + iva)), 9.5, false, Negro, 2);
                y += 17;
            }
            Saltar(18);
            pdf.Linea(X0, y - 2, X1, y - 2, Borde, 0.6);
            pdf.Texto(X0 + 8, y + 1, "Subtotal " + g.Key, 9.5, true, Negro);
            pdf.Texto(cxNeto, y + 1, Peso(total), 9.5, true, Negro, 2);
            pdf.Texto(cxIva, y + 1, Peso(total * (1 + iva)), 9.5, true, Negro, 2);
            y += 26;
        }
        // Y el total de la producción.
        var consolidado = porCosto.GroupBy(r => (r.ProductoId, r.Producto, r.Unidad))
            .Select(Consolidado).OrderBy(p => p.Nombre, StringComparer.CurrentCulture).ToList();
        // Each product's quantity across all destinations is multiplied by its cached unit cost.
        // For example, 30 units at 450 give 13.500 net.
        var valor = consolidado.Sum(p => p.Cantidad * p.Unit);
        Saltar(70 + 17 * Math.Min(consolidado.Count, 4));
        pdf.Rect(X0, y, W, 20, Banda);
        pdf.Texto(X0 + 8, y + 4, "Consolidado", 10.5, true, Azul);
        var clientes = porCosto.Select(r => r.Cliente).Distinct().Count();
        pdf.Texto(X1 - 8, y + 5, clientes == 1 ? "1 destino" : $"{clientes} destinos", 8, false, Gris, 2);
        y += 24;
        CabeceraCosto("Producto");
        var zb = false;
        foreach (var p in consolidado)
        {
            Saltar(18);
            if (zb) pdf.Rect(X0, y - 3, W, 17, Suave);
            zb = !zb;
            pdf.Texto(X0 + 8, y, p.Nombre, 9.5, false, Negro);
            pdf.Texto(cxCant, y, (Num(p.Cantidad) + " " + p.Unidad).Trim(), 9.5, false, Negro, 2);
            pdf.Texto(cxUnit, y, p.Unit > 0 ? Peso(p.Unit, 1) : "—", 9.5, false, Gris, 2);
            pdf.Texto(cxNeto, y, Peso(p.Cantidad * p.Unit), 9.5, false, Negro, 2);
            pdf.Texto(cxIva, y, Peso(p.Cantidad * p.Unit * (1 + iva)), 9.5, false, Negro, 2);
            y += 17;
        }
        Saltar(58);
        pdf.Linea(X0, y - 2, X1, y - 2, Negro, 0.8);
        y += 2;
        // The three lines are net, VAT alone, and total with VAT. Only the last one is bold and
        // larger.
        foreach (var (t, v, neg) in new[] {("Total costo neto", valor, false), ($"IVA {iva * 100:0.#}%", valor * iva, false),
            ("Total costo con IVA", valor * (1 + iva), true)})
        {
            pdf.Texto(cxNeto, y, t, neg ? 10.5 : 9.5, neg, Negro, 2);
            pdf.Texto(cxIva, y, Peso(v), neg ? 10.5 : 9.5, neg, Negro, 2);
            y += neg ? 18 : 15;
        }
        // Any product whose unit cost is 0 or negative contributes $0, and this notice flags it.
        if (consolidado.Any(p => p.Unit <= 0))
        {
            Saltar(14);
            pdf.Texto(X0, y, "Productos sin costo (sin receta ni costo en el maestro) suman $0: revisa su receta.",
                8, false, Rojo);
            y += 14;
        }
        y += 8;

        // Ninety points are reserved so that the notes heading is not left alone at the bottom
        // of a page.
        Saltar(90);
        y += 8;
        pdf.Texto(X0, y, "Observaciones:", 9, true, Negro);
        var yEsc = y + 14;
        foreach (var sl in pdf.Envolver(observaciones.Trim(), W, 9))
        {
            y = yEsc - 14; Saltar(26); yEsc = y + 14;
            pdf.Texto(X0, yEsc, sl, 9, false, Negro); yEsc += 12;
        }

        // The ruled lines start below whichever is lower: the wrapped notes, or one empty line
        // when there are no notes.
        y = Math.Max(yEsc, y + 14);
        Saltar(78);
        for (var i = 0; i < 2; i++) { pdf.Linea(X0, y + 12, X1, y + 12, Borde, 0.6); y += 18; }
        y += 26;
        pdf.Linea(X0, y, X0 + 220, y, Negro, 0.8);
        pdf.Linea(X0 + 300, y, X1, y, Negro, 0.8);
        pdf.Texto(X0 + 110, y + 4, "Preparó", 8.5, false, Gris, 1);
        pdf.Texto(X0 + 410, y + 4, "Revisó", 8.5, false, Gris, 1);

        Pie();
        return pdf;
    }

    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Lleva los gramos y los centilitros a kilos y litros al pasar de 1.000 ("14,832 kg" en
    /// vez de "14832 g"), y los kilos y litros por debajo de 1 a gramos y mililitros. En
    /// cualquier otro caso deja iguales la cantidad y la unidad.
    /// </summary>
    public static (double Cantidad, string Unidad) Legible(double cantidad, string unidad)
    {
        switch ((unidad ?? "").Trim().ToLowerInvariant())
        {
            // Grams become kilos from 1.000 upward, for example 14832 g becomes 14,832 kg, and
            // exactly 1000 g becomes 1 kg. "cc" is treated like ml.
            case "gr" or "g" when cantidad >= 1000:
                return (cantidad / 1000, "kg");
            case "ml" or "cc" when cantidad >= 1000:
                return (cantidad / 1000, "lt");
            // Only kilos strictly between 0 and 1 become grams, for example 0,25 kg becomes 250 g.
            // Zero and negative amounts keep their unit.
            case "kg" when cantidad > 0 && cantidad < 1:
                return (cantidad * 1000, "g");
            case "lt" or "l" when cantidad > 0 && cantidad < 1:
                return (cantidad * 1000, "ml");
        }
        // Unknown units, and amounts outside these ranges, pass through unchanged. A null unit
        // becomes an empty string.
        return (cantidad, unidad ?? "");
    }

    /// <summary>
    /// This uses Chilean formatting: a dot for thousands, a comma for decimals, and at most three
    /// decimals. For example, 1234.5 prints as "1.234,5".
    /// </summary>
    private static string Num(double n) => n.ToString("#,##0.###", Cl);
    /// <summary>
    /// Amounts are rounded before formatting: 1234.56 prints as "$1.235", or as "$1.234,6" with one
    /// decimal.
    /// </summary>
    private static string Peso(double n, int decimales = 0)
        => "$" + Math.Round(n, decimales).ToString(decimales == 0 ? "#,##0" : "#,##0.#", Cl);
}
