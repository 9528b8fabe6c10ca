/*
 * Builds in code the controls for one checklist step row. A checkbox toggles the step's done flag
 * and wraps its text, and a right-hand strip holds a small label and an instruction button. All
 * content comes from bindings to the row's data context.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PrivoRix.Views
{
    public partial class PlantaView : UserControl
    {
        private static Control CrearFilaPaso()
        {
            // The star column takes the remaining width so long step text wraps, while the Auto
            // column keeps the side strip at its natural width.
            var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            // The bound item must expose a Thickness named Sangria.
            fila.Bind(Layoutable.MarginProperty, new Binding("Sangria"));

            var marca = new CheckBox
            {
                Padding = new Thickness(6, 0, 0, 0),
                MinHeight = 26
            };
            marca.Bind(ToggleButton.IsCheckedProperty, new Binding("Hecho"));
            fila.Children.Add(marca);

            var texto = new TextBlock { TextWrapping = TextWrapping.Wrap };
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
            texto.Bind(TextBlock.FontWeightProperty, new Binding("Peso"));
            // Putting the text inside the checkbox makes a click on the text toggle Hecho too.
            marca.Content = texto;

            var lateral = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };
            Grid.SetColumn(lateral, 1);
            fila.Children.Add(lateral);

            var etiqueta = new TextBlock
            {
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
            etiqueta.Classes.Add("label");
            lateral.Children.Add(etiqueta);

            var instruccion = new Button { Padding = new Thickness(6, 1, 6, 1) };
            instruccion.Classes.Add("plano");
            instruccion.Classes.Add("fi-instr");
            // The empty-path binding puts the whole row item in Tag, so a click handler can tell
            // which step was pressed.
            instruccion.Bind(Control.TagProperty, new Binding());
            instruccion.Bind(Visual.IsVisibleProperty, new Binding("TieneInstruccion"));
            ToolTip.SetTip(instruccion, "Cómo se hace: la instrucción y su foto");
            lateral.Children.Add(instruccion);

            var textoInstruccion = new TextBlock
            {
                Text = "Cómo se hace",
                FontSize = 11
            };
            // A resource observable rather than a fixed brush lets the colour follow any later
            // change to Acento.
            textoInstruccion.Bind(TextBlock.ForegroundProperty, textoInstruccion.GetResourceObservable("Acento"));
            instruccion.Content = textoInstruccion;

            return fila;
        }
    }
}
