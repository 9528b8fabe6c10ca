using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views;

/// <summary>
/// Configurar fábrica: cada etapa lleva botones ‹ › que la mueven un puesto
/// arriba o abajo. Además, arrastrarla con el botón izquierdo reordena el
/// flujo: al tomar una etapa queda agarrada donde se la sujetó y se va
/// marcando el punto de caída en la fila sobre la que está el cursor.
/// Al soltar queda colocada en ese sitio; Esc la devuelve. El punto de caída
/// se cuenta por la posición de la etapa en la lista del ViewModel.
/// </summary>
public partial class ConfigFabricaView : UserControl
{
    private Point? _prensa;
    private Vector _agarre;
    private EtapaRow? _tomada;
    private Border? _filaCtrl;
    private Control? _fantasma;
    private bool _arrastrando;
    private int _indiceCaida = -1;
    private EtapaRow? _marcada;

    public ConfigFabricaView()
    {
        InitializeComponent();

        // Los botones de la cuadrícula no deben disparar el arrastre.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual owner || DataContext is not ConfigFabricaViewModel vm) return;
            var btn = owner.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch (btn?.Tag)
            {
                case EtapaRow et when btn.Classes.Contains("et-subir"): vm.Mover(et, -1); break;
                case EtapaRow et when btn.Classes.Contains("et-bajar"): vm.Mover(et, +1); break;
                case EtapaRow et when btn.Classes.Contains("et-editar"): vm.EditarEtapa(et); break;
                case OperarioRow op when btn.Classes.Contains("op-editar"): vm.EditarOperario(op); break;
                case EstandarProductoRow es when btn.Classes.Contains("es-quitar"): vm.QuitarEstandar(es); break;
                // Any other button stays unhandled, so its own handlers still run.
                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Tunnel lets the view see the press before the row's child controls handle it.
        AddHandler(InputElement.PointerPressedEvent, AlPresionar, RoutingStrategies.Tunnel);
        AddHandler(InputElement.PointerMovedEvent, AlMover, RoutingStrategies.Tunnel);
        AddHandler(InputElement.PointerReleasedEvent, AlSoltar, RoutingStrategies.Tunnel);
        AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => { if (_arrastrando) Limpiar(); }, RoutingStrategies.Bubble, handledEventsToo: false);
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Tunnel so Esc cancels the drag even when a child control has focus.
            if (e.Key == Key.Escape && _arrastrando) { Limpiar(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
    }

    private void AlPresionar(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed
            || e.Source is not Visual origen) return;

        // Los botones de la fila (subir, quitar…) siguen siendo botones.
        if (origen.GetSelfAndVisualAncestors().OfType<Button>().Any()) return;

        var fila = origen.GetSelfAndVisualAncestors().OfType<Border>()
            .FirstOrDefault(b => b.Classes.Contains("fila-etapa"));
        if (fila?.Tag is not EtapaRow et) return;

        _tomada = et;
        _filaCtrl = fila;
        _prensa = e.GetPosition(this);
        var pos = e.GetPosition(fila);
        _agarre = new Vector(pos.X, pos.Y);
    }

    private void AlMover(object? sender, PointerEventArgs e)
    {
        if (_prensa is null || _tomada is null || _filaCtrl is null) return;

        // The left button can be released without a release event reaching here; any move without
        // it pressed ends the drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            Limpiar();
            return;
        }

        var pos = e.GetPosition(this);

        if (!_arrastrando)
        {
            var d = pos - _prensa.Value;
            // The pointer must move 5 px or more on one axis before a drag starts; smaller moves
            // keep the press a plain click on the row.
            if (Math.Abs(d.X) < 5 && Math.Abs(d.Y) < 5) return;
            Empezar(e);
        }

        if (this.FindControl<Canvas>("CapaArrastre") is { } capa
            && _fantasma is not null)
        {
            var enCapa = e.GetPosition(capa);
            // Subtracting the grab offset keeps the ghost under the cursor where the row was held:
            // grabbed 20 px from its left edge with the cursor at X=120, the ghost's left is 100.
            Canvas.SetLeft(_fantasma, enCapa.X - _agarre.X);
            Canvas.SetTop(_fantasma, enCapa.Y - _agarre.Y);
        }

        MarcarCaida(pos);
        e.Handled = true;
    }

