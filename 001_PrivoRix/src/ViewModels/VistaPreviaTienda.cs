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
    /// <summary>La maqueta de la tienda con unos colores, un modo, unas esquinas ("recto", "suave" o
    /// "redondo"), la letra elegida, los ajustes de cada rol, el color de cada grupo y los textos
    /// vigentes (por la clave de su campo).</summary>
    public static VistaPreviaTienda Armar(VistaTema colores, bool oscuro, string radio, OpcionDiseno? fuente,
                                          IEnumerable<RolTipografico> roles, IEnumerable<GrupoColorTipo> grupos,
                                          Func<string, string> texto)
    {
        var porRol = new Dictionary<string, RolTipografico>();
        foreach (var r in roles) porRol[r.Clave] = r;
        // El color de un grupo vale para cada uno de sus roles; un color no válido no cuenta.
        var colorDeRol = new Dictionary<string, string>();
        foreach (var g in grupos)
            if (TemasTienda.Hex(g.Color) is { } hex)
                foreach (var rol in g.Roles) colorDeRol[rol] = hex;
        var (tarjeta, interno, boton) = radio switch
        {
            "recto" => (0.0, 0.0, 0.0),
            "redondo" => (16.0, 10.0, 24.0),
            _ => (9.0, 6.0, 20.0),
        };
        var nombre = texto("footer.copy");
        return new VistaPreviaTienda
        {
            Oscuro = oscuro,
            Fuente = fuente ?? OpcionDiseno.FuentesDeRespaldo[0],
            Colores = colores,
            RadioTarjeta = new CornerRadius(tarjeta),
            RadioInterno = new CornerRadius(interno),
            RadioBoton = new CornerRadius(boton),
            Antetitulo = Hacer("eyebrow", texto("inicio.hero.eyebrow"), colores.Accent2, porRol, colorDeRol, mayusDefecto: true),
            Titular = Hacer("display", texto("inicio.hero.titulo"), colores.Text, porRol, colorDeRol),
            Bajada = Hacer("lead", Recortar(texto("inicio.hero.bajada"), 140), colores.Muted, porRol, colorDeRol),
            BotonPrincipal = Hacer("btn", texto("inicio.hero.cta_principal"), colores.OnAccent, porRol, colorDeRol),
            BotonSecundario = Hacer("btn", texto("inicio.hero.cta_secundario"), colores.Text, porRol, colorDeRol),
            TituloSeccion = Hacer("h3", "Destacados", colores.Text, porRol, colorDeRol),
            Producto = Hacer("h3", "Producto de ejemplo", colores.Text, porRol, colorDeRol),
            Producto2 = Hacer("h3", "Otro producto", colores.Text, porRol, colorDeRol),
            Stock = Hacer("body", "En stock", colores.Muted, porRol, colorDeRol),
            Precio = Hacer("precio", "$12.990", colores.Accent, porRol, colorDeRol),
            Precio2 = Hacer("precio", "$8.490", colores.Accent, porRol, colorDeRol),
            BotonAgregar = Hacer("btn", "Agregar", colores.OnAccent, porRol, colorDeRol),
            FranjaAntetitulo = Hacer("eyebrow", texto("inicio.banner.eyebrow"), colores.CtaMuted, porRol, colorDeRol, mayusDefecto: true),
            FranjaTitulo = Hacer("display", texto("inicio.banner.titulo"), colores.CtaText, porRol, colorDeRol),
            FranjaTexto = Hacer("lead", Recortar(texto("inicio.banner.texto"), 120), colores.CtaMuted, porRol, colorDeRol),
            FranjaBoton = Hacer("btn", texto("inicio.banner.cta"), colores.Cta, porRol, colorDeRol),
            PieTexto = Hacer("body", Recortar(texto("footer.nota"), 90), colores.FooterMuted, porRol, colorDeRol),
            PieCopy = nombre,
        };
    }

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
