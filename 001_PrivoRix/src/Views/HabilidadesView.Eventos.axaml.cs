using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class HabilidadesView : UserControl
{
    public HabilidadesView()
    {
        InitializeComponent();

        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not HabilidadesViewModel vm) return;
            // The click source can be content inside the button, so walk up to the nearest Button.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch (btn?.Tag)
            {
                // Tag type and class must both match; any other button returns unhandled and keeps
                // bubbling.
                case CeldaMatrizRow cel when btn.Classes.Contains("hb-celda"):
                    vm.EditarCelda(cel);
                    break;
                case TurnoRow tur when btn.Classes.Contains("hb-turno"):
                    vm.EditarTurno(tur);
                    break;
                case ColorTurnoRow col when btn.Classes.Contains("hb-color"):
                    vm.ElegirColor(col);
                    break;
                default:
                    return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Empalme de scrolls: la matriz es de dos direcciones y el encabezado
        // (horas) y los nombres (personas) deben acompañar sin barras propias.
        // Cada scroll solo aplica su componente, así un viewer vertical (5 filas)
        // no recorta las colas horizontales del resto.
        if (this.FindControl<ScrollViewer>("HbCeldas") is { } celdas
            && this.FindControl<ScrollViewer>("HbEncabezado") is { } enc
            && this.FindControl<ScrollViewer>("HbNombres") is { } nombres)
        {
            // Guard against feedback: writing one viewer's Offset raises its own ScrollChanged,
            // which would write back into the others and loop.
            bool moviendo = false;
            celdas.ScrollChanged += (_, _) =>
            {
                if (moviendo) return;
                moviendo = true;
                enc.Offset = new Avalonia.Vector(celdas.Offset.X, 0);
                nombres.Offset = new Avalonia.Vector(0, celdas.Offset.Y);
                moviendo = false;
            };
            nombres.ScrollChanged += (_, _) =>
            {
                if (moviendo) return;
                moviendo = true;
                // Keeps the matrix's own X so the name column only drives the vertical position.
                celdas.Offset = new Avalonia.Vector(celdas.Offset.X, nombres.Offset.Y);
                moviendo = false;
            };
            enc.ScrollChanged += (_, _) =>
            {
                if (moviendo) return;
                moviendo = true;
                celdas.Offset = new Avalonia.Vector(enc.Offset.X, celdas.Offset.Y);
                moviendo = false;
            };
        }

        if (this.FindControl<DataGrid>("TablaTurnos") is { } tt)
            tt.DoubleTapped += (_, _) =>
            {
                // Acts on the selected row; a double-tap with no TurnoRow selected does nothing.
                if (tt.SelectedItem is TurnoRow tr && DataContext is HabilidadesViewModel vm)
                    vm.EditarTurno(tr);
            };

        // Escape cierra el popup (La Competencia en el turno). No se confía
        // al popup: cerrarlo también deja inutilizado el DataGrid por debajo.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not HabilidadesViewModel vm) return;
            // The cell editor takes priority when both are open, so one Escape closes only one,
            // and Escape stays unhandled when neither is open.
            if (vm.CeldaAbierta) vm.CerrarCeldaCommand.Execute(null);
            else if (vm.TurnoAbierto) vm.CerrarTurnoCommand.Execute(null);
            else return;
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
