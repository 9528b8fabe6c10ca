/*
 * Wires the label editor's controls, looked up by name, to their handlers: image and label
 * buttons, the eyedropper, dropping files on the canvas, the spreadsheet tables, the record box
 * and dragging fields. It also runs an in-place TextBox that edits a piece's text on the canvas.
 * EditarSobreLaEtiqueta stores the piece in _editando and shows _editor, and TerminarEdicion
 * clears it, hides the editor and writes the text back through Vm. Keyboard, pinch-zoom and
 * colour-swatch handlers, plus small static helpers for nodes, CSS transforms, list items and
 * table cells, complete the partial view.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using static PrivoRix.Services.Etiquetador;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EtiquetadorView : UserControl
{
    /// <summary>Imagen, abrir, cuentagotas y soltar archivos sobre el lienzo.</summary>
    private void ArmarImagenes()
    {
        // Every lookup is guarded, so a control missing from the markup simply gets no handler.
        if (this.FindControl<Button>("BtnImagen") is { } btnImg) btnImg.Click += ElegirImagen;
        if (this.FindControl<Button>("BtnAbrir") is { } btnAb) btnAb.Click += AbrirEtiqueta;
        // The eyedropper button is wired only when the Cuentagotas control exists, because
        // CogerColor depends on _gotero.
        if (this.FindControl<Cuentagotas>("Gotero") is { } gotero)
        {
            _gotero = gotero;
            gotero.Elegido += ColorDePantalla;
            if (this.FindControl<Button>("BtnCuentagotas") is { } cga) cga.Click += CogerColor;
        }
        if (_lienzo is { } lienzo)
        {
            DragDrop.SetAllowDrop(lienzo, true);
            // A drag offers Copy only when it carries files, and None otherwise, which stops a
            // drop from being accepted.
            lienzo.AddHandler(DragDrop.DragOverEvent,
                (_, e) => e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
                    ? DragDropEffects.Copy : DragDropEffects.None);
            lienzo.AddHandler(DragDrop.DropEvent, SoltarEnLienzo);
        }
    }

    /// <summary>
    /// Los datos: la planilla (abrir y sus tablas), los ítems, la caja del registro y los campos
    /// que se arrastran a la etiqueta.
    /// </summary>
    private void ArmarArchivo()
    {
        if (this.FindControl<Button>("BtnArchivo") is { } bA) bA.Click += ElegirPlanilla;
        if (this.FindControl<Button>("BtnOtroArchivo") is { } bO) bO.Click += ElegirPlanilla;
        // These fields are assigned even when the lookup returns null, so any code that uses them
        // has to check for null.
        tabla = this.FindControl<DataGrid>("TablaArchivo");
        if (tabla != null) tabla.SelectionChanged += AlElegirFilaArchivo;
        tablaItems = this.FindControl<DataGrid>("TablaItems");
        if (tablaItems != null) tablaItems.SelectionChanged += AlElegirItem;
        caja = this.FindControl<TextBox>("CajaRegistro");
        if (caja != null)
        {
            caja.TextChanged += CajaCambia;
            caja.GotFocus += CajaEntra;
            caja.KeyDown += CajaTeclas;
        }
        campos = this.FindControl<ItemsControl>("Campos");
        vuelo = this.FindControl<Border>("CampoEnVuelo");
        vueloTexto = this.FindControl<TextBlock>("CampoEnVueloTexto");
        // Field dragging needs the floating border and its text, so its four handlers are attached
        // only when all three controls were found.
        if (campos != null && vuelo != null && vueloTexto != null)
        {
            campos.AddHandler(PointerPressedEvent, CampoPulsado, RoutingStrategies.Bubble);
            campos.PointerMoved += CampoMovido;
            campos.PointerReleased += CampoSoltado;
            campos.PointerCaptureLost += CampoPerdido;
        }
        DataContextChanged += AlCambiarVmArchivo;
    }

    // ===== Editar el texto sobre la etiqueta =====
    private void ArmarEditor()
    {
        var ed = _editor; if (ed == null) return;
        // Overriding the theme keys in the editor's own resources keeps it white with black text
        // in the pointer-over and focused states too.
        foreach (var k in new[] { "TextControlBackground", "TextControlBackgroundPointerOver",
                                  "TextControlBackgroundFocused" })
            ed.Resources[k] = Brushes.White;      // IBrush en el diccionario
        foreach (var k in new[] { "TextControlForeground", "TextControlForegroundPointerOver",
                                  "TextControlForegroundFocused" })
            ed.Resources[k] = Brushes.Black;
        ed.Foreground = Brushes.Black;
        ed.CaretBrush = Brushes.Black;
        // Return commits and Escape discards; both mark the key handled so it goes no further.
        ed.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Return) { TerminarEdicion(guardar: true); e.Handled = true; }
            else if (e.Key == Key.Escape) { TerminarEdicion(guardar: false); e.Handled = true; }
        };
        ed.LostFocus += (_, _) => TerminarEdicion(guardar: true);
    }

    private void EditarSobreLaEtiqueta(Pieza p)
    {
        var vm = Vm; if (vm == null || _lienzo == null || _editor == null) return;
        // A piece that cannot be written gets a notice from the view model instead of the editor.
        if (!vm.SePuedeEscribir(p)) { vm.AvisarDato(p); return; }
        var r = _lienzo.RectDe(p);
        _editando = p;
        _editor.Text = p.Texto;
        // Puntos tipográficos a milímetros, por la escala del lienzo.
        _editor.FontSize = Math.Max(6, p.Pt * (25.4 / 72) * _lienzo.Escala);
        _editor.FontWeight = p.Negrita ? FontWeight.Bold : FontWeight.Normal;
        _editor.FontStyle = p.Cursiva ? FontStyle.Italic : FontStyle.Normal;
        // An unknown font name can throw here, and then the default family is used.
        try { _editor.FontFamily = p.Fuente.Length > 0 ? new FontFamily(p.Fuente) : FontFamily.Default; }
        catch { _editor.FontFamily = FontFamily.Default; }
        // The editor sits 3 left and 1 up from the piece's rectangle, clamped at 0, and is at
        // least 90 wide or the piece width plus 12.
        _editor.Margin = new Thickness(Math.Max(0, r.X - 3), Math.Max(0, r.Y - 1), 0, 0);
        _editor.MinWidth = Math.Max(90, r.Width + 12);
        _editor.IsVisible = true;
        // Focus is posted at Input priority so it runs after the editor becomes visible; selecting
        // all lets typing replace the text.
        Dispatcher.UIThread.Post(() => { _editor.Focus(); _editor.SelectAll(); },
                                 DispatcherPriority.Input);
    }

    private void TerminarEdicion(bool guardar)
    {
        if (_editor == null || _editando == null) return;
        // _editando is cleared before anything else, so a LostFocus raised by hiding the editor or
        // focusing the canvas returns at the guard and cannot save a discarded edit.
        var p = _editando; _editando = null;
        _editor.IsVisible = false;
        // The text is written only when it changed; a null editor text counts as empty.
        if (guardar && Vm is { } vm && (_editor.Text ?? "") != p.Texto)
            vm.EscribirTexto(p, _editor.Text ?? "");
        _lienzo?.Focus();
    }

    private void QuitarPieza(Pieza p) => Vm?.Quitar(p);

    /// <summary>
    /// The canvas takes the size of the bounds as its available space; _lienzo must already be set.
    /// </summary>
    private void ActualizarEspacio(Rect limites) => _lienzo!.Espacio = limites.Size;

    private void AlPellizcar(object? sender, PointerDeltaEventArgs e)
    {
        var vm = Vm; if (vm == null) return;
        // Example: Zoom 2 with Delta.Y 0.1 becomes 2.2; the result always stays between 0.25 and
        // 8.
        vm.Zoom = Math.Clamp(vm.Zoom * (1 + e.Delta.Y), 0.25, 8);
        e.Handled = true;
    }

    private void AlClicarColor(object? sender, RoutedEventArgs e)
    {
        // The click is traced up to the nearest Button, which must have the "color" class and an
        // EtqColor as its DataContext. The target comes from the Tag of the enclosing
        // ItemsControl, so the same swatches can serve different targets.
        if (Vm is not { } vm || e.Source is not Visual origen) return;
        var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
        if (boton == null || !boton.Classes.Contains("color") || boton.DataContext is not EtqColor color) return;
        if (boton.GetVisualAncestors().OfType<ItemsControl>().FirstOrDefault()?.Tag is string destino)
        {
            vm.PonerColor(destino, color.Hex);
            e.Handled = true;
        }
    }

    private void AlPulsarTecla(object? sender, KeyEventArgs e)
    {
        var vm = Vm; if (vm == null) return;
        // Each Escape closes one panel, checked in the order colour, delete, models, print; if
        // none is open the key is left unhandled.
        if (e.Key == Key.Escape)
        {
            if (vm.ColorAbierto) vm.ColorAbierto = false;
            else if (vm.EliminarAbierto) vm.EliminarAbierto = false;
            else if (vm.ModelosAbierto) vm.ModelosAbierto = false;
            else if (vm.ImprimirAbierto) vm.ImprimirAbierto = false;
            else return;
            e.Handled = true;
            return;
        }
        // Back or Delete removes the selected piece only while no dialog is open and the key did
        // not come from a text box, number box or combo box, so editing in those still works.
        if (e.Key is Key.Back or Key.Delete
            && vm.PiezaSel is { } pieza
            && !vm.EliminarAbierto && !vm.ModelosAbierto && !vm.ImprimirAbierto
            && e.Source is Visual origen
            && !origen.GetSelfAndVisualAncestors().Any(x => x is TextBox or NumericUpDown or ComboBox))
        {
            vm.Quitar(pieza);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Returns the DataContext of the nearest control, itself included, whose context is an
    /// EtqNodo, or null when there is none or the source is not a Visual.
    /// </summary>
    internal static EtqNodo? NodoDe(object? origen)
    {
        if (origen is not Visual v) return null;
        return v.GetSelfAndVisualAncestors().OfType<Control>()
                .Select(c => c.DataContext).OfType<EtqNodo>().FirstOrDefault();
    }

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator. Example: (12.34, 5, 1.5) gives
    /// "translate(12.3px, 5px) scale(1.5)".
    /// </summary>
    internal static string TransformacionCss(double x, double y, double escala) =>
        string.Create(CultureInfo.InvariantCulture, $"translate({x:0.#}px, {y:0.#}px) scale({escala:0.##})");

    internal static void RestaurarItem(ListBoxItem? item)
    {
        if (item == null) return;
        // Transitions are removed first so the reset values apply at once without animating.
        item.Transitions = null;
        item.RenderTransform = null;
        item.Opacity = 1;
        item.ZIndex = 0;
        item.IsHitTestVisible = true;
    }

    /// <summary>
    /// The cell's opacity follows the row's Tono (1 when there is no row) and is updated whenever
    /// the row raises a change for Tono.
    /// </summary>
    internal static TextBlock CeldaTexto(EtqFilaArchivo? f, string texto, bool numero = false)
    {
        var t = new TextBlock
        {
            Text = texto,
            Margin = new Thickness(10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 260,
            Opacity = f?.Tono ?? 1,
        };
        if (numero) t.FontWeight = FontWeight.SemiBold;
        if (f != null)
            f.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Tono") t.Opacity = f.Tono;
            };
        return t;
    }

    /// <summary>
    /// Same key rule as the editor's own KeyDown handler: Return saves and Escape cancels.
    /// </summary>
    private void EditorTecla(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return) { TerminarEdicion(guardar: true); e.Handled = true; }
        else if (e.Key == Key.Escape) { TerminarEdicion(guardar: false); e.Handled = true; }
    }

    private void EditorPerdioFoco(object? sender, FocusChangedEventArgs e) => TerminarEdicion(guardar: true);
}
