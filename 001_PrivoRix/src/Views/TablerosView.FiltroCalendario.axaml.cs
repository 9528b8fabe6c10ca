/*
 * Builds, in code, a calendar filter button whose parts bind to relative paths on whatever
 * DataContext the button receives. The constructor only loads the XAML. The builder returns a
 * button holding a three-column grid with a colour swatch, a name and a dimmed counter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media.Immutable;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class TablerosView : UserControl
    {
        public TablerosView()
        {
            AvaloniaXamlLoader.Load(this);
        }

        // Calendar filter button: colour swatch, name and secondary text.
        private static Button CrearBotonFiltroCalendario()
        {
            var boton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(6, 5, 6, 5),
                CornerRadius = new CornerRadius(8)
            };
            boton.Classes.Add("cal-filtro");
            // A path-less Binding puts the DataContext itself into Tag, so Tag holds the bound
            // item.
            boton.Bind(Control.TagProperty, new Binding());

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 9
            };
            boton.Content = grid;

            var muestra = new Panel
            {
                Width = 16,
                Height = 16
            };
            grid.Children.Add(muestra);

            // A radius of 8 on the 16x16 swatch turns each border into a circle.
            var contorno = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2)
            };
            // The outline ring always shows the calendar brush.
            contorno.Bind(Border.BorderBrushProperty, new Binding("Calendario.Pincel"));
            muestra.Children.Add(contorno);

            var relleno = new Border
            {
                CornerRadius = new CornerRadius(8)
            };
            relleno.Bind(Border.BackgroundProperty, new Binding("Calendario.Pincel"));
            // The filled disc covers the ring only while Activo is true, so an active filter looks
            // solid and an inactive one looks hollow.
            relleno.Bind(Visual.IsVisibleProperty, new Binding("Activo"));
            muestra.Children.Add(relleno);

            var nombre = new TextBlock
            {
                FontSize = 13,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The star column gives the name all leftover width, which pushes the counter to the
            // right edge.
            Grid.SetColumn(nombre, 1);
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            grid.Children.Add(nombre);

            var detalle = new TextBlock
            {
                FontSize = 12,
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detalle, 2);
            detalle.Bind(TextBlock.TextProperty, new Binding("Contador"));
            grid.Children.Add(detalle);

            return boton;
        }
    }
}
