/*
 * Holds one selectable store design choice: either a color palette, given as three hex colors, or
 * a typographic style, given as two font names, a headline weight and an uppercase flag. Palettes
 * are built straight from the constructor. Type styles come from DeFuente, which reads a JSON
 * object and fills each missing value from a built-in font entry. Static fallback lists provide
 * sixteen palettes and the fonts from TemasTienda, and the icon names and sample text feed the
 * preview cards. Elegida is the only observable member, so selection is the only state that raises
 * change notifications.
 */
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una opción de diseño de la tienda: una paleta (fondo, tinta y acento) o un
/// estilo tipográfico, que se puede elegir.
/// </summary>
public partial class OpcionDiseno : ObservableObject
{
    /// <summary>
    /// The generated Elegida property raises PropertyChanged, so bound selection marks update when
    /// a choice is picked or cleared.
    /// </summary>
    [ObservableProperty] private bool _elegida;

    /// <summary>Las fuentes del estilo tipográfico: la del rótulo y la del cuerpo.</summary>
    public string Display { get; init; } = "";
    public string Body { get; init; } = "";
    /// <summary>Peso del rótulo y mayúsculas si el estilo las pide.</summary>
    public int PesoDisplay { get; init; } = 700;
    public bool Mayusculas { get; init; }

    /// <summary>
    /// The color parameters default to a white background, near-black ink and a blue accent. Type
    /// styles built by DeFuente pass no colors, so they keep these defaults.
    /// </summary>
    public OpcionDiseno(string id, string nombre, string desc,
                        string c1 = "#ffffff", string c2 = "#111111", string c3 = "#1f6fe0")
    { Id = id; Nombre = nombre; Descripcion = desc; Color1 = c1; Color2 = c2; Color3 = c3; }

    public string Id { get; }
    public string Nombre { get; }
    public string Descripcion { get; }
    // Esquema del diseño: fondo, tinta y acento.
    public string Color1 { get; }   // background
    public string Color2 { get; }   // text
    public string Color3 { get; }   // accent
    public bool EsPropia { get; init; }

