using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System.Linq;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Cod-behind del panel de comparacion de precios. Cablea dos cosas:
///
/// 1. Click sobre una fila del dropdown → elige esa sugerencia. El handler
///    es global (AddHandler) sobre el UserControl, asi no depende de los
///    botones concretos que se creen al abrir el dropdown.
///
/// 2. Teclado en la caja: arriba/abajo mueven la sugerencia, Enter calcula,
///    Escape cierra. Usamos un handler en tunel (Preview) que intercepta esas
///    teclas ANTES de que se propaguen al TextBox.
/// </summary>
public partial class ComparadorPreciosView : UserControl
{
    public ComparadorPreciosView()
    {
        InitializeComponent();

        // Click sobre una card de sugerencia → elegir.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual src) return;
            if (DataContext is not ComparadorPreciosViewModel vm) return;
            // The click source can be an element inside the button, so walk up to the nearest
            // Button instead of testing the source itself.
            var btn = src.GetSelfAndVisualAncestors()
                         .OfType<Button>()
                         .FirstOrDefault();
            if (btn is null) return;
            // Only buttons with the "sugerencia" class count, so other buttons in this control are
            // ignored.
            if (!btn.Classes.Contains("sugerencia")) return;
            if (btn.Tag is SugerenciaComparadorRow row)
                vm.Elegir(row);
        }, RoutingStrategies.Bubble);

        // Teclado: tunel (Preview) sobre la caja del autocomplete.
        InpQ.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (DataContext is not ComparadorPreciosViewModel vm) return;
            switch (e.Key)
            {
                case Key.Down:
                    if (vm.SugerenciasVisibles)
                    {
                        vm.MoverSugerencia(+1);
                        // Marked handled only while the list is open; otherwise the key passes on
                        // to the TextBox.
                        e.Handled = true;
                    }
                    break;
                case Key.Up:
                    if (vm.SugerenciasVisibles)
                    {
                        vm.MoverSugerencia(-1);
                        e.Handled = true;
                    }
                    break;
                case Key.Enter:
                    vm.Enter();
                    // Enter is always marked handled, even with the list closed, so the TextBox
                    // never receives it.
                    e.Handled = true;
                    break;
                case Key.Escape:
                    if (vm.SugerenciasVisibles)
                    {
                        vm.CerrarSugerencias();
                        e.Handled = true;
                    }
                    break;
            }
        }, RoutingStrategies.Tunnel);

        // Cerrar dropdown al perder foco.
        InpQ.LostFocus += (_, _) =>
        {
            if (DataContext is ComparadorPreciosViewModel vm)
                vm.CerrarSugerencias();
        };

        // Cuando la caja se hace visible, avisar al view model de que el panel se abrio.
        InpQ.PropertyChanged += (_, e) =>
        {
            // PropertyChanged fires for every property, so react only when visibility turns true,
            // which calls AlAbrir on each showing.
            if (e.Property == Visual.IsVisibleProperty
                && InpQ.IsVisible
                && DataContext is ComparadorPreciosViewModel vm)
            {
                vm.AlAbrir();
            }
        };
    }
}
