/*
 * Code-behind constructor that loads the view's markup on creation.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    public InicioView()
    {
        InitializeComponent();
    }
}
