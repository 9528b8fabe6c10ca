/*
 * Avalonia user control whose constructor just loads its markup layout.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PredictorPedidosView : UserControl
{
    public PredictorPedidosView()
    {
        // Builds the control tree declared in the paired AXAML file.
        InitializeComponent();
    }
}
