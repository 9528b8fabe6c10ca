/*
 * Holds the fixed catalogs behind the label designer, each as internal key plus Spanish display
 * text: piece types, barcode symbologies, label sizes, preset layouts, data fields, colors, image
 * extensions and number formats. It also holds the regexes that find {field} placeholders and spot
 * thousands-grouped numbers, plus a Chilean number format and the brushes that draw the paper.
 * Pieza is one observable design element whose generated properties raise change notifications for
 * the UI. Pieza builds its gradient endpoints, copies and display names from these tables and from
 * CampoDe, NombreCampo and NombreTipo.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.Services;

/// <summary>
/// Diseño y generación de e-labels (códigos de barra, QR y textos con datos del producto).
/// </summary>
public static partial class Etiquetador
{
    /// <summary>
    /// The first item is the key stored in Pieza.Tipo, and the EsTexto, EsBarras and similar checks
    /// compare against these exact strings.
    /// </summary>
    public static readonly (string tipo, string nombre)[] TiposPieza =
    {
        ("texto", "Texto"),
        ("barras", "Código de barras"),
        ("qr", "Código QR"),
        ("linea", "Línea"),
        ("caja", "Recuadro"),
        ("elipse", "Óvalo"),
        ("logo", "Logo"),
        ("imagen", "Imagen"),
    };

    public static readonly (string, string)[] Simbologias =
    {
        ("auto", "Automático"),
        ("code128", "Code 128 (letras y números)"),
        ("ean13", "EAN-13 (13 dígitos)"),
        ("ean8", "EAN-8 (8 dígitos)"),
        ("upca", "UPC-A (12 dígitos)"),
        ("code39", "Code 39 (mayúsculas y números)"),
        ("itf", "ITF / 2 de 5 intercalado (solo números)"),
        ("codabar", "Codabar (números)"),
    };

    /// <summary>
    /// Width, height in millimetres, then the label shown to the user; the inch sizes are labelled
    /// with their inch equivalents.
    /// </summary>
    public static readonly (double, double, string)[] Tamanos =
    {
        (60, 40, "60 × 40 mm"),
        (30, 20, "30 × 20 mm"),
        (32, 19, "32 × 19 mm"),
        (40, 25, "40 × 25 mm"),
        (40, 30, "40 × 30 mm"),
        (50, 25, "50 × 25 mm"),
        (50, 30, "50 × 30 mm"),
        (50, 40, "50 × 40 mm"),
        (58, 40, "58 × 40 mm"),
        (60, 30, "60 × 30 mm"),
        (70, 40, "70 × 40 mm"),
        (70, 50, "70 × 50 mm"),
        (76, 51, "76 × 51 mm (3 × 2 pulgadas)"),
        (80, 50, "80 × 50 mm"),
        (80, 60, "80 × 60 mm"),
        (100, 50, "100 × 50 mm"),
        (100, 70, "100 × 70 mm"),
        (100, 100, "100 × 100 mm"),
        (102, 152, "102 × 152 mm (4 × 6 pulgadas)"),
        (100, 150, "100 × 150 mm"),
    };

    public static readonly (string, string)[] Modelos =
    {
        ("nombre_codigo", "Nombre y código de barras"),
        ("codigo", "Solo código de barras"),
        ("precio", "Nombre, precio y código de barras"),
        ("qr", "Código QR con nombre"),
        ("texto", "Solo texto"),
        ("blanco", "En blanco"),
    };

    /// <summary>
    /// Each key is the placeholder name written inside braces in a piece's text, for example
    /// {precio}.
    /// </summary>
    public static readonly (string campo, string nombre)[] Campos =
    {
        ("codigo", "Código"),
        ("nombre", "Nombre"),
        ("precio", "Precio"),
        ("empresa", "Empresa"),
        ("fecha", "Fecha de hoy"),
    };

    /// <summary>
    /// Matches every {name} anywhere in a text and captures the name without braces, with no nested
    /// braces; "Precio: {precio}" captures "precio".
    /// </summary>
    private static readonly Regex Llave = new(@"\{([^{}]+)\}", RegexOptions.Compiled);
    /// <summary>
    /// Matches only when the whole text is a single placeholder, so "{nombre}" matches but "Sr.
    /// {nombre}" does not.
    /// </summary>
    private static readonly Regex SoloLlave = new(@"^\{([^{}]+)\}$", RegexOptions.Compiled);
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    private static string _logoDe = "";

    /// <summary>
    /// Keys are hex strings that can be passed to Color.Parse.
    /// </summary>
    public static readonly (string, string)[] Paleta =
    {
        ("#000000", "Negro"),
        ("#6B7280", "Gris"),
        ("#FFFFFF", "Blanco"),
        ("#DC2626", "Rojo"),
        ("#EA580C", "Naranja"),
        ("#F59E0B", "Ámbar"),
        ("#FACC15", "Amarillo"),
        ("#16A34A", "Verde"),
        ("#0D9488", "Turquesa"),
        ("#0EA5E9", "Celeste"),
        ("#2563EB", "Azul"),
        ("#7C3AED", "Violeta"),
        ("#DB2777", "Rosa"),
        ("#7C4A1E", "Café"),
    };

    public static readonly string[] ExtensionesImagen = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".webp", ".ico" };

    private static readonly Dictionary<int, (string, Bitmap)> _imagenes = new();

    /// <summary>
    /// The empty key means the value is printed as it stands, without number formatting.
    /// </summary>
    public static readonly (string formato, string nombre)[] FormatosNumero =
    {
        ("", "General (tal cual)"),
        ("numero", "Número · 1.234"),
        ("moneda", "Moneda · $1.234"),
        ("porcentaje", "Porcentaje · 15%"),
    };

    /// <summary>
    /// Groups thousands with dots in threes and uses a comma for decimals, so 1234.5 formatted with
    /// "N1" becomes "1.234,5".
    /// </summary>
    private static readonly NumberFormatInfo NumeroCl = new()
    {
        NumberGroupSeparator = ".",
        NumberDecimalSeparator = ",",
        NumberGroupSizes = new[] { 3 },
    };

    /// <summary>
    /// Matches only numbers already grouped with dots, such as "1.234" or "12.345.678", but not
    /// "1234" or "1.23"; MilesComa does the same with commas.
    /// </summary>
    private static readonly Regex MilesPunto = new(@"^\d{1,3}(\.\d{3})+$");
    private static readonly Regex MilesComa = new(@"^\d{1,3}(,\d{3})+$");

    /// <summary>
    /// The eight-digit hex carries an alpha channel in Avalonia's #AARRGGBB order, so the shadow is
    /// drawn translucent.
    /// </summary>
    private static readonly IBrush SombraPapel = new SolidColorBrush(Color.Parse("#0C10182B"));
    private static readonly IPen BordePapel = new Pen(new SolidColorBrush(Color.Parse("#D5D9E0")), 1);

    /// <summary>Pieza del diseño. Coordenadas y tamaños en milímetros.
    /// Los campos de texto ({codigo}, {nombre}…) se sustituyen por los datos
    /// de cada producto al generar.
    /// </summary>
    public partial class Pieza : ObservableObject
    {
        /// <summary>
        /// X and Y give the piece's position on the label in millimetres.
        /// </summary>
        [ObservableProperty] private double _x;
        [ObservableProperty] private double _y;
        [ObservableProperty] private bool _negrita;
        [ObservableProperty] private bool _cursiva;
        [ObservableProperty] private bool _subrayado;
        [ObservableProperty] private int _alinear;
        /// <summary>Pieza desactivada: no se dibuja al imprimir pero sigue en el diseño.</summary>
        [ObservableProperty] private bool _oculta;
        /// <summary>
        /// When no custom endpoints are set, GradPuntos reads 1 as top to bottom, 2 as corner to
        /// corner and anything else as left to right.
        /// </summary>
        [ObservableProperty] private int _degradado;
        [ObservableProperty] private double _radio;
        /// <summary>
        /// Endpoints are relative to the piece, from 0 to 1; if start and end coincide, as when all
        /// four are zero, they are ignored and Degradado picks the direction.
        /// </summary>
        [ObservableProperty] private double _gradX1;
        [ObservableProperty] private double _gradY1;
        [ObservableProperty] private double _gradX2;
        [ObservableProperty] private double _gradY2;
        [ObservableProperty] private double _gradInicio;
        [ObservableProperty] private double _angulo;   // giro de la pieza
        [ObservableProperty] private bool _anchoFijo;
        [ObservableProperty] private bool _elegida;

        /// <summary>
        /// A difference above 1e-6 on either axis counts as a real gradient, so rounding noise in
        /// equal points does not.
        /// </summary>
        public bool GradPuesto => System.Math.Abs(GradX1 - GradX2) > 1e-6
                                  || System.Math.Abs(GradY1 - GradY2) > 1e-6;

        /// <summary>Origen y fin del degradado en coordenadas relativas a la pieza (0–1).</summary>
        public (double x1, double y1, double x2, double y2) GradPuntos() => GradPuesto
            ? (GradX1, GradY1, GradX2, GradY2)
            : Degradado switch
            {
                1 => (0.5, 0, 0.5, 1),
                2 => (0, 0, 1, 1),
                _ => (0, 0.5, 1, 0.5),
            };

        /// <summary>
        /// Elegida is not carried over, so a copy starts unselected.
        /// </summary>
        public Pieza Copia() => new()
        {
            Tipo = Tipo, X = X, Y = Y, W = W, H = H, Texto = Texto, Pt = Pt,
            Negrita = Negrita, Alinear = Alinear, Simbologia = Simbologia, ConNumero = ConNumero,
            Fuente = Fuente, Nombre = Nombre, Oculta = Oculta, Grosor = Grosor,
            Cursiva = Cursiva, Subrayado = Subrayado, Tinta = Tinta, Relleno = Relleno,
            Relleno2 = Relleno2, Degradado = Degradado, Radio = Radio,
            GradX1 = GradX1, GradY1 = GradY1, GradX2 = GradX2, GradY2 = GradY2,
            GradInicio = GradInicio, GradFin = GradFin, Imagen = Imagen, Angulo = Angulo,
            AnchoFijo = AnchoFijo, Formato = Formato, Decimales = Decimales,
        };

        /// <summary>
        /// Images are named "Imagen"; a text piece is named after its field, otherwise after its
        /// trimmed text, and "Texto" when blank; any other type uses its catalog name.
        /// </summary>
        public string NombrePorDefecto
        {
            get
            {
                var campo = CampoDe(this);

                if (Tipo == "imagen") return "Imagen";
                return Tipo == "texto"
                    ? campo.Length > 0 ? NombreCampo(campo)
                        : Texto.Trim().Length > 0 ? Texto.Trim() : "Texto"
                    : NombreTipo(Tipo);
            }
        }

        /// <summary>
        /// A user-given name wins once trimmed; a whitespace-only name falls back to the default
        /// name.
        /// </summary>
        public string Resumen => Nombre.Trim().Length > 0
            ? Nombre.Trim()
            : NombrePorDefecto;

        public bool Visible => !Oculta;
        public bool SinNombre => Nombre.Trim().Length == 0;

        public bool EsTexto => Tipo == "texto";
        public bool EsBarras => Tipo == "barras";
        public bool EsQr => Tipo == "qr";
        public bool EsLinea => Tipo == "linea";
        public bool EsCaja => Tipo == "caja";
        public bool EsElipse => Tipo == "elipse";
        /// <summary>
        /// Logos and images both count here, so both kinds take the same logo path.
        /// </summary>
        public bool EsLogo => Tipo is "logo" or "imagen";
    }
}
