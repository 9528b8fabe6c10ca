using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// Lista de productos de un proveedor. Sale de la planilla del proveedor y queda guardada, para que
/// cuando llegue una factura de ese proveedor el código de barras venga solo y baste con la cantidad.
///
/// Las columnas de una planilla de proveedor no tienen orden fijo, así que se buscan por su encabezado:
/// la fila de encabezados es la que más puntaje junta entre las primeras 15, y de cada tipo (código,
/// descripción, código de barras, precio) se toma la primera columna que lo trae.
public static class ListasProveedor
{
    /// <summary>
    /// Higher scores mark code, description and barcode headers; a price header scores only 1, so a
    /// row of price-like words does not outrank a real header row.
    /// </summary>
    private static int Puntaje(string? h, out string tipo)
    {
        tipo = "";
        var n = PrototipoCompras.DescripcionNormal(h);
        if (n.Length == 0) return 0;
        // The barcode check must come before the code check, since a header such as "CODIGO DE
        // BARRA" also contains "COD" and would otherwise be taken as the product code.
        if (new[] { "EAN", "BARRA", "UPC", "GTIN" }.Any(n.Contains)) { tipo = "ean"; return 2; }
        // "REF" must match exactly: as a substring it would also catch words like "PREFERENCIA".
        if (new[] { "COD", "SKU", "REFERENCIA", "ITEM", "N PARTE", "NUMERO DE PARTE" }.Any(n.Contains) || n == "REF")
        {
            tipo = "codigo"; return 2;
        }
        if (new[] { "DESCRIP", "NOMBRE", "PRODUCTO", "DETALLE", "ARTICULO", "GLOSA" }.Any(n.Contains))
        {
            tipo = "descripcion"; return 2;
        }
        if (new[] { "PRECIO", "COSTO", "NETO", "VALOR" }.Any(n.Contains)) { tipo = "precio"; return 1; }
        return 0;
    }

