/*
 * Defines an Avalonia user control whose constructor only loads the layout from its paired XAML
 * markup.
 */
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReporteResultadosPuntosView : UserControl
{
    public ReporteResultadosPuntosView()
    {
        InitializeComponent();
    }
}
