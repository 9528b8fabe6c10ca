/*
 * Builds the sales view, wires two view-wide keyboard and focus behaviours, and supplies a themed
 * brush palette plus two item templates created in code. The constructor loads the XAML, then
 * registers a tunnelling Enter handler that copies through the view model, and a bubbling
 * lost-focus handler that reformats a cart line's net price. The templates reach the view model in
 * two ways: a suggestion button passes its item to a click handler through Tag, and the
 * line-action buttons find their commands on the DataContext of the enclosing DataGrid.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Input;
using Avalonia.Styling;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class VentasView : UserControl
    {
        /// <summary>
        /// Handlers are added after loading the XAML and are registered on the view itself, so they
        /// catch events raised by any descendant control.
        /// </summary>
        public VentasView()
        {
            AvaloniaXamlLoader.Load(this);
            // Copiar al apretar Enter: el estándar de mostrador, no fuerza a
            // alcanzar un botón chico con el mouse para una acción central.
            // No se usa HotkeysBind/HotkeyManager (Avalonia.Base 11.3): etiqueta
            // el botón con el texto de una tecla pero no enruta ninguna gesture
            // a ella — bug conocido de Avalonia, detectado al probarlo.
            AddHandler(KeyDownEvent, (_, e) =>
            {
                // Tunnel routing lets the view see Enter before the focused child does, so a child
                // can't swallow the key first; events already handled upstream are left alone.
                if (e.Handled || e.Key != Key.Enter) return;
                // Las teclas de un control LÍQUIDO que también admite texto
                // (persona, detalle): solo seleccionan/listan estando vacío.
                // Antes el Enter sacaba del texto incierto aunque el autocomplete
                // hubiera elegido un valor válido — así se olvidaban persona y
                // detalle en cada venta.
                if (DataContext is VentasViewModel { PuedeConsumirEnterVacio: true })
                {
                    // When the view model reports it can consume an empty Enter, the key is marked
                    // handled and the copy is skipped.
                    e.Handled = true; // bloquear el beep de sistema si no hay listado
                    return; // sin listado: no consumir — burbujea al ShortcutBox global
                }
                // Marked handled before the type check, so Enter is consumed here even when the
                // DataContext is not a VentasViewModel and nothing is copied.
                e.Handled = true;
                if (DataContext is VentasViewModel vm)
                    vm.CopiarAlPortapapeles();
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);

            // Normalizar el precio unitario al perder foco: "18550,5" → $18.550,50
            AddHandler(LostFocusEvent, (_, e) =>
            {
                // All three conditions must hold: the source is a TextBox, its DataContext is an
                // ItemCarro, and it carries the "neto-linea" class; other text boxes lose focus
                // untouched.
                if (e.Source is TextBox tb
                    && tb.DataContext is ItemCarro item
                    && tb.Classes.Contains("neto-linea"))
                {
                    // Formatting is delegated to the item, so the stored value is normalized and
                    // not only the displayed text.
                    item.FormatearNeto();
                }
            }, Avalonia.Interactivity.RoutingStrategies.Bubble);
        }

        // Paleta de la vista por tema: claro y oscuro comparten las mismas claves.
        private static void AgregarPaletas(ResourceDictionary recursos)
        {
            // The light and dark dictionaries use the same fifteen keys, so a resource lookup by
            // key resolves under either theme variant.
            recursos.ThemeDictionaries[ThemeVariant.Light] = new ResourceDictionary
            {
                ["VentaTextoExito"] = new SolidColorBrush(Color.FromUInt32(0xFF15803D)),
                ["VentaTextoError"] = new SolidColorBrush(Color.FromUInt32(0xFFDC2626)),
                ["VentaFondoPanel"] = new SolidColorBrush(Color.FromUInt32(0xFFFAFAFA)),
                ["VentaFondoExito"] = new SolidColorBrush(Color.FromUInt32(0x2615803D)),
                ["VentaBordeExito"] = new SolidColorBrush(Color.FromUInt32(0xFF15803D)),
                ["VentaFondoError"] = new SolidColorBrush(Color.FromUInt32(0x26DC2626)),
                ["VentaBordeError"] = new SolidColorBrush(Color.FromUInt32(0xFFDC2626)),
                ["VentaFondoFaltante"] = new SolidColorBrush(Color.FromUInt32(0x1FDC2626)),
                ["VentaFondoCompleto"] = new SolidColorBrush(Color.FromUInt32(0x1F15803D)),
                ["VentaTextoInfo"] = new SolidColorBrush(Color.FromUInt32(0xFF2563EB)),
                ["VentaFondoAnulada"] = new SolidColorBrush(Color.FromUInt32(0x1ADC2626)),
                ["VentaBordeAnulada"] = new SolidColorBrush(Color.FromUInt32(0x66DC2626)),
                ["VentaTextoAnulada"] = new SolidColorBrush(Color.FromUInt32(0xFF7F1D1D)),
                ["VentaFondoAviso"] = new SolidColorBrush(Color.FromUInt32(0x33F59E0B)),
                ["VentaTextoAviso"] = new SolidColorBrush(Color.FromUInt32(0xFF92400E)),
            };
            // Here, as in the light palette, the top byte of each value passed to Color.FromUInt32
            // is the alpha channel; the translucent backgrounds depend on it.
            recursos.ThemeDictionaries[ThemeVariant.Dark] = new ResourceDictionary
            {
                ["VentaTextoExito"] = new SolidColorBrush(Color.FromUInt32(0xFF4ADE80)),
                ["VentaTextoError"] = new SolidColorBrush(Color.FromUInt32(0xFFF87171)),
                ["VentaFondoPanel"] = new SolidColorBrush(Color.FromUInt32(0xFF24242A)),
                ["VentaFondoExito"] = new SolidColorBrush(Color.FromUInt32(0x2E22C55E)),
                ["VentaBordeExito"] = new SolidColorBrush(Color.FromUInt32(0xFF4ADE80)),
                ["VentaFondoError"] = new SolidColorBrush(Color.FromUInt32(0x2EEF4444)),
                ["VentaBordeError"] = new SolidColorBrush(Color.FromUInt32(0xFFF87171)),
                ["VentaFondoFaltante"] = new SolidColorBrush(Color.FromUInt32(0x2EEF4444)),
                ["VentaFondoCompleto"] = new SolidColorBrush(Color.FromUInt32(0x2E22C55E)),
                ["VentaTextoInfo"] = new SolidColorBrush(Color.FromUInt32(0xFF93C5FD)),
                ["VentaFondoAnulada"] = new SolidColorBrush(Color.FromUInt32(0x2EEF4444)),
                ["VentaBordeAnulada"] = new SolidColorBrush(Color.FromUInt32(0x80EF4444)),
                ["VentaTextoAnulada"] = new SolidColorBrush(Color.FromUInt32(0xFFFCA5A5)),
                ["VentaFondoAviso"] = new SolidColorBrush(Color.FromUInt32(0x40F59E0B)),
                ["VentaTextoAviso"] = new SolidColorBrush(Color.FromUInt32(0xFFFCD34D)),
            };
        }

        // Sugerencia de producto: un clic la agrega a la venta.
        private FuncDataTemplate<object> CrearPlantillaSugerencia() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                // Every call to the template builds a fresh button tree, so no control is shared
                // between suggestions.
                var boton = new Button();
                boton.Classes.Add("sugerencia-venta");
                // An empty Binding binds Tag to the whole data item, which makes the suggestion
                // available from the sender inside the shared click handler.
                boton.Bind(Button.TagProperty, new Binding());
                boton.Click += AgregarSugerencia_Click;

                // "*,Auto" gives the description all remaining width, trimmed with an ellipsis,
                // while the detail keeps its natural width on the right.
                var grilla = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

                var descripcion = new TextBlock { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis };
                Grid.SetColumn(descripcion, 0);
                descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
                grilla.Children.Add(descripcion);

                var detalle = new TextBlock { FontSize = 11, Opacity = 0.6, Margin = new Thickness(12, 0, 0, 0) };
                Grid.SetColumn(detalle, 1);
                detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
                grilla.Children.Add(detalle);

                boton.Content = grilla;
                return boton;
            });

        // Acciones de cada línea del carro: ver descripción y quitar.
        private FuncDataTemplate<object> CrearPlantillaAccionesLinea() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                // Inside a cell the DataContext is the cart line, so the commands are read from
                // the DataContext of the nearest DataGrid ancestor instead.
                var tabla = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) };

                var acciones = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };

                var verDescripcion = new Button
                {
                    Content = "?",
                    FontWeight = FontWeight.ExtraBold,
                    Padding = new Thickness(9, 2, 9, 2),
                    CornerRadius = new CornerRadius(14)
                };
                // A resource observable re-evaluates when the theme changes, unlike a one-time
                // lookup.
                verDescripcion.Bind(Button.ForegroundProperty, verDescripcion.GetResourceObservable("Acento"));
                ToolTip.SetTip(verDescripcion, "Ver descripción del producto");
                // The command comes from the grid's context, and the empty-path parameter binding
                // passes the cart line itself as the argument.
                verDescripcion.Bind(Button.CommandProperty, new Binding("DataContext.VerDescripcionCommand") { RelativeSource = tabla });
                verDescripcion.Bind(Button.CommandParameterProperty, new Binding());
                acciones.Children.Add(verDescripcion);

                var quitar = new Button
                {
                    Padding = new Thickness(6, 4, 6, 4),
                    CornerRadius = new CornerRadius(14)
                };
                quitar.Classes.Add("icono");
                ToolTip.SetTip(quitar, "Quitar línea");
                // The "!" prefix negates SoloLectura, so removal is disabled while the grid's
                // context is read-only; the view-description button has no such binding.
                quitar.Bind(Button.IsEnabledProperty, new Binding("!DataContext.SoloLectura") { RelativeSource = tabla });
                quitar.Bind(Button.CommandProperty, new Binding("DataContext.QuitarLineaCommand") { RelativeSource = tabla });
                quitar.Bind(Button.CommandParameterProperty, new Binding());

                // FindResource runs once, when the template is built, and the "as" cast leaves
                // Data null if the resource is missing or is not a Geometry.
                var basurero = new PathIcon
                {
                    Data = this.FindResource("IconBasurero") as Geometry,
                    Width = 13,
                    Height = 13
                };
                // The icon colour is bound rather than set directly, so it follows the active
                // theme just as the "?" button's foreground does.
                basurero.Bind(PathIcon.ForegroundProperty, basurero.GetResourceObservable("TextoPeligro"));
                quitar.Content = basurero;
                acciones.Children.Add(quitar);

                return acciones;
            });
    }
}
