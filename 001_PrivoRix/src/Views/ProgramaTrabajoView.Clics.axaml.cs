using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

/// Vista del tablero "Programa de trabajo".
/// Los botones de acción son dinámicos (se regeneran a cada pintado), así que en
/// lugar de engancharles un Click por cada uno, capto el click en la raíz (bubble)
/// y delego: identifico si el objetivo es un control con Tag (botón de tarjeta o
/// de celda) y llamo a la acción correspondiente del ViewModel. Además, el
/// TAP sobre la tarjeta (zona clara, fuera de los botones) la abre en el panel.
public partial class ProgramaTrabajoView : UserControl
{
    public ProgramaTrabajoView()
    {
        InitializeComponent();

        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not ProgramaTrabajoViewModel vm) return;
            // The source may be an element inside the button, so take the nearest Button ancestor.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch (btn?.Tag)
            {
                case TarjetaPrograma t when btn.Classes.Contains("pg-marcar"): vm.Marcar(t); break;
                case TarjetaPrograma t when btn.Classes.Contains("pg-desmarcar"): vm.Desmarcar(t); break;
                case TarjetaPrograma t when btn.Classes.Contains("pg-quitar"): vm.Quitar(t); break;
                case CeldaPrograma c when btn.Classes.Contains("pg-nueva"): vm.AbrirNueva(c); break;
                // Unmatched buttons return without setting Handled, so other Click handlers still
                // receive the event.
                default: return;
            }
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);

        // TAP sobre la tarjeta → abrir su panel. (En el arrastre no hay Tap.)
        AddHandler(InputElement.TappedEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not ProgramaTrabajoViewModel vm) return;
            var ancestros = v.GetSelfAndVisualAncestors().ToList();
            // Any Button in the ancestor chain means the tap came from a card or cell button,
            // which the Click handler already handles, so the panel must not open.
            if (ancestros.Any(a => a is Button)) return;                        // es un botón (no abre)
            // The nearest Border with class pg-card is the tapped card.
            if (ancestros.OfType<Border>().FirstOrDefault(b => b.Classes.Contains("pg-card"))?.Tag is
                    TarjetaPrograma t) { vm.AbrirPanel(t); e.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);

        // Escape → cierra lo que esté abierto encima; si el ViewModel cerró algo,
        // el evento queda manejado.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // Only mark Escape handled when something closed; otherwise it keeps bubbling.
            if (DataContext is ProgramaTrabajoViewModel vm && vm.CerrarLoDeArriba())
                e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }
}
