/*
 * Builds, in code, the cell templates for a grid of rows: a selection checkbox and two
 * coloured-dot indicators. Each template reads named properties from whatever row object becomes
 * its data context, so the row view model must expose those names. EstadoTemplate and
 * SuscripcionTemplate share CrearIndicador and differ only in the two property paths they pass.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;

namespace PrivoRix.Views
{
    public partial class PrefacturacionServiciosView : UserControl
    {
        // Casilla de selección de cada fila
        public static readonly IDataTemplate SeleccionTemplate = new FuncDataTemplate<object>((_, _) =>
        {
            var chk = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                MinHeight = 18,
                Padding   = new Thickness(0, 0, 0, 0),
                Margin    = new Thickness(0, 0, 0, 0)
            };

            // IsChecked binds two-way by default in Avalonia, so ticking the box writes back to
            // Seleccionado on the row.
            chk.Bind(ToggleButton.IsCheckedProperty,  new Binding("Seleccionado"));
            // Visibility and enabled state come from separate properties, so a facturable row can
            // show the box yet keep it locked through PuedeSeleccionar.
            chk.Bind(Visual.IsVisibleProperty,        new Binding("EsFacturable"));
            chk.Bind(InputElement.IsEnabledProperty,  new Binding("PuedeSeleccionar"));
            chk.Bind(ToolTip.TipProperty,             new Binding("TooltipSeleccion"));
            // Avalonia shows no tooltip on a disabled control unless this is set, so without it
            // TooltipSeleccion would be hidden exactly when PuedeSeleccionar is false.
            ToolTip.SetShowOnDisabled(chk, true);
            AutomationProperties.SetName(chk, "Marcar para facturar");

            return chk;
        });

        // Indicador de estado: punto de color + texto
        public static readonly IDataTemplate EstadoTemplate = new FuncDataTemplate<object>((_, _) =>
            CrearIndicador("EstadoColor", "EstadoTexto"));

        // Indicador de suscripciones: punto de color + texto
        public static readonly IDataTemplate SuscripcionTemplate = new FuncDataTemplate<object>((_, _) =>
            CrearIndicador("SuscripcionColor", "SuscripcionTexto"));

        /// <summary>
        /// The paths are relative to the cell's inherited data context, so each call creates a new
        /// panel whose dot and text follow that row's values.
        /// </summary>
        private static Control CrearIndicador(string colorPath, string textoPath)
        {
            var panel = new StackPanel
            {
                Orientation       = Orientation.Horizontal,
                Spacing           = 7,
                VerticalAlignment = VerticalAlignment.Center,
                Margin            = new Thickness(10, 0, 0, 0)
            };

            var punto = new Ellipse
            {
                Width  = 9,
                Height = 9,
                VerticalAlignment = VerticalAlignment.Center
            };
            // colorPath must resolve to something Fill can take, such as a brush.
            punto.Bind(Shape.FillProperty, new Binding(colorPath));
            panel.Children.Add(punto);

            var texto = new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center
            };
            texto.Bind(TextBlock.TextProperty, new Binding(textoPath));
            panel.Children.Add(texto);

            return panel;
        }
    }
}
