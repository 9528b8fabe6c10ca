/*
 * Creates the SeriesView user control, loading its XAML-defined layout when constructed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace PrivoRix.Views;

public partial class SeriesView : UserControl
{
    public SeriesView() { InitializeComponent(); }
}
