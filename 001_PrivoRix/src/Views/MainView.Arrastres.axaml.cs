/*
 * Wires the main view's drag and drop of menu shortcuts, its full-screen tracking and the
 * staggered entry of menu rows. A pointer move over the menu, the drawer list or the bar list
 * starts a drag once the pointer has moved far enough from the press stored in `_prensa`. Nothing
 * starts unless `_prensa`, `_tomado` and `_toque` already hold a press. The drag carries the
 * shortcut's `Ruta` plus an origin tag in `FormatoAtajo`. The drawer and the bar zone read it back
 * with `LeerArrastre` and ask `MainViewModel` to place the path at an index taken from the drop
 * point.
 */
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Linq;
using PrivoRix.Controls;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Shell con menú lateral.
/// </summary>
public partial class MainView : UserControl
{
    /// <summary>
    /// Lo que arma el constructor (MainView.axaml.cs) para la pantalla completa, la lista del
    /// menú y el arrastre de los atajos.
    /// </summary>
    private void EngancharArrastresYPantallaCompleta()
    {
        // Al mostrarse sigue los cambios de pantalla completa y, si ya está
        // activa, la aplica.
        AttachedToVisualTree += (_, _) =>
        {
            // Removing the handler before adding it keeps a second attach from subscribing
            // `AlCambiar` twice.
            PantallaCompleta.Cambio -= AlCambiar;
            PantallaCompleta.Cambio += AlCambiar;
            if (PantallaCompleta.Activa)
            {
                // Full screen may already be on before the view is shown, so it is applied at once
                // instead of waiting for the next change.
                AplicarPantallaCompleta(true);
            }
        };
        // Once detached, the view stops reacting to full-screen changes.
        DetachedFromVisualTree += (_, _) => PantallaCompleta.Cambio -= AlCambiar;

        // Abrir la lista con animación "en fila": los botones aparecen
        // escalonados.
        navegacion.ContainerPrepared += (_, e) =>
        {
            // Only containers bound to a `NavItem` flagged `EntraAnimado` animate.
            if (e.Container is not ListBoxItem item ||
                item.DataContext is not NavItem nav || !nav.EntraAnimado)
            {
                return;
            }
            // The flag is cleared before the reduced-motion check, so a row animates at most once,
            // even if its container is prepared again, and reduced motion also uses up the flag.
            nav.EntraAnimado = false;
            if (MovimientoReducido.Activo)
            {
                return;
            }
            // Each row waits 28 ms per `IndiceHijo`, so the row at index 3 starts at 84 ms and
            // finishes at 344 ms. `FillMode.Backward` holds the first keyframe during that wait,
            // keeping the row collapsed and invisible until its turn.
            var anim = new Animation
            {
                Duration = System.TimeSpan.FromMilliseconds(260),
                Delay = System.TimeSpan.FromMilliseconds(28 * nav.IndiceHijo),
                Easing = new CubicEaseOut(),
                FillMode = FillMode.Backward
            };
            // The start frame gives zero height and full transparency, so the row grows in from
            // nothing.
            anim.Children.Add(new KeyFrame
            {
                Cue = new Cue(0),
                Setters =
                {
                    new Setter(Layoutable.MaxHeightProperty, 0.0),
                    new Setter(OpacityProperty, 0.0)
                }
            });
            // The end frame caps the row at 44 and makes it fully opaque.
            anim.Children.Add(new KeyFrame
            {
                Cue = new Cue(1),
                Setters =
                {
                    new Setter(Layoutable.MaxHeightProperty, 44.0),
                    new Setter(OpacityProperty, 1.0)
                }
            });
            // The animation is not awaited, so this handler returns at once.
            _ = anim.RunAsync(item);
        };

        // All three lists share one handler, and the sender tells it which list the drag comes
        // from.
        navegacion.PointerMoved += ArrastrarNavegacionDerecha;
        lista.PointerMoved += ArrastrarNavegacionDerecha;
        listaBarra.PointerMoved += ArrastrarNavegacionDerecha;

        // `DragEnter` only decides whether the payload is accepted, while `DragOver` also marks
        // the drawer as receiving.
        cajon.AddHandler(DragDrop.DragEnterEvent, AceptarAtajo);
        cajon.AddHandler(DragDrop.DragOverEvent, CajonRecibirDerecha);
        cajon.AddHandler(DragDrop.DragLeaveEvent, CajonSalir);
        cajon.AddHandler(DragDrop.DropEvent, CajonSoltarDerecha);

        desplazaBarra.PointerWheelChanged += BarraRuedaDerecha;

        zonaBarra.AddHandler(DragDrop.DragEnterEvent, AceptarAtajo);
        zonaBarra.AddHandler(DragDrop.DragOverEvent, ZonaBarraEntrarDerecha);
        zonaBarra.AddHandler(DragDrop.DragLeaveEvent, ZonaBarraSalirDerecha);
        zonaBarra.AddHandler(DragDrop.DropEvent, ZonaBarraSoltarDerecha);
    }

