/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class ReporteCuentasCobrarAntiguedadView : UserControl
{
    public ReporteCuentasCobrarAntiguedadView()
    {
        InitializeComponent();
    }
}
