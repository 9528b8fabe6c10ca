using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Lo que arma el buscador flotante: las teclas antes que la caja, el foco al abrir y la fila marcada a la vista.</summary>
public partial class BuscadorProductos
{
    public BuscadorProductos()
    {
        InitializeComponent();
        DataContextChanged += Cambiar;
        // En túnel: las flechas, Enter y Esc llegan aquí antes de que la caja de texto las use.
        AddHandler(KeyDownEvent, Teclas, RoutingStrategies.Tunnel);
    }

    /// <summary>Al abrirse, el cursor va a la caja con el texto seleccionado, listo para escribir encima.</summary>
    private void Cambio(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(BuscadorProductosViewModel.Abierto) || _vm is not { Abierto: true }) return;
        // Se espera a que el velo sea visible: un control oculto no toma el foco.
        Dispatcher.UIThread.Post(() =>
        {
            if (this.FindControl<TextBox>("Busqueda") is not { } caja) return;
            caja.Focus();
            caja.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>Lleva la fila marcada a la parte visible de la lista.</summary>
    private void Asomar(BuscadorProductosViewModel vm)
    {
        if (vm.Indice < 0 || this.FindControl<ScrollViewer>("Lista")?.Content is not ItemsControl lista) return;
        lista.ContainerFromIndex(vm.Indice)?.BringIntoView();
    }

    private void Elegir(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: ProductoHallado p } && DataContext is BuscadorProductosViewModel vm)
            vm.Elegir(p);
    }
}
