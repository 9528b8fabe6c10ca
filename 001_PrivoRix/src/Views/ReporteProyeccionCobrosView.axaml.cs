/*
 * Code-behind for a user control whose constructor only loads its layout from markup.
 */
namespace PrivoRix.Views;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

public partial class ReporteProyeccionCobrosView : UserControl
{
    public ReporteProyeccionCobrosView()
    {
        // Named child controls exist only after this call, so any setup must follow it.
        InitializeComponent();
    }
}
