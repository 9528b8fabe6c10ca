/*
 * Code-behind that hands a row object, when it is a Ficha, to the view model's Abrir method.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;
using static PrivoRix.Services.Postulantes;

namespace PrivoRix.Views;

public partial class PostulantesView : UserControl
{
    private void Abrir_Doble(object? fila)
    {
        // Silently does nothing if the row is not a Ficha or DataContext is not a
        // PostulantesViewModel.
        if (fila is Ficha f && DataContext is PostulantesViewModel vm) vm.Abrir(f);
    }
}
