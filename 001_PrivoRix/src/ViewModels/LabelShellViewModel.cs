/*
 * Drives the small label app's window. The constructor opens the store, builds the designer, loads
 * any file pending from startup, reads the license and starts a background review. The strip's
 * license, folder, notice and update texts are computed properties, so the partial On…Changed
 * hooks raise their change notifications by hand and one field setter refreshes every dependent
 * binding. Changing folder and auto-installing an update are both refused while any designer
 * template is dirty, and they report through the shared folder notice. The background review
 * checks the license off the UI thread and posts its results back through the dispatcher.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// GescomLabel: la carcasa de la app pequeña. Una ventana con el diseñador
// de etiquetas y, encima de él, la tira de licencia, carpeta, aviso de
// actualización y los cambios sin guardar. Si la licencia se pierde o
// vence, se avisa a la ventana con la acción recibida al crearla.
public partial class LabelShellViewModel : ViewModelBase
{
    /// <summary>
    /// Runs on the UI thread when the review reports the license gone: true means expired, false
    /// means lost.
    /// </summary>
    private readonly Action<bool> _alPerderLicencia;
    /// <summary>
    /// Replaced only when the review says Renovada, and then followed by AvisarLicencia, because
    /// the getters below read it without notifying.
    /// </summary>
    private LicenciaLabel.Estado           _licencia;
    [ObservableProperty] private EtiquetadorViewModel _disenador;

    public LabelShellViewModel(Action<bool> alPerderLicencia)
    {
        _alPerderLicencia = alPerderLicencia;
        LabelApp.AbrirAlmacen();
        // Must be assigned before AbrirArchivoPendiente, which loads the pending file into
        // Disenador.
        _disenador = new EtiquetadorViewModel();
        // Y lo que llegó antes de que existiera la carcasa (el .etiqueta de la línea de órdenes).
        AbrirArchivoPendiente();
        _licencia  = LicenciaLabel.Verificar();
        // The task is discarded, so RevisarEnSegundoPlano catches and logs its own exceptions.
        _ = RevisarEnSegundoPlano();
    }

    // ---- licencia ----
    public string Cliente => _licencia.Cliente;
    /// <summary>
    /// An empty client name falls back to the generic text.
    /// </summary>
    public string LicenciaTexto => Cliente.Length > 0 ? $"Licencia de {Cliente}" : "Licencia activa";
    public bool EsEvaluacion => _licencia.EsEvaluacion;

    /// <summary>
    /// With DiasRestantes 3 this reads "quedan 3 días" plus the expiry date; a non-evaluation
    /// license gives an empty string.
    /// </summary>
    public string EvaluacionTexto => EsEvaluacion
        ? _licencia.DiasRestantes switch
        {
            0 => "Evaluación: hoy es el último día",
            1 => $"Evaluación: queda 1 día (hasta el {_licencia.Vence:dd-MM-yyyy})",
            _ => $"Evaluación: quedan {_licencia.DiasRestantes} días (hasta el {_licencia.Vence:dd-MM-yyyy})",
        }
        : "";

    /// <summary>
    /// Needed after replacing _licencia, since these four are plain getters and raise nothing
    /// themselves.
    /// </summary>
    private void AvisarLicencia()
    {
        OnPropertyChanged(nameof(Cliente));
        OnPropertyChanged(nameof(LicenciaTexto));
        OnPropertyChanged(nameof(EsEvaluacion));
        OnPropertyChanged(nameof(EvaluacionTexto));
    }

    public string Version => "Versión 1.0.3";

    // Lo que se muestra, cortado para que no empuje el botón fuera de la
    // tira; la ruta completa queda en el aviso y en el título del botón.
    public string CarpetaTexto => LabelApp.CarpetaCorta();
    public string CarpetaCompleta => LabelApp.Carpeta;

    // ---- aviso de carpeta / actualización ----
    [ObservableProperty] private string _avisoCarpeta = "";
    /// <summary>
    /// Its notifications come from OnAvisoCarpetaChanged, not from this getter.
    /// </summary>
    public bool HayAvisoCarpeta => AvisoCarpeta.Length > 0;

    /// <summary>
    /// True marks the notice as information, false as an error; the two derived flags split the one
    /// message between those styles.
    /// </summary>
    [ObservableProperty] private bool _avisoCarpetaEsDato;
    public bool AvisoCarpetaEsError => HayAvisoCarpeta && !AvisoCarpetaEsDato;
    public bool AvisoCarpetaEsInfo => HayAvisoCarpeta && AvisoCarpetaEsDato;

    partial void OnAvisoCarpetaChanged(string value)
    {
        OnPropertyChanged(nameof(HayAvisoCarpeta));
        OnPropertyChanged(nameof(AvisoCarpetaEsError));
        OnPropertyChanged(nameof(AvisoCarpetaEsInfo));
    }

    partial void OnAvisoCarpetaEsDatoChanged(bool value)
    {
        OnPropertyChanged(nameof(AvisoCarpetaEsError));
        OnPropertyChanged(nameof(AvisoCarpetaEsInfo));
    }

    public const string AvisoMuchasCarpetas =
        "Esta carpeta tiene muchísimas subcarpetas: GescomLabel muestra las " +
        "etiquetas que están en ella y en sus carpetas más cercanas. Si " +
        "echas de menos alguna, elige una carpeta solo para tus etiquetas.";

    [RelayCommand] private void CerrarAvisoCarpeta() => AvisoCarpeta = "";

    // ---- cambios sin guardar ----
    public int SinGuardar => Disenador.Plantillas.Count(p => p.Sucia);

    /// <summary>
    /// The order of checks matters: dirty templates block the change before the store is touched,
    /// then a store message blocks rebuilding the designer.
    /// </summary>
    public void UsarCarpeta(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta)) return;

        // Cambiar de carpeta es cambiar de catálogo de etiquetas.
        if (SinGuardar > 0)
        {
            AvisoCarpetaEsDato = false;
            AvisoCarpeta = SinGuardar == 1
                ? "Tienes una etiqueta sin guardar: guárdala antes de cambiar de carpeta."
                : $"Tienes {SinGuardar} etiquetas sin guardar: guárdalas antes de cambiar de carpeta.";
            return;
        }

        // A non-null result is a message shown as an error, and the current folder and designer
        // stay as they are.
        var aviso = LabelApp.UsarCarpeta(ruta);
        if (aviso is not null)
        {
            AvisoCarpetaEsDato = false;
            AvisoCarpeta = aviso;
            return;
        }

        AvisoCarpeta = "";
        // A fresh designer reads the new folder's catalog, and the generated setter notifies the
        // binding.
        Disenador = new EtiquetadorViewModel();
        // A truncated file scan is reported as information, not as an error.
        if (Etiquetador.Archivos?.Recortada == true)
        {
            AvisoCarpetaEsDato = true;
            AvisoCarpeta = AvisoMuchasCarpetas;
        }
        // These getters read LabelApp directly, so they are refreshed by hand after the switch.
        OnPropertyChanged(nameof(CarpetaTexto));
        OnPropertyChanged(nameof(CarpetaCompleta));
    }

    [RelayCommand]
    private void AbrirCarpeta() => Plataforma.AbrirEnSistema?.Invoke(LabelApp.Carpeta);

    /// <summary>
    /// Abrió GescomLabel por doble clic sobre una etiqueta .etq: cargarla
    /// en vez de dibujar una etiqueta nueva encima.
    /// </summary>
    public void AbrirArchivoPendiente()
    {
        // The property pattern matches only a non-null path, so with nothing pending the designer
        // is left untouched.
        if (ArchivoAbierto.Tomar() is { } ruta)
            Disenador.AbrirEtiqueta(ruta);
    }

    // ---- cerrar ----
    [ObservableProperty] private bool _preguntaSalir;
    /// <summary>
    /// PreguntarSalir notifies this first, so the count is current whenever the question appears.
    /// </summary>
    public string PreguntaSalirTexto => SinGuardar == 1
        ? "Tienes una etiqueta sin guardar."
        : $"Tienes {SinGuardar} etiquetas sin guardar.";
    /// <summary>
    /// Set before CerrarAplicacion in both exit paths, the confirmed one and the update install.
    /// </summary>
    public bool SalidaConfirmada { get; private set; }
    public void PreguntarSalir()
    {
        OnPropertyChanged(nameof(PreguntaSalirTexto));
        PreguntaSalir = true;
    }
    [RelayCommand] private void QuedarAGuardar() => PreguntaSalir = false;
    [RelayCommand] private void SalirSinGuardar()
    {
        SalidaConfirmada = true;
        PreguntaSalir = false;
        Plataforma.CerrarAplicacion?.Invoke();
    }

    // ---- actualización ----
    [ObservableProperty] private string _versionNueva = "";
    [ObservableProperty] private string _avanceActualizacion = "";
    [ObservableProperty] private string _errorActualizacion = "";
    public bool HayVersionNueva => VersionNueva.Length > 0;
    public bool HayErrorActualizacion => ErrorActualizacion.Length > 0;
    /// <summary>
    /// The progress text has priority, then the install prompt when auto-install is possible, then
    /// a plain notice.
    /// </summary>
    public string VersionNuevaTexto => AvanceActualizacion.Length > 0 ? AvanceActualizacion
        : Actualizador.PuedeAutoInstalar() ? $"Actualizar a la versión {VersionNueva}"
        : $"Hay una versión nueva: {VersionNueva}";

    partial void OnVersionNuevaChanged(string value)
    {
        OnPropertyChanged(nameof(HayVersionNueva));
        OnPropertyChanged(nameof(VersionNuevaTexto));
    }

    partial void OnAvanceActualizacionChanged(string value)
    {
        OnPropertyChanged(nameof(VersionNuevaTexto));
    }

    /// <summary>
    /// Update errors also appear in the folder strip, styled as an error.
    /// </summary>
    partial void OnErrorActualizacionChanged(string value)
    {
        OnPropertyChanged(nameof(HayErrorActualizacion));
        if (value.Length > 0)
        {
            AvisoCarpetaEsDato = false;
            AvisoCarpeta = value;
        }
    }

    private Actualizador.Info? _actualizacion;

    [RelayCommand]
    private async Task Descargar()
    {
        // Without update info or auto-install, the command only opens the download page in the
        // system.
        if (_actualizacion is null || !Actualizador.PuedeAutoInstalar())
        {
            Plataforma.AbrirEnSistema?.Invoke("https://evrera.cl/gescomlabel.php");
            return;
        }
        // A non-empty progress text means a download is running, so repeated clicks are ignored.
        if (AvanceActualizacion.Length > 0) return;
        if (SinGuardar > 0)
        {
            ErrorActualizacion = SinGuardar == 1
                ? "Tienes una etiqueta sin guardar: guárdala antes de actualizar."
                : $"Tienes {SinGuardar} etiquetas sin guardar: guárdalas antes de actualizar.";
            return;
        }

        ErrorActualizacion = "";
        AvanceActualizacion = "Descargando… 0 %";
        try
        {
            var error = await Actualizador.DescargarEInstalar(
                _actualizacion,
                p => Dispatcher.UIThread.Post(() => AvanceActualizacion = $"Descargando… {p:P0}"),
                true);
            if (error is not null) { ErrorActualizacion = error; return; }

            AvanceActualizacion = "Instalando… se vuelve a abrir solo";
            SalidaConfirmada = true;
            Plataforma.CerrarAplicacion?.Invoke();
        }
        finally
        {
            // Progress is cleared only on error, so the button offers the update again; on success
            // the installing text stays while the app closes.
            if (ErrorActualizacion.Length > 0)
                AvanceActualizacion = "";
        }
    }

    // Al abrir revisa si perdió la licencia o salió versión nueva: sin
    // internet no pasa nada y no se molesta al cliente.
    private async Task RevisarEnSegundoPlano()
    {
        // Las pruebas no revisan la licencia: cortarían su propia ejecución.
        if (BoletaSii.ModoPruebas) return;

        LicenciaLabel.Revision revision;
        try
        {
            // Task.Run keeps the license review off the UI thread.
            revision = await Task.Run(LicenciaLabel.Revisar);
            switch (revision)
            {
                case LicenciaLabel.Revision.Perdida:
                    // Both lost and expired return at once, skipping the update check.
                    Dispatcher.UIThread.Post(() => _alPerderLicencia(false)); return;
                case LicenciaLabel.Revision.Vencida:
                    Dispatcher.UIThread.Post(() => _alPerderLicencia(true)); return;
                case LicenciaLabel.Revision.Renovada:
                    Dispatcher.UIThread.Post(() =>
                    {
                        _licencia = LicenciaLabel.Verificar();
                        AvisarLicencia();
                    });
                    break;
            }

            // Reached after Renovada or any other result.
            var info = await Actualizador.Chequear();
            if (info is not null)
                Dispatcher.UIThread.Post(() => { _actualizacion = info; VersionNueva = info.Version; });
        }
        catch (Exception ex) { Bitacora.Escribir("GescomLabel: revisión al abrir", ex); }
    }
}
