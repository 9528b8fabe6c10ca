/*
 * Avalonia user control whose constructor loads its paired AXAML markup through
 * InitializeComponent.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ComprasView : UserControl
{
    public ComprasView()
    {
        InitializeComponent();
    }
}
