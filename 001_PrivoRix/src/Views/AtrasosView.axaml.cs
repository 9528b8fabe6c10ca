/*
 * Ties the view model's work to visibility, resuming it when the view joins the visual tree and
 * stopping it when it leaves.
 */
using Avalonia;
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class AtrasosView : UserControl
    {
        /// <summary>
        /// Does nothing when DataContext is null or not an AtrasosViewModel.
        /// </summary>
        private void AlMostrar(object sender, VisualTreeAttachmentEventArgs e) => (DataContext as AtrasosViewModel)?.Reanudar();

        private void AlOcultar(object sender, VisualTreeAttachmentEventArgs e) => (DataContext as AtrasosViewModel)?.Detener();
    }
}
