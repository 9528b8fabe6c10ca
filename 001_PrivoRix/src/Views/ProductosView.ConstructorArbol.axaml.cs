using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProductosView : UserControl
{
    // Bloque 34 — ancho del panel del árbol (del splitter), recordado entre sesiones.
    public const string PrefAnchoArbol = "productos_arbol_ancho";
    public const double AnchoArbolInicial = 260;
    public const double AnchoArbolMinimo = 170;
    private Point? _prensaArbol;
    private ArbolNodo? _tomadoArbol;
    private PointerPressedEventArgs? _toqueArbol;

    // Bloque 34 — el ancho del árbol sale de la preferencia (clampeado y acotado).
    internal static double HistAnchoArbol()
        => Math.Clamp(Prefs.GetDouble(PrefAnchoArbol, AnchoArbolInicial), AnchoArbolMinimo, 640);

    public ProductosView()
    {
        InitializeComponent();

        // Bloque 24 — con la tienda apagada no hay columna Tienda (tabla máquina de un solo local).
        foreach (var c in TablaProductos.Columns)
            if (c.Header as string == "Tienda") c.IsVisible = Session.TiendaActiva;

        // Bloque 34b — un GridSplitter entre el árbol (col 0) y el catálogo reparte el ancho;
        // la columna del árbol va sin mínimo y con un máximo de 640.
        var zona = this.FindControl<Grid>("ZonaProductos")!;
        var colArbol = zona.ColumnDefinitions[0];
        // A minimum of 0 lets the splitter close the tree completely. The maximum matches the 640
        // upper bound used when reading the preference.
        colArbol.MinWidth = 0;
        colArbol.MaxWidth = 640;
        this.FindControl<GridSplitter>("SeparadorArbol")!.DragCompleted += (_, _) =>
        {
            // Zero (not laid out or fully collapsed) is never saved. HistAnchoArbol clamps on
            // read, so a saved 100 comes back as 170 and a saved 680 as 640.
            if (colArbol.ActualWidth is > 0 and < 700)
                Prefs.SetDouble(PrefAnchoArbol, colArbol.ActualWidth);
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ProductosViewModel vm)
                vm.ModalMoverCambiado = _ => _modalMover?.ReabrirDesdeEstado();
        };

        ArmarArbol();

        // Bloque 37: toda la línea es objetivo del click.
        PrivoRix.Controls.ModalRegistro.AbrirAlPinchar(TablaProductos, fila => { if (fila is Models.Producto p && DataContext is ProductosViewModel vm) vm.Editar(p); });

        // Modals are checked from Maestros to ficha, so one Escape press closes only the first one
        // open. Returns false when none was open.
        PrivoRix.Controls.ModalRegistro.CerrarConEscape(this, () =>
        {
            if (DataContext is not ProductosViewModel vm) return false;
            if (vm.Maestros.HayModal) { vm.Maestros.CerrarModalesCommand.Execute(null); return true; }
            if (vm.ModalMoverAbierto) { vm.ModalMoverAbierto = false; return true; }
            if (vm.ModalFichaAbierto) { vm.CerrarFichaCommand.Execute(null); return true; }
            return false;
        });

        BtnElegirImagen.Click += async (_, _) =>
        {
            if (DataContext is not ProductosViewModel vm) return;
            var top = TopLevel.GetTopLevel(this);
            if (top is null) return;
            // Bloque 41b: fotos elegidas por archivo, varias a la vez.
            var archivos = await top.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
            {
                Title = "Elegir fotos del producto",
                AllowMultiple = true,
                FileTypeFilter = [Avalonia.Platform.Storage.FilePickerFileTypes.ImageAll]
            });
            // Items with no local path are skipped. A cancelled picker gives an empty list, and
            // then nothing is loaded.
            var paths = archivos.Select(a => a.TryGetLocalPath()).Where(r => r is not null).Cast<string>().ToList();
            if (paths.Count > 0) vm.CargarImagenesDesdeArchivos(paths);
        };

        // Botones de las filas del DataGrid (Editar) y del modal Imágenes (↑ ↓ ✕) → comandos del VM.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual src) return;
            // The click source may be the button's inner text or icon, so walk up to the nearest
            // Button. Buttons whose Tag is not a Producto or ImagenRow are ignored.
            var b = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (b is null || DataContext is not ProductosViewModel vm) return;
            if (b.Tag is Models.Producto p)
            {
                if (b.Classes.Contains("accion-editar")) vm.Editar(p);
                else if (b.Classes.Contains("accion-toggle")) vm.ToggleActivo(p);
            }
            else if (b.Tag is ImagenRow fila)
            {
                if (b.Classes.Contains("img-subir")) vm.SubirImagen(fila);
                else if (b.Classes.Contains("img-bajar")) vm.BajarImagen(fila);
                else if (b.Classes.Contains("img-quitar")) vm.QuitarImagenFila(fila);
            }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);

        Tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from nested selectors such as combos and the grid. Only
            // the tab control's own changes should reload the combos.
            if (!ReferenceEquals(e.Source, Tabs)) return; // solo los cambios de pestaña del control
            // Al volver a ABM, recargar el combo de categorías por si hubo altas/ajustes en Categorías.
            if (Tabs.SelectedIndex == 0 && DataContext is ProductosViewModel vm) vm.RecargarCombos();
        };
    }

    // ---- Árbol de navegación del catálogo (Bloque 34) ----

    private void ArmarArbol()
    {
        var arbol = this.FindControl<TreeView>("Arbol")!;
        // Tunnel handlers see the press before the TreeViewItem does, so the drag start is
        // recorded even when the item handles the press for selection.
        arbol.AddHandler(PointerPressedEvent, ArbolPresionado, RoutingStrategies.Tunnel);
        arbol.AddHandler(PointerMovedEvent, ArbolArrastrado, RoutingStrategies.Tunnel);
        arbol.AddHandler(PointerReleasedEvent, ArbolSoltado, RoutingStrategies.Tunnel);
        DragDrop.SetAllowDrop(arbol, true);
        _encendida = null;
        arbol.AddHandler(DragDrop.DragOverEvent, ArbolArrastrandoPor, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        arbol.AddHandler(DragDrop.DragLeaveEvent, ArbolSaliendo, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        arbol.AddHandler(DragDrop.DropEvent, ArbolSoltandoAca, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    }

    // El nodo del TreeViewItem que contiene al elemento tocado (aunque se toque su casilla o su texto).
    private static ArbolNodo? NodoDe(object? origen)
        => (origen as Avalonia.Visual)?.GetSelfAndVisualAncestors().OfType<TreeViewItem>().FirstOrDefault()?.DataContext as ArbolNodo;

    private void SoltarArbol()
    {
        // All three drag fields are cleared together so a later move cannot start a drag from a
        // stale press.
        _prensaArbol = null;
        _tomadoArbol = null;
        _toqueArbol = null;
    }

    // La primera categoría entre los TreeViewItem que rodean al elemento bajo el puntero.
    private static (TreeViewItem?, ArbolNodo?) CategoriaDestino(object? origen)
    {
        var items = (origen as Avalonia.Visual)?.GetSelfAndVisualAncestors().OfType<TreeViewItem>().ToList();
        if (items is null) return (null, null);
        // Ancestors run from the pointer outward, so pointing at a subcategory row resolves to its
        // parent category's item.
        var item = items.FirstOrDefault(t => t.DataContext is ArbolNodo n && n.EsCategoria);
        if (item is not null) return (item, (ArbolNodo)item.DataContext!);
        return (null, null);
    }

    private static readonly DataFormat<string> FormatoSubcategoria = DataFormat.CreateStringApplicationFormat("gescom-subcategoria");

    /// <summary>
    /// Returns 0 when there is no view model or no child matches. Only the first level of Hijos is
    /// searched.
    /// </summary>
    private long CategoriaDe(long subcategoriaId)
        => (DataContext as ProductosViewModel)?.Arbol.SelectMany(n => n.Hijos)
            .FirstOrDefault(h => h.SubcategoriaId == subcategoriaId)?.CategoriaId ?? 0;

    private static async Task ArrastrarArbol(PointerPressedEventArgs toque, DataTransfer datos)
    {
        try
        {
            // A failed drag is logged instead of thrown, so a drag error never reaches the pointer
            // handler.
            await DragDrop.DoDragDropAsync(toque, datos, DragDropEffects.Move);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("ARRASTRAR SUBCATEGORÍA", ex);
        }
    }
}
