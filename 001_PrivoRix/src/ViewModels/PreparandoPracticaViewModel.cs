/*
 * Drives the waiting screen that builds the practice plant on first use and then enters it,
 * showing progress and failures through the bindable Texto, Detalle and Error properties.
 * PrepararAsync checks Preparada, runs Preparar only when that returns false, and then calls
 * Entrar. Listo is invoked only when Entrar succeeds. Any exception is logged to Bitacora and
 * shown in Error instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// La pantalla de espera mientras se arma la planta de práctica: la ventana no puede quedarse muda
/// mientras tanto.
/// </summary>
public partial class PreparandoPracticaViewModel : ViewModelBase
{
    [ObservableProperty] private string _texto = "Abriendo tu planta de práctica…";
    [ObservableProperty] private string _detalle = "";
    [ObservableProperty] private string _error = "";

    /// <summary>Se invoca cuando la planta está lista.</summary>
    public Action? Listo { get; set; }

    public async Task PrepararAsync()
    {
        try
        {
            if (!PlantaPractica.Preparada())
            {
                Texto = "Armando tu planta de práctica…";
                Detalle = "15 industrias de ejemplo con 5 semanas de historia y la planta en marcha: " +
                          "panadería, quesería, plásticos, mueblería, cervecería, salmón y más. " +
                          "Tarda menos de un minuto, solo esta vez.";
                // Task.Run moves the build off the awaiting caller's thread, so the new Texto and
                // Detalle can show while it runs.
                await Task.Run(() => PlantaPractica.Preparar(null));
            }

            var error = PlantaPractica.Entrar();
            // Entrar reports failure by returning a non-null message, and in that case Listo is
            // never invoked.
            if (error is not null) { Error = "No se pudo entrar a la planta de práctica: " + error; return; }
            // Listo may be unset, so the null-conditional call skips it.
            Listo?.Invoke();
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Planta de práctica", ex);
            Error = "No se pudo armar la planta de práctica: " + ex.Message;
        }
    }
}
