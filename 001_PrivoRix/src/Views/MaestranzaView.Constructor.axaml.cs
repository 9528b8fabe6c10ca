/*
 * Makes a double-tap on the TablaMaestranza grid pass its selected order row to the view model's
 * AbrirFichaMaestranza.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MaestranzaView : UserControl
{
    public MaestranzaView()
    {
        InitializeComponent();
        var tabla = this.FindControl<DataGrid>("TablaMaestranza");
        tabla.DoubleTapped += (_, _) =>
        {
            // Nothing happens when no row is selected or the DataContext is not a
            // MaestranzaViewModel.
            if (tabla.SelectedItem is OrdenMaestranzaRow o
                && DataContext is MaestranzaViewModel vm)
            {
                vm.AbrirFichaMaestranza(o);
            }
        };
    }
}
