/*
 * Partial user control whose constructor builds its layout from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MrpIIView : UserControl
{
    public MrpIIView()
    {
        // Child controls exist only after this load completes.
        AvaloniaXamlLoader.Load(this);
    }
}
