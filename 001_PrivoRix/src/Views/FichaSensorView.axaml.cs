using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class FichaSensorView : UserControl
{
    public FichaSensorView()
    {
        InitializeComponent();
        // Handlers are attached once per instance, but the context handler runs on every
        // DataContext change, so each new view model gets its own margin subscription.
        DataContextChanged += AlCambiarContexto;
        KeyDown += AlPulsarTecla;
    }

    /// <summary>Al pasar a pantalla completa el marco pierde su margen; al volver, lo recupera.</summary>
    private void AlCambiarContexto(object? sender, EventArgs e)
    {
        if (DataContext is FichaSensorViewModel vm)
        {
            vm.PropertyChanged += (_, ev) =>
            {
                // The property name is matched as a literal string, so renaming Grande in the view
                // model silently stops margin updates.
                if (ev.PropertyName == "Grande")
                {
                    var marco = this.FindControl<Border>("Marco");
                    // A missing Marco is ignored; otherwise margin is 0 when Grande, else 40
                    // horizontal, 30 vertical.
                    if (marco != null)
                        marco.Margin = vm.Grande ? new Thickness(0) : new Thickness(40, 30);
                }
            };
        }
    }

    /// <summary>Esc cierra la ficha si está abierta.</summary>
    private void AlPulsarTecla(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            // When the sheet is closed, Escape stays unhandled and bubbles to parent controls.
            if (DataContext is FichaSensorViewModel vm && vm.Abierta)
            {
                vm.CerrarCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
