using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Módulo Productos (catálogo) — lista filtrada o catálogo visual con
/// panel lateral. Lógica en <c>ProductosViewModel</c>.</summary>
public partial class ProductosView : UserControl
{
    /// <summary>Preferencia del ancho del árbol de categorías — lo que el usuario
    /// arrastra se queda en su sitio, no lo recoloca el diseño.</summary>
    public const string PrefAnchoArbol = "productos_arbol_ancho";
    /// <summary>Ancho de partida del árbol (el que traía el diseño).</summary>
    public const double AnchoArbolInicial = 260;
    /// <summary>Ancho mínimo — por debajo el árbol deja de leerse.</summary>
    public const double AnchoArbolMinimo = 170;

    /// <summary>
    /// Pointer position at press time, used to tell a click from the start of a drag.
    /// </summary>
    private Point? _prensaArbol;
    private ArbolNodo? _tomadoArbol;
    /// <summary>
    /// The press event is kept because DoDragDropAsync needs the event that began the gesture.
    /// </summary>
    private PointerPressedEventArgs? _toqueArbol;

    private static System.Action<object>? _accionFila;

    /// <summary>Ancho entregado por el usuario: el guardado, acotado a un
    /// rango que deje sitio a la tabla.</summary>
    internal static double AnchoArbol()
        => System.Math.Clamp(Prefs.GetDouble(PrefAnchoArbol, AnchoArbolInicial), AnchoArbolMinimo, 640);

    public ProductosView()
    {
        InitializeComponent();

        // Escape cierra el modal que haya abierto por delante; mientras lo
        // haya, la tecla no llega al árbol ni a la tabla de detrás.
        AddHandler(InputElement.KeyDownEvent, (_, e) => { if (e.Key == Key.Escape && CerrarModalAbierto()) e.Handled = true; }, Avalonia.Interactivity.RoutingStrategies.Tunnel, true);
    }

    /// <summary>Doble clic en el catálogo visual = Editar.</summary>
    // Doble toque en una fila de la tabla: abre su ficha.
    private void TablaProductos_DoubleTapped(object? sender, TappedEventArgs e) => EditarFila(TablaProductos.SelectedItem);

    private void EditarFila(object? fila)
    {
        // Rows that are not products, or a missing view model, are ignored.
        if (fila is Producto pr && DataContext is ProductosViewModel vm) vm.Editar(pr);
    }

    /// <summary>Cierra el modal que haya abierto por delante (modales de la
    /// lista → mover → ficha). <c>true</c> = había uno y se ha cerrado.</summary>
    private bool CerrarModalAbierto()
    {
        var vm = DataContext as ProductosViewModel;
        if (vm is null) return false;

        // Order matters: the list's modals sit in front of the move dialog, which sits in front of
        // the product sheet, so each Escape closes only the frontmost one.
        if (vm.Maestros.HayModal) { vm.Maestros.CerrarModalesCommand.Execute(null); return true; }

        // Closing the move dialog only requires resetting its flag; the sheet uses its own close
        // command.
        if (vm.ModalMoverAbierto) { vm.ModalMoverAbierto = false; return true; }
        if (vm.ModalFichaAbierto) { vm.CerrarFichaCommand.Execute(null); return true; }
        return false;
    }

    // ---- Galería de imágenes: multiselección en el selector del sistema ----

    /// <summary>«Añadir imágenes» abre el selector nativo de Avalonia, en
    /// múltiple, y pasa las rutas elegidas al VM.</summary>
    private async void AnadirImagenes(object? a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        if (DataContext is not ProductosViewModel vm) return;
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return;

        var eleccion = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Elegir fotos del producto",
            AllowMultiple = true,
            FileTypeFilter = [FilePickerFileTypes.ImageAll]
        });

        // Files with no local path (TryGetLocalPath returns null) are dropped, so the view model
        // only ever receives file-system paths; an empty or cancelled pick does nothing.
        var rutas = eleccion.Select(h => h.TryGetLocalPath()).Where(r => r is not null).Cast<string>().ToList();
        if (rutas.Count > 0) vm.CargarImagenesDesdeArchivos(rutas);
    }

    // ---- Árbol de categorías: arrastrar una subcategoría a otra --------------

    /// <summary>Formato que distingue lo arrastrado como subcategoría.</summary>
    private static readonly Avalonia.Input.DataFormat<string> FormatoSubcategoria =
        Avalonia.Input.DataFormat.CreateStringApplicationFormat("gescom-subcategoria");

    /// <summary>Nodo del árbol bajo el elemento visual indicado.</summary>
    private static ArbolNodo? NodoDe(object? origen)
        => (origen is Visual v ? v.GetSelfAndVisualAncestors().OfType<TreeViewItem>().FirstOrDefault()?.DataContext : null) as ArbolNodo;

    /// <summary>
    /// Clears the press point, grabbed node and original pointer event together, so a later move
    /// cannot start a drag from a stale press.
    /// </summary>
    private void SoltarArbol()
    {
        _prensaArbol = null;
        _tomadoArbol = null;
        _toqueArbol = null;
    }

    /// <summary>Primera categoría (y su elemento del árbol) entre los
    /// antecesores del elemento visual indicado.</summary>
    private static (TreeViewItem? Item, ArbolNodo? Nodo) CategoriaDestino(object? origen)
    {
        var items = origen is Visual v ? v.GetSelfAndVisualAncestors().OfType<TreeViewItem>().ToList() : null;
        if (items is null) return (null, null);

        var item = items.FirstOrDefault(i => i.DataContext is ArbolNodo n && n.EsCategoria);
        // Returns the nearest category ancestor, so dropping onto a subcategory row resolves to
        // the category that contains it.
        if (item is not null) return (item, (ArbolNodo)item.DataContext!);
        return (null, null);
    }

    /// <summary>Categoría a la que pertenece la subcategoría (0 si no se encuentra).</summary>
    private long CategoriaDe(long subcategoriaId)
    {
        var vm = DataContext as ProductosViewModel;
        // Searches only the direct children of each top-level node; an id not found there yields
        // 0, never null.
        long? categoria = vm?.Arbol.SelectMany(n => n.Hijos)
                                   .FirstOrDefault(h => h.SubcategoriaId == subcategoriaId)?.CategoriaId;
        return categoria.GetValueOrDefault();
    }

    private static async Task ArrastrarArbol(PointerPressedEventArgs toque, DataTransfer datos)
    {
        try
        {
            // A failure during the drag is written to the log and swallowed, so an exception never
            // escapes into the pointer handler that started it.
            await DragDrop.DoDragDropAsync(toque, datos, DragDropEffects.Move);
        }
        catch (System.Exception ex)
        {
            Bitacora.Escribir("ARRASTRAR SUBCATEGORÍA", ex);
        }
    }

    private void Tabs_SelectionChanged(object? a, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested lists and combos; only the tab control's own
        // selection changes should reload.
        if (e.Source != Tabs) return;

        // Al volver a la pestaña de la lista se recargan sus combos.
        if (Tabs.SelectedIndex == 0 && DataContext is ProductosViewModel vm) vm.RecargarCombos();
    }
}