    /// Lee la planilla de un proveedor: partiendo de la fila de encabezados, juntando síntomas de todas
    /// las columnas (ean, código, precio), no de una sola.
    public static Planilla Leer(string ruta)
    {
        var ext = Path.GetExtension(ruta);
        if (ext.Equals(".xls", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Ese es el formato antiguo de Excel (.xls). Ábrelo y guárdalo como .xlsx o .csv.");

        var hoja = XlsxLector.Leer(ruta).FirstOrDefault(h => h.Filas.Any(f => f.Any(c => (c ?? "").Trim().Length > 0)))
                   ?? throw new InvalidOperationException("La planilla está vacía.");

        var filaCab = 0;
        var mejor = -1;
        // Only the first 15 rows can be the header row. Because the comparison is strict, a tie
        // keeps the earlier row, and if no row scores anything the first row is used.
        for (var i = 0; i < Math.Min(15, hoja.Filas.Count); i++)
        {
            var puntaje = hoja.Filas[i].Sum(c => Puntaje(c, out _));
            if (puntaje > mejor) { mejor = puntaje; filaCab = i; }
        }

        var cabeceras = hoja.Filas[filaCab].Select(c => (c ?? "").Trim()).ToList();
        // Only the first pattern is compared. The result is the leftmost column whose header
        // scores as that type, or -1 if none does.
        var col = (String[] patrones) =>
        {
            for (var i = 0; i < cabeceras.Count; i++)
                if (Puntaje(cabeceras[i], out var tipo) > 0 && tipo == patrones[0]) return i;
            return -1;
        };
        var colCod = col(["codigo"]);
        var colDesc = col(["descripcion"]);
        var colEan = col(["ean"]);
        var colPrecio = col(["precio"]);

        var datos = hoja.Filas.Skip(filaCab + 1).ToList();
        // Data rows can be wider than the header row, so the headers are padded with empty names
        // until every column has one.
        var maxCols = Math.Max(cabeceras.Count, datos.Count == 0 ? 0 : datos.Max(f => f.Count));
        while (cabeceras.Count < maxCols) cabeceras.Add("");
        return new Planilla(cabeceras, datos, colCod, colDesc, colEan, colPrecio);
    }

    /// Texto normal de una celda. 7805606100654.0 es el 7805606100654, no el código de otro.
    private static string Celda(List<string> fila, int col)
    {
        if (col < 0 || col >= fila.Count) return "";
        var t = (fila[col] ?? "").Trim();
        // Spreadsheets often store barcodes as numbers, so "7805606100654.0" becomes
        // "7805606100654". Text such as "12A.0" is left unchanged.
        return t.EndsWith(".0") && t[..^2].All(char.IsDigit) ? t[..^2] : t;
    }

    /// De la planilla a una lista limpia: sin filas vacías, sin productos repetidos, con códigos de
    /// barras completos.
    public static List<Item> Items(Planilla p, int colCodigo, int colDescripcion, int colEan, int colPrecio)
    {
        var dic = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        foreach (var fila in p.Filas)
        {
            var item = new Item(
                Celda(fila, colCodigo), Celda(fila, colDescripcion), Celda(fila, colEan),
                XlsxLector.Numero(Celda(fila, colPrecio)) ?? 0);
            // A row needs a description and at least one of code or barcode. Other rows, such as
            // titles, totals and blank lines, are dropped.
            if (item.Descripcion.Length == 0 || (item.Codigo.Length == 0 && item.Ean.Length == 0)) continue;
            // A later row with the same key, compared without case, replaces the earlier one.
            dic[Clave(item.Codigo, item.Ean)] = item;
        }
        return dic.Values.ToList();
    }

    /// <summary>
    /// The code is the key whenever there is one. Only items without a code are keyed by barcode,
    /// and the "EAN:" prefix keeps those keys apart from codes.
    /// </summary>
    private static string Clave(string codigo, string ean) =>
        codigo.Length > 0 ? PrototipoCompras.CodigoNormal(codigo) : "EAN:" + ean;

    public sealed record Item(string Codigo, string Descripcion, string Ean, double Precio)
    {
        /// <summary>
        /// A price of zero or below shows as empty text, not as "$0".
        /// </summary>
        public string PrecioTexto => Precio > 0
            ? "$" + Precio.ToString("#,##0.##", PrototipoCompras.Cl)
            : "";
    }

    public sealed record Resumen(string Rut, string Proveedor, int Productos, string Actualizada, string Archivo)
    {
        public string FechaTexto =>
            DateTime.TryParse(Actualizada, out var f) ? f.ToString("dd-MM-yyyy HH:mm") : Actualizada;
    }

    /// Guarda la lista de un proveedor. Reemplaza la anterior entera y anota qué cambió: los productos
    /// que cambiaron, los que entran y los que ya no vienen. Los que ya no vienen se marcan como
    /// borrados, no se eliminan.
    public static (int nuevos, int actualizados, int quitados) Guardar(
        string rut, string proveedor, string archivo, IReadOnlyList<Item> items)
    {
        var r = PrototipoCompras.RutLimpio(rut);
        if (r.Length == 0) throw new InvalidOperationException("Elige el proveedor de la lista.");
        // An empty list is refused, so a bad spreadsheet cannot mark the supplier's whole list as
        // removed.
        if (items.Count == 0) throw new InvalidOperationException("La planilla no trae productos con código o código de barras.");

        using var cn = Db.Open();
        // Inserts, updates and removals are committed together, so an error partway leaves the
        // previous list as it was.
        using var tx = cn.BeginTransaction();

        var actuales = Db.Query(cn,
            "SELECT id, codigo, descripcion, ean, precio FROM proveedor_lista_productos WHERE proveedor_rut = $r AND IFNULL(borrado, 0) = 0",
            ("$r", r)).GroupBy(f => Clave(Convert.ToString(f["codigo"]) ?? "", Convert.ToString(f["ean"]) ?? ""),
            StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        var nuevos = 0;
        var cambiados = 0;
        var quedan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var it in items)
        {
            var clave = Clave(it.Codigo, it.Ean);
            quedan.Add(clave);
            // A key not yet in the stored list is a new product.
            if (!actuales.TryGetValue(clave, out var viejo))
            {
                Db.Execute(cn,
                    @"INSERT INTO proveedor_lista_productos (proveedor_rut, proveedor_nombre, codigo, descripcion, ean, precio, archivo, updated_at)
                                 VALUES ($r, $n, $c, $d, $e, $p, $a, datetime('now','localtime'))",
                    ("$r", r), ("$n", proveedor.Trim()), ("$c", it.Codigo), ("$d", it.Descripcion),
                    ("$e", it.Ean), ("$p", it.Precio), ("$a", archivo));
                nuevos++;
                continue;
            }

            // Only a real change in description, barcode or price counts as updated. A price
            // difference under 0.001 is treated as equal.
            if (Convert.ToString(viejo["descripcion"]) != it.Descripcion
                || Convert.ToString(viejo["ean"]) != it.Ean
                || Math.Abs(Convert.ToDouble(viejo["precio"]) - it.Precio) >= 0.001) cambiados++;

            // Every matched row is written anyway, so its file and timestamp show the latest
            // upload even when nothing changed.
            Db.Execute(cn,
                @"UPDATE proveedor_lista_productos SET proveedor_nombre = $n, codigo = $c, descripcion = $d, ean = $e, precio = $p, archivo = $a,
                                        updated_at = datetime('now','localtime') WHERE id = $id",
                ("$n", proveedor.Trim()), ("$c", it.Codigo), ("$d", it.Descripcion), ("$e", it.Ean),
                ("$p", it.Precio), ("$a", archivo), ("$id", viejo["id"]));
        }

        var quitados = 0;
        // Stored products missing from the new spreadsheet are only marked as removed, and the
        // count is the number of rows affected.
        foreach (var (clave, viejo) in actuales)
            if (!quedan.Contains(clave))
                quitados += Db.Execute(cn,
                    "UPDATE proveedor_lista_productos SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $id",
                    ("$id", viejo["id"]));

        tx.Commit();
        return (nuevos, cambiados, quitados);
    }

    public static List<Resumen> Listas()
    {
        using var cn = Db.Open();
        return Db.Query(cn,
                @"SELECT proveedor_rut, MAX(proveedor_nombre) AS nombre, COUNT(*) AS n, MAX(updated_at) AS fecha, MAX(archivo) AS archivo
                                FROM proveedor_lista_productos WHERE IFNULL(borrado, 0) = 0 GROUP BY proveedor_rut ORDER BY nombre COLLATE NOCASE")
            .Select(r => new Resumen(Convert.ToString(r["proveedor_rut"]) ?? "", Convert.ToString(r["nombre"]) ?? "",
                                     Convert.ToInt32(r["n"]), Convert.ToString(r["fecha"]) ?? "", Convert.ToString(r["archivo"]) ?? ""))
            .ToList();
    }

    /// La lista de un proveedor — para ver qué tienes cargado y recompararla.
    public static List<Item> De(string rut)
    {
        using var cn = Db.Open();
        return Leer(cn, rut);
    }

    private static List<Item> Leer(SqliteConnection cn, string rut) =>
        Db.Query(cn, "SELECT codigo, descripcion, ean, precio FROM proveedor_lista_productos WHERE proveedor_rut = $r AND IFNULL(borrado, 0) = 0 ORDER BY descripcion COLLATE NOCASE", ("$r", PrototipoCompras.RutLimpio(rut)))
            .Select(r => new Item(Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["descripcion"]) ?? "",
                                  Convert.ToString(r["ean"]) ?? "", Convert.ToDouble(r["precio"])))
            .ToList();

    /// Quita la lista de un proveedor entera.
    public static int Quitar(string rut)
    {
        using var cn = Db.Open();
        // Returns how many products were marked as removed; this is 0 when the supplier had no
        // active list.
        return Db.Execute(cn, "UPDATE proveedor_lista_productos SET borrado = 1, updated_at = datetime('now','localtime') WHERE proveedor_rut = $r AND IFNULL(borrado, 0) = 0", ("$r", PrototipoCompras.RutLimpio(rut)));
    }

    public static List<PrototipoCompras.Proveedor> ProveedoresConocidos()
    {
        using var cn = Db.Open();
        // Suppliers come from both the supplier table and past purchase invoices. Rows with an
        // empty name are dropped, and after the RUT is cleaned the first name per RUT is kept.
        return Db.Query(cn, @"SELECT rut, razon_social AS nombre FROM proveedores WHERE activo = 1 AND TRIM(rut) <> ''
                              UNION SELECT rut_proveedor, razon_social_prov FROM compras_factura WHERE TRIM(rut_proveedor) <> '' AND COALESCE(borrado, 0) = 0")
            .Select(r => new PrototipoCompras.Proveedor(PrototipoCompras.RutLimpio(Convert.ToString(r["rut"])), (Convert.ToString(r["nombre"]) ?? "").Trim()))
            .Where(p => p.Nombre.Length > 0)
            .GroupBy(p => p.Rut).Select(g => g.First())
            .OrderBy(p => p.Nombre, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// Planilla del proveedor ya leída y con sus columnas escogidas.
    public sealed record Planilla(List<string> Encabezados, List<List<string>> Filas,
                                 int ColCodigo, int ColDescripcion, int ColEan, int ColPrecio);

    /// La lista de un proveedor en memoria, para buscar sus productos por código, por descripción
    /// exacta o por una parecida.
    public sealed class Indice
    {
        private readonly List<Item> _items;
        private readonly Dictionary<string, Item> _porDescripcion = new();
        private readonly Dictionary<string, Item> _porCodigo = new();

        private Indice(List<Item> items)
        {
            _items = items;
            foreach (var it in items)
            {
                var desc = PrototipoCompras.DescripcionNormal(it.Descripcion);
                // Dos productos con la misma descripción: el código ya no dice cuál es.
                if (!_porDescripcion.TryAdd(desc, it)) _porDescripcion[desc] = it with { Codigo = "", Ean = "" };
                // With a repeated code, the later item wins.
                if (it.Codigo.Length > 0) _porCodigo[PrototipoCompras.CodigoNormal(it.Codigo)] = it;
            }
        }

        public static Indice Cargar(SqliteConnection cn, string rut) => new(Leer(cn, rut));

        public Item? Buscar(IEnumerable<string> codigos, string descripcion)
        {
            // Each given code is tried in order, and the first code found wins over any
            // description match.
            foreach (var c in codigos)
                if (_porCodigo.TryGetValue(PrototipoCompras.CodigoNormal(c), out var porCodigo)) return porCodigo;
            return _porDescripcion.TryGetValue(PrototipoCompras.DescripcionNormal(descripcion), out var porDesc)
                   && porDesc.Codigo.Length + porDesc.Ean.Length > 0
                ? porDesc
                : null;
        }

        public Item? Parecido(string descripcion)
        {
            if (_items.Count == 0) return null;
            // Each Id is the item's position in _items, so a ranked result maps straight back to
            // its item.
            var candidatos = _items.Select((it, n) => new ProductoSii { Id = n, Codigo = "", Nombre = it.Descripcion });
            foreach (var (producto, puntaje) in FacturaSiiParser.Rankear(descripcion, candidatos, 5))
            {
                // Stops at the first candidate under 0.75.
                if (puntaje < 0.75) break;
                // A close match is still rejected when its numbers or its variant differ, for
                // example another size.
                if (PrototipoCompras.NumerosCompatibles(descripcion, producto.Nombre)
                    && !PrototipoCompras.VariantesDistintas(descripcion, producto.Nombre))
                    return _items[(int)producto.Id];
            }
            return null;
        }
    }
}
