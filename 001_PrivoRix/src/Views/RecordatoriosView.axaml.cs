/*
 * Code-behind for the view that, when the view model raises a change of Nuevo, scrolls the
 * matching Border into view and focuses its TextBox, and that forwards key presses or focus loss
 * in title boxes to the view model's SalioDe.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.ComponentModel;

namespace PrivoRix.Views;

public partial class RecordatoriosView : UserControl
{
    /// <summary>
    /// Keeps the view model currently subscribed to, so its handler can be detached when
    /// DataContext changes.
    /// </summary>
    private RecordatoriosViewModel? _vm;

    private void Cambio(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != "Nuevo") return;
        var nuevo = _vm?.Nuevo;
        if (nuevo is null) return;
        // Posted at Loaded priority so the new item's Border should already exist in ItemsHost
        // when searched.
        Dispatcher.UIThread.Post(() =>
        {
            var panel = ItemsHost;
            if (panel is null) return;
            Control? match = null;
            foreach (var child in panel.Children)
            {
                if (child is Border b && ReferenceEquals(b.DataContext, nuevo))
                {
                    match = b;
                    break;
                }
            }
            if (match is null) return;
            match.BringIntoView();
            if (match.FindDescendantOfType<TextBox>() is TextBox tb) tb.Focus();
        }, DispatcherPriority.Loaded);
    }

    public RecordatoriosView()
    {
        InitializeComponent();
        // Tunnel routing lets this view see key presses before the TextBox handles them; any key,
        // not only Enter, triggers the handler.
        AddHandler(KeyDownEvent, AlSalirDeTitulo, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        AddHandler(LostFocusEvent, AlSalirDeTitulo, Avalonia.Interactivity.RoutingStrategies.Bubble);
        DataContextChanged += AlCambiarContexto;
    }
    private void AlSalirDeTitulo(object? a, RoutedEventArgs e)
    {
        // Only TextBoxes with class rc-titulo whose Tag is an item qualify; SalioDe runs later at
        // Background priority, after current input processing.
        if (e.Source is TextBox tb && tb.Tag is ItemRecordatorio it && tb.Classes.Contains("rc-titulo")
            && DataContext is RecordatoriosViewModel vm)
            Dispatcher.UIThread.Post(() => vm.SalioDe(it), DispatcherPriority.Background);
    }
    private void AlCambiarContexto(object? a, System.EventArgs b)
    {
        // Detaching the old model first stops a replaced view model from still moving focus.
        if (_vm != null) _vm.PropertyChanged -= Cambio;
        _vm = DataContext as RecordatoriosViewModel;
        if (_vm != null) _vm.PropertyChanged += Cambio;
    }
}
