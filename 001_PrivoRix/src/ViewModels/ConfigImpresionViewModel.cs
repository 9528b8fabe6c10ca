/*
 * Drives a print-settings screen with two parts: per-module print-medium rows that are saved as
 * soon as they change, and thermal-print settings that are edited as text, previewed live and
 * written to ImpresionAjustes only on save. The constructor builds the module rows and then calls
 * CargarTermica, which fills the controls from the stored settings while _cargandoTermica is set,
 * so loading does not count as an edit. Each later control change runs through its generated
 * On…Changed hook to Cambio, which marks the settings unsaved and calls Previsualizar.
 * Previsualizar recomputes the on-screen geometry at 4 px per mm and the voucher text, and for a
 * boleta or factura it also starts a delayed async render. ImprimirPrueba first calls
 * GuardarTermica and stops if validation failed.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class ConfigImpresionViewModel : ViewModelBase
    {
        /// <summary>
        /// Labels offered in the test-document selector; DocPrueba is compared against them to
        /// choose between the voucher text preview and the rendered document.
        /// </summary>
        public const string DocVoucher = "Voucher";
        public const string DocBoleta = "Boleta electrónica";
        public const string DocFactura = "Factura electrónica";

        // ---- Módulos ----
        public ObservableCollection<ImpresionModuloRow> Modulos { get; } = new();
        [ObservableProperty]
        private string _estadoMsg = "";
        /// <summary>
        /// Printer choice is offered only on Windows and macOS, the same test that ImprimirPrueba
        /// uses before it falls back to showing the voucher as text.
        /// </summary>
        public bool EligeImpresora { get; } = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

        public string[] Documentos { get; } = { DocVoucher, DocBoleta, DocFactura };

        /// <summary>
        /// OnDocPruebaChanged calls Previsualizar directly rather than Cambio, so switching the
        /// sample document redraws without marking settings unsaved.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PreviaEsVoucher), nameof(PreviaEsDocumento))]
        private string _docPrueba = DocVoucher;
        // La vista previa pinta el documento que se está configurando.
        [ObservableProperty]
        private Bitmap? _previaDocumento;
        [ObservableProperty]
        private string _previaDocumentoMsg = "";
        /// <summary>
        /// Token source of the latest document render; each new DibujarDocumentoAsync cancels the
        /// previous one, so only the newest result reaches PreviaDocumento.
        /// </summary>
        private CancellationTokenSource? _previaCts;

        public ObservableCollection<string> Impresoras { get; } = new();
        /// <summary>
        /// Order matters: CargarTermica picks Papeles[1] for 58 mm, and both Previsualizar and
        /// GuardarTermica read the paper from the "58" prefix of the text.
        /// </summary>
        public string[] Papeles { get; } = { "80 mm (estándar)", "58 mm (angosto)" };

        [ObservableProperty]
        private string _impresoraSel;   // se pone en CargarTermica()
        [ObservableProperty]
        private string _papelSel = "80 mm (estándar)";
        /// <summary>
        /// Margins and sizes stay as text so that anything can be typed; Leer checks each one
        /// against its own range before use.
        /// </summary>
        [ObservableProperty]
        private string _margenIzqTxt = "2";
        [ObservableProperty]
        private string _margenDerTxt = "2";
        [ObservableProperty]
        private string _margenSupTxt = "2";
        [ObservableProperty]
        private string _margenInfTxt = "8";
        [ObservableProperty]
        private string _letraTxt = "100";
        [ObservableProperty]
        private bool _mostrarLogo = true;
        [ObservableProperty]
        private string _logoAltoTxt = "20";
        [ObservableProperty]
        private bool _negrita;
        /// <summary>
        /// Starts from the stored setting; its change hook writes it back at once, independent of
        /// the Save button.
        /// </summary>
        [ObservableProperty]
        private bool _vistaPreviaAntes = ImpresionAjustes.VistaPrevia;

        // El estado viene en texto y el fondo lo elige la propiedad de al
        // lado, como en cualquier otro aviso del sistema.
        [ObservableProperty]
        private string _estadoTermica = "";
        /// <summary>
        /// GuardarTermica sets this to true before validating, so every early return leaves an
        /// error state, and ImprimirPrueba reads it to decide whether to continue.
        /// </summary>
        [ObservableProperty]
        private bool _estadoTermicaEsError;
        // Cambios que todavía no entraron a la configuración, y por tanto no
        // salen impresos.
        [ObservableProperty]
        private bool _termicaSinGuardar;

        // ---- Vista previa visual ----
        private const double PxPorMm = 4.0; // 1 mm = 4 px en la vista previa
        /// <summary>
        /// Initial width 80 mm × 4 px/mm = 320 px.
        /// </summary>
        [ObservableProperty]
        private double _papelPx = 80 * PxPorMm;
        [ObservableProperty]
        private double _fuentePx = 12.0;
        /// <summary>
        /// Initial padding is 8 px (2 mm) on the left, top and right and 32 px (8 mm) at the
        /// bottom, matching the default text fields.
        /// </summary>
        [ObservableProperty]
        private Thickness _margenContenido = new Thickness(8, 8, 8, 8 * PxPorMm);
        [ObservableProperty]
        private string _vistaPrevia = "";
        [ObservableProperty]
        private double _logoAltoPx = 20 * PxPorMm;
        [ObservableProperty]
        private bool _logoVisible;
        [ObservableProperty]
        private bool _negritaPrevia;
        [ObservableProperty]
        private Thickness _guiaIzqPos = new Thickness(8, 0, 0, 0);
        [ObservableProperty]
        private Thickness _guiaDerPos = new Thickness(0, 0, 8, 0);
        /// <summary>
        /// Decoded once in CargarTermica; it is null when there is no company logo or decoding
        /// throws, and then LogoVisible stays false.
        /// </summary>
        public Bitmap? Logo { get; private set; }
        // Cambiar un control muestra el resultado antes de que se guarde; es
        // solo la previa, el botón Guardar es el que dice "guardado".
        private bool _cargandoTermica;


        public ConfigImpresionViewModel()
        {
            // Each tuple is the module key, title, subtitle and icon resource key.
            foreach (var (clave, titulo, subtitulo, icono) in new[]
            {
                ("ventas", "Ventas", "Comprobante al finalizar una venta", "IconCarrito"),
                ("factura", "Factura", "Al guardar una factura y al reimprimirla desde Consulta de Ventas", "IconInformes"),
                ("consulta_ventas", "Consulta de Ventas", "Reimpresión de comprobantes desde consulta", "IconBuscar"),
                ("pedidos", "Pedidos / Cotizaciones", "Impresión de pedidos y cotizaciones", "IconDocumentoTexto"),
                ("ot", "Órdenes de Trabajo", "Impresión de órdenes de trabajo", "IconPortapapelesTarea"),
                ("traspasos", "Traspasos", "Comprobante de traspaso de mercadería", "IconTraspasos")
            })
            {
                // Cargando is held true while the stored medium is assigned and lowered before
                // AlCambiar is attached.
                var fila = new ImpresionModuloRow
                {
                    Clave = clave,
                    Titulo = titulo,
                    Subtitulo = subtitulo,
                    IconoKey = icono,
                    Cargando = true
                };
                // The stored medium for this key, converted to the text the row shows.
                fila.MedioSel = ImpresionAjustes.MedioTexto(ImpresionAjustes.MedioDe(clave));
                fila.Cargando = false;
                // Attached last, so later changes in the row call Guardar, which stores that
                // module's medium immediately.
                fila.AlCambiar = Guardar;
                Modulos.Add(fila);
            }

            CargarTermica();
        }

        public bool PreviaEsVoucher => DocPrueba == DocVoucher;
        public bool PreviaEsDocumento => !PreviaEsVoucher;

        private void CargarTermica()
        {
            // With the flag set, Cambio returns early for every field assigned below, so loading
            // neither marks changes nor redraws once per field; finally clears it even if a step
            // throws.
            _cargandoTermica = true;
            try
            {
                Impresoras.Clear();
                foreach (var n in ImpresionVoucher.OpcionesImpresora()) Impresoras.Add(n);
                var actual = ImpresionDirecta.Impresora;
                // La guardada puede no estar instalada: se deja visible y elegible.
                if (actual.Length > 0 && !Impresoras.Contains(actual)) Impresoras.Add(actual);
                // An empty stored printer means the default entry. GuardarTermica maps that entry
                // back to "".
                ImpresoraSel = actual.Length > 0 ? actual : ImpresionVoucher.Predeterminada;

                // Any stored width of 58 mm or less selects the narrow option; everything else
                // selects 80 mm.
                PapelSel = ImpresionAjustes.PapelMm <= 58 ? Papeles[1] : Papeles[0];
                MargenIzqTxt = Mm(ImpresionAjustes.MargenIzqMm);
                MargenDerTxt = Mm(ImpresionAjustes.MargenDerMm);
                MargenSupTxt = Mm(ImpresionAjustes.MargenSupMm);
                MargenInfTxt = Mm(ImpresionAjustes.MargenInfMm);
                // Written in the invariant culture so that Leer, which parses invariantly, reads
                // it back.
                LetraTxt = ImpresionAjustes.EscalaPct.ToString(System.Globalization.CultureInfo.InvariantCulture);
                MostrarLogo = ImpresionAjustes.MostrarLogo;
                LogoAltoTxt = Mm(ImpresionAjustes.LogoAltoMm);
                Negrita = ImpresionAjustes.Negrita;
                try
                {
                    // Logo failures are swallowed; the preview only hides the logo.
                    var logo = ImpresionDialogo.LogoEmpresa();
                    Logo = logo is null ? null
                        : Imagenes.Decodificar(logo.Value.Base64, 600);
                }
                catch { Logo = null; }
            }
            finally { _cargandoTermica = false; }
            // After the flag is released, one explicit redraw replaces the per-field ones, and the
            // freshly loaded values count as saved.
            TermicaSinGuardar = false;
            Previsualizar();
        }

        /// <summary>
        /// At most one decimal in the current culture, e.g. 2.5 becomes "2,5" where the comma is
        /// the separator; Leer turns the comma back into a dot.
        /// </summary>
        private static string Mm(double v) => v.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

        // Valida sin tocar ImpresionAjustes.
        private static bool Leer(string txt, double min, double max, out double v)
            => double.TryParse((txt ?? "").Trim().Replace(",", "."),
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out v) && v >= min && v <= max;

        /// <summary>
        /// Common target of every settings change hook except DocPrueba and VistaPreviaAntes.
        /// </summary>
        private void Cambio()
        {
            if (_cargandoTermica) return;
            TermicaSinGuardar = true;
            Previsualizar();
        }

        // La vista previa dibuja exactamente lo que se emitirá, así el usuario
        // sabe si entra el texto o hay que achicar la letra / ampliar el papel.
        private void Previsualizar()
        {
            var papel = PapelSel.StartsWith("58") ? 58 : 80;
            // Si algo no pasa la validación, la vista previa usa el valor por
            // defecto del campo.
            if (!Leer(MargenIzqTxt, 0, 15, out var mi)) mi = 2;
            if (!Leer(MargenDerTxt, 0, 15, out var md)) md = 2;
            if (!Leer(MargenSupTxt, 0, 30, out var ms)) ms = 2;
            if (!Leer(MargenInfTxt, 0, 60, out var mf)) mf = 8;
            // The percentage is later cast to int, truncating, e.g. 99.7 becomes 99, the same as
            // GuardarTermica stores.
            if (!Leer(LetraTxt, 60, 150, out var letra)) letra = 100;
            if (!Leer(LogoAltoTxt, 5, 50, out var la)) la = 20;

            // Mismo cálculo que al imprimir.
            int columnas = ImpresionAjustes.ColumnasPara(papel, mi, md, (int)letra);

            // La vista previa se dibuja en la escala de la pantalla, no en la de
            // la impresora: dejarla muy chica la hacía inútil.
            PapelPx = papel * PxPorMm;
            // FuentePtPara gives points; 0.3528 mm per point times 4 px/mm, e.g. 10 pt → 10 ×
            // 0.3528 × 4 ≈ 14.1 px, never below 4 px.
            FuentePx = Math.Max(4, ImpresionAjustes.FuentePtPara((int)letra) * 0.3528 * PxPorMm);
            // Thickness order is left, top, right, bottom.
            MargenContenido = new Thickness(
                mi * PxPorMm,
                ms * PxPorMm, md * PxPorMm, mf * PxPorMm);
            LogoAltoPx = la * PxPorMm;
            // Guide lines sit at each margin, measured from their own paper edge.
            GuiaIzqPos = new Thickness(mi * PxPorMm, 0, 0, 0);
            GuiaDerPos = new Thickness(0, 0, md * PxPorMm, 0);
            LogoVisible = MostrarLogo && Logo != null;
            NegritaPrevia = Negrita;
            // A text-preview failure is swallowed so the rest of the screen keeps working; the
            // document render is fire-and-forget and catches its own exceptions.
            try
            {
                VistaPrevia = Voucher.GenerarVistaPrevia(columnas);
            }
            catch { /* la previa nunca debe impedir guardar */ }
            // La boleta y la factura son imágenes: la previa del voucher
            // no las muestra, pero el usuario tiene que poder revisar su papel.
            if (PreviaEsDocumento)
                _ = DibujarDocumentoAsync(new ImpresionAjustes.Borrador(
                    papel, mi, md, ms, mf, (int)letra, MostrarLogo, la, Negrita));
        }

        /// <summary>
        /// Uses the last emitted document that has an SII PDF; when there is none (folio 0), it
        /// builds a forced sample, as a factura if that is selected.
        /// </summary>
        private string HtmlDocumento(bool conGuion)
        {
            bool factura = DocPrueba == DocFactura;
            long folio = BoletaTermica.UltimoConPdfSii(factura);
            return folio > 0
                ? BoletaTermica.GenerarHtml(folio, conGuion)
                : BoletaTermica.GenerarHtml(0, conGuion, forzarMuestra: true, facturaDeMuestra: factura);
        }

        // Dibuja el documento como se imprimirá, con la misma pasada del SII y
        // los borradores de los controles. Si la pasada no contesta, se dice.
        private async Task DibujarDocumentoAsync(ImpresionAjustes.Borrador b)
        {
            // Cancelling the previous render makes rapid edits supersede each other.
            _previaCts?.Cancel();
            var cts = _previaCts = new CancellationTokenSource();
            try
            {
                // The 350 ms wait acts as a debounce: a newer edit cancels this one before any
                // HTML is built or rendered.
                await Task.Delay(350, cts.Token);
                string html = ImpresionAjustes.ConBorrador(b, () => HtmlDocumento(false));
                if (BoletaSii.ModoPruebas)
                {
                    // En modo de pruebas no se dibuja la vista previa.
                    PreviaDocumentoMsg = "";
                    return;
                }
                // "Drawing…" is shown only when there is no earlier image; otherwise the old image
                // stays visible while the new one renders.
                PreviaDocumentoMsg = PreviaDocumento is null ? "Dibujando…" : "";
                var dib = await SiiBridge.RenderizarHtmlAsync(html, b.PapelMm, cts.Token, false);
                // A newer draw may have started during the await; its result must not be
                // overwritten by this older one.
                if (cts.IsCancellationRequested) return;
                // Bitmap(string) lo trata como RUTA de archivo: el PNG va por stream.
                using var ms = new System.IO.MemoryStream(dib.Png);
                PreviaDocumento = new Bitmap(ms);
                PreviaDocumentoMsg = "";
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Errors from a superseded draw are ignored, so they cannot clear a newer image or
                // message.
                if (cts.IsCancellationRequested) return;
                PreviaDocumento = null;
                PreviaDocumentoMsg = "La vista previa de la boleta y la factura la dibuja el puente SII de este equipo, y ahora no responde ("
                    + ex.Message.TrimEnd('.') + "). Instálalo o actualízalo en Impuestos → Configuración SII. Los ajustes se aplican igual al imprimir.";
            }
        }

        // Lo que se arrastra queda alineado a la rejilla de medio milímetro y
        // nunca sobrepasa el límite vigente.
        public void FijarMargenIzqDesdeArrastre(double mm)
            => MargenIzqTxt = Math.Clamp(Math.Round(mm * 2) / 2, 0, 15).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// Same as the left margin. For example, 3.26 → round(6.52) = 7 → 3.5 mm. Math.Round rounds
        /// halves to even, so 1.25 → round(2.5) = 2 → 1.0, and the result is then clamped to 0–15.
        /// </summary>
        public void FijarMargenDerDesdeArrastre(double mm)
            => MargenDerTxt = Math.Clamp(Math.Round(mm * 2) / 2, 0, 15).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);

        /// <summary>
        /// The six fields are checked in order, and the first failure sets its message and returns
        /// before anything is stored, so a save is never partial.
        /// </summary>
        [RelayCommand]
        private void GuardarTermica()
        {
            EstadoTermicaEsError = true;
            if (!Leer(MargenIzqTxt, 0, 15, out var mi)) { EstadoTermica = "El margen izquierdo debe estar entre 0 y 15 mm."; return; }
            if (!Leer(MargenDerTxt, 0, 15, out var md)) { EstadoTermica = "El margen derecho debe estar entre 0 y 15 mm."; return; }
            if (!Leer(MargenSupTxt, 0, 30, out var ms)) { EstadoTermica = "El margen superior debe estar entre 0 y 30 mm."; return; }
            if (!Leer(MargenInfTxt, 0, 60, out var mf)) { EstadoTermica = "El avance final debe estar entre 0 y 60 mm."; return; }
            if (!Leer(LetraTxt, 60, 150, out var letra)) { EstadoTermica = "El tamaño de letra debe estar entre 60% y 150%."; return; }
            if (!Leer(LogoAltoTxt, 5, 50, out var la)) { EstadoTermica = "El alto del logo debe estar entre 5 y 50 mm."; return; }

            // A null printer or the default entry is stored as "", which CargarTermica reads back
            // as the default.
            ImpresionDirecta.FijarImpresora(ImpresoraSel == null || ImpresoraSel == ImpresionVoucher.Predeterminada ? "" : ImpresoraSel);
            ImpresionAjustes.PapelMm = PapelSel.StartsWith("58") ? 58 : 80;
            ImpresionAjustes.MargenIzqMm = mi;
            ImpresionAjustes.MargenDerMm = md;
            ImpresionAjustes.MargenSupMm = ms;
            ImpresionAjustes.MargenInfMm = mf;
            ImpresionAjustes.EscalaPct = (int)letra;
            ImpresionAjustes.MostrarLogo = MostrarLogo;
            ImpresionAjustes.LogoAltoMm = la;
            ImpresionAjustes.Negrita = Negrita;
            EstadoTermicaEsError = false;
            TermicaSinGuardar = false;
            // Font size and column count are read back from ImpresionAjustes, which derives them
            // from the values just stored.
            EstadoTermica = $"Guardado: papel {ImpresionAjustes.PapelMm} mm · letra {ImpresionAjustes.FuentePt:0.#} pt · {ImpresionAjustes.Columnas} columnas.";
        }

        // Guarda los ajustes e imprime una muestra del documento que está
        // seleccionado, igual a la vista previa: el voucher como texto; la
        // boleta y la factura como su papel de verdad.
        [RelayCommand]
        private async Task ImprimirPrueba()
        {
            // Saving first makes the printed sample use exactly the validated settings shown in
            // the preview.
            GuardarTermica();
            if (EstadoTermicaEsError) return;
            if (PreviaEsDocumento)
            {
                EstadoTermica = "Enviando la muestra a la impresora…";
                var errDoc = await ImpresionDirecta.ImprimirAsync(HtmlDocumento(false),
                    HtmlDocumento(true), "torrenex_prueba", false, "Vista previa", 0);
                EstadoTermicaEsError = errDoc != null;
                // ?? binds looser than +, so the whole concatenated message is used only when
                // errDoc is null.
                EstadoTermica = errDoc ?? DocPrueba
                    + " de muestra enviada a "
                    + (ImpresionDirecta.Impresora.Length > 0
                        ? "«" + ImpresionDirecta.Impresora + "»."
                        : "la impresora predeterminada.")
                    + (BoletaSii.ModoPruebas || BoletaTermica.UltimoConPdfSii(DocPrueba == DocFactura) > 0
                        ? " Es la última emitida, con su timbre del SII."
                        : " Aún no hay una emitida con su PDF del SII: sale como MUESTRA con un timbre de demostración.");
                return;
            }
            // Uses the stored column count, which GuardarTermica has just refreshed.
            var prueba = Voucher.GenerarVistaPrevia(ImpresionAjustes.Columnas);
            // On other platforms nothing is sent to a printer; the voucher text is only shown.
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
            {
                Plataforma.MostrarVoucherTexto(prueba);
                return;
            }
            var err = ImpresionDialogo.Imprimir(prueba);
            EstadoTermicaEsError = err != null;
            // As above, the success text is built only when err is null.
            EstadoTermica = err ?? "Prueba enviada a "
                + (ImpresionAjustes.Impresora.Length > 0
                    ? "«" + ImpresionAjustes.Impresora + "»."
                    : "la impresora predeterminada.")
                + " Si sale cortada o muy chica, ajusta y vuelve a probar.";
        }

        /// <summary>
        /// Callback for module rows: stores the row's medium under its key at once, separately from
        /// the thermal settings.
        /// </summary>
        private void Guardar(ImpresionModuloRow fila)
        {
            ImpresionAjustes.FijarMedio(fila.Clave, ImpresionAjustes.MedioDesdeTexto(fila.MedioSel));
            EstadoMsg = "Preferencia guardada.";
        }

        /// <summary>
        /// Every settings hook below goes through Cambio, so the _cargandoTermica check covers all
        /// of them.
        /// </summary>
        partial void OnDocPruebaChanged(string value) => Previsualizar();
        partial void OnImpresoraSelChanged(string value) => Cambio();
        partial void OnPapelSelChanged(string value) => Cambio();
        partial void OnMargenIzqTxtChanged(string value) => Cambio();
        partial void OnMargenDerTxtChanged(string value) => Cambio();
        partial void OnMargenSupTxtChanged(string value) => Cambio();
        partial void OnMargenInfTxtChanged(string value) => Cambio();
        partial void OnLetraTxtChanged(string value) => Cambio();
        partial void OnMostrarLogoChanged(bool value) => Cambio();
        partial void OnLogoAltoTxtChanged(string value) => Cambio();
        partial void OnNegritaChanged(bool value) => Cambio();

        // Con "Mostrar antes de imprimir" activo, la boleta y la factura se
        // muestran en pantalla antes de mandarlas a la impresora.
        partial void OnVistaPreviaAntesChanged(bool value)
        {
            // Saved immediately, without the Save button and without marking the thermal settings
            // unsaved.
            ImpresionAjustes.VistaPrevia = value;
            EstadoTermicaEsError = false;
            EstadoTermica = value
                ? "La boleta y la factura se mostrarán en pantalla antes de imprimirse."
                : "La boleta y la factura saldrán directo a la impresora.";
        }
    }
}