    /// <summary>Un estilo tipográfico leído de JSON; lo que falta se toma de la fuente incorporada.</summary>
    public static OpcionDiseno DeFuente(JsonElement f, JsonElement? incorporado)
    {
        // If incorporado is null, the built-in entry is looked up by the JSON's id. If that also
        // yields nothing, extra is a default element of kind Undefined, and every lookup against
        // it returns an empty string or zero.
        JsonElement extra = incorporado ?? TemasTienda.Fuente(S(f, "id")) ?? default;
        // The font's own value wins only when it is a non-empty string. For example, "display":""
        // in f with "display":"Inter" in extra gives "Inter".
        string SS(string k) => S(f, k).Length > 0 ? S(f, k) : S(extra, k);
        // Returns 0 for a missing key, a non-number, or a number that does not fit an Int32, such
        // as 700.5. Zero is then read as "unset".
        int N(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v)
            && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
        // Returns an empty string for a non-object element, a missing key or a non-string value,
        // so "id":5 reads as empty.
        string S(JsonElement e, string k) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v)
            && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        string id = S(f, "id");
        int w = N(f, "wght");
        // An explicit weight of 0 cannot be told apart from a missing one, so it also falls
        // through to extra and then to 700.
        if (w == 0) w = N(extra, "wght");
        // Mayusculas is set only by the exact, case-sensitive text "uppercase". "Uppercase" leaves
        // it false.
        return new OpcionDiseno(id, SS("nombre"), SS("desc"))
        {
            Display = SS("display"), Body = SS("body"),
            PesoDisplay = w == 0 ? 700 : w,
            Mayusculas = SS("tt") == "uppercase",
        };
    }

    /// <summary>Respaldo: las dieciséis paletas de serie, con fondo, tinta y acento.</summary>
    public static OpcionDiseno[] PaletasDeRespaldo => new[]
    {
        new OpcionDiseno("nordavan",     "Nordavan",                "Blanco roto, tinta oscura y el azul de la marca. La de siempre.", "#f5f7fa", "#101418", "#1f6fe0"),
        new OpcionDiseno("cobalto",     "Cobalto",                "Barra y pie azul profundo, cuerpo blanco. Contundente.", "#ffffff", "#0e1726", "#0b5ed7"),
        new OpcionDiseno("grafito",     "Grafito",                "Grises fríos y azul eléctrico. Sobrio, de catálogo técnico.", "#f4f5f7", "#141619", "#2563eb"),
        new OpcionDiseno("medianoche",  "Medianoche",             "Azul marino profundo con destellos celestes. Pensada para el modo oscuro.", "#eef2f8", "#0b1730", "#1d4ed8"),
        new OpcionDiseno("esmeralda",   "Esmeralda",              "Neutros limpios y verde esmeralda. Fresca y confiable.", "#f6f8f7", "#0f1a15", "#0f9d6e"),
        new OpcionDiseno("mandarina",   "Mandarina",              "Gris cálido neutro con naranja quemado. Energía sin estridencia.", "#f7f6f4", "#17150f", "#e8590c"),
        new OpcionDiseno("frambuesa",   "Frambuesa",              "Neutros claros y rosa profundo. Moderna, con carácter.", "#f8f6f7", "#1a1216", "#d6336c"),
        new OpcionDiseno("violeta",     "Violeta",                "Gris azulado y violeta intenso. Tecnológica.", "#f6f5fa", "#15121f", "#6f42c1"),
        new OpcionDiseno("piedra",      "Piedra y mar",           "Neutros de piedra y un verde azulado. Tranquila, artesanal.", "#f4f3f0", "#1b1a17", "#0f8a8a"),
        new OpcionDiseno("carbon",      "Carbón y limón",         "Casi negro con amarillo limón. Muy visible, muy actual.", "#f3f3f1", "#121212", "#c9bd00"),
        new OpcionDiseno("bosque",      "Bosque",                 "Verde botella en barra y pie, cuerpo claro. Sur de Chile.", "#f5f7f5", "#0f1f17", "#1f7a4d"),
        new OpcionDiseno("cielo",       "Cielo",                  "Fondos celestes muy suaves y azul cielo. Liviana.", "#eef6fd", "#0b2033", "#0284c7"),
        new OpcionDiseno("rojo",        "Rojo tienda",            "Neutros y rojo de oferta. Comercial, directa.", "#f7f6f6", "#181314", "#d62828"),
        new OpcionDiseno("turquesa",    "Turquesa",               "Blanco y turquesa. Digital, limpia.", "#f4f8f9", "#0e1a1e", "#0891b2"),
        new OpcionDiseno("pizarra",     "Pizarra y coral",        "Gris pizarra con un coral cálido. Contraste amable.", "#f1f4f8", "#0f172a", "#e9573f"),
        new OpcionDiseno("tinta",       "Tinta",                  "Blanco y negro puros: el acento es el texto. Minimalista.", "#ffffff", "#111111", "#111111"),
    };

    /// <summary>
    /// Like PaletasDeRespaldo, this is rebuilt on every read. Each access returns new objects, so
    /// an Elegida flag set on one array does not show up in the next.
    /// </summary>
    public static OpcionDiseno[] FuentesDeRespaldo => TemasTienda.FuentesIncorporadas().ToArray();

    /// <summary>Los nombres de los iconos (Phosphor) que se pueden elegir.</summary>
    public static readonly string[] Iconos =
    {
        "storefront","truck","shield-check","headset","laptop","device-mobile","printer","wrench",
        "cpu","desktop","keyboard","sim-card","wifi-high","package","gift","tag","star","heart",
        "sparkle","lightning","fire","seal-check","check-circle","clock","map-pin","phone","envelope-simple",
        "whatsapp-logo","credit-card","money","bank","receipt","shopping-bag","shopping-cart",
        "handshake","house","info","question","lock-key","barcode","ticket","palette",
        "paint-bucket","image","note-pencil","chat-circle-dots","user","bell","share-network",
    };

    /// <summary>Textos de muestra para la tarjeta de cada diseño: un renglón y el precio.</summary>
    public const string MuestraTexto = "Retiro en tienda y despacho a domicilio. $19.990";
    /// <summary>
    /// The headline follows Mayusculas, so the preview card shows the style's letter case.
    /// </summary>
    public string MuestraTitular => Mayusculas ? "OFERTAS DE LA SEMANA" : "Ofertas de la semana";
    /// <summary>
    /// Exposes the shared constant through an instance member, giving every option the same sample
    /// line.
    /// </summary>
    public string TextoMuestra => MuestraTexto;
}
