/*
 * Builds in code the controls for one attachment row and for the icon, title, date and responsible
 * cells of a task list. No values are set directly: each control binds by name to properties of
 * whatever object becomes its DataContext, so one builder can serve every row. The constructor
 * only loads the XAML layout. The attachment row's two buttons get the whole item in Tag and are
 * told apart by the style classes "adj-bajar" and "adj-borrar".
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    public partial class TareasView : UserControl
    {
        public TareasView() => InitializeComponent();

        /// <summary>
        /// Instance rather than static because the icon geometries are found with
        /// this.FindResource, which looks upward from this control. If a key is not found or is not
        /// a Geometry, `as` yields null and the button shows no icon.
        /// </summary>
        private Control CrearFilaAdjunto()
        {
            // The star column takes whatever width the two Auto button columns leave. This lets
            // the name be cut short with an ellipsis instead of pushing the buttons off the row.
            var fila = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var textos = new StackPanel();
            fila.Children.Add(textos);

            var nombre = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            textos.Children.Add(nombre);

            var detalle = new TextBlock
            {
                FontSize = 10.5,
                Opacity = 0.6
            };
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            textos.Children.Add(detalle);

            var descargar = new Button { Padding = new Thickness(7, 4, 7, 4) };
            Grid.SetColumn(descargar, 1);
            descargar.Classes.Add("icono");
            descargar.Classes.Add("adj-bajar");
            // A Binding with no path binds Tag to the DataContext itself, so a click handler can
            // get the attachment item from the sender.
            descargar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(descargar, "Descargar");
            descargar.Content = new PathIcon
            {
                Data = this.FindResource("CrmDescargar") as Geometry,
                Width = 12,
                Height = 12
            };
            fila.Children.Add(descargar);

            var eliminar = new Button
            {
                Padding = new Thickness(7, 4, 7, 4),
                Margin = new Thickness(5, 0, 0, 0)
            };
            Grid.SetColumn(eliminar, 2);
            eliminar.Classes.Add("icono");
            eliminar.Classes.Add("rojo");
            eliminar.Classes.Add("adj-borrar");
            // Same whole-item Tag as the download button, so delete can find its item the same
            // way.
            eliminar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(eliminar, "Eliminar");
            eliminar.Content = new PathIcon
            {
                Data = this.FindResource("IconBasurero") as Geometry,
                Width = 12,
                Height = 12
            };
            fila.Children.Add(eliminar);

            return fila;
        }

        /// <summary>
        /// Static because it needs no resources: the icon geometry arrives through the "Icono"
        /// binding.
        /// </summary>
        private static Control CrearIconoTarea()
        {
            var fondo = new Border
            {
                Width = 24,
                Height = 24,
                CornerRadius = new CornerRadius(7),
                Margin = new Thickness(6, 3, 6, 3)
            };
            fondo.Bind(Border.BackgroundProperty, new Binding("ColorFondo"));
            // Opacity is set on the Border, so it also fades the white icon inside it.
            fondo.Bind(Visual.OpacityProperty, new Binding("Opacidad"));

            // The white foreground is fixed and is drawn over the per-item background colour.
            var icono = new PathIcon
            {
                Width = 12,
                Height = 12,
                Foreground = Brushes.White
            };
            icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
            fondo.Child = icono;

            return fondo;
        }

        private static Control CrearCeldaTitulo()
        {
            var texto = new TextBlock
            {
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            // The same "Opacidad" binding appears on the icon, title, date and responsible cells,
            // so one value on the item dims the whole row at once.
            texto.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
            return texto;
        }

        private static Control CrearCeldaFecha()
        {
            var texto = new TextBlock
            {
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // No TextTrimming here, unlike the title, so the text is shown as the item formats it.
            texto.Bind(TextBlock.TextProperty, new Binding("FechaTexto"));
            texto.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
            return texto;
        }

        private static Control CrearCeldaResponsable()
        {
            var texto = new TextBlock
            {
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Reads the already formatted "ResponsableTexto" rather than a raw field, so any
            // formatting is up to the bound item.
            texto.Bind(TextBlock.TextProperty, new Binding("ResponsableTexto"));
            texto.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
            return texto;
        }
    }
}
