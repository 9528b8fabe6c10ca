/*
 * Declares the bindable state of ObrasViewModel for a fixed bottom panel with its state-change
 * panel, new-entry inputs, a searchable filtered list with summary counts, and a map tab. Each
 * [ObservableProperty] field makes the CommunityToolkit source generator emit a public property,
 * such as EpFichaAbierta from _epFichaAbierta, that raises change notifications when set to a
 * different value, so bound views refresh. The code holds only fields and initial values, with no
 * logic.
 */
using System;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;

namespace PrivoRix.ViewModels
{
    public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        // ===== Estado Pagos cola: panel fijo inferior =====
        [ObservableProperty] private bool _epFichaAbierta;
        /// <summary>
        /// Nullable, so anything bound to it must cope with no row being set.
        /// </summary>
        [ObservableProperty] private EstadoPagoRow? _epFicha;
        [ObservableProperty] private string _epFichaError = "";
        [ObservableProperty] private bool _epFichaErrorEsError;

        // Panel de cambio de estado.
        [ObservableProperty] private bool _epCambioAbierto;
        [ObservableProperty] private string _epCambioEstado = "";
        [ObservableProperty] private string _epCambioMotivo = "";
        /// <summary>
        /// Nullable so the date can stay empty in the change panel.
        /// </summary>
        [ObservableProperty] private DateTime? _epCambioFecha;
        [ObservableProperty] private string _epCambioForma = "";
        [ObservableProperty] private string _epCambioError = "";

        [ObservableProperty]
        private string _nTexto = "";

        [ObservableProperty]
        private string _nTipo = "";

        [ObservableProperty]
        private ImportanciaItem _nImportancia = null!;

        // Buscador y filtros.
        [ObservableProperty]
        private string _lbBuscar = "";

        // Filtro fecha contra DATF (fecha del pendiente).
        [ObservableProperty]
        private DateTime? _lbDesde;

        [ObservableProperty]
        private DateTime? _lbHasta;

        [ObservableProperty]
        private string _lbTipo = "Importancia";

        /// <summary>
        /// Same null! start as NImportancia, with the same need to assign it before use.
        /// </summary>
        [ObservableProperty]
        private ImportanciaItem _lbImportancia = null!;

        [ObservableProperty]
        private string _lbResumen = "";

        [ObservableProperty]
        private string _lbBajas = "";

        [ObservableProperty]
        private string _lbMedias = "";

        [ObservableProperty]
        private string _lbAltas = "";

        [ObservableProperty] private bool _lbVacio;

        [ObservableProperty]
        private string _lbVacioTxt = "";

        // ===== Ubicación / Mapa (pestaña "Ubicación") =====
        [ObservableProperty] private double _gLat = 42.43;
        [ObservableProperty] private double _gLng = -6.27;
        /// <summary>
        /// Starts matching the text below, since 837000 / 1000 = 837 gives "837 km", but the two
        /// are separate fields and nothing here keeps them in step.
        /// </summary>
        [ObservableProperty] private double _gRadioM = 837000;
        [ObservableProperty]
        private string _gRadio = "837 km";
        [ObservableProperty] private EncuadreMapa _gEncuadre = EncuadreMapa.Espana;
        [ObservableProperty] private CapaMapa _gCapa = CapaMapa.Calles;
        [ObservableProperty] private bool _gSatelite;
        [ObservableProperty]
        private string _gBuscar = "";
        [ObservableProperty]
        private string _gBuscarEstado = "";
        [ObservableProperty] private bool _gBuscando;
        [ObservableProperty]
        private string _gTorres = "";
        [ObservableProperty]
        private string _gPisos = "";
    }
}
