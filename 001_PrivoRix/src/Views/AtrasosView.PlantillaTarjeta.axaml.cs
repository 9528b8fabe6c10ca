/*
 * Builds the card for each overdue item shown in AtrasosView and exposes it as a reusable data
 * template. The card is a coloured side strip next to a stack of text. Every changing value comes
 * from bindings to the item's properties (ColorEstado, Titulo, Atrasada, Subtitulo, Cantidad,
 * Vencimiento), so the card shows whatever object is set as its DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class AtrasosView : UserControl
    {
        /// <summary>
        /// A single static template shared by all views. It ignores the item and scope it is given
        /// and builds a new card on each call, so the bindings resolve against the DataContext the
        /// host gives each card.
        /// </summary>
        public static readonly FuncDataTemplate<object> TarjetaAtrasoTemplate =
            new FuncDataTemplate<object>((item, scope) => CrearTarjetaAtraso());

        public AtrasosView()
        {
            // Loads the view's XAML markup; this is the constructor's only step.
            AvaloniaXamlLoader.Load(this);
        }

        private static Control CrearTarjetaAtraso()
        {
            var tarjeta = new Border
            {
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 10, 10),
                CornerRadius = new CornerRadius(10)
            };
            tarjeta.Classes.Add("card");

            // The fixed 4-pixel first column holds the status strip, and the star column takes the
            // remaining width for the text.
            var contenido = new Grid { ColumnDefinitions = new ColumnDefinitions("4,*") };
            tarjeta.Child = contenido;

            // Negative margins push the strip 4 pixels left and 2 pixels up and down, past its
            // cell into the card's padding.
            var franja = new Border
            {
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(-4, -2, 0, -2)
            };
            franja.Bind(Border.BackgroundProperty, new Binding("ColorEstado"));
            contenido.Children.Add(franja);

            var datos = new StackPanel
            {
                Spacing = 2,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(datos, 1);
            contenido.Children.Add(datos);

            var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            datos.Children.Add(cabecera);

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            cabecera.Children.Add(titulo);

            var atrasada = new TextBlock
            {
                Text = "atrasada",
                FontSize = 11.5,
                FontWeight = FontWeight.Bold,
                Margin = new Thickness(6, 0, 0, 0)
            };
            Grid.SetColumn(atrasada, 1);
            // The colour is looked up from the "TextoPeligro" resource through the control's
            // resource tree and follows later changes to that resource.
            atrasada.Bind(TextBlock.ForegroundProperty, atrasada.GetResourceObservable("TextoPeligro"));
            // The label shows only while the item's Atrasada value is true.
            atrasada.Bind(Visual.IsVisibleProperty, new Binding("Atrasada"));
            cabecera.Children.Add(atrasada);

            var etiqueta = new TextBlock
            {
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Subtitulo"));
            etiqueta.Classes.Add("label");
            datos.Children.Add(etiqueta);

            // The inline runs render one line: the quantity in semibold, a " · " separator, then
            // the due value.
            var detalle = new TextBlock { FontSize = 12.5 };
            var cantidad = new Run { FontWeight = FontWeight.SemiBold };
            cantidad.Bind(Run.TextProperty, new Binding("Cantidad"));
            detalle.Inlines!.Add(cantidad);
            detalle.Inlines.Add(new Run { Text = " · " });
            var vencimiento = new Run();
            vencimiento.Bind(Run.TextProperty, new Binding("Vencimiento"));
            detalle.Inlines.Add(vencimiento);
            datos.Children.Add(detalle);

            return tarjeta;
        }
    }
}
