/*
 * Sorting of the DataGrid is handled here, not by the grid: a header click sends the column's Tag
 * to the view model's Ordenar and the headers are repainted from its Orden and OrdenAsc, also when
 * the DataContext changes. Content clicks go to the nearest Button, which either opens invoices
 * for its row or launches the URL in its Tag.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteClientesInactivosView : UserControl
{
    public ReporteClientesInactivosView()
    {
        InitializeComponent();

        var tabla = this.FindControl<DataGrid>("Tabla")!;
        // Only columns whose header is a string are kept.
        var textos = tabla.Columns.Where(c => c.Header is string).ToDictionary(c => c, c => (string)c.Header!);
        tabla.Sorting += (_, e) =>
        {
            // Marked handled first so the grid never applies its own sort, even when the method
            // returns early.
            e.Handled = true;
            if (DataContext is not ReporteClientesInactivosViewModel vm || e.Column.Tag is not string key) return;
            vm.Ordenar(key);
            Pintar(tabla, textos, vm.Orden, vm.OrdenAsc);
        };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is ReporteClientesInactivosViewModel vm) Pintar(tabla, textos, vm.Orden, vm.OrdenAsc);
        };
    }

    private async void OnContentClick(object? sender, RoutedEventArgs e)
    {
        if (e.Source is not Visual v) return;
        // The click source may be text or an icon inside the button, so the search climbs from it,
        // nearest first.
        var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        if (btn == null) return;
        if (btn.Classes.Contains("ver-facturas"))
        {
            if (DataContext is ReporteClientesInactivosViewModel vm && btn.DataContext is ClienteInactivoRow row)
                vm.AbrirFacturas(row);
            return;
        }
        if (btn.Classes.Contains("abrir-url") && btn.Tag is string url)
        {
            var top = TopLevel.GetTopLevel(this);
            // Relative or malformed URLs are ignored, and launch errors are swallowed.
            if (top != null && Uri.TryCreate(url, UriKind.Absolute, out var uri))
                try { await top.Launcher.LaunchUriAsync(uri); } catch { }
        }
    }
}
