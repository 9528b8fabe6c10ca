/*
 * Code-behind for a user control that passes contract template rows to the view model's
 * EditarPlantilla, either from a button click or from an object handed to EditarFila.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ContratosView : UserControl
{
    private static Action<object>? accionEditar;

    public ContratosView() => InitializeComponent();

    private void OnEditarClick(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        // The click does nothing unless the button is bound to a row and the control to a
        // ContratosViewModel.
        if (sender is Button boton && boton.DataContext is PlantillaContratoFila fila && DataContext is ContratosViewModel vm)
            vm.EditarPlantilla(fila);
    }

    private void EditarFila(object fila)
    {
        // Any other object, or a missing view model, is ignored.
        if (fila is PlantillaContratoFila plantilla && DataContext is ContratosViewModel vm)
            vm.EditarPlantilla(plantilla);
    }
}