    /// <summary>
    /// Botón de cada resultado del menú: icono, título y, si lo hay, detalle.
    /// </summary>
    private static Button CrearResultadoMenu()
    {
        // All bindings here resolve against the button's `DataContext`, which is the result item.
        var icono = new PathIcon { HorizontalAlignment = HorizontalAlignment.Center };
        icono.Classes.Add("nav-icon");
        icono.Bind(PathIcon.DataProperty, new Binding("Icono"));

        var titulo = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));

        var detalle = new TextBlock
        {
            FontSize = 10,
            Opacity = 0.55,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Bind(IsVisibleProperty, new Binding("TieneDetalle"));

        var boton = new Button
        {
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                Children =
                {
                    new Panel
                    {
                        Width = 15,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { icono }
                    },
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children = { titulo, detalle }
                    }
                }
            }
        };
        boton.Classes.Add("atajo");
        boton.Classes.Add("resultado-menu");
        boton.BindClass("activo", new Binding("Activo"), null);
        // The command comes from the `DataContext` of the nearest `ItemsControl` ancestor, and the
        // empty `Binding` on the next line passes the item itself as the parameter.
        boton.Bind(Button.CommandProperty, new Binding("DataContext.AbrirResultadoCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(ItemsControl)
            }
        });
        boton.Bind(Button.CommandParameterProperty, new Binding());
        boton.Bind(ToolTip.TipProperty, new Binding("Opcion.Descripcion"));
        return boton;
    }

    /// <summary>
    /// Inicia el arrastre de un atajo cuando el puntero se mueve lo
    /// suficiente con el botón izquierdo presionado.
    /// </summary>
    private void ArrastrarNavegacionDerecha(object? origen, PointerEventArgs e)
    {
        // Without a recorded press, moving the pointer does nothing.
        if (!_prensa.HasValue || _tomado is null || _toque is null)
        {
            return;
        }
        // If the left button is no longer down, the pending press is dropped, so a later move
        // cannot start a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            CancelarArrastre();
            return;
        }
        var desp = e.GetPosition(this) - _prensa.Value;
        // The drag waits until the pointer passes 6 px on either axis. A move of (4, 5) is
        // ignored, while (7, 0) starts the drag.
        if (System.Math.Abs(desp.X) < 6 &&
            System.Math.Abs(desp.Y) < 6)
        {
            return;
        }
        var datos = new DataTransfer();
        // The payload is the path, a newline, then "barra" for the bar list, "cajon" for the
        // drawer list, or "menu" for anything else.
        datos.Add(DataTransferItem.Create(FormatoAtajo,
            _tomado.Ruta + "\n" +
            (origen == listaBarra ? "barra" : origen == lista ? "cajon" : "menu")));
        // The original pointer event is kept in a local, and the pending press is cancelled before
        // `Arrastrar` runs.
        var evento = _toque;
        CancelarArrastre();
        if (origen == navegacion)
        {
            // Dragging out of the menu scrolls it back to its start.
            desplazaMenu.Offset = default;
        }
        Arrastrar(evento, datos);
    }

    /// <summary>
    /// Al elegir una entrada de las ventanillas del historial se vuelve o se
    /// avanza hasta ella.
    /// </summary>
    private void Ventanillas(RoutedEventArgs e, bool atras, Flyout fly)
    {
        // The handler walks up from the clicked element to the first `Button` with class
        // "historial", whose `Tag` must be the target `NavItem`.
        if (e.Source is not Visual origen ||
            DataContext is not MainViewModel vm)
        {
            return;
        }
        var boton = origen.GetSelfAndVisualAncestors()
            .OfType<Button>()
            .FirstOrDefault(b => b.Classes.Contains("historial"));
        if (boton?.Tag is not NavItem opcion)
        {
            return;
        }
        // The flyout closes before the view model moves through the history.
        fly.Hide();
        if (atras)
        {
            vm.VolverACommand.Execute(opcion);
        }
        else
        {
            vm.AvanzarACommand.Execute(opcion);
        }
        // The event is marked handled only when an entry was acted on.
        e.Handled = true;
    }

    private static void AceptarAtajo(object? origen, DragEventArgs e)
    {
        // The drag is accepted as a move only when it carries `FormatoAtajo`.
        e.DragEffects = e.DataTransfer.Contains(FormatoAtajo) ? DragDropEffects.Move : DragDropEffects.None;
        e.Handled = true;
    }

    /// <summary>
    /// Marca el cajón mientras recibe un atajo arrastrado.
    /// </summary>
    private void CajonRecibirDerecha(object? origen, DragEventArgs e)
    {
        bool acepta = e.DataTransfer.Contains(FormatoAtajo);
        e.DragEffects = acepta ? DragDropEffects.Move : DragDropEffects.None;
        // The "recibiendo" class follows acceptance, so styles can highlight a valid target.
        cajon.Classes.Set("recibiendo", acepta);
        e.Handled = true;
    }

    private void CajonSalir(object? origen, DragEventArgs e) =>
        cajon.Classes.Set("recibiendo", false);

    private void CajonSoltarDerecha(object? origen, DragEventArgs e)
    {
        // The mark is cleared first, so an ignored drop still leaves no highlight.
        cajon.Classes.Set("recibiendo", false);
        if (DataContext is not MainViewModel vm)
        {
            return;
        }
        string? dato = e.DataTransfer.TryGetValue(FormatoAtajo);
        if (dato is null)
        {
            return;
        }
        // The origin tag is discarded here, and the position comes from the drop point inside
        // `lista`.
        var (ruta, _) = LeerArrastre(dato);
        vm.PonerAtajoPorRuta(ruta, IndiceDeCaida(lista, e.GetPosition(lista)));
        e.Handled = true;
    }

    /// <summary>
    /// Cuando la barra no cabe, la rueda la recorre de lado.
    /// </summary>
    private void BarraRuedaDerecha(object? origen, PointerWheelEventArgs e)
    {
        // Only a purely vertical wheel turn is taken over, and only while the bar's content is
        // wider than its viewport.
        if (e.Delta.X != 0 || e.Delta.Y == 0 ||
            desplazaBarra.Extent.Width <= desplazaBarra.Viewport.Width)
        {
            return;
        }
        // Each wheel unit moves 40 px. From offset 100, a `Delta.Y` of 1 gives 60. The result is
        // clamped to 0 through extent minus viewport, so an extent of 500 with a viewport of 300
        // caps it at 200.
        desplazaBarra.Offset = new Avalonia.Vector(
            System.Math.Clamp(desplazaBarra.Offset.X - e.Delta.Y * 40,
                0, desplazaBarra.Extent.Width - desplazaBarra.Viewport.Width),
            0);
        e.Handled = true;
    }

    /// <summary>
    /// La zona de la barra recibe los atajos soltados.
    /// </summary>
    private void ZonaBarraEntrarDerecha(object? origen, DragEventArgs e)
    {
        bool acepta = e.DataTransfer.Contains(FormatoAtajo);
        e.DragEffects = acepta ? DragDropEffects.Move : DragDropEffects.None;
        zonaBarra.Classes.Set("recibiendo", acepta);
        e.Handled = true;
    }

    private void ZonaBarraSalirDerecha(object? origen, DragEventArgs e) =>
        zonaBarra.Classes.Set("recibiendo", false);

    private void ZonaBarraSoltarDerecha(object? origen, DragEventArgs e)
    {
        // This mirrors the drawer drop but uses the bar list and a horizontal index.
        zonaBarra.Classes.Set("recibiendo", false);
        if (DataContext is not MainViewModel vm)
        {
            return;
        }
        string? dato = e.DataTransfer.TryGetValue(FormatoAtajo);
        if (dato is null)
        {
            return;
        }
        var (ruta, _) = LeerArrastre(dato);
        vm.PonerEnBarraPorRuta(ruta, IndiceDeCaidaHorizontal(listaBarra, e.GetPosition(listaBarra)));
        e.Handled = true;
    }
}
