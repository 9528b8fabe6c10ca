/*
 * Registers two attached properties that any Control can carry: a nullable tooltip string and a
 * flag that defaults to false. Each has static get and set accessors that read and write through
 * the element's own property store. Nothing here reacts when the values change, so they only hold
 * data for whatever reads them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Controls
{
    public static class ModernTooltipExtensions
    {
        /// <summary>
        /// Registered with no default value, so reading it on an element where it was never set
        /// gives null.
        /// </summary>
        public static readonly AttachedProperty<string?> TooltipTextProperty =
            AvaloniaProperty.RegisterAttached<Control, string?>("TooltipText", typeof(ModernTooltipExtensions));

        public static readonly AttachedProperty<bool> ShowTooltipProperty =
            AvaloniaProperty.RegisterAttached<Control, bool>("ShowTooltip", typeof(ModernTooltipExtensions), false);

        /// <summary>
        /// The Get/Set pairs follow Avalonia's attached-property naming, which lets XAML markup set
        /// TooltipText and ShowTooltip on any control.
        /// </summary>
        public static string? GetTooltipText(Control element) => element.GetValue(TooltipTextProperty);
        public static void SetTooltipText(Control element, string? value) => element.SetValue(TooltipTextProperty, value);

        public static bool GetShowTooltip(Control element) => element.GetValue(ShowTooltipProperty);
        public static void SetShowTooltip(Control element, bool value) => element.SetValue(ShowTooltipProperty, value);
    }
}
