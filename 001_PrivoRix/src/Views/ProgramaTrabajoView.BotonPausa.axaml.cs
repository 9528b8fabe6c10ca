/*
 * Builds a stretched, centred toggle whose checked state and caption come from bindings to the
 * inherited data context's shift-master mode and pause label.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;

namespace PrivoRix.Views
{
    public partial class ProgramaTrabajoView : UserControl
    {
        private static ToggleButton CreateShiftMasterPauseToggle()
        {
            var shiftMasterToggle = new ToggleButton();
            // Paths resolve only once the returned button sits under a data context; clicking
            // writes the new state back through this binding.
            shiftMasterToggle.Bind(ToggleButton.IsCheckedProperty, new Binding("IsShiftMasterMode"));
            shiftMasterToggle.Bind(ContentControl.ContentProperty, new Binding("ShiftMasterPauseButtonLabel"));
            // Only the right edge gets spacing, six units.
            shiftMasterToggle.Margin = new Thickness(0, 0, 6, 0);
            shiftMasterToggle.HorizontalAlignment = HorizontalAlignment.Stretch;
            shiftMasterToggle.HorizontalContentAlignment = HorizontalAlignment.Center;
            shiftMasterToggle.FontSize = 12;
            return shiftMasterToggle;
        }
    }
}
