/*
 * Code-behind for a user control that passes local file paths to its BandejaFacturasViewModel. The
 * paths come either from a multi-select PDF/XML file picker or from files dropped on the
 * ZonaSoltar area, whose border colour shows when a drag is hovering. When the DataContext becomes
 * that view model, the view gives it a delegate that writes text to the window's clipboard. The
 * remaining buttons call view model members directly.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PrivoRix.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class BandejaFacturasView : UserControl
    {
        /// <summary>
        /// Static, so every instance of this view shares one action; a double tap on the background
        /// invokes it with the tapped view and does nothing while it is null.
        /// </summary>
        private static Action<object>? accionDobleToque;

        private async void BtnAbrir_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                var top = TopLevel.GetTopLevel(this);
                // Without a top level or storage provider, such as when the control is not
                // attached, the picker cannot open, so the click is ignored.
                if (top?.StorageProvider == null) return;

                var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title             = "Abrir archivo(s)",
                    AllowMultiple     = true,
                    FileTypeFilter    = new[] { new FilePickerFileType("PDF y XML") { Patterns = new[] { "*.pdf", "*.xml" } } },
                });

                if (files == null || files.Count == 0) return;

                var vm  = DataContext as BandejaFacturasViewModel;
                // OfType<string> drops files whose TryGetLocalPath returned null; if none remain,
                // or DataContext is another type, nothing is processed.
                var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
                if (paths.Count == 0) return;

                vm?.ProcesarArchivos(paths);
            }
            catch (Exception ex)
            {
                // Registrar el error si el selector falla (ej: backend no disponible)
                System.Diagnostics.Debug.WriteLine($"BandejaFacturas - error en dPicker: {ex.Message}");
            }
        }

        private void AlCambiarDataContext(object? sender, EventArgs e)
        {
            if (DataContext is BandejaFacturasViewModel vm)
            {
                // The clipboard is looked up each time the delegate runs, so a copy made while the
                // view is detached is silently skipped.
                vm.CopiarTexto = async texto =>
                {
                    var portapapeles = TopLevel.GetTopLevel(this)?.Clipboard;
                    if (portapapeles != null)
                        await portapapeles.SetTextAsync(texto);
                };
            }
        }

        private void BtnCarpetaPDFs_Click(object? sender, RoutedEventArgs e)
        {
            var vm = DataContext as BandejaFacturasViewModel;
            if (vm != null) vm.CarpetaPDFs = "";
        }

        private void BtnRefrescar_Click(object? sender, RoutedEventArgs e)
        {
            var vm = DataContext as BandejaFacturasViewModel;
            vm?.Refrescar();
        }

        private void ZonaSoltar_DragEnter(object? sender, DragEventArgs e)
        {
            if (ZonaSoltar != null)
                ZonaSoltar.BorderBrush = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#FFBBFFBB"));
        }

        private void ZonaSoltar_DragLeave(object? sender, DragEventArgs e)
        {
            if (ZonaSoltar != null)
                ZonaSoltar.BorderBrush = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#FF444444"));
        }

        private async void ZonaSoltar_Drop(object? sender, DragEventArgs e)
        {
            // Restores the same idle colour that DragLeave sets, so the hover highlight ends with
            // the drop.
            if (ZonaSoltar != null)
                ZonaSoltar.BorderBrush = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#FF444444"));

            // Only drags carrying files are handled; any other data just resets the border.
            if (e.Data.GetDataFormats().Contains(DataFormats.Files))
            {
                var files = e.Data.GetFiles();
                var paths = new List<string>();
                foreach (var f in files)
                {
                    var p = f.TryGetLocalPath();
                    if (p != null) paths.Add(p);
                }
                if (paths.Count > 0 && DataContext is BandejaFacturasViewModel vm)
                    vm.ProcesarArchivos(paths);
            }
        }

        private void BackButton_Click(object? sender, RoutedEventArgs e)
        {
            if (DataContext is BandejaFacturasViewModel vm) vm.AlPresionarVolver();
        }

        private void BackgroundImage_DoubleTapped(object? sender, TappedEventArgs e)
        {
            accionDobleToque?.Invoke(this);
        }
    }
}