    /// <summary>
    /// Pone a flotar una copia de la fila como materializada: físicamente la
    /// fila se queda donde está y el fantasma es la imagen que se arrastra.
    /// </summary>
    private void Empezar(PointerEventArgs e)
    {
        _arrastrando = true;
        var fila = _filaCtrl!;
        // Falls back to 1.0 when the view has no TopLevel.
        var escala = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        // At least 1 so the bitmap never has a zero size.
        var ancho = Math.Max(1, fila.Bounds.Width);
        var alto = Math.Max(1, fila.Bounds.Height);

        Control rep;
        try
        {
            // Sized in physical pixels with DPI scaled to match, so the copy stays sharp: a 300×40
            // row at scaling 1.5 gives a 450×60 bitmap shown at 300×40.
            var dibujo = new RenderTargetBitmap(
                new PixelSize((int)Math.Ceiling(ancho * escala), (int)Math.Ceiling(alto * escala)),
                new Vector(96 * escala, 96 * escala));
            dibujo.Render(fila);
            rep = new Image
            {
                Source = dibujo,
                Width = ancho,
                Height = alto,
                Stretch = Stretch.Fill
            };
        }
        catch
        {
            // Sin captura posible, al menos se ve la sombra al sitio del arrastre.
            rep = new Border
            {
                Width = ancho,
                Height = alto,
                Background = Brushes.SteelBlue,
                Opacity = 0.4
            };
        }

        _fantasma = new Border
        {
            Child = rep,
            Background = (IBrush?)(this.TryFindResource("SuperficieSuave", ActualThemeVariant, out var rec) ? rec : null) ?? Brushes.White,
            CornerRadius = new CornerRadius(8),
            Opacity = 0.97,
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetY = 8,
                Blur = 22,
                Color = Color.FromArgb(100, 0, 0, 0)
            })
        };

        if (this.FindControl<Canvas>("CapaArrastre") is { } capa)
            capa.Children.Add(_fantasma);

        fila.Classes.Add("tomada");
        // Capture keeps moves and the release coming here when the pointer leaves the view.
        e.Pointer.Capture(this);
    }

    /// <summary>
    /// Marca dónde caerá la etapa tomada: en la fila sobre la que está el
    /// cursor, arriba o abajo según en qué mitad.
    /// </summary>
    private void MarcarCaida(Point pos)
    {
        if (DataContext is not ConfigFabricaViewModel vm) return;

        var fila = (this.InputHitTest(pos) as Visual)?.GetSelfAndVisualAncestors()
            .OfType<Border>().FirstOrDefault(b => b.Classes.Contains("fila-etapa"));

        // The previous marker is cleared on every move, so only one row shows the drop line.
        if (_marcada is not null)
        {
            _marcada.CaeArriba = false;
            _marcada.CaeAbajo = false;
        }

        _marcada = null;
        _indiceCaida = -1;
        if (fila?.Tag is not EtapaRow enCursor) return;

        // If TranslatePoint returns null the comparison is false, so the drop is marked below the
        // row.
        var arriba = pos.Y < fila.TranslatePoint(
            new Point(0, fila.Bounds.Height / 2), this)?.Y;
        // Slot counted on the ViewModel list as it stands, dragged stage included: below the
        // middle of the row at index 2 gives slot 3, above it gives 2.
        _indiceCaida = vm.Etapas.IndexOf(enCursor) + (arriba ? 0 : 1);
        _marcada = enCursor;
        if (arriba) enCursor.CaeArriba = true;
        else enCursor.CaeAbajo = true;
    }

    private void AlSoltar(object? sender, PointerReleasedEventArgs e)
    {
        // A press and release that never passed the threshold only resets the press state.
        if (!_arrastrando || _tomada is null || DataContext is not ConfigFabricaViewModel vm)
        {
            Limpiar();
            return;
        }

        // Saved before releasing capture, because losing capture while still dragging runs Limpiar
        // and resets these fields.
        var etapa = _tomada;
        var indice = _indiceCaida;
        e.Pointer.Capture(null);
        Limpiar();

        // Después de limpiar, para que el ítem que estaba en la lista vuelva a estar.
        if (indice >= 0) Dispatcher.UIThread.Post(() => vm.MoverA(etapa, indice));
        e.Handled = true;
    }

    private void Limpiar()
    {
        if (_fantasma is not null &&
            this.FindControl<Canvas>("CapaArrastre") is { } capa)
            capa.Children.Remove(_fantasma);
        _fantasma = null;

        _filaCtrl?.Classes.Remove("tomada");
        if (_marcada is not null)
        {
            _marcada.CaeArriba = false;
            _marcada.CaeAbajo = false;
        }

        _marcada = null;
        _indiceCaida = -1;
        _arrastrando = false;
        _tomada = null;
        _filaCtrl = null;
        _prensa = null;
    }

    // Elegir color / icono de la etapa en edición.
    private void Color_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string clave } && DataContext is ConfigFabricaViewModel vm)
            vm.ElegirColorCommand.Execute(clave);
        e.Handled = true;
    }

    private void Icono_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string icono } && DataContext is ConfigFabricaViewModel vm)
            vm.ElegirIconoCommand.Execute(icono);
        e.Handled = true;
    }
}
