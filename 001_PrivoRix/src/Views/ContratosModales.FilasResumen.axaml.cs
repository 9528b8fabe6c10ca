/*
 * Builds the item templates for the contract modals in code: a read-only summary row and a
 * labelled editable field. Each static property holds a FuncDataTemplate whose function ignores
 * its arguments and calls a factory, so every templated item gets its own new control tree. All
 * values come from bindings against the item's DataContext, so any object type can be templated.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Microsoft.Data.Sqlite;
using PrivoRix.Database;

namespace PrivoRix.Views
{
    public partial class ContratosModales : UserControl
    {
        /// <summary>
        /// Created once and shared; FuncDataTemplate&lt;object&gt; matches any item, and the item
        /// and name-scope arguments are discarded.
        /// </summary>
        public static IDataTemplate PlantillaFilaResumen { get; } =
            new FuncDataTemplate<object>((_, _) => CrearFilaResumen());

        public static IDataTemplate PlantillaCampoEditable { get; } =
            new FuncDataTemplate<object>((_, _) => CrearCampoEditable());

        /// <summary>
        /// The left star column stacks the code, the status pill and the description, and the Auto
        /// column on the right holds the detail text.
        /// </summary>
        private static Control CrearFilaResumen()
        {
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 0, 10, 5)
            };

            var izquierda = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
            Grid.SetColumn(izquierda, 0);

            var cabecera = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            var codigo = new TextBlock
            {
                FontSize = 11,
                FontFamily = new FontFamily("Menlo, Consolas, monospace")
            };
            codigo.Bind(TextBlock.TextProperty, new Binding("Codigo"));
            cabecera.Children.Add(codigo);

            var pill = new Border();
            pill.Classes.Add("pill");
            pill.Bind(Border.BackgroundProperty, new Binding("ColorEstado"));
            var estado = new TextBlock();
            estado.Bind(TextBlock.TextProperty, new Binding("Estado"));
            pill.Child = estado;
            cabecera.Children.Add(pill);

            izquierda.Children.Add(cabecera);

            var descripcion = new TextBlock
            {
                FontSize = 10.5,
                Opacity = 0.65
            };
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            izquierda.Children.Add(descripcion);

            grid.Children.Add(izquierda);

            // This block and detalleAlerta sit in the same cell, and the negated "!EsAlerta"
            // binding makes them show alternately. The ordinary detail wraps within 135 pixels.
            var detalle = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 135,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detalle, 1);
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            detalle.Bind(Visual.IsVisibleProperty, new Binding("!EsAlerta"));
            grid.Children.Add(detalle);

            // Without MaxWidth or wrapping, a long alert detail widens the Auto column and
            // squeezes the left side.
            var detalleAlerta = new TextBlock
            {
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(detalleAlerta, 1);
            detalleAlerta.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            // The foreground tracks the TextoPeligro resource looked up from this control's place
            // in the tree, so it follows theme changes once the control is attached.
            detalleAlerta.Bind(TextBlock.ForegroundProperty, detalleAlerta.GetResourceObservable("TextoPeligro"));
            detalleAlerta.Bind(Visual.IsVisibleProperty, new Binding("EsAlerta"));
            grid.Children.Add(detalleAlerta);

            return grid;
        }

        /// <summary>
        /// TextBox.Text binds two-way by default in Avalonia, so typing writes back to the item's
        /// Valor.
        /// </summary>
        private static Control CrearCampoEditable()
        {
            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 0, 0, 8)
            };

            var etiqueta = new TextBlock();
            etiqueta.Classes.Add("label");
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
            panel.Children.Add(etiqueta);

            var valor = new TextBox();
            valor.Bind(TextBox.TextProperty, new Binding("Valor"));
            panel.Children.Add(valor);

            return panel;
        }
    }
}
