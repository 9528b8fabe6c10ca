/*
 * Hooks up the main view's behaviour once its markup is loaded: sidebar items animate in, the
 * shortcut bar and the menu drawer accept only drags carrying the shortcut format and highlight
 * while one hovers, the vertical wheel scrolls the bar sideways, and the accent selector follows
 * full-screen changes. Each hookup runs only if its named control is found.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Styling;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();

        // Cada ítem nuevo del sidebar desliza y se funde al entrar en la lista.
        if (this.FindControl<ListBox>("Navegacion") is { } nav)
            nav.ContainerPrepared += (_, e) =>
            {
                // Only items flagged to enter animated go further, so a container prepared again
                // for an item already shown is left alone.
                if (e.Container is not ListBoxItem { DataContext: NavItem { EntraAnimado: true } item })
                    return;
                // Cleared before the reduced-motion check, so the item will not animate later when
                // its container is prepared again.
                item.EntraAnimado = false;
                if (Controls.MovimientoReducido.Activo)
                    return;
                // Fire and forget. The delay staggers siblings, so with IndiceHijo 3 the item
                // waits 84 ms. FillMode.Backward applies the first key frame during that wait,
                // keeping the item collapsed and transparent until it grows to 44 px and fades in
                // over 260 ms.
                _ = new Animation
                {
                    Duration = System.TimeSpan.FromMilliseconds(260),
                    Delay = System.TimeSpan.FromMilliseconds(28 * item.IndiceHijo),
                    Easing = new CubicEaseOut(),
                    FillMode = FillMode.Backward,
                    Children =
                    {
                        new KeyFrame
                        {
                            Cue = new Cue(0),
                            Setters =
                            {
                                new Setter(Layoutable.MaxHeightProperty, 0d),
                                new Setter(Visual.OpacityProperty, 0d),
                            },
                        },
                        new KeyFrame
                        {
                            Cue = new Cue(1),
                            Setters =
                            {
                                new Setter(Layoutable.MaxHeightProperty, 44d),
                                new Setter(Visual.OpacityProperty, 1d),
                            },
                        },
                    },
                }.RunAsync(e.Container);
            };

        // La lista de la barra solo acepta lo que trae el formato de atajo.
        if (this.FindControl<ItemsControl>("ListaBarra") is { } listaBarra)
            listaBarra.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            {
                // Marked handled so DragOver handlers on containing elements do not also run for
                // this drag.
                e.DragEffects = e.DataTransfer.Contains(FormatoAtajo) ? DragDropEffects.Move : DragDropEffects.None;
                e.Handled = true;
            });

        // El cajón del menú se marca mientras recibe un atajo arrastrado.
        if (this.FindControl<Border>("Cajon") is { } cajon)
        {
            cajon.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            {
                bool acepta = e.DataTransfer.Contains(FormatoAtajo);
                e.DragEffects = acepta ? DragDropEffects.Move : DragDropEffects.None;
                // The highlight is re-evaluated on every DragOver, and the leave handler below
                // removes it when the pointer exits.
                cajon.Classes.Set("recibiendo", acepta);
                e.Handled = true;
            });
            cajon.AddHandler(DragDrop.DragLeaveEvent, (_, _) => cajon.Classes.Set("recibiendo", false));
        }

        // La rueda vertical desplaza la barra de atajos en horizontal.
        if (this.FindControl<ScrollViewer>("DesplazaBarra") is { } desplazaBarra)
            desplazaBarra.AddHandler(PointerWheelChangedEvent, (_, e) =>
            {
                // Horizontal or zero wheel input, and a bar that already fits, fall through to
                // default scrolling.
                if (e.Delta.X != 0 || e.Delta.Y == 0 || desplazaBarra.Extent.Width <= desplazaBarra.Viewport.Width)
                    return;
                // Each wheel unit moves 40 px, clamped to the scrollable range. Delta.Y of -1 at
                // offset 100 gives 140.
                desplazaBarra.Offset = new Vector(
                    System.Math.Clamp(desplazaBarra.Offset.X - e.Delta.Y * 40, 0, desplazaBarra.Extent.Width - desplazaBarra.Viewport.Width),
                    0);
                // Registered for the tunnel phase, this runs before the ScrollViewer's own wheel
                // handling, and marking the event handled stops that handling from also scrolling.
                e.Handled = true;
            }, RoutingStrategies.Tunnel);

        // La zona de la barra se marca mientras recibe un atajo arrastrado.
        if (this.FindControl<Border>("ZonaBarra") is { } zonaBarra)
        {
            zonaBarra.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            {
                bool acepta = e.DataTransfer.Contains(FormatoAtajo);
                e.DragEffects = acepta ? DragDropEffects.Move : DragDropEffects.None;
                zonaBarra.Classes.Set("recibiendo", acepta);
                e.Handled = true;
            });
            zonaBarra.AddHandler(DragDrop.DragLeaveEvent, (_, _) => zonaBarra.Classes.Set("recibiendo", false));
        }

        if (this.FindControl<Controls.AcentoSelector>("AcentoSel") is { } sel)
        {
            // Kept in a variable so the same delegate can be removed from the static event on
            // detach, which stops that event from holding on to this view.
            var alCambiar = new System.Action<bool>(sel.CoordinarDeModo);
            PrivoRix.Services.PantallaCompleta.Cambio += alCambiar;
            DetachedFromVisualTree += (_, _) =>
                PrivoRix.Services.PantallaCompleta.Cambio -= alCambiar;
        }
    }
}
