using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Reparación one-click del timbraje: revisa el estado del puente y,
/// con un solo botón, lo repara.
/// </summary>
public partial class RepararPuenteViewModel : ViewModelBase
{
    public const string Titulo = "Reparar puente SII";

    /// <summary>Puente que responde (versión actual).</summary>
    [ObservableProperty] private bool _responde;

    /// <summary>Reparación en marcha — botón bloqueado y barra visible.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeReparar))]
    private bool _reparando;

    [ObservableProperty] private string _estado = "Revisando el puente…";

    /// <summary>Qué está haciendo la reparación en este momento.</summary>
    [ObservableProperty] private string _paso = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HayResultado))]
    private string _resultado = "";
    [ObservableProperty] private bool _resultadoOk;

    public bool HayResultado => Resultado.Length > 0;

    public bool PuedeReparar => !Reparando;

    public RepararPuenteViewModel()
    {
        // Fire-and-forget. RevisarAsync catches its own exceptions, so none go unobserved.
        _ = RevisarAsync();
    }

    /// <summary>
    /// Revisa el puente y muestra si responde y con qué versión.
    /// </summary>
    private async Task RevisarAsync()
    {
        try
        {
            SiiBridge.Estado e = await SiiBridge.ConsultarEstadoAsync();
            Responde = e.Disponible;
            Estado = e.Disponible
                ? $"El puente responde (versión {e.Version})."
                : "El puente no responde en este computador.";
        }
        catch
        {
            Responde = false;
            Estado = "El puente no responde en este computador.";
        }
    }

    /// <summary>
    /// Revisa y repara, todo en un botón. Después revisa de nuevo, para
    /// mostrar el estado real.
    /// </summary>
    [RelayCommand]
    private async Task Reparar()
    {
        // Guards against a second run while one is in progress, since the command itself stays
        // enabled even when PuedeReparar is false.
        if (Reparando)
        {
            return;
        }

        Reparando = true;
        // Clearing the result hides the previous outcome through HayResultado until the new one
        // arrives.
        Resultado = "";
        try
        {
            (bool ok, string mensaje) = await RepararPuente.RepararAsync(
                t => Dispatcher.UIThread.Post(() => Paso = t));
            ResultadoOk = ok;
            Resultado = mensaje;
        }
        finally
        {
            // This runs in finally so the button unlocks and the step text clears even if the
            // repair throws. The exception still propagates and skips the recheck.
            Reparando = false;
            Paso = "";
        }

        // The check runs again so Responde and Estado show the real state after the repair.
        await RevisarAsync();
    }
}
