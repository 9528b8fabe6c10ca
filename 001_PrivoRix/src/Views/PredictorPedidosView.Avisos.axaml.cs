/*
 * Builds, in code, the notice controls of the order predictor view: a recommendation row pairing a
 * warning with a styled chip, and a centered status block whose message, optional bonus line and
 * wrapping row of shortcut buttons come from bindings. No binding carries a source, so every path
 * resolves against whatever DataContext the returned control gets. The status block builds its
 * shortcut buttons by passing CrearBotonAtajo as the item template, so each button binds to a
 * single shortcut item.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class PredictorPedidosView : UserControl
    {
        // --- Recomendaciones ---
        private static Control CrearAvisoRecomendacion()
        {
            var aviso = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            aviso.Bind(TextBlock.TextProperty, new Binding("Mensaje"));
            // Using a resource observable rather than a fixed brush keeps the colour in step if
            // the "TextoAdvertencia" resource changes.
            aviso.Bind(TextBlock.ForegroundProperty, aviso.GetResourceObservable("TextoAdvertencia"));

            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));

            // A WrapPanel lets the chip move below the warning when the width is too small for
            // both.
            return new WrapPanel
            {
                Margin = new Thickness(10, 1, 0, 0),
                Children =
                {
                    aviso,
                    new Border
                    {
                        Classes = { "rec" },
                        Child = texto
                    }
                }
            };
        }

        // --- Mensaje de estado ---
        private static Control CrearMensajeEstado()
        {
            var mensaje = new TextBlock
            {
                Classes = { "sub" },
                HorizontalAlignment = HorizontalAlignment.Center
            };
            mensaje.Bind(TextBlock.TextProperty, new Binding("Mensaje"));

            var bonus = new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Center
            };
            bonus.Bind(TextBlock.TextProperty, new Binding("MensajeBonus"));
            // The bonus line collapses out of the stack whenever TieneBonusBadge is false.
            bonus.Bind(Visual.IsVisibleProperty, new Binding("TieneBonusBadge"));

            // --- Atajos rápidos ---
            var atajos = new ItemsControl
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                ItemsPanel = new FuncTemplate<Panel?>(() => new WrapPanel()),
                ItemTemplate = new FuncDataTemplate<PredAtajo>((_, _) => CrearBotonAtajo())
            };
            atajos.Bind(ItemsControl.ItemsSourceProperty, new Binding("Atajos"));

            return new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(16, 40, 16, 40),
                HorizontalAlignment = HorizontalAlignment.Center,
                Children =
                {
                    mensaje,
                    bonus,
                    atajos
                }
            };
        }

        private static Control CrearBotonAtajo()
        {
            var nombre = new TextBlock
            {
                FontWeight = FontWeight.SemiBold
            };
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            // The name takes its colour from the "Acento" resource and follows changes to it.
            nombre.Bind(TextBlock.ForegroundProperty, nombre.GetResourceObservable("Acento"));

            var boton = new Button
            {
                Classes = { "chico", "atajo" },
                Margin = new Thickness(4, 0, 4, 0),
                CornerRadius = new CornerRadius(12),
                Content = nombre
            };
            // A Binding with no path puts the DataContext itself into Tag, so code holding the
            // button can reach its shortcut item.
            boton.Bind(Control.TagProperty, new Binding());
            return boton;
        }
    }
}
