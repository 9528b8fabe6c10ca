/*
 * Catches button clicks bubbling up from the view's children and, for a button with class
 * re-minimo whose Tag is a suggestion row, calls UsarComoMinimo on the view model.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views;

public partial class InventarioPlantaView : UserControl
{
    public InventarioPlantaView()
    {
        InitializeComponent();

        // El botón "re-minimo" de cada ⚡ sugerencia lo maneja este handler:
        // llama a ViewModel.UsarComoMinimo(fila).
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not global::Avalonia.Visual visual) return;
            if (DataContext is not InventarioPlantaViewModel vm) return;
            // The source may be a visual inside the button, so the nearest Button among it and its
            // ancestors is used.
            var btn = visual.GetSelfAndVisualAncestors()
                .OfType<Button>()
                .FirstOrDefault();
            if (btn is null) return;
            if (btn.Tag is SugerenciaReposicionRow row && btn.Classes.Contains("re-minimo"))
            {
                vm.UsarComoMinimo(row);
                // Stops the click from bubbling further.
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }
}
