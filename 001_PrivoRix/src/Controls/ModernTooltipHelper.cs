/*
 * Declares a second pair of attached properties on Control, Text and Show, each with static
 * accessors that go through the control's property store. When unset, Text reads as null and Show
 * as false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace PrivoRix.Controls
{
    public static class ModernTooltipHelper
    {
        public static readonly AttachedProperty<string?> TextProperty =
            AvaloniaProperty.RegisterAttached<Control, string?>("Text", typeof(ModernTooltipHelper));

        public static string? GetText(Control element) => element.GetValue(TextProperty);
        public static void SetText(Control element, string? value) => element.SetValue(TextProperty, value);

        /// <summary>
        /// Only stores the flag; nothing in this class shows or hides anything when it changes.
        /// </summary>
        public static readonly AttachedProperty<bool> ShowProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>("Show", typeof(ModernTooltipHelper), false);

        public static bool GetShow(Control element) => element.GetValue(ShowProperty);
        public static void SetShow(Control element, bool value) => element.SetValue(ShowProperty, value);
    }
}
