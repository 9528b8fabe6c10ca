using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteClientesCaidaView : UserControl
{
    /// <summary>
    /// Rewrites every mapped column header from its base text so only the column whose Tag equals
    /// col carries an arrow.
    /// </summary>
    private static void Pintar(DataGrid grid, Dictionary<DataGridColumn, string> textos, string col, bool asc)
    {
        // Columns missing from textos keep their header untouched.
        foreach (var c in grid.Columns)
            if (textos.TryGetValue(c, out var t))
                c.Header = (c.Tag as string == col) ? t + (asc ? " ↑" : " ↓") : t;
    }
}
