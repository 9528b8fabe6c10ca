using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class SensoresEnVivoView : UserControl
{
    /// <summary>
    /// The attach, detach and key handlers are wired here.
    /// </summary>
    public SensoresEnVivoView()
    {
        InitializeComponent();
        AttachedToVisualTree += OnAttached;
        DetachedFromVisualTree += OnDetached;
        KeyDown += OnCardsKeyDown;
        // El botón de cada tarjeta abre la ficha del sensor.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is Button { Tag: SensorVivoRow f } && DataContext is SensoresEnVivoViewModel vm)
            { vm.AbrirFicha(f); e.Handled = true; }
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    // La vista se monta → los sensores vuelven a actualizarse; al salir se detiene.
    private void OnAttached(object? s, VisualTreeAttachmentEventArgs e)
        => (DataContext as SensoresEnVivoViewModel)?.Reanudar();

    private void OnDetached(object? s, VisualTreeAttachmentEventArgs e)
    {
        // Without a SensoresEnVivoViewModel as DataContext there is nothing to stop; otherwise the
        // updates stop whenever the view leaves the tree.
        if (DataContext is not SensoresEnVivoViewModel vm) return;
        vm.Detener();
        // Al salir de la vista, la pantalla completa no queda activa.
        if (vm.PantallaCompleta) vm.PantallaCompleta = false;
    }

    // Esc en esta área: salir del quiosco si estaba.
    private void OnCardsKeyDown(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Esc is marked handled only when it actually leaves kiosk mode; otherwise it keeps
        // travelling to other handlers.
        if (DataContext is not SensoresEnVivoViewModel vm || !vm.PantallaCompleta) return;
        vm.PantallaCompleta = false;
        e.Handled = true;
    }
}
