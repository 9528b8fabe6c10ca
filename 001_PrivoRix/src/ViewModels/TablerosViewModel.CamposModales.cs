/*
 * Holds the bindable state for the boards view: event filters, the selected board, work site and
 * date range, a notice message, the request, payment, detail and move dialogs, and extended event
 * data entry. Each underscored field gets a public property generated by the CommunityToolkit
 * source generator, which raises change notifications when a new value is set. The UI should
 * assign through those properties, because writing a field directly skips notification.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;

namespace PrivoRix.ViewModels
{
    public partial class TablerosViewModel : ViewModelBase
    {
        // ---------------- Eventos ----------------
        [ObservableProperty] private string _evFase="Todos";
        [ObservableProperty] private string _evZona="Todas";
        [ObservableProperty] private string _evResponsable="Todos";
        [ObservableProperty] private string _evManoObra="Todos";
        [ObservableProperty] private DateTime? _evHasta = new(2026,6,30);
        [ObservableProperty] private DefTablero? _elegido;
        [ObservableProperty] private OpcionFiltro? _obra;
        [ObservableProperty] private DateTime? _desde = new(2026,6,1);
        [ObservableProperty] private DateTime? _hasta = new(2026,6,30);
        [ObservableProperty] private string _aviso="";
        [ObservableProperty] private bool _avisoEsError;
        [ObservableProperty] private bool _solAbierta;
        /// <summary>
        /// These strings have no initializer, so they start as null despite the non-nullable type
        /// until something assigns them.
        /// </summary>
        [ObservableProperty] private string _solTitulo;
        [ObservableProperty] private string _solTexto;
        [ObservableProperty] private string _solError;
        [ObservableProperty] private bool _pagoAbierto;
        [ObservableProperty] private string _pagoTitulo, _pagoTotal;
        [ObservableProperty] private string? _pagoForma;
        [ObservableProperty] private string _pagoComprobante, _pagoError;
        [ObservableProperty] private DateTime? _pagoFecha;
        [ObservableProperty] private bool _detalleAbierto;
        [ObservableProperty] private DetalleWidget? _detalleActual;
        [ObservableProperty] private ComboItemTexto? _agrupacion;
        [ObservableProperty] private bool _movidaAbierta;
        /// <summary>
        /// Setting EvFechaInicial also raises a change for EvCambioDia, so bindings that read that
        /// derived value refresh with it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EvCambioDia))]
        private DateTime? _evFechaInicial;
        /// <summary>
        /// Any change to EvMotivoDia also notifies EvMotivoReprograma and EvMotivoCorrige, so both
        /// dependent values are re-read together.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EvMotivoReprograma))]
        [NotifyPropertyChangedFor(nameof(EvMotivoCorrige))]
        private string _evMotivoDia;
        [ObservableProperty] private string _movidaTexto;

        // Gestión de eventos ampliada ----------------
        [ObservableProperty] private ComboItem? _evItem;
        /// <summary>
        /// Tower and zone number are kept as raw text and start empty rather than null.
        /// </summary>
        [ObservableProperty] private string _evTorre="";
        [ObservableProperty] private string _evZonaNum="";
        [ObservableProperty] private ComboItem? _evInconveniente;
        [ObservableProperty] private string _evBuscarPersona = "";
        [ObservableProperty] private ComboItem? _evCuadrillaCarga;
    }
}
