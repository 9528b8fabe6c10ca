using System;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;
using PrivoRix.Theme;

namespace PrivoRix.Views;

public partial class UnidadesPane : UserControl
{
    public UnidadesPane()
    {
        // InitializeComponent must run first because it creates Tabla, which the handler below
        // subscribes to.
        InitializeComponent();

        // Double-click to edit
        Tabla.DoubleTapped += (_, _) => EditarFila(Tabla.SelectedItem);
    }

    private void EditarFila(object fila)
    {
        // Does nothing when no row is selected, the row isn't a CatRow, or the DataContext isn't a
        // CategoriasViewModel.
        if (fila is CatRow r && DataContext is CategoriasViewModel vm)
            vm.EditarUnidad(r);
    }
}
