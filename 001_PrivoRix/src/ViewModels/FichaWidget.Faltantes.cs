using Avalonia;
using Avalonia.Media;

namespace PrivoRix.ViewModels;

// Miembro que sus llamadores (los tableros) usan y no estaba en ninguna pieza.
public sealed partial class FichaWidget
{
    /// <summary>Arma una ficha: el valor, su etiqueta, el icono (clave del diccionario de recursos)
    /// y el tinte (clave de <see cref="Tonos"/>; uno que no existe toma el gris), en degradado del
    /// tono suave al saturado. Con <paramref name="clave"/>, la ficha filtra por ella.</summary>
    public static FichaWidget Hacer(string valor, string etiqueta, string icono, string tinte, string clave = "")
    {
        var (suave, fuerte) = Tonos.TryGetValue(tinte, out var t) ? t : Tonos["gris"];
        Geometry? g = Application.Current?.TryGetResource(icono, null, out var r) == true ? r as Geometry : null;
        return new FichaWidget
        {
            Clave = clave,
            Valor = valor,
            Etiqueta = etiqueta,
            Icono = g,
            Fondo = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse(suave), 0), new GradientStop(Color.Parse(fuerte), 1) },
            },
        };
    }
}
