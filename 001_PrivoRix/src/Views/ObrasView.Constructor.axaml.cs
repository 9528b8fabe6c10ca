/*
 * Constructs the Obras view by loading its layout from the markup.
 */
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;
using PrivoRix.Services.EnvioDocumento;

namespace PrivoRix.Views;

public partial class ObrasView : UserControl
{
    public ObrasView()
    {
        // Must run first so the controls declared in the markup exist.
        InitializeComponent();
    }
}
