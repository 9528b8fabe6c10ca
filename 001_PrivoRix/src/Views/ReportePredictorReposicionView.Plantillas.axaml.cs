/*
 * Builds in code two controls that the replenishment report shows for each supplier. One is a
 * right-aligned indicator whose text, visibility and colours come from data-context bindings and
 * theme resources. The other is a styled "stop suggesting" button. Both get the same alignment and
 * margin so they line up in the row.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.Views;

public partial class ReportePredictorReposicionView : UserControl
{
    private static class PlantillasOcultar
    {
        /// <summary>
        /// Indicador por proveedor: etiqueta de estado (color de éxito) y un
        /// contador en cero (color de peligro), cada uno visible según su binding.
        /// </summary>
        public static Control ConstruirIndicador()
        {
            var panel = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0),
            };

            var etiqueta = new TextBlock();
            panel.Children.Add(etiqueta);
            etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
            etiqueta.Bind(Visual.IsVisibleProperty, new Binding("MostrarEtiqueta"));
            // The brush follows the "TextoExito" resource as an observable, so it updates when the
            // resource changes.
            etiqueta.Bind(TextBlock.ForegroundProperty, etiqueta.GetResourceObservable("TextoExito"));

            // A Panel overlaps its children, so if both visibility flags are true, the label and
            // the zero are drawn on top of each other.
            var cero = new TextBlock { Text = "0" };
            panel.Children.Add(cero);
            cero.Bind(Visual.IsVisibleProperty, new Binding("MostrarCero"));
            cero.Bind(TextBlock.ForegroundProperty, cero.GetResourceObservable("TextoPeligro"));

            return panel;
        }

        /// <summary>Botón "Dejar de sugerir" del proveedor.</summary>
        public static Control ConstruirBotonDejarDeSugerir()
        {
            var boton = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0),
                Content = new TextBlock
                {
                    Text = "🔕 Dejar de sugerir",
                    FontWeight = FontWeight.SemiBold,
                    Foreground = new ImmutableSolidColorBrush(Colors.White),
                },
            };
            // Styles select on these classes, since the button sets no background here.
            boton.Classes.Add("ocultar");
            boton.Classes.Add("dejar-sugerir");
            ToolTip.SetTip(boton, "Dejar de sugerir");
            return boton;
        }
    }
}
