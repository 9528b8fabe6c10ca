/*
 * Builds in code the visual for one step row: a left guide column holding a round icon marker
 * above a thin vertical line, and a right column with a title, a count text and an optional
 * description. All changing values are bindings resolved against the inherited DataContext, so
 * that object must expose Dot, Icono, ColorDot, MostrarLinea, Titulo, ConteoTexto, Descripcion and
 * HayDescripcion.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class PlantaView : UserControl
    {
        /// <summary>
        /// Each call creates a fresh, unshared control tree, so it can be called once per step.
        /// </summary>
        private Control CrearPasoPlanta()
        {
            // The Auto column shrinks to the guide's width and the Star column gives the text all
            // the remaining width.
            var raiz = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star))
                }
            };

            // The Star row makes the line below the marker stretch over the rest of the row's
            // height.
            var guia = new Grid
            {
                RowDefinitions = new RowDefinitions
                {
                    new RowDefinition(new GridLength(0.0, GridUnitType.Auto)),
                    new RowDefinition(new GridLength(1.0, GridUnitType.Star))
                },
                Margin = new Thickness(0.0, 0.0, Separacion, 0.0)
            };
            raiz.Children.Add(guia);

            var punto = new Border
            {
                Width = 28.0,
                Height = 28.0,
                CornerRadius = new CornerRadius(14.0, 14.0, 14.0, 14.0)
            };
            guia.Children.Add(punto);
            punto.Bind(Border.BackgroundProperty, new Binding("Dot"));

            var icono = new PathIcon();
            punto.Child = icono;
            icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
            icono.Width = 14.0;
            icono.Height = 14.0;
            // PathIcon takes its Foreground from TemplatedControl, so the icon tint follows
            // ColorDot separately from the marker background.
            icono.Bind(TemplatedControl.ForegroundProperty, new Binding("ColorDot"));

            var linea = new Border();
            guia.Children.Add(linea);
            Grid.SetRow(linea, 1);
            linea.Width = 2.0;
            // This follows the BotonBorde resource rather than the DataContext, so the line's
            // colour tracks theme resource changes.
            linea.Bind(Border.BackgroundProperty, linea.GetResourceObservable("BotonBorde"));
            linea.HorizontalAlignment = HorizontalAlignment.Center;
            linea.Bind(Visual.IsVisibleProperty, new Binding("MostrarLinea"));

            var contenido = new StackPanel();
            raiz.Children.Add(contenido);
            Grid.SetColumn(contenido, 1);
            contenido.Spacing = 1.0;
            // The bottom Separacion margin makes the row taller, and the guide's Star row
            // stretches the line across that gap.
            contenido.Margin = new Thickness(0.0, 3.0, 0.0, Separacion);

            var cabecera = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                }
            };
            contenido.Children.Add(cabecera);

            var titulo = new TextBlock();
            cabecera.Children.Add(titulo);
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            titulo.FontWeight = FontWeight.SemiBold;
            titulo.TextWrapping = TextWrapping.Wrap;
            titulo.FontSize = 12.5;

            var conteo = new TextBlock();
            cabecera.Children.Add(conteo);
            // The count stays in the Auto column, so a long title wraps in the Star column instead
            // of pushing the count out.
            Grid.SetColumn(conteo, 1);
            conteo.Bind(TextBlock.TextProperty, new Binding("ConteoTexto"));
            conteo.Classes.Add("label");
            conteo.FontSize = 11.0;
            conteo.Margin = new Thickness(8.0, 0.0, 0.0, 0.0);

            var descripcion = new TextBlock();
            contenido.Children.Add(descripcion);
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            // When HayDescripcion is false the text is hidden and takes no space in the
            // StackPanel.
            descripcion.Bind(Visual.IsVisibleProperty, new Binding("HayDescripcion"));
            descripcion.Classes.Add("label");
            descripcion.FontSize = 11.5;
            descripcion.TextWrapping = TextWrapping.Wrap;

            return raiz;
        }
    }
}
