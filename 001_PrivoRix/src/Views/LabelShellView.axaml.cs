/*
 * Lets the user choose the folder where labels are saved with the platform folder picker, opening
 * near the view model's current folder and handing the chosen local path back to the view model.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class LabelShellView : UserControl
    {
        public LabelShellView()
        {
            InitializeComponent();
        }

        private async void OnCambiarCarpetaClick(object? sender, RoutedEventArgs e)
        {
            // The handler quietly does nothing without the expected view model or a top-level
            // window to host the picker.
            if (DataContext is not LabelShellViewModel vm) return;
            var top = TopLevel.GetTopLevel(this);
            if (top == null) return;

            var sugerida = await top.StorageProvider.TryGetFolderFromPathAsync(vm.CarpetaCompleta);

            var espera = top.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title = "Carpeta donde se guardan las etiquetas",
                AllowMultiple = false,
                SuggestedStartLocation = sugerida
            });

            // A cancelled picker yields an empty list, and a folder with no local path yields
            // null, so the folder stays unchanged.
            var carpeta = (await espera).FirstOrDefault()?.TryGetLocalPath();
            if (carpeta != null)
                vm.UsarCarpeta(carpeta);
        }
    }
}
