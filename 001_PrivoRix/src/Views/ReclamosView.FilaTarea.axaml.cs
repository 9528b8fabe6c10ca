/*
 * Builds one task row of the claims view as a four-column Grid: checkbox, label, description with
 * encargado, and remove button. Every control binds to the row's DataContext, and the checkbox and
 * button also take the whole item as Tag, so each control can reach its task object.
 */
using Avalonia;
using Avalonia.Data;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Services;
using Control = Avalonia.Controls.Control;

namespace PrivoRix.Views
{
    /// <summary>
    /// Módulo "Reclamos y Devoluciones".
    /// </summary>
    public partial class ReclamosView : UserControl
    {
        /// <summary>
        /// Fila de una tarea del reclamo: casilla "HECHA", etiqueta,
        /// descripción (con su color), encargado y botón para quitarla.
        /// </summary>
        private Control CrearFilaTarea()
        {
            // Auto columns fit the checkbox and button; the fixed 160-pixel column keeps labels
            // aligned from row to row; the star column gives the rest to the details.
            var fila = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(new GridLength(160, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto),
                },
                Margin = new Thickness(0, 3, 0, 3),
            };

            // Casilla "HECHA"
            var chkHecha = new CheckBox { VerticalAlignment = VerticalAlignment.Center };
            chkHecha.Classes.Add("rc-hecha");
            // A Binding with no path takes the DataContext itself, so Tag holds the task item
            // rather than one of its properties.
            chkHecha.Bind(Control.TagProperty, new Binding());
            // OneWay means the box shows Hecha, but ticking it changes only the control; this
            // binding never writes back to Hecha.
            chkHecha.Bind(CheckBox.IsCheckedProperty, new Binding("Hecha") { Mode = BindingMode.OneWay });
            fila.Children.Add(chkHecha);

            // Etiqueta
            var txtNombre = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(txtNombre, 1);
            txtNombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            txtNombre.Classes.Add("label");
            fila.Children.Add(txtNombre);

            // Descripción + encargado
            var panelDetalle = new StackPanel
            {
                Spacing = 1,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(panelDetalle, 2);

            var txtDescripcion = new TextBlock { TextWrapping = TextWrapping.Wrap };
            txtDescripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            // ColorEstado sets the text brush, so that property must yield something Foreground
            // can take.
            txtDescripcion.Bind(TextBlock.ForegroundProperty, new Binding("ColorEstado"));
            panelDetalle.Children.Add(txtDescripcion);

            var txtEncargado = new TextBlock();
            txtEncargado.Bind(TextBlock.TextProperty, new Binding("Encargado"));
            txtEncargado.Classes.Add("label");
            // The string's length feeds IsVisible, relying on conversion to bool: length 0 hides
            // the line, while a length such as 5 shows it.
            txtEncargado.Bind(Visual.IsVisibleProperty, new Binding("Encargado.Length"));
            panelDetalle.Children.Add(txtEncargado);

            fila.Children.Add(panelDetalle);

            // Botón quitar
            var btnQuitar = new Button { Padding = new Thickness(6, 2, 6, 2) };
            Grid.SetColumn(btnQuitar, 3);
            btnQuitar.Classes.Add("icono");
            btnQuitar.Classes.Add("plano");
            btnQuitar.Classes.Add("rc-quitar");
            btnQuitar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(btnQuitar, "Quitar");
            btnQuitar.Content = new PathIcon
            {
                Data = this.FindResource("IconQuitar") as Geometry,
                Width = 11,
                Height = 11,
            };
            fila.Children.Add(btnQuitar);

            return fila;
        }
    }
}
