/*
 * Code-behind for a sales screen with three layouts (list, "super" and a thumbnail quick view).
 * The constructor wires keyboard shortcuts, pointer handlers and zoom buttons.
 * OnDataContextChanged then caches the view model in _vm and subscribes AlCambiarVm, which moves
 * focus and saves the chosen layout. Zoom and layout are saved per user in Prefs. The zoom scales
 * ZoomCaja and also drives the sheet height and the width of the suggestion popup. Many focus
 * calls are posted to the UI dispatcher so they run after the event being handled has finished.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using System;

namespace PrivoRix.Views;

public partial class VentasView : UserControl
{
    /// <summary>
    /// Scale factor applied to ZoomCaja. The buttons keep it between ZoomMin and ZoomMax, and reset
    /// sets it back to 1.0.
    /// </summary>
    private double _zoom = 1.0;
    /// <summary>
    /// Added to the thumbnail scroller's width in AjustarGrilla to estimate the whole control's
    /// width for the column thresholds.
    /// </summary>
    private const double AnchoCarrito = 340;   // panel del carro + separadores (estimado)
    private const double ZoomMin = 0.8, ZoomMax = 1.6, ZoomPaso = 0.1;

    private PrivoRix.ViewModels.VentasViewModel? _vm;

    /// <summary>
    /// Keys end in Session.UserId, so each user keeps a separate zoom and layout. The property is
    /// re-evaluated on every access.
    /// </summary>
    private static string ZoomKey => "ventas_zoom_" + PrivoRix.Services.Session.UserId;
    private static string VistaKey => "ventas_vista_" + PrivoRix.Services.Session.UserId;
    /// <summary>
    /// Holds the app version for which the one-time Supermercado opening after an update has
    /// already happened.
    /// </summary>
    private static string VistaVersionKey => "ventas_vista_version_" + PrivoRix.Services.Session.UserId;

    private void PrecioLineaFoco(object? sender, FocusChangedEventArgs e)
    {
        // SelectAll is posted so it runs after the focus change has been processed.
        if (sender is TextBox tb) Dispatcher.UIThread.Post(tb.SelectAll);
    }

    private void PrecioLineaSale(object? sender, FocusChangedEventArgs e)
    {
        // When the price cell loses focus, the cart item reformats its price text.
        if (sender is TextBox tb && tb.DataContext is ItemCarro it) it.FormatearPrecio();
    }

    public VentasView()
    {
        InitializeComponent();
        // A saved value outside the range is clamped, so a stored 2.0 opens at 1.6.
        _zoom = Math.Clamp(PrivoRix.Services.Prefs.GetDouble(ZoomKey, 1.0), ZoomMin, ZoomMax);
        AplicarZoom();
        // Rounding to tenths keeps repeated steps exact, and clamping caps the result. For
        // example, 1.6 + 0.1 = 1.7, which is clamped back to 1.6.
        BtnZoomIn.Click += (_, _) => { _zoom = Math.Clamp(Math.Round((_zoom + ZoomPaso) * 10) / 10, ZoomMin, ZoomMax); AplicarZoom(true); };
        BtnZoomOut.Click += (_, _) => { _zoom = Math.Clamp(Math.Round((_zoom - ZoomPaso) * 10) / 10, ZoomMin, ZoomMax); AplicarZoom(true); };
        BtnZoomReset.Click += (_, _) => { _zoom = 1.0; AplicarZoom(true); };
        // Any resize of the scroller recomputes the sheet height.
        Desplazador.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) AjustarAlto(); };
        // atajos: F4 buscador · F8 vacía · F12 cobra · Enter confirma · Esc cierra
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Tunnel routing runs this before the focused control sees the key, so these shortcuts
            // take precedence.
            if (DataContext is not PrivoRix.ViewModels.VentasViewModel v) return;
            switch (e.Key)
            {
                case Key.F4:
                    // F4 focuses the search box of whichever layout is active, checking super
                    // first.
                    if (v.VistaSuper) { VistaSuperCaja.EnfocarBuscador(); e.Handled = true; }
                    else if (!v.VistaMiniaturas) { BuscadorBox.Focus(); e.Handled = true; }
                    else if (v.VistaMiniaturas) { EnfocarBuscadorRapido(); e.Handled = true; }
                    break;
                case Key.F8:
                    // F8 and F12 use the thumbnail-specific commands in the quick view and the
                    // list commands otherwise.
                    if (v.VistaMiniaturas) { v.VaciarRapidoCommand.Execute(null); e.Handled = true; }
                    else { v.VaciarCommand.Execute(null); e.Handled = true; }
                    break;
                case Key.F12:
                    if (v.VistaMiniaturas) { v.AbrirCobrarCommand.Execute(null); e.Handled = true; }
                    else { v.FinalizarCommand.Execute(null); e.Handled = true; }
                    break;
                case Key.Enter:
                    // Enter acts here only when a quick-view modal is open, checking cash first,
                    // then document, then result or notice. Otherwise it is left unhandled so it
                    // reaches the focused control's own handler.
                    if (v.VrEfectivoAbierto) { v.ConfirmarEfectivoRapidoCommand.Execute(null); e.Handled = true; }
                    else if (v.VrDocAbierto) { v.GenerarDocRapidoCommand.Execute(null); e.Handled = true; }
                    else if (v.VrResultadoAbierto || v.VrAvisoVaciadoAbierto) { v.CerrarModalSuperior(); EnfocarBuscadorRapido(); e.Handled = true; }
                    break;
                case Key.Escape:
                    // Escape closes the top modal first. Only when no modal is open does it close
                    // the suggestion list.
                    if (v.HayModalAbierto) { v.CerrarModalSuperior(); e.Handled = true; }
                    else if (v.MostrarResultados) { v.CerrarSugerencias(); e.Handled = true; }
                    break;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);

        AddHandler(PointerPressedEvent, (_, e) =>
        {
            // A press outside the search box and the suggestion box closes the suggestions.
            // Presses are ignored in the super layout or when no results are shown.
            if (DataContext is not PrivoRix.ViewModels.VentasViewModel v || !v.MostrarResultados || v.VistaSuper) return;
            if (e.Source is Visual src && (src == BuscadorBox || BuscadorBox.IsVisualAncestorOf(src)
                                          || src == CajaSugerencias || CajaSugerencias.IsVisualAncestorOf(src))) return;
            v.CerrarSugerencias();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);

        BuscadorBox.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (DataContext is not PrivoRix.ViewModels.VentasViewModel v) return;
            switch (e.Key)
            {
                // Up and Down move the highlight only while suggestions are shown. Otherwise the
                // TextBox handles them normally.
                case Key.Up when v.MostrarResultados: v.MoverSugerencia(-1); e.Handled = true; break;
                case Key.Down when v.MostrarResultados: v.MoverSugerencia(1); e.Handled = true; break;
                case Key.Enter:
                    // Enter adds whatever text was typed, then keeps focus in the box for the next
                    // entry.
                    v.AgregarPorTexto(); e.Handled = true;
                    BuscadorBox.Focus();
                    break;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        // ancho del popup según el buscador (con el zoom aplicado)
        PopupSugerencias.Opened += (_, _) =>
        {
            // The search box's unscaled width times the zoom, with a 320 minimum. For example, 300
            // at 1.2 gives 360, while 300 at 0.8 gives 240, so 320 is used.
            CajaSugerencias.Width = Math.Max(320, BuscadorBox.Bounds.Width * _zoom);
        };

        RutBox.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || DataContext is not PrivoRix.ViewModels.VentasViewModel v) return;
            // Enter runs a quick RUT lookup. Losing focus runs the non-quick lookup below.
            v.BuscarPorRut(quick: true);
            e.Handled = true;
        };
        RutBox.LostFocus += (_, _) => (DataContext as PrivoRix.ViewModels.VentasViewModel)?.BuscarPorRut(quick: false);
        ListaClientes.Tapped += (_, _) =>
        {
            // A tap picks a client only when the selected item is a ClienteItem.
            if (DataContext is PrivoRix.ViewModels.VentasViewModel v && ListaClientes.SelectedItem is PrivoRix.ViewModels.ClienteItem c)
                v.ElegirClienteCommand.Execute(c);
        };
        FondoFicha.PointerPressed += (_, _) =>
        {
            (DataContext as PrivoRix.ViewModels.VentasViewModel)?.CerrarFichaCommand.Execute(null);
        };
        // Columns are matched by their literal header text, so the headers must match these
        // strings exactly.
        foreach (var c in CarroGrid.Columns)
        {
            var h = c.Header?.ToString() ?? "";
            // cambiar precio y descuento en el carro: depende del permiso
            if (h == "Precio") c.IsReadOnly = !PrivoRix.Services.Session.HasPerm("cambiar_precio");
            if (h == "Dscto (%)") c.IsReadOnly = !PrivoRix.Services.Session.HasPerm("acceso_descuento");
        }
        // — vista Miniaturas —
        ScrollMiniaturas.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) AjustarGrilla(); };
        ScrollMiniaturas.ScrollChanged += (_, _) =>
        {
            if (DataContext is not PrivoRix.ViewModels.VentasViewModel v || !v.HayMasMiniaturas) return;
            var sv = ScrollMiniaturas;
            // Loads more when within 300 px of the bottom. For example, with extent 2000, viewport
            // 600 and offset 1100, 1700 ≥ 1700 triggers a load. Once HayMasMiniaturas is false, no
            // more loads happen.
            if (sv.Offset.Y + sv.Viewport.Height >= sv.Extent.Height - 300) v.CargarMasMiniaturas();
        };
        BuscadorRapido.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter || DataContext is not PrivoRix.ViewModels.VentasViewModel v) return;
            v.AgregarPorTexto(); e.Handled = true;
            EnfocarBuscadorRapido();
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        // Any button click bubbling out of the thumbnail grid returns focus to the quick search
        // box.
        GrillaMiniaturas.AddHandler(Button.ClickEvent, (_, _) => EnfocarBuscadorRapido(),
            Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: false);
        // Empties the view model's Estado text.
        CerrarAvisoRapido.Click += (_, _) => { if (_vm != null) _vm.Estado = ""; };
        FondoCobrar.PointerPressed += (_, _) => _vm?.CerrarCobrarCommand.Execute(null);
    }

    private void AgregarSugerencia_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is Button b && b.Tag is ResultadoBusqueda r && DataContext is VentasViewModel v)
        {
            v.AgregarResultado(r);
            e.Handled = true; // el clic no burbujea (no cierra el popup por el handler de fuera)
            // Focus is posted so it runs after the click has finished routing.
            Dispatcher.UIThread.Post(() => BuscadorBox.Focus());
        }
    }

    /// <summary>Miniaturas por fila y tamaño de foto según el ancho del panel rápido.</summary>
    private void AjustarGrilla()
    {
        if (_vm == null) return;
        // Before layout the width is 0, and the early return leaves the grid settings unchanged.
        double w = ScrollMiniaturas.Bounds.Width;
        if (w <= 0) return;
        double wCtrl = w + AnchoCarrito;
        // For example, w=700 gives wCtrl=1040, which means 4 columns. The photo side is then
        // floor((700-12)/4 - 30) = 142, and it never goes below 60.
        int cols = wCtrl > 1200 ? 6 : wCtrl > 900 ? 4 : wCtrl > 600 ? 3 : 2;
        _vm.ColumnasMiniaturas = cols;
        _vm.LadoFotoMiniatura = Math.Max(60, Math.Floor((w - 12) / cols - 30));
    }

    private void EnfocarBuscadorRapido()
    {
        // Outside the thumbnail view this does nothing, so it never takes focus from the other
        // layouts.
        if (_vm?.VistaMiniaturas != true) return;
        Dispatcher.UIThread.Post(() => { BuscadorRapido.Focus(); BuscadorRapido.SelectAll(); });
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Unsubscribes from the previous view model so it stops triggering AlCambiarVm after being
        // replaced.
        if (_vm != null) _vm.PropertyChanged -= AlCambiarVm;
        _vm = DataContext as PrivoRix.ViewModels.VentasViewModel;
        if (_vm == null) return;
        // Sets FormaWeb and calls Refrescar each time a view model is attached.
        _vm.FormaWeb = true;
        _vm.Refrescar();
        // Industrial mode reconfigures the columns. Otherwise, only the list layout with an empty
        // cart may switch to super.
        if (_vm.Industrial) VistaIndustrial();
        else if (_vm.VistaLista && _vm.Carro.Count == 0)
        {
            // una vez tras actualizar, abre en Supermercado
            string versionActual = Licencia.VersionApp();
            // When SupermercadoTrasActualizar is set, the first load under a new version stores
            // that version and opens super. Later loads follow the saved layout in VistaKey.
            if (SupermercadoTrasActualizar && Prefs.GetTexto(VistaVersionKey, "") != versionActual)
            {
                Prefs.SetTexto(VistaVersionKey, versionActual);
                _vm.AbrirEnVista("super");
            }
            else if (Prefs.GetTexto(VistaKey, "") == "super") _vm.AbrirEnVista("super");
        }
        // Subscribing after the initial layout switch means changes made during AbrirEnVista do
        // not reach AlCambiarVm.
        _vm.PropertyChanged += AlCambiarVm;
        AjustarGrilla();
    }

    /// <summary>
    /// Industrial: oculta "Neto", "Precio" y "Subtotal C/IVA" y muestra el neto unitario y el subtotal neto.
    /// </summary>
    private void VistaIndustrial()
    {
        foreach (var c in CarroGrid.Columns)
        {
            // Headers that are not strings match no case and are left untouched.
            switch (c.Header as string)
            {
                case "Neto": case "Precio": case "Subtotal C/IVA": c.IsVisible = false; break;
                case "Neto unitario": case "Subtotal neto": c.IsVisible = true; break;
            }
        }
        // formatea el neto al salir de la celda
        CarroGrid.AddHandler(Avalonia.Input.InputElement.LostFocusEvent, (_, e) =>
        {
            // Only TextBoxes with the "neto-linea" class reformat the net value when they lose
            // focus.
            if (e.Source is TextBox tb && tb.DataContext is ItemCarro it && tb.Classes.Contains("neto-linea")) it.FormatearNeto();
        }, Avalonia.Interactivity.RoutingStrategies.Bubble, handledEventsToo: false);
    }

    private void AlCambiarVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_vm == null) return;
        switch (e.PropertyName)
        {
            case nameof(_vm.VistaMiniaturas):
            case nameof(_vm.VistaSuper):
                // Only "super" or "lista" is saved, so the thumbnail view is stored as "lista".
                Prefs.SetTexto(VistaKey, _vm.VistaSuper ? "super" : "lista");
                if (_vm.VistaMiniaturas) { AjustarGrilla(); EnfocarBuscadorRapido(); }
                else if (_vm.VistaSuper) VistaSuperCaja.EnfocarBuscador();
                else Dispatcher.UIThread.Post(() => BuscadorBox.Focus());
                break;
            case nameof(_vm.VrEfectivoAbierto):
                // Focus is posted so it is requested after the modal's open state has been
                // applied.
                if (_vm.VrEfectivoAbierto) Dispatcher.UIThread.Post(() => RecibidoBox.Focus());
                break;
            case nameof(_vm.VrAbonoAbierto):
                if (_vm.VrAbonoAbierto) Dispatcher.UIThread.Post(() => AbonoEfectivoBox.Focus());
                break;
            case nameof(_vm.VrDocAbierto):
                if (_vm.VrDocAbierto) Dispatcher.UIThread.Post(() => ReferenciaDocBox.Focus());
                break;
            case nameof(_vm.VrResultadoAbierto):
                if (!_vm.VrResultadoAbierto) EnfocarBuscadorRapido();
                break;
            case nameof(_vm.VrAvisoVaciadoAbierto):
                if (!_vm.VrAvisoVaciadoAbierto) EnfocarBuscadorRapido();
                break;
            case nameof(_vm.ResultadoSel):
                // A null selection is ignored.
                if (_vm.ResultadoSel == null) break;
                if (_vm.VistaSuper) VistaSuperCaja.MostrarSugerencia(_vm.ResultadoSel);
                else ListaSugerencias.ScrollIntoView(_vm.ResultadoSel);  // seguir la selección con el teclado
                break;
            case nameof(_vm.ModalClienteAbierto):
                if (_vm.ModalClienteAbierto) Dispatcher.UIThread.Post(() => BuscarClienteBox.Focus());
                break;
            case nameof(_vm.ModalEfectivoAbierto):
                if (_vm.ModalEfectivoAbierto) Dispatcher.UIThread.Post(() => PagaConBox.Focus());
                break;
        }
    }

    private void AplicarZoom(bool guardar = false)
    {
        // LayoutTransform scales the layout, so the surrounding scroller measures the zoomed size.
        ZoomCaja.LayoutTransform = new ScaleTransform(_zoom, _zoom);
        // For example, a zoom of 1.1 shows "110%".
        ZoomLabel.Text = Math.Round(_zoom * 100) + "%";
        // Only button presses pass guardar, so loading from Prefs does not write the value back.
        if (guardar) Prefs.Set(ZoomKey, _zoom);
        AjustarAlto();
    }

    private void AjustarAlto()
    {
        double vp = Desplazador.Bounds.Height;
        if (vp <= 0) return;
        // Dividing by the zoom converts the visible height to unscaled units. For example, 900 at
        // 1.2 gives 750-40=710, while 900 at 1.5 gives 560, so the minimum of 700 is used.
        Hoja.Height = Math.Max(700, vp / _zoom - 40);   // llena el alto visible y se reescala
    }

    protected override void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Initial focus goes to the search box of the active layout, with the list box as the
        // default.
        if (_vm?.VistaMiniaturas ?? false) EnfocarBuscadorRapido();
        else if (_vm?.VistaSuper ?? false) VistaSuperCaja.EnfocarBuscador();
        else BuscadorBox.Focus();
    }
}
