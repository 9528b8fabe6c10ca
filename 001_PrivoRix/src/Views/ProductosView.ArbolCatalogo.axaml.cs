/*
 * Sets up the catalog tree in the products view: a collapsible left column whose width is stored
 * in preferences, a right-click menu rebuilt for the node under the cursor, and dragging a
 * subcategory onto another category. The press, move and release handlers share the fields
 * _prensaArbol, _tomadoArbol and _toqueArbol. A left press on a subcategory fills them, a move
 * past the threshold hands them to ArrastrarArbol, and any other ending goes through SoltarArbol.
 * During a drag the target category gets the "recibiendo" class, and a drop calls
 * MoverSubcategoriaACategoria on the view model.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.VisualTree;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ProductosView : UserControl
    {
        // ---- Columna del árbol del catálogo: plegable y con anchura recordada.
        private void PrepararArbol(TreeView arbol)
        {
            var zona = this.FindControl<Grid>("ZonaBusqueda");
            var colArbol = zona.ColumnDefinitions[0];
            var spl = this.FindControl<GridSplitter>("SplitterArbol");
            // The width is stored only when a splitter drag ends, rounded to whole pixels, and not
            // on every layout change.
            spl.DragCompleted += (_, __) =>
                Prefs.Set(PrefAnchoArbol, Math.Round(colArbol.ActualWidth));
            // A visible tree gets the minimum and the saved width, and the splitter column gets 8.
            // A hidden tree sets both columns to 0 and also clears MinWidth, because a leftover
            // minimum would keep the column open. With no ProductosViewModel the tree counts as
            // visible.
            void EnrejarArbol()
            {
                bool v = (this.DataContext as ProductosViewModel)?.ArbolVisible ?? true;
                colArbol.MinWidth = v ? AnchoArbolMinimo : 0;
                colArbol.Width = new GridLength(v ? AnchoArbolGuardado() : 0);
                zona.ColumnDefinitions[1].Width = new GridLength(v ? 8 : 0);
            }

            // La columna se ajusta al ViewModel y sigue su flag ArbolVisible.
            this.DataContextChanged += (_, __) =>
            {
                // The column is re-laid out on each DataContext change, and a new
                // ProductosViewModel is then watched so later ArbolVisible toggles reapply it.
                EnrejarArbol();
                if (this.DataContext is ProductosViewModel vm)
                    vm.PropertyChanged += (___, pe) =>
                    {
                        if (pe.PropertyName == nameof(ProductosViewModel.ArbolVisible)) EnrejarArbol();
                    };
            };
        }

        // ---- Menú contextual del árbol y arrastre de subcategorías entre categorías.
        private void PrepararClasificacionManual(TreeView arbol)
        {
            // Categoría iluminada bajo el arrastre.
            TreeViewItem? encendida = null;

            // These handlers are tunnel-routed, so the view sees presses, moves and releases
            // before the tree's own items can handle them.
            arbol.AddHandler(PointerPressedEvent, (_, e) =>
            {
                if (this.DataContext is not ProductosViewModel vm) return;
                var punto = e.GetCurrentPoint(arbol).Properties;
                var nodoPrensa = NodoDe(e.Source);

                // Con el izquierdo sobre una subcategoría se arma el arrastre.
                if (punto.IsLeftButtonPressed)
                {
                    if (nodoPrensa != null && nodoPrensa.EsSubcategoria)
                    {
                        // The press point is taken relative to the view, as the origin for the
                        // drag threshold. The event itself is kept because the drag is started
                        // from it later.
                        _prensaArbol = e.GetPosition(this);
                        _tomadoArbol = nodoPrensa;
                        _toqueArbol = e;
                    }
                    else
                    {
                        // A left press on anything other than a subcategory disarms a pending
                        // drag.
                        SoltarArbol();
                    }
                    return;
                }
                // Presses that are neither left nor right are ignored.
                if (!punto.IsRightButtonPressed) return;

                // La categoría bajo el cursor pasa a ser la seleccionada y su
                // menú sale con las acciones del árbol.
                if (nodoPrensa != null && !nodoPrensa.EsTodos)
                    vm.NodoSel = nodoPrensa;

                // The tree's single ContextMenu is created on the first right-click. After that it
                // is cleared and refilled each time, so its items match the node just pressed.
                var menu = arbol.ContextMenu ?? (ContextMenu)(arbol.ContextMenu = new ContextMenu());
                menu.Items.Clear();
                var nodo = nodoPrensa;
                if (nodo == null || nodo.EsTodos)
                {
                    menu.Items.Add(new MenuItem { Header = "Nueva categoría…",
                        Command = vm.ArbolNuevaCategoriaCommand });
                }
                else if (nodo.EsCategoria)
                {
                    menu.Items.Add(new MenuItem { Header = "Nueva subcategoría…",
                        Command = vm.ArbolNuevaSubcategoriaCommand,
                        CommandParameter = nodo });
                    menu.Items.Add(new MenuItem { Header = "Renombrar…",
                        Command = vm.ArbolRenombrarCommand,
                        CommandParameter = nodo });
                    menu.Items.Add(new MenuItem { Header = "Ocultar",
                        Command = vm.ArbolOcultarCommand,
                        CommandParameter = nodo });
                    menu.Items.Add(new Separator());
                    menu.Items.Add(new MenuItem { Header = "Eliminar (los productos pasan a Generales)…",
                        Command = vm.ArbolPedirEliminarCommand,
                        CommandParameter = nodo });
                    menu.Items.Add(new Separator());
                    menu.Items.Add(new MenuItem { Header = "Nueva categoría…",
                        Command = vm.ArbolNuevaCategoriaCommand });
                }
                else
                {
                    // Subcategoría: renombrar, ocultar o eliminar.
                    menu.Items.Add(new MenuItem { Header = "Renombrar…",
                        Command = vm.ArbolRenombrarCommand,
                        CommandParameter = nodo });
                    menu.Items.Add(new MenuItem { Header = "Ocultar",
                        Command = vm.ArbolOcultarCommand,
                        CommandParameter = nodo });
                    menu.Items.Add(new Separator());
                    menu.Items.Add(new MenuItem { Header = "Eliminar (los productos pasan a Generales)…",
                        Command = vm.ArbolPedirEliminarCommand,
                        CommandParameter = nodo });
                }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            // Con el izquierdo aún pulsado y el cursor pasado el umbral arranca
            // el arrastre de la subcategoría.
            arbol.AddHandler(PointerMovedEvent, (_, e) =>
            {
                // The move is ignored unless a left press on a subcategory has armed a drag.
                if (_prensaArbol == null || _tomadoArbol == null || _toqueArbol == null) return;
                if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                    SoltarArbol(); // se soltó sin arrastrar
                else
                {
                    var mov = e.GetPosition(this) - _prensaArbol.Value;
                    // The drag starts at 6 pixels on either axis. For example, a move of (4, 7)
                    // starts it, while (5, 5) does not.
                    if (Math.Abs(mov.X) >= 6 || Math.Abs(mov.Y) >= 6)
                    {
                        var datosArbol = new DataTransfer();
                        datosArbol.Add(DataTransferItem.Create(FormatoSubcategoria,
                            _tomadoArbol.SubcategoriaId.ToString()));
                        // The press event is copied before SoltarArbol runs, and the drag task is
                        // not awaited, so the move handler returns at once.
                        var toque = _toqueArbol;
                        SoltarArbol();
                        _ = ArrastrarArbol(toque, datosArbol);
                    }
                }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            // Soltar sin llegar al umbral: caída limpia, nada se mueve.
            arbol.AddHandler(PointerReleasedEvent, (_, __) => SoltarArbol(),
                Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: true);

            // ---- La categoría de destino se ilumina mientras se arrastra encima
            // una subcategoría de otra categoría.
            void QuitarRecepcion()
            {
                encendida?.Classes.Set("recibiendo", false);
                encendida = null;
            }
            void Soltar(object? _, DragEventArgs e)
            {
                // The drop is accepted only when the data parses as a subcategory id and the
                // category under the cursor differs from that subcategory's current one. For
                // example, a subcategory of category 3 dragged over category 3 gets None and no
                // highlight.
                var (item, nodo) = CategoriaDestino(e.Source);
                bool arrastrandoCategoria =
                    e.DataTransfer.TryGetValue(FormatoSubcategoria) is string cs
                    && long.TryParse(cs, out var subIdCat)
                    && nodo != null
                    && nodo.CategoriaId != CategoriaDe(subIdCat);
                e.DragEffects = arrastrandoCategoria ? DragDropEffects.Move : DragDropEffects.None;
                if (!arrastrandoCategoria) item = null;
                // Classes change only when the highlighted item changes, so repeated DragOver
                // events over the same category leave it alone.
                if (!ReferenceEquals(item, encendida))
                {
                    QuitarRecepcion();
                    encendida = item;
                    encendida?.Classes.Set("recibiendo", true);
                }
                e.Handled = true;
            }

            // ---- La subcategoría soltada sobre una categoría del árbol pasa a ella.
            arbol.AddHandler(DragDrop.DragOverEvent, Soltar);
            // Leaving the tree drops the highlight.
            arbol.AddHandler(DragDrop.DragLeaveEvent, (_, __) => QuitarRecepcion());
            arbol.AddHandler(DragDrop.DropEvent, (_, e) =>
            {
                // The highlight is removed first, so it also goes when the checks below return
                // early.
                QuitarRecepcion();
                if (this.DataContext is not ProductosViewModel vm) return;
                if (e.DataTransfer.TryGetValue(FormatoSubcategoria) is not string lbs
                    || !long.TryParse(lbs, out var subId)) return;
                // A drop on anything outside a category node does nothing. The same-category check
                // from DragOver is not repeated here.
                var (_, destNodo) = CategoriaDestino(e.Source);
                if (destNodo == null) return;
                vm.MoverSubcategoriaACategoria(subId, destNodo.CategoriaId);
                e.Handled = true;
            });
        }

        // Cabecera de un elemento: icono según su tipo y su título, con la
        // clase "sel" cuando está seleccionado.
        private Control CrearCabeceraElemento()
        {
            // All three type icons are added, and each one is shown only while its flag property
            // is true, so the element's type decides which one appears.
            var fila = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            fila.Children.Add(CrearIconoTipo("IconBuscar", "EsBusqueda"));
            fila.Children.Add(CrearIconoTipo("IconLista", "EsLista"));
            fila.Children.Add(CrearIconoTipo("IconDocumentoTexto", "EsDocumento"));

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            texto.FontSize = 12;
            texto.VerticalAlignment = VerticalAlignment.Center;
            texto.Bind(ToolTip.TipProperty, new Binding("Titulo"));
            // The "sel" class follows the element's Seleccionado property, the same way it does on
            // the icons.
            texto.BindClass("sel", new Binding("Seleccionado"), null);
            fila.Children.Add(texto);
            return fila;
        }

        private PathIcon CrearIconoTipo(string recurso, string propiedadVisible)
        {
            var icono = new PathIcon();
            // If the resource is missing or is not a Geometry, the icon stays empty but keeps its
            // 11×11 size, so titles stay aligned.
            if (this.TryFindResource(recurso, out var datos) && datos is Geometry geometria)
                icono.Data = geometria;
            icono.Width = 11;
            icono.Height = 11;
            icono.Opacity = 0.7;
            icono.Bind(Visual.IsVisibleProperty, new Binding(propiedadVisible));
            icono.BindClass("sel", new Binding("Seleccionado"), null);
            return icono;
        }
    }
}
