/*
 * Exports active products with their detallista price and each active price list's prices to a
 * spreadsheet, and reads an edited copy of that sheet back. Leer finds the header row, matches
 * columns to the detallista price and to price lists by normalized name, and matches rows to
 * products by code. It returns a Borrador holding only the differences and writes nothing. Aplicar
 * then writes a reviewed Borrador in one transaction and records an audit entry. Plano is the
 * shared normalizer that lets exported titles such as "Precio Detallista" be recognised again on
 * import.
 */
using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

/// Actualización masiva de precios con Excel: «Exportar precios» vuelca los productos activos
/// y las listas activas; la misma planilla (editada) vuelve a entrar como una sola columna.
public static class PreciosExcelService
{
    /// <summary>
    /// Lowercases the text, splits accented letters into base letter plus mark (FormD), then keeps
    /// only letters and digits that are not marks. So "Código" becomes "codigo" and "Precio
    /// Detallista" becomes "preciodetallista". Null yields "".
    /// </summary>
    private static string Plano(string s)
    {
        var n = (s ?? "").Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder();
        foreach (var c in n)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark
                && char.IsLetterOrDigit(c))
                sb.Append(c);
        return sb.ToString();
    }

    private static string TituloLista(string nombre) => "Precio " + nombre;

    // ════════════════════════════ EXPORTAR ════════════════════════════

    public static (bool ok, string mensaje) Exportar()
    {
        using var cn = Db.Open();
        var listas = ListasPrecioService.Listas(cn, soloActivas: true);
        // Each list's prices are loaded once, keyed by list id, so the row projection below only
        // does dictionary lookups.
        var precios = listas.ToDictionary(l => l.Id, l => ListasPrecioService.PreciosDeLista(cn, l.Id));
        var cols = new List<string> { "Código", "Nombre", TituloLista("Detallista") };
        cols.AddRange(listas.Select(l => TituloLista(l.Nombre)));
        var prods = Db.Query(cn,
            "SELECT id, codigo, nombre, precio_venta FROM productos WHERE activo = 1 AND IFNULL(borrado,0) = 0 ORDER BY nombre COLLATE NOCASE");
        var filas = prods.Select(r =>
        {
            long pid = Convert.ToInt64(r["id"]);
            var f = new List<object?> { Convert.ToString(r["codigo"]), Convert.ToString(r["nombre"]), Convert.ToDouble(r["precio_venta"]) };
            foreach (var l in listas)
                f.Add(precios[l.Id].TryGetValue(pid, out var v) ? v : null);
            return (IReadOnlyList<object?>)f;
        });
        // The widths line up with cols: three fixed columns, then 20 for each active list.
        var anchos = new List<double> { 16, 46, 18 };
        anchos.AddRange(listas.Select(_ => 20.0));
        return InvComun.Exportar("precios_productos", "Precios", cols, filas, anchos);
    }

    // ════════════════════════════ IMPORTAR ════════════════════════════

    /// «$ 4.500», «4500,5», «4500.50», «4500» → valor o null si no es un precio.
    private static bool LeerPrecio(string texto, out double? valor)
    {
        // Returns false only when the text cannot be read as a price. An empty cell returns true
        // with a null value.
        valor = null;
        var t = (texto ?? "").Trim().Replace("$", "").Replace(" ", "");
        // Next, if a comma is present it is the decimal separator and dots are thousands, so
        // "1.234,5" becomes 1234.5. Otherwise, several dots, or one dot followed by exactly three
        // characters, mean thousands, so "4.500" becomes 4500 while "4500.50" stays 4500.5.
        if (t.Length == 0) return true;
        if (t.Contains(','))
            t = t.Replace(".", "").Replace(',', '.');
        else if (t.Count(c => c == '.') > 1 || t.Contains('.') && t.Length - t.IndexOf('.') == 4)
            t = t.Replace(".", ""); // «$ 4.500» o «1.234.567» → miles con punto
        // Negative values and values above 999,999,999 are rejected. Accepted values are rounded
        // to two decimals.
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) || n < 0 || n > 999_999_999)
            return false;
        valor = Math.Round(n, 2);
        return true;
    }

    /// <summary>
    /// Listas maps list id to (before, after). A null after means the cell was empty or zero.
    /// </summary>
    public sealed record Cambio(long ProductoId, string Codigo, string Nombre,
                                double? DetallistaAntes, double? DetallistaNuevo,
                                Dictionary<long, (double? antes, double? nuevo)> Listas);

    public sealed class Borrador
    {
        public List<Cambio> Cambios { get; } = new();
        public List<string> CodigosNoEncontrados { get; } = new();
        public List<string> ColumnasListas { get; } = new();
        public List<string> Avisos { get; } = new();
        public bool TieneDetallista { get; set; }
        public int Filas { get; set; }
        /// <summary>
        /// Counts one per detallista change plus one per changed list entry. For example, a new
        /// detallista price and two lists gives 3.
        /// </summary>
        public int PreciosQueCambian => Cambios.Sum(c => (c.DetallistaNuevo.HasValue ? 1 : 0) + c.Listas.Count);
    }

    /// Lee y cruza la planilla con la base SIN escribir nada: el usuario revisa el cuadro y aplica.
    public static Borrador Leer(string ruta)
    {
        return Leer(XlsxLector.Leer(ruta));
    }

    public static Borrador Leer(List<XlsxLector.Hoja> hojas)
    {
        var b = new Borrador();
        // Only the first sheet that has any rows is read.
        var hoja = hojas.FirstOrDefault(h => h.Filas.Count > 0);
        if (hoja == null)
        {
            b.Avisos.Add("La planilla está vacía.");
            return b;
        }
        using var cn = Db.Open();

        // Fila de encabezado: la primera con una celda «Código»/«cod»/«sku».
        var listas = ListasPrecioService.Listas(cn, soloActivas: false);
        // Rows above the header are ignored. Data is read only from the rows after it.
        int iCab = hoja.Filas.FindIndex(f => f.Any(c => Plano(c) is "codigo" or "cod" or "sku"));
        if (iCab < 0)
        {
            b.Avisos.Add("No encontré la columna «Código». Usa la planilla de «Exportar precios».");
            return b;
        }
        var encabezado = hoja.Filas[iCab].Select(Plano).ToList();
        int iCodigo = encabezado.FindIndex(c => c is "codigo" or "cod" or "sku");
        string det = Plano("Detallista");
        // Besides the exported "Precio Detallista" title, this accepts the bare list name and
        // several sale-price aliases. Lists are matched the same way, with or without the "Precio"
        // prefix. Inactive lists are included, so their columns are matched too.
        int iDet = encabezado.FindIndex(c => c == "precio" + det || c == det || c == "precioventa"
                                           || c == "preciodeventa" || c == "precioventaconiva");
        b.TieneDetallista = iDet >= 0;
        var iLista = new Dictionary<long, int>(); // id de ListaPrecio → columna
        foreach (var l in listas)
        {
            string p = Plano(l.Nombre);
            int i = encabezado.FindIndex(c => c == "precio" + p || c == p);
            if (i >= 0) { iLista[l.Id] = i; b.ColumnasListas.Add(l.Nombre); }
        }
        if (iDet < 0 && iLista.Count == 0)
        {
            b.Avisos.Add("No encontré columnas de precios (Precio Detallista o el nombre de una lista).");
            return b;
        }

        // Productos por código (se compara sin distinguir mayúsculas).
        var prods = Db.Query(cn,
            "SELECT id, codigo, nombre, precio_venta FROM productos WHERE IFNULL(borrado,0) = 0")
            .GroupBy(r => (Convert.ToString(r["codigo"]) ?? "").Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // The products dictionary includes inactive but not deleted products. Codes are trimmed
        // and compared without regard to case, and when codes repeat, the first row returned wins.
        var actuales = listas.ToDictionary(l => l.Id, l => ListasPrecioService.PreciosDeLista(cn, l.Id));
        var codigos_en_archivo = new HashSet<long>();

        for (int i = iCab + 1; i < hoja.Filas.Count; i++)
        {
            var f = hoja.Filas[i];
            // C returns "" for cells past the end of a short row, so such rows do not throw.
            string codigo = C(iCodigo, f).Trim();
            if (codigo.Length == 0) continue;
            // Counts every row with a code, including unknown and repeated codes.
            b.Filas++;
            if (!prods.TryGetValue(codigo, out var p))
            {
                b.CodigosNoEncontrados.Add(codigo);
                continue;
            }
            long pid = Convert.ToInt64(p["id"]);
            // A product already seen in the file is skipped. Only its first row counts.
            if (!codigos_en_archivo.Add(pid))
            {
                b.Avisos.Add($"El código {codigo} viene más de una vez: se usa la primera fila.");
                continue;
            }
            double? detNuevo = null;
            if (iDet >= 0)
            {
                // An empty cell or zero leaves the detallista price unchanged, so it cannot be
                // cleared. Differences up to 0.004 are ignored: 4500 against 4500.003 is no
                // change.
                if (!LeerPrecio(C(iDet, f), out var nuevo))
                    b.Avisos.Add($"Fila {i + 1} ({codigo}): el precio Detallista no es un número; se deja como está.");
                else if (nuevo.HasValue && nuevo.Value > 0 && Math.Abs(nuevo.Value - Convert.ToDouble(p["precio_venta"])) > 0.004)
                    detNuevo = nuevo;
            }
            var cambiosListas = new Dictionary<long, (double?, double?)>();
            foreach (var (lid, ci) in iLista)
            {
                if (!LeerPrecio(C(ci, f), out var nuevo))
                {
                    b.Avisos.Add($"Fila {i + 1} ({codigo}): un precio de lista no es un número; se deja como está.");
                    continue;
                }
                // A missing or zero current price counts as none. An empty or zero cell therefore
                // records a removal, for example (2000, null).
                double? antes = actuales[lid].TryGetValue(pid, out var a) && a > 0 ? a : null;
                double? despues = nuevo.HasValue && nuevo.Value > 0 ? nuevo : null;
                // Two present prices within 0.004 of each other are treated as equal.
                if (antes != despues && !(antes.HasValue && despues.HasValue && Math.Abs(antes.Value - despues.Value) <= 0.004))
                    cambiosListas[lid] = (antes, despues);
            }
            // Only products with at least one real change are added to the draft.
            if (detNuevo.HasValue || cambiosListas.Count > 0)
                b.Cambios.Add(new Cambio(pid, codigo, Convert.ToString(p["nombre"]) ?? "",
                                         Convert.ToDouble(p["precio_venta"]), detNuevo, cambiosListas));
        }
        return b;
    }

    /// Aplica lo que el usuario aceptó del cuadro de revisión, en una sola transacción.
    public static string? Aplicar(Borrador b)
    {
        // Returns null on success, or a message when there is nothing to do or an exception
        // occurs.
        if (b.Cambios.Count == 0) return "No hay precios que cambiar.";
        try
        {
            using var cn = Db.Open();
            using var tx = cn.BeginTransaction();
            foreach (var c in b.Cambios)
            {
                // Only a non-null detallista value updates productos, and it also refreshes
                // updated_at.
                if (c.DetallistaNuevo is { } nuevo)
                    Db.Execute(cn,
                        "UPDATE productos SET precio_venta = $p, updated_at = datetime('now','localtime') WHERE id = $id",
                        ("$p", nuevo), ("$id", c.ProductoId));
                // The after values are passed as they are, including null entries for removed
                // prices.
                if (c.Listas.Count > 0)
                    ListasPrecioService.GuardarPreciosDeProducto(cn, c.ProductoId,
                        c.Listas.ToDictionary(x => x.Key, x => x.Value.nuevo));
            }
            // Nothing is written unless every product's updates succeed. The audit entry is
            // recorded only after the commit.
            tx.Commit();
            ConsultaVentaService.Auditar("productos", "importar_precios", "producto", null,
                $"Precios importados desde Excel: {b.Cambios.Count} producto(s), {b.PreciosQueCambian} precio(s)",
                "info", new { productos = b.Cambios.Count, precios = b.PreciosQueCambian });
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// Any index outside the row, including -1 for a missing column, reads as an empty string.
    /// </summary>
    private static string C(int c, List<string> a) => c < 0 || c >= a.Count ? "" : a[c];
}
