/*
 * Holds the bindable state of the purchases screen as generated observable properties in four
 * groups: the document being entered with its draft lines, a status message, the history filters
 * with their results and totals, and the detail panel with an add-item search. Several setters
 * start work when their value changes. Picking a supplier copies its RUT, editing extras refreshes
 * the totals, and typing a search term reruns the article search. Every history filter change
 * reloads the history, and selecting a history row opens its detail. Those loads start without
 * being awaited, so each setter returns at once.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Pantalla Compras: registro de documentos de compra por proveedor,
/// medio de pago, múltiples líneas y descripción libre, con historial y detalle.
/// </summary>
public partial class ComprasViewModel : ViewModelBase, IRefrescable
{
    // ----- Identificación del documento -----
    [ObservableProperty] private ProveedorItem? _proveedorSel;
    /// <summary>
    /// A null supplier sets the RUT to an empty string, so clearing the selection blanks the field;
    /// typing a RUT by hand does not change the selection.
    /// </summary>
    partial void OnProveedorSelChanged(ProveedorItem? value) => RutProveedor = value?.Rut ?? "";

    [ObservableProperty] private string _rutProveedor = "";
    [ObservableProperty] private string _razonProveedor = "";
    [ObservableProperty] private string? _tipoDocSel;
    [ObservableProperty] private string _folio = "";
    [ObservableProperty] private string? _pagoSel;
    [ObservableProperty] private string? _medioSel;
    [ObservableProperty] private string _nota = "";

    // Montos adicionales / extraños
    [ObservableProperty] private string _extras = "0";
    /// <summary>
    /// Extras is kept as text starting at "0", and every edit triggers the totals refresh,
    /// including edits that are not yet a valid number.
    /// </summary>
    partial void OnExtrasChanged(string value) => NotifyTotales();

    // ----- Buscar / agregar líneas al borrador -----
    [ObservableProperty] private string _buscar = "";
    /// <summary>
    /// The article search reruns on every change to the search text rather than on an explicit
    /// command.
    /// </summary>
    partial void OnBuscarChanged(string value) => BuscarArticulos();

    public System.Collections.ObjectModel.ObservableCollection<ResultadoBusqueda> Resultados { get; } = new();
    [ObservableProperty] private ResultadoBusqueda? _resultadoSel;

    public System.Collections.ObjectModel.ObservableCollection<LineaCompraVM> Lineas { get; } = new();
    [ObservableProperty] private LineaCompraVM? _lineaSel;

    // ----- Línea libre -----
    [ObservableProperty] private string _libreDescripcion = "";

    // ----- Estado -----
    [ObservableProperty] private string _estado = "";
    /// <summary>
    /// Marks whether Estado holds an error rather than a normal notice.
    /// </summary>
    [ObservableProperty] private bool _estadoEsError;

    // ----- Historial -----
    [ObservableProperty] private DateTime? _histDesde;
    /// <summary>
    /// Each filter setter starts a new history load without awaiting it, so changing two filters in
    /// quick succession starts two loads.
    /// </summary>
    partial void OnHistDesdeChanged(DateTime? value) => _ = CargarHistorialAsync();
    [ObservableProperty] private DateTime? _histHasta;
    partial void OnHistHastaChanged(DateTime? value) => _ = CargarHistorialAsync();
    [ObservableProperty] private string _histEstado = "";
    partial void OnHistEstadoChanged(string value) => _ = CargarHistorialAsync();
    [ObservableProperty] private string _histMedio = "";
    partial void OnHistMedioChanged(string value) => _ = CargarHistorialAsync();
    [ObservableProperty] private string _histProveedor = "";
    partial void OnHistProveedorChanged(string value) => _ = CargarHistorialAsync();

    public System.Collections.ObjectModel.ObservableCollection<CompraRow> Historial { get; } = new();
    /// <summary>
    /// Initial prompt shown before any history search has been made.
    /// </summary>
    [ObservableProperty] private string _histResumen = "Seleccione filtros y pulse Buscar.";
    /// <summary>
    /// The three summary figures are strings using a comma as decimal separator, starting at zero.
    /// </summary>
    [ObservableProperty] private string _histStatTotal = "0,00";
    [ObservableProperty] private string _histStatPagado = "0,00";
    [ObservableProperty] private string _histStatDebe = "0,00";
    [ObservableProperty] private CompraRow? _compraSel;
    /// <summary>
    /// The selected row is passed straight to the detail loader, including null when the selection
    /// is cleared.
    /// </summary>
    partial void OnCompraSelChanged(CompraRow? value) => _ = AbrirDetalleAsync(value);

    // ----- Panel de detalle (se abre desde el historial) -----
    [ObservableProperty] private string _detFolio = "Compra (pago al contado)";
    [ObservableProperty] private string _detPago = "";

    [ObservableProperty] private string _detMedio = "";

    [ObservableProperty] private string _detNota = "";

    [ObservableProperty] private string _detEstado = "";
    [ObservableProperty] private bool _detEstadoEsError;
    [ObservableProperty] private bool _detFaltaDetalle;

    public System.Collections.ObjectModel.ObservableCollection<LineaCompraVM> DetalleLineas { get; } = new();

    [ObservableProperty] private bool _detalleCompraAbierto;

    // ----- Agregar ítem -----
    [ObservableProperty] private string _addBuscar = "";
    public System.Collections.ObjectModel.ObservableCollection<ResultadoBusqueda> AddResultados { get; } = new();
    /// <summary>
    /// The quantity of the item to add is kept as text and defaults to "1".
    /// </summary>
    [ObservableProperty] private string _addCantidad = "1";
}
