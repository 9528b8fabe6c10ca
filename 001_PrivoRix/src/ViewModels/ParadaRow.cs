/*
 * Turns one IndustriaService.Parada into grid text and brushes, giving its start and end,
 * duration, motive and whether it was planned.
 */
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public class ParadaRow
{
    public IndustriaService.Parada P { get; init; }

    public string Centro => P.Centro;
    public string Inicio => P.Inicio.ToString("dd-MM HH:mm");
    /// <summary>
    /// A stop with no end time shows "Detenida ahora" instead of a date.
    /// </summary>
    public string Fin => P.Fin is { } f ? f.ToString("dd-MM HH:mm") : "Detenida ahora";
    /// <summary>
    /// Open stops paint their end cell red, and closed ones use the normal text color.
    /// </summary>
    public IBrush FinFg => P.Abierta ? Paleta.Rojo : Paleta.Texto;
    public string Duracion => FabricaService.Duracion(P.Minutos);
    public string Motivo => P.Motivo;
    public string Tipo => P.Planificada ? "Planificada" : "No planificada";
    public string Observacion => P.Observacion;
    public bool Abierta => P.Abierta;
}
