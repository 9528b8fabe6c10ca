/*
 * Connects the units table to the categories view model: clicking a row edits that unit, and each
 * row's buttons either edit or toggle it, depending on the button's style class. Nothing happens
 * unless the DataContext is a CategoriasViewModel.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class UnidadesPane : UserControl
{
    public UnidadesPane()
    {
        InitializeComponent();

        // Al pinchar sobre una fila → editar.
        PrivoRix.Controls.ModalRegistro.AbrirAlPinchar(Tabla, fila =>
        {
            if (fila is CatRow r && DataContext is CategoriasViewModel vm)
                vm.EditarUnidad(r);
        });

        // Botones de acción por fila: declarados en XAML con clase de estilo.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual visual) return;
            // The click can come from a visual inside the button, so this walks up to the nearest
            // Button, starting with the source itself.
            var btn = visual.GetSelfAndVisualAncestors()
                            .OfType<Button>()
                            .FirstOrDefault();
            if (btn?.Tag is not CatRow r || DataContext is not CategoriasViewModel vm) return;

            // A button with neither class does nothing.
            if (btn.Classes.Contains("accion-editar")) vm.EditarUnidad(r);
            else if (btn.Classes.Contains("accion-toggle")) vm.ToggleUnidad(r);
        }, RoutingStrategies.Bubble);
    }
}
