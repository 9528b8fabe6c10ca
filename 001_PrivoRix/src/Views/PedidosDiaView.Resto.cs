using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Lo que PedidosDiaView.axaml.cs usa y ninguna pieza tenía.</summary>
public partial class PedidosDiaView : UserControl
{
    /// <summary>
    /// Celda de cantidad de la columna de producto «indice»: la caja lleva su columna en Tag (la
    /// lee AlTeclear para moverse por la grilla) y solo se edita en las filas editables.
    /// </summary>
    private static Control Celda(int indice)
    {
        var caja = new TextBox { Tag = indice };
        caja.Classes.Add("celda");
        caja.Bind(TextBox.TextProperty, new Binding($"Celdas[{indice}].Texto"));
        caja.Bind(InputElement.IsEnabledProperty, new Binding(nameof(FilaPedidoDiaRow.Editable)));
        return caja;
    }

    // ✕ de una fila: la quita (o anula su orden pendiente al guardar).
    private void QuitarFila_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { Tag: FilaPedidoDiaRow fila } && DataContext is PedidosDiaViewModel vm)
            vm.QuitarFila(fila);
    }
}
