/*
 * Makes rows in the inventory-movements list open the inventory screen for their item when tapped.
 * Each row is a StackPanel built by BuildMovimientoItem, whose DataContext is a
 * MovimientoInventarioRow. The constructor's handler traces a tap back to that panel, and
 * OnMovTapped navigates the main window using the row's Codigo.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using System;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class MovimientosInventarioView : UserControl
    {
        public MovimientosInventarioView()
        {
            InitializeComponent();

            // One handler on the list serves every row, realized now or later; the containers
            // wrap each row's StackPanel, so the row is found from the tapped element.
            ItemsControlItems.AddHandler(TappedEvent, (_, e) =>
            {
                // The walk starts at the tapped element and moves up, so the nearest row panel
                // wins; taps outside any row find none and are ignored.
                if (e.Source is Visual v && v.GetSelfAndVisualAncestors().OfType<StackPanel>()
                        .FirstOrDefault(p => p.DataContext is ViewModels.MovimientosInventarioViewModel.MovimientoInventarioRow) is { } fila)
                    OnMovTapped(fila, e);
            });
        }

        private async void OnMovTapped(object? sender, Avalonia.Input.TappedEventArgs e)
        {
            // Each guard returns quietly, so the tap does nothing if the view is not hosted in a
            // MainWindow.
            if (sender is not StackPanel panel) return;
            if (panel.DataContext is not ViewModels.MovimientosInventarioViewModel.MovimientoInventarioRow row) return;
            if (TopLevel.GetTopLevel(this) is not Views.MainWindow owner) return;

            await owner.NavigateToInventory(row.Codigo);
        }

        // Contenido de cada fila de la plantilla de movimientos.
        private static Control BuildMovimientoItem()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(6, 3, 6, 3),
                VerticalAlignment = VerticalAlignment.Center
            };

            var descripcion = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            // These bindings name no source, so they resolve against the row the list sets as the
            // panel's DataContext.
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            panel.Children.Add(descripcion);

            var advertencia = new TextBlock
            {
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };
            advertencia.Bind(TextBlock.TextProperty, new Binding("Advertencia"));
            // The colour comes from the TextoPeligro resource through an observable, so it follows
            // later changes to that resource.
            advertencia.Bind(TextBlock.ForegroundProperty, advertencia.GetResourceObservable("TextoPeligro"));
            // Rows whose TieneAdvertencia is false show only the description line.
            advertencia.Bind(Visual.IsVisibleProperty, new Binding("TieneAdvertencia"));
            panel.Children.Add(advertencia);

            return panel;
        }
    }
}
