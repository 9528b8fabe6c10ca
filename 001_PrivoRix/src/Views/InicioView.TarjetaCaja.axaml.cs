/*
 * Builds, in code rather than markup, the home screen's cash-register card and handles clicks on
 * its navigation tiles. Every binding in the card uses a path starting at "Caja", so it resolves
 * against the Caja property of the view's DataContext and follows that object as it changes. The
 * card's layout is fixed when it is built: an icon, a status pill, summary and warning text, and a
 * final column whose controls appear only when the view model's flags allow. Both card buttons get
 * their icon-plus-label content from one shared helper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    public partial class InicioView : UserControl
    {

        /// <summary>
        /// A tile's navigation target comes from its string Tag. Taps from anything other than a
        /// Border with a string Tag are ignored, and nothing happens while App.Nav is null.
        /// </summary>
        private void Tile_Click(object? sender, TappedEventArgs e)
        {
            if (sender is Border b && b.Tag is string tag)
                PrivoRix.App.Nav?.Navigate(tag);
        }

        private Control BuildCajaCard()
        {
            var card = new Border { Padding = new Thickness(16, 13, 16, 13) };
            card.Classes.Add("card");

            // The four columns hold the icon, the status pill, the text stack (the star column,
            // which takes the leftover width so long text wraps) and the action controls.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
            card.Child = grid;

            // If the IconCaja resource is missing or is not a Geometry, the cast yields null and
            // the icon draws nothing instead of throwing.
            var icono = new PathIcon
            {
                Data = this.FindResource("IconCaja") as Geometry,
                Width = 16,
                Height = 16,
                Opacity = 0.65,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            grid.Children.Add(icono);

            var estado = new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0)
            };
            Grid.SetColumn(estado, 1);
            estado.Classes.Add("pill");
            // All three Estado bindings share one source, so the pill's colours and its label
            // change together whenever the state changes.
            estado.Bind(Border.BackgroundProperty, new Binding("Caja.Estado") { Converter = PrivoRix.ViewModels.Converters.EstadoBg });
            var estadoTexto = new TextBlock();
            estadoTexto.Bind(TextBlock.TextProperty, new Binding("Caja.Estado"));
            estadoTexto.Bind(TextBlock.ForegroundProperty, new Binding("Caja.Estado") { Converter = PrivoRix.ViewModels.Converters.EstadoFg });
            estado.Child = estadoTexto;
            grid.Children.Add(estado);

            var textos = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Spacing = 2
            };
            Grid.SetColumn(textos, 2);
            grid.Children.Add(textos);

            var resumen = new TextBlock
            {
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap
            };
            resumen.Bind(TextBlock.TextProperty, new Binding("Caja.Resumen"));
            textos.Children.Add(resumen);

            var aviso = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            aviso.Bind(TextBlock.TextProperty, new Binding("Caja.Aviso"));
            // Binding to the resource observable, rather than reading the resource once, keeps the
            // warning colour in step if the TextoPeligro resource is later replaced.
            aviso.Bind(TextBlock.ForegroundProperty, aviso.GetResourceObservable("TextoPeligro"));
            // The warning line collapses when Aviso is null or empty, so it takes no space beneath
            // the summary.
            aviso.Bind(Visual.IsVisibleProperty, new Binding("Caja.Aviso") { Converter = StringConverters.IsNotNullOrEmpty });
            textos.Children.Add(aviso);

            var abrir = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // The open-register panel and the go-to button both sit in column 3. Each is shown or
            // hidden only by its own flag, PuedeAbrir for this panel and MostrarIrACaja for the
            // button.
            Grid.SetColumn(abrir, 3);
            abrir.Bind(Visual.IsVisibleProperty, new Binding("Caja.PuedeAbrir"));
            grid.Children.Add(abrir);

            var fondo = new TextBox
            {
                PlaceholderText = "Fondo inicial",
                Width = 120
            };
            // TextBox.Text binds two-way by default, so whatever the user types is written back to
            // FondoInicial.
            fondo.Bind(TextBox.TextProperty, new Binding("Caja.FondoInicial"));
            ToolTip.SetTip(fondo, "¿Con cuánto dinero abres la caja? (fondo de caja). Vacío = $0.");
            abrir.Children.Add(fondo);

            var abrirBoton = new Button();
            abrirBoton.Classes.Add("accent");
            abrirBoton.Bind(Button.CommandProperty, new Binding("Caja.AbrirCajaCommand"));
            abrirBoton.Content = BuildBotonContenido("Abrir caja");
            abrir.Children.Add(abrirBoton);

            var irBoton = new Button
            {
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(irBoton, 3);
            irBoton.Bind(Button.CommandProperty, new Binding("Caja.IrACajaCommand"));
            irBoton.Bind(Visual.IsVisibleProperty, new Binding("Caja.MostrarIrACaja"));
            irBoton.Content = BuildBotonContenido("Ir a la caja");
            grid.Children.Add(irBoton);

            return card;
        }

        /// <summary>
        /// Builds fresh content for each call, because one control can have only one parent and so
        /// cannot be shared by both buttons.
        /// </summary>
        private StackPanel BuildBotonContenido(string texto)
        {
            var contenido = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            var icono = new PathIcon { Data = this.FindResource("IconCaja") as Geometry };
            icono.Classes.Add("btn-icon");
            contenido.Children.Add(icono);
            contenido.Children.Add(new TextBlock { Text = texto });
            return contenido;
        }
    }
}
