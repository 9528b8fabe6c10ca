using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class IndirectosView : UserControl
{
    public IndirectosView()
    {
        InitializeComponent();
        // Un concepto se abre con un clic para editarlo.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is Button { Tag: ViewModels.ConceptoIndirectoRow r } && DataContext is ViewModels.IndirectosViewModel vm)
            { vm.Editar(r); e.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }
}
