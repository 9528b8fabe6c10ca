/*
 * Builds one card as a tree of controls: a button holding a grid with a 4-pixel coloured stripe on
 * the left and a stacked body of header, title, due line, badge row and thin progress bar. Every
 * dynamic value goes through BindPath, which chains the given properties into a compiled binding
 * path read from the card's data context. Insignia wraps badge content in a tinted rounded border
 * whose visibility is bound, and TextoInsignia supplies the fixed label text for most badges. No
 * state is shared between calls, so each Build_2 call returns a fresh, independent tree.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CompiledAvaloniaXaml;

namespace PrivoRix.Views
{
    public partial class TablerosView : UserControl
    {
        private partial class XamlClosure_262
        {
            /// <summary>
            /// The serviceProvider argument is never read here; the caller receives the button
            /// typed as object.
            /// </summary>
            public static object Build_2(IServiceProvider serviceProvider)
            {
                var tarjeta = new Button
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Padding = new Thickness(0, 0, 0, 0),
                    Margin = new Thickness(0, 0, 0, 5),
                    CornerRadius = new CornerRadius(7, 7, 7, 7),
                    BorderThickness = new Thickness(1, 1, 1, 1)
                };
                tarjeta.Classes.Add("cal-tarjeta");
                // A binding with no path binds Tag to the binding source itself rather than to one
                // of its properties.
                tarjeta.Bind(Control.TagProperty, new CompiledBinding());
                // A two-property path reads dqmo first and then reads cowk from that result;
                // BorderBrush follows the same route with cown.
                tarjeta.Bind(TemplatedControl.BackgroundProperty, BindPath(XamlIlHelpers.dqmo(), XamlIlHelpers.cowk()));
                tarjeta.Bind(TemplatedControl.BorderBrushProperty, BindPath(XamlIlHelpers.dqmo(), XamlIlHelpers.cown()));

                var grid = new Grid();
                var columnas = new ColumnDefinitions { Capacity = 2 };
                // Column 0 is fixed at 4 pixels for the stripe, and the star column gives all
                // remaining width to the body.
                columnas.Add(new ColumnDefinition(new GridLength(4, GridUnitType.Pixel)));
                columnas.Add(new ColumnDefinition(new GridLength(1, GridUnitType.Star)));
                grid.ColumnDefinitions = columnas;
                tarjeta.Content = grid;

                var franja = new Border
                {
                    CornerRadius = new CornerRadius(3, 0, 0, 3)
                };
                // The stripe sets no column, so it stays in column 0 by default.
                franja.Bind(Border.BackgroundProperty, BindPath(XamlIlHelpers.dqmo(), XamlIlHelpers.covu()));
                grid.Children.Add(franja);

                var cuerpo = new StackPanel
                {
                    Margin = new Thickness(7, 5, 7, 5),
                    Spacing = 2
                };
                // Without this the body would sit in column 0 on top of the stripe.
                Grid.SetColumn(cuerpo, 1);
                grid.Children.Add(cuerpo);

                var cabecera = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 5
                };
                cuerpo.Children.Add(cabecera);

                var punto = new Ellipse
                {
                    Width = 7,
                    Height = 7,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // The dot reuses covu for its fill but reaches it through dqmq instead of dqmo.
                punto.Bind(Shape.FillProperty, BindPath(XamlIlHelpers.dqmq(), XamlIlHelpers.covu()));
                cabecera.Children.Add(punto);

                var etiquetaCabecera = new TextBlock
                {
                    FontSize = 10.5,
                    FontWeight = FontWeight.Bold,
                    Opacity = 0.75
                };
                etiquetaCabecera.Bind(TextBlock.TextProperty, BindPath(XamlIlHelpers.dqmt()));
                // When the bound value is false the label takes no space, so the header shrinks to
                // the dot alone.
                etiquetaCabecera.Bind(Visual.IsVisibleProperty, BindPath(XamlIlHelpers.dqmv()));
                cabecera.Children.Add(etiquetaCabecera);

                // Long titles wrap to at most three lines, and any remaining text is cut with an
                // ellipsis.
                var titulo = new TextBlock
                {
                    FontSize = 11.5,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap,
                    MaxLines = 3,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                titulo.Bind(TextBlock.TextProperty, BindPath(XamlIlHelpers.dqmy()));
                cuerpo.Children.Add(titulo);

                var vencimiento = new TextBlock
                {
                    FontSize = 10.5,
                    FontWeight = FontWeight.SemiBold
                };
                vencimiento.Bind(TextBlock.TextProperty, BindPath(XamlIlHelpers.dqnb()));
                vencimiento.Bind(Visual.IsVisibleProperty, BindPath(XamlIlHelpers.dqnd()));
                vencimiento.Bind(TextBlock.ForegroundProperty, BindPath(XamlIlHelpers.dqnf(), XamlIlHelpers.covu()));
                cuerpo.Children.Add(vencimiento);

                var insignias = new WrapPanel();
                cuerpo.Children.Add(insignias);

                // Each badge background repeats its text colour with alpha 0x33, about one fifth
                // opacity; here 0xFF8B6FD6 text sits on 0x338B6FD6.
                var insigniaPrivada = Insignia(XamlIlHelpers.dqni(), 0x338B6FD6u, TextoInsignia("Solo para mí", 0xFF8B6FD6u));
                // Only this badge gets a tooltip.
                ToolTip.SetTip(insigniaPrivada, "Solo la ves tú");
                insignias.Children.Add(insigniaPrivada);

                insignias.Children.Add(Insignia(XamlIlHelpers.dqnl(), 0x332E9E44u, TextoInsignia("Terminada", 0xFF2E9E44u)));

                insignias.Children.Add(Insignia(XamlIlHelpers.dqno(), 0x33D13438u, TextoInsignia("NC · No cumplido", 0xFFD13438u)));

                // This badge's text is bound rather than fixed, so its TextBlock is built here
                // instead of through TextoInsignia, using the same size, weight and colour scheme.
                var textoEtiqueta = new TextBlock
                {
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(0xFFD48A00u)
                };
                textoEtiqueta.Bind(TextBlock.TextProperty, BindPath(XamlIlHelpers.dqnt()));
                // Visibility comes from dqnr while the text comes from dqnt, so the two can
                // differ.
                insignias.Children.Add(Insignia(XamlIlHelpers.dqnr(), 0x33D48A00u, textoEtiqueta));

                // With the default Minimum of 0 and a Maximum of 100, the bound value is read as a
                // percentage and coerced into that range.
                var progreso = new ProgressBar
                {
                    Maximum = 100,
                    Height = 4,
                    MinHeight = 4
                };
                progreso.Bind(RangeBase.ValueProperty, BindPath(XamlIlHelpers.dqnw()));
                progreso.Bind(Visual.IsVisibleProperty, BindPath(XamlIlHelpers.dqny()));
                progreso.Bind(TemplatedControl.ForegroundProperty, BindPath(XamlIlHelpers.dqoa()));
                cuerpo.Children.Add(progreso);

                return tarjeta;
            }

            /// <summary>
            /// Adds each property in order as a further step, so BindPath(a, b) gives the path a.b.
            /// Property returns the builder, which is why the variable is reassigned. The INPC
            /// accessor lets changes raised through INotifyPropertyChanged refresh the target.
            /// </summary>
            private static CompiledBinding BindPath(params IPropertyInfo[] propiedades)
            {
                var builder = new CompiledBindingPathBuilder();
                foreach (var propiedad in propiedades)
                {
                    builder = builder.Property(propiedad, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor);
                }
                return new CompiledBinding(builder.Build());
            }

            /// <summary>
            /// Badge background and content are set once; only the badge's visibility follows the
            /// data.
            /// </summary>
            private static Border Insignia(IPropertyInfo visibilidad, uint fondo, Control contenido)
            {
                var insignia = new Border
                {
                    Background = new ImmutableSolidColorBrush(fondo),
                    CornerRadius = new CornerRadius(5, 5, 5, 5),
                    Padding = new Thickness(5, 0, 5, 0),
                    Margin = new Thickness(0, 0, 4, 2),
                    Child = contenido
                };
                insignia.Bind(Visual.IsVisibleProperty, BindPath(visibilidad));
                return insignia;
            }

            /// <summary>
            /// Builds a static bold 10-point label in the given ARGB colour for a badge.
            /// </summary>
            private static TextBlock TextoInsignia(string texto, uint color)
            {
                return new TextBlock
                {
                    Text = texto,
                    FontSize = 10,
                    FontWeight = FontWeight.Bold,
                    Foreground = new ImmutableSolidColorBrush(color)
                };
            }
        }
    }
}
