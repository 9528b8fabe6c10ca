using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Un campo de la ficha de un producto de la tienda. El valor del campo va siempre como
/// texto, también cuando es número, sí/no o color; <see cref="ValorAGuardar"/> decide qué
/// se escribe.
/// </summary>
public partial class CampoWeb : ObservableObject
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Clave estable del campo.</summary>
    public string Clave { get; init; } = "";

    public string Etiqueta { get; init; } = "";
    public string Ayuda { get; init; } = "";

    public TipoCampoWeb Tipo { get; init; }

    /// <summary>Columna de la que se lee el valor en la configuración.</summary>
    public string ColumnaConfig { get; init; } = "";

    /// <summary>Los códigos del menú, en el mismo orden que <see cref="OpcionesEtiquetas"/>;
    /// se guarda el código del valor elegido, no la etiqueta.</summary>
    public string[] Opciones { get; init; } = Array.Empty<string>();

    /// <summary>Lo que se ve en el menú, en el mismo orden que <b>Opciones</b>.</summary>
    public string[] OpcionesEtiquetas { get; init; } = Array.Empty<string>();

    /// <summary>Para los campos Imagen: el uso de la foto.</summary>
    public string UsoImagen { get; init; } = "otro";

    public int Ancho { get; init; } = 300;

    /// <summary>Paso del valor para los campos <see cref="TipoCampoWeb.Numero"/> con rango
    /// (<see cref="Min"/> hasta <see cref="Max"/>); 1 por defecto.</summary>
    public double Paso { get; init; } = 1;

    public double Min { get; init; }
    public double Max { get; init; }

    /// <summary>Unidad en que van los números; solo se muestra.</summary>
    public string Unidad { get; init; } = "";

    /// <summary>El valor del campo, como texto.</summary>
    [ObservableProperty] private string _valor = "";

    /// <summary>Valor numérico de partida cuando el campo no trae otro.</summary>
    public double? Inicial { get; init; }

    /// <summary>El valor por defecto: si el campo queda igual a él, no se escribe nada.</summary>
    public string Defecto { get; set; } = "";

    /// <summary>
    /// Number and colour fields are also edited as plain text.
    /// </summary>
    public bool EsTexto => Tipo == TipoCampoWeb.Texto || Tipo == TipoCampoWeb.Numero || Tipo == TipoCampoWeb.Color;

    /// <summary>Un texto de varias líneas.</summary>
    public bool EsMultilinea => Tipo == TipoCampoWeb.Multilinea;

    public bool EsHtml => Tipo == TipoCampoWeb.Html;

    public bool EsBool => Tipo == TipoCampoWeb.Bool;

    /// <summary>Un color (<c>#RRGGBB</c>).</summary>
    public bool EsColor => Tipo == TipoCampoWeb.Color;

    public bool EsOpcion => Tipo == TipoCampoWeb.Opcion;

    /// <summary>Una imagen.</summary>
    public bool EsImagen => Tipo == TipoCampoWeb.Imagen;

    public bool HayAyuda => Ayuda.Length > 0;

    /// <summary>Hay una foto que ver: el campo de imagen lleva texto y no es el guion que
    /// significa «no toca».</summary>
    public bool HayImagen => EsImagen && Valor.Length > 0 && Valor != "-";

    public bool EsAncho => Tipo == TipoCampoWeb.Numero || Tipo == TipoCampoWeb.Bool;

    public bool EsSlider => Tipo == TipoCampoWeb.Numero && Max > Min;

    private static double? Num(string? s)
    {
        // A comma is accepted as the decimal mark by turning it into a point before parsing with
        // the invariant culture, so "2,5" reads as 2.5.
        if (!double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, Inv, out double d))
            return null;
        return d;
    }

    /// <summary>El valor en número, con su paso y su rango. Va como texto por debajo (ver
    /// <b>Valor</b>).</summary>
    public double ValorNumero
    {
        // The getter falls back from Valor to Defecto, then Inicial, then Min, and clamps; when
        // Max is not above Min there is no upper bound, so a field with no range still shows its
        // number.
        get => Math.Clamp(Num(Valor) ?? Num(Defecto) ?? Inicial ?? Min, Min, Max > Min ? Max : double.MaxValue);
        set
        {
            // A zero or negative step would divide by zero or flip the rounding, so it falls back
            // to 1.
            double paso = Paso > 0 ? Paso : 1;
            // The setter clamps before snapping to the step, so with Min 0, Max 10 and Paso 3, a
            // value of 10 becomes round(10/3)*3 = 9, and 11 is first clamped to 10 and also
            // becomes 9.
            double v = Math.Round(Math.Clamp(value, Min, Max) / paso) * paso;
            var txt = v.ToString("0.##", Inv);
            // Writing only on a change stops the slider and OnValorChanged from notifying each
            // other in a loop.
            if (txt != Valor) Valor = txt;
        }
    }

    /// <summary>El valor numérico con su unidad, para mostrarlo.</summary>
    public string ValorNumeroTexto => ValorNumero.ToString("0.##", Inv) + Unidad;

    public bool ValorBool
    {
        get
        {
            string v = Valor;
            return v == "1" || v == "true";
        }
        set
        {
            Valor = value ? "1" : "0";
            // Valor notifies ValorBool only when its text changes, so this forces a refresh when
            // the text stays the same.
            OnPropertyChanged(nameof(ValorBool));
        }
    }

    public string OpcionEtiqueta
    {
        get
        {
            int i = Array.IndexOf(Opciones, Valor);
            // An unknown code shows the first label, and with no labels it shows an empty string.
            return i >= 0 && i < OpcionesEtiquetas.Length ? OpcionesEtiquetas[i] : (OpcionesEtiquetas.FirstOrDefault() ?? "");
        }
        set
        {
            int i = Array.IndexOf(OpcionesEtiquetas, value);
            // A label that is not in the list leaves Valor untouched, but the change is still
            // notified so the menu goes back to the current label.
            if (i >= 0 && i < Opciones.Length) Valor = Opciones[i];
            OnPropertyChanged(nameof(OpcionEtiqueta));
        }
    }

    /// <summary>El color del valor para pintar la muestra; transparente si el valor no es un
    /// color <c>#RRGGBB</c>.</summary>
    public string ColorMuestra => System.Text.RegularExpressions.Regex.IsMatch(Valor, "^#[0-9a-fA-F]{6}$")
        ? Valor : "#00000000";

    #region imagen del menú
    // La miniatura del archivo escogido: la que ya se tenga y, si no, se trae de la tienda.

    private async Task TraerVistaDeLaTienda(string ruta)
    {
        var bmp = await TiendaWeb.VistaDeLaTienda(ruta, 320);
        // El archivo puede haberse vuelto a escoger mientras bajaba: si ya no es ese, su
        // miniatura no le pertenece.
        if (bmp is not null && Valor == ruta)
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                // The check is repeated on the UI thread because Valor can change between the post
                // and the moment it runs.
                if (Valor == ruta) Vista = bmp;
            });
    }

    [ObservableProperty] private Bitmap? _vista;

    /// <summary>
    /// Each derived property reads Valor, so each one has to be raised here or the view keeps
    /// showing stale values.
    /// </summary>
    partial void OnValorChanged(string value)
    {
        OnPropertyChanged(nameof(ValorBool));
        OnPropertyChanged(nameof(OpcionEtiqueta));
        OnPropertyChanged(nameof(ColorMuestra));
        OnPropertyChanged(nameof(HayImagen));
        OnPropertyChanged(nameof(ValorNumero));
        OnPropertyChanged(nameof(ValorNumeroTexto));
        if (EsImagen)
        {
            Vista = value.Length > 0 ? TiendaWeb.VistaMedia(value, 320) : null;
            // Only "assets/" paths are fetched from the shop, and only when there is no local
            // miniature; the call is not awaited.
            if (Vista is null && value.StartsWith("assets/", StringComparison.Ordinal)) TraerVistaDeLaTienda(value);
        }
    }
    #endregion

    #region guardar

    /// <summary>El valor con el que hay que sobrescribir la columna del producto, o
    /// «» si el campo conviene dejarlo sin escribir. Ver <see cref="Defecto"/>.</summary>
    public string ValorAGuardar()
    {
        string v = (Valor ?? "").Trim();
        // An empty image or "-" writes "-" only when the default has an image, so the default is
        // cleared explicitly; otherwise nothing is written.
        if (Tipo == TipoCampoWeb.Imagen && (v.Length == 0 || v == "-"))
            return Normalizar(Defecto).Length > 0 ? "-" : "";

        if (Tipo == TipoCampoWeb.Bool)
            return v == Normalizar(Defecto) ? "" : (v == "1" || v == "true") ? "1" : "0";

        // Defecto goes through Normalizar (trimmed, CRLF as LF), but the value is only trimmed, so
        // a multiline value with CRLF never matches its default.
        return v == Normalizar(Defecto) ? "" : v;
    }

    private static string Normalizar(string s) => (s ?? "").Trim().Replace("\r\n", "\n");
    #endregion
}

/// <summary>Un grupo del formulario: el título y la descripción del bloque y los campos que
/// le tocan, en el orden en que hace falta preguntarlos.</summary>
public class GrupoWeb
{
    public string Titulo { get; init; } = "";
    public string Descripcion { get; init; } = "";

    /// <summary>Hay texto que mostrar debajo del título.</summary>
    public bool HayDescripcion => Descripcion.Length > 0;

    public ObservableCollection<CampoWeb> Campos { get; } = new();
}
