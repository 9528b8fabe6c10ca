using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una ficha (un dato con su etiqueta) de las que se muestran dentro de un widget del inicio.
/// </summary>
public sealed partial class FichaWidget : ObservableObject
{
    [ObservableProperty] private bool _elegida;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(OpacidadFicha))] private bool _atenuada;
    /// Las fichas atenuadas se ven más tenues que el resto.
    public double OpacidadFicha => Atenuada ? 0.55 : 1.0;
    public string Clave { get; init; } = "";
    public string Valor { get; init; } = "";
    public Geometry? Icono { get; init; }
    /// Color de la letra de la ficha: siempre blanco.
    public IBrush Tinta { get; } = Brushes.White;
    /// Si la ficha lleva una clave con la que filtrar.
    public bool Filtra => Clave.Length > 0;
    /// Etiqueta de la ficha ("Ventas", "Obra"). Vacía cuando el título ya dice lo que es.
    public string Etiqueta { get; init; } = "";
    /// Fondo de la ficha.
    public IBrush Fondo { get; init; } = Brushes.Gray;

    /// Par de tonos (suave — saturado) de cada paleta de tinte.
    private static readonly Dictionary<string, (string, string)> Tonos = new()
    {
        ["azul"]    = ("#4A9BEA", "#1F62C9"),
        ["rojo"]    = ("#EE6E72", "#C4343A"),
        ["ambar"]   = ("#F2A548", "#C26A06"),
        ["verde"]   = ("#41B86C", "#1D7A3D"),
        ["gris"]    = ("#80808A", "#4B4B54"),
        ["violeta"] = ("#A58EE8", "#6A4CC4"),
        ["turquesa"] = ("#3BB7BC", "#137A7F"),
        ["rosa"]    = ("#EE89A6", "#C24A6E"),
    };

    /// <summary>Una ficha con su valor, su etiqueta, el icono (clave de recurso), el tinte
    /// (clave de <see cref="Tonos"/>; uno desconocido va en gris) y la clave con que filtra.</summary>
    public static FichaWidget Hacer(string valor, string etiqueta, string icono, string color, string clave = "")
    {
        var (suave, saturado) = Tonos.TryGetValue(color, out var t) ? t : Tonos["gris"];
        return new FichaWidget
        {
            Valor = valor,
            Etiqueta = etiqueta,
            Clave = clave,
            Icono = Avalonia.Application.Current is { } app && app.TryGetResource(icono, null, out var r) ? r as Geometry : null,
            Fondo = new LinearGradientBrush
            {
                StartPoint = new Avalonia.RelativePoint(0, 0, Avalonia.RelativeUnit.Relative),
                EndPoint = new Avalonia.RelativePoint(1, 1, Avalonia.RelativeUnit.Relative),
                GradientStops = { new GradientStop(Color.Parse(suave), 0), new GradientStop(Color.Parse(saturado), 1) },
            },
        };
    }
}

/// Una fila de las listas que muestra un widget.
public sealed class FilaWidget
{
    public string Titulo { get; init; } = "";
    public string Detalle { get; init; } = "";
    public string Derecha { get; init; } = "";
    /// ej stock bajo / reservas, va en ámbar
    public bool Alerta { get; init; }
    /// Tinte (clave de color) e icono (clave de recurso) de la fila; subtítulo y etiqueta al lado.
    public string Color { get; init; } = "";
    public string Icono { get; init; } = "";
    public string Subtitulo { get; init; } = "";
    public string Etiqueta { get; init; } = "";
}

/// <summary>
/// Un color del catálogo de tinte de los widgets, con sus pinturas ya calculadas.
/// <c>Clave</c> vacía = sin color: el widget vuelve a pintarse como siempre.
/// </summary>
public sealed class ColorWidget
{
    /// Catálogo de las paletas que sirven de tinte; el primero es "sin color".
    public static readonly IReadOnlyList<ColorWidget> Todos = new[]
    {
        new ColorWidget { Clave = "",         Nombre = "Sin color" },
        Hacer("azul",    "Azul",    "#0A6ED1"),
        Hacer("verde",   "Verde",   "#2E9E44"),
        Hacer("ambar",   "Ámbar",   "#D48A00"),
        Hacer("rojo",    "Rojo",    "#D13438"),
        Hacer("violeta",  "Violeta", "#8B6FD6"),
        Hacer("turquesa", "Turquesa", "#1C9AA0"),
        Hacer("rosa",     "Rosa",    "#D9607F"),
        Hacer("gris",     "Gris",    "#7A7A85"),
    };

