/*
 * Each resize of the control clears ColWidth on the view model behind VueltasView.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class TablerosView : UserControl
{
    protected override void OnSizeChanged(Avalonia.Controls.SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // Does nothing if VueltasView is null or holds another DataContext.
        if (VueltasView?.DataContext is ViewModels.TablerosViewModel vm) vm.ColWidth = null;
    }
}
