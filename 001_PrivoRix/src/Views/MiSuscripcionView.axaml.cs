using Avalonia.Controls;
using Avalonia.Input;

namespace PrivoRix.Views;

public partial class MiSuscripcionView : UserControl
{
    public MiSuscripcionView()
    {
        InitializeComponent();
        // Esc cancela la confirmación abierta.
        PrivoRix.Controls.ModalRegistro.CerrarConEscape(this, Esc);
    }

    /// <summary>
    /// El confirmar inline (Dar de baja) se cancela con Escape — bajo la regla del
    /// proyecto: el teclado acelera, nunca es el único camino.
    /// </summary>
    private bool Esc()
    {
        // With no confirmation open, returning false leaves Escape to other handlers.
        if (DataContext is not ViewModels.MiSuscripcionViewModel vm || !vm.ConfirmarAbierto)
            return false;

        vm.CancelarConfirmarCommand.Execute(null);
        // True marks Escape as consumed by closing the confirmation.
        return true;
    }
}
