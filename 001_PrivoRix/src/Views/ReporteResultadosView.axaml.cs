/*
 * Avalonia user control whose code-behind only builds its XAML-declared layout.
 */
using Avalonia.Controls;
using System.Diagnostics.CodeAnalysis;

namespace PrivoRix.Views;

public partial class ReporteResultadosView : UserControl
{
    public ReporteResultadosView()
    {
        // Must run before any named child control is accessed.
        InitializeComponent();
    }
}
