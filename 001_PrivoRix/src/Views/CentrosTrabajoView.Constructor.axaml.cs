/*
 * Constructs an Avalonia user control whose constructor loads the layout declared in its XAML.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CentrosTrabajoView : UserControl
{
    public CentrosTrabajoView()
    {
        InitializeComponent();
    }
}
