/*
 * Wires an invoice-tray view to its view model. Row details in the grid follow each row's Abierta
 * flag, both when a row loads and whenever the view model raises DetallesAvisosCambiaron. Dragging
 * files over the view shows a drop zone, and dropped files that have local paths are passed to
 * CargarArchivos. A single click handler picks the view-model action from the button's Tag type
 * and style classes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class BandejaFacturasView : UserControl
{
    public BandejaFacturasView()
    {
        InitializeComponent();
        var grilla = this.FindControl<Avalonia.Controls.DataGrid>("GrillaFacturas")!;
        var zona = this.FindControl<Border>("ZonaDrop")!;

        // Visibility is reset on every row load, so reused rows do not keep stale details; a row
        // whose DataContext is not a FilaAvisoVM gets hidden details.
        grilla.LoadingRow += (_, e) =>
        {
            var row = e.Row;
            var fb = e.Row.DataContext as FilaAvisoVM;
            row.AreDetailsVisible = fb?.Abierta == true;
        };

        // Only rows currently present in the visual tree are updated here; rows created later take
        // their state from LoadingRow.
        void ExpandirFichasAbiertas()
        {
            foreach (var row in grilla.GetVisualDescendants().OfType<Avalonia.Controls.DataGridRow>())
            {
                var fb = row.DataContext as FilaAvisoVM;
                row.AreDetailsVisible = fb?.Abierta == true;
            }
        }

        DataContextChanged += (_, _) =>
        {
            var vm = DataContext as BandejaFacturasViewModel;
            if (vm != null) vm.DetallesAvisosCambiaron += ExpandirFichasAbiertas;
        };

        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            // Only file payloads are accepted; anything else gets no drop effect and keeps the
            // zone hidden.
            var ok = e.DataTransfer.Contains(DataFormat.File);
            e.DragEffects = ok ? DragDropEffects.Copy : DragDropEffects.None;
            zona.IsVisible = ok;
        });

        AddHandler(DragDrop.DragLeaveEvent, (_, e) =>
        {
            zona.IsVisible = false;
        });

        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            zona.IsVisible = false;
            var rutas = new System.Collections.Generic.List<string>();
            // Items without a local path are skipped, and if none remain the view model is not
            // called.
            foreach (var it in e.DataTransfer.TryGetFiles() ?? System.Array.Empty<IStorageItem>())
            {
                var ruta = it.TryGetLocalPath();
                if (!string.IsNullOrEmpty(ruta)) rutas.Add(ruta!);
            }
            if (rutas.Count == 0) return;
            if (DataContext is BandejaFacturasViewModel vm)
                await vm.CargarArchivos(rutas.ToList());
        });
    }

    private async void Ficha_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is BandejaFacturasViewModel vmLinea &&
            e.Source is Button bLinea &&
            bLinea.Tag is LineaBandejaVM linea && bLinea.Classes.Contains("linea"))
        {
            e.Handled = true;
            await vmLinea.CambiarInventariable(linea);
            return;
        }

        if (DataContext is BandejaFacturasViewModel vmAprobar &&
            e.Source is Button bAprobar &&
            bAprobar.Tag is FichaBandejaVM fichaAprobar && bAprobar.Classes.Contains("aprobar-una"))
        {
            e.Handled = true;
            await vmAprobar.AprobarUna(fichaAprobar);
            return;
        }

        // A remaining button needs a FichaBandejaVM tag and the "quitar" class; "pedir" then asks
        // the supplier synchronously, "visar" validates, and any other case discards.
        if (e.Source is not Button b) return;
        if (b.Tag is not FichaBandejaVM ficha || !b.Classes.Contains("quitar")) return;
        if (DataContext is not BandejaFacturasViewModel vm) return;
        e.Handled = true;
        if (b.Classes.Contains("pedir"))
        {
            vm.PedirAlProveedor(ficha);
            return;
        }
        if (b.Classes.Contains("visar"))
            await vm.Visar(ficha);
        else
            await vm.Descartar(ficha);
    }

}
