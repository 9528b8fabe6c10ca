/*
 * Builds, in code, the item templates and item panels of the products view. Two data templates
 * create fresh controls for each item and bind them to that item by property name: row actions use
 * Inactivo and Activo, and price entries use Nombre and Precio. The action buttons put the row
 * item itself in Tag and get style classes. The two panel templates lay items out in a two-column
 * grid or in wrapping horizontal lines.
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
    public partial class ProductosView : UserControl
    {
        /// <summary>
        /// Botones de acción de cada fila: editar y activar/desactivar.
        /// </summary>
        private IDataTemplate CrearPlantillaAcciones()
            => new FuncDataTemplate<object>((_, _) =>
            {
                // The lookup uses the view's resources when the row is built; if the key is
                // missing or is not a Geometry, Data stays null and the icon draws nothing.
                var iconoEditar = new PathIcon
                {
                    Data = this.FindResource("IconEditar") as Geometry,
                    Width = 12,
                    Height = 12
                };

                var botonEditar = new Button
                {
                    Width = 26,
                    Height = 26,
                    Content = iconoEditar
                };
                botonEditar.Classes.Add("close-btn");
                botonEditar.Classes.Add("accion-editar");
                // An empty Binding has no path, so Tag receives the whole row object rather than
                // one of its properties.
                botonEditar.Bind(Control.TagProperty, new Binding());
                ToolTip.SetTip(botonEditar, "Editar");

                var iconoActivar = new PathIcon
                {
                    Data = this.FindResource("IconOk") as Geometry,
                    Width = 12,
                    Height = 12
                };
                // Unlike FindResource, the observable keeps the color in step with later changes
                // to the TextoExito resource, such as a theme switch.
                iconoActivar.Bind(TemplatedControl.ForegroundProperty,
                    iconoActivar.GetResourceObservable("TextoExito"));
                // Exactly one icon shows only when Activo and Inactivo are opposite; if both were
                // true, both icons would draw on top of each other.
                iconoActivar.Bind(Visual.IsVisibleProperty, new Binding("Inactivo"));

                var iconoDesactivar = new PathIcon
                {
                    Data = this.FindResource("IconQuitar") as Geometry,
                    Width = 10,
                    Height = 10
                };
                iconoDesactivar.Bind(TemplatedControl.ForegroundProperty,
                    iconoDesactivar.GetResourceObservable("TextoPeligro"));
                iconoDesactivar.Bind(Visual.IsVisibleProperty, new Binding("Activo"));

                // A plain Panel stacks its children in the same spot, so the visible icon swaps in
                // place inside the fixed 26×26 button.
                var botonActivar = new Button
                {
                    Width = 26,
                    Height = 26,
                    Content = new Panel
                    {
                        Children = { iconoActivar, iconoDesactivar }
                    }
                };
                botonActivar.Classes.Add("close-btn");
                // These classes are the only thing telling the two buttons apart, since both carry
                // the same row in Tag.
                botonActivar.Classes.Add("accion-toggle");
                botonActivar.Bind(Control.TagProperty, new Binding());
                ToolTip.SetTip(botonActivar, "Activar / desactivar");

                return new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 2,
                    Margin = new Thickness(2, 0, 2, 0),
                    Children = { botonEditar, botonActivar }
                };
            });

        /// <summary>
        /// Panel de dos columnas para los elementos de la lista.
        /// </summary>
        private static ITemplate<Panel?> CrearPanelDosColumnas()
            => new FuncTemplate<Panel?>(() => new UniformGrid { Columns = 2 });

        /// <summary>
        /// Precio del producto en cada lista de precios.
        /// </summary>
        private static IDataTemplate CrearPlantillaPrecioLista()
            => new FuncDataTemplate<object>((_, _) =>
            {
                var etiqueta = new TextBlock();
                etiqueta.Classes.Add("label");
                etiqueta.Bind(TextBlock.TextProperty, new Binding("Nombre"));

                var precio = new TextBox
                {
                    PlaceholderText = "Sin precio en esta lista"
                };
                // TextBox.Text binds two-way by default in Avalonia, so typing writes back to
                // Precio; the placeholder shows while the text is empty.
                precio.Bind(TextBox.TextProperty, new Binding("Precio"));

                return new StackPanel
                {
                    Spacing = 6,
                    Margin = new Thickness(0, 0, 6, 8),
                    Children = { etiqueta, precio }
                };
            });

        /// <summary>
        /// Panel horizontal que reparte los elementos en varias líneas.
        /// </summary>
        private static ITemplate<Panel?> CrearPanelHorizontal()
            => new FuncTemplate<Panel?>(() => new WrapPanel { Orientation = Orientation.Horizontal });
    }
}
