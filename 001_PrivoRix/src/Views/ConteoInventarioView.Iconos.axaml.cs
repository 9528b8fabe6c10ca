/*
 * Parses four icon shapes from path markup into static geometries, which are built once when the
 * type initializes and shared by every instance of this control.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ConteoInventarioView : UserControl
{
    private static readonly Geometry IconoEscanear = StreamGeometry.Parse(
        "M3,3 H8 V4.5 H4.5 V8 H3 Z M16,3 H21 V8 H19.5 V4.5 H16 Z M3,16 H4.5 V19.5 H8 V21 H3 Z M19.5,16 H21 V21 H16 V19.5 H19.5 Z M7,7 H8.5 V17 H7 Z M10,7 H11 V17 H10 Z M12.5,7 H14.5 V17 H12.5 Z M16,7 H17 V17 H16 Z");

    private static readonly Geometry IconoBandera = StreamGeometry.Parse(
        "M5,2.5 H6.5 V21.5 H5 Z M7.5,3.6 C10,2.6 12,4.6 14.5,4.1 C16.5,3.7 18,3.1 19.5,3.3 V13.1 C18,12.9 16.5,13.5 14.5,13.9 C12,14.4 10,12.4 7.5,13.4 Z");

    /// <summary>
    /// F0 selects the even-odd fill rule, so the inner circle becomes a hole that leaves a ring,
    /// and the triangle inside that hole is filled again.
    /// </summary>
    private static readonly Geometry IconoIniciar = StreamGeometry.Parse(
        "F0 M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M12,3.5 A8.5,8.5 0 1 0 12,20.5 A8.5,8.5 0 1 0 12,3.5 Z M10,8 L16,12 L10,16 Z");

    /// <summary>
    /// Under the even-odd rule, the check mark lies inside the filled disc and is cut out of it.
    /// </summary>
    private static readonly Geometry IconoCompletado = StreamGeometry.Parse(
        "F0 M12,2 A10,10 0 1 1 12,22 A10,10 0 1 1 12,2 Z M10.6,16.2 L6.4,12 L7.8,10.6 L10.6,13.4 L16.2,7.8 L17.6,9.2 Z");
}
