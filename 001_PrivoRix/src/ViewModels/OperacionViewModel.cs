using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// "Operación hoy": compone la lista del día —qué hay que hacer, en orden— con lo que ya existe en
/// Terreno y Maestranza, y muestra alertas de lo que necesita mirada humana. Cada paso salta a la
/// pantalla donde se hace el trabajo.
/// </summary>
public partial class OperacionViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private readonly Action<string>? _irA;
    private readonly Func<string, bool> _tiene;

    /// <summary>
    /// Refrescar reruns Cargar whenever one of the tables in TablasQueMira changes.
    /// </summary>
    public bool PuedeRefrescarSolo => true;

    public void Refrescar() => Cargar();

    /// <summary>Tablas cuyo cambio hace que la vista se recalcule sin reabrir la pantalla.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "terr_programa", "terr_maestranza", "terr_requisiciones", "terr_marcaciones", "terr_avances", "obras" };

    public ObservableCollection<SeccionOperacion> Secciones { get; } = new();
    [ObservableProperty] private string _fechaTxt = "";

    /// <summary>
    /// Both callbacks are optional; a missing irA leaves navigation off, and a missing tiene lets
    /// every step through.
    /// </summary>
    public OperacionViewModel(Action<string>? irA = null, Func<string, bool>? tiene = null)
    {
        _irA = irA;
        // Sin filtro: muestra todo.
        _tiene = tiene ?? (_ => true);
        // The sections are filled here, so the screen has data as soon as it opens, before any
        // table change arrives.
        Cargar();
    }

    public void Abrir(PasoOperacion p)
    {
        // A step with an empty Destino has no screen to jump to, so clicking it does nothing.
        if (p.Destino.Length > 0) _irA?.Invoke(p.Destino);
    }

    /// <summary>Ejecuta un cálculo y, si falla, devuelve el valor por defecto.</summary>
    private static T Seguro<T>(Func<T> f, T porDefecto)
    {
        // Any exception is swallowed, so one failing count shows its default value instead of
        // stopping the whole day's list.
        try { return f(); } catch { return porDefecto; }
    }
    /// <summary>"1 derivación" / "3 derivaciones": texto en singular o plural según el número.</summary>
    internal static string Plural(long c, string uno, string varios) => c == 1 ? "1 " + uno : $"{c} {varios}";
}
