/*
 * Avalonia user control whose only behaviour is loading its AXAML layout.
 */
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class LotesView : UserControl
{
    /// <summary>
    /// Builds the controls declared in the matching AXAML.
    /// </summary>
    public LotesView() => InitializeComponent();
}
