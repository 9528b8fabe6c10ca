/*
 * Builds the controls for each row of the client list: a horizontal panel with an edit button and
 * a toggle button, and a small circle showing the row's status. Both methods create controls in
 * code and bind them to the row's data item, so each control takes its state from that item's
 * properties, with icons and colours taken from named resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ClientesView : UserControl
    {
        private Control CrearAccionesFila()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 2d,
                Margin = new Thickness(6d, 0d, 6d, 0d)
            };

            var btnEditar = new Button();
            btnEditar.Classes.Add("icono");
            btnEditar.Classes.Add("plano");
            btnEditar.Classes.Add("fila");
            btnEditar.Classes.Add("giro-editar");
            // An empty Binding binds to the row's DataContext itself, so Tag holds the whole row
            // item rather than one of its properties.
            btnEditar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(btnEditar, "Editar");
            // Editing is disabled whenever the row's Activo value is false.
            btnEditar.Bind(InputElement.IsEnabledProperty, new Binding("Activo"));
            // The as cast leaves Data null, drawing no icon, if the resource is missing or isn't a
            // Geometry.
            btnEditar.Content = new PathIcon
            {
                Data = this.FindResource("IconEditar") as Geometry,
                Width = 14d,
                Height = 14d
            };
            panel.Children.Add(btnEditar);

            var btnToggle = new Button();
            btnToggle.Classes.Add("plano");
            btnToggle.Classes.Add("fila");
            btnToggle.Classes.Add("giro-toggle");
            btnToggle.Bind(Control.TagProperty, new Binding());
            btnToggle.Bind(ToolTip.TipProperty, new Binding("TextoToggle"));

            // A plain Panel draws both icons in the same spot; their visibility bindings to Activo
            // and Inactivo decide which of them shows.
            var iconos = new Panel();

            var iconoOk = new PathIcon
            {
                Data = this.FindResource("IconOk") as Geometry,
                Width = 14d,
                Height = 14d
            };
            iconoOk.Bind(Visual.IsVisibleProperty, new Binding("Activo"));
            // GetResourceObservable keeps the brush following the TextoExito resource when that
            // resource changes.
            iconoOk.Bind(PathIcon.ForegroundProperty, iconoOk.GetResourceObservable("TextoExito"));
            iconos.Children.Add(iconoOk);

            var iconoQuitar = new PathIcon
            {
                Data = this.FindResource("IconQuitar") as Geometry,
                Width = 14d,
                Height = 14d
            };
            iconoQuitar.Bind(Visual.IsVisibleProperty, new Binding("Inactivo"));
            iconoQuitar.Bind(PathIcon.ForegroundProperty, iconoQuitar.GetResourceObservable("TextoPeligro"));
            iconos.Children.Add(iconoQuitar);

            btnToggle.Content = iconos;
            panel.Children.Add(btnToggle);

            return panel;
        }

        private Control CrearIndicadorEstado()
        {
            var indicador = new Ellipse
            {
                Width = 14d,
                Height = 14d,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Fill comes straight from the row's ColorEstado, so that value must be a brush or
            // convertible to one.
            indicador.Bind(Shape.FillProperty, new Binding("ColorEstado"));
            return indicador;
        }
    }
}
