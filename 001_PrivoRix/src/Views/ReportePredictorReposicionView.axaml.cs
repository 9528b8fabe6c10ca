/*
 * Loads the view's markup, then passes its Tabla control to PersistGridLayout.Attach under the key
 * "predictor-reposicion".
 */
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ReportePredictorReposicionView : UserControl
{
    public ReportePredictorReposicionView()
    {
        InitializeComponent();
        // Must follow InitializeComponent, which assigns Tabla from the markup.
        PersistGridLayout.Attach(Tabla, "predictor-reposicion");
    }
}
