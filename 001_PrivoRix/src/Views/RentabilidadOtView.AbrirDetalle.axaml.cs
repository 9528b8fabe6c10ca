using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class RentabilidadOtView : UserControl
{
    public RentabilidadOtView()
    {
        InitializeComponent();

        // Capturar clicks en botones chev (DataGrid no permite string IDs en x:Name).
        // Tambien click en cualquier lugar de la fila -> abre detalle.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            if (DataContext is not RentabilidadOtViewModel vm) return;
            var visual = v.GetSelfAndVisualAncestors();
            // Si es un boton chev, abre detalle directamente
            var btn = visual.OfType<Button>().FirstOrDefault();
            if (btn is not null && btn.Classes.Contains("chev") && btn.Tag is RentLineaVm rl)
            {
                vm.AbrirDetalle(rl);
                return;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);

        TablaLineas.Tapped += (_, e) =>
        {
            if (e.Source is not Visual v) return;
            if (DataContext is not RentabilidadOtViewModel vm) return;
            // Si el click es en un Button, ignorar
            var chain = v.GetSelfAndVisualAncestors().ToList();
            // Button taps are handled by the Click handler above; ignoring them here keeps a chev
            // click from opening the detail twice.
            if (chain.OfType<Button>().Any()) return;
            // Buscar el RentLineaVm en el contexto del elemento tappeado
            var rl = chain.OfType<Control>()
                .Select(c => c.DataContext)
                .OfType<RentLineaVm>()
                .FirstOrDefault();
            // The nearest ancestor whose DataContext is a RentLineaVm gives the row's line; taps
            // where none is found do nothing.
            if (rl is not null) vm.AbrirDetalle(rl);
        };

        // Escape cierra el detalle.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // Escape is marked handled only while the detail is open, so otherwise it keeps
            // bubbling.
            if (DataContext is RentabilidadOtViewModel vm && vm.DetalleAbierto)
            {
                vm.CerrarDetalleCommand.Execute(null);
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);

        DataContextChanged += (_, _) =>
        {
            if (DataContext is not RentabilidadOtViewModel vm) return;
            vm.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(RentabilidadOtViewModel.DetalleAbierto) && vm.DetalleAbierto)
                {
                    // Posted so focus runs after this change notification finishes; only opening
                    // moves focus.
                    Dispatcher.UIThread.Post(() => ModalDetalle.Focus());
                }
            };
        };
    }
}
