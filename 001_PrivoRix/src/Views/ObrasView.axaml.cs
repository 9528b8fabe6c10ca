/*
 * Code-behind for a view bound to ObrasViewModel. Keyboard handlers turn Enter and Escape into
 * view-model commands, and file-picker code reads each chosen file fully into a byte array paired
 * with its name. Every handler checks DataContext when it runs and does nothing unless it is an
 * ObrasViewModel. AlCargar and AlObrirPanelEp attach behaviour to the current view model: one
 * refocuses the client search when the client panel opens, the other gives the view model a
 * delegate that opens a document picker. ElegirMovimiento forwards a named ListBox's selection to
 * a callback.
 */
using System.Collections.Generic;
using System.IO;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ObrasView : UserControl
{
    private void UbicacionEnter(object? sender, KeyEventArgs e)
    {
        // Only Enter starts the map search; other keys pass through untouched.
        if (e.Key != Key.Enter)
        {
            return;
        }
        if (DataContext is ObrasViewModel vm)
        {
            vm.GBuscarEnMapaCommand.Execute(null);
            // Marking the key handled keeps the Enter from reaching other handlers.
            e.Handled = true;
        }
    }

    private void AlCargar(object? sender, System.EventArgs e)
    {
        if (DataContext is not ObrasViewModel vmC)
        {
            return;
        }
        vmC.PropertyChanged += (_, e) =>
        {
            // Reacts only when ClienteAbierto becomes true, not when the client panel closes.
            if (e.PropertyName == nameof(ObrasViewModel.ClienteAbierto)
                && vmC.ClienteAbierto)
            {
                // Posting at Background priority runs EnfocarBuscarCliente after higher-priority
                // dispatcher work, not inside the property-change notification itself.
                global::Avalonia.Threading.Dispatcher.UIThread.Post(
                    EnfocarBuscarCliente,
                    global::Avalonia.Threading.DispatcherPriority.Background);
            }
        };
    }

    private void FiltroClienteEnter(object? sender, KeyEventArgs e)
    {
        if (DataContext is not ObrasViewModel vm)
        {
            return;
        }
        // Enter picks a client only when exactly one result remains; with zero or two results the
        // key is left unhandled.
        if (e.Key == Key.Enter && vm.CResultados.Count == 1)
        {
            vm.ElegirClienteCommand.Execute(vm.CResultados[0]);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            vm.CerrarClienteCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void ElegirMovimiento(
        string nombre,
        System.Action<ObrasViewModel, SugerenciaMov> elegir)
    {
        // If no ListBox with this name exists, nothing is wired and selections are ignored.
        var lista = this.FindControl<ListBox>(nombre);
        if (lista == null)
        {
            return;
        }
        lista.SelectionChanged += (_, _) =>
        {
            // DataContext is read at selection time, so the callback gets whichever view model is
            // current then, not the one present when wiring happened.
            if (lista.SelectedItem is SugerenciaMov s
                && DataContext is ObrasViewModel vm)
            {
                elegir(vm, s);
            }
        };
    }

    private async System.Threading.Tasks.Task<List<(byte[] Datos, string Nombre)>?>
        EligeImagenes()
    {
        var listaFotos = new List<(byte[] Datos, string Nombre)>();
        var origen = TopLevel.GetTopLevel(this)?.StorageProvider;
        if (origen == null)
        {
            // Returns an empty list rather than null, so callers' Count > 0 check simply skips the
            // attach.
            return listaFotos;
        }
        var archivos = await origen.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Imágenes para el libro de obra (hasta 3)",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Imágenes") { Patterns = ["*.jpg", "*.jpeg", "*.png", "*.heic", "*.webp"] },
            ],
        });
        foreach (var arch in archivos)
        {
            // Each file is copied whole into memory and its stream disposed before the next file;
            // two 2 MB photos give two 2 MB arrays.
            await using var st = await arch.OpenReadAsync();
            using var ms = new MemoryStream();
            await st.CopyToAsync(ms);
            listaFotos.Add((ms.ToArray(), arch.Name));
        }
        return listaFotos;
    }

    /// <summary>
    /// The view model is captured before the picker is awaited, so photos go to that instance.
    /// </summary>
    private async void AdjuntarClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is ObrasViewModel vm)
        {
            var fotos = await EligeImagenes();
            // An empty selection never reaches AdjuntarFotos.
            if (fotos is { Count: > 0 })
            {
                vm.AdjuntarFotos(fotos);
            }
        }
    }

    private async void AdjuntarEdicionClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is ObrasViewModel vm)
        {
            var fotos = await EligeImagenes();
            if (fotos is { Count: > 0 })
            {
                vm.AdjuntarFotosEdicion(fotos);
            }
        }
    }

    // Los documentos del estado de pago (PDF o imágenes), varios a la vez.
    private void AlObrirPanelEp(object? sender, System.EventArgs e)
    {
        if (DataContext is not ObrasViewModel vm)
        {
            return;
        }
        // The view model calls this delegate later to obtain files; it reads them exactly as
        // EligeImagenes does, but the filter also admits PDF and XML.
        vm.ElegirArchivosEp = async () =>
        {
            var lista = new List<(byte[] Datos, string Nombre)>();
            var origen2 = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (origen2 == null)
            {
                return lista;
            }
            var archivos = await origen2.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Documentos del estado de pago",
                AllowMultiple = true,
                FileTypeFilter =
                [
                    new FilePickerFileType("PDF o imágenes")
                    {
                        Patterns = ["*.pdf", "*.jpg", "*.jpeg", "*.png", "*.heic", "*.webp", "*.xml"],
                    },
                ],
            });
            foreach (var arch in archivos)
            {
                await using var st = await arch.OpenReadAsync();
                using var ms = new MemoryStream();
                await st.CopyToAsync(ms);
                lista.Add((ms.ToArray(), arch.Name));
            }
            return lista;
        };
    }

    /// <summary>
    /// Escape closes only the first open panel in this order, starting with the confirmation dialog
    /// and ending with the ficha.
    /// </summary>
    private void AlPresionarTecla(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape
            || DataContext is not ObrasViewModel vm)
        {
            return;
        }
        if (vm.ConfirmarAbierto) { vm.CancelarConfirmarCommand.Execute(null); }
        else if (vm.EpCambioAbierto) { vm.CerrarCambioEstadoCommand.Execute(null); }
        else if (vm.DevAbierto) { vm.CerrarDevolucionCommand.Execute(null); }
        else if (vm.MatHistAbierto) { vm.CerrarMatHistCommand.Execute(null); }
        else if (vm.EpFichaAbierta) { vm.CerrarEpFichaCommand.Execute(null); }
        else if (vm.EdAvAbierto) { vm.CerrarEdAvCommand.Execute(null); }
        else if (vm.EdGaAbierto) { vm.CerrarEdGaCommand.Execute(null); }
        else if (vm.EdNoAbierto) { vm.CerrarEdNoCommand.Execute(null); }
        else if (vm.FactAbierto) { vm.CerrarFactCommand.Execute(null); }
        else if (vm.EpAccionAbierta) { vm.CerrarEpAccionCommand.Execute(null); }
        else if (vm.EpAbierto) { vm.CerrarEpCommand.Execute(null); }
        else if (vm.PartidaAbierta) { vm.CerrarPartidaCommand.Execute(null); }
        else if (vm.DatosAbierto) { vm.CerrarDatosCommand.Execute(null); }
        else if (vm.FichaAbierta) { vm.CerrarFichaCommand.Execute(null); }
        else { return; }
        // Reached only when a panel was closed; with none open the key is left unhandled.
        e.Handled = true;
    }
}
