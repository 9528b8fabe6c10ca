/*
 * Keyboard, slider and numeric-box events hand work back to the view model, either acting on the
 * first search result or re-running the visit filter over the current search list.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class GeoClientesView : UserControl
{
    public GeoClientesView() => InitializeComponent();

    private void OnFilterKeyDown(object? sender, KeyEventArgs e)
    {
        // Enter acts only when the search list is non-empty, passing its first item; the cast
        // expects the DataContext to be a GeoClientesViewModel.
        if (e.Key == Key.Enter && ((ViewModels.GeoClientesViewModel)DataContext!).VisitasSearch.Count > 0)
            ((ViewModels.GeoClientesViewModel)DataContext!).DescargarYRutaTarea(((ViewModels.GeoClientesViewModel)DataContext!).VisitasSearch[0]);
    }

    private void OnSliderPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // Property changes other than Value are ignored.
        if (e.Property.Name != "Value") return;
        if (DataContext is GeoClientesViewModel vm)
        {
            vm.FiltrarVisitas(vm.VisitasSearch);
        }
    }

    private void OnNumericLostFocus(object? sender, RoutedEventArgs e)
    {
        if (DataContext is GeoClientesViewModel vm)
        {
            // Filtering runs once the box loses focus.
            vm.FiltrarVisitas(vm.VisitasSearch);
        }
    }
}
