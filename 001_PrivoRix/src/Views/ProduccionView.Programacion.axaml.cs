/*
 * Builds the scheduling row of the production view from code. Seven one-letter day toggles, a date
 * selector, a "Solo una vez" checkbox and a hint label are laid out side by side in a horizontal
 * StackPanel. Each control's value and visibility come from bindings by property name. No
 * DataContext is set here, so every binding resolves against whatever DataContext the host places
 * the returned control under.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using PrivoRix.Controls;

namespace PrivoRix.Views
{
    public partial class ProduccionView : UserControl
    {
        /// <summary>
        /// Static and stateless, so each call returns a fresh control tree that takes its data only
        /// through the inherited DataContext.
        /// </summary>
        internal static Control CrearPanelProgramacion()
        {
            var panelDias = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 3,
                [!Visual.IsVisibleProperty] = new Binding("MostrarDias"),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    CrearBotonDia("L", "Lunes", "Lunes"),
                    CrearBotonDia("M", "Martes", "Martes"),
                    CrearBotonDia("X", "Miércoles", "Miercoles"),
                    CrearBotonDia("J", "Jueves", "Jueves"),
                    CrearBotonDia("V", "Viernes", "Viernes"),
                    CrearBotonDia("S", "Sábado", "Sabado"),
                    CrearBotonDia("D", "Domingo", "Domingo")
                }
            };

            // Its visibility binds to the same SoloUnaVez property as the checkbox below, so
            // ticking the checkbox reveals the date selector.
            var selectorFecha = new SelectorFecha
            {
                [!SelectorFecha.FechaProperty] = new Binding("FechaInicio"),
                [!Visual.IsVisibleProperty] = new Binding("SoloUnaVez"),
                MinWidth = 140,
                VerticalAlignment = VerticalAlignment.Center
            };

            var chkSoloUnaVez = new CheckBox
            {
                Content = "Solo una vez",
                [!ToggleButton.IsCheckedProperty] = new Binding("SoloUnaVez"),
                VerticalAlignment = VerticalAlignment.Center
            };

            var lblCriterio = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Criterio"),
                Classes = { "hint" },
                VerticalAlignment = VerticalAlignment.Center
            };

            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Margin = new Thickness(6, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    panelDias,
                    selectorFecha,
                    chkSoloUnaVez,
                    lblCriterio
                }
            };
        }

        /// <summary>
        /// The display name and the bound property are separate arguments because the tooltip text
        /// keeps accents while the property names do not, as with "Miércoles" and "Miercoles".
        /// </summary>
        private static ToggleButton CrearBotonDia(string letra, string nombreDia, string propiedad)
        {
            var boton = new ToggleButton
            {
                Classes = { "dia" },
                Content = letra,
                [!ToggleButton.IsCheckedProperty] = new Binding(propiedad)
            };
            // The button shows only one letter, so the tooltip gives the full day name.
            ToolTip.SetTip(boton, nombreDia);
            return boton;
        }
    }
}
