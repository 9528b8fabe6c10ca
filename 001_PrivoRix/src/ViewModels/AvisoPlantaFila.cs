using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila del panel de avisos de la pantalla Planta — punto de
/// urgencia (ámbar/rojo) e ícono de la etapa.</summary>
public class AvisoPlantaFila
{
    public AvisoPlantaFila(AvisosIndustriaService.Aviso a, bool puedeIr)
    {
        A = a;
        // Fixed at construction; the row never recomputes whether it can navigate.
        PuedeIr = puedeIr;
    }

    public AvisosIndustriaService.Aviso A { get; }
    public bool PuedeIr { get; }

    public string Titulo => A.Titulo;
    public string Detalle => A.Detalle;
    /// <summary>
    /// Urgent notices get the red dot and all others the amber one; a new immutable brush is built
    /// on each read of the property.
    /// </summary>
    public IBrush Punto => A.Urgente
        ? new ImmutableSolidColorBrush(Color.Parse("#DC3545"))
        : new ImmutableSolidColorBrush(Color.Parse("#FFC107"));
    /// <summary>
    /// Null when IconoEtapaGeo has no geometry for the notice's icon key, so the row can show no
    /// icon.
    /// </summary>
    public StreamGeometry? Icono => IconoEtapaGeo.De(A.Icono);
}
