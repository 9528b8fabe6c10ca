/*
 * Implements drag-and-drop reordering of stage rows. Once the pointer moves more than 5 pixels
 * past the press point, the row is snapshotted into a floating ghost on the "CapaArrastre" canvas,
 * which follows the pointer. On each move, hit testing finds the row under the pointer, flags its
 * upper or lower half as the drop mark and records an insertion index. Releasing the button posts
 * a move to the view model through the UI dispatcher. Escape or lost capture end the drag without
 * moving anything.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConfigFabricaView : UserControl
{
    /// <summary>
    /// Pointer position at press, in this control's coordinates; while it is null, moves are
    /// ignored.
    /// </summary>
    private Point? _prensa;
    /// <summary>
    /// Offset of the pointer inside the grabbed row, subtracted so the ghost keeps the same grab
    /// point under the cursor.
    /// </summary>
    private Vector _agarre;
    private EtapaRow? _tomada;
    private Border? _filaCtrl;
    private Control? _fantasma;
    private bool _arrastrando;
    private EtapaRow? _marcada;
    /// <summary>
    /// Insertion index into vm.Etapas, or -1 when the pointer is over no row.
    /// </summary>
    private int _indiceCaida;

    private void AlMover(object? sender, PointerEventArgs e)
    {
        if (_prensa == null || _tomada == null || _filaCtrl == null) return;

        // Si se soltó el botón, abortar.
        var punto = e.GetCurrentPoint(this);
        if (!punto.Properties.IsLeftButtonPressed) { Limpiar(); return; }

        var pos = e.GetPosition(this);
        if (!_arrastrando)
        {
            var d = pos - _prensa.Value;
            // The threshold is checked per axis: a move of (3, 4) is ignored, while (6, 0) starts
            // the drag.
            if (Math.Abs(d.X) < 5 && Math.Abs(d.Y) < 5) return;
            Empezar(e);
        }

        var capa = this.FindControl<Canvas>("CapaArrastre");
        if (capa != null && _fantasma != null)
        {
            var cp = e.GetPosition(capa);
            Canvas.SetLeft(_fantasma, cp.X - _agarre.X);
            Canvas.SetTop(_fantasma, cp.Y - _agarre.Y);
        }

        MarcarCaida(pos);
        e.Handled = true;
    }

    private void Empezar(PointerEventArgs e)
    {
        _arrastrando = true;
        var fila = _filaCtrl!;
        // The bitmap is sized in physical pixels: a 200x40 row at scaling 1.5 gives a 300x60
        // bitmap at 144 DPI, which still displays at 200x40 units.
        var escala = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
        // Max with 1 avoids a zero-size bitmap for a row that has not been measured yet.
        var w = Math.Max(1, fila.Bounds.Width);
        var h = Math.Max(1, fila.Bounds.Height);

        Control fantasma;
        try
        {
            var rtb = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(w * escala), (int)Math.Ceiling(h * escala)),
                                             new Vector(96 * escala, 96 * escala));
            rtb.Render(fila);
            fantasma = new Image { Source = rtb, Width = w, Height = h, Stretch = Stretch.Fill };
        }
        catch
        {
            // If rendering the snapshot throws, a tinted box of the same size is used instead.
            fantasma = new Border { Width = w, Height = h, Background = Brushes.SteelBlue, Opacity = 0.4 };
        }

        _fantasma = new Border
        {
            Child = fantasma,
            Background = (this.TryFindResource("SuperficieSuave", ActualThemeVariant, out var sb) ? sb as IBrush : null) ?? Brushes.White,
            BoxShadow = new BoxShadows(new BoxShadow { Color = Color.FromArgb(100, 0, 0, 0), Blur = 22, OffsetY = 8 }),
            CornerRadius = new Avalonia.CornerRadius(8),
            Opacity = 0.97
        };

        var capa = this.FindControl<Canvas>("CapaArrastre");
        capa?.Children.Add(_fantasma);

        fila.Classes.Add("tomada");
        // Capturing keeps move and release events coming to this control after the pointer leaves
        // it.
        e.Pointer.Capture(this);
    }

    private void MarcarCaida(Point pos)
    {
        if (DataContext is not ConfigFabricaViewModel vm) return;

        var visual = InputHitTest(pos) as Visual;
        var borde = visual?.GetSelfAndVisualAncestors().OfType<Border>()
                           .FirstOrDefault(b => b.Classes.Contains("fila-etapa"));

        // The previous mark is cleared first, so at most one row shows a drop indicator.
        if (_marcada != null) { _marcada.CaeArriba = _marcada.CaeAbajo = false; }
        _marcada = null;
        _indiceCaida = -1;

        var etapa = (borde as Control)?.Tag as EtapaRow;
        if (etapa == null) return;

        var y = pos.Y;
        // If TranslatePoint returns null, the comparison below is false and the drop counts as the
        // lower half.
        var centroY = borde!.TranslatePoint(new Point(0, borde.Bounds.Height / 2), this)?.Y;
        var mitadArriba = y < centroY;
        // Over the lower half of the row at index 2 this gives 3; over the upper half it gives 2.
        _indiceCaida = vm.Etapas.IndexOf(etapa) + (mitadArriba ? 0 : 1);

        _marcada = etapa;
        if (mitadArriba) etapa.CaeArriba = true; else etapa.CaeAbajo = true;
    }

    private void AlSoltar(object? sender, PointerReleasedEventArgs e)
    {
        if (!_arrastrando || _tomada == null || DataContext is not ConfigFabricaViewModel vm)
        { Limpiar(); return; }

        var etapa = _tomada;
        // Read into locals before the Limpiar call and captured by the posted lambda.
        var indice = _indiceCaida;
        e.Pointer.Capture(null);
        Limpiar();
        if (indice >= 0)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => vm.MoverA(etapa, indice));
        e.Handled = true;
    }

    private void AlPerderCaptura(object? sender, PointerCaptureLostEventArgs e)
    {
        // Losing capture mid-drag ends the drag without moving the row.
        if (_arrastrando) Limpiar();
    }

    private void AlCancelar(object? sender, KeyEventArgs e)
    {
        // Escape only acts while a drag is in progress.
        if (e.Key == Key.Escape && _arrastrando) { Limpiar(); e.Handled = true; }
    }
}
