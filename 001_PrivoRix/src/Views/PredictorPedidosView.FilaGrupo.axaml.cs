/*
 * Loads the view's markup when it is constructed, sends the back click to the view model, and
 * builds a group header row in code. The row is a flat button holding a three-column grid. The
 * button's Tag and the texts inside the grid are bound to whatever object is the row's data
 * context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.Models;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class PredictorPedidosView : UserControl
    {
        public PredictorPedidosView()
        {
            AvaloniaXamlLoader.Load(this);
        }

        private void Volver_Click(object? sender, RoutedEventArgs e)
        {
            // If the data context is not this view model, the click does nothing.
            if (DataContext is PrivoRix.ViewModels.PredictorPedidosViewModel vm)
            {
                vm.Volver(productoId: null);
                return;
            }
        }

        // Fila de cabecera de un grupo en la lista de predicciones.
        private static Button CrearFilaGrupo()
        {
            var boton = new Button();
            boton.Classes.Add("plana");
            boton.Classes.Add("fila-grupo");
            // A binding with no path makes Tag the whole data item, so whoever handles the button
            // can get the row's object back.
            boton.Bind(Control.TagProperty, new Binding());
            // A resource observable keeps the background in step if the resource value changes
            // later.
            boton.Bind(Button.BackgroundProperty, boton.GetResourceObservable("SuperficieSuave"));

            // The two Auto columns size to the expander and the summary. The star column gives the
            // name all the width that is left.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                MinHeight = 34
            };
            // The margin is on the grid, not the button, so the level indent moves the content
            // while the background still covers the full row.
            grid.Bind(Layoutable.MarginProperty, new Binding("MargenNivel"));
            boton.Content = grid;

            var expansor = new TextBlock
            {
                Opacity = 0.6,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(expansor, 0);
            expansor.Bind(TextBlock.TextProperty, new Binding("Expansor"));
            grid.Children.Add(expansor);

            var nombre = new TextBlock
            {
                FontWeight = FontWeight.ExtraBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(nombre, 1);
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            grid.Children.Add(nombre);

            var resumen = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            resumen.Classes.Add("sub");
            Grid.SetColumn(resumen, 2);
            resumen.Bind(TextBlock.TextProperty, new Binding("Resumen"));
            grid.Children.Add(resumen);

            // The row gets no data context here, so its bindings resolve only once it is placed
            // under a data item.
            return boton;
        }
    }
}
