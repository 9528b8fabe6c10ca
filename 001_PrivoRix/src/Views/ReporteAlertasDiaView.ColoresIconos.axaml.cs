/*
 * Shared drawing resources for the view: four brushes and six icon geometries, all static
 * readonly, so each is built once at type initialization and the same instances serve every view.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ReporteAlertasDiaView : UserControl
    {
        /// <summary>
        /// FromUInt32 reads the value as ARGB with alpha in the top byte, so ShadowBrush and
        /// OverlayBrush are partly transparent; each brush is one shared mutable object, so
        /// changing its Color alters every place it is drawn.
        /// </summary>
        private static readonly SolidColorBrush AccentBrush = new SolidColorBrush
        {
            Color = Color.FromUInt32(0xFF0A8FA8u)
        };

        private static readonly SolidColorBrush ShadowBrush = new SolidColorBrush
        {
            Color = Color.FromUInt32(0x1F000000u)
        };

        private static readonly SolidColorBrush HighlightBrush = new SolidColorBrush
        {
            Color = Color.FromUInt32(0xFF3DD5F3u)
        };

        private static readonly SolidColorBrush OverlayBrush = new SolidColorBrush
        {
            Color = Color.FromUInt32(0x26FFFFFFu)
        };

        /// <summary>
        /// Parse runs during type initialization, so a malformed path string throws there and makes
        /// the whole type unusable, not just this icon.
        /// </summary>
        private static readonly StreamGeometry BoltIcon =
            StreamGeometry.Parse("M13.5,2 L4.5,13.5 H11 L10,22 L19.5,10 H13 Z");

        private static readonly StreamGeometry RefreshIcon =
            StreamGeometry.Parse("M12,4 A8,8 0 1 0 20,12 H18.5 A6.5,6.5 0 1 1 12,5.5 V8.5 L16.2,4.75 L12,1 Z");

        private static readonly StreamGeometry TrendIcon =
            StreamGeometry.Parse("M3,5 L9,11 L13,7 L19.5,13.5 V10.5 H21 V16 H15.5 V14.5 H18.4 L13,9.1 L9,13.1 L2,6 Z M3,19 H21 V20.5 H3 Z");

        private static readonly StreamGeometry UserRemovedIcon =
            StreamGeometry.Parse("M10,4 A4,4 0 1 1 10,12 A4,4 0 1 1 10,4 Z M10,5.5 A2.5,2.5 0 1 0 10,10.5 A2.5,2.5 0 1 0 10,5.5 Z M3,20 C3,15.5 6.5,13.5 10,13.5 C11.3,13.5 12.5,13.8 13.5,14.3 L12.6,15.5 C11.8,15.2 10.9,15 10,15 C7.3,15 4.6,16.4 4.5,18.5 H11 V20 Z M15,15 L16,14 L18,16 L20,14 L21,15 L19,17 L21,19 L20,20 L18,18 L16,20 L15,19 L17,17 Z");

        private static readonly StreamGeometry WrenchIcon =
            StreamGeometry.Parse("M20.5,6.5 L17.5,9.5 L14.5,6.5 L17.5,3.5 A5,5 0 0 0 12.6,9.8 L3.6,18.8 A1.7,1.7 0 0 0 6,21.2 L15,12.2 A5,5 0 0 0 20.5,6.5 Z");

        /// <summary>
        /// The leading F0 selects the even-odd fill rule, so the inner circle cuts a hole and
        /// leaves a ring.
        /// </summary>
        private static readonly StreamGeometry InfoIcon =
            StreamGeometry.Parse("F0 M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M12,3.5 A8.5,8.5 0 1 0 12,20.5 A8.5,8.5 0 1 0 12,3.5 Z M11.2,10.5 H12.8 V17 H11.2 Z M12,6.8 A1,1 0 1 1 12,8.8 A1,1 0 1 1 12,6.8 Z");
    }
}
