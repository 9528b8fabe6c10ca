/*
 * Code-behind for a reminders view. The constructor finds grid columns by their header text and
 * sets what copying a cell puts on the clipboard. It also sets the view model's navigation
 * callback whenever the data context changes, and catches F4 before child controls see it. Static
 * helpers build a rounded caption pill and a wrap-panel color palette whose buttons bind to each
 * item's Brush and Nombre. A text handler narrows the view model's seller list by a
 * case-insensitive substring.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views;

public partial class RecordatoriosView : UserControl
{
    public RecordatoriosView()
    {
        InitializeComponent();

        // Columns are matched by exact header text, so if a header changes in the markup the
        // clipboard binding is skipped without error; the two audit grids use different headers
        // ("Pos.#" and "Pos #").
        var colConteoCol = DgAuditoriaColeccion.Columns.FirstOrDefault(c => c.Header?.ToString() == "Pos.#");
        if (colConteoCol != null) colConteoCol.ClipboardContentBinding = new Avalonia.Data.Binding("Posicion");

        var colConteoDg = DgAuditoria.Columns.FirstOrDefault(c => c.Header?.ToString() == "Pos #");
        if (colConteoDg != null) colConteoDg.ClipboardContentBinding = new Avalonia.Data.Binding("ConteoDisplay");

        var colStockHist = DgStockHistorico.Columns.FirstOrDefault(c => c.Header?.ToString() == "Código");
        if (colStockHist != null) colStockHist.ClipboardContentBinding = new Avalonia.Data.Binding("Codigo");

        // Runs on every data context change, so each new view model gets the callback, which
        // navigates with depth 1.
        DataContextChanged += (_, _) =>
        {
            if (DataContext is RecordatoriosViewModel vm)
                vm.RequestNavigate = dest => App.NavegarDesdeDetalle(dest, depth: 1);
        };

        // Tunnel routing lets the view see F4 before a focused child does; setting Handled stops
        // the key from reaching that child, and it acts only while TabsDroplet is visible.
        this.AddHandler(KeyDownEvent, (s, e) =>
        {
            if (e.Key == Key.F4 && TabsDroplet.IsVisible)
            {
                CtlAplazar.ConfirmarAplazamiento();
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private async void Desahuciar_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) { }

    /// <summary>
    /// Builds a pill that ignores the pointer; bg and fg must be color strings Color.Parse accepts,
    /// or it throws, and dark picks a dark or a white border.
    /// </summary>
    private static Avalonia.Controls.Control? Caption(string text, string bg, string fg, bool dark)
    {
        var tb = new Avalonia.Controls.TextBlock
        {
            Text = text,
            FontSize = 14,
            FontWeight = Avalonia.Media.FontWeight.Bold,
            Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(fg))
        };
        var pill = new Avalonia.Controls.Border
        {
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(bg)),
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(dark ? "#2d1000" : "#ffffff")),
            BorderThickness = new Avalonia.Thickness(1.5),
            CornerRadius = new Avalonia.CornerRadius(14),
            Padding = new Avalonia.Thickness(10, 12, 10, 6),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            IsHitTestVisible = false,
            Child = tb
        };
        return pill;
    }

    // ── Paleta de colores: panel en rejilla y botón redondo por color ──
    private static readonly ITemplate<Panel?> ColoresItemsPanel =
        new FuncTemplate<Panel?>(() => new Avalonia.Controls.WrapPanel());

    /// <summary>
    /// Each button's Tag binds with an empty path to the whole item, so a handler can read the
    /// chosen color entry from the button.
    /// </summary>
    private static readonly FuncDataTemplate<object> ColorItemTemplate = new((_, _) =>
    {
        var muestra = new Avalonia.Controls.Border
        {
            Width = 26,
            Height = 26,
            CornerRadius = new Avalonia.CornerRadius(13)
        };
        muestra.Bind(Avalonia.Controls.Border.BackgroundProperty, new Avalonia.Data.Binding("Brush"));

        var boton = new Avalonia.Controls.Button
        {
            Width = 34,
            Height = 34,
            Padding = new Avalonia.Thickness(0),
            Margin = new Avalonia.Thickness(3),
            CornerRadius = new Avalonia.CornerRadius(17),
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Colors.Transparent),
            BorderThickness = new Avalonia.Thickness(0),
            Content = muestra
        };
        boton.Classes.Add("rc-color");
        boton.Bind(Avalonia.Controls.Control.TagProperty, new Avalonia.Data.Binding());
        boton.Bind(Avalonia.Controls.ToolTip.TipProperty, new Avalonia.Data.Binding("Nombre"));
        return boton;
    });

    // ── Filtro de vendedores por texto ──
    private void TxtFiltroVendedor_TextChanged(object? sender, TextChangedEventArgs e)
    {
        if (DataContext is not ViewModels.RecordatoriosViewModel vm) return;
        // Trimming and lowering make the match case-insensitive, e.g. "  Ana " becomes "ana" and
        // matches "Mariana".
        var filtro = TxtFiltroVendedor.Text?.Trim().ToLowerInvariant() ?? "";
        if (string.IsNullOrEmpty(filtro))
        {
            // An empty filter assigns the full list itself rather than a filtered copy.
            vm.VendedoresFiltradosRaw = vm.VendedoresAcciones;
        }
        else
        {
            // Builds a new list on every keystroke and assigns it to VendedoresFiltradosRaw.
            vm.VendedoresFiltradosRaw = vm.VendedoresAcciones
                .Where(v => v.Nombre.ToLowerInvariant().Contains(filtro))
                .ToList();
        }
    }
}
