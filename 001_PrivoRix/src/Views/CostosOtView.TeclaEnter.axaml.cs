/*
 * Moves keyboard focus between TextBoxes with the "costo" class: Enter jumps to the next such box
 * inside the nearest ItemsControl ancestor, and opening the view model's detail modal focuses its
 * first cost cell.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CostosOtView : UserControl
{
    public CostosOtView()
    {
        InitializeComponent();

        // Teclas: Enter en un campo costo → al siguiente.
        // PreviewKeyDown captura antes que el TextBox trague Enter.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && e.Source is TextBox src && src.Classes.Contains("costo"))
            {
                // The nearest ItemsControl ancestor bounds the search, so Enter only moves among
                // cost boxes of the same list.
                var ic = System.Linq.Enumerable.FirstOrDefault<ItemsControl>(System.Linq.Enumerable.OfType<ItemsControl>((System.Collections.IEnumerable)src.GetVisualAncestors()));
                if (ic == null) return;
                var boxes = System.Linq.Enumerable.ToList<TextBox>(System.Linq.Enumerable.Where<TextBox>(System.Linq.Enumerable.OfType<TextBox>((System.Collections.IEnumerable)ic.GetVisualDescendants()), t => t.Classes.Contains("costo")));
                var i = boxes.IndexOf(src);
                // On the last box, for example i = 2 of 3 boxes, focus stays put, yet Enter is
                // still marked handled.
                if (i >= 0 && i + 1 < boxes.Count) { boxes[i + 1].Focus(); boxes[i + 1].SelectAll(); }
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel, handledEventsToo: true);

        // The subscription is made only if the DataContext is already this view model when the
        // constructor runs.
        if (DataContext is CostosOtViewModel vm)
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(CostosOtViewModel.DetalleAbierto) || !vm.DetalleAbierto) return;
                Dispatcher.UIThread.Post(() =>
                {
                    var cell = LineasModal.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.Classes.Contains("costo"));
                    // If LineasModal has no cost cell, focus falls back to the ModalDetalle
                    // container.
                    if (cell is not null) { cell.Focus(); cell.SelectAll(); } else ModalDetalle.Focus();
                }, DispatcherPriority.Background);
            };
    }
}
