using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Code-behind de MejoraContinuaView.
//
// Los botones y toggles de fila viven en las plantillas de las tablas.
// Interceptamos el Click con AddHandler a nivel de vista y comprobamos
// qué hubo debajo del puntero mediante el árbol visual.
public partial class MejoraContinuaView : UserControl
{
    public MejoraContinuaView()
    {
        InitializeComponent();

        // ✕, toggles de acción y botones de fila (editar/mover/
        // abrir área/repetir) viven todos en las plantillas de las 3
        // tablas. Un único AddHandler en la vista lo intercepta todo,
        // comprobando qué quedó debajo del puntero con el árbol visual.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual visual || DataContext is not MejoraContinuaViewModel vm)
            {
                return;
            }
            // The source comes first, then its ancestors, so FirstOrDefault below picks the
            // innermost control of each type.
            var controls = visual.GetSelfAndVisualAncestors().OfType<Control>().ToList();

            // CheckBox derives from Button, so it must be matched before the Button lookup or a
            // toggle would fall into the switch. By Click time IsChecked already holds the new
            // state; null counts as unchecked.
            var chk = controls.OfType<CheckBox>().FirstOrDefault();
            if (chk is not null && chk.Tag is Accion5sRow hecha && chk.Classes.Contains("mc-hecha"))
            {
                vm.MarcarAccion(hecha, chk.IsChecked == true);
                e.Handled = true;
                return;
            }

            var btn = controls.OfType<Button>().FirstOrDefault();
            switch (btn?.Tag)
            {
                // Several buttons share the same row type as Tag; only the class tells them apart,
                // and the first matching case wins.
                case SmedPasoRow paso when btn.Classes.Contains("mc-paso"):
                    vm.EditarPaso(paso);
                    break;
                case SmedPasoRow paso when btn.Classes.Contains("mc-subir"):
                    // -1 moves the step up, 1 moves it down.
                    vm.MoverPaso(paso, -1);
                    break;
                case SmedPasoRow paso when btn.Classes.Contains("mc-bajar"):
                    vm.MoverPaso(paso, 1);
                    break;
                case Area5sRow area when btn.Classes.Contains("mc-area"):
                    vm.AbrirArea(area);
                    break;
                case Area5sRow area when btn.Classes.Contains("mc-repetir"):
                    vm.NuevaDelArea(area);
                    break;
                case Accion5sRow accion when btn.Classes.Contains("mc-quitar-acc"):
                    vm.QuitarAccion(accion);
                    break;
                // Clicks from buttons without a matching Tag and class stay unhandled, so they
                // keep bubbling to other handlers.
                default:
                    return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Doble click: abrir la fila seleccionada en el panel para editarla.
        var tablaPasos = this.FindControl<DataGrid>("TablaPasos");
        if (tablaPasos is not null)
        {
            tablaPasos.DoubleTapped += (_, _) =>
            {
                // This acts on the selected row, not on what was double-clicked, so
                // double-clicking elsewhere in the grid reopens the current selection.
                if (tablaPasos.SelectedItem is SmedPasoRow paso && DataContext is MejoraContinuaViewModel vm)
                {
                    vm.EditarPaso(paso);
                }
            };
        }
        var tablaAreas = this.FindControl<DataGrid>("TablaAreas");
        if (tablaAreas is not null)
        {
            tablaAreas.DoubleTapped += (_, _) =>
            {
                if (tablaAreas.SelectedItem is Area5sRow area && DataContext is MejoraContinuaViewModel vm)
                {
                    vm.AbrirArea(area);
                }
            };
        }
        var tablaHistorial = this.FindControl<DataGrid>("TablaHistorial5s");
        if (tablaHistorial is not null)
        {
            tablaHistorial.DoubleTapped += (_, _) =>
            {
                if (tablaHistorial.SelectedItem is Historial5sRow row && DataContext is MejoraContinuaViewModel vm)
                {
                    vm.AbrirDelHistorial(row);
                }
            };
        }

        // Esc → cierra el paso abierto o, si no hay, la auditoría abierta.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not MejoraContinuaViewModel vm)
            {
                return;
            }
            // An open step takes precedence, so each press closes only one panel.
            if (vm.PasoAbierto)
            {
                vm.CerrarPasoCommand.Execute(null);
            }
            else if (vm.AudAbierta)
            {
                vm.CerrarAuditoriaCommand.Execute(null);
            }
            else
            {
                // With nothing open, Escape stays unhandled and reaches ancestors.
                return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
