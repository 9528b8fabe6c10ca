/*
 * Sets an optional view model as data context; no loading is started when it changes.
 */
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class EtiquetadorView : UserControl
{
    public EtiquetadorView() { InitializeComponent(); }
    public EtiquetadorView(object vm) : this() { DataContext = vm; }
}
