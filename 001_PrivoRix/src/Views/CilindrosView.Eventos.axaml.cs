/*
 * Routes this view's input to the CilindrosViewModel. A bubbling click handler picks the action
 * from the clicked button's Tag type and class. A pointer handler opens a KPI. Enter in two search
 * boxes runs their commands, and Escape closes one overlay at a time. Each handler reads
 * DataContext when the event fires, so the view model may be assigned after construction.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using System.Linq;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>Minimalista: KPIs home + ficha flotante.</summary>
public partial class CilindrosView : UserControl
{
    public CilindrosView()
    {
        // Must run before the FindControl calls below, or the search boxes are not found and their
        // Enter handlers are never attached.
        InitializeComponent();

        AddHandler(Button.ClickEvent, (s, e) =>
        {
            if (e.Source is not Avalonia.Visual v || DataContext is not CilindrosViewModel vm) return;
            // Climbs from the clicked visual to the nearest Button, so a click on inner text or an
            // icon still resolves to it. The two pill cases share the CilPillMov Tag type, so only
            // the class decides between the garrafa filter and the movement filter.
            var b = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // Fila de la grilla
            if (b?.Tag is CilFila f && b.Classes.Contains("cil-ficha")) { vm.AbrirFicha(f); e.Handled = true; return; }
            // Home: cliente
            if (b?.Tag is CilResumenCliente rc && b.Classes.Contains("cil-ver-cliente")) { vm.VerCliente(rc); e.Handled = true; return; }
            // Home: gas
            if (b?.Tag is CilResumenGas rg && b.Classes.Contains("cil-ver-gas")) { vm.VerGas(rg); e.Handled = true; return; }
            // Pill «En garrafa» → filtra garrafas por tipo
            if (b?.Tag is CilPillMov pg && b.Classes.Contains("cil-pill-gar")) { vm.GarFiltrar(pg.Tipo); e.Handled = true; return; }
            // Pill de movimiento del home → filtra por tipo de movimiento
            if (b?.Tag is CilPillMov pm && b.Classes.Contains("cil-pill-mov")) { vm.MovFiltrarTipo(pm.Tipo); e.Handled = true; return; }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, false);

        // Click en un KPI: el Tag del borde "cil-kpi" indica qué mostrar.
        AddHandler(InputElement.PointerPressedEvent, (s, e) =>
        {
            if (e.Source is not Avalonia.Visual v || DataContext is not CilindrosViewModel vm) return;
            // Takes the nearest ancestor Border with class "cil-kpi", passing over any other
            // borders in between.
            var bd = v.GetSelfAndVisualAncestors().OfType<Border>()
                      .FirstOrDefault(x => x.Classes.Contains("cil-kpi"));
            // A missing or non-string Tag does nothing and leaves the event unhandled.
            if (bd?.Tag is string key) { vm.VerKpi(key); e.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, false);

        // Enter en cada caja de búsqueda ejecuta su comando.
        if (this.FindControl<TextBox>("CajaPistola") is { } cp)
            cp.KeyDown += (_, e) => {
                if (e.Key == Key.Enter && DataContext is CilindrosViewModel v)
                {
                    v.LeerCommand.Execute(null);
                    e.Handled = true;
                }
            };
        if (this.FindControl<TextBox>("CajaTraza") is { } ct)
            ct.KeyDown += (_, e) => {
                if (e.Key == Key.Enter && DataContext is CilindrosViewModel v)
                {
                    v.BuscarTrazaCommand.Execute(null);
                    e.Handled = true;
                }
            };

        // Escape cierra el aviso abierto.
        AddHandler(InputElement.KeyDownEvent, (s, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not CilindrosViewModel v) return;
            // Each Escape press closes only one overlay, in this priority order. The confirmation
            // closes before the others, and the ficha closes last. With nothing open, the method
            // returns without handling the key.
            if (v.ConfirmarTraspasoAbierto) v.ConfirmarTraspasoAbierto = false;
            else if (v.ImprimirAbierto)     v.ImprimirAbierto = false;
            else if (v.YaExisteAbierto)     v.YaExisteAbierto = false;
            else if (v.ClienteAbierto)      v.ClienteAbierto = false;
            else if (v.NuevosAbierto)       v.NuevosAbierto = false;
            else if (v.FichaAbierta)        v.FichaAbierta = false;
            else return;
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, false);
    }
}