    /// Busca un color por su clave; null si la clave está vacía o no existe.
    public static ColorWidget Buscar(string? clave)
        => string.IsNullOrEmpty(clave)
            ? null!
            : Todos.FirstOrDefault(c => c.Clave == clave)!;

    private static ColorWidget Hacer(string clave, string nombre, string hex)
    {
        // Color.Parse throws on a malformed hex, and this runs while the static catalogue is
        // built.
        var baseCol = Color.Parse(hex);
        return new ColorWidget
        {
            Clave = clave,
            Nombre = nombre,
            Muestra = new SolidColorBrush(baseCol) { Opacity = 1.0 },   // pintura llena
            Velo = new SolidColorBrush(Color.FromArgb(0x1F, baseCol.R, baseCol.G, baseCol.B)) { Opacity = 1.0 }, // 12% del color
            Borde = new SolidColorBrush(Color.FromArgb(0x70, baseCol.R, baseCol.G, baseCol.B)) { Opacity = 1.0 }, // línea, palpable
        };
    }

    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    public IBrush Muestra { get; init; } = Brushes.Transparent;
    public IBrush Velo { get; init; } = Brushes.Transparent;
    public IBrush Borde { get; init; } = Brushes.Transparent;
    /// Clave vacía: la opción que quita el color.
    public bool SinColor => Clave.Length == 0;
}

/// <summary>
/// Un tipo de widget del tablero, descrito como dato: clave, nombre, icono, ancho inicial,
/// si se puede repetir, quién lo puede usar y cómo se crea.
/// </summary>
public sealed record WidgetTipo(string Clave, string Nombre, string Descripcion,
    string Icono, int Ancho, bool Clasico, bool Repetible,
    System.Func<InicioViewModel, bool> Permitido,
    System.Func<WidgetInicio> Crear,
    string Grupo = "Ventas y caja")
{
    /// El dibujo, resuelto del diccionario de recursos de la aplicación por su clave.
    /// Null si no está.
    public Avalonia.Media.Geometry Geometria
    {
        get
        {
            // Geometria looks up the resource each time it is read; it returns null when there is
            // no current application or the resource is not a Geometry.
            if (Avalonia.Application.Current?.TryGetResource(Icono, null, out var g) == true
                && g is Avalonia.Media.Geometry gg)
                return gg;
            return null!;
        }
    }
}

/// <summary>
/// Un widget del tablero. La base común (tamaño, color, arrastre, error y filtro) vive acá;
/// cada widget aporta lo suyo: qué carga, qué opciones de filtro tiene y a dónde lleva.
/// </summary>
public abstract partial class WidgetInicio : ObservableObject
{
    public WidgetTipo Tipo { get; set; } = null!;
    public InicioViewModel Inicio { get; set; } = null!;

    public string Clave => Tipo.Clave;
    /// <summary>
    /// These return the widget itself or null depending on Clasico, so the view can bind a template
    /// to exactly one of the two.
    /// </summary>
    public object? SiClasico => Tipo.Clasico ? this : null;
    public object? SiNuevo => Tipo.Clasico ? null : this;
    public bool EsNuevo => !Tipo.Clasico;
    public double Opacidad => Arrastrando ? 0.94 : 1.0;
    public virtual string Titulo => Tipo.Nombre;
    public Geometry Icono => Tipo.Geometria;

    /// Opción del filtro activo, elegida de Opciones. Null si el widget no filtra.
    [ObservableProperty] private OpcionFiltro _filtro;

