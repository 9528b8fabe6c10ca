using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.ComponentModel;
using System.Linq;

namespace PrivoRix.Views;

public partial class TerminalPlantaView : UserControl
{
    private TerminalPlantaViewModel? _vm;
    // Para restaurar la ventana al salir de pantalla completa (las apps de
    // terminal se abren maximizadas, así que caía a Normal por defecto).
    private WindowState _estadoPrevio = WindowState.Maximized;

    public TerminalPlantaView()
    {
        InitializeComponent();

        // Toque/clic en cualquier botón de la terminal → reinicia el temporizador de reposo
        // y ejecuta la acción según su clase y su Tag. Se engancha al árbol (no a cada botón).
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual v || DataContext is not TerminalPlantaViewModel vm) return;
            // The source can be an element inside the button's template, so walk up to the nearest
            // Button and read its Tag and classes.
            var b = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (b == null) return;
            vm.Toque();
            switch (b.Tag)
            {
                case PersonaTerminalRow p when b.Classes.Contains("tp-persona"): vm.Elegir(p); break;
                case ColaTerminalRow c when b.Classes.Contains("tp-empezar"): vm.Empezar(c); break;
                case TareaTerminalRow t when b.Classes.Contains("tp-tarea"): vm.TocarTarea(t); break;
                case TareaTerminalRow t when b.Classes.Contains("tp-instr"): vm.VerInstruccion(t); break;
                case ControlTerminalRow c when b.Classes.Contains("tp-control"): vm.AbrirControl(c); break;
                case string s when b.Classes.Contains("tp-parada"): vm.MarcarParada(s); break;
                case string s when b.Classes.Contains("tp-problema"): vm.ElegirMotivoProblema(s); break;
                case DocumentoTerminalRow d when b.Classes.Contains("tp-doc"): vm.AbrirDocumento(d); break;
                case string s when b.Classes.Contains("tp-riesgo"): vm.ElegirTipoRiesgo(s); break;
                // Unmatched buttons still reset the idle timer but stay unhandled, so their own
                // click handlers keep running.
                default: return; // botón sin acción de la terminal
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Clic/toque EN CUALQUIER PARTE de la terminal (no solo en los botones) →
        // reinicia la cuenta del temporizador de reposo. Tunnel para no perderse nada.
        AddHandler(PointerPressedEvent, (_, _) => _vm?.Toque(), RoutingStrategies.Tunnel, true);

        // Atajos: Enter en el lector = escanear; Esc = salir de pantalla completa / atrás.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Keys are ignored until a TerminalPlantaViewModel is the DataContext.
            if (_vm is null) return;
            _vm.Toque();
            if (e.Key == Key.Escape)
            {
                // En pantalla completa, Esc sale de la pantalla completa; con un modal
                // abierto encima (selector de trabajador, etc.) vuelve atrás.
                if (_vm.PantallaCompleta && !_vm.HayModal) _vm.PantallaCompleta = false;
                else _vm.Escape();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && e.Source is TextBox tb && tb.Name == "Lector")
            {
                _vm.EscanearCommand.Execute(null);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);

        DataContextChanged += (_, _) =>
        {
            // Unsubscribe from the old view model first, or it keeps calling AlCambiar on this
            // view.
            if (_vm is not null) _vm.PropertyChanged -= AlCambiar;
            _vm = DataContext as TerminalPlantaViewModel;
            if (_vm is not null) _vm.PropertyChanged += AlCambiar;
        };

        AttachedToVisualTree += (_, _) => { _vm?.Reanudar(); Lector?.Focus(); };
        // Stop the view model and clear full screen when the view leaves the tree. Detener pairs
        // with Reanudar on attach.
        DetachedFromVisualTree += (_, _) => { _vm?.Detener(); if (_vm?.PantallaCompleta == true) _vm.PantallaCompleta = false; };
    }

    private void AlCambiar(object? sender, PropertyChangedEventArgs e)
    {
        // Only a Window can change WindowState. Under any other top level the flag changes with no
        // effect.
        if (e.PropertyName == nameof(TerminalPlantaViewModel.PantallaCompleta) && TopLevel.GetTopLevel(this) is Window w && _vm is not null)
        {
            // If the window is already full screen, remember Normal instead, so leaving full
            // screen never restores FullScreen.
            if (_vm.PantallaCompleta) { _estadoPrevio = w.WindowState == WindowState.FullScreen ? WindowState.Normal : w.WindowState; w.WindowState = WindowState.FullScreen; }
            else w.WindowState = _estadoPrevio;
        }
        else if (e.PropertyName == nameof(TerminalPlantaViewModel.Persona))
        {
            // Al cambiar de persona se re-compone la vista: recupera el foco del lector.
            Dispatcher.UIThread.Post(() => Lector?.Focus());
        }
    }
}
