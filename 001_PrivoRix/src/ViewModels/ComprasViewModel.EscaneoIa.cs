using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// Módulo de compras: lees una factura del proveedor (la misma lectura con IA
/// que el escaneo de precios, pero más completa: cabecera + todas las líneas)
/// y te llega casi hecha — líneas ya casadas con tu catálogo o creadas como
/// producto nuevo, totales verificados contra la factura. En este módulo el
/// neto que se muestra siempre es neto, incluso si el proveedor te lo manda
/// con IVA (se desagrega).
///
/// Comparte con <see cref="ImportacionViewModel"/> la resiliencia del trabajo
/// en segundo plano (el lector de cámara siempre es una presa de agua) y el
/// aviso silencioso cuando la IA no está configurada — la pauta de la casa.
public partial class ComprasViewModel : ViewModelBase, IRefrescable
{
    [RelayCommand]
    private void Guardar()
    {
        // Set to error before the checks so every early return shows its message as an error. It
        // is cleared only once the save succeeds.
        EstadoEsError = true;
        if (Lineas.Count == 0) { Estado = "Agrega al menos una línea."; return; }
        if (RazonProveedor.Trim().Length == 0) { Estado = "Indica el proveedor."; return; }
        // One line whose quantity or net text does not parse blocks the whole save, and the first
        // such line is named.
        var invalida = Lineas.FirstOrDefault(l => l.TextoInvalido);
        if (invalida is not null)
        {
            Estado = $"Revisa la cantidad y el neto de «{invalida.Descripcion}»: no son un número.";
            return;
        }
        var lineas = Lineas.Select(l => new LineaCompra
        {
            ProductoId = l.ProductoId,
            Descripcion = l.Descripcion,
            Cantidad = l.Cantidad,
            NetoUnitario = l.NetoUnitario
        }).ToList();
        // If no date is picked, today is used. The date is sent as ISO "yyyy-MM-dd", independent
        // of culture.
        var (id, error) = CompraService.Guardar((Fecha ?? DateTime.Today).ToString("yyyy-MM-dd"),
            RutProveedor, RazonProveedor, TipoDocSel, Folio, PagoSel, MedioSel, Nota, lineas, ExtrasValor);
        if (error is not null) { Estado = error; return; }
        EstadoEsError = false;
        Estado = $"Compra registrada (interno #{id}). Stock y costos actualizados.";
        // Only the lines, folio, note, extras and supplier are reset. Date, document type, payment
        // and medium stay for the next purchase.
        Lineas.Clear();
        Folio = "";
        Nota = "";
        Extras = "0";
        RutProveedor = "";
        RazonProveedor = "";
        ProveedorSel = null;
        // Refreshes the screen after the save, because stock and costs have just changed.
        Refrescar();
    }

    // ---------- Escaneo con IA ----------

    [ObservableProperty] private bool escAbierto;
    [ObservableProperty] private bool escCargando;
    /// Texto de estado bajo el selector de archivo. Nunca confunde el silencio
    /// con el éxito: el mismo criterio fino de <see cref="ImportacionViewModel"/>.
    [ObservableProperty] private string escEstado = "";
    [ObservableProperty] private bool escEstadoEsError;
    [ObservableProperty] private Bitmap? escImagen;
    [ObservableProperty] private string escArchivo = "";
    [ObservableProperty] private string escPeso = "";
    [ObservableProperty] private string escModelo = "";
    [ObservableProperty] private string escConfianza = "";
    [ObservableProperty] private string escCola = "";
    [ObservableProperty] private string escTipo = "";
    [ObservableProperty] private string escFolio = "";
    [ObservableProperty] private DateTime? escFecha;
    [ObservableProperty] private string escRut = "";
    [ObservableProperty] private string escRazon = "";
    [ObservableProperty] private string escGiro = "";
    [ObservableProperty] private string escNeto = "";
    [ObservableProperty] private string escExento = "";
    [ObservableProperty] private string escIva = "";
    [ObservableProperty] private string escTotal = "";
    [ObservableProperty] private string escPago = "";
    [ObservableProperty] private string escTipoGasto = "";
    [ObservableProperty] private bool escEsMercaderia;
    [ObservableProperty] private string escNotas = "";
    [ObservableProperty] private bool escGuardada;
    [ObservableProperty] private string escGuardadaTexto = "";
    [ObservableProperty] private bool escOfreceConciliar;
    [ObservableProperty] private bool escLecturaFallida;
    [ObservableProperty] private bool escConciliable;

