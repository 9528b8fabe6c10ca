using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class AuditoriasView
{
    /// <summary>El botón «Abrir» de cada auditoría del programa (lo atiende el clic de la vista).</summary>
    private static Control BotonAbrir()
    {
        var boton = new Button { Content = new TextBlock { Text = "Abrir" }, Margin = new Thickness(4, 0, 4, 0) };
        boton.Classes.Add("plano");
        boton.Classes.Add("au-abrir");
        boton.Bind(Control.TagProperty, new Binding());
        return boton;
    }

    /// <summary>Una pregunta de la lista de chequeo: el requisito, la pregunta, la respuesta
    /// (cumple, no cumple, observación, no aplica), la evidencia y si el hallazgo es mayor.</summary>
    private static Control FilaChequeo()
    {
        var requisito = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 12 };
        requisito.Bind(TextBlock.TextProperty, new Binding("Requisito"));
        var pregunta = new TextBlock { TextWrapping = TextWrapping.Wrap };
        pregunta.Bind(TextBlock.TextProperty, new Binding("Pregunta"));
        var sugerencia = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
        sugerencia.Classes.Add("hint");
        sugerencia.Bind(TextBlock.TextProperty, new Binding("Sugerencia"));
        sugerencia.Bind(Visual.IsVisibleProperty, new Binding("ConSugerencia"));

        var respuestas = new WrapPanel();
        foreach (var (texto, ruta) in new[] { ("Cumple", "Cumple"), ("No cumple", "NoCumple"), ("Observación", "Observacion"), ("No aplica", "NoAplica") })
        {
            var r = new RadioButton { Content = texto, Margin = new Thickness(0, 0, 12, 0) };
            r.Bind(RadioButton.GroupNameProperty, new Binding("Grupo"));
            r.Bind(RadioButton.IsCheckedProperty, new Binding(ruta) { Mode = BindingMode.TwoWay });
            r.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("Editable"));
            respuestas.Children.Add(r);
        }
        var mayor = new CheckBox { Content = "Mayor" };
        mayor.Bind(Avalonia.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding("Mayor") { Mode = BindingMode.TwoWay });
        mayor.Bind(Visual.IsVisibleProperty, new Binding("EsNoCumple"));
        respuestas.Children.Add(mayor);

        var evidencia = new TextBox { PlaceholderText = "Evidencia (lo que se vio)" };
        evidencia.Bind(TextBox.TextProperty, new Binding("Evidencia") { Mode = BindingMode.TwoWay });
        evidencia.Bind(Avalonia.Input.InputElement.IsEnabledProperty, new Binding("Editable"));

        var quitar = new Button { Content = new TextBlock { Text = "✕" }, VerticalAlignment = VerticalAlignment.Top };
        quitar.Classes.Add("plano");
        quitar.Classes.Add("au-quitar");
        quitar.Bind(Control.TagProperty, new Binding());
        quitar.Bind(Visual.IsVisibleProperty, new Binding("Editable"));
        ToolTip.SetTip(quitar, "Quitar la pregunta");
        Grid.SetColumn(quitar, 1);

        var datos = new StackPanel { Spacing = 4, Children = { requisito, pregunta, sugerencia, respuestas, evidencia } };
        var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { datos, quitar } };
        var borde = new Border { Padding = new Thickness(0, 8, 0, 8), BorderThickness = new Thickness(0, 0, 0, 1), Child = fila };
        borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));
        return borde;
    }
}
