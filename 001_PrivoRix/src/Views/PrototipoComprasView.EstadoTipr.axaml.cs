/*
 * Builds a small status indicator: a fixed 40×30 panel whose tooltip is bound to the reset
 * message, holding three overlapping 11-pixel dots, each colored from a named resource and shown
 * only while its view-model flag is true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Gescom.Core.Servicios.Pdf;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class PrototipoComprasView : UserControl
    {
        private Panel CrearIndicadorEstadoTipr()
        {
            var panel = new Panel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The source-less binding resolves against the inherited DataContext, so the indicator
            // works only once placed under the view model.
            panel.Bind(ToolTip.TipProperty, new Binding(nameof(PrototipoComprasViewModel.MensajeResettipr)));
            // A fully transparent brush, unlike no background, keeps the whole panel hit-testable,
            // so the tooltip also appears between dots.
            panel.Background = new ImmutableSolidColorBrush(0x00FFFFFFu);
            panel.Width = 40;
            panel.Height = 30;

            // Panel stacks children in place; if several flags are true, later dots draw over
            // earlier ones.
            panel.Children.Add(CrearPuntoEstado("ImpVerdeTexto", nameof(PrototipoComprasViewModel.TiprNextusOnline)));
            panel.Children.Add(CrearPuntoEstado("SiiAmbarTexto", nameof(PrototipoComprasViewModel.TiprOffline)));
            panel.Children.Add(CrearPuntoEstado("TextoTenue", nameof(PrototipoComprasViewModel.TiprDnsListo)));

            return panel;
        }

        private static Ellipse CrearPuntoEstado(string recursoRelleno, string propiedadVisible)
        {
            var punto = new Ellipse
            {
                Width = 11,
                Height = 11
            };
            // The resource observable re-applies the fill whenever the named resource changes,
            // such as on a theme switch.
            punto.Bind(Shape.FillProperty, punto.GetResourceObservable(recursoRelleno));
            punto.Bind(Visual.IsVisibleProperty, new Binding(propiedadVisible));
            return punto;
        }
    }
}
