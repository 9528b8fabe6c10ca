using Avalonia.Controls;
using PrivoRix.ViewModels;
using PrivoRix.Views;

namespace PrivoRix.Views;

public partial class TableroIndustriaView : UserControl
{
    public TableroIndustriaView()
    {
        // Compiled bindings expect a TableroIndustriaViewModel as DataContext; none is set here.
        InitializeComponent();
    }
}
