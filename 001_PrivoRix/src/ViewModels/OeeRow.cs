using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// One OEE line per centre: the total and its three factors, plus a counted figure checked against
/// what the machine reported.
/// </summary>
public class OeeRow
{
    public IndustriaService.Oee O { get; init; }
    public double? Contado { get; init; }

    /// <summary>0 si coincide con lo declarado, 0,02 si se contó un 2 % más de lo que dijo
    /// la máquina, −0,03 si se contó un 3 % menos. <see langword="null"/> si no vino nada
    /// que comparar.</summary>
    public double? DiferenciaContado => Contado is { } c && O.Producido > 0
        ? (c - O.Producido) / O.Producido : null;

    /// <summary>“38 de 40 (−5 %)”, o solo el conteo si la máquina no declaró producción que
    /// comparar.</summary>
    public string ContadoTxt => Contado is { } c
        ? O.Producido > 0
            ? $"{c.ToString("#,##0", InvComun.Cl)} de {O.Producido.ToString("#,##0", InvComun.Cl)} " +
              $"({(DiferenciaContado >= 0 ? "+" : "")}{DiferenciaContado * 100:0} %)"
            : c.ToString("#,##0", InvComun.Cl) + " (sin declarado)"
        : "—";

    public bool HayContado => Contado is not null;
    /// <summary>
    /// More than 5 % either way turns red: 38 counted against 40 is −5 % and stays grey, 37 is −7.5
    /// % and is red.
    /// </summary>
    public IBrush ContadoFg => DiferenciaContado is { } d && System.Math.Abs(d) > 0.05
        ? Paleta.Rojo : Paleta.Gris;

    /// <summary>
    /// Takes a fraction: 0.853 prints "85 %".
    /// </summary>
    private static string P(double v) => (v * 100).ToString("0", InvComun.Cl) + " %";

    public string Centro => O.Centro;
    public IBrush Pincel => IconoEtapaGeo.Pincel(O.Color);
    public string OeeTxt => O.HayDatos ? P(O.Total) : "—";

    /// <summary>>= 85 verde, >= 60 ámbar y por debajo rojo.</summary>
    public IBrush OeeFg => !O.HayDatos ? Paleta.Gris
        : O.Total >= 0.85 ? Paleta.Verde : O.Total >= 0.60 ? Paleta.Ambar : Paleta.Rojo;

    /// <summary>Lo que el número significa en palabras chicas, para que la escala no haya
    /// que adivinarla.</summary>
    public string Lectura => !O.HayDatos ? "Sin trabajo registrado en el período"
        : O.Total >= 0.85 ? "Clase mundial"
        : O.Total >= 0.60 ? "Aceptable, con espacio para mejorar"
        : "Bajo: revisa paradas y tiempos";

    public string DisponibilidadTxt => O.HayDatos ? P(O.Disponibilidad) : "—";
    public string RendimientoTxt => O.HayDatos ? P(O.Rendimiento) : "—";
    public string CalidadTxt => O.HayDatos ? P(O.Calidad) : "—";

    /// <summary>
    /// Planned stops appear only when there are some, and rejects only when any were recorded, next
    /// to the total produced.
    /// </summary>
    public string Detalle => "Trabajado " + FabricaService.Duracion(O.MinTrabajados) +
        " · paradas " + FabricaService.Duracion(O.MinParadas) +
        (O.MinParadasPlan > 0 ? " (+ " + FabricaService.Duracion(O.MinParadasPlan) + " planificadas)" : "") +
        (O.Rechazado > 0 ? " · rechazado " + O.Rechazado.ToString("0.##", InvComun.Cl) +
            " de " + O.Producido.ToString("0.##", InvComun.Cl) : "");
}
