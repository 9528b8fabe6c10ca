using Avalonia;
using Avalonia.Media;

namespace PrivoRix.Services;

/// <summary>
/// Medidas de las piezas que usa el editor de la etiqueta (Controls.LienzoEtiqueta): la huella
/// de una pieza girada, dónde caen las letras de un texto, el alto de un texto para un ancho,
/// el ancho posible de un código de barras y la pieza devuelta al papel. Todo en mm.
/// </summary>
public static partial class Etiquetador
{
    /// <summary>La huella de la pieza sobre el papel: la caja que encierra su rectángulo girado.</summary>
    public static Rect Ocupa(Pieza p)
    {
        var r = new Rect(p.X, p.Y, p.W, p.H);
        if (Math.Abs(p.Angulo) < 0.05) return r;
        double rad = p.Angulo * Math.PI / 180, s = Math.Abs(Math.Sin(rad)), c = Math.Abs(Math.Cos(rad));
        // La caja de un rectángulo girado: sus lados proyectados sobre los dos ejes, alrededor del centro.
        double w = p.W * c + p.H * s, h = p.W * s + p.H * c;
        return new Rect(r.Center.X - w / 2, r.Center.Y - h / 2, w, h);
    }

    /// <summary>El texto de una pieza como se mide: con los datos, o el de muestra si no trae nada.</summary>
    private static string TextoParaMedir(Pieza p, IReadOnlyDictionary<string, string> datos)
    {
        var texto = TextoDe(p, datos);
        if (texto.Length == 0) texto = p.Texto.Length > 0 ? p.Texto : " ";
        return texto;
    }

    /// <summary>Dónde caen las letras de un texto, sin girar (la pieza puede ser más grande que ellas).</summary>
    public static Rect LimitesTexto(Pieza p, IReadOnlyDictionary<string, string> datos)
    {
        var ft = Formado(p, TextoParaMedir(p, datos), 1, Brushes.Black, Math.Max(0.1, p.W));
        // Como se dibuja: desde la esquina de la pieza, con la alineación dentro de su ancho.
        return ft.BuildHighlightGeometry(new Point(p.X, p.Y))?.Bounds ?? new Rect(p.X, p.Y, 0, 0);
    }

    /// <summary>El alto que necesita un texto repartido en el ancho dado (el mismo de <see cref="AjustarTexto"/>).</summary>
    public static double AltoTexto(Pieza p, IReadOnlyDictionary<string, string> datos, double ancho)
    {
        var ft = Formado(p, TextoParaMedir(p, datos), 1, Brushes.Black, Math.Max(0.1, ancho));
        return Math.Round(Math.Max(p.Pt * PtAMm * 1.25, ft.Height), 2);
    }

    /// <summary>
    /// El ancho de código de barras más cercano al pedido que se puede imprimir (módulos en
    /// puntos enteros de la impresora, como en <see cref="AjustarBarras"/>), sin pasar de
    /// <paramref name="maximo"/>. Sin código legible, el pedido tal cual.
    /// </summary>
    public static double AnchoBarrasCerca(Pieza p, IReadOnlyDictionary<string, string> datos, double ancho, double maximo)
    {
        if (ModulosDe(p, TextoDe(p, datos)) is not { } mods) return ancho;
        double punto = 25.4 / Ppp;
        int total = mods.Length + 20;                    // diez módulos blancos a cada lado
        int porModulo = Math.Max(1, (int)Math.Round(ancho / punto / total));
        while (porModulo > 1 && porModulo * total * punto > maximo) porModulo--;
        return Math.Round(porModulo * total * punto, 3);
    }

    /// <summary>
    /// Devuelve la pieza al papel sin cambiarle el tamaño: derecha, queda entera dentro; girada,
    /// su centro queda dentro (puede salir hasta la mitad, como al moverla).
    /// </summary>
    public static void Contener(Pieza p, Plantilla pl)
    {
        bool gira = Math.Abs(p.Angulo) > 0.05;
        double minX = gira ? -p.W / 2 : 0, maxX = gira ? pl.Ancho - p.W / 2 : Math.Max(0, pl.Ancho - p.W);
        double minY = gira ? -p.H / 2 : 0, maxY = gira ? pl.Alto - p.H / 2 : Math.Max(0, pl.Alto - p.H);
        double x = Math.Clamp(p.X, minX, maxX), y = Math.Clamp(p.Y, minY, maxY);
        if (x != p.X) p.X = Math.Round(x, 3);
        if (y != p.Y) p.Y = Math.Round(y, 3);
    }
}
