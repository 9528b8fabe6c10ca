/*
 * Avalonia user control whose content comes entirely from its XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteVentasMensualesView : UserControl
{
    public ReporteVentasMensualesView()
    {
        // Loads the XAML-defined content, so it must run before the control is used.
        InitializeComponent();
    }
}
