using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Crear y consultar despachos. Las ventanas modales (confirmar, listo,
/// generar, ficha, perfiles, borrador) se cierran de arriba abajo, y las
/// filas de las tablas delegan su acción en el VM.
/// </summary>
public partial class DespachosView : UserControl
{
    /// <summary>Cierra el modal de arriba. Devuelve false si no había
    /// ninguno abierto.</summary>
    private bool PreviewKeyDown()
    {
        // Without a DespachosViewModel nothing is closed and false is returned, the same as having
        // no modal open.
        if (DataContext is not DespachosViewModel vm) return false;
        // The order of these checks sets which modal counts as topmost: only the first open one is
        // closed per call, so a second key press is needed to close the next one down.
        if (vm.ConfirmarAbierto) vm.CancelarConfirmarCommand.Execute(null);
        else if (vm.ListoAbierto) vm.CerrarListoCommand.Execute(null);
        else if (vm.GenerarAbierto) vm.CancelarGenerarCommand.Execute(null);
        else if (vm.FichaAbierta) vm.CerrarFichaCommand.Execute(null);
        else if (vm.PerfilesAbierto) vm.CerrarPerfilesCommand.Execute(null);
        else if (vm.BorradorAbierto) vm.CerrarBorradorCommand.Execute(null);
        else return false;
        return true;
    }

    /// <summary>Alterna la línea de despacho de la fila.</summary>
    private void AlternarFila(object? fila)
    {
        // Rows of any other type, or a null row, are ignored without error.
        if (DataContext is DespachosViewModel vm && fila is LineaDespachoRow l)
            vm.Alternar(l);
    }

    /// <summary>Abrir la ficha de un despacho desde su fila.</summary>
    private void AbrirFichaFila(object? fila)
    {
        if (DataContext is DespachosViewModel vm && fila is DespachoRow r)
            vm.AbrirFicha(r);
    }

    /// <summary>Marcar/desmarcar como entregado un pedido de la ficha
    /// abierta.</summary>
    private void AlternarEntregaFila(object? fila)
    {
        // Only ContenidoDespachoRow rows from the open ficha are passed on; anything else is
        // ignored.
        if (DataContext is DespachosViewModel vm && fila is ContenidoDespachoRow c)
            vm.AlternarEntrega(c);
    }
}
