/*
 * Holds the bindable state for an obra's detail screen: the payment status with its action dialog,
 * invoice panel and SII status, plus the "Gasto" and "Envío de materiales" dialogs. Each
 * [ObservableProperty] field makes the CommunityToolkit source generator emit a public property,
 * named without the underscore and capitalised, that raises PropertyChanged only when the assigned
 * value differs.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Helpers;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // ---------- Detalle obra: Estado de pago ----------
    [ObservableProperty] private double _avPiso;
    [ObservableProperty] private string _avTope;
    [ObservableProperty] private bool _epAbierto;
    /// <summary>
    /// Nullable, so the property can hold null when no date is set.
    /// </summary>
    [ObservableProperty] private DateTime? _epFecha;
    [ObservableProperty] private string _epObservaciones;

    [ObservableProperty] private string _epResumen;

    [ObservableProperty] private string _epError;

    [ObservableProperty] private bool _epHayMonto;

    // Acción sobre el estado de pago
    [ObservableProperty] private bool _epAccionAbierta;
    /// <summary>
    /// Setting EpAccionEsAnular also raises PropertyChanged for EpAccionEtiqueta, so any binding to
    /// that label re-reads it whenever the flag changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EpAccionEtiqueta))]
    private bool _epAccionEsAnular;
    [ObservableProperty] private string _epAccionTitulo;
    [ObservableProperty] private string _epAccionTexto;
    [ObservableProperty] private DateTime? _epAccionFecha;
    [ObservableProperty] private string _epAccionError;

    // Panel de factura
    [ObservableProperty] private bool _factAbierto;
    [ObservableProperty] private string _factTitulo;
    [ObservableProperty] private string _factDetalle;
    [ObservableProperty] private string _factFolio;
    [ObservableProperty] private string _factError;

    [ObservableProperty] private bool _factPideTurno;

    // ---------- Detalle obra: SII (facturación electrónica) ----------
    [ObservableProperty] private bool _epSiiPendiente;
    [ObservableProperty] private string _epSiiEstado;
    [ObservableProperty] private bool _epSiiEsError;

    // ---------- Diálogo "Gasto" (detalle obra) ----------
    [ObservableProperty] private string _gTipo;
    [ObservableProperty] private string _gDescripcion;
    [ObservableProperty] private string _gProveedor;
    [ObservableProperty] private string _gDocumento;
    [ObservableProperty] private string _gMontoTxt;
    [ObservableProperty] private DateTime? _gFecha;
    [ObservableProperty] private ComboItem _gPartida;
    [ObservableProperty] private string _gTotal;

    // ---------- Diálogo "Envío de materiales" ----------
    [ObservableProperty] private string _buscarMaterialEnvio;
    /// <summary>
    /// Nullable, so MaterialEnvio can be null when no suggestion is set; the generated property
    /// accepts and notifies null like any other value.
    /// </summary>
    [ObservableProperty] private SugerenciaMov? _materialEnvio;
    [ObservableProperty] private string _envioCantidadTxt;
    [ObservableProperty] private DateTime? _nFecha;
}
