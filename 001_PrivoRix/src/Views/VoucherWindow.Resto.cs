using Avalonia.Interactivity;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    // Lo que VoucherWindow.axaml.cs agrega a VoucherWindow.Mostrar.axaml.cs (el resto de esa pieza lo repite).
    public partial class VoucherWindow
    {
        private void Cerrar(object? s, RoutedEventArgs e) => Close();
        private void Imprimir(object? s, RoutedEventArgs e)
        {
            // A null result means the text was sent; any other value is the error message shown to
            // the cashier.
            var err = ImpresionDialogo.Imprimir(_texto);
            // An empty configured printer name means the default printer was used, so the message
            // says so instead of printing empty quotes.
            MsgImpresion.Text = err != null ? err
                : "Enviado a " + (ImpresionAjustes.Impresora.Length > 0 ? "«" + ImpresionAjustes.Impresora + "»." : "la impresora predeterminada.");
        }
    }
}
