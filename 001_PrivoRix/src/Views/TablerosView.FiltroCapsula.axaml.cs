/*
 * Builds, in code, the item template and item panels that TablerosView uses to show filters as
 * rounded buttons and labels in uniform grids. PlantillaFiltro makes a button for each item, and
 * its colours, mark, name and total come from bindings on the item's Estilo, Activo, Nombre and
 * Total. Both panel templates bind the UniformGrid column count, through ColumnasDelModelo, to
 * Columnas on the DataContext of the nearest enclosing UserControl. The templates are static and
 * shared, but each build creates new controls.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class TablerosView : UserControl
    {
        // Filtro en cápsula: marca de color, nombre y total
        static readonly FuncDataTemplate<object> PlantillaFiltro = new((_, _) =>
        {
            var btn = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(8, 7, 8, 7),
                CornerRadius = new CornerRadius(9),
                Margin = new Thickness(0, 0, 0, 4),
                BorderThickness = new Thickness(1),
            };
            btn.Classes.Add("cal-filtro");
            // A Binding with no path targets the data item itself, so each button's Tag holds the
            // filter it shows.
            btn[!Control.TagProperty] = new Binding();
            btn[!TemplatedControl.BackgroundProperty] = new Binding("Estilo.Fondo");
            btn[!TemplatedControl.BorderBrushProperty] = new Binding("Estilo.Borde");

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 9,
            };

            // Marca: aro del color y relleno solo si está activo
            var marca = new Panel { Width = 16, Height = 16 };
            var aro = new Border
            {
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(2),
            };
            aro[!Border.BorderBrushProperty] = new Binding("Estilo.Color");
            marca.Children.Add(aro);
            // The fill is added after the ring in the same Panel, so it draws on top of it with
            // the same radius. When Activo is false it is hidden and only the coloured ring shows.
            var relleno = new Border { CornerRadius = new CornerRadius(4) };
            relleno[!Border.BackgroundProperty] = new Binding("Estilo.Color");
            relleno[!Visual.IsVisibleProperty] = new Binding("Activo");
            marca.Children.Add(relleno);
            grid.Children.Add(marca);

            // The name sits in the star column and trims with an ellipsis, so a long name cannot
            // push the total out of the last Auto column.
            var nombre = new TextBlock
            {
                FontSize = 13,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            Grid.SetColumn(nombre, 1);
            nombre[!TextBlock.TextProperty] = new Binding("Nombre");
            grid.Children.Add(nombre);

            var total = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(total, 2);
            total[!TextBlock.TextProperty] = new Binding("Total");
            grid.Children.Add(total);

            btn.Content = grid;
            return btn;
        });

        // Rejilla uniforme con las columnas que marca el modelo de la vista
        static readonly FuncTemplate<Panel?> PanelColumnas = new(() =>
        {
            var ug = new UniformGrid();
            ug.Bind(UniformGrid.ColumnsProperty, ColumnasDelModelo());
            return ug;
        });

        // Etiqueta alineada a la derecha
        static readonly FuncDataTemplate<object> PlantillaEtiqueta = new((_, _) =>
        {
            var txt = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 10, 4),
            };
            // An empty binding shows the item itself as the text.
            txt[!TextBlock.TextProperty] = new Binding();
            txt.Classes.Add("label");
            return txt;
        });

        // Rejilla uniforme de 6 filas con las columnas del modelo de la vista
        static readonly FuncTemplate<Panel?> PanelColumnasSeisFilas = new(() =>
        {
            var ug = new UniformGrid();
            ug.Bind(UniformGrid.ColumnsProperty, ColumnasDelModelo());
            // With six fixed rows, the grid has 6 × Columnas cells, for example 42 cells when
            // Columnas is 7.
            ug.Rows = 6;
            return ug;
        });

        /// <summary>
        /// A new Binding is returned on each call, so every panel gets its own binding.
        /// FindAncestor with AncestorType UserControl walks up from the panel to the nearest
        /// UserControl and reads its DataContext.Columnas.
        /// </summary>
        static Binding ColumnasDelModelo() => new Binding("DataContext.Columnas")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl),
            },
        };
    }
}