    /// 1 chico, 2 mediano, 3 ancho, 4 completo.
    [ObservableProperty][NotifyPropertyChangedFor(nameof(AnchoTxt))] private int _ancho = 1;
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private bool _arrastrando;
    // Color de tinte del widget ("" = sin color → widget normal)
    [ObservableProperty][NotifyPropertyChangedFor(nameof(Tinte), nameof(BordeTinte), nameof(TieneColor))] private string _color = "";
    /// Si el widget tiene un color puesto.
    public bool TieneColor => ColorWidget.Buscar(Color) != null;
    /// La pintura va al fondo del widget, por detrás del contenido.
    public IBrush Tinte => ColorWidget.Buscar(Color)?.Velo ?? Brushes.Transparent;
    public IBrush BordeTinte => ColorWidget.Buscar(Color)?.Borde ?? Brushes.Transparent;
    /// Columnas de fichas según el ancho: dos si el widget es angosto, hasta cuatro si es ancho.
    public int ColumnasFichas => Fichas.Count > 1 ? (Ancho < 3 ? 2 : System.Math.Min(4, Fichas.Count)) : 1;
    /// Las fichas que muestra el widget.
    public List<FichaWidget> Fichas { get; protected set; } = new();

    public IReadOnlyList<ColorWidget> ColoresDisponibles => ColorWidget.Todos;
    [RelayCommand]
    private void ElegirColor(string? clave)
    {
        // A null key counts as "no colour", so the empty key always removes the tint.
        Color = clave ?? "";
        // The layout is saved right after every colour change.
        Inicio?.GuardarDiseno();
    }

    partial void OnArrastrandoChanged(bool value) => OnPropertyChanged(nameof(Opacidad));

    /// Alto ajustable: lo redefinen los widgets que lo tienen.
    public virtual string Extra { get => null; set { } }
    public virtual void CambiarAlto() { }
    public virtual bool TieneAlto => false;
    public virtual string AltoTxt => "";

    /// Opciones para el filtro. Vacía si no filtra.
    public List<OpcionFiltro> Opciones { get; protected set; } = new();
    /// <summary>
    /// A single option counts as no filter, because there would be nothing to choose.
    /// </summary>
    public bool TieneFiltro => Opciones.Count > 1;

    /// El filtro se oculta al personalizar: las opciones no se tocan.
    public bool FiltroVisible => TieneFiltro && Inicio?.Personalizando != true;

    /// <summary>
    /// An empty value means no filter is active; ObraElegida treats it as all works, and Periodo
    /// falls through to the current month.
    /// </summary>
    public string ValorFiltro => Filtro?.Valor ?? "";

    /// <summary>
    /// Arma las opciones del filtro y elige la guardada en el diseño (o la primera).
    /// </summary>
    public void PrepararFiltro(string guardado)
    {
        // The flag is cleared in finally so a failure while building options never leaves later
        // filter changes silenced.
        _armandoFiltro = true;
        try
        {
            Opciones = ArmarOpciones();
            OnPropertyChanged(nameof(Opciones));
            OnPropertyChanged(nameof(TieneFiltro));
            // Lo guardado; si fue una obra que ya no anda, el primero.
            Filtro = Opciones.FirstOrDefault(o => o.Valor == guardado) ?? Opciones.FirstOrDefault();
        }
        catch
        {
            // On failure the options are emptied, so TieneFiltro turns false and the selector
            // hides, but the filter already set is left as it was.
            Opciones = new();
        }
        finally
        {
            _armandoFiltro = false;
        }
    }

    protected virtual List<OpcionFiltro> ArmarOpciones() => new();

    /// Mientras se arman las opciones, el cambio de filtro no recarga ni guarda.
    private bool _armandoFiltro;

    partial void OnFiltroChanged(OpcionFiltro value)
    {
        // Without this guard, choosing the initial filter inside PrepararFiltro would trigger a
        // reload and a layout save before the widget is fully set up.
        if (_armandoFiltro) return;
        Recargar();
        Inicio?.GuardarDiseno();
    }

