/*
 * Hands the inventory audit view model two callbacks whenever the data context changes: one opens
 * an Excel file picker and returns a local path, the other scrolls the grid to a matching product.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PrivoRix.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoRix.Views;

public partial class AuditoriaInventarioView : UserControl
{
    public AuditoriaInventarioView()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is AuditoriaInventarioViewModel vm)
            vm.SelectFileRequested = AbrirExcelAsync;

        if (DataContext is AuditoriaInventarioViewModel vm2)
            vm2.ScrollRequested = nombre =>
            {
                // Posting to the UI thread lets the callback be called from any thread; the search
                // then runs against the grid's items as they are at that time.
                Dispatcher.UIThread.Post(() =>
                {
                    var items = ItemsGrid.ItemsSource as System.Collections.Generic.IEnumerable<Models.ItemInventario>;
                    List<Models.ItemInventario>? lista = items as List<Models.ItemInventario>
                        ?? items?.ToList();
                    // Case-insensitive substring match, first hit only; for example, "tor" finds
                    // "Tornillo". With no match there is no scroll.
                    var item = lista?.FirstOrDefault(i =>
                        i.Producto.Contains(nombre, StringComparison.OrdinalIgnoreCase));
                    if (item != null)
                        ItemsGrid.ScrollIntoView(item, ItemsGrid.Columns[0]);
                });
            };
    }

    private async Task<string?> AbrirExcelAsync()
    {
        var window = TopLevel.GetTopLevel(this) as Window;
        // Without a hosting window there is no storage provider, so the caller gets null.
        if (window == null) return null;

        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Seleccionar Excel — CÓDIGO A COMPLETAR",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Excel") { Patterns = new[] { "*.xlsx", "*.xls" } }
            }
        });

        // An empty selection gives null.
        return files.FirstOrDefault()?.Path.LocalPath;
    }
}
