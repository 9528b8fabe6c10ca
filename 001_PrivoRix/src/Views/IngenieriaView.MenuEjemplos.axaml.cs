/*
 * Builds the view's layout in code: forty numbered example blocks, each a title and section from
 * IngenieriaEjemplos, become buttons in a scrollable strip, and clicking one passes that pair to
 * IngenieriaViewModel.MostrarBloque. A new view model's VistaActual fills the space below the
 * strip.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.Models;
using Models = PrivoRix.Models;

namespace PrivoRix.Views;

public partial class IngenieriaView : UserControl
{
    private sealed record Entrada(string Titulo, SeccionIngenieriaSim Sec);

    private Avalonia.Controls.Grid PanelMenu;

    public IngenieriaView()
    {
        InitializeComponent();
        var lista = new ObservableCollection<Entrada>();
        for (int i = 0; i < 40; i++)
        {
            // Block numbers are 1-based, so index 0 requests block 1 and index 39 requests block
            // 40.
            int n = i + 1;
            lista.Add(new Entrada(
                Models.IngenieriaEjemplos.TituloBloque(n),
                Models.IngenieriaEjemplos.CrearSeccion(n)));
        }
        var barra = new Avalonia.Controls.StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        for (int i = 0; i < 40; i++)
        {
            int n = i + 1;
            // Held in a per-iteration local so each click handler captures its own entry.
            var item = lista[i];
            var btn = new Avalonia.Controls.Button { Content = $"Bloque {n}", Width = 98, Height = 26, Margin = new Thickness(0, 0, 5, 5), FontSize = 10 };
            btn.Click += (_, _) => IngenieriaViewModel.MostrarBloque(item.Titulo, item.Sec);
            barra.Children.Add(btn);
        }
        var vm = new IngenieriaViewModel();
        // With horizontal scrolling disabled and MaxHeight 180, buttons beyond that height scroll
        // vertically.
        var scroll = new Avalonia.Controls.ScrollViewer
        {
            Content = barra,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            MaxHeight = 180
        };
        // Row 0 sizes to the button strip, and row 1 gives the current view the remaining height.
        PanelMenu = new Avalonia.Controls.Grid();
        PanelMenu.RowDefinitions.Add(new Avalonia.Controls.RowDefinition(Avalonia.Controls.GridLength.Auto));
        PanelMenu.RowDefinitions.Add(new Avalonia.Controls.RowDefinition(Avalonia.Controls.GridLength.Star));
        Avalonia.Controls.Grid.SetRow(scroll, 0);
        Avalonia.Controls.Grid.SetRow(vm.VistaActual, 1);
        PanelMenu.Children.Add(scroll);
        PanelMenu.Children.Add(vm.VistaActual);
        // Replaces whatever content InitializeComponent set with this grid.
        this.Content = PanelMenu;
    }
}
