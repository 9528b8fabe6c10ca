using System.Collections.Generic;
using System.Globalization;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Controls;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;
using static PrivoRix.Services.CilindrosService;

namespace PrivoRix.ViewModels;

/// <summary>Sección Cilindros (envases con depósito/gas reembolsable): Movimientos (ingreso,
/// arriendo, retorno, reingreso, baja), Cargos Pendientes (cobrar el reembolso a los clientes) y
/// garantías. Toda la lógica va en CilindrosService; este VM asiste la UI.</summary>
public partial class CilindrosViewModel : ViewModelBase
{
    /// <summary>
    /// Shared es-CL culture so amounts and dates follow Chilean formatting whatever the machine's
    /// locale is.
    /// </summary>
    private static readonly CultureInfo Cl = new("es-CL");

    // Paleta viva de los movimientos.
    private static readonly Dictionary<string, IBrush> ColorMov = new()
    {
        [""]          = new ImmutableSolidColorBrush(PillsVivos.Gris),
        ["ingreso"]   = new ImmutableSolidColorBrush(PillsVivos.Verde),
        ["arriendo"]  = new ImmutableSolidColorBrush(PillsVivos.Azul),
        ["retorno"]   = new ImmutableSolidColorBrush(PillsVivos.Ambar),
        ["reingreso"] = new ImmutableSolidColorBrush(PillsVivos.Violeta),
        ["baja"]      = new ImmutableSolidColorBrush(PillsVivos.Rojo),
    };

    /// <summary>
    /// Reuses the ColorMov brushes, so it must stay declared after ColorMov. Static initializers
    /// run in text order, and moving this above would hit a null dictionary when the type loads.
    /// </summary>
    private static readonly Dictionary<string, IBrush> ColorGar = new()
    {
        ["vigentes"]     = ColorMov[""],
        ["por_cobrar"]   = ColorMov["retorno"],
        ["cobrada"]      = ColorMov["arriendo"],
        ["por_devolver"] = ColorMov["reingreso"],
        ["devuelta"]     = ColorMov["ingreso"],
        ["retenida"]     = ColorMov["baja"],
        ["anulada"]      = ColorMov[""],
    };

    /// <summary>Diseño seleccionable para etiquetar (plantilla + nombre para mostrar).</summary>
    public sealed record CilDiseno(Plantilla P, string Nombre)
    {
        /// <summary>
        /// Lists and combo boxes show the display name instead of the record's default text, which
        /// would include the template.
        /// </summary>
        public override string ToString() => Nombre;
    }
}
