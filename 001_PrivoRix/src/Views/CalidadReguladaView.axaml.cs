/*
 * Code-behind for a view bound to CalidadReguladaViewModel that closes open modals on Escape and
 * saves a PPAP element row through GuardarElemento when its check box is clicked or its edited
 * note loses focus.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CalidadReguladaView : UserControl
{
    public CalidadReguladaView()
    {
        InitializeComponent();
        // Tunnel routing lets this control see Escape before focused children can handle it.
        AddHandler(InputElement.KeyDownEvent, OnCapa, RoutingStrategies.Tunnel);
        // Ticking «listo» or «no aplica» on a PPAP element saves it at once; the check box carries
        // its row in Tag.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is CheckBox { Tag: ElementoPpapRow row } && DataContext is CalidadReguladaViewModel vm)
                vm.GuardarElemento(row);
        });
    }

    private void OnCapa(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        if (DataContext is not CalidadReguladaViewModel vm) return;
        // The signature modal is checked first, so with both open one Escape closes only that one.
        if (vm.ModalFirma) { vm.CerrarFirmaCommand.Execute(null); e.Handled = true; return; }
        if (vm.ModalPpap) { vm.CerrarPpapCommand.Execute(null); e.Handled = true; return; }
    }

    // Guardar nota al perder foco.
    private void OnNotaLostFocus(object? sender, RoutedEventArgs e)
    {
        // Saves only when the text differs from the stored note; null text counts as empty.
        if (e.Source is TextBox tb && tb.Tag is ElementoPpapRow row
            && tb.Classes.Contains("pp-nota")
            && DataContext is CalidadReguladaViewModel vm
            && (tb.Text ?? "") != row.E.Nota)
            vm.GuardarElemento(row);
    }
}
