/*
 * Builds the cell controls for a grid of losses, one factory per column: cancel button, status,
 * quantity and reason. Each factory returns a new control whose bindings have no explicit source,
 * so Avalonia resolves them against the data context of the row the control is placed in. Items
 * holds the rows.
 */
using System.Text.Json;
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class MermasView : UserControl
    {
        /// <summary>
        /// Get-only, so the same collection lives as long as the view; callers change its contents
        /// instead of replacing it, and every add or remove raises a change notification.
        /// </summary>
        public ObservableCollection<MermaRow> Items { get; } = new();

        public MermasView()
        {
            // Loads the XAML part of the control; named elements declared there exist only after
            // this call.
            InitializeComponent();
        }

        // Celda con el botón de anulación de la pérdida.
        private Control CrearBotonAnular()
        {
            var boton = new Button
            {
                Padding = new Thickness(10, 3, 10, 3),
                Margin = new Thickness(6, 2, 6, 2),
                Content = new TextBlock { Text = "Anular", FontSize = 12 },
                [!Visual.IsVisibleProperty] = new Binding("PuedeAnular")
            };
            boton.Classes.Add("rojo");
            // Each call creates a separate button, so the handler is attached once per cell.
            boton.Click += Anular_Click;
            ToolTip.SetTip(boton, "Anular: lo perdido vuelve al stock (pide motivo)");
            return boton;
        }

        // Celda de estado: punto de color y texto.
        private Control CrearCeldaEstado()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(new Border
            {
                Width = 10,
                Height = 10,
                CornerRadius = new CornerRadius(5),
                [!Border.BackgroundProperty] = new Binding("EstadoColor")
            });
            panel.Children.Add(new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("EstadoTexto"),
                FontWeight = FontWeight.SemiBold
            });
            return panel;
        }

        // Celda de cantidad, alineada a la derecha.
        private Control CrearCeldaCantidad()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("CantidadTexto"),
                [!TextBlock.ForegroundProperty] = new Binding("CantidadColor"),
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 8, 0)
            };
        }

        // Celda con el motivo de la pérdida.
        private Control CrearCeldaMotivo()
        {
            return new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("Motivo"),
                FontSize = 12,
                Padding = new Thickness(4, 2, 4, 2)
            };
        }
    }
}
