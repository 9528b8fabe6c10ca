/*
 * Double-tapping a row in the TablaCobros grid passes that row's FilaPrefacturacion to the view
 * model's Revisar method.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PrefacturacionServiciosView : UserControl
{
    public PrefacturacionServiciosView()
    {
        InitializeComponent();
        TablaCobros.DoubleTapped += (_, e) =>
        {
            if (DataContext is not PrefacturacionServiciosViewModel vm) return;
            // Taps on or inside a CheckBox are skipped, so toggling a checkbox never also triggers
            // Revisar.
            if (e.Source is Visual source && source.GetSelfAndVisualAncestors().OfType<CheckBox>().Any()) return;
            // Taps outside any DataGridRow, or on rows bound to other data, do nothing.
            if ((e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<DataGridRow>().FirstOrDefault()?.DataContext
                is FilaPrefacturacion fila)
            {
                vm.Revisar(fila);
            }
        };
    }
}
