using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class AyudaView : UserControl
{
    public AyudaView()
    {
        // El DataContext es el AyudaViewModel que abrió el menú (ViewLocator).
        InitializeComponent();
    }
}
