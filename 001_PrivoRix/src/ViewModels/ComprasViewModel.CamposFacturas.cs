/*
 * Declares the bindable state for this part of ComprasViewModel: filter inputs, formatted totals,
 * status text and counters, plus the open flags and fields of three modal panels. Each
 * [ObservableProperty] field gets a generated public property, such as FacPago, that raises
 * PropertyChanged when set. No methods appear here.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class ComprasViewModel : ViewModelBase, IRefrescable
    {
        // ── Filtros y estado ────────────────────────────────────────────
        [ObservableProperty] private string _facPago = "";
        /// <summary>
        /// String fields start as "" rather than null, so bound text controls show nothing instead
        /// of needing a null value.
        /// </summary>
        [ObservableProperty] private string _facBuscar = "";
        [ObservableProperty] private bool _facHayFiltros;
        /// <summary>
        /// Unlike the other strings, this starts with prompt text, so a bound view shows it from
        /// the start.
        /// </summary>
        [ObservableProperty] private string _facVacio = "Selecciona filtros y pulsa Refrescar.";
        [ObservableProperty] private string _facAccion = "";
        [ObservableProperty] private string _facMedio = "";
        [ObservableProperty] private bool _marcaGlobal;
        /// <summary>
        /// Totals are held as preformatted strings, so number formatting must happen before
        /// assignment; bindings display them as given.
        /// </summary>
        [ObservableProperty] private string _totNeto = "";
        [ObservableProperty] private string _totIva = "";
        [ObservableProperty] private string _totExtras = "";
        [ObservableProperty] private string _totTotal = "";
        [ObservableProperty] private string _totCreditos = "";
        [ObservableProperty] private string _totAdeudado = "";
        [ObservableProperty] private bool _facMuestraTotales;
        [ObservableProperty] private string _facEstado = "";
        /// <summary>
        /// This flag is kept apart from the _facEstado text, so a view can style an error status
        /// without parsing the message.
        /// </summary>
        [ObservableProperty] private bool _facEstadoEsError;
        [ObservableProperty] private int _facPendientes;
        [ObservableProperty] private int _facPorVisar;

        // ── Estado modal abonos ─────────────────────────────────────────
        [ObservableProperty] private bool _abonoAbierto;
        [ObservableProperty] private string _abonoError = "";

        // ── Estado modal importar ───────────────────────────────────────
        [ObservableProperty] private bool _importAbierto;

        // ── Modal detalle de factura ────────────────────────────────────
        [ObservableProperty] private bool _fdAbierto;
        /// <summary>
        /// Nullable; bindings that read through it must handle no row being set.
        /// </summary>
        [ObservableProperty] private FacturaCompraFila? _fdCab;
        [ObservableProperty] private string _fdRefTexto = "";
        [ObservableProperty] private bool _fdTieneRef;
        [ObservableProperty] private bool _fdEsManual;
        [ObservableProperty] private string _fdNeto = "";
        [ObservableProperty] private string _fdIva = "";
        [ObservableProperty] private string _fdExtras = "";
        [ObservableProperty] private string _fdTotal = "";
        [ObservableProperty] private string _fdRazon = "";
        [ObservableProperty] private string _fdEstado = "";
        /// <summary>
        /// This plays the same role for _fdEstado as _facEstadoEsError does for _facEstado.
        /// </summary>
        [ObservableProperty] private bool _fdEstadoEsError;
        [ObservableProperty] private bool _fdPorVisar;
        [ObservableProperty] private bool _fdPuedeVisar;
        [ObservableProperty] private string _fdVisadoTexto = "";
    }
}
