using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class SolicitudesWebView : UserControl
    {
        // Fila de la lista de solicitudes: punto de no leída, marcas, título, adjuntos, fecha, asunto y resumen.
        private static readonly FuncDataTemplate<object> PlantillaFilaSolicitud =
            new FuncDataTemplate<object>((_, _) => ConstruirFilaSolicitud());

        // Panel de elementos que reparte las solicitudes en varias filas.
        private static readonly FuncTemplate<Panel?> PanelEnvolvente =
            new FuncTemplate<Panel?>(() => new WrapPanel());

        /// <summary>
        /// Builds a new control tree on every call, so each row gets its own controls. The bindings
        /// resolve against the row's DataContext.
        /// </summary>
        private static Control ConstruirFilaSolicitud()
        {
            // The fixed 14-pixel first column keeps the text aligned whether the 8-pixel dot is
            // visible or hidden.
            var fila = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("14,*"),
                Margin = new Thickness(6, 8, 10, 8)
            };

            var puntoSinLeer = new Ellipse
            {
                Width = 8,
                Height = 8,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 0, 0)
            };
            // DynamicResource lets the fill follow theme or resource changes without rebuilding
            // the row.
            puntoSinLeer[!Shape.FillProperty] = new DynamicResourceExtension("Acento");
            puntoSinLeer[!Visual.IsVisibleProperty] = new Binding("NoLeida");
            ToolTip.SetTip(puntoSinLeer, "Sin leer");
            fila.Children.Add(puntoSinLeer);

            var contenido = new StackPanel { Spacing = 1 };
            Grid.SetColumn(contenido, 1);
            fila.Children.Add(contenido);

            var cabecera = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto")
            };
            contenido.Children.Add(cabecera);

            var marcaRespondida = new TextBlock
            {
                Text = "↩",
                Margin = new Thickness(0, 0, 5, 0)
            };
            Grid.SetColumn(marcaRespondida, 0);
            marcaRespondida[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextoExito");
            marcaRespondida[!Visual.IsVisibleProperty] = new Binding("Respondida");
            cabecera.Children.Add(marcaRespondida);

            var marcaEnviada = new TextBlock
            {
                Text = "➤",
                Margin = new Thickness(0, 0, 5, 0),
                FontSize = 11
            };
            // This shares column 0 with the replied mark. When both flags are true, both marks
            // draw in the same cell.
            Grid.SetColumn(marcaEnviada, 0);
            marcaEnviada[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Acento");
            marcaEnviada[!Visual.IsVisibleProperty] = new Binding("Enviada");
            cabecera.Children.Add(marcaEnviada);

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // The title sits in the star column, so it gets only the width the Auto columns leave.
            // Trimming only happens because that width is bounded; in an Auto column the title
            // would push the date out instead.
            Grid.SetColumn(titulo, 1);
            titulo[!TextBlock.TextProperty] = new Binding("Titulo");
            cabecera.Children.Add(titulo);

            var iconoAdjuntos = new PathIcon
            {
                Width = 11,
                Height = 11,
                Margin = new Thickness(4, 0, 4, 0),
                Opacity = 0.7
            };
            Grid.SetColumn(iconoAdjuntos, 2);
            iconoAdjuntos[!PathIcon.DataProperty] = new DynamicResourceExtension("IconDocumentoTexto");
            iconoAdjuntos[!Visual.IsVisibleProperty] = new Binding("TieneAdjuntos");
            ToolTip.SetTip(iconoAdjuntos, "Con adjuntos");
            cabecera.Children.Add(iconoAdjuntos);

            var fecha = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.6
            };
            Grid.SetColumn(fecha, 3);
            fecha[!TextBlock.TextProperty] = new Binding("FechaTexto");
            cabecera.Children.Add(fecha);

            var asunto = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            asunto[!TextBlock.TextProperty] = new Binding("Asunto");
            asunto[!TextBlock.FontWeightProperty] = new Binding("NoLeida") { Converter = Converters.NegritaSi };
            contenido.Children.Add(asunto);

            // Wrapping plus MaxHeight limits the summary to a fixed height. Any overflow is cut
            // with an ellipsis, so rows keep a bounded height.
            var resumen = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.65,
                TextWrapping = TextWrapping.Wrap,
                MaxHeight = 30,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            resumen[!TextBlock.TextProperty] = new Binding("Resumen");
            contenido.Children.Add(resumen);

            var pastillaNoSalio = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 2, 0, 0),
                Child = new TextBlock { Text = "No salió" }
            };
            // The Border sets no background of its own, so its look as a tag depends on styles
            // matching these classes.
            pastillaNoSalio.Classes.Add("pill");
            pastillaNoSalio.Classes.Add("rojo");
            pastillaNoSalio[!Visual.IsVisibleProperty] = new Binding("EnvioFallido");
            contenido.Children.Add(pastillaNoSalio);

            return fila;
        }
    }
}
