/*
 * Creates the view and loads its markup through InitializeComponent.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class EtiquetadorView : UserControl
{
    public EtiquetadorView() => InitializeComponent();
}
