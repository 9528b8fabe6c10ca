/*
 * Builds the view and, through a static factory, a step card made of a numbered circular badge
 * beside a title and body text. All the card's values come from bindings to Numero, Titulo,
 * TieneTitulo, Texto and TieneTexto on whatever data context the card inherits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    public partial class MiJornadaView : UserControl
    {
        public MiJornadaView()
        {
            // Loads the view's markup.
            InitializeComponent();
        }

        private static Border CrearTarjetaPaso()
        {
            var numero = new TextBlock
            {
                Foreground = new ImmutableSolidColorBrush(Colors.White),
                FontWeight = FontWeight.Bold,
                FontSize = 15,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // A binding with no source resolves against the card's inherited data context, so one
            // card can serve any item.
            numero.Bind(TextBlock.TextProperty, new Binding("Numero"));

            var insignia = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(17),
                Background = new ImmutableSolidColorBrush(0xFF0A6ED1),
                VerticalAlignment = VerticalAlignment.Top,
                Child = numero
            };

            var titulo = new TextBlock
            {
                FontSize = 15.5,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            // TieneTitulo hides the title when it is false, so an empty title leaves no gap in the
            // stack.
            titulo.Bind(Visual.IsVisibleProperty, new Binding("TieneTitulo"));

            var texto = new TextBlock
            {
                FontSize = 14,
                LineHeight = 21,
                TextWrapping = TextWrapping.Wrap
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
            texto.Bind(Visual.IsVisibleProperty, new Binding("TieneTexto"));

            var contenido = new StackPanel { Spacing = 5 };
            // The badge keeps the default column 0, the Auto column sized to its 34 width, so the
            // text fills the star column.
            Grid.SetColumn(contenido, 1);
            contenido.Children.Add(titulo);
            contenido.Children.Add(texto);

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                ColumnSpacing = 12
            };
            grid.Children.Add(insignia);
            grid.Children.Add(contenido);

            var tarjeta = new Border
            {
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Child = grid
            };
            // No background or border is set here, so the card's look depends on styles that match
            // the card class.
            tarjeta.Classes.Add("card");
            return tarjeta;
        }
    }
}
