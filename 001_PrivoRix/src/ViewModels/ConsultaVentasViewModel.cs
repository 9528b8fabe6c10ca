using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class ConsultaVentasViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeEmitirBoletaSii))] private bool _emitiendoBoleta;

        private readonly System.Action<string>? _irA;

        public ConsultaVentasViewModel() : this(null) { }

        /// <summary>El refresco automático solo ocurre si no hay nada abierto ni a medio editar.</summary>
        public bool PuedeRefrescarSolo => !MotivoAbierto && !ServicioAbierto && !AbonosAbierto
            && !ConvertirAbierto && !EditandoVenta && !CamposModificados;

        public System.Collections.Generic.List<ComboItem> SucursalesFiltro { get; }
        [ObservableProperty] private ComboItem _sucursalFiltro;
        [ObservableProperty] private VentaRow? _seleccionada;
        [ObservableProperty] private bool _estadoEsError;

        [ObservableProperty] private bool _avisoListaEsError;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(ModalDetalleAbierto))] private bool _panelAbierto;
        public bool ModalDetalleAbierto => PanelAbierto;
        public bool HaySeleccion => Seleccionada != null;

        /// <summary>
        /// This is false while editing is in progress, so a second edit cannot start on top of the
        /// first.
        /// </summary>
        public bool PuedeEditar => Seleccionada != null
            && Seleccionada.Estado != "ANULADO"
            && !EditandoVenta
            && Session.HasPerm("consv_editar");

        /// <summary>
        /// A sale referenced by a pending note cannot be voided, even with permission.
        /// </summary>
        public bool PuedeAnular => Seleccionada != null && Seleccionada.Estado != "ANULADO" && !Seleccionada.BloqueadaPorNota
            && Session.HasPerm("ventas_anular");

        /// <summary>Pagar / devolver estado solo si la venta tiene permiso y estado apropiado.</summary>
        public bool PuedeMarcarPagada => Seleccionada != null && Seleccionada.Estado == "DEBE"
            && Session.HasPerm("consv_estado_pago");

        public bool PuedeMarcarDebe   => Seleccionada != null && Seleccionada.Estado == "PAGADO"
            && Session.HasPerm("consv_estado_pago");

        /// <summary>Abono solo en ventas a crédito, con permiso de registrar ventas/pagos.</summary>
        public bool PuedeAbonar => Seleccionada != null && Seleccionada.Estado == "DEBE"
            && (Session.HasPerm("crear_venta") || Session.HasPerm("consv_estado_pago"));

        public bool EsDebe => Seleccionada != null && Seleccionada.Estado == "DEBE";

        /// <summary>Venta referenciada por una nota.</summary>
        public bool SeleccionBloqueada => Seleccionada != null && Seleccionada.BloqueadaPorNota;

        /// <summary>Hay una venta elegida y no está bloqueada: lo que queda permitido.</summary>
        public bool SeleccionOperable => Seleccionada != null && !Seleccionada.BloqueadaPorNota;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(TextoAdjuntarFactura))] private bool _verFacturaPdf;
        [ObservableProperty] private bool _puedeAdjuntarFactura;
        [ObservableProperty] private bool _verAFactura;
        /// <summary>
        /// This also depends on VerFacturaPdf, so a receipt that already has a signed PDF can be
        /// blocked from being issued a second time.
        /// </summary>
        public bool PuedeEmitirBoletaSii => Seleccionada != null && !_emitiendoBoleta && Session.HasPerm("sii_consultar")
            && BoletaSii.SePuedeEmitir(Seleccionada.Tipo, Seleccionada.Estado, VerFacturaPdf);

        /// <summary>La selección actual es una factura.</summary>
        private bool SeleccionEsFactura => Seleccionada != null && (Seleccionada.Tipo ?? "").Trim()
            .StartsWith("FACTURA", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>Se puede IMPRIMIR (distinto de emitir): la boleta o factura que ya tiene
        /// su PDF firmado por el SII. Aún anuladas, para reimprimirlas y archivarlas.</summary>
        public bool PuedeImprimirBoletaSii => Seleccionada != null && VerFacturaPdf && Seleccionada.Estado != "ANULADO"
            && (SeleccionEsFactura || string.Equals((Seleccionada.Tipo ?? "").Trim(), "BOLETA", System.StringComparison.OrdinalIgnoreCase));

        /// <summary>El botón dice «factura» cuando lo es, y los milímetros del papel
        /// que ya está configurado: el usuario no tiene que ir a Configuración.</summary>
        public string TextoImprimirSii => SeleccionEsFactura
            ? $"Imprimir factura ({ImpresionAjustes.PapelMm} mm)"
            : "Imprimir boleta SII";

        /// <summary>Solo una factura se reimprime en tamaño carta: una boleta no lleva
        /// nada que imprimir fuera de la térmica.</summary>
        public bool PuedeImprimirFacturaCarta => Seleccionada != null && SeleccionEsFactura && Seleccionada.Estado != "ANULADO"
            && !Plataforma.EsTelefono;

        [RelayCommand]
        private void ImprimirFacturaCarta()
        {
            // The selection is copied to a local first, so that a change made meanwhile cannot
            // swap sales halfway through.
            var v = Seleccionada; if (v == null) return;
            // A folio of null is passed as an empty string. The method returns null on success and
            // an error message otherwise.
            var err = ImpresionFactura.Carta(v.Id, v.Folio ?? "");
            EstadoEsError = err != null;
            Estado = err ?? "Factura abierta en tamaño carta: imprímela desde ahí en la impresora común.";
        }

        /// <summary>Explica qué se va a imprimir, según se trate de boleta o factura.</summary>
        public string AyudaImprimirSii => SeleccionEsFactura
            ? "Imprime la factura en la térmica con el receptor, el detalle, el desglose y el timbre del SII"
            : "Imprime la boleta en la térmica con el logo, el detalle de productos y el timbre del SII";

        [RelayCommand]
        private async Task ImprimirBoletaSii()
        {
            var v = Seleccionada; if (v == null) return;
            bool factura = SeleccionEsFactura;
            // Invoices and receipts are printed through different services. Either one returns
            // null on success, or an error text.
            string? err = factura
                ? await ImpresionFactura.TermicaAsync(v.Id)
                : await BoletaTermica.ImprimirAsync(v.Id);
            EstadoEsError = err != null;
            Estado = err ?? (factura
                ? "Factura enviada a la impresora con su timbre."
                : "Boleta enviada a la impresora con su timbre.");
        }

        /// <summary>
        /// La boleta se emite directamente en el SII.
        /// </summary>
        [RelayCommand]
        private async Task EmitirBoletaSii()
        {
            var v = Seleccionada;
            // The EmitiendoBoleta check blocks a second emission of the same receipt while the
            // first call is still pending.
            if (v == null || EmitiendoBoleta) return;
            // The id is captured before any await, because the selection can change while the
            // emission is in progress.
            long id = v.Id;
            EmitiendoBoleta = true;
            EstadoEsError = false;
            Estado = "Emitiendo la boleta en el SII…";
            try
            {
                var r = await BoletaSii.EmitirDeVentaAsync(id);
                EstadoEsError = !r.Ok;
                Estado = r.Mensaje;
                // Al terminar aparece su PDF, para imprimirla.
                if (r.Ok)
                {
                    // Refreshing can replace or clear the selection. The PDF check below runs only
                    // if the same sale is still selected, so that a different sale never receives
                    // this sale's attachment state.
                    Refrescar();
                    if (Seleccionada?.Id == id)
                    {
                        using var con = Db.Open();
                        // The database connection stays open just long enough for these two reads
                        // and is disposed at the end of this block.
                        VerFacturaPdf = FacturaAdjunta.Tiene(con, id);
                        NombreFactura = FacturaAdjunta.Nombre(con, id);
                    }
                }
            }
            finally
            {
                // This runs even when the emission throws, so the button is never left disabled.
                // The printing flags are recalculated here because they depend on VerFacturaPdf,
                // which may have just been changed above.
                EmitiendoBoleta = false;
                OnPropertyChanged(nameof(PuedeEmitirBoletaSii));
                OnPropertyChanged(nameof(PuedeImprimirBoletaSii));
                OnPropertyChanged(nameof(PuedeImprimirFacturaCarta));
            }
        }
        [ObservableProperty] private ComboItem? _medioPagoSel;

        // ---- Edición ----
        [ObservableProperty] private bool _editandoVenta;
        [ObservableProperty] private ClienteItem? _editClienteSel;
        [ObservableProperty] private ComboItem? _editMedioSel;
        [ObservableProperty] private bool _puedeEditarMedio;
        [ObservableProperty] private bool _documentoAnulado;

        // Máscaras mutuamente excluyentes según tipo de venta
        [ObservableProperty] private bool _mpPagoHabilitado;   // CONTADO  → Medio de pago
        [ObservableProperty] private bool _mpAbonosHabilitado; // CREDITO  → Tabla de abonos
        [ObservableProperty] private bool _mpDebeHabilitado;   // PRORROGA → Próximo vencimiento
        [ObservableProperty] private bool _camposEditables;
        [ObservableProperty] private bool _puedeGuardarConsulta;

        /// <summary>
        /// These are the values of NumDoc, NcAtencion and NcDetalle at load time, in that order.
        /// CamposModificados compares against them, so they must be reset every time a sale is
        /// loaded.
        /// </summary>
        private (string, string, string) _camposOriginales;
        private long? _medioIdCargado;
        private double _totalCargado;
        private double _adeudadoCargado;

        // ---- Factura PDF ----
        [ObservableProperty] private bool _massFormaHabilitada;

        public bool PuedeMasivo => Session.HasPerm("consv_estado_pago");

        /// <summary>Etiqueta del botón según estado: "Adjuntar factura" si no hay PDF,
        /// "Reemplazar factura" si ya tiene uno. Evita pisar el PDF sin querer.</summary>
        public string TextoAdjuntarFactura => VerFacturaPdf ? "Reemplazar factura" : "Adjuntar factura";

        /// True si hay campos editados pero no guardados.
        public bool CamposModificados => PanelAbierto
            && (NumDoc != _camposOriginales.Item1
                || NcAtencion != _camposOriginales.Item2
                || NcDetalle != _camposOriginales.Item3);
        // ---- Motivo de anulación ----
        public const string OtroMotivo = "Otro motivo (especificar abajo)";
        [ObservableProperty] private bool _motivoAbierto;
        [ObservableProperty] private string? _motivoSel;
        private System.Action<string>? _alConfirmarMotivo;

        // ---- Modal detalle ----

        [ObservableProperty] private bool _confirmandoAnulacion;
        [ObservableProperty] private bool _abonosAbierto;
        [ObservableProperty] private bool _abonosSaldada;
        [ObservableProperty] private bool _convertirAbierto;
        [ObservableProperty] private ClienteItem? _cvResultadoSel, _cvCliente;
        [ObservableProperty] private bool _cvEnSii;
        [ObservableProperty] private bool _cvTrabajando;
        /// Todo el proceso de convertir una boleta (y facturar cualquier venta) ocurre
        /// dentro de esta consulta: el asistente ocupa el centro y se sirve de los mismos
        /// botones, el buscador y la maqueta que ella ya usa.
        [ObservableProperty] private FacturaSiiAsistenteViewModel? _asistenteFactura;
        /// <summary>
        /// The free-text reason applies only when this exact constant is chosen. Changing its text
        /// changes which choice is treated as "other".
        /// </summary>
        public bool MotivoEsOtro => MotivoSel == OtroMotivo;

        public bool AbonosEditables => !AbonosSaldada;
        public bool CvManual => !CvEnSii;
        public string CvTextoBoton => CvEnSii ? "Emitir en el SII" : "Convertir a Factura";
        /// <summary>
        /// A manual conversion needs a typed document number, made of something other than spaces.
        /// Issuing in the SII does not need one.
        /// </summary>
        public bool CvPuedeConfirmar => !CvTrabajando && CvCliente != null
            && (CvEnSii || CvDocNumero.Trim().Length > 0);

        // ---- Carga progresiva (lote + «Ver más») ----
        public const int PorParteMovil = 150;

        private int _mostradas;
        private bool _suspenderCarga;
        [ObservableProperty] private bool _marcaGlobal;
        private bool _marcandoTodas;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeTraerFacturaSii))] private bool _trayendoFactura;

        private System.Threading.CancellationTokenSource? _esperaFactura;

        // ---- Comprobar nota en el SII ----
        [ObservableProperty]
        private bool _notaSiiPendiente;
        /// <summary>
        /// This holds the document type code: 61 for a credit note, 56 for a debit note.
        /// </summary>
        [ObservableProperty] private int _tipoNotaSiiPendiente; // 61 NC · 56 ND
        [ObservableProperty] private bool _estadoNotaSiiEsError;
        private Avalonia.Threading.DispatcherTimer? _sondeoNotaSii;
        private bool _sondeandoNotaSii;

        private bool _notaEsDeBoleta;
        private double _montoBoletaNota;

        [ObservableProperty] private bool _servicioAbierto;
        private System.Action? _alConfirmarServicio;

        public double AltoDetalles
        {
            get
            {
                int lineas = Detalles.Count;
                // Worked example: with 3 lines, one of which has extra content, the height is 38 +
                // 48 + 34 + 34 + (7 − 3) × 34 + 6 = 296. Only the first 7 lines count toward the
                // height; 38 and 6 frame the table, and missing rows are padded to 7 at 34 each.
                // With more than 7 lines the height stays fixed at the height of those first 7.
                return 38 + System.Linq.Enumerable.Sum(System.Linq.Enumerable.Take(Detalles, 7), d => d.TieneExtra ? 48 : 34)
                     + System.Math.Max(0, 7 - lineas) * 34 + 6;
            }
        }

    }
}
