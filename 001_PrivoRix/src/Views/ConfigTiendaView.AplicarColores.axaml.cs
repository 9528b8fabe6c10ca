/*
 * Applies the view model's table colors once, on the first attach to the visual tree where the
 * DataContext is a ConfigTiendaViewModel.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ConfigTiendaView : UserControl
    {
        private bool _coloresAplicados;

        public ConfigTiendaView()
        {
            InitializeComponent();
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            if (_coloresAplicados)
            {
                base.OnAttachedToVisualTree(e);
                return;
            }
            try
            {
                if (DataContext is ConfigTiendaViewModel vm)
                {
                    // The flag is set before the call, so a throw resets it and the next attach
                    // tries again.
                    _coloresAplicados = true;
                    vm.AplicarColoresDesdeTabla();
                }
            }
            catch
            {
                _coloresAplicados = false;
            }
            // The base handler runs whether or not colors were applied.
            base.OnAttachedToVisualTree(e);
        }
    }
}
