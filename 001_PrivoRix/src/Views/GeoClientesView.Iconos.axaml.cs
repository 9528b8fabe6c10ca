/*
 * Holds the view's vector icon shapes as static geometries, each parsed once from SVG-style path
 * markup when the class is first used and shared by every instance of the view; all their
 * coordinates lie between 0 and 24.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class GeoClientesView : UserControl
    {
        /// <summary>
        /// A malformed path string makes Parse throw inside the static initializer, so the view
        /// type then fails to load with a TypeInitializationException; check each edited string
        /// before shipping.
        /// </summary>
        private static readonly StreamGeometry PlusIconGeometry =
            StreamGeometry.Parse("M11 5h2v6h6v2h-6v6h-2v-6H5v-2h6z");

        private static readonly StreamGeometry MinusIconGeometry =
            StreamGeometry.Parse("M5 11h14v2H5z");

        /// <summary>
        /// The F1 prefix selects the nonzero fill rule; the inner ring is wound the opposite way to
        /// the outer one, so it cuts a hole and leaves an outline.
        /// </summary>
        private static readonly StreamGeometry AreaIconGeometry =
            StreamGeometry.Parse("F1 M4 6 L12 2 L20 7 L18 19 L6 20 Z M6.2 7.3 L7.6 18 L16.4 17.3 L18 8 L12 4.3 Z");

        private static readonly StreamGeometry SignpostIconGeometry =
            StreamGeometry.Parse("M11 2h2v20h-2z M13 4h6l2 2.5-2 2.5h-6z M11 11H5l-2 2.5 2 2.5h6z");

        private static readonly StreamGeometry BookmarkIconGeometry =
            StreamGeometry.Parse("M6 2h12v20l-6-4-6 4z");

        private static readonly StreamGeometry DownloadIconGeometry =
            StreamGeometry.Parse("M11 3h2v9.2l3.3-3.3 1.4 1.4L12 16l-5.7-5.7 1.4-1.4L11 12.2z M4 19h16v2H4z");

        private static readonly StreamGeometry RefreshIconGeometry =
            StreamGeometry.Parse("M12 4a8 8 0 1 0 7.75 10h-2.1A6 6 0 1 1 12 6c1.66 0 3.14.69 4.22 1.78L13 11h7V4l-2.35 2.35A7.96 7.96 0 0 0 12 4z");

        /// <summary>
        /// Same F1 outline technique as the area icon: the inner tube-and-bulb path runs counter to
        /// the outer one.
        /// </summary>
        private static readonly StreamGeometry ThermometerIconGeometry =
            StreamGeometry.Parse("F1 M10 3a2 2 0 0 1 4 0v10.3a4 4 0 1 1-4 0z M11.2 3.2v10.8l-.6.4a2.8 2.8 0 1 0 2.8 0l-.6-.4V3.2a.8.8 0 0 0-1.6 0z");

        private static readonly StreamGeometry FullscreenIconGeometry =
            StreamGeometry.Parse("M3 3h7v2H5v5H3z M14 3h7v7h-2V5h-5z M3 14h2v5h5v2H3z M19 14h2v7h-7v-2h5z");

        private static readonly StreamGeometry LayersIconGeometry =
            StreamGeometry.Parse("M12 2l10 5-10 5L2 7z M4.2 11.1L12 15l7.8-3.9L22 12.2l-10 5-10-5z M4.2 16.1L12 20l7.8-3.9L22 17.2l-10 5-10-5z");

        private static readonly StreamGeometry PhoneIconGeometry =
            StreamGeometry.Parse("M6.6 10.8a15.1 15.1 0 0 0 6.6 6.6l2.2-2.2c.3-.3.7-.4 1-.2 1.1.4 2.3.6 3.6.6.6 0 1 .4 1 1V20c0 .6-.4 1-1 1A17 17 0 0 1 3 4c0-.6.4-1 1-1h3.5c.6 0 1 .4 1 1 0 1.3.2 2.5.6 3.6.1.3 0 .7-.2 1z");

        private static readonly StreamGeometry MessageIconGeometry =
            StreamGeometry.Parse("M6 3h12a3 3 0 0 1 3 3v8a3 3 0 0 1-3 3H10l-5 4v-4.2A3 3 0 0 1 3 14V6a3 3 0 0 1 3-3z");

        /// <summary>
        /// Paths without an F prefix use the default even-odd fill.
        /// </summary>
        private static readonly StreamGeometry SendIconGeometry =
            StreamGeometry.Parse("M21 3L3 10.5l7.5 3 3 7.5z");

        private static readonly StreamGeometry MoveIconGeometry =
            StreamGeometry.Parse("M12 2l3 3h-2v6h6V9l3 3-3 3v-2h-6v6h2l-3 3-3-3h2v-6H5v2l-3-3 3-3v2h6V5H9z");
    }
}
