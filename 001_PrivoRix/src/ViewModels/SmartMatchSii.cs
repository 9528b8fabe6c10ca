/*
 * Matches the items of an SII invoice PDF to catalog products, one line at a time, for a panel
 * bound to this view model. LeerFactura validates the PDF and extracts its items, and Abrir then
 * loads them as Lineas. Render moves the selection to Indice and seeds a product search from the
 * item's description. Typing in Buscar is debounced into BuscarProductos, which queries through
 * Buscador and ranks the results into Sugerencias. Each line is then linked or skipped, and
 * Aplicar hands the linked lines to AlAplicar.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class SmartMatchSii : ObservableObject
{
    /// <summary>
    /// While this is false, OnBuscarChanged schedules no searches.
    /// </summary>
    [ObservableProperty] private bool _abierto;
    [ObservableProperty] private int _indice;
    /// <summary>
    /// One-based position over the total, e.g. Indice 2 with 5 lines gives "3 de 5".
    /// </summary>
    [ObservableProperty] private string _contador = "0 de 0";
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private bool _sinCoincidencias;
    [ObservableProperty] private string _error = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayProductoSel), nameof(ProductoSelCodigo),
        nameof(ProductoSelNombre), nameof(ProductoSelPrecio))]
    private ProductoSii? _productoSel;

    /// <summary>Ventas busca por prefijo de código + precio de lista; Pedidos busca por “contiene” + precio vigente.</summary>
    public Func<string, List<ProductoSii>> Buscador { get; init; } = BuscarComoVentas;
    /// <summary>
    /// Receives only lines that are linked and not skipped; returning null closes the panel, and
    /// any other string is shown in Error while the panel stays open.
    /// </summary>
    public Func<IReadOnlyList<SiiLinea>, string?> AlAplicar { get; init; } = _ => null;

    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// Set while Render writes Buscar itself, so OnBuscarChanged does not queue a debounced search
    /// on top of the one Render runs directly.
    /// </summary>
    private bool _fijandoBusqueda;
    /// <summary>
    /// Created on the first qualifying keystroke and reused after that.
    /// </summary>
    private DispatcherTimer? _debounce;

    public bool HayProductoSel => ProductoSel != null;
    public string ProductoSelCodigo => ProductoSel?.Codigo ?? "";
    public string ProductoSelNombre => ProductoSel?.Nombre ?? "";
    /// <summary>
    /// Rounds half away from zero before formatting with no decimals, e.g. 1234.5 becomes 1235.
    /// </summary>
    public string ProductoSelPrecio => "$" + Math.Round(ProductoSel?.PrecioVenta ?? 0, MidpointRounding.AwayFromZero)
        .ToString("N0", Cl);
    public bool HaySugerencias => Sugerencias.Count > 0;
    /// <summary>
    /// Null whenever Indice is outside Lineas, including when there are no lines.
    /// </summary>
    public SiiLinea? LineaActual => Indice >= 0 && Indice < Lineas.Count ? Lineas[Indice] : null;
    /// <summary>
    /// A null current line counts as not skipped.
    /// </summary>
    public bool LineaActualSaltada => LineaActual?.Saltada == true;

    public ObservableCollection<SiiLinea> Lineas { get; } = new();
    public ObservableCollection<SiiSugerencia> Sugerencias { get; } = new();

    /// <summary>Lee un PDF de factura SII, valida tamaño, tipo, texto y que el RUT emisor coincida
    /// con el de la empresa. Devuelve null si todo está bien, o el mensaje de error.</summary>
    public static string? LeerFactura(byte[] datos, out FacturaSii? factura)
    {
        // Every error path returns with factura still null.
        factura = null;
        if (datos.Length == 0) return "No se pudo leer el PDF.";
        if (FacturaAdjunta.MimeDe(datos) != "application/pdf") return "Solo se aceptan facturas en PDF.";
        // The limit is 8 * 1024 * 1024 = 8,388,608 bytes.
        if (datos.Length > 8L * 1024 * 1024)
            return "La factura supera los 8 MB.";
        FacturaSii f;
        // Parser exceptions are logged and returned as a message rather than rethrown.
        try { f = FacturaSiiParser.Leer(datos); }
        catch (Exception ex) { Bitacora.Escribir("ImportarFacturaSii", ex); return "Error al procesar el PDF: " + ex.Message; }
        if (f.Texto.Trim().Length == 0) return "No se pudo leer el PDF.";

        // Verifica que la factura sea de la misma empresa.
        string rutEmpresa;
        using (var cx = Db.Open())
            rutEmpresa = (Db.Scalar<string>(cx, "SELECT rut FROM config_empresa WHERE id = 1") ?? "").Replace(".", "").Trim();
        // The check runs only when both RUTs are non-empty, so if either one is missing the
        // invoice is accepted; the comparison ignores case.
        if (f.RutEmisor.Length > 0 && rutEmpresa.Length > 0
            && !string.Equals(f.RutEmisor, rutEmpresa, StringComparison.OrdinalIgnoreCase))
            return $"Esta factura fue emitida por RUT {f.RutEmisor}, pero la empresa es RUT {rutEmpresa}.";
        // Checked only after the RUT, so an invoice from another company reports the RUT mismatch
        // first.
        if (f.Items.Count == 0) return "No se encontraron ítems en el PDF.";

        factura = f;
        return null;
    }

    /// <summary>Precio de lista de un ítem: neto + IVA, redondeado.</summary>
    public static double PrecioConIva(double neto, double iva)
        => Math.Round(neto * (1.0 + iva), MidpointRounding.AwayFromZero);

    public static string Notas(IEnumerable<ItemFacturaSii> items)
        => string.Join("\n", items.Select(i => i.Descripcion).Where(d => d != "Producto importado"));

    public void Abrir(IReadOnlyList<ItemFacturaSii> items)
    {
        Lineas.Clear();
        for (var i = 0; i < items.Count; i++)
        {
            // The line stores its own position so that ElegirLinea can jump back to it.
            var l = new SiiLinea { Indice = i, Item = items[i] };
            l.RefrescarNumeros();
            Lineas.Add(l);
        }
        Error = "";
        Indice = 0;
        Render();
        // Set last, so the Buscar write inside Render is ignored by OnBuscarChanged on this first
        // call.
        Abierto = true;
    }

    /// <summary>Cierra el panel y libera los ítems de la factura y las sugerencias.</summary>
    public void Limpiar()
    {
        // Stops any pending search so that nothing fires after the panel is cleared.
        _debounce?.Stop();
        Abierto = false;
        Lineas.Clear();
        Sugerencias.Clear();
        ProductoSel = null;
        Error = "";
        // HaySugerencias is computed, so clearing the collection needs an explicit notification.
        OnPropertyChanged(nameof(HaySugerencias));
    }

    void Render()
    {
        // Only the line at Indice stays selected.
        foreach (var l in Lineas) l.Seleccionada = l.Indice == Indice;
        var linea = LineaActual;

        // Búsqueda inicial: descripción corta del ítem, sin guiones o espacios al inicio.
        var busquedaInicial = Regex.Replace(linea?.Item.DescripcionCorta ?? "", @"^[-\s]+", "");
        _fijandoBusqueda = true;
        try { Buscar = busquedaInicial; }
        finally { _fijandoBusqueda = false; }

        Contador = $"{Indice + 1} de {Lineas.Count}";
        ProductoSel = linea?.Producto;
        OnPropertyChanged(nameof(LineaActual));
        OnPropertyChanged(nameof(LineaActualSaltada));
        // Searches with at most the first three whitespace-separated words, e.g. "Tornillo 3/8 x".
        BuscarProductos(string.Join(" ", busquedaInicial.Split((char[]?)null,
            StringSplitOptions.RemoveEmptyEntries).Take(3)));
    }

    [RelayCommand] private void ElegirLinea(SiiLinea? linea)
    {
        if (linea == null) return;
        Error = "";
        Indice = linea.Indice;
        Render();
    }

    /// <summary>La caja de búsqueda busca sola con un retraso; este comando busca al instante.</summary>
    [RelayCommand] private void BuscarAhora()
    {
        _debounce?.Stop();
        // Runs immediately, so text of two characters can be searched here even though typing
        // needs three.
        BuscarProductos((Buscar ?? "").Trim());
    }

    // retraso para no buscar en cada tecla
    partial void OnBuscarChanged(string value)
    {
        // Ignores the writes Render makes and any typing while the panel is closed.
        if (_fijandoBusqueda || !Abierto) return;
        _debounce?.Stop();
        // Text shorter than three characters after trimming cancels the pending search and leaves
        // the current suggestions as they are.
        if ((value ?? "").Trim().Length < 3) return;
        // Each change restarts the 350 ms timer, so the search runs only after typing pauses; the
        // handler stops the timer so it fires once.
        _debounce ??= new DispatcherTimer(TimeSpan.FromMilliseconds(350), DispatcherPriority.Normal,
            (_, _) =>
            {
                _debounce.Stop();
                // Reads Buscar when the timer fires, so the latest text is used.
                BuscarProductos(Buscar.Trim());
            });
        _debounce.Start();
    }

    public void BuscarProductos(string? consulta)
    {
        Sugerencias.Clear();
        SinCoincidencias = false;
        // Queries shorter than two characters clear the suggestions without calling Buscador.
        if (string.IsNullOrEmpty(consulta) || consulta.Length < 2)
        {
            // sin texto no se sugiere nada: mostrar todo el catálogo es un listado gigante inútil
            OnPropertyChanged(nameof(HaySugerencias));
            return;
        }

        List<ProductoSii> cand;
        // A failing search is logged and treated as no candidates.
        try { cand = Buscador(consulta); }
        catch (Exception ex)
        {
            Bitacora.Escribir("SmartMatchSii.Buscar", ex);
            cand = new List<ProductoSii>();
        }
        var rank = FacturaSiiParser.Rankear(consulta, cand, 8);
        // If ranking yields nothing, the first eight raw candidates are shown with a flat score of
        // 0.3.
        var lista = rank.Count > 0
            ? rank
            : cand.Take(8).Select(p => (p, 0.3)).ToList();
        foreach (var (p, puntaje) in lista)
            Sugerencias.Add(new SiiSugerencia { Producto = p, Puntaje = puntaje });
        // True only when the ranked list and the fallback list are both empty.
        SinCoincidencias = lista.Count == 0;
        OnPropertyChanged(nameof(HaySugerencias));
    }

    [RelayCommand] private void ElegirSugerencia(SiiSugerencia? s)
    {
        var l = LineaActual;
        if (s == null || l == null) return;
        l.Producto = s.Producto;   // el precio lo define la línea (lo que viene en la factura)
        l.Accion = "link";
        Error = "";
        Render();
    }

    [RelayCommand] private void QuitarProducto()
    {
        var l = LineaActual;
        if (l == null) return;
        l.Producto = null;
        // Unlinking returns the line to a generic action, so Aplicar will flag it again.
        l.Accion = "generic";
        Render();
    }

    [RelayCommand] private void Saltar()
    {
        var l = LineaActual;
        if (l == null) return;
        // Toggles the skip state: un-skipping restores a generic action, and skipping clears the
        // product.
        if (l.Saltada) l.Accion = "generic";
        else { l.Producto = null; l.Accion = "skip"; }
        Error = "";
        // After a skip, moves to the next line unless this was the last one.
        if (l.Saltada && Indice < Lineas.Count - 1) Indice++;
        Render();
    }

    [RelayCommand] private void Cerrar()
    {
        _debounce?.Stop();
        // Unlike Limpiar, this keeps the lines and their links.
        Abierto = false;
    }

    [RelayCommand] private void Aplicar()
    {
        // Every line must be linked or skipped, e.g. 5 lines with 3 linked and 1 skipped report 1
        // unlinked.
        var sinVincular = Lineas.Count(l => l.Producto == null && !l.Saltada);
        if (sinVincular > 0)
        {
            Error = $"Hay {sinVincular} item(s) sin producto vinculado. Selecciona un producto del catálogo para cada línea antes de aplicar.";
            return;
        }
        var validos = Lineas.Where(l => l.Producto != null && !l.Saltada).ToList();
        // Reached when every line was skipped.
        if (validos.Count == 0)
        {
            Error = "No hay items para agregar. Vincula al menos un producto.";
            return;
        }
        var error = AlAplicar(validos);
        if (error != null) { Error = error; return; }
        Error = "";
        _debounce?.Stop();
        Abierto = false;
    }

    public static List<ProductoSii> BuscarComoVentas(string consulta)
    {
        // Long queries are cut to 120 characters.
        if (consulta.Length > 120) consulta = consulta[..120];
        // Code matches by prefix and name by substring; stock comes from the first inventory row
        // of the current branch; newest products come first, up to 30, priced at list price.
        return Consultar(@"
            SELECT p.id, p.codigo, p.nombre, p.precio_venta, p.precio_oferta, p.manejainventario, p.es_pack,
                   IFNULL(u.nombre, '') AS unidad,
                   IFNULL((SELECT i.stock FROM inventarios i WHERE i.producto_id = p.id AND i.sucursal_id = $s
                            ORDER BY i.id LIMIT 1), 0) AS stock
              FROM productos p
              LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE p.activo = 1
               AND (sii_norm(p.codigo) LIKE sii_norm($q) || '%' OR sii_norm(p.nombre) LIKE '%' || sii_norm($q) || '%')
             ORDER BY p.id DESC LIMIT 30", consulta, precioVigente: false);
    }

    /// <summary>
    /// Both code and name match by substring; stock is summed across all inventories; results are
    /// sorted by name, up to 10, priced at the current price.
    /// </summary>
    public static List<ProductoSii> BuscarComoPedidos(string consulta) => Consultar(@"
            SELECT p.id, p.codigo, p.nombre, p.precio_venta, p.precio_oferta, p.manejainventario, p.es_pack,
                   IFNULL(u.abreviatura, '') AS unidad,
                   IFNULL((SELECT SUM(i.stock) FROM inventarios i WHERE i.producto_id = p.id), 0) AS stock
              FROM productos p
              LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE p.activo = 1
               AND (sii_norm(p.codigo) LIKE '%' || sii_norm($q) || '%' OR sii_norm(p.nombre) LIKE '%' || sii_norm($q) || '%')
             ORDER BY p.nombre ASC LIMIT 10", consulta, precioVigente: true);

    static List<ProductoSii> Consultar(string sql, string consulta, bool precioVigente)
    {
        var res = new List<ProductoSii>();
        using var cx = Db.Open();
        // El LIKE de SQLite no ignora las tildes, así que las búsquedas se comparan
        // con una normalización propia: sin tildes y en minúsculas.
        cx.CreateFunction("sii_norm", (string? t) => SinTildes(t));
        foreach (var row in Db.Query(cx, sql,
            ("$q", consulta), ("$s", Session.SucursalId)))
        {
            var normal = Convert.ToDouble(row["precio_venta"]);
            var oferta = Convert.ToDouble(row["precio_oferta"]);
            // The offer applies only when it is positive and below the list price, e.g. 1000 with
            // 900 gives 900, while an offer of 0 or 1200 gives 1000.
            var pv = oferta > 0 && oferta < normal ? oferta : normal;
            res.Add(new ProductoSii
            {
                Id = (long)row["id"],
                Codigo = row["codigo"] as string ?? "",
                Nombre = row["nombre"] as string ?? "",
                Stock = Convert.ToDouble(row["stock"]),
                PrecioVenta = precioVigente ? pv : normal,
                PrecioVigente = pv,
                Unidad = row["unidad"] as string ?? "",
                ManejaInventario = Convert.ToInt64(row["manejainventario"]) == 1 && Convert.ToInt64(row["es_pack"]) != 1
            });
        }
        return res;
    }

    static string SinTildes(string? t)
    {
        var sb = new StringBuilder();
        // FormD splits an accented letter into its base letter plus a combining mark, and the mark
        // is dropped, so "Ñandú" becomes "nandu".
        var s = (t ?? "").Normalize(NormalizationForm.FormD);
        foreach (var c in s)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }
        return sb.ToString().ToLowerInvariant();
    }
}
