/*
 * Avalonia view whose constructor only loads its XAML layout.
 */
namespace PrivoRix.Views;

using Avalonia.Controls;
using Avalonia.Markup.Xaml;

public partial class PreparandoPracticaView : UserControl
{
    public PreparandoPracticaView()
    {
        // Named XAML controls are unset until this runs.
        InitializeComponent();
    }
}
