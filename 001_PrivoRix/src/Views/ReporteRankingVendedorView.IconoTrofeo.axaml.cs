/*
 * Adds one shared vector geometry to the ranking report view, parsed from path markup, for drawing
 * an icon.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace PrivoRix.Views;

// Reporte de ranking de vendedores.
public partial class ReporteRankingVendedorView : UserControl
{
    /// <summary>
    /// The markup is parsed once, when the class initializes, and every view instance reuses the
    /// same geometry.
    /// </summary>
    public static readonly Geometry IconoTrofeo = StreamGeometry.Parse(
        "M4,1 H12 V6 C12,8.6 10.4,10.2 8.8,10.4 V12.6 H11 V15 H5 V12.6 H7.2 V10.4 C5.6,10.2 4,8.6 4,6 Z M1,2 H3.4 V3.6 H2.6 V4.8 C2.6,5.8 3.2,6.5 4.1,6.8 L4.6,8.2 C2.5,7.9 1,6.6 1,4.8 Z M15,2 H12.6 V3.6 H13.4 V4.8 C13.4,5.8 12.8,6.5 11.9,6.8 L11.4,8.2 C13.5,7.9 15,6.6 15,4.8 Z");
}
