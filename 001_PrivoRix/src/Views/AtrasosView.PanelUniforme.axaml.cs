/*
 * Provides a shared items-panel template that lays out list items in a top-aligned UniformGrid.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Gescom.Services;
using PrivoRix.Models;
using PrivoRix.Models.Erp;
using PrivoRix.Services.Pdf.Atrasos;

namespace PrivoRix.Views;

public partial class AtrasosView : UserControl
{
    /// <summary>
    /// The factory builds a fresh UniformGrid on each Build call, so items controls sharing this
    /// static template never share one panel.
    /// </summary>
    private static readonly FuncTemplate<Panel?> UniformGridItemsPanel =
        new(() => new UniformGrid { VerticalAlignment = VerticalAlignment.Top });
}
