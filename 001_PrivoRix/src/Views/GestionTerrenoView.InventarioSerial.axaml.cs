using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Windows;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Views
{
    // Gestion IN TERRENO: inventario identificado por serial que nace en Bodega, lo aprueba
    // Cartera y termina entregado a un cliente en terreno. Maneja las 4 operaciones del flujo
    // (1 capturar hoja de bodega, 2 revisar/aprobar, 3 orden de salida con QR, 4 entregar) mas
    // la anulacion, filtrando por operacion cada pestaña. Reutiliza todo el flujo de inventario
    // normal:
    //   - Listado: TerrenoReporteService.GenerarYAbrir (composicion de la Hoja Vegetal).
    //   - Entregar: IrAEntregaAsync -> TicketDialog -> CompletarDocumentoAsync -> GenerarReporteFinal.
    // La API/QR/Conexion (entrega en terreno desde el telefono con QR del codigo de barra) se
    // prepara aca con el boton Configurar.
    public partial class GestionTerrenoView : UserControl
    {
        private PrivoRix.ViewModels.DocumentosViewModel? _docsVm;

        // constructor: el de GestionTerrenoView.axaml.cs

        protected override void OnInitialized()
        {
            base.OnInitialized();
            DataContextChanged += (_, _) => Anclar();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            Anclar();
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            // Unsubscribing on detach stops the shared view-model from keeping this view alive and
            // loading documents into a view that is no longer shown.
            if (_docsVm != null) _docsVm.PropertyChanged -= DocsVm_PropertyChanged;
            _docsVm = null;
        }

        // Entrega rapida: al cambiar la seleccion del documento console el ticket de entrega
        // de ese documento directo en el panel derecho, sin pasar por el pendientes.
        private void Anclar()
        {
            // Anclar runs both on DataContext changes and on attach, so the old handler is dropped
            // first; otherwise each call would add another subscription and load the document
            // twice.
            if (_docsVm != null) { _docsVm.PropertyChanged -= DocsVm_PropertyChanged; _docsVm = null; }
            _docsVm = SharedWidgets.MainVm?.Documentos;
            if (_docsVm != null)
            {
                _docsVm.PropertyChanged += DocsVm_PropertyChanged;
                if (_docsVm.Seleccionado != null)
                    _ = ConsolarSeleccionadoAsync();
            }
        }

        private void DocsVm_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change of the selected document reloads the quick delivery panel.
            if (e.PropertyName != nameof(PrivoRix.ViewModels.DocumentosViewModel.Seleccionado)) return;
            _ = ConsolarSeleccionadoAsync();
        }

        // Delegado del shell: ConfigurarAsync de DocumentosView (accede a servicios privados).
        public static Func<Avalonia.Controls.Window?, int, Avalonia.Controls.StackPanel?, Task>? ConfigurarDelegate { get; set; }

        // Colores del semaforo del configurar de APIs (verde resuelto / amarillo parcial / rojo sin config),
        // asignados por el shell.
        public static Avalonia.Media.IImmutableBrush VerdeBrush { get; set; } = Avalonia.Media.Brushes.Green;
        public static Avalonia.Media.IImmutableBrush AmarilloBrush { get; set; } = Avalonia.Media.Brushes.Gold;
        public static Avalonia.Media.IImmutableBrush RojoBrush { get; set; } = Avalonia.Media.Brushes.Firebrick;

        // Plantilla de las acciones de cada fila (listado, bodega, listado de compra, aprobar,
        // entregar, anular); cada boton lleva la fila en Tag.
        public static Avalonia.Controls.Templates.IDataTemplate AccionesFilaTemplate { get; } =
            new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => CrearAccionesFila());

        // Plantilla del estado de cada fila: etiqueta redondeada con el fondo y el color del estado.
        public static Avalonia.Controls.Templates.IDataTemplate EstadoFilaTemplate { get; } =
            new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) => CrearEstadoFila());

        private static Control CrearAccionesFila()
        {
            var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal };
            // No visibility path, so the PDF listing is offered on every row.
            panel.Children.Add(CrearBotonFila("Listado (PDF)", "IconDocumentoTexto", null, "fila", "rq-ver"));
            panel.Children.Add(CrearBotonFila("Entregar de bodega", "IconCajaFlechaArriba", "PuedeBodega", "fila", "verde", "rq-bodega"));
            panel.Children.Add(CrearBotonFila("Generar listado (compra)", "IconDocumentoTexto", "PuedeListado", "fila", "azul", "rq-listado"));
            panel.Children.Add(CrearBotonFila("Revisar y aprobar", "IconOk", "PuedeAprobar", "fila", "verde", "rq-aprobar"));
            panel.Children.Add(CrearBotonFila("Entregar", "IconCajaFlechaArriba", "PuedeEntregar", "fila", "verde", "rq-entregar"));
            panel.Children.Add(CrearBotonFila("Anular", "IconAnular", "PuedeAnular", "fila", "rq-anular"));
            return panel;
        }

        /// <summary>
        /// A null visiblePath leaves the button always visible; otherwise visibility follows that
        /// boolean on the row.
        /// </summary>
        private static Button CrearBotonFila(string tip, string icono, string? visiblePath, params string[] clases)
        {
            var b = new Button();
            b.Classes.AddRange(clases);
            // An empty binding puts the row object itself in Tag, so click handlers know which row
            // was clicked.
            b.Bind(TagProperty, new Avalonia.Data.Binding());
            ToolTip.SetTip(b, tip);
            if (visiblePath != null)
                b.Bind(IsVisibleProperty, new Avalonia.Data.Binding(visiblePath));
            var icon = new PathIcon { Width = 14, Height = 14 };
            // Binding through a resource observable lets the icon follow theme resource changes.
            icon.Bind(PathIcon.DataProperty, icon.GetResourceObservable(icono));
            b.Content = icon;
            return b;
        }

        private static Control CrearEstadoFila()
        {
            var chip = new Border();
            chip.Bind(Border.BackgroundProperty, new Avalonia.Data.Binding("EstadoFondo"));
            chip.CornerRadius = new CornerRadius(9);
            chip.Padding = new Thickness(8, 2);
            chip.Margin = new Thickness(6, 0);
            chip.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            chip.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            var texto = new TextBlock();
            chip.Child = texto;
            texto.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding("EstadoTexto"));
            texto.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding("EstadoColor"));
            texto.FontSize = 11;
            texto.FontWeight = Avalonia.Media.FontWeight.SemiBold;
            return chip;
        }

        private async Task ConsolarSeleccionadoAsync()
        {
            if (_docsVm?.Seleccionado is not Documento sel) return;
            string? nit = null;
            // A failed client lookup is ignored so the document still loads, just without a NIT
            // (null).
            try { nit = (await Negocio.ClientesAsync(sel.Estacion)).FirstOrDefault(c => c.Idcliente == sel.Idcliente)?.Codigo; }
            catch { }
            // The await above can outlast the selection; loading only when the same document is
            // still selected keeps a slower, older lookup from overwriting the panel with a stale
            // document.
            if (ReferenceEquals(_docsVm.Seleccionado, sel))
                await SharedWidgets.CargarDocumentoRapidoAsync(sel.Estacion, sel, nit);
        }

        protected override void OnDataContextChanged(System.EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Only the terreno view-model triggers an API status refresh; other contexts are
            // ignored.
            if (DataContext is not GestionTerrenoViewModel) return;
            _ = RefrescarEstadoApiAsync();
        }

        // Semaforo del configurar de Entrega API: equipo autorizado (este PC/sesion) + API Key guardada
        // en el entorno del DVR (si la hay).
        private async Task RefrescarEstadoApiAsync()
        {
            long serI = 0;
            // A non-numeric or empty part leaves serI at 0, which skips the per-device lookup and
            // keeps the default URL.
            long.TryParse(Controles.EntPart(Conexion.EstTorrenex), out serI);
            bool autorizado = SesionControl.EquipoConsiderado();
            string baseUrl = Conexion.Url;
            // A non-blank device-specific URL overrides Conexion.Url; GenerarQrApi applies the
            // same rule and the two must stay in step.
            if (serI > 0) { var d0 = await LocalConfig.DeviceConfigGetAsync(serI); if (!string.IsNullOrWhiteSpace(d0.DraxsysUrl)) baseUrl = d0.DraxsysUrl!; }
            bool conKey = await Draxsys.TieneApiKeyAsync(baseUrl);
            // Green needs both an authorized machine and a stored key, yellow exactly one of them,
            // red neither.
            if (autorizado && conKey) { EstadoApiText = "🟢 Listo E/S movil"; EstadoApiBrush = VerdeBrush; }
            else if (autorizado || conKey) { EstadoApiText = "🟡 Incompleto"; EstadoApiBrush = AmarilloBrush; }
            else { EstadoApiText = "🔴 Sin configurar"; EstadoApiBrush = RojoBrush; }
            // La API Key viaja siempre cifrada, para que DasCodes pueda leerla con su propia llave.
            if (conKey)
            {
                try
                {
                    // The key constant is stored as Base64 and decoded to a UTF-8 string before
                    // use.
                    string clave = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(TerrenoModule.ENTREGA_API_LLAVE));
                    string enc = Cifrado.CifrarParaQrSobre(Conexion.ApiKeyEfectiva(), clave);
                    // Any failure while encrypting or rendering clears the image instead of
                    // leaving an earlier QR.
                    ApiKeyQrImagen = EAN39.QrBarcodeBitmap(enc);
                }
                catch { ApiKeyQrImagen = null; }
            }
            else ApiKeyQrImagen = null;
            // The connection QR is built only when an API key exists.
            if (conKey) GenerarQrApi();
        }

        public string? EstadoApiText { get; private set; }
        public Avalonia.Media.IBrush? EstadoApiBrush { get; private set; }
        public Avalonia.Media.Imaging.Bitmap? ApiKeyQrImagen { get; private set; }

        // QR del PC para que DasCodes se conecte directo con base + key + token (escanear desde el telefono).
        public Avalonia.Media.Imaging.Bitmap? QrApiImagen { get; private set; }

        private void GenerarQrApi()
        {
            try
            {
                string baseUrl = Conexion.Url;
                long serI = 0;
                long.TryParse(Controles.EntPart(Conexion.EstTorrenex), out serI);
                // Uses the synchronous device lookup because this method is not async.
                if (serI > 0) { var d2 = LocalConfig.DeviceConfigGet(serI); if (!string.IsNullOrWhiteSpace(d2.DraxsysUrl)) baseUrl = d2.DraxsysUrl!; }
                string token = Conexion.Token;
                // Short property names keep the QR payload small; renaming them changes the
                // payload format.
                string jsonPlano = System.Text.Json.JsonSerializer.Serialize(new { u = baseUrl, k = Conexion.ApiKeyEfectiva(), t = token });
                string clave = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(TerrenoModule.CONFIG_QR_LLAVE));
                string cifrado;
                try { cifrado = Cifrado.CifrarParaQrSobre(jsonPlano, clave); }
                catch { cifrado = jsonPlano; }
                QrApiImagen = EAN39.QrBarcodeBitmap(cifrado);
            }
            catch { QrApiImagen = null; }
        }
    }
}
