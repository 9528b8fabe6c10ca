using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using PrivoRix.Controls;

namespace PrivoRix.Views;

/// <summary>
/// Vista previa del documento (imagen PNG) con botón de impresión; tras el envío
/// a la impresora se muestra el mensaje de resultado (en rojo si hubo error).
/// </summary>
public partial class VistaPreviaImpresionWindow : Window
{
    /// <summary>
    /// Parameterless constructor gives an empty image, empty title, a print callback that reports
    /// success and ticket 0.
    /// </summary>
    public VistaPreviaImpresionWindow() : this(Array.Empty<byte>(), "", () => Task.FromResult<string?>(null), 0L) { }

    /// <summary>Abre la vista previa con una imagen ya generada. El callback <paramref name="imprimir"/>
    /// resuelve el envío real y devuelve null (OK) o un texto de error. El botón
    /// "Opciones" abre las opciones de envío sobre el ticket <paramref name="ventaId"/>.</summary>
    public static void Mostrar(byte[] png, string titulo, Func<Task<string?>> imprimir, long ventaId)
    {
        var win = new VistaPreviaImpresionWindow(png, titulo, imprimir, ventaId);
        // With a desktop lifetime and a main window the preview opens owned by it; otherwise it
        // opens as a standalone window.
        if (Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime { MainWindow: not null } life)
            win.Show(life.MainWindow);
        else
            win.Show();
    }
}
