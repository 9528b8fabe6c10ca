/*
 * Builds the view after loading its markup, giving four result lists their own virtualizing panels
 * and moving keyboard focus to the detail modal whenever the view model reports that the detail
 * has opened.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;

namespace PrivoRix.Views
{
    public partial class RentabilidadOtView : UserControl
    {
        public RentabilidadOtView()
        {
            InitializeComponent();
            var virt = (Avalonia.Controls.VirtualizingStackPanel)Resources["Virt"]!;
            // Each template call builds a new panel, so no panel instance is shared between lists;
            // only the Orientation of the "Virt" resource is copied.
            ResultsPanelV.ItemsPanel    = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new Avalonia.Controls.VirtualizingStackPanel { Orientation = virt.Orientation });
            ResultsPanelGV.ItemsPanel   = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new Avalonia.Controls.VirtualizingStackPanel { Orientation = virt.Orientation });
            ResultsPanelFab.ItemsPanel  = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new Avalonia.Controls.VirtualizingStackPanel { Orientation = virt.Orientation });
            ResultsPanelFabV.ItemsPanel = new Avalonia.Controls.Templates.FuncTemplate<Panel?>(() => new Avalonia.Controls.VirtualizingStackPanel { Orientation = virt.Orientation });

            // A handler is attached to whichever view model becomes the DataContext.
            DataContextChanged += (_, _) =>
            {
                if (DataContext is PrivoRix.ViewModels.RentabilidadOtViewModel vm)
                {
                    vm.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName == nameof(vm.DetalleAbierto) && vm.DetalleAbierto)
                            Dispatcher.UIThread.Post(() => ModalDetalle.Focus());
                    };
                }
            };
        }
    }
}
