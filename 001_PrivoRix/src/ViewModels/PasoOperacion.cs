/*
 * Describes one step card: display text, an icon looked up by key, a hex colour, and a destination
 * with its button label.
 */
using Avalonia.Media;

namespace PrivoRix.ViewModels;

public class PasoOperacion
{
    public int Numero { get; init; }
    public StreamGeometry Icono => IconoEtapaGeo.De(IconoKey);
    /// <summary>
    /// Both brushes are created anew from the Color string on each read; Fondo is the same colour
    /// at 13 % opacity.
    /// </summary>
    public IBrush Tinta => new SolidColorBrush(Avalonia.Media.Color.Parse(Color), 1);
    public IBrush Fondo => new SolidColorBrush(Avalonia.Media.Color.Parse(Color), 1) { Opacity = 0.13 };
    public bool HayAlerta => Alerta.Length > 0;

    public string Titulo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string IconoKey { get; init; } = "IconInicio";
    public string Color { get; init; } = "#0078D4";
    public string Dato { get; init; } = "";
    public string DatoQue { get; init; } = "";
    public string Alerta { get; init; } = "";
    public string Boton { get; init; } = "Abrir";
    public string Destino { get; init; } = "";
    public bool Disponible { get; init; } = true;
}
