/*
 * Builds, in code, a vertical panel of controls: a search box with an add button, a
 * suggested-product panel with a "Usar" button, a button that marks an entry as a service, and a
 * status strip. Build_12 creates each control, attaches it to its parent and returns the root
 * StackPanel; it never uses its IServiceProvider argument. Every data binding goes through DeRaiz,
 * so values are read from the element named Root rather than from the data context. Every icon
 * goes through Icono, which draws vector data taken from a named resource.
 */
namespace PrivoRix.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Immutable;
    
    
    public partial class ConciliacionComprasView : UserControl {
        private partial class XamlClosure_53 {
            public static object Build_12(IServiceProvider a) {
                // Children appear top to bottom in the order they are added: search box, proposal
                // panel, service button, then status strip.
                var raiz = new StackPanel {
                    Margin = new Thickness(4, 5, 4, 5),
                    Spacing = 4,
                    VerticalAlignment = VerticalAlignment.Center
                };

                // Buscador con botón para agregar producto
                var buscador = new TextBox {
                    Classes = { "ta-input" },
                    PlaceholderText = "Buscar producto…"
                };
                // Two-way, so typing in the box writes the text back to Filtro on Root; every
                // other binding here is one-way.
                buscador.Bind(TextBox.TextProperty, DeRaiz("Filtro", BindingMode.TwoWay));
                var agregar = new Button {
                    Classes = { "icono", "mas" },
                    Content = Icono("IconAgregar", 11)
                };
                // The button's Tag holds the bound value; nothing in this builder reads the Tag or
                // attaches a click handler.
                agregar.Bind(Control.TagProperty, DeRaiz("Filtro.Trim"));
                ToolTip.SetTip(agregar, "Agregar producto");
                // InnerRightContent places the add button inside the text box, at its right edge.
                buscador.InnerRightContent = agregar;
                raiz.Children.Add(buscador);

                // Propuesta de producto
                var propuesta = new Border {
                    Classes = { "propuesta" }
                };
                // The "segura" class and the panel's visibility both follow TienePropuesta, so
                // whenever the panel shows it also carries that class, and when the value is false
                // the panel is hidden and the class is removed.
                propuesta.BindClass("segura", DeRaiz("TienePropuesta"), null);
                propuesta.Bind(Visual.IsVisibleProperty, DeRaiz("TienePropuesta"));
                // The "*,Auto" columns give the texts all remaining width and size column 1 to the
                // Usar button, so long texts are trimmed with an ellipsis instead of pushing the
                // button out.
                var rejilla = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                var textos = new StackPanel {
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(textos, 0);
                // The tooltip shows PropuestaEtiqueta on the whole text stack, which helps when
                // trimming cuts off either line.
                textos.Bind(ToolTip.TipProperty, DeRaiz("PropuestaEtiqueta"));
                var sinAcceso = new TextBlock {
                    FontSize = 11.5,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                sinAcceso.Bind(TextBlock.TextProperty, DeRaiz("TextoSinAcceso"));
                textos.Children.Add(sinAcceso);
                var textoPropuesta = new TextBlock {
                    FontSize = 10.5,
                    Opacity = 0.75,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                textoPropuesta.Bind(TextBlock.TextProperty, DeRaiz("TextoPropuesta"));
                textos.Children.Add(textoPropuesta);
                rejilla.Children.Add(textos);
                var usar = new Button {
                    Classes = { "usar-prop" },
                    Margin = new Thickness(6, 0, 0, 0),
                    Content = new TextBlock { Text = "Usar" }
                };
                Grid.SetColumn(usar, 1);
                usar.BindClass("verde", DeRaiz("TienePropuesta"), null);
                // Tag carries the Propuesta value itself, not a copy of its text.
                usar.Bind(Control.TagProperty, DeRaiz("Propuesta"));
                ToolTip.SetTip(usar, "Elegir este producto (se lleva al inventario con «Conciliar selección»)");
                rejilla.Children.Add(usar);
                propuesta.Child = rejilla;
                raiz.Children.Add(propuesta);

                // Marcar como servicio
                var noInventario = new Button {
                    Classes = { "noinv" },
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                noInventario.Bind(Control.TagProperty, DeRaiz("PropuestaLinea"));
                noInventario.Bind(Visual.IsVisibleProperty, DeRaiz("PropuestaLinea"));
                ToolTip.SetTip(noInventario, "Es un servicio (transporte, despacho, luz, internet…): deja de aparecer aquí");
                var contenidoNoInv = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4
                };
                contenidoNoInv.Children.Add(Icono("IcoNoInv", 10));
                var textoNoInv = new TextBlock();
                textoNoInv.Bind(TextBlock.TextProperty, DeRaiz("TextoNoInv"));
                contenidoNoInv.Children.Add(textoNoInv);
                noInventario.Content = contenidoNoInv;
                raiz.Children.Add(noInventario);

                // Estado de la conciliación
                var estado = new WrapPanel();
                // The "!" operator turns Count into a boolean and negates it: a Count of 0 gives
                // true and shows the strip, and any positive count hides it.
                estado.Bind(Visual.IsVisibleProperty, DeRaiz("!Resultados.Count"));

                var chip = new Border {
                    Classes = { "chip" },
                    Margin = new Thickness(0, 0, 6, 0)
                };
                var contenidoChip = new StackPanel {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5
                };
                var iconoProductos = Icono("IconProductos", 11);
                // GetResourceObservable pushes the Acento resource again whenever it changes, for
                // example on a theme switch, so the icon and message keep the current accent
                // colour.
                iconoProductos.Bind(TemplatedControl.ForegroundProperty, iconoProductos.GetResourceObservable("Acento"));
                contenidoChip.Children.Add(iconoProductos);
                var mensaje = new TextBlock {
                    FontSize = 11.5,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 260
                };
                mensaje.Bind(TextBlock.TextProperty, DeRaiz("Mensaje"));
                mensaje.Bind(TextBlock.ForegroundProperty, mensaje.GetResourceObservable("Acento"));
                contenidoChip.Children.Add(mensaje);
                chip.Child = contenidoChip;
                estado.Children.Add(chip);

                // Background and border colours are fixed literals rather than resources, so they
                // do not follow the theme; only the text colour comes from the TextoExito
                // resource.
                var conciliado = new Border {
                    Classes = { "pill" },
                    Background = new ImmutableSolidColorBrush(0x22107C10u),
                    BorderBrush = new ImmutableSolidColorBrush(0x55107C10u),
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 6, 0)
                };
                conciliado.Bind(Visual.IsVisibleProperty, DeRaiz("MuestraConciliado"));
                var textoConciliado = new TextBlock {
                    Text = "Conciliado"
                };
                textoConciliado.Bind(TextBlock.ForegroundProperty, textoConciliado.GetResourceObservable("TextoExito"));
                conciliado.Child = textoConciliado;
                estado.Children.Add(conciliado);

                var quitar = new Button {
                    Classes = { "icono", "quitar" },
                    VerticalAlignment = VerticalAlignment.Center,
                    Content = Icono("IconQuitar", 8)
                };
                quitar.Bind(Control.TagProperty, DeRaiz("QuitarConciliacionCommand"));
                quitar.Bind(ToolTip.TipProperty, DeRaiz("TooltipQuitar"));
                // The binding is enabled when IsBusy is false: IsBusy true is negated to false and
                // disables the button, and IsBusy false enables it.
                var habilitado = DeRaiz("IsBusy");
                habilitado.Converter = BoolConverters.Not;
                quitar.Bind(InputElement.IsEnabledProperty, habilitado);
                estado.Children.Add(quitar);
                raiz.Children.Add(estado);

                return raiz;
            }

            /// <summary>
            /// ElementName makes each path start at the control named Root in the current name
            /// scope, not at DataContext; modo defaults to OneWay.
            /// </summary>
            private static Binding DeRaiz(string ruta, BindingMode modo = BindingMode.OneWay) =>
                new Binding(ruta, modo) { ElementName = "Root" };

            /// <summary>
            /// Width and Height both take lado, so every icon is square: a lado of 11 gives an
            /// 11×11 icon.
            /// </summary>
            private static PathIcon Icono(string recurso, double lado) {
                var icono = new PathIcon {
                    Width = lado,
                    Height = lado
                };
                // Data follows the named resource, so the icon redraws when that resource changes.
                icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable(recurso));
                return icono;
            }
        }
    }
}
