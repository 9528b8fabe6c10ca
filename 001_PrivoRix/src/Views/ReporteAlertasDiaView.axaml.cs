/*
 * Avalonia user control whose constructor loads its markup-defined layout.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ReporteAlertasDiaView : UserControl
{
    public ReporteAlertasDiaView()
    {
        // Without this call, the control shows no content.
        InitializeComponent();
    }
}
