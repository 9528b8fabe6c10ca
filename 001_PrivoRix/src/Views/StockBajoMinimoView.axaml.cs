using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Views;

public partial class StockBajoMinimoView : UserControl
{
    /// <summary>
    /// Guarda los <see cref="DataGridColumn.Header"/> originales (de texto) por columna para poder
    /// restaurarlos al cambiar la flecha de orden.
    /// </summary>
    private static Dictionary<DataGridColumn, string> Encabezados(DataGrid grid) =>
        grid.Columns.Where(c => c.Header is string)
            .ToDictionary(c => c, c => (string)c.Header!);

    /// <summary>
    /// Appends an arrow only to the column whose Tag equals col; every other column gets its saved
    /// text back, so earlier arrows never pile up. Columns without a text header are skipped.
    /// </summary>
    private static void PintarEncabezados(
        DataGrid grid,
        Dictionary<DataGridColumn, string> textos,
        string col, bool asc)
    {
        foreach (var c in grid.Columns)
            if (textos.TryGetValue(c, out var t))
                c.Header = c.Tag as string == col ? t + (asc ? " ↑" : " ↓") : t;
    }

    private void OnPreviewKeyDown(object? sender, KeyEventArgs e)
    {
        // Solo actuar si el diálogo está abierto
        if (e.Key != Key.Escape) return;
        // Escape with no open dialog is left unhandled so it keeps its normal effect.
        if (DataContext is not StockBajoMinimoViewModel vm || !vm.Dialogo.Abierto) return;

        // On a confirmation, Escape means No; on an informational message it only closes it.
        if (vm.Dialogo.EsConfirmacion)
            vm.Dialogo.NoCommand.Execute(null);        // ESC = cancelar
        else
            vm.Dialogo.SiCommand.Execute(null);        // ESC = aceptar (diálogo informativo)

        // Marks the key as consumed so Escape does not reach other controls.
        e.Handled = true;
    }
}
