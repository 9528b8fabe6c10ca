/*
 * Property-change hooks for the quality view model either re-raise notifications for dependent
 * properties or rerun analysis, SPC chart display or signal loading. Row classes wrap
 * CalidadService records, inspection points and recorded inspections, and format their fields and
 * colors for display.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class CalidadViewModel : ViewModelBase
{
    /// <summary>
    /// Raises change notifications for the five step-dependent properties so bound views re-read
    /// them when the step changes.
    /// </summary>
    partial void OnNcPasoChanged(string value)
    {
        foreach (var c in new[] { "PasoPlanificar", "PasoHacer", "PasoVerificar", "PasoActuar", "PasoAyuda" })
            OnPropertyChanged(c);
    }

    partial void OnNcMotivoChanged(string value) => OnPropertyChanged("Ishikawa");

    partial void OnParetoPorCantidadChanged(bool value) => Analizar();

    partial void OnPuntoCartaSelChanged(ComboItem? value)
    {
        // Skips Analizar while _iniciando is set, so assigning the selection during load does not
        // trigger analysis.
        if (!_iniciando) Analizar();
    }

    partial void OnCartaSpcSelChanged(CartaSpcRow? value) => MostrarCartaSpc();

    partial void OnVerSenalesAtendidasChanged(bool value) => CargarSenalesSpc();

    private static readonly ComboItem Ninguno = new(0, "—");

    /// <summary>
    /// Starts with an "Sin clasificar" entry with empty code, then maps each
    /// CalidadService.Categorias6M tuple to a Categoria6M.
    /// </summary>
    public static IReadOnlyList<Categoria6M> Categorias { get; } = [
        new("", "Sin clasificar", ""),
        .. CalidadService.Categorias6M.Select(c => new Categoria6M(c.Item1, c.Item2, c.Item3))
    ];
}
public partial class PuntoInspeccionRow : ObservableObject
{
    [ObservableProperty] private bool _bien;
    [ObservableProperty] private bool _mal;

    public CalidadService.Punto P { get; init; } = null!;
    public string Etapa => P.Etapa;
    public string Nombre => P.Nombre;
    public string Rango => P.RangoTxt + Muestra;

    // Las mediciones solo se dan por anotadas si el operario escribió un valor:
    // si borra, el punto vuelve a contar como pendiente.
    public bool EsMedida => P.EsMedida;
    public bool EsSiNo => !P.EsMedida;

    /// <summary>
    /// Gives each point its own group name, e.g. Id 7 yields "punto7".
    /// </summary>
    public string Grupo => "punto" + P.Id;
    /// <summary>
    /// Yes/no points count as annotated once either Bien or Mal is checked.
    /// </summary>
    public bool Anotado => EsMedida ? ValorTxt.Trim().Length > 0 : (Bien || Mal);

    public string Muestra { get; init; } = "";
    [ObservableProperty] private string _valorTxt = "";
}
public class InspeccionRow
{
    public CalidadService.Inspeccion I { get; init; } = null!;
    /// <summary>
    /// Shows day, month and time only, without the year.
    /// </summary>
    public string Fecha => I.Fecha.ToString("dd-MM HH:mm");
    public string Orden => $"N° {I.Numero}";
    public string Punto => I.Punto;
    public string Etapa => I.Etapa;
    /// <summary>
    /// Measurements use up to three decimals without trailing zeros plus the unit, or "—" when
    /// there is no value; other types show Sí or No from Aprobado.
    /// </summary>
    public string Valor => I.Tipo == "MEDIDA"
        ? (I.Valor is { } v ? v.ToString("0.###", InvComun.Cl) + " " + I.Unidad : "—")
        : (I.Aprobado ? "Sí" : "No");
    public string Resultado => I.Aprobado ? "Aprobado" : "Rechazado";
    public IBrush ResultadoFg => I.Aprobado ? Paleta.Verde : Paleta.Rojo;
    public string Quien => I.Quien;
    public string Observacion => I.Observacion;
}
public class PuntoRow
{
    public CalidadService.Punto P { get; init; } = null!;
    public string Etapa => P.Etapa;
    public string Nombre => P.Nombre;
    public string Tipo => P.EsMedida ? "Medida" : "Sí / No";
    public string Rango => P.RangoTxt;
    public string Muestreo => P.MuestreoTxt;
    public string Estado => P.Activo ? "Activo" : "Inactivo";
    public IBrush EstadoFg => P.Activo ? Paleta.Verde : Paleta.Gris;
}
