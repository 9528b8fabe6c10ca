/*
 * Code-behind for the audits control: it loads the XAML layout, hides the table headers under GTK,
 * and lets Escape clear the view model's FichaAbierta flag.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class AuditoriasView : UserControl
{
    public AuditoriasView()
    {
        InitializeComponent();
        if (VersionStyle.IsGTK)
        {
            // TablaAud is only set by InitializeComponent, so this must run after it.
            TablaAud.HeadersVisibility = Avalonia.Controls.DataGridHeadersVisibility.None;
        }
    }

    /// <summary>
    /// Escape cierra la ficha abierta (FichaAbierta=false).
    /// </summary>
    private void EscapeFicha(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape &&
            DataContext is AuditoriasViewModel vm &&
            vm.FichaAbierta)
        {
            vm.FichaAbierta = false;
            // Escape is only consumed while the ficha is open; otherwise it passes on to other
            // handlers.
            e.Handled = true;
        }
    }
}
