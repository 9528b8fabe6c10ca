/*
 * Defines the observable objects behind a design editor and a product catalogue. RolTipografico
 * keeps each text role's edits as strings and derives from them the numeric values, labels and
 * live-preview values, clamping and rounding them on the way. Its change hooks re-announce the
 * derived properties that depend on each edited field, so the view updates. GrupoColorTipo bundles
 * role keys so one color can be chosen for several roles. CatalogoItem and CatalogoSeccion hold
 * product rows and their sections, with price texts formatted through
 * CatalogoProductosViewModel.PrecioCL.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels;

public partial class RolTipografico : ObservableObject
{
    // ----- lo que define el rol (se declara al crearlo) -----
    public string Clave { get; init; } = "";      // display, h3, lead, body, eyebrow, btn, precio
    public string Etiqueta { get; init; } = "";   // etiqueta en la app
    public string Muestra { get; init; } = "Texto de muestra"; // texto de vitrina

    // ----- lo que edita la persona -----
    [ObservableProperty] private string _tamano = "100"; // %
    [ObservableProperty] private string _peso = "";      // "" / 400..900
    [ObservableProperty] private bool _mayusculas;
    [ObservableProperty] private bool _cursiva;
    [ObservableProperty] private string _color = "";     // "" = no tocar
    [ObservableProperty] private OpcionDiseno? _fuente;  // null = no tocar ni poner
    /// <summary>
    /// Only "#" followed by exactly six hex digits passes, so "", null or "#abc" all give
    /// "#00000000", a fully transparent color.
    /// </summary>
    public string ColorMuestra => Regex.IsMatch(Color ?? "", "^#[0-9a-fA-F]{6}$") ? Color! : "#00000000";

    // ----- ayudas para que el Editor decida cuáles filas mostrar y cómo presentarlas -----
    public bool EsTitular => Clave is "display" or "precio";
    public bool EsTexto => !EsTitular;
    /// <summary>
    /// The display default follows the chosen font's PesoDisplay, or 700 with no font; lead, body
    /// and any unknown key fall to 400.
    /// </summary>
    public int PesoDefecto => Clave switch
    {
        "display" => Fuente?.PesoDisplay ?? 700,
        "h3" => 600,
        "eyebrow" => 700,
        "btn" => 700,
        "precio" => 800,
        _ => 400,
    };

    // % sobre un valor nunca inválido.
    public double TamanoNumero
    {
        // Unparsable, zero or negative text gives 100, and valid text is clamped, so "200" reads
        // as 150 and "abc" as 100.
        get
        {
            double x;
            return double.TryParse(Tamano, System.Globalization.NumberStyles.Float, Inv, out x) && x > 0
                ? Math.Clamp(x, 70, 150) : 100;
        }
        set
        {
            // Values snap to steps of 5, so 123 becomes "125"; Tamano is written only when the
            // text differs, which avoids redundant change notifications.
            double redondeado = Math.Round(Math.Clamp(value, 70, 150) / 5.0) * 5.0;
            string s = redondeado.ToString("0", Inv);
            if (s != Tamano) Tamano = s;
        }
    }
    public string TamanoTexto => TamanoNumero.ToString("0", Inv) + " %";

    // Peso 400..900. "" = el del rol.
    public double PesoNumero
    {
        // An empty or non-positive Peso means the role's default weight.
        get => int.TryParse(Peso, out int p) && p > 0 ? p : PesoDefecto;
        set
        {
            // Values round to hundreds, so 640 becomes 600. A result equal to the default is
            // stored as "", so the role keeps following the default if the font changes later. For
            // example, display with no font set to 720 rounds to 700 and is stored as "".
            int clavea = (int)(Math.Round(Math.Clamp(value, 400, 900) / 100.0) * 100.0);
            string s = clavea == PesoDefecto ? "" : clavea.ToString(Inv);
            if (s != Peso) Peso = s;
        }
    }
    public string[] Pesos { get; } = { "", "400", "500", "600", "700", "800", "900" };
    /// <summary>
    /// With no explicit weight this shows, for example, "Auto (700)".
    /// </summary>
    public string PesoTexto => Peso.Length > 0 ? Peso : $"Auto ({PesoDefecto})";
    /// <summary>
    /// Eyebrow is always uppercase, and display is uppercase when the chosen font asks for it,
    /// whatever the Mayusculas flag says.
    /// </summary>
    public string MuestraTexto => Mayusculas || Clave == "eyebrow" || (Clave == "display" && Fuente?.Mayusculas == true)
        ? Muestra.ToUpperInvariant()
        : Muestra;

    // La muestra respeta tamaño, peso, cursiva y MAYÚSCULAS sobre el fondo y color elegidos.
    private static readonly System.Collections.Generic.Dictionary<string, double> BaseMuestra =
        new()
        {
            ["display"] = 26, ["h3"] = 16, ["lead"] = 14, ["body"] = 13,
            ["eyebrow"] = 11, ["btn"] = 13.5, ["precio"] = 19,
        };
    public double MuestraTamano
    {
        get
        {
            // Unknown keys use 13 px. For display at 120 %, 26 × 120 / 100 = 31.2.
            double basePx = BaseMuestra.TryGetValue(Clave, out var b) ? b : 13;
            return Math.Round(basePx * TamanoNumero / 100.0, 1);
        }
    }
    public Avalonia.Media.FontWeight MuestraPeso => (Avalonia.Media.FontWeight)(int)PesoNumero;
    public Avalonia.Media.FontStyle MuestraEstilo =>
        Cursiva ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;

    [ObservableProperty] private string _muestraFondo = "#ffffff";
    [ObservableProperty] private string _muestraColor = "#111111";

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// The computed properties have no backing fields, so their change events must be raised by
    /// hand whenever a source field changes.
    /// </summary>
    private void Avisar(params string[] props) { foreach (var p in props) OnPropertyChanged(p); }
    partial void OnTamanoChanged(string value) => Avisar(nameof(TamanoNumero), nameof(TamanoTexto), nameof(MuestraTamano));
    partial void OnPesoChanged(string value) => Avisar(nameof(PesoNumero), nameof(PesoTexto), nameof(MuestraPeso));
    partial void OnMayusculasChanged(bool value) => Avisar(nameof(MuestraTexto));
    partial void OnCursivaChanged(bool value) => Avisar(nameof(MuestraEstilo));
    partial void OnColorChanged(string value) => OnPropertyChanged(nameof(ColorMuestra));
    /// <summary>
    /// A font change can alter the display default weight and its uppercase rule, so weight and
    /// sample text are both re-announced.
    /// </summary>
    partial void OnFuenteChanged(OpcionDiseno? value) => Avisar(nameof(PesoNumero), nameof(PesoTexto), nameof(MuestraPeso), nameof(MuestraTexto));
}

// ============== Publicar / Editor de diseño (vitrina) ==============

// Tarjeta del editor por COLOR: elige en un solo lugar el color de un grupo de roles (titulares,
// texto corriente, destacados) en vez de repetirlo rol por rol.
public partial class GrupoColorTipo : ObservableObject
{
    public string Clave { get; init; } = "";
    public string Etiqueta { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string[] Roles { get; init; } = Array.Empty<string>();
    [ObservableProperty] private string _color = "";

    /// <summary>
    /// Each call builds new instances, so separate editors do not share chosen colors. The three
    /// groups cover six roles, and "btn" belongs to none of them.
    /// </summary>
    public static GrupoColorTipo[] Nuevos() => new[]
    {
        new GrupoColorTipo { Clave = "titulares", Etiqueta = "Titulares",
            Descripcion = "Titulares grandes y títulos de tarjetas",
            Roles = new[] { "display", "h3" } },
        new GrupoColorTipo { Clave = "texto", Etiqueta = "Texto",
            Descripcion = "Texto corriente y bajadas",
            Roles = new[] { "body", "lead" } },
        new GrupoColorTipo { Clave = "destacados", Etiqueta = "Destacados",
            Descripcion = "Antetítulos y precios",
            Roles = new[] { "eyebrow", "precio" } },
    };
}

public partial class CatalogoSubcat : ObservableObject
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    [ObservableProperty] private bool _marcado;
}

public partial class CatalogoItem : ObservableObject
{
    public long Id { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string DescripcionHtml { get; init; } = "";
    public string SubcatNombre { get; init; } = "";
    public double PrecioNormal { get; init; }
    public double PrecioVigente { get; init; }
    public double? PrecioOferta { get; init; }
    public bool TieneOferta { get; init; }
    public long Subcat { get; init; }
    public bool TieneFotoTabla { get; init; }
    public bool HasPhoto { get; init; }
    [ObservableProperty] private Bitmap? _foto;
    public byte[]? FotoBytes { get; set; }

    public string CodigoTexto => "Código: " + Codigo;
    public string PrecioTexto => CatalogoProductosViewModel.PrecioCL(PrecioVigente);
    /// <summary>
    /// Without an offer price the offer line shows the current price.
    /// </summary>
    public string OfertaTexto => "Oferta: " + CatalogoProductosViewModel.PrecioCL(PrecioOferta ?? PrecioVigente);
    public string NormalTexto => "Normal: " + CatalogoProductosViewModel.PrecioCL(PrecioNormal);
    public bool SinOferta => !TieneOferta;
    public bool SinFoto => !TieneFotoTabla;
    public bool TieneDescripcion => Descripcion.Length > 0;
}

/// <summary>
/// Groups catalogue items under one section id and name for display.
/// </summary>
public sealed class CatalogoSeccion
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public List<CatalogoItem> Items { get; init; } = new();
}
