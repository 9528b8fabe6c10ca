/*
 * Shows a sale voucher's text in a window, opened modal over the desktop main window when one
 * exists and modeless otherwise; both static entry points share that choice, and the print handler
 * reports its outcome in MsgImpresion.
 */
using System.CodeDom.Compiler;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using PrivoRix.Services;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Input;

namespace PrivoRix.Views
{
    // Voucher de venta. Muestra el texto y permite imprimirlo.
    // Modal sobre la ventana principal.
    public partial class VoucherWindow : Window
    {
        private readonly string _texto;

        public VoucherWindow() : this("") { }

        // Muestra un texto ya armado (vista previa del recibo).
        public static void MostrarTexto(string texto)
        {
            var w = new VoucherWindow(texto);
            // ShowDialog needs an owner; without a classic desktop lifetime or a main window, the
            // window falls back to Show and is not modal.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime cd
                && cd.MainWindow != null)
                w.ShowDialog(cd.MainWindow);
            else
                w.Show();
        }

        public static void Mostrar(long ventaId)
        {
            // Unlike MostrarTexto, the text is built here from the sale id by Voucher.Generar.
            var w = new VoucherWindow(Voucher.Generar(ventaId));
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime cd
                && cd.MainWindow != null)
                w.ShowDialog(cd.MainWindow);
            else
                w.Show();
        }

        private void Cerrar(object? s, RoutedEventArgs e) => Close();
        private void Imprimir(object? s, RoutedEventArgs e)
        {
            var err = ImpresionDialogo.Imprimir(_texto);
            // A non-null result is shown as the error; null means sent, and the message names the
            // configured printer or, when its name is empty, the default one.
            MsgImpresion.Text = err != null ? err
                : "Enviado a " + (ImpresionAjustes.Impresora.Length > 0 ? "«" + ImpresionAjustes.Impresora + "»." : "la impresora predeterminada.");
        }
    }
}
