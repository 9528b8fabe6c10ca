/*
 * Passes GuiaDespensaRow objects and Enter key presses on to the MaterialesTerrenoViewModel held
 * in DataContext.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MaterialesTerrenoView : UserControl
{
    private static Action<object> hcn;

    private void hcp(object o)
    {
        // Any other object, or another DataContext, is ignored.
        if (o is GuiaDespensaRow g && DataContext is MaterialesTerrenoViewModel vm)
            vm.VerGuia(g);
    }

    private void hcq(object? a, KeyEventArgs e)
    {
        // Enter stays unhandled, and keeps routing, when CerrarLoDeArriba returns false.
        if (e.Key == Key.Enter && DataContext is MaterialesTerrenoViewModel vm && vm.CerrarLoDeArriba())
            e.Handled = true;
    }
}
