using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class AyudaView : UserControl
{
    /// <summary>
    /// Defaults open general help in "usuario" mode with no specific topic.
    /// </summary>
    public AyudaView(string modo = "usuario", string caso = "")
    {
        InitializeComponent();
        // Components load first, so bindings resolve against this view model.
        DataContext = new AyudaViewModel(modo, caso);
    }
}
