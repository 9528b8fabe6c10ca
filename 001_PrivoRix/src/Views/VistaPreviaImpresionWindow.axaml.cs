/*
 * Shows a rendered PNG of a document in a window with buttons to print and close, and, when a sale
 * id is given, to send it by email or WhatsApp. The caller supplies the print action. While it
 * runs, the print button is disabled; a null result closes the window, and any other result is
 * shown as a message and re-enables the button. Sharing options come from CompartirVenta and are
 * passed to MenuEnvio when a send button is clicked. When the window opens, its height is trimmed
 * to fit the screen's working area.
 */
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace PrivoRix.Views;

public partial class VistaPreviaImpresionWindow : Window
{
    /// <summary>
    /// The parameterless constructor passes an empty image, an empty title, a print action that
    /// returns null, and id 0, so both share buttons end up hidden.
    /// </summary>
    public VistaPreviaImpresionWindow() : this(System.Array.Empty<byte>(), "", () => Task.FromResult<string?>(null), 0) { }

    private VistaPreviaImpresionWindow(byte[] png, string titulo, System.Func<Task<string?>> imprimir, long ventaId)
    {
        InitializeComponent();
        if (titulo.Length > 0) Title = titulo;
        try
        {
            // An empty byte array leaves the image unset. A decoding failure is caught and
            // reported in the message line, and printing stays available.
            if (png.Length > 0)
                using (var ms = new System.IO.MemoryStream(png))
                    ImagenDocumento.Source = new Avalonia.Media.Imaging.Bitmap(ms);
        }
        catch { MsgImpresion.Text = "No se pudo dibujar la vista previa; igual puedes imprimir."; }

        BtnCerrar.Click += (_, _) => Close();
        BtnImprimir.Click += async (_, _) =>
        {
            BtnImprimir.IsEnabled = false;
            MsgImpresion.Text = "Enviando a la impresora…";
            var err = await imprimir();
            if (err == null)
                Close();
            else
            {
                MsgImpresion.Text = err;
                BtnImprimir.IsEnabled = true;
            }
        };

        // An id of zero or below hides both share buttons, and no share handlers are attached.
        if (ventaId <= 0)
        {
            BtnCorreo.IsVisible = false;
            BtnWhatsApp.IsVisible = false;
        }
        else
        {
            var opciones = PrivoRix.Controls.CompartirVenta.Opciones(ventaId, (texto, esError) =>
            {
                MsgImpresion.Text = texto;
                // Clearing the local colour lets the label style apply again.
                if (esError) MsgImpresion.Foreground = Brushes.OrangeRed;
                else MsgImpresion.ClearValue(TextBlock.ForegroundProperty);
            });
            if (opciones.Email.Trim().Length > 0)
                ToolTip.SetTip(BtnCorreo, $"Enviar por correo a {opciones.Email.Trim()} (eliges el servicio)");
            // The first phone number that NumeroWsp accepts (returns non-null for) becomes the
            // tooltip target. If none is accepted, the WhatsApp button gets no tooltip.
            string tel = "";
            foreach (var t in opciones.Telefonos)
                if (PrivoRix.Services.EnvioDocumento.NumeroWsp(t) != null) { tel = t; break; }
            if (tel.Length > 0) ToolTip.SetTip(BtnWhatsApp, $"Enviar por WhatsApp a {tel}");

            BtnCorreo.Click += (_, _) => PrivoRix.Controls.MenuEnvio.MostrarCorreo(BtnCorreo, opciones);
            BtnWhatsApp.Click += async (_, _) =>
            {
                // The button stays disabled while the menu call is pending so it can't be clicked
                // again. The finally block re-enables it even if the call throws.
                BtnWhatsApp.IsEnabled = false;
                try { await PrivoRix.Controls.MenuEnvio.MostrarWhatsApp(BtnWhatsApp, opciones); }
                finally { BtnWhatsApp.IsEnabled = true; }
            };
        }

        // Ajustamos la altura de la ventana al área útil real de la pantalla una vez conocida,
        // para que el scroll sea suficiente.
        Opened += (_, _) =>
        {
            try
            {
                var scr = Screens.ScreenFromWindow(this) ?? Screens.Primary;
                if (scr == null) return;
                // WorkingArea is in physical pixels, and dividing by Scaling gives logical units
                // like Height. For example, 1040 px at scale 1.25 gives 832, so a taller window
                // becomes 792 and never less than 420.
                double maxLog = scr.WorkingArea.Height / scr.Scaling;
                if (Height > maxLog - 40)
                    Height = System.Math.Max(420, maxLog - 40);
            }
            catch { }
        };
    }

    /// <summary>Abre la vista previa. «Imprimir» dispara <paramref name="imprimir"/> (que debe
    /// devolver null si imprimió o un mensaje de error si no). «Cerrar» solo cierra.</summary>
    public static void Mostrar(byte[] png, string titulo, System.Func<Task<string?>> imprimir, long ventaId)
    {
        var w = new VistaPreviaImpresionWindow(png, titulo, imprimir, ventaId);
        // The window is owned by the main window in a classic desktop lifetime that has one;
        // otherwise it is shown unowned.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime d && d.MainWindow != null)
            w.Show(d.MainWindow);
        else
            w.Show();
    }
}
