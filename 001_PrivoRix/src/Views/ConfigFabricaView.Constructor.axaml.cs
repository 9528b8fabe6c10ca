/*
 * Builds this user control by loading its Avalonia XAML layout when the control is constructed.
 */
using CommunityToolkit.Mvvm.Messaging;
using PrivoRix.Helpers;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace PrivoRix.Views;

public partial class ConfigFabricaView : UserControl
{
    public ConfigFabricaView()
    {
        // This loads the paired XAML, so any constructor code that uses its named controls must
        // come after this call.
        InitializeComponent();
    }
}
