/*
 * Constructs the InicioView control by loading its Avalonia markup.
 */
using Avalonia.Controls;
using Avalonia.Threading;
using PrivoRix.ViewModels;
using PrivoRix.Services;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    public InicioView()
    {
        // Must run first so markup-defined controls exist.
        InitializeComponent();
    }
}
