/*
 * Turns one RendimientoService.Turno into the strings and brushes for one row of an operator's
 * shift list, with efficiency taken as standard minutes over real minutes. EtapaRendRow computes
 * nothing itself; the view model fills its values already formatted.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un turno en la ficha del operario: lo que se tardó vs. el estándar.</summary>
public class TurnoRendRow
{
    public RendimientoService.Turno T { get; init; } = null!;
    /// <summary>
    /// An open shift has no Fin, so it shows "trabajando" instead of an end time. The end shows
    /// only the hour because the day comes from the start.
    /// </summary>
    public string Cuando => T.Inicio.ToString("dd-MM HH:mm") + " – " + (T.Fin.HasValue ? T.Fin.Value.ToString("HH:mm") : "trabajando");
    public string Orden => $"N° {T.Numero} · {T.Cliente}";
    public string Etapa => T.Etapa;
    public string RealTxt => FabricaService.Duracion(T.Minutos);
    public string EstandarTxt => T.Estandar is { } e ? FabricaService.Duracion(e) : "—";
    /// <summary>
    /// For example, a 60-minute standard done in 80 minutes gives 75. The value is null when there
    /// is no standard or no minutes, which avoids dividing by zero and leaves the cell as "no
    /// measure".
    /// </summary>
    public double? Eficiencia => T.Estandar is { } e && T.Minutos > 0 ? e / T.Minutos * 100.0 : null;
    public string EficienciaTxt => ColorEficiencia.Txt(Eficiencia);
    public IBrush EficienciaFg => ColorEficiencia.De(Eficiencia);
    public string EstadoTxt => T.Largo ? T.Estado + " · turno largo" : T.Estado;
    /// <summary>
    /// A long shift is red whatever its state. Otherwise "Trabajando" is blue and every other state
    /// is gray.
    /// </summary>
    public IBrush EstadoFg => T.Largo ? Paleta.Rojo : (T.Estado == "Trabajando" ? Paleta.Azul : Paleta.Gris);
    public string CostoTxt => "$" + InvComun.N0(T.Costo);
}

/// <summary>Fila "por etapa" del detalle: cuánto tiempo de un operario por cada etapa.</summary>
public class EtapaRendRow
{
    public string Etapa { get; init; } = "";
    public string RealTxt { get; init; } = "";
    public string EstandarTxt { get; init; } = "";
    public string EficienciaTxt { get; init; } = "";
    public IBrush EficienciaFg { get; init; } = Paleta.Gris;
}
