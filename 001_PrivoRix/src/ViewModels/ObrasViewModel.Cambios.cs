/*
 * Property-change hooks that react to edits: list filters re-run the note filter, map coordinates
 * and radius call GAvisar, the numeric radius and its text copy into each other under the _gSinc
 * flag, and price inputs recalculate.
 */
namespace PrivoRix.ViewModels;

public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    partial void OnLbTipoChanged(string? value) => FiltrarNotas();
    partial void OnLbImportanciaChanged(ImportanciaItem? value) => FiltrarNotas();

    partial void OnEpCambioEstadoChanged(string? value)
    {
        // A state change also raises change notices for EpCambioEsPago and EpCambioAyuda, so their
        // bindings re-read them.
        OnPropertyChanged(nameof(EpCambioEsPago));
        OnPropertyChanged(nameof(EpCambioAyuda));
    }

    partial void OnGLatChanged(double value) => GAvisar();
    partial void OnGLngChanged(double value) => GAvisar();

    /// <summary>El radio en metros y su texto se copian uno al otro sin volver a dispararse.</summary>
    partial void OnGRadioMChanged(double value)
    {
        GAvisar();
        if (_gSinc)
        {
            return;
        }
        // Setting GRadio fires OnGRadioChanged, which would write GRadioM back; the flag makes
        // that call return at once.
        _gSinc = true;
        GRadio = InvComun.N0(value);
        _gSinc = false;
    }

    /// <summary>Solo se acepta un radio escrito entre 20 y 5000 metros.</summary>
    partial void OnGRadioChanged(string? value)
    {
        // Text such as "15" or unparseable input is ignored, so GRadioM keeps its last value.
        if (_gSinc || !InvComun.LeerNumero(value, out double a) || a < 20d || a > 5000d)
        {
            return;
        }
        _gSinc = true;
        GRadioM = a;
        _gSinc = false;
    }

    partial void OnGSateliteChanged(bool value) => GCapa = value ? CapaMapa.Satelite : CapaMapa.Calles;

    partial void OnCBuscarChanged(string? value) => CBuscarAhora();

    partial void OnPCantidadTxtChanged(string? value) => Recalcular();
    partial void OnPPrecioManualTxtChanged(string? value) => Recalcular();

    partial void OnBuscarMaterialApuChanged(string? value) => Sugerir(value, SugerenciasApu);
}
