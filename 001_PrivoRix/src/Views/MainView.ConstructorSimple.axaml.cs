/*
 * Part of the main Avalonia user control; its constructor builds the layout declared in its AXAML
 * markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MainView : UserControl
{
    public MainView() => InitializeComponent();
}
