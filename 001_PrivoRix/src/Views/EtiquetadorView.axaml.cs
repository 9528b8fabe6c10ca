using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using static PrivoRix.Services.Etiquetador;

namespace PrivoRix.Views;

/// <summary>Diseñador de etiquetas sobre lienzo.</summary>
public partial class EtiquetadorView : UserControl
{
    private const string PrefBarra = "etiquetador_barra";

    private Pieza? _editando;
    private PrivoRix.Controls.LienzoEtiqueta _lienzo = null!;
    private TextBox _editor = null!;
    private EtiquetadorViewModel? _vmArchivo;

    // ── barras de herramientas personalizables ─────────────────────────────────

    /// <summary>Pone cada botón en el orden guardado y permite reordenarlos con el mouse.</summary>
    private void ArmarBarra()
    {
        var barra = this.FindControl<StackPanel>("Barra");
        if (barra is null) return;
        try
        {
            // An empty or absent preference leaves the bar in its markup order.
            var guardado = Prefs.GetTexto(PrefBarra, "").Split(',', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (guardado.Count > 0)
            {
                var hijos = ((Panel)barra).Children.ToList();
                var lugar = new Dictionary<Control, double>();
                double siguiente = -1;
                foreach (var c in hijos)
                {
                    int i = guardado.IndexOf(c.Tag as string ?? "");
                    // A button whose tag is missing from the saved list sits just after the
                    // previous button's slot, offset by 0.001. A button that comes first with no
                    // saved tag gets about -0.999 and stays in front. For example, saved "a,b"
                    // with children a, x, b gives slots 0, 0.001 and 1.
                    siguiente = i >= 0 ? i : siguiente + 0.001;
                    lugar[c] = siguiente;
                }
                // OrderBy is a stable sort, so buttons that get the same slot keep their current
                // relative order.
                var ordenados = hijos.OrderBy(h => lugar[h]).ToList();
                ((AvaloniaList<Control>)((Panel)barra).Children).Clear();
                ((AvaloniaList<Control>)((Panel)barra).Children).AddRange(ordenados);
            }
        }
        catch (Exception ex) { Services.Bitacora.Escribir("Etiquetador: orden de la barra", ex); }

        // Every drag persists the whole current order, not just the button that moved.
        new PrivoRix.Controls.ArrastreOrden(barra, false, (de, a) =>
        {
            ((AvaloniaList<Control>)((Panel)barra).Children).Move(de, a);
            // Buttons without a tag are stored as empty entries, and RemoveEmptyEntries drops them
            // on the next load.
            try { Prefs.SetTexto(PrefBarra, string.Join(",", ((Panel)barra).Children.Select(h => h.Tag as string ?? ""))); }
            catch (Exception ex) { Services.Bitacora.Escribir("Etiquetador: guardar el orden de la barra", ex); }
        }, null);
    }

    /// <summary>
    /// Task.Delay finishes off the UI thread, so the action is posted back to the dispatcher. A
    /// failure is logged instead of being lost in the continuation.
    /// </summary>
    private static void Despues(int ms, Action que) =>
        Task.Delay(ms).ContinueWith(_ => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            try { que(); } catch (Exception ex) { Services.Bitacora.Escribir("Etiquetador: después de una animación", ex); }
        }));

    /// <summary>Anima la entrada (o salida) de una fila del modelo con resorte corto.</summary>
    private static void Animar(Control fila, double deOpacidad, double aOpacidad, double deY, double aY, int retrasoMs)
    {
        if (fila is null) return;
        // A fresh TranslateTransform is set so the Y setters have a transform to act on, replacing
        // any earlier one.
        fila.RenderTransform = new Avalonia.Media.TranslateTransform();
        // Here "entrar" is true when opacity drops. For that case the animation is shorter (120
        // ms) and holds its final frame. The opposite case runs 170 ms and applies its first frame
        // during the delay.
        bool entrar = aOpacidad < deOpacidad;
        new Avalonia.Animation.Animation
        {
            Duration = TimeSpan.FromMilliseconds(entrar ? 120 : 170),
            Delay = TimeSpan.FromMilliseconds(Math.Max(0, retrasoMs)),
            Easing = new Avalonia.Animation.Easings.CubicEaseOut(),
            FillMode = entrar ? Avalonia.Animation.FillMode.Forward : Avalonia.Animation.FillMode.Backward,
            Children =
            {
                new Avalonia.Animation.KeyFrame { Cue = new Avalonia.Animation.Cue(0d),
                    Setters = { new Setter(Visual.OpacityProperty, deOpacidad), new Setter(Avalonia.Media.TranslateTransform.YProperty, deY) } },
                new Avalonia.Animation.KeyFrame { Cue = new Avalonia.Animation.Cue(1d),
                    Setters = { new Setter(Visual.OpacityProperty, aOpacidad), new Setter(Avalonia.Media.TranslateTransform.YProperty, aY) } },
            }
        }.RunAsync(fila);
    }

    // ── abrir y guardar archivos ───────────────────────────────────────────────

    private EtiquetadorViewModel? Vm => DataContext as EtiquetadorViewModel;

    private async Task<string?> Elegir(string titulo, string tipo, params string[] patrones)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top is null) return null;
        try
        {
            var archivos = await top.StorageProvider.OpenFilePickerAsync(new()
            {
                Title = titulo,
                AllowMultiple = false,
                FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType(tipo) { Patterns = patrones } },
            });
            // This is null when the user cancels or the file has no local path.
            return archivos.FirstOrDefault()?.TryGetLocalPath();
        }
        catch (Exception ex) { Services.Bitacora.Escribir("Etiquetador: elegir archivo", ex); return null; }
    }

    // ── trabajo en la mesa: borrado, espacio, zoom y teclado ──

    private void BorrarPieza(Pieza p) => Vm?.Quitar(p);

    private void Abarcar(Rect b) => _lienzo.Espacio = b.Size;

    /// <summary>Rueda del mouse: acerca o aleja la vista de la etiqueta.</summary>
    private void Rueda(object? sender, PointerDeltaEventArgs e)
    {
        var vm = Vm;
        if (vm is null) return;
        // Each wheel step scales the zoom multiplicatively. For example, a delta of 0.1 takes 2 to
        // 2.2. The result is clamped to the range 0.25 to 8. A negative delta divides by the factor
        // of the matching positive delta, so a delta of -1 halves the zoom that +1 doubles.
        double paso = e.Delta.Y >= 0 ? 1 + e.Delta.Y : 1 / (1 - e.Delta.Y);
        vm.Zoom = Math.Clamp(vm.Zoom * paso, 0.25, 8);
        e.Handled = true;
    }

    /// <summary>Escape cierra el panel abierto; Supr o Retroceso quitan la pieza elegida.</summary>
    private void Tecla(object? sender, KeyEventArgs e)
    {
        var vm = Vm; if (vm is null) return;
        if (e.Key == Key.Escape)
        {
            // Escape closes only one panel per press, in this priority order. If no panel is open,
            // the key is left unhandled.
            if (vm.ColorAbierto) vm.ColorAbierto = false;
            else if (vm.EliminarAbierto) vm.EliminarAbierto = false;
            else if (vm.ModelosAbierto) vm.ModelosAbierto = false;
            else if (vm.ImprimirAbierto) vm.ImprimirAbierto = false;
            else return;
            e.Handled = true;
            return;
        }
        // Delete and Backspace are ignored while typing in text, numeric or combo inputs, so they
        // still edit those fields. They are also ignored while a dialog panel is open.
        if ((e.Key == Key.Delete || e.Key == Key.Back)
            && vm.PiezaSel is { } selPieza && !vm.EliminarAbierto && !vm.ModelosAbierto && !vm.ImprimirAbierto
            && e.Source is Avalonia.Visual fuenteTecla
            && !fuenteTecla.GetSelfAndVisualAncestors().Any(x => x is TextBox or NumericUpDown or ComboBox))
        { vm.Quitar(selPieza); e.Handled = true; }
    }

    // ── miembros de tabla ──────────────────────────────────────────────────────

    /// <summary>Busca el nodo del árbol al que pertenece el control de origen.</summary>
    internal static EtqNodo? NodoDe(object origen)
    {
        if (origen is not Visual v) return null;
        // This returns the nearest ancestor, including the control itself, whose DataContext is an
        // EtqNodo.
        return v.GetSelfAndVisualAncestors()
            .OfType<Control>().Select(c => c.DataContext)
            .OfType<EtqNodo>().FirstOrDefault();
    }

    /// <summary>Transformación de traslado y escala en formato de estilo.</summary>
    internal static string Traslado(double x, double y, double escala) =>
        string.Create(CultureInfo.InvariantCulture, $"translate({x:0.#}px, {y:0.#}px) scale({escala:0.##})");

    /// <summary>Celda de texto de una fila del archivo; su opacidad sigue al tono de la fila.</summary>
    internal static TextBlock CeldaTexto(EtqFilaArchivo? f, string texto, bool numero = false)
    {
        var t = new TextBlock
        {
            Text = texto,
            Margin = new Thickness(10, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 260,
            Opacity = f?.Tono ?? 1d,
        };
        if (numero) t.FontWeight = FontWeight.SemiBold;
        // The handler keeps the TextBlock reachable for as long as the row object lives.
        if (f is not null)
            f.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Tono") t.Opacity = f.Tono;
            };
        return t;
    }

    /// <summary>Intro confirma la edición del texto; Escape la descarta.</summary>
    private void EditorTecla(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            TerminarEdicion(true);
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape)
        {
            TerminarEdicion(false);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Losing focus commits the edit, the same as pressing Enter.
    /// </summary>
    private void EditorSinFoco(object? sender, FocusChangedEventArgs e) => TerminarEdicion(true);
}
