/*
 * Builds two Avalonia visual trees in code, each returning a root Panel whose bindings resolve
 * against the data item it inherits as DataContext, with the service provider used to look up
 * static resources. Build_3 makes a tree row in which a header with a chevron toggle button and a
 * bold title shows when TieneHijos is true, and an indented plain title shows when EsHoja is true.
 * Build_4 makes a checkbox row tied to OpcionCostoPorcentaje, drawn over a highlight background
 * that shows when Resaltado is true. Its label is composed from the FN_Bloque and FN_Resumen
 * values.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ReporteAnalisisCostosView : UserControl
    {
        private partial class XamlClosure_222
        {
            /// <summary>
            /// The header and the leaf title sit in the same Panel cell, so the two bound flags
            /// decide which one is seen; when both are true they draw on top of each other.
            /// </summary>
            public static object Build_3(IServiceProvider serviceProvider)
            {
                var raiz = new Panel
                {
                    VerticalAlignment = VerticalAlignment.Center
                };

                var cabecera = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4.0,
                    Margin = new Thickness(4.0, 0.0, 4.0, 0.0)
                };
                cabecera.Bind(Visual.IsVisibleProperty, new Binding("TieneHijos"));
                raiz.Children.Add(cabecera);

                var boton = new Button();
                boton.Classes.Add("chev");
                // A binding with no path puts the whole data item into Tag rather than one of its
                // properties.
                boton.Bind(Control.TagProperty, new Binding());

                // Both chevrons share one Panel cell so they occupy the same spot; Colapsado and
                // Expandido decide which of them is visible.
                var iconos = new Panel();
                boton.Content = iconos;

                var chevronDerecha = new PathIcon
                {
                    Data = (Geometry)new StaticResourceExtension("IconChevronDer").ProvideValue(serviceProvider),
                    Width = 11.0,
                    Height = 11.0
                };
                chevronDerecha.Bind(Visual.IsVisibleProperty, new Binding("Colapsado"));
                iconos.Children.Add(chevronDerecha);

                var chevronAbajo = new PathIcon
                {
                    Data = (Geometry)new StaticResourceExtension("IconChevron").ProvideValue(serviceProvider),
                    Width = 11.0,
                    Height = 11.0
                };
                // Foreground follows the "Acento" resource as an observable, so it updates if that
                // resource changes; only the down chevron takes this colour.
                chevronAbajo.Bind(TemplatedControl.ForegroundProperty, chevronAbajo.GetResourceObservable("Acento"));
                chevronAbajo.Bind(Visual.IsVisibleProperty, new Binding("Expandido"));
                iconos.Children.Add(chevronAbajo);

                cabecera.Children.Add(boton);

                var titulo = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center
                };
                titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
                titulo.Bind(ToolTip.TipProperty, new Binding("Subtitulo"));
                cabecera.Children.Add(titulo);

                // The 30-unit left margin indents a leaf title where a header row has its chevron
                // button, and long titles are cut with an ellipsis instead of wrapping.
                var tituloHoja = new TextBlock
                {
                    Margin = new Thickness(30.0, 0.0, 6.0, 0.0),
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                tituloHoja.Bind(TextBlock.TextProperty, new Binding("Titulo"));
                tituloHoja.Bind(Visual.IsVisibleProperty, new Binding("EsHoja"));
                tituloHoja.Bind(ToolTip.TipProperty, new Binding("Subtitulo"));
                raiz.Children.Add(tituloHoja);

                return raiz;
            }

            public static object Build_4(IServiceProvider serviceProvider)
            {
                var raiz = new Panel();

                // Added first, so it is drawn behind the checkbox that shares its cell.
                var fondo = new Border();
                fondo.Bind(Border.BackgroundProperty, fondo.GetResourceObservable("AcentoSuave"));
                fondo.Bind(Visual.IsVisibleProperty, new Binding("Resaltado"));
                raiz.Children.Add(fondo);

                var casilla = new CheckBox();
                // IsChecked binds two-way by default, so ticking the box writes back to
                // OpcionCostoPorcentaje.
                casilla.Bind(ToggleButton.IsCheckedProperty, new Binding("OpcionCostoPorcentaje"));
                casilla.Margin = new Thickness(10.0, 2.0, 10.0, 2.0);

                var texto = new TextBlock
                {
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                casilla.Content = texto;

                // The pieces are concatenated in order: with FN_Bloque "A" and FN_Resumen "x", the
                // label reads "A" in bold followed by "  ( x )".
                var inlines = texto.Inlines!;

                var bloque = new Run();
                bloque.Bind(Run.TextProperty, new Binding("FN_Bloque"));
                bloque.FontWeight = FontWeight.Bold;
                inlines.Add(bloque);
                inlines.Add(" ");
                inlines.Add(new Run
                {
                    Text = " ("
                });
                inlines.Add(" ");

                var resumen = new Run();
                resumen.Bind(Run.TextProperty, new Binding("FN_Resumen"));
                inlines.Add(resumen);
                inlines.Add(" ");
                inlines.Add(new Run
                {
                    Text = ")"
                });

                raiz.Children.Add(casilla);

                return raiz;
            }
        }
    }
}
