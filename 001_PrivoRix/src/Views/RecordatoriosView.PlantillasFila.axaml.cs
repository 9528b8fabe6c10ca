/*
 * Builds the button row that the reminder list templates show for each item. Both templates call
 * the same factory, so every row has the same layout. Each row reads the properties `Elegida`,
 * `Categoria.Fondo`, `Icono`, `Titulo` and `Cuando` from its item through bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.Views
{
    public partial class RecordatoriosView : UserControl
    {
        // Plantillas de fila de las listas de recordatorios.
        private static readonly FuncDataTemplate<object> PlantillaFila =
            new FuncDataTemplate<object>((_, _) => CrearFilaRecordatorio());

        /// <summary>
        /// Ignores its item and namescope arguments, just like `PlantillaFila`, and produces an
        /// identical row.
        /// </summary>
        private static readonly FuncDataTemplate<object> PlantillaFilaSecundaria =
            new FuncDataTemplate<object>((_, _) => CrearFilaRecordatorio());

        private static Control CrearFilaRecordatorio()
        {
            var fila = new Button();
            fila.Classes.Add("rc-fila");
            // Adds the "elegida" style class while the item's `Elegida` is true and removes it
            // otherwise.
            fila.BindClass("elegida", new Binding("Elegida"), null);
            // A binding with no path sets `Tag` to the bound item itself, so code handling the
            // button can tell which item the row belongs to.
            fila.Bind(Control.TagProperty, new Binding());

            // The badge and time columns size to their content and the title takes the remaining
            // width, which is what lets the title trimming take effect.
            var rejilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 10
            };
            fila.Content = rejilla;

            // Insignia redonda con el icono del recordatorio.
            var insignia = new Border
            {
                Width = 26,
                Height = 26,
                CornerRadius = new CornerRadius(13)
            };
            // The path goes through the item's `Categoria` to its `Fondo`.
            insignia.Bind(Border.BackgroundProperty, new Binding("Categoria.Fondo"));

            var icono = new PathIcon
            {
                Width = 12,
                Height = 12,
                Foreground = new ImmutableSolidColorBrush(Colors.White)
            };
            icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
            insignia.Child = icono;
            rejilla.Children.Add(insignia);

            // Título, recortado con puntos suspensivos y completo en el tooltip.
            var titulo = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(titulo, 1);
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            titulo.Bind(ToolTip.TipProperty, new Binding("Titulo"));
            rejilla.Children.Add(titulo);

            // Momento del recordatorio, atenuado.
            var cuando = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 12.5,
                Opacity = 0.6
            };
            // The last column places the time at the right edge of the row.
            Grid.SetColumn(cuando, 2);
            cuando.Bind(TextBlock.TextProperty, new Binding("Cuando"));
            rejilla.Children.Add(cuando);

            return fila;
        }
    }
}
