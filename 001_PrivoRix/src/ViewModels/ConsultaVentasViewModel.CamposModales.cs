/*
 * Holds the bindable state of the sales query view model's modal panels: the deletion-reason
 * prompt, customer payments, converting an open document to a quote, the SII invoice assistant and
 * the summary cards. The CommunityToolkit source generator turns each [ObservableProperty] field
 * into a public property that raises change notifications, so the view updates whenever one is
 * set.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System.Runtime.CompilerServices;
using System.Text.Json;
using PrivoRix.Data;

namespace PrivoRix.ViewModels
{
    public partial class ConsultaVentasViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        // ---- Motivos de borrado ----
        [ObservableProperty]
        string motivoBanner2 = "Elige un motivo para borrado/PURGE:";

        [ObservableProperty]
        string motivoPregunta = "Elige el motivo que aparecerá en la caja del PDF.";

        [ObservableProperty]
        string motivoBotonTexto = "Continuar";


        /// <summary>
        /// Nullable, so the selection can be cleared, and it starts as the literal "Ninguno" rather
        /// than empty.
        /// </summary>
        [ObservableProperty]
        private string? motivoSel = "Ninguno";
        
        [ObservableProperty]
        private string motivoOtroTxt = "";

        [ObservableProperty]
        private string motivoError = "";

        // ---- Abonos (cliente: abonos/saldadas) ----
        [ObservableProperty]
        private bool abonosAbierto;


        /// <summary>
        /// Payment amounts are kept as strings starting at "0" rather than as numbers, so they bind
        /// directly to text inputs.
        /// </summary>
        [ObservableProperty]
        private string abonoEfectivoTxt = "0";

        [ObservableProperty]
        private string abonoTarjetasTxt = "0";

        [ObservableProperty]
        private string abonoChequeTxt = "0";

        [ObservableProperty]
        private string abonoTransferTxt = "0";

        // Resumen del pago actual
        [ObservableProperty]
        private string abonosResumen = "";

        [ObservableProperty]
        private bool abonosSaldada;

        [ObservableProperty]
        private string abonosError = "";

        // ---- Convertir Abierto -> Presupuesto (panel) ----
        [ObservableProperty]
        private bool convertirAbierto;
        /// <summary>
        /// Unlike the fields above, these strings have no initializer, so they start as null until
        /// assigned.
        /// </summary>
        [ObservableProperty]
        private string cvBuscar;
        [ObservableProperty]
        private ClienteItem? cvResultadoSel;
        [ObservableProperty]
        private ClienteItem? cvCliente;
        [ObservableProperty]
        private string cvDocNumero;
        [ObservableProperty]
        private string cvError;
        [ObservableProperty]
        private bool cvEnSii;
        [ObservableProperty]
        private string cvAvance;
        [ObservableProperty]
        private bool cvTrabajando;

        // ---- Facturar / SII (panel asistente) ----
        [ObservableProperty]
        private FacturaSiiAsistenteViewModel asistenteFactura;

        /// <summary>
        /// Card texts start as preformatted euro strings with two decimals, so they show a value
        /// from the start.
        /// </summary>
        [ObservableProperty]
        private string cardTotal = "0.00 €";

        [ObservableProperty]
        private string cardPagado = "0.00 €";

        [ObservableProperty]
        private string cardPorCobrar = "0.00 €";

        [ObservableProperty]
        private string cardDocumentos = "Documentos (1)";

        [ObservableProperty]
        private string cardDocumentosDetalle = "";

        [ObservableProperty]
        private string avisoBusqueda = "";

        [ObservableProperty]
        private bool marcaGlobal;

        /// <summary>
        /// The attribute makes every change to TrayendoFactura also raise PropertyChanged for
        /// PuedeTraerFacturaSii, so bindings on that property re-read it whenever this flag
        /// changes.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PuedeTraerFacturaSii))]
        private bool trayendoFactura;

        [ObservableProperty]
        private string avanceFactura = "";

        [ObservableProperty]
        private bool notaSiiPendiente;

    }
}
