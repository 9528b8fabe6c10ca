/*
 * Shows a receipt's text in a window, with the company logo above it and a print button. Both
 * static entry points build the window from text, either given or generated from a sale id. They
 * open it modally over the main window when a desktop lifetime has one, or as a free window
 * otherwise. Printing reports either the returned error or the target printer.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using PrivoRix.Services;

namespace PrivoRix.Views;

/// <summary>Ventana del voucher: muestra el comprobante en tipografía monoespaciada y lo imprime.</summary>
public partial class VoucherWindow : Window
{
    private readonly string _texto;

    /// <summary>
    /// Chains to the private constructor with empty text, so no receipt is shown.
    /// </summary>
    public VoucherWindow() : this("") { }

    private VoucherWindow(string texto)
    {
        InitializeComponent();
        _texto = texto;
        TextoVoucher.Text = texto;

        // Logo de la empresa sobre el papel del voucher.
        var logo = ImpresionDialogo.LogoEmpresa();
        if (logo is not null)
        {
            try
            {
                // A decode exception is swallowed below, leaving the receipt shown without the
                // logo being set.
                LogoVoucher.Source = Imagenes.Decodificar(logo.Value.Base64, 440);
                LogoVoucher.IsVisible = LogoVoucher.Source != null;
            }
            catch { }
        }

        BtnCerrar.Click += (_, _) => Close();
        BtnImprimir.Click += (_, _) =>
        {
            var err = ImpresionDialogo.Imprimir(_texto);
            // A null error means success; an empty printer setting is reported as the default
            // printer.
            MsgImpresion.Text = err ?? "Enviado a " + (ImpresionAjustes.Impresora.Length > 0
                ? "«" + ImpresionAjustes.Impresora + "»." : "la impresora predeterminada.");
        };
    }

    /// <summary>Muestra un comprobante ya construido (VoucherTexto) sin reconsultar la BD.</summary>
    public static void MostrarTexto(string texto)
    {
        var w = new VoucherWindow(texto);
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desk
            && desk.MainWindow is not null)
            w.ShowDialog(desk.MainWindow);
        else
            w.Show();
    }

    public static void Mostrar(long ventaId)
    {
        var w = new VoucherWindow(Voucher.Generar(ventaId));
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desk
            && desk.MainWindow is not null)
            w.ShowDialog(desk.MainWindow);
        else
            w.Show();
    }
}
