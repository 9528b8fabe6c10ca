using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// Tipografía real calculada: tamaño en px (de la “escala” del rol + los ajustes), peso,
/// cursiva y color. Lo que la vista pinta tal cual.
public record EstiloTexto(string Texto, double Tamano, FontWeight Peso, FontStyle Estilo,
                         string Color, bool EsTitular)
{
    /// <summary>
    /// An empty text means the role is not shown, so callers rely on "" rather than null to hide
    /// it.
    /// </summary>
    public bool Visible => Texto.Length > 0;
}

/// Una elección de color de marca de la barra de herramientas.
/// «Hex» es lo que se guarda; la «Brocha» solo pinta.
public partial class ColorMarcaOpcion : ObservableObject
{
    public ColorMarcaOpcion(string hex, string nombre)
    {
        Hex = hex;
        Nombre = nombre;
        // SolidColorBrush.Parse throws on a value that is not a valid color, so a bad hex fails
        // here at construction.
        Brocha = Avalonia.Media.SolidColorBrush.Parse(hex);
    }

    public string Hex { get; }
    public string Nombre { get; }
    public Avalonia.Media.IBrush Brocha { get; }

    [ObservableProperty] private bool _elegido;
}

/// <summary>
/// Aspecto de la vista previa de la tienda (grupo TIENDA): datos de muestra + colores del
/// tema + los ajustes de tipografía de la barra de herramientas, traducidos a valores que el
/// XAML puede pintar tal cual (px, peso, cursiva…).
/// </summary>
public class VistaPreviaTienda
{
    public bool Oscuro      { get; init; }
    public OpcionDiseno Fuente  { get; init; }

    public string Modo => Oscuro ? "Modo oscuro" : "Modo claro";

    /// Deja el texto en una sola línea y lo corta a <paramref name="max"/> caracteres, con «…» si sobra.
    private static string Recortar(string s, int max)
    {
        // Line breaks become spaces before trimming, so a multi-line text stays on one line and
        // the cut counts only visible characters. A null input yields "".
        s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // Worked example: with max 10, "Zapatillas de running" becomes "Zapatillas…". The trailing
        // space is trimmed before the ellipsis, so the result can be up to max + 1 characters
        // long.
        return s.Length > max ? s.Substring(0, max).TrimEnd() + "…" : s;
    }

    public VistaTema Colores { get; init; } = new(new());
    public CornerRadius RadioTarjeta { get; init; } = new(9);
    public CornerRadius RadioInterno { get; init; } = new(6);
    public CornerRadius RadioBoton   { get; init; } = new(20);

    public string Nombre { get; init; } = "Tu tienda";      // nombre del negocio, si lo hay
    public string Aviso  { get; init; } = "";
    public bool HayAviso => Aviso.Length > 0;

    public EstiloTexto Antetitulo        { get; init; } = Vacio;
    public EstiloTexto Titular           { get; init; } = Vacio;
    public EstiloTexto Bajada            { get; init; } = Vacio;
    public EstiloTexto BotonPrincipal    { get; init; } = Vacio;
    public EstiloTexto BotonSecundario   { get; init; } = Vacio;
    public EstiloTexto TituloSeccion     { get; init; } = Vacio;
    public EstiloTexto Producto          { get; init; } = Vacio;
    public EstiloTexto Producto2         { get; init; } = Vacio;
    public EstiloTexto Stock             { get; init; } = Vacio;
    public EstiloTexto Precio            { get; init; } = Vacio;
    public EstiloTexto Precio2           { get; init; } = Vacio;
    public EstiloTexto BotonAgregar      { get; init; } = Vacio;
    public EstiloTexto FranjaAntetitulo  { get; init; } = Vacio;
    public EstiloTexto FranjaTitulo      { get; init; } = Vacio;
    public EstiloTexto FranjaTexto       { get; init; } = Vacio;
    public EstiloTexto FranjaBoton       { get; init; } = Vacio;
    public EstiloTexto PieTexto          { get; init; } = Vacio;
    public string      PieCopy           { get; init; } = "";    // «[Nombre de la tienda]. Todos los derechos reservados.»

    /// <summary>
    /// Default for every role that is never filled in: empty text, so Visible is false and the view
    /// hides it.
    /// </summary>
    private static readonly EstiloTexto Vacio =
        new("", 10, FontWeight.Normal, FontStyle.Normal, "#000000", false);

    /// <summary>Tamaño y peso base de cada rol y si cuenta como titular.</summary>
    private static readonly Dictionary<string, (double Tamano, int Peso, bool ColorDeMarca)>
        Base = new()
        {
            ["display"] = (21.0, 700, true),   // el titular del hero
            ["h3"]      = (10.5, 600, false),  // productos y títulos de sección
            ["lead"]    = ( 9.6, 400, false),  // la bajada del hero
            ["body"]    = ( 9.0, 400, false),  // copy y datos de producto
            ["eyebrow"] = ( 7.4, 700, false),  // antetítulo y cifras (mayúsculas)
            ["btn"]     = ( 9.0, 700, false),  // botones y enlaces del nav
            ["precio"]  = (13.0, 800, true)    // precios
        };

    /// <summary>
    /// Only a key present in Base may be passed as rol; any other key makes the indexer throw
    /// KeyNotFoundException.
    /// </summary>
    private static EstiloTexto Hacer(string rol, string t, string colorDefecto,
                                     Dictionary<string, RolTipografico> porRol,
                                     Dictionary<string, string> colorDeRol,
                                     bool mayusDefecto = false, int? pesoDefecto = null)
    {
        var (tamanoBase, pesoBase, colorDeMarca) = Base[rol];

        // A role with no settings leaves st as null, and each step below then falls back to the
        // base value.
        porRol.TryGetValue(rol, out var st);

        // El factor de los ajustes: 100 = lo de la ficha, sin tocar.
        var factor = st is not null
                  && double.TryParse(st.Tamano, NumberStyles.Float, CultureInfo.InvariantCulture, out var p)
                  && p > 0 ? p / 100.0 : 1.0;

        // The weight is parsed with the current culture. Zero, a negative value or text that does
        // not parse falls back to pesoDefecto, or to the base weight if that is null.
        var peso = st is not null && int.TryParse(st.Peso, out var pw) && pw > 0
                     ? pw : (pesoDefecto ?? pesoBase);

        // Uppercase is forced when either the settings or the caller ask for it. A role setting
        // cannot turn off an uppercase default.
        var mayus  = (st?.Mayusculas ?? false) || mayusDefecto;
        var cursiva = st?.Cursiva == true;

        // A color set for the role wins over the caller's default color.
        var color = colorDeRol.TryGetValue(rol, out var c) ? c : colorDefecto;

        // Worked example: display at 120% gives 21 × 1.2 = 25.2 px, and eyebrow at 50% gives 3.7,
        // clamped up to 5. Weight is clamped to 100–950 before it is cast to FontWeight.
        t = (t ?? "").Trim();
        return new EstiloTexto(
            mayus ? t.ToUpperInvariant() : t,
            Math.Round(Math.Clamp(tamanoBase * factor, 5, 60), 1),
            (FontWeight)Math.Clamp(peso, 100, 950),
            cursiva ? FontStyle.Italic : FontStyle.Normal,
            color,
            EsTitular: colorDeMarca);
    }
}
