using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using PrivoRix.Services;
using PrivoRix.Controls;

namespace PrivoRix.Views;

/// <summary>
/// Pedidos del día — planilla editable:
/// una fila por cliente y una columna por producto.
/// </summary>
public partial class PedidosDiaView : UserControl
{
    private PrivoRix.ViewModels.PedidosDiaViewModel? _vm;
    private readonly DataGrid _grilla;
    private const string MarcaProducto = "producto";

    public PedidosDiaView()
    {
        InitializeComponent();
        _grilla = Grilla;
        DataContextChanged += (_, _) =>
        {
            if (_vm != null)
            {
                // Unhook the previous view model first, so a replaced DataContext stops rebuilding
                // columns or moving focus here.
                _vm.ColumnasCambiaron -= ArmarColumnas;
                _vm.PedirFoco -= Enfocar;
            }
            _vm = DataContext as PedidosDiaViewModel;
            if (_vm != null)
            {
                _vm.ColumnasCambiaron += ArmarColumnas;
                _vm.PedirFoco += Enfocar;
                ArmarColumnas();
            }
        };
        // Tunnel routing lets the grid see Tab, Enter and the arrows before the cell TextBox or
        // the DataGrid handles them itself.
        _grilla.AddHandler(InputElement.KeyDownEvent, AlTeclear, RoutingStrategies.Tunnel);
        // Enter en la hora agrega la fila
        HoraFila.KeyDown += AlPresionar;
        // sugerencias de columna: Enter elige, ↓/↑ navegan, Esc cierra
        BuscadorColumna.AddHandler(InputElement.KeyDownEvent, AlTeclearBuscador, RoutingStrategies.Tunnel);
        // clic en una sugerencia del popup = elegirla (mouse, no solo teclado)
        ListaColumnas.AddHandler(InputElement.PointerReleasedEvent, (_, e) =>
        {
            if (_vm is null) return;
            // A click usually lands on the TextBlock inside the item, so walk up to the
            // ListBoxItem to reach its SugerenciaMov.
            if ((e.Source as Visual)?.GetSelfAndVisualAncestors().OfType<ListBoxItem>().FirstOrDefault() is { } item
                && item.DataContext is SugerenciaMov s) _vm.ElegirColumna(s);
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>Una columna de cantidad por cada producto de la vista; se vuelven a
    /// armar cada vez que el VM avisa con ColumnasCambiaron.</summary>
    private void ArmarColumnas()
    {
        if (_vm is null) return;
        // Only columns tagged as product columns are removed, so the fixed columns survive every
        // rebuild.
        foreach (var col in _grilla.Columns.Where(c => Equals(c.Tag, MarcaProducto)).ToList())
            _grilla.Columns.Remove(col);
        // After removal only the fixed columns remain, and the last one is "Total fila"; inserting
        // at Count - 1 keeps the product columns just before it.
        var inicio = _grilla.Columns.Count - 1; // antes del total de fila
        for (var i = 0; i < _vm.Productos.Count; i++)
        {
            var p = _vm.Productos[i];
            // Copy of i for the template lambda; the loop variable itself is shared by every
            // iteration's closure.
            var indice = i;
            // cabecera con nombre + unidad
            var cab = new StackPanel { Spacing = 0, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            cab.Children.Add(new TextBlock { Text = p.Nombre, FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Classes = { "cabeza-producto" } });
            cab.Children.Add(new TextBlock
            {
                Text = p.Unidad.Length > 0 ? p.Unidad : "und",
                FontSize = 11, Opacity = 0.7,
                Classes = { "cabeza-producto" },
            });
            ToolTip.SetTip(cab, $"{p.Nombre} ({p.Codigo}) · en {(p.Unidad.Length > 0 ? p.Unidad : "unidades")}");
            _grilla.Columns.Insert(inicio + i, new DataGridTemplateColumn
            {
                Tag = MarcaProducto,
                Header = cab,
                // ancho según el nombre, con tope 200
                Width = new DataGridLength(Ancho(p.Nombre)),
                CellTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FilaPedidoDiaRow>(
                (_, _) => Celda(indice)
                ),
            });
        }
    }

    /// <summary>Ancho de la columna según el nombre medido en px: si pasa de 110 px
    /// y tiene más de una palabra se reparte en dos líneas; siempre entre 96 y 200.</summary>
    private static double Ancho(string nombre)
    {
        static double Medir(string t) => new Avalonia.Media.TextFormatting.TextLayout(t,
            new Avalonia.Media.Typeface(Avalonia.Media.FontFamily.Default, Avalonia.Media.FontStyle.Normal,
                Avalonia.Media.FontWeight.SemiBold),
            12.5, null).Width;
        var palabras = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var uno = Medir(nombre);
        // Example: a 150 px name of two words measuring 70 and 80 px gives max(80, 75 + 12) = 87,
        // and 87 + 46 = 133 px.
        double carga = uno <= 110 || palabras.Length < 2
            ? uno
            : Math.Max(palabras.Max(Medir), uno / 2 + 12);
        return Math.Clamp(carga + 46, 96, 200);
    }

    /// <summary>Teclado dentro de la grilla: Tab y Enter avanzan (con Shift retroceden),
    /// las flechas se mueven; izquierda/derecha solo en el borde del texto o con todo
    /// seleccionado. El destino lo decide el VM.</summary>
    private void AlTeclear(object? sender, KeyEventArgs e)
    {
        if (_vm is null || e.Source is not Visual origen) return;
        if (origen.GetSelfAndVisualAncestors().OfType<TextBox>().FirstOrDefault() is not { } caja) return;
        // Boxes without an int Tag or without a row as DataContext are left to their default key
        // handling.
        if (caja.Tag is not int columna || caja.DataContext is not FilaPedidoDiaRow fila) return;
        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Empty or fully selected text lets Left/Right leave the cell at any caret position.
        var vacio = (caja.Text ?? "").Length == 0
            || Math.Abs(caja.SelectionEnd - caja.SelectionStart) == (caja.Text ?? "").Length;
        var accion = e.Key switch
        {
            Key.Tab => shift ? "shifttab" : "tab",
            Key.Enter => shift ? "shifttab" : "enter",
            Key.Down => "down",
            Key.Up => "up",
            Key.Left when vacio || caja.CaretIndex == 0 => "left",
            Key.Right when vacio || caja.CaretIndex >= (caja.Text ?? "").Length => "right",
            _ => null,
        };
        if (accion is null) return;
        // The key is consumed even when the view model returns no destination, so Tab never falls
        // through to default focus movement.
        e.Handled = true;
        if (_vm.Destino(fila, columna, accion) is { } destino)
            Enfocar(destino.Item1, destino.Item2);
    }

    private TextBox? Buscar(FilaPedidoDiaRow fila, int columna)
        => _grilla.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(t => t.Tag is int c && c == columna && t.DataContext == fila && t.IsEffectivelyVisible);

    /// <summary>Lleva el foco a la celda: la grilla arma sus celdas de forma
    /// asíncrona, así que se reintenta cada 35 ms durante un segundo.</summary>
    private void Enfocar(FilaPedidoDiaRow fila, int columna)
    {
        // The clamp keeps the scroll target a valid column even when 2 + columna falls outside the
        // grid.
        _grilla.ScrollIntoView(fila, _grilla.Columns[Math.Clamp(2 + columna, 0, _grilla.Columns.Count - 1)]);
        var inicio = DateTime.UtcNow;
        var t = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(35) };
        t.Tick += (_, _) =>
        {
            // Give up after one second if the cell never appears, so the timer always stops.
            if ((DateTime.UtcNow - inicio).TotalMilliseconds > 1000) { t.Stop(); return; }
            if (Buscar(fila, columna) is not { } caja) return; // la celda aún no está armada: esperar
            // The grid is focused before the box.
            t.Stop(); _grilla.Focus();
            caja.Focus(); caja.SelectAll();
        };
        t.Start();
    }

    private void AlCambiar(object? sender, RoutedEventArgs e)
    {
        // Only the hour box triggers the hour check on losing focus.
        if (e.Source is TextBox { Classes: var clases } t && clases.Contains("hora")
            && t.DataContext is FilaPedidoDiaRow fila)
            _vm?.RevisarHora(fila);
    }

    private void AlPresionar(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _vm is not null)
        {
            // Enter in the hour box runs the same command as the "Agregar fila" button.
            _vm.AgregarFilaCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void AlTeclearBuscador(object? sender, KeyEventArgs e)
    {
        if (_vm is null) return;
        if (e.Key == Key.Enter) { _vm.ElegirColumnaConEnter(); e.Handled = true; return; }
        if (e.Key == Key.Escape) { _vm.CerrarSugerenciasColumna(); e.Handled = true; return; }
        if (e.Key == Key.Down) { _vm.MoverSugerenciaColumna(+1); e.Handled = true; return; }
        if (e.Key == Key.Up) { _vm.MoverSugerenciaColumna(-1); e.Handled = true; }
    }
}
