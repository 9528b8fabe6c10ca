/*
 * Computes and displays the purchase estimator. Cargar asks EstimadorComprasService for one row
 * per product over the chosen period and days to cover, wraps each row in EstimadorRow and
 * rebuilds the supplier filter from the result. Pintar then filters, sorts and totals those rows
 * into Filas without querying again. A period change or Consultar reloads, while supplier, family,
 * search and the "only with suggestion" switch only repaint. The _listo flag holds off repaints
 * and period reloads while the filter lists are being replaced. A detail modal over one row hosts
 * the replenishment panels, and the shown rows can be exported to a spreadsheet or printed as a
 * PDF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Estimador de compras: calcula qué y cuánto comprar según el consumo real.</summary>
public partial class EstimadorComprasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Titulo = "Estimador de compras";

    public DialogoInv Dialogo { get; } = new();
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
        { "ventas", "productos", "inventarios", "inventario_movimientos", "compras_factura", "categorias" };

    // ---- filtros -------------------------------------------------------------
    public List<ComboItem> Periodos { get; } = new()
    {
        new ComboItem(30, "Últimos 30 días"),
        new ComboItem(60, "Últimos 60 días"),
        new ComboItem(90, "Últimos 90 días"),
    };

    /// <summary>
    /// The Id of each period item is its number of days.
    /// </summary>
    [ObservableProperty] private ComboItem _periodoSel;
    [ObservableProperty] private string _diasCubrirTexto = "15";
    /// <summary>
    /// The first item of each filter list stands for no filter, because Coincide ignores supplier
    /// Id 0 and any family Id that is not above zero.
    /// </summary>
    [ObservableProperty] private List<ComboItem> _proveedores = new() { InvComun.Vacio("(Todos)") };
    [ObservableProperty] private List<ComboItem> _familias = new() { InvComun.Vacio("(Todas)") };
    [ObservableProperty] private ComboItem _proveedorSel;
    [ObservableProperty] private ComboItem _familiaSel;
    [ObservableProperty] private bool _soloConSugerencia = true;
    [ObservableProperty] private string _busqueda = "";

    /// <summary>
    /// This is the Id of the "(Sin compras registradas)" item, while real supplier items are
    /// numbered 1, 2 and so on, afresh on every load.
    /// </summary>
    private const long IdSinProveedor = -1;
    private bool _listo;

    // Los ítems del filtro llevan Id long; para filtrar se usa el texto del proveedor.
    private readonly Dictionary<long, string> _rutPorId = new();

    // ---- resultado -----------------------------------------------------------
    [ObservableProperty] private IReadOnlyList<EstimadorRow> _filas = Array.Empty<EstimadorRow>();
    [ObservableProperty] private string _conteo = "";
    [ObservableProperty] private string _mensaje = "Cargando…";
    [ObservableProperty] private string _periodoTexto = "";
    [ObservableProperty] private string _totalNetoTexto = "$0";
    [ObservableProperty] private string _totalConIvaTexto = "$0";
    [ObservableProperty] private string _totalConIvaEtiqueta = "Con IVA $0";
    [ObservableProperty] private string _urgentesTexto = "0 urgentes";
    [ObservableProperty] private string _prontoTexto = "0 pronto";
    [ObservableProperty] private string _conSugerenciaTexto = "0 por comprar";

    /// <summary>
    /// _todas holds every computed row before filtering, and Filas holds the filtered and sorted
    /// subset that is shown.
    /// </summary>
    private List<EstimadorRow> _todas = new();
    private int _diasCubrir = 15;

    // ---- ordenamiento --------------------------------------------------------
    private string _orden = "prioridad";
    private bool _ordenAsc = true;
    public string Orden => _orden;
    public bool OrdenAsc => _ordenAsc;
    public IReadOnlyList<EstimadorRow> Todas => _todas;

    // ---- abrir producto ------------------------------------------------------
    private readonly Action<long>? _abrirFicha;
    // Avisa que cambió el stock tras reponer.
    private readonly Action? _alCambiarStock;
    /// <summary>
    /// This is set after the first Cargar, and Refrescar ignores calls made within two seconds of
    /// construction so the initial load is not repeated right away.
    /// </summary>
    private readonly DateTime _abiertaEn;

    public EstimadorComprasViewModel(Action<long>? abrirFicha = null, Action? alCambiarStock = null)
    {
        _abrirFicha = abrirFicha;
        _alCambiarStock = alCambiarStock;
        // The field is set instead of the property, so OnPeriodoSelChanged does not fire before
        // the first load.
        _periodoSel = Periodos[1];   // 60 días
        CargarFamilias();
        Cargar();
        _abiertaEn = DateTime.Now;
    }

    /// <summary>
    /// Quantities are formatted with group separators and up to three decimals in the InvComun.Cl
    /// culture.
    /// </summary>
    internal static string Cant(double v) => v.ToString("#,##0.###", InvComun.Cl);

    /// <summary>
    /// A refresh from outside is allowed only while no dialog, detail modal or replenishment panel
    /// is open.
    /// </summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto && !ModalAbierto && !SubCompraAbierta && !SubEntradaAbierta;

    public void Refrescar()
    {
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        Cargar();
    }

    [RelayCommand]
    private void Consultar() => Cargar();

    partial void OnPeriodoSelChanged(ComboItem value)
    {
        // Until the first Cargar finishes, _listo is false and a period change does not reload.
        if (_listo) Cargar();
    }

    partial void OnProveedorSelChanged(ComboItem value) => Pintar();
    partial void OnFamiliaSelChanged(ComboItem value) => Pintar();
    partial void OnSoloConSugerenciaChanged(bool value) => Pintar();
    partial void OnBusquedaChanged(string value) => Pintar();

    private void CargarFamilias()
    {
        try
        {
            Familias = InvComun.Tabla(
                "SELECT id, nombre FROM categorias WHERE activo = 1 AND COALESCE(borrado, 0) = 0 ORDER BY nombre",
                "(Todas)");
        }
        catch
        {
            // If the query fails, the family filter keeps only "(Todas)".
            Familias = new List<ComboItem> { InvComun.Vacio("(Todas)") };
        }
        FamiliaSel = Familias[0];
    }

    // ---- cálculo -------------------------------------------------------------
    public void Cargar()
    {
        // An invalid "days to cover" value stops the reload with a notice and leaves the previous
        // rows in place. Inputs such as "0", "400" or "1.5" are rejected.
        if (!int.TryParse((DiasCubrirTexto ?? "").Trim(), NumberStyles.Integer,
                          CultureInfo.InvariantCulture, out var cubrir) || cubrir is < 1 or > 365)
        {
            Dialogo.Avisar("«Días a cubrir» debe ser un número entero entre 1 y 365.");
            return;
        }

        _diasCubrir = cubrir;
        // Without a selected period, 60 days are used.
        var periodo = (int)(PeriodoSel?.Id ?? 60);
        var hoy = DateTime.Today;
        List<FilaEstimador> arr;
        try
        {
            arr = EstimadorComprasService.Calcular(new ParametrosEstimador(
                DiasPeriodo: periodo,
                DiasCubrir: cubrir,
                SucursalId: Session.SucursalId,
                Hoy: hoy));
        }
        catch (Exception ex)
        {
            Dialogo.Avisar("No se pudo calcular el estimador: " + ex.Message);
            return;
        }

        _todas = arr.Select(f => new EstimadorRow(f, cubrir)).ToList();

        // Período real (el elegido, salvo que haya menos historia) y sucursal aplicada.
        var diasReales = arr.FirstOrDefault()?.DiasPeriodo ?? periodo;
        // The range includes today, so a 60-day period starts 59 days back. The real length is
        // taken from the first row only.
        var desde = hoy.AddDays(-(diasReales - 1));
        PeriodoTexto = $"Consumo del {desde:dd-MM-yyyy} al {hoy:dd-MM-yyyy} ({diasReales} días"
            + (diasReales < periodo ? " con historia" : "")
            + ")"
            + (Session.SucursalNombre.Length > 0 ? $" · sucursal {Session.SucursalNombre}" : "")
            + $" · cubre {cubrir} días";

        // Proveedores presentes en el resultado, deduplicados por RUT.
        var elegido = ProveedorSel is { Id: not 0 } sel && _rutPorId.TryGetValue(sel.Id, out var r) ? r : null;
        _rutPorId.Clear();
        var provs = new List<ComboItem> { InvComun.Vacio("(Todos)") };
        long id = 0;
        // Rows without a supplier name are left out. The rest are grouped by RUT, or by name when
        // the RUT is empty, and ordered by the first row's name ignoring case.
        foreach (var g in arr.Where(f => f.ProveedorNombre.Length > 0)
                             .GroupBy(f => f.ProveedorRut.Length > 0 ? f.ProveedorRut : f.ProveedorNombre)
                             .OrderBy(g => g.First().ProveedorNombre, StringComparer.Create(InvComun.Cl, true)))
        {
            id++;
            _rutPorId[id] = g.Key;
            provs.Add(new ComboItem(id, g.First().ProveedorNombre));
        }
        // The no-purchases item maps to empty text, but Coincide recognizes it by its Id rather
        // than by this text.
        _rutPorId[IdSinProveedor] = "";
        provs.Add(new ComboItem(IdSinProveedor, "(Sin compras registradas)"));

        // _listo is cleared so that replacing the list and the selection does not trigger
        // repaints, and Pintar runs once at the end instead.
        _listo = false;
        Proveedores = provs;
        // Conserva el proveedor elegido tras refrescar.
        ProveedorSel = elegido is not null
            ? provs.FirstOrDefault(x => x.Id != 0 && _rutPorId.TryGetValue(x.Id, out var v) && v == elegido) ?? provs[0]
            : provs[0];
        _listo = true;

        Pintar();
    }

    // ---- filtrado y orden dentro de la grilla --------------------------------
    private bool Coincide(EstimadorRow f)
    {
        // The no-purchases item keeps only rows whose Proveedor text is empty. Any other supplier
        // item compares the row's RUT-or-name key with the key stored for that Id.
        if (ProveedorSel is { Id: not 0 } sel && _rutPorId.TryGetValue(sel.Id, out var rut))
        {
            var clave = f.Dato.ProveedorRut.Length > 0 ? f.Dato.ProveedorRut : f.Dato.ProveedorNombre;
            if (sel.Id == IdSinProveedor ? f.Proveedor.Length > 0 : clave != rut) return false;
        }
        if (FamiliaSel is { Id: > 0 } fam && f.Dato.CategoriaId != fam.Id) return false;
        if (SoloConSugerencia && f.Sugerido <= 0) return false;
        // Every word from BusquedaTexto.Palabras must appear in the code and name after they pass
        // through SinTildes.
        var palabras = BusquedaTexto.Palabras(Busqueda);
        if (palabras.Count > 0)
        {
            var buscable = BusquedaTexto.SinTildes(f.Codigo + " " + f.Nombre);
            if (!palabras.All(buscable.Contains)) return false;
        }
        return true;
    }

    public void Ordenar(string columna)
    {
        // Clicking the same column flips the direction. A new column starts ascending for code,
        // name, supplier, priority and coverage, and descending for stock, consumption, suggested
        // quantity and total.
        if (_orden == columna) _ordenAsc = !_ordenAsc;
        else
        {
            _orden = columna;
            _ordenAsc = columna is "codigo" or "nombre" or "proveedor" or "prioridad" or "cobertura";
        }
        Pintar();
    }

    private void Pintar()
    {
        // Painting is skipped while _listo is false.
        if (!_listo) return;
        var arr = _todas.Where(Coincide);
        var comp = StringComparer.Create(InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);

        // An unknown column name falls back to sorting by TotalNeto.
        IEnumerable<EstimadorRow> ord = _orden switch
        {
            "codigo" => Ord(arr, f => f.Codigo, comp),
            "nombre" => Ord(arr, f => f.Nombre, comp),
            "proveedor" => Ord(arr, f => f.Proveedor, comp),
            // Prioridad según el sentido; entre iguales, primero el mayor total neto.
            "prioridad" => (_ordenAsc
                    ? arr.OrderBy(f => f.Prioridad).ThenByDescending(f => f.TotalNeto)
                    : arr.OrderByDescending(f => f.Prioridad).ThenByDescending(f => f.TotalNeto))
                .ThenBy(f => f.Nombre, comp),
            _ => OrdNum(arr, f => _orden switch
            {
                "stock" => f.Stock,
                "consumo" => f.ConsumoDiario,
                "cobertura" => f.CoberturaOrden,
                "sugerido" => f.Sugerido,
                _ => f.TotalNeto,
            }),
        };
        var lista = ord.ToList();

        Filas = lista;
        Conteo = $"({lista.Count})";

        // The totals and the "por comprar" count include only the shown rows with a positive
        // suggestion, and the urgency counts use all shown rows.
        var comprar = lista.Where(f => f.Sugerido > 0).ToList();
        TotalNetoTexto = "$" + InvComun.N0(comprar.Sum(f => f.Dato.TotalNeto));
        TotalConIvaTexto = "$" + InvComun.N0(comprar.Sum(f => f.Dato.TotalConIva));
        TotalConIvaEtiqueta = "Con IVA " + TotalConIvaTexto;
        UrgentesTexto = $"{lista.Count(f => f.Prioridad == PrioridadCompra.Urgente)} urgentes";
        ProntoTexto = $"{lista.Count(f => f.Prioridad == PrioridadCompra.Pronto)} pronto";
        ConSugerenciaTexto = $"{comprar.Count} por comprar";

        // An empty grid says whether there is no data at all, nothing to buy with the switch on,
        // or simply no match for the filters.
        Mensaje = lista.Count > 0 ? ""
            : _todas.Count == 0 ? "No hay productos activos que manejen inventario."
            : SoloConSugerencia ? "Con estos filtros no hay nada que comprar."
            : "Sin productos para estos filtros.";
    }

    private List<EstimadorRow> Ord(IEnumerable<EstimadorRow> arr, Func<EstimadorRow, string> k, StringComparer comp)
        => (_ordenAsc ? arr.OrderBy(k, comp) : arr.OrderByDescending(k, comp)).ToList();

    private List<EstimadorRow> OrdNum(IEnumerable<EstimadorRow> arr, Func<EstimadorRow, double> k)
        => (_ordenAsc ? arr.OrderBy(k) : arr.OrderByDescending(k)).ToList();

    // ---- detalle y acciones ---------------------------------------------------
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeRefrescarSolo))] private bool _modalAbierto;
    [ObservableProperty] private EstimadorRow? _detalle;

    /// <summary>
    /// Opening the product card needs both a callback and the cfg_productos permission.
    /// </summary>
    public bool PuedeAbrirFicha => _abrirFicha is not null && Session.HasPerm("cfg_productos");

    public void AbrirDetalle(EstimadorRow fila)
    {
        Detalle = fila;
        ModalAbierto = true;
    }

    [RelayCommand]
    private void CerrarModal()
    {
        // The sub-panels close first, and clearing Detalle refreshes their product-dependent
        // texts.
        SubCompraAbierta = false;
        SubEntradaAbierta = false;
        ModalAbierto = false;
        Detalle = null;
    }

    [RelayCommand]
    private void VerFicha()
    {
        var f = Detalle;
        if (f is null || !PuedeAbrirFicha) return;
        // The Id is read before CerrarModal clears Detalle.
        var id = f.Id;
        CerrarModal();
        _abrirFicha!(id);
    }

    /// <summary>
    /// The values follow Encabezados one to one, 23 columns each, so a change to one list must be
    /// mirrored in the other.
    /// </summary>
    public IEnumerable<IReadOnlyList<object>> FilasExcel() => Filas.Select(f => new object[]
    {
        f.PrioridadTexto, f.Codigo, f.Nombre, f.Familia, f.Proveedor, f.Dato.ProveedorRut, f.UltimaCompraTexto,
        f.Stock, f.Dato.Critico, f.Dato.Minimo, f.Dato.Maximo,
        f.Dato.ConsumoVentas, f.Dato.ConsumoProduccion, f.Dato.Consumo, f.Dato.DiasPeriodo, f.ConsumoDiario,
        f.Dato.DiasCobertura, f.Sugerido, f.Dato.Unidad,
        f.Dato.CostoNeto, f.Dato.CostoConIva, f.Dato.TotalNeto, f.Dato.TotalConIva,
    });

    [RelayCommand]
    private void ExportarExcel()
    {
        // Only the message part of the export result is shown.
        var msg = InvComun.Exportar("estimador_compras", "Estimador", Encabezados, FilasExcel()).Item2;
        Dialogo.Avisar(msg);
    }

    [RelayCommand]
    private void Imprimir()
    {
        // Only the shown rows with a positive suggestion are printed, with PeriodoTexto passed
        // along to the PDF.
        var sugeridas = Filas.Where(f => f.Sugerido > 0).Select(f => f.Dato).ToList();
        if (sugeridas.Count == 0)
        {
            Dialogo.Avisar("No hay productos con sugerencia de compra para imprimir.");
            return;
        }
        try
        {
            OrdenesProduccionViewModel.AbrirArchivo(EstimadorComprasPdf.Generar(sugeridas, PeriodoTexto));
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("EstimadorCompras.Imprimir", ex);
            Dialogo.Avisar("No se pudo generar el PDF: " + ex.Message);
        }
    }

    private static readonly string[] Encabezados =
    {
        "Prioridad", "Código", "Producto", "Familia", "Último proveedor", "RUT proveedor", "Última compra",
        "Stock", "Crítico", "Mínimo", "Máximo",
        "Consumo ventas", "Consumo producción", "Consumo total", "Días período", "Consumo diario",
        "Cobertura (días)", "Sugerido", "Unidad",
        "Costo neto", "Costo con IVA", "Total neto", "Total con IVA",
    };
}
