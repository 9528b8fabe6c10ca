using System;
using Avalonia.Controls;
using Avalonia.Threading;
using PrivoRix.ViewModels;
using PrivoRix.Services;

namespace PrivoRix.Views;

public partial class LabelWindow : Window
{
    public LabelWindow()
    {
        InitializeComponent();
        // Pregunta antes de cerrar la ventana (X o cierre X11) si hay
        // etiquetas sin guardar; el cierre programado (Salir tras confirmar)
        // ya marca SalidaConfirmada y no vuelve a entrar aquí.
        Closing += (_, e) =>
        {
            if (DataContext is LabelRootViewModel { CurrentView: LabelShellViewModel shell }
                && !shell.SalidaConfirmada && shell.SinGuardar > 0)
            {
                // Cancelling is required because PreguntarSalir only asks; the actual close must
                // come later once SalidaConfirmada is set.
                e.Cancel = true;
                shell.PreguntarSalir();
            }
        };

        // Recepción de .etiqueta: en Windows y Linux los segundos Launch van a través de un
        // buzón (IPC) que se revisa por temporizador (en macOS llegan por la activación); al
        // llegar un archivo se empuja la apertura a la UI.
        if (!OperatingSystem.IsMacOS())
        {
            // Polling every 1.5 seconds means a file from a later launch can wait up to that long
            // before opening.
            var timer = new Avalonia.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1.5) };
            timer.Tick += (_, _) => ArchivoAbierto.RevisarBuzon();
            timer.Start();
        }
        // Post moves the open onto the UI thread; Activate runs even when no shell view is
        // current.
        ArchivoAbierto.AlLlegar = () => Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is LabelRootViewModel { CurrentView: LabelShellViewModel shell })
            {
                shell.AbrirArchivoPendiente();
            }
            Activate();
        });
    }
}
