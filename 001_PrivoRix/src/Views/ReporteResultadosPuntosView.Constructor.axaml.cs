/*
 * Creates the report user control by loading its Avalonia markup when it is constructed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;
using PrivoRix.Helpers;
using Avalonia.Data;
using Avalonia.Animation;

namespace PrivoRix.Views;

public partial class ReporteResultadosPuntosView : UserControl
{
    public ReporteResultadosPuntosView()
    {
        // Controls declared in the markup cannot be used until this call returns.
        InitializeComponent();
    }


}
