using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Code-behind del tablero de planta. Casi todo es bindeo en XAML; acá solo queda
// lo que el VM necesita de la vista: medir el ancho para el mosaico y arrancar /
// pausar el refresco automático.
public partial class AndonView : UserControl
{
    private AndonViewModel? _vm;

    public AndonView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Soltar la suscripción del VM anterior antes de tomar el nuevo.
            if (_vm is not null) _vm.PidioPantallaAparte -= AbrirAparte;
            // Any DataContext that is not an AndonViewModel leaves _vm null, so resizes and attach
            // events are then ignored.
            _vm = DataContext as AndonViewModel;
            if (_vm is not null) _vm.PidioPantallaAparte += AbrirAparte;
        };
        SizeChanged += (_, e) => _vm?.Ancho(e.NewSize.Width);
        // Each attach resumes the refresh and each detach stops it, so a board moved between
        // windows or hidden keeps only one running refresh.
        AttachedToVisualTree += (_, _) => _vm?.Reanudar();
        DetachedFromVisualTree += (_, _) => _vm?.Detener();

        // Cerrar la ventana que contiene el tablero
        BotonCerrar.Click += (_, _) => (TopLevel.GetTopLevel(this) as Window)?.Close();
    }

    // El tablero en una ventana propia a pantalla completa (televisor o segundo monitor), con su
    // propio modelo en modo aparte; Esc la cierra.
    private void AbrirAparte()
    {
        var vista = new AndonView { DataContext = new AndonViewModel(true) };
        var ventana = new Window
        {
            Title = "Pantalla de planta",
            Content = vista,
            WindowState = WindowState.FullScreen,
        };
        ventana.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) { ventana.Close(); e.Handled = true; }
        };
        ventana.Closed += (_, _) => (vista.DataContext as AndonViewModel)?.Detener();
        ventana.Show();
    }

}