    [ObservableProperty] private int pestanaSel;
    [ObservableProperty] private DateTime? facDesde;
    [ObservableProperty] private DateTime? facHasta;
    [ObservableProperty] private string facTipoDoc = "";

    [RelayCommand]
    private void EscAbrir() => EscAbierto = true;

    /// Igual que <see cref="ImportacionViewModel"/>: la página acepta imágenes
    /// (la lectura con IA) y PDFs (el texto desde el diseño, sin IA).
    private static bool EsImagen(string ruta)
    {
        // The extension is lowercased, so ".JPG" counts as an image. Any other extension goes down
        // the PDF path.
        var ext = System.IO.Path.GetExtension(ruta).ToLowerInvariant();
        return ext is ".jpg" or ".jpeg" or ".png" or ".bmp";
    }

    public void EscEscanear(string ruta)
    {
        if (!System.IO.File.Exists(ruta)) { EscEstadoEsError = true; EscEstado = $"No encuentro «{ruta}»."; return; }
        EscEstadoEsError = false;
        EscArchivo = System.IO.Path.GetFileName(ruta);
        // Integer division rounds down, so 1500 bytes shows "1 KB" and files under 1024 bytes show
        // "0 KB".
        EscPeso = $"{new System.IO.FileInfo(ruta).Length / 1024} KB";

        if (EsImagen(ruta))
        {
            // If the image cannot be decoded, the preview stays empty but the AI read still runs.
            try { EscImagen = new Bitmap(ruta); } catch { EscImagen = null; }
            EscEstado = "Leyendo la factura con IA…";
            _ = AnalizarEnSegundoPlano(() => IaClient.LeerFacturaCompra(ruta));
        }
        else
        {
            EscImagen = null;
            EscEstado = "Leyendo el PDF (sin IA: sale del propio documento)…";
            _ = AnalizarEnSegundoPlano(() => FacturaCompraAi.ExtraerPdf(ruta));
        }
    }

    private async Task AnalizarEnSegundoPlano(Func<(FacturaCompra? leida, string? error)> analizar)
    {
        // A second scan does not wait for the one running. It only changes the status text, and
        // both reads finish on their own.
        if (EscCargando) { EscCola = "espera, que estoy leyendo otra…"; EscEstado = "se leerá enseguida…"; EscEstadoEsError = false; }
        EscCargando = true;
        (FacturaCompra? leida, string? error) r;
        // Exceptions from the reader become an error result. The discarded task from EscEscanear
        // therefore never ends faulted, and the user always sees an outcome.
        try { r = await Task.Run(analizar); }
        catch (Exception ex) { r = (null, ex.Message); }
        // Results are applied on the UI thread because they set properties the view is bound to.
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => EscMostrarResultado(r));
    }

    private void EscMostrarResultado((FacturaCompra? leida, string? error) r)
    {
        if (EscCola is not null) { EscCola = ""; EscEstado = ""; EscEstadoEsError = false; }
        if (r.leida is null)
        {
            EscCargando = false;
            // A missing AI key closes the scan panel and leaves a quiet notice instead of showing
            // an error.
            if (IaClient.FaltaClave(r.error)) { EscAbierto = false; Avisos.Aviso += "Con IA configurada, esta compra vendría ya hecha."; return; }
            EscLecturaFallida = true;
            EscConciliable = false;
            EscEstadoEsError = true;
            EscEstado = "" + r.error;
            return;
        }
        // Only invoices read from a PDF are treated as having guaranteed totals. Image reads are
        // not.
        EscCargarFactura(r.leida, garantizaTotales: r.leida.Fuente == "pdf");
    }
}