    /// Trae lo que muestra, según el filtro.
    public void Recargar()
    {
        try
        {
            using var cn = global::PrivoRix.Data.Db.Open();
            Cargar(cn);
            Error = "";
        }
        catch (System.Exception e)
        {
            Error = "No se pudo cargar: " + e.Message;
        }
        // Raises change for every property even when loading fails, so the view re-reads fichas,
        // columns and the error text in one pass.
        OnPropertyChanged(string.Empty);
    }

    protected virtual void Cargar(SqliteConnection cn) { }

    /// Avisa a la vista que cambió todo el widget.
    public void Avisar() => OnPropertyChanged(string.Empty);

    /// Detalle que abre el widget, o null si no tiene.
    public virtual DetalleWidget Detalle() => null;

    /// Destino del widget (tipo del Menu: docu, item, client...) si no abre detalle propio.
    public virtual string Destino => "";

    /// <summary>
    /// Plata de un widget, redondeada y con separador de miles.
    /// </summary>
    protected static string Plata(double m) => "$" + System.Math.Round(m).ToString("N0", Clp);

    /// Formatea un número del widget: enteros sin decimales, el resto con hasta 1 decimal.
    protected static string N0(double n) => n.ToString("#,##0.#", Clp);

    protected static List<OpcionFiltro> OpcionesObras(bool conTodas = true)
    {
        var o = new List<OpcionFiltro>();
        // The "all works" option has an empty value, which ObraElegida maps to 0.
        if (conTodas) o.Add(new OpcionFiltro("", "Todas las obras"));
        // Codes take precedence; a work without a code is identified by "#" and its id, the form
        // ObraElegida reads back.
        foreach (var ob in PrivoRix.Services.TerrenoService.Obras(true))
            o.Add(new OpcionFiltro(ob.Codigo.Length > 0 ? ob.Codigo : $"#{ob.Id}", ob.Nombre));
        return o;
    }

    /// Id de la obra del filtro activo; 0 si se miran todas.
    protected long ObraElegida(SqliteConnection cn)
    {
        var v = ValorFiltro;
        if (v.Length == 0) return 0;
        // Works without a code are stored as "#" plus their id, so that form is read back
        // directly; any other value is looked up by code in the obras table.
        if (v.StartsWith('#') && long.TryParse(v[1..], out var id)) return id;
        // Returns the query's scalar for a code that matches no row, so the caller must treat that
        // value like "all works".
        return Db.Scalar<long>(cn, "SELECT id FROM obras WHERE codigo = $c LIMIT 1", ("$c", v));
    }

    /// Opciones de rango para selectores del tipo "Ventas de este mes".
    protected static List<OpcionFiltro> OpcionesPeriodo() => new()
    {
        new OpcionFiltro("mes",        "Este mes"),
        new OpcionFiltro("mes_pasado", "Mes pasado"),
        new OpcionFiltro("semana",     "Últimos 7 días"),
        new OpcionFiltro("anio",       "Este año"),
    };

    /// Rango de fechas (inclusivo, pasados) del filtro Periodo activo. "mes" por defecto.
    /// Nunca mira a futuro: "hoy" es siempre el tope.
    protected (System.DateTime Desde, System.DateTime Hasta) Periodo()
    {
        var hoy = System.DateTime.Today;
        // Example: on 15 March the ranges are 1–15 March for "mes", 1–28/29 February for
        // "mes_pasado", 9–15 March for "semana" and 1 January–15 March for "anio".
        var mesActual = new System.DateTime(hoy.Year, hoy.Month, 1);
        return ValorFiltro switch
        {
            "mes_pasado" => (mesActual.AddMonths(-1), mesActual.AddDays(-1)),
            "semana"     => (hoy.AddDays(-6), hoy),
            "anio"       => (new System.DateTime(hoy.Year, 1, 1), hoy),
            _            => (mesActual, hoy),
        };
    }

    /// <summary>
    /// Any value other than 1, 2 or 3 is shown as "Completo".
    /// </summary>
    public string AnchoTxt => Ancho switch { 1 => "Chico", 2 => "Mediano", 3 => "Ancho", _ => "Completo" };

    protected static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");
}
