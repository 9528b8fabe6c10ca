using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>Un botón de la barra de filtros del widget: una clave (lo que queda en el campo
/// oculto) y el texto que ve el operador.</summary>
public sealed record OpcionFiltro(string Valor, string Nombre)
{
    public override string ToString() => Nombre;
}

/// <summary>
/// Vista de detalle de un widget de Inicio y, en general, de cualquier resumen que se abra
/// de otra pantalla.
/// </summary>
/// <remarks>
/// Lo que aporta frente a mostrar la lista directamente es el «desde dónde»: un título que
/// dice qué se está viendo y un resumen con la cifra que se clicó.
///
/// Las filas no son siempre lo mismo: van como <see cref="ItemDetalle"/> en lista o como
/// «celdas» de una tabla. <see cref="TablaDeItems"/> decide cuál pintar;
/// <see cref="SinNada"/> cuenta las dos.
/// </remarks>
public sealed class DetalleWidget
{
    /// <summary>La ficha con la que se abre el detalle ya filtrado; "" = sin filtrar.</summary>
    public string FiltroInicial { get; init; } = "";

    /// <summary>Marca la ficha que corresponde a <see cref="FiltroInicial"/> y atenúa
    /// las demás.</summary>
    public void PrepararFichas()
    {
        // With no initial tab, every tab keeps its current state, so none is marked or dimmed.
        if (FiltroInicial.Length == 0) return;
        foreach (var f in Fichas)
        {
            f.Elegida  = f.Clave == FiltroInicial;
            // A tab with an empty key is never dimmed, even when a different tab is chosen.
            f.Atenuada = f.Clave.Length > 0 && f.Clave != FiltroInicial;
        }
    }
    /// <summary>Título de la ficha de detalle («Esta semana», «Más visitadas»…).</summary>
    public string Titulo { get; init; } = "";

    /// <summary>La línea de abajo del título.</summary>
    public string Subtitulo { get; init; } = "";

    // ── Tabla de celdas ───────────────────────────────────────────────

    /// <summary>Cabeceras de la tabla generada; vacío cuando no la hay.</summary>
    public string[] Columnas { get; init; } = System.Array.Empty<string>();

    /// <summary>Índices de las columnas numéricas (importes, cantidades, porcentajes).</summary>
    public int[] Numericas { get; init; } = System.Array.Empty<int>();

    /// <summary>Filas de texto tal cual las arma la vista de origen.</summary>
    public List<string[]> Filas { get; init; } = new();

    /// <summary>El «no hay nada» de la tabla cuando queda vacía.</summary>
    public string Vacio { get; init; } = "No hay nada que mostrar.";

    /// <summary>El <c>Tag</c> del botón de destino, slug + «|» + parámetro (<c>Familia|Taller</c>).</summary>
    public string Destino { get; init; } = "";

    /// <summary>Color del título del resumen, lema del widget sin el «#».</summary>
    public string Color { get; init; } = "azul";

    /// <summary>Icono del título («IconFamilia», «IconCliente»…).</summary>
    public string Icono { get; init; } = "IconLista";

    /// <summary>Texto que acompaña al botón de abrir el apartado cuando lo que se abre no es
    /// el apartado entero. Vacío cuando basta el título del apartado.</summary>
    public string DestinoTexto { get; init; } = "";

    /// <summary>Fichas del encabezado, en orden; vacío cuando el widget no las tiene.</summary>
    public List<FichaWidget> Fichas { get; init; } = new();

    /// <summary>Las filas visibles ahora — un subconjunto de <see cref="Items"/> según la
    /// ficha elegida, o todas si no hay ninguna.</summary>
    public ObservableCollection<ItemDetalle> Visibles => _visibles ??= new ObservableCollection<ItemDetalle>(
        Items.Where(i => FiltroInicial.Length == 0 || i.Grupos.Contains(FiltroInicial)));

    private ObservableCollection<ItemDetalle>? _visibles;

    /// <summary>¿Hay alguna ficha que filtre?</summary>
    public bool FichasFiltran => Fichas.Any(f => f.Clave.Length > 0);

    /// <summary>Elige una ficha y rehace la lista visible. Vuelve a clicar la que manda para
    /// quitar el filtro.</summary>
    public void ElegirFicha(FichaWidget f)
    {
        // A tab with an empty key does not filter, so clicking it changes nothing.
        if (f.Clave.Length == 0) return;
        // Clicking the tab that is already chosen clears the filter. All tabs are then unmarked,
        // none are dimmed, and every item becomes visible again.
        var quitar = f.Elegida;
        foreach (var x in Fichas)
        {
            x.Elegida  = !quitar && x == f;
            x.Atenuada = !quitar && x != f && x.Clave.Length > 0;
        }
        // The same collection is cleared and refilled instead of replaced, so bindings to Visibles
        // stay attached.
        Visibles.Clear();
        foreach (var item in Items.Where(i => quitar || i.Grupos.Contains(f.Clave)))
            Visibles.Add(item);
        // Raised after the refill so that listeners see the final list. SinVisibles has no change
        // notification, so this event is how views learn they must re-read it.
        VisiblesCambiaron?.Invoke();
    }

    public event System.Action? VisiblesCambiaron;

    /// <summary>El encabezado de colores sale del mismo <see cref="Color"/> del resumen.</summary>
    public int ColumnasFichas => System.Math.Clamp(Fichas.Count, 1, 4);
    public IBrush Encabezado => FichaWidget.Hacer("", "", Icono, Color, "").Fondo;
    /// <summary>Blanco.</summary>
    public IBrush Tinta => Brushes.White;

    /// <summary>Geometría del icono del título; <c>null</c> si no existe el recurso.</summary>
    public Geometry? Geometria
        => (Avalonia.Application.Current?.TryGetResource(Icono, null, out var g) ?? false)
            ? g as Geometry : null;

    /// <summary>Las filas de la lista de detalle.</summary>
    public List<ItemDetalle> Items { get; init; } = new();

    /// <summary>Acción que se ejecuta antes de salir del detalle hacia otra vista.</summary>
    public System.Action? AntesDeIr { get; init; }

    /// <summary>Frase de cabecera con el número de filas y el tono que se clicó
    /// ("14 registradas, en corto stock").</summary>
    public string Resumen { get; init; } = "";

    public bool TieneResumen => Resumen.Length > 0;

    // Van como propiedades ya calculadas para que el XAML pueda hacer IsVisible sin
    // convertidores nuevos.
    public bool TieneFichas => Fichas.Count > 0;
    public bool TieneItems  => Items.Count > 0;

    /// <summary>Hay tabla que pintar: cabeceras y alguna fila de texto, o items con celdas.</summary>
    public bool TieneTabla => Columnas.Length > 0 && (Filas.Count > 0 || TablaDeItems);

    /// <summary>
    /// True only when both sources are empty. Compare SinVisibles, where rows exist but the chosen
    /// tab hides them all.
    /// </summary>
    public bool SinNada => Items.Count == 0 && Filas.Count == 0;

    /// <summary>Los items se pintan como tabla: hay alguno y todos traen celdas.</summary>
    public bool TablaDeItems => Items.Count > 0 && Items.All(i => i.Celdas != null);

    /// <summary>Hay filas, pero la ficha elegida no deja ver ninguna.</summary>
    public bool SinVisibles => !SinNada && Visibles.Count == 0;

    /// <summary>Se puede cambiar entre tarjetas y tabla: hay tabla y también items que pintar como tarjetas.</summary>
    public bool PuedeTabla => TieneTabla && TieneItems;

    /// <summary>El texto del botón de destino; sin <see cref="DestinoTexto"/>, el título del apartado.</summary>
    public string TextoIr => DestinoTexto.Length > 0 ? DestinoTexto : "Abrir " + Destino.Split('|')[0];
}

/// <summary>Una fila de la lista de detalle. Solo guarda lo que se ve y lo que pasa al
/// tocarla.</summary>
public sealed partial class ItemDetalle : ObservableObject
{
    /// <summary>Marcada como hecha.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Pendiente), nameof(Tachado), nameof(OpacidadFila))]
    private bool _hecho;

    // ── Marcar hecho / deshacer ───
    /// <summary>Lo que hace marcar la fila; null cuando la fila no se puede marcar.</summary>
    public System.Action<ItemDetalle>? AlMarcar    { get; init; }
    public System.Action<ItemDetalle>? AlDesmarcar { get; init; }

    /// <summary>XAML no sabe comparar con null.</summary>
    public bool EsMarcable => AlMarcar != null;
    public bool NoMarcable => AlMarcar == null;

    public bool Pendiente => !Hecho;

    /// <summary>Lo hecho se tacha y se aclara en el mismo gesto.</summary>
    public TextDecorationCollection? Tachado
        => Hecho ? TextDecorations.Strikethrough : null;

    public double OpacidadFila => Hecho ? 0.55 : 1.0;

    /// <summary><c>null</c> = la forma normal de listado (color + icono + títulos + chips);
    /// con valor, la fila se pinta como tabla con estas celdas.</summary>
    public string[]? Celdas { get; init; }

    /// <summary>La celda <paramref name="i"/>-ésima; «» si no la hay.</summary>
    public string Celda(int i) => Celdas is { } t && i < t.Length ? t[i] : "";

    // ── Propiedades derivadas: lo que XAML no puede decidir solo (colecciones/números sin convertidor) ──
    public bool TieneEtiqueta  => Etiqueta.Length > 0;
    public bool TieneSubtitulo => Subtitulo.Length > 0;
    public bool TienePct       => Pct >= 0;
    public bool TieneDerecha   => Derecha.Length > 0;
    public bool TieneChips     => Chips.Count > 0;
    /// <summary>El color en texto («rojo») → su <see cref="ColorWidget"/>.</summary>
    public ColorWidget Tono => ColorWidget.Buscar(Color) ?? ColorWidget.Todos[1];
    /// <summary>Geometría del icono SVG; <c>null</c> si no existe el recurso (no rompe el render).</summary>
    public Geometry? Geometria
        => (Avalonia.Application.Current?.TryGetResource(Icono, null, out var g) ?? false)
            ? g as Geometry : null;

    /// <summary>Lo que pasa al tocar la fila; null cuando no lleva a ninguna parte.</summary>
    public System.Action? AlTocar { get; init; }
    public bool Tocable            => AlTocar != null;
    public bool TieneTextoTocar    => TextoTocar.Length > 0;

    public HashSet<string> Grupos { get; init; } = new();
    public string Titulo     { get; init; } = "";
    public string Subtitulo  { get; init; } = "";
    // Lo que la lista de tareas del inicio (WTareas) anota en cada fila: la fecha en texto, el
    // origen, la tarea misma, si se puede completar y el texto del botón que la completa.
    public string FechaTxt   { get; init; } = "";
    public string Dim        { get; init; } = "";
    public object? Ctx       { get; init; }
    public bool Completa     { get; init; }
    public string LlenaTxt   { get; init; } = "";
    public string Etiqueta   { get; init; } = "";   // badge naranja a la derecha de los chips
    public string Color      { get; init; } = "azul";
    public string Derecha    { get; init; } = "";
    public string DerechaSub { get; init; } = "";
    /// <summary>-1 = sin barra; 0-100 = barra de progreso al pie de la tarjeta.</summary>
    public double Pct        { get; init; } = -1;
    public string Icono      { get; init; } = "IconLista";
    /// <summary>Chips del bloque izquierdo de la cabecera.</summary>
    public List<ChipDetalle> Chips { get; init; } = new();

    /// <summary>El texto del «toca aquí». Vacío cuando la fila no tiene adónde llevarse.</summary>
    public string TextoTocar { get; init; } = "";

    /// <summary>Las imágenes que lleva la fila, en texto («2 fotos»); vacío cuando no lleva.</summary>
    public string ImagenesTexto { get; init; } = "";
    public bool TieneImagenes => ImagenesTexto.Length > 0;
}

/// <summary>Chip con su tono ya resuelto (los datos llegan en texto
/// "azul"/"verde"/"rojo"…).</summary>
public sealed class ChipDetalle
{
    public ChipDetalle(string texto, string color)
    {
        Texto = texto;
        Tono  = ColorWidget.Buscar(color) ?? ColorWidget.Todos[1];
    }
    public string      Texto { get; }
    public ColorWidget Tono  { get; }
}

// ── CAJA KANBAN ────────────────────────────────────────────────────────────

/// <summary>
/// Una tarjeta del kanban de Inicio: un siniestro o un taller. Solo trae lo que se pinta.
/// </summary>
public sealed class TarjetaKanban
{
    public string Titulo  { get; init; } = "";
    public string Detalle { get; init; } = "";
    public string Tipo    { get; init; } = "";

    /// <summary>-1 = sin barra de progreso.</summary>
    public double Pct { get; init; } = -1;

    /// <summary>El tono del acento.</summary>
    public ColorWidget Color { get; init; } = ColorWidget.Todos[1];

    public bool EsTaller   => Tipo == "Taller";
    public bool TienePct   => Pct >= 0;
}

/// <summary>Una columna del kanban: nombre, tono y sus tarjetas. <see cref="Cuenta"/> es
/// el TOTAL de la columna aunque el tope solo pinte las primeras.</summary>
public sealed partial class ColumnaKanban : ObservableObject
{
    /// <summary>Posición de la columna; es lo que la identifica al cambiarle el color
    /// (dos columnas pueden llamarse igual).</summary>
    public int Indice { get; init; }
    public WKanban? Kanban { get; init; }
    public string Nombre { get; init; } = "";
    public ColorWidget Color { get; init; } = ColorWidget.Todos[1];
    public List<TarjetaKanban> Todas { get; init; } = new();

    /// <summary>Colores a los que se puede cambiar la columna: todos menos «sin color».</summary>
    public IReadOnlyList<ColorWidget> ColoresDisponibles
        => ColorWidget.Todos.Where(c => !c.SinColor).ToList();

    [CommunityToolkit.Mvvm.Input.RelayCommand]
    private void ElegirColor(string? clave) => Kanban?.ColorDeEstado(Indice, clave ?? "");

    public int MaxTarjetas { get; init; } = 6;

    /// <summary>Las que se pintan: las primeras, en su orden.</summary>
    public IEnumerable<TarjetaKanban> Tarjetas => Todas.Take(MaxTarjetas);
    /// <summary>
    /// Counts every card, including the ones hidden by MaxTarjetas.
    /// </summary>
    public string Cuenta => Todas.Count.ToString();
    /// <summary>
    /// Worked example: with 9 cards and a cap of 6, six are drawn and this reads "y 3 más".
    /// </summary>
    public string  Mas      => Todas.Count > MaxTarjetas ? $"y {Todas.Count - MaxTarjetas} más" : "";
    public bool    HayMas   => Todas.Count > MaxTarjetas;
    public bool    Vacia    => Todas.Count == 0;
}

/// <summary>Una fila de barra del widget genérico: nombre, detalle de la derecha, % y
/// barra.</summary>
public sealed class FilaBarra
{
    public string Nombre  { get; init; } = "";
    public string Detalle { get; init; } = "";

    /// <summary>Ya calculado — la barra y el texto de la derecha salen del mismo número.</summary>
    public string PctTxt  { get; init; } = "";
    public double Pct     { get; init; }

    /// <summary>Lo que viene bajo mínimos o sin stock.</summary>
    public bool   Alerta  { get; init; }
}
