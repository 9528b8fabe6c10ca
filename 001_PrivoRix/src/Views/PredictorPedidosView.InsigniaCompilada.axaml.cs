/*
 * Builds one group header row in code: a Border with a bottom rule holds a three-column grid with
 * a title, a set of colour-class badges and a wrapping reason text, all bound by property name to
 * the row's data context.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class PredictorPedidosView : UserControl
{
    private partial class XamlClosure_195
    {
        public static object Build_17(IServiceProvider _)
        {
            var root = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 4, 0, 4)
            };
            // The resource observable looks up "LineaSuave" once the border is in the tree, and
            // applies it again if that resource changes.
            root.Bind(Border.BorderBrushProperty, root.GetResourceObservable("LineaSuave"));

            // The star column gets only the width left after the two Auto columns, so the reason
            // text has a fixed width and can wrap.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                }
            };
            root.Child = grid;

            var titulo = new TextBlock { FontSize = 13 };
            Grid.SetColumn(titulo, 0);
            titulo.Bind(TextBlock.TextProperty, new Binding(nameof(CabeceraGrupo.Titulo)));
            grid.Children.Add(titulo);

            // A Panel places every child over the same area, so the visible badges overlap instead
            // of lining up.
            var insignias = new Panel { Margin = new Thickness(8, 0, 8, 0) };
            Grid.SetColumn(insignias, 1);
            insignias.Children.Add(CrearInsignia("verde", nameof(CabeceraGrupo.VentaVisible)));
            insignias.Children.Add(CrearInsignia("azul", nameof(CabeceraGrupo.PrediccionVisible)));
            insignias.Children.Add(CrearInsignia("rojo", nameof(CabeceraGrupo.AlertaVisible)));
            insignias.Children.Add(CrearInsignia("gris", nameof(CabeceraGrupo.UbicacionVisible)));
            grid.Children.Add(insignias);

            var razon = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            Grid.SetColumn(razon, 2);
            razon.Bind(TextBlock.TextProperty, new Binding(nameof(CabeceraGrupo.RazonTexto)));
            grid.Children.Add(razon);

            return root;
        }

        /// <summary>
        /// Each badge gets the "badge" class plus its colour class for styling. Its visibility
        /// follows the given path, while its text always follows PrediccionTexto.
        /// </summary>
        private static Border CrearInsignia(string color, string visiblePath)
        {
            var insignia = new Border();
            insignia.Classes.Add("badge");
            insignia.Classes.Add(color);
            insignia.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding(nameof(CabeceraGrupo.PrediccionTexto)));
            insignia.Child = texto;

            return insignia;
        }
    }
}
