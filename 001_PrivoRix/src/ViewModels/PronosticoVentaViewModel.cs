using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Ítem de la lista de métodos de pronóstico.</summary>
public record OpcionMetodoPronostico(string Clave, string Nombre);

/// <summary>Fila del grid: una venta-semana del plan con su pronóstico calculado.</summary>
public class PronosticoFila
{
    /// <summary>La fila del plan.</summary>
    public MrpIIService.FilaPlan F { get; init; } = null!;
    /// <summary>
    /// Assumes the plan row already carries a computed forecast; every display property below
    /// dereferences it, so rows without one must not be built.
    /// </summary>
    public PronosticoService.Resultado R => F.PronosticoInfo!;

    public string Producto      => F.Nombre;
    /// <summary>Método ganador.</summary>
    public string Metodo        => R.MetodoNombre;
    /// <summary>
    /// Weeks of history feeding the forecast, shown with a fixed suffix.
    /// </summary>
    public string Historia      => $"{R.SemanasHistoria} sem.";
    /// <summary>Error del método — verde ≤25 %, ámbar ≤50 %, rojo más allá.</summary>
    public string Error =>
        R.ErrorPct is { } e ? $"{e.ToString("0", InvComun.Cl)} %" : "—";
    /// <summary>
    /// The bounds are inclusive, so exactly 25 % is green and exactly 50 % amber; a missing error
    /// shows grey.
    /// </summary>
    public IBrush ErrorFg => R.ErrorPct is not { } e ? Paleta.Gris
        : e <= 25 ? Paleta.Verde : e <= 50 ? Paleta.Ambar : Paleta.Rojo;
    /// <summary>Suma del pronóstico de las próximas 4 semanas.</summary>
    public string Proximas =>
        $"{PlanCelda.Q(Math.Round(F.PronosticoSemanas.Take(4).Sum(), 2))} {F.Unidad}";
    /// <summary>Lectura humana del método ganador.</summary>
    public string Lectura => PronosticoService.Lectura(R);
}
