/*
 * Lets the user add PDF files to the inbox view model in two ways: by dropping them onto the view,
 * or by choosing one in a file dialog that opens in the inbox folder. It can also open that folder
 * in the system file manager. The constructor wires the drag-and-drop handlers, which show a drop
 * zone while files hover. It also keeps each grid row's details pane matched to its item's Abierta
 * flag, both when rows load and when the view resizes. Every accepted path goes to
 * BandejaVM.IngestarPdf.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System;
using System.IO;
using System.Linq;
using Avalonia.Media;


namespace PrivoRix.Views;

/// <summary>
/// Vista "Bandeja" o "Facturas": muestra listado de archivos y PDF actual.
/// </summary>
public partial class BandejaFacturasView : UserControl
{
    public BandejaFacturasView()
    {
        // Con XAML compilado, esta línera es obligatoria:
        InitializeComponent();

        // The null-forgiving operator only silences warnings; if either named control is missing
        // from the XAML, the handlers below fail with a null reference.
        var grilla = this.FindControl<DataGrid>("GridAvisos")!;
        var zona = this.FindControl<Border>("DropZone")!;

        // Details show only when the row's item is a FilaAvisoVM whose Abierta is true; any other
        // item hides them.
        grilla.LoadingRow += (_, e) =>
            e.Row.AreDetailsVisible = e.Row.DataContext is FilaAvisoVM fila && fila.Abierta;

        // Applies the same rule as LoadingRow to rows already on screen, found by walking the
        // visual tree; it is called only on SizeChanged.
        void ActualizarDetallesFilas()
        {
            foreach (var row in grilla.GetVisualDescendants().OfType<DataGridRow>())
            {
                row.AreDetailsVisible = row.DataContext is FilaAvisoVM fila && fila.Abierta;
            }
        }

        // Configuración de Drag & Drop de archivos
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            var tieneArchivos = e.DataTransfer.Contains(DataFormat.File);
            e.DragEffects = tieneArchivos ? DragDropEffects.Copy : DragDropEffects.None;
            // The drop zone is visible only while the drag carries files; DragLeave and Drop both
            // hide it again.
            zona.IsVisible = tieneArchivos;
        });

        AddHandler(DragDrop.DragLeaveEvent, (_, _) => zona.IsVisible = false);

        AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            zona.IsVisible = false;

            try
            {
                if (DataContext is not BandejaVM vm) return;

                // A null result is treated as an empty list, and OfType drops folders so only
                // files are considered.
                var items = e.DataTransfer.TryGetFiles() ?? Enumerable.Empty<IStorageItem>();

                foreach (var item in items.OfType<IStorageFile>())
                {
                    var path = item.TryGetLocalPath();
                    if (string.IsNullOrWhiteSpace(path))
                        continue;

                    // Lower-casing makes the check case-insensitive, so "Factura.PDF" is accepted;
                    // other extensions are skipped silently.
                    var ext = Path.GetExtension(path).ToLowerInvariant();
                    if (ext == ".pdf")
                        vm.IngestarPdf(path);
                }
            }
            catch
            {
            }

            // Reached after the loop or after an exception; the early return when DataContext is
            // not a BandejaVM leaves the event unhandled.
            e.Handled = true;
        });

        AddHandler(TemplatedControl.SizeChangedEvent, (_, _) => ActualizarDetallesFilas());
    }

    private async void OnAbrirArchivoYAdjuntar(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not BandejaVM vm) return;

        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is null)
            return;

        // 🔹 En la práctica este usuario suele trabajar en bandeja; arrancamos ahí si existe.
        IStorageFolder? startFolder = null;
        // If creating or resolving the folder fails, startFolder stays null and the picker opens
        // at its own default location.
        try
        {
            var bandeja = OfflineQueue.DefaultBandeja();
            Directory.CreateDirectory(bandeja);
            startFolder = await topLevel.StorageProvider
                .TryGetFolderFromPathAsync(bandeja);
        }
        catch { /* si falla, no seteamos carpeta */ }

        // The All filter lets any file be chosen, which is why the extension is checked again
        // below.
        var options = new FilePickerOpenOptions
        {
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
            FilePickerFileTypes.Pdf,
            FilePickerFileTypes.All
        },
            Title = "Elegí un PDF",
            SuggestedStartLocation = startFolder // 👈 se abre en Bandeja si pudimos resolverla
        };

        var files = await topLevel.StorageProvider.OpenFilePickerAsync(options);
        var file = files.FirstOrDefault();
        if (file is null)
            return;

        var path = file.TryGetLocalPath();
        // Rejects picks that have no local path or whose file is not on disk.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        var ext = Path.GetExtension(path).ToLowerInvariant();

        // solo aceptamos PDF
        if (ext != ".pdf")
            return;

        // Solo adjuntamos lo que el usuario eligió.
        vm.IngestarPdf(path);
    }
    /// <summary>
    /// Creates the inbox folder first so there is always something to open; with UseShellExecute,
    /// starting a folder path opens it in the OS file manager, and any failure is reported in an
    /// alert over the owning window.
    /// </summary>
    private async void OnAbrirBandejaEnExplorador(object? sender, RoutedEventArgs e)
    {
        try
        {
            var dir = OfflineQueue.DefaultBandeja();
            Directory.CreateDirectory(dir);

            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = dir,
                UseShellExecute = true // que abra en el explorador del SO
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception ex)
        {
            await PrivoRix.Views.AlertWindow.ShowAsync(
                this.FindAncestorOfType<Window>(),
                "Bandeja",
                "No se pudo abrir la carpeta de la Bandeja.",
                "Detalle: " + ex.Message);
        }
    }
}
