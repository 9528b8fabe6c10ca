/*
 * Sets up the label designer's table and its inputs. The constructor links the canvas to the view
 * model's removal and edit requests and feeds it the visible size of the scroll viewer. It also
 * handles marquee selection, touchpad pinch zoom and color buttons, then calls the Armar* builders
 * and adds the Escape and Delete keys. The toolbar order is read back from preferences and saved
 * again after each drag. The static helpers run and undo tree-row animations and postpone work to
 * the UI thread, and the last two methods focus a node's name box and open a file picker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PrivoRix.Controls;
using PrivoRix.Services;
using static PrivoRix.Services.Etiquetador;
using PrivoRix.ViewModels;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace PrivoRix.Views;

/// <summary>
/// El diseñador de etiquetas: la mesa con el lienzo, la barra de herramientas (reordenable arrastrando, el orden
/// se recuerda), las capas, el árbol de piezas y las ventanas de colores, modelos, eliminar e imprimir.
/// </summary>
public partial class EtiquetadorView : UserControl
{
    /// <summary>
    /// Preference key under which the toolbar order is kept as a comma-separated list of the
    /// buttons' Tag strings.
    /// </summary>
    private const string PrefBarra = "etiquetador_barra";

    private Pieza _editando;
    private LienzoEtiqueta _lienzo;
    private TextBox _editor;
    private EtiquetadorViewModel _vmArchivo;

    /// <summary>
    /// Null when DataContext is not the view model, so each handler below checks it and does
    /// nothing until a model is attached.
    /// </summary>
    private EtiquetadorViewModel Vm => DataContext as EtiquetadorViewModel;

    public EtiquetadorView()
    {
        InitializeComponent(true);
        _lienzo = this.FindControl<LienzoEtiqueta>("Lienzo");
        _editor = this.FindControl<TextBox>("EditorTexto");

        var lienzo = _lienzo;
        if (lienzo != null)
        {
            lienzo.QuitarPedido += p => Vm?.Quitar(p);
            lienzo.EditarPedido += EditarSobreLaEtiqueta;
        }

        // El lienzo sabe cuánto sitio tiene a la vista para centrar y ajustar la etiqueta.
        var visor = this.FindControl<ScrollViewer>("Visor");
        if (visor != null && _lienzo != null)
        {
            // Every change in the viewer's bounds passes its size to the canvas as Espacio.
            visor.GetObservable(Visual.BoundsProperty)
                 .Subscribe(new Observador<Rect>(b => _lienzo.Espacio = b.Size));
        }

        // Pulsar en la mesa (fuera de un campo de texto) empieza un marco de selección.
        var mesaClic = this.FindControl<Border>("Mesa");
        if (mesaClic != null)
        {
            var lienzoMesa = _lienzo;
            if (lienzoMesa != null)
            {
                mesaClic.PointerPressed += (_, e) =>
                {
                    // Presses that start inside a TextBox are left alone so text editing keeps
                    // working.
                    if (e.Source is TextBox) return;
                    if (e.GetCurrentPoint(mesaClic).Properties.IsLeftButtonPressed)
                        lienzoMesa.EmpezarMarco(e);
                };
            }
        }

        // Pellizco del panel táctil: amplía o reduce la mesa.
        var mesa = this.FindControl<Border>("Mesa");
        if (mesa != null)
        {
            mesa.AddHandler(InputElement.PointerTouchPadGestureMagnifyEvent, (object _, PointerDeltaEventArgs e) =>
            {
                var vm = Vm;
                if (vm == null) return;
                // The zoom is multiplied by 1 + Delta.Y and held between 0.25 and 8; for example,
                // zoom 2 with a delta of 0.5 gives 3. The handler is added with handledEventsToo,
                // so it also runs after a child has handled the gesture.
                vm.Zoom = Math.Clamp(vm.Zoom * (1 + e.Delta.Y), 0.25, 8);
                e.Handled = true;
            }, RoutingStrategies.Bubble, true);
        }

        // Botones de color: el ItemsControl que los contiene lleva en Tag a qué se aplica el color.
        AddHandler(Button.ClickEvent, (object _, RoutedEventArgs e) =>
        {
            var vm = Vm;
            if (vm == null || e.Source is not Visual origen) return;
            // The click source may be an inner visual of the button, so this climbs to the nearest
            // Button.
            var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton == null || !boton.Classes.Contains("color") || boton.DataContext is not EtqColor color) return;
            // The target of the color comes from the Tag of the closest ItemsControl; with no
            // string Tag the click is left unhandled.
            var destino = boton.GetVisualAncestors().OfType<ItemsControl>().FirstOrDefault()?.Tag as string;
            if (destino != null)
            {
                vm.PonerColor(destino, color.Hex);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, false);

        ArmarBarra();
        ArmarCapas();
        ArmarEditor();
        ArmarArchivo();
        ArmarImagenes();
        ArmarArbol();

        AddHandler(InputElement.KeyDownEvent, (object _, KeyEventArgs e) =>
        {
            var vm = Vm;
            if (vm == null) return;

            // Escape cierra la ventana abierta que esté más arriba.
            if (e.Key == Key.Escape)
            {
                // Only the first open window in this order closes on each press: colors, then
                // delete, then models, then print. If none is open, the key is not handled.
                if (vm.ColorAbierto) vm.ColorAbierto = false;
                else if (vm.EliminarAbierto) vm.EliminarAbierto = false;
                else if (vm.ModelosAbierto) vm.ModelosAbierto = false;
                else if (vm.ImprimirAbierto) vm.ImprimirAbierto = false;
                else return;
                e.Handled = true;
                return;
            }

            // Retroceso o Supr quitan la pieza elegida, salvo que se esté escribiendo en un control.
            if (e.Key is Key.Back or Key.Delete)
            {
                var pieza = vm.PiezaSel;
                // No piece is removed while the delete, models or print windows are open.
                if (pieza == null || vm.EliminarAbierto || vm.ModelosAbierto || vm.ImprimirAbierto) return;
                if (e.Source is not Visual origen) return;
                // Inside a text box, numeric box or combo box, Backspace and Delete keep their
                // usual editing role.
                if (origen.GetSelfAndVisualAncestors().Any(x => x is TextBox || x is NumericUpDown || x is ComboBox)) return;
                vm.Quitar(pieza);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, false);
    }

    private void ArmarBarra()
    {
        var barra = this.FindControl<StackPanel>("Barra");
        if (barra == null) return;

        try
        {
            // Empty entries are removed, so an empty preference leaves the layout order unchanged,
            // and a child with no Tag ("") never matches a saved name.
            var orden = Prefs.GetTexto(PrefBarra, "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (orden.Count > 0)
            {
                var hijos = barra.Children.ToList();
                var lugar = new Dictionary<Control, double>();
                double ultimo = -1;
                foreach (var c in hijos)
                {
                    int i = orden.IndexOf(c.Tag as string ?? "");
                    // Los que no están en el orden guardado van detrás del anterior.
                    ultimo = i >= 0 ? i : ultimo + 0.001;
                    lugar[c] = ultimo;
                }
                // OrderBy is stable, so children with equal keys keep their layout order.
                var ordenados = hijos.OrderBy(h => lugar[h]).ToList();
                barra.Children.Clear();
                barra.Children.AddRange(ordenados);
            }
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Etiquetador: orden de la barra", ex);
        }

        // After each drag the child moves from index de to index a, and then the Tags of all
        // children are saved, including the ones that were not in the old list.
        new ArrastreOrden(barra, false, (de, a) =>
        {
            barra.Children.Move(de, a);
            try
            {
                Prefs.SetTexto(PrefBarra, string.Join(",", barra.Children.Select(h => h.Tag as string ?? "")));
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("Etiquetador: guardar el orden de la barra", ex);
            }
        }, null);
    }

    /// <summary>
    /// Puts every tree row back into its resting state after an animation: no transitions or
    /// transform, full opacity, ZIndex 0 and clickable again.
    /// </summary>
    private static void Limpiar(ListBox arbol)
    {
        foreach (var fila in arbol.GetVisualDescendants().OfType<ListBoxItem>())
        {
            fila.Transitions = null;
            fila.Opacity = 1;
            fila.RenderTransform = null;
            fila.ZIndex = 0;
            fila.IsHitTestVisible = true;
        }
    }

    /// <summary>
    /// Waits on a timer off the UI thread, then posts the action to the UI thread. Exceptions are
    /// logged and not rethrown.
    /// </summary>
    private static void Despues(int ms, Action que)
    {
        Task.Delay(ms).ContinueWith(_ =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                try
                {
                    que();
                }
                catch (Exception ex)
                {
                    Bitacora.Escribir("Etiquetador: después de una animación", ex);
                }
            });
        });
    }

    private static void Animar(Control fila, double deOpacidad, double aOpacidad, double deY, double aY, int retrasoMs)
    {
        if (fila == null) return;
        // A fresh TranslateTransform gives the Y setters of the keyframes something to animate.
        fila.RenderTransform = new TranslateTransform();
        // A fade toward lower opacity counts as leaving: it lasts 120 ms and FillMode.Forward
        // keeps the final values. Entering lasts 170 ms, and FillMode.Backward shows the start
        // values during the delay so the row does not appear before its turn.
        bool saliendo = aOpacidad < deOpacidad;

        var animacion = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(saliendo ? 120 : 170),
            Delay = TimeSpan.FromMilliseconds(Math.Max(0, retrasoMs)),
            Easing = new CubicEaseOut(),
            FillMode = saliendo ? FillMode.Forward : FillMode.Backward
        };

        var inicio = new KeyFrame { Cue = new Cue(0) };
        inicio.Setters.Add(new Setter(Visual.OpacityProperty, deOpacidad));
        inicio.Setters.Add(new Setter(TranslateTransform.YProperty, deY));
        animacion.Children.Add(inicio);

        var fin = new KeyFrame { Cue = new Cue(1) };
        fin.Setters.Add(new Setter(Visual.OpacityProperty, aOpacidad));
        fin.Setters.Add(new Setter(TranslateTransform.YProperty, aY));
        animacion.Children.Add(fin);

        // The animation is started without awaiting it, and callers use Despues to act after it
        // ends.
        animacion.RunAsync(fila);
    }

    private void EnfocarNombre(ListBox arbol)
    {
        // Posted at Loaded priority so the row of the node being edited has its TextBox in the
        // visual tree before the search.
        Dispatcher.UIThread.Post(() =>
        {
            // The box taken is the first visible one with class nodo-nombre whose node has
            // Editando set.
            var caja = arbol.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t =>
                t.Classes.Contains("nodo-nombre") && t.IsVisible &&
                t.DataContext is EtqNodo nodo && nodo.Editando);
            if (caja != null && !caja.IsFocused)
            {
                // After the focus, all of the text is selected so typing replaces the name.
                caja.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
                caja.SelectAll();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Returns the local path of the chosen file, or null when there is no top level, the picker is
    /// cancelled or fails, or the file has no local path.
    /// </summary>
    private async Task<string> Elegir(string titulo, string tipo, params string[] patrones)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return null;
        try
        {
            var opciones = new FilePickerOpenOptions
            {
                Title = titulo,
                AllowMultiple = false,
                FileTypeFilter = new[] { new FilePickerFileType(tipo) { Patterns = patrones } }
            };
            var archivo = (await top.StorageProvider.OpenFilePickerAsync(opciones)).FirstOrDefault();
            return archivo?.TryGetLocalPath();
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Etiquetador: elegir archivo", ex);
            return null;
        }
    }
}
