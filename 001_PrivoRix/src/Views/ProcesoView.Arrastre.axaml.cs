using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.Models;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProcesoView : UserControl
{
    // --- Drag & drop manual ---
    // Como en la librería: la pieza sigue el puntero y destella donde se iría al soltar.
    private Control? _fuenteCtl;
    /// <summary>
    /// This is the Tag of the pressed card. It is non-null from the press until the release, or
    /// until the drag is abandoned.
    /// </summary>
    private object? _fuente;
    private Point _inicio;                 // posición del apretón
    private Point _agarre;                 // punto de la pieza donde el humano agarró
    private Point _ultimo;                 // último punto, en la capa arrastre

    /// <summary>
    /// This becomes true only once the pointer has moved past the threshold. Before that, a press
    /// is only pending.
    /// </summary>
    private bool _arrastrando;
    private const double MaxAnchoSilueta = 300;
    private double _escala = 1;            // achica la miniatura para no tapar lo de abajo
    private Avalonia.Threading.DispatcherTimer? _autoScroll;
    private double _opacidadAntes = 1;
    private object? _destino;
    private Rect _rectDestino;             // donde el soltar se queda, en coordenadas de la capa
    private Border? _silueta, _letrero, _marca;
    private TextBlock? _letreroTxt;

    public ProcesoView()
    {
        InitializeComponent();

        // Guarda la imagen del proceso.
        if (this.FindControl<Button>("BotonImagen") is { } botonImagen)
            botonImagen.Click += (_, _) => GuardarImagen();

        // Importar: elige un archivo de proceso (BPMN, draw.io o Excel) y se lo pasa al ViewModel.
        if (this.FindControl<Button>("BotonImportar") is { } botonImportar)
            botonImportar.Click += async (_, _) =>
            {
                if (DataContext is not ProcesoViewModel vm) return;
                if (TopLevel.GetTopLevel(this)?.StorageProvider is not { } sp) return;
                var archivos = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
                {
                    Title = "Proceso a importar (BPMN o draw.io)",
                    AllowMultiple = false,
                    FileTypeFilter = new[]
                    {
                        new FilePickerFileType("Procesos (BPMN 2.0, draw.io o Excel)")
                            { Patterns = new[] { "*.bpmn", "*.bpmn2", "*.drawio", "*.xml", "*.xlsx", "*.csv" } },
                        FilePickerFileTypes.All,
                    },
                });
                if (archivos.Count > 0 && archivos[0].TryGetLocalPath() is { } ruta)
                    vm.ImportarArchivo(ruta);
            };

        // los botones viven adentro de las tarjetas: el taller lo resuelve el ViewModel
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual origen || DataContext is not ProcesoViewModel vm) return;
            var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton == null) return;
            switch (boton.Tag)
            {
                // The button that inserts before the first step has no Tag, so it is matched on
                // its class alone.
                case null when boton.Classes.Contains("pr-insertar-inicio"):
                    vm.AbrirInsertar(0); break;   // antes del primer paso
                case PasoEditRow paso when boton.Classes.Contains("pr-insertar"):
                    vm.AbrirInsertar(paso.Numero); break;
                case PasoEditRow paso when boton.Classes.Contains("pr-paso"):
                    vm.AbrirPaso(paso); break;
                case PasoEditRow paso when boton.Classes.Contains("pr-subir"):
                    vm.Subir(paso); break;
                case PasoEditRow paso when boton.Classes.Contains("pr-bajar"):
                    vm.Bajar(paso); break;
                case PasoEditRow paso when boton.Classes.Contains("pr-quitar"):
                    vm.Quitar(paso); break;
                case PasoEditRow paso when boton.Classes.Contains("pr-control"):
                    vm.AbrirControl(paso, null); break;   // control que se mide en este paso
                case TareaEditRow tarea when boton.Classes.Contains("pr-quitar-tarea"):
                    vm.QuitarTarea(tarea); break;
                case ControlEditRow control when boton.Classes.Contains("pr-quitar-control"):
                    vm.QuitarControl(control); break;
                case ControlEditRow control when boton.Classes.Contains("pr-editar-control"):
                    // The control row has no link back to its step, so its owner is found by
                    // searching the steps. If no step holds it, nothing opens.
                    if (vm.PasosEdit.FirstOrDefault(x => x.Controles.Contains(control)) is { } dueñoControl)
                        vm.AbrirControl(dueñoControl, control);   // editar uno del paso: reabre el diálogo cargado
                    break;
                case RangoProductoRow rango when boton.Classes.Contains("pr-quitar-rango"):
                    vm.QuitarRango(rango); break;
                case HallazgoProcesoRow hallazgo when boton.Classes.Contains("pr-arreglar"):
                    vm.Arreglar(hallazgo); break;
                case ComboItem salida when boton.Classes.Contains("pr-quitar-producto"):
                    vm.QuitarProducto(salida); break;
                case NodoEditRow nodo when boton.Classes.Contains("pr-agregar-ing"):
                    vm.AbrirAgregar(nodo); break;
                case NodoEditRow nodo when boton.Classes.Contains("pr-receta-ing"):
                    vm.AbrirCrearReceta(nodo); break;
                case NodoEditRow nodo when boton.Classes.Contains("pr-cambiar-ing"):
                    vm.AbrirReemplazar(nodo); break;
                case NodoEditRow nodo when boton.Classes.Contains("pr-quitar-ing"):
                    vm.QuitarIngrediente(nodo); break;
                default: return;
            }
            // Only buttons that matched a case are marked handled. Any other click keeps bubbling.
            e.Handled = true;   // no dispares "abrir contenedor" por debajo
        }, RoutingStrategies.Bubble);

        // misma llave = Confirmar (como en la librería): apretás y sigue, sin levantar la mano hasta el mouse.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // This is checked before the dialogs, so Escape during a drag cancels the drag and
            // leaves the open dialog alone.
            if (e.Key == Key.Escape && _arrastrando)
            {   // Escape corta el arrastre en curso
                CancelarArrastre();
                e.Handled = true;
                return;
            }
            // Each Escape closes only one thing, the first open one in this order.
            if (e.Key == Key.Escape && DataContext is ProcesoViewModel vmEscape)
            {
                // el Escape lo resuelve el más específico que esté abierto.
                if (vmEscape.ModalInsertar) vmEscape.CerrarInsertarCommand.Execute(null);
                else if (vmEscape.ModalPaso) vmEscape.CerrarPasoCommand.Execute(null);
                else if (vmEscape.ModalControl) vmEscape.CerrarControlCommand.Execute(null);
                else if (vmEscape.ModalIngrediente) vmEscape.CerrarIngredienteCommand.Execute(null);
                else if (vmEscape.ModalImportar) vmEscape.CerrarImportarCommand.Execute(null);
                else if (vmEscape.ModalExcel) vmEscape.CerrarExcelCommand.Execute(null);
                else if (vmEscape.VerLeyenda) vmEscape.VerLeyenda = false;
                else if (vmEscape.PantallaCompleta) vmEscape.PantallaCompleta = false;
                return;
            }
            // Tunnel routing lets the view see Enter before the focused TextBox does.
            if (e.Key != Key.Enter || e.Source is not TextBox campo) return;
            // Enter is consumed only when Confirmar accepts it. Otherwise it goes on to the field.
            if (Confirmar(campo)) e.Handled = true;
        }, RoutingStrategies.Tunnel);

        // arrastrar son 3 eventos sobre el contenedor: apretar, mover y soltar.
        AddHandler(PointerPressedEvent, AlPresionar, RoutingStrategies.Bubble);
        // The handler also runs for moves that a child control already marked handled, so a drag
        // keeps following the pointer over buttons and fields inside the cards.
        AddHandler(PointerMovedEvent, AlMover, RoutingStrategies.Bubble, true);
        // Releases already handled by a child still arrive here, so a drag always ends. Presses
        // are added without this flag, so a press that a child handles never arms a drag.
        AddHandler(PointerReleasedEvent, AlSoltar, RoutingStrategies.Bubble, true);
        // Si se pierde la captura a mitad de arrastre, se cancela.
        AddHandler(PointerCaptureLostEvent, (_, _) => { if (_arrastrando) CancelarArrastre(); }, RoutingStrategies.Bubble);

        // Al perder el foco, los campos de tiempo y cantidad se confirman sin apretar Enter.
        AddHandler(InputElement.LostFocusEvent, (_, e) =>
        {
            // Only time and quantity fields confirm when they lose focus. Other fields need Enter.
            if (e.Source is TextBox campo && (campo.Classes.Contains("pr-tiempo") || campo.Classes.Contains("pr-cantidad")))
                Confirmar(campo);
        }, RoutingStrategies.Bubble);

        // todo lo que abre el árbol de consumos vive en un panel pr-ir-arbol: lo resuelve el ViewModel.
        AddHandler(TappedEvent, (_, e) =>
        {
            if (e.Source is not Visual origen) return;
            // A tap anywhere inside a panel with this class counts, however deep the tapped
            // element sits.
            var accion = origen.GetSelfAndVisualAncestors().OfType<Panel>().Any(p => p.Classes.Contains("pr-ir-arbol"));
            if (accion && DataContext is ProcesoViewModel vm) { vm.IrAlArbolCommand.Execute(null); e.Handled = true; }
        }, RoutingStrategies.Bubble);

        // al salir de la página se le avisa al ViewModel
        DetachedFromVisualTree += (_, _) => (DataContext as ProcesoViewModel)?.AlSalir();

        // cuando el VM está conectado, se le cablean las solicitudes de foco: tarea (PasoEditRow)
        // y cantidad (padre→insumo de un nodo).
        DataContextChanged += delegate
        {
            if (DataContext is not ProcesoViewModel vm) return;
            vm.PedirTarea += r =>
            {
                // Hay que esperar a que el paso nuevo se dibuje antes de pedir el foco.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    // The task field is found by reference to the requested step row.
                    var campo = this.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t =>
                        t.Classes.Contains("pr-tarea") && t.Tag is PasoEditRow pr && ReferenceEquals(pr, r));
                    if (campo == null) return;
                    campo.Focus();
                    // The caret goes to the start of the task text.
                    campo.CaretIndex = 0;
                }, Avalonia.Threading.DispatcherPriority.Background);
            };
            vm.PedirCantidad += (padre, insumo) =>
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    var campo = this.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t =>
                        t.Classes.Contains("pr-cantidad")
                        && t.Tag is NodoEditRow nr && nr.PadreId == padre && nr.ProductoId == insumo);
                    if (campo == null) return;
                    campo.Focus();
                    campo.SelectAll();   // así lo nuevo pisa lo previo
                    // Hay que mostrarlo: si quedaba afuera del cuadro no se veía el texto, y escribías a ciegas.
                    campo.BringIntoView();
                }, Avalonia.Threading.DispatcherPriority.Background);
        };
    }

    /// <summary>La pieza arrastrable bajo el origen: el primer ancestro con la clase dd-fuente.
    /// Si antes aparece un campo, botón o selector, o se llega al ScrollViewer, no hay pieza.</summary>
    private static Control? FuenteDe(object? origen)
    {
        if (origen is not Visual v) return null;
        foreach (var c in v.GetSelfAndVisualAncestors())
        {
            // Checked before dd-fuente, so pressing a field, button or selector inside a card
            // keeps its own behaviour instead of starting a drag.
            if (c is TextBox or Button or ComboBox or AutoCompleteBox) return null;   // le pertenece a él
            if (c is Control ctl && ctl.Classes.Contains("dd-fuente")) return ctl;
            // The search stops at the first ScrollViewer: anything above it is never taken as a
            // draggable piece.
            if (c is ScrollViewer) return null;   // se llegó al vidrio sin topar nada movible: hueco de relleno
        }
        return null;
    }

    private void AlPresionar(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button can start a drag.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        if (DataContext is not ProcesoViewModel) return;

        // toda la tarjeta es el agarre, no una bolita chica — por dentro solo quedan
        // seleccionadores y botones.
        if (FuenteDe(e.Source) is not { } fuente) return;
        var dato = fuente.Tag;
        // A card whose Tag is null cannot be dragged, and neither can the root node.
        if (dato == null || dato is NodoEditRow { EsRaiz: true }) return;   // la raíz está fija (como en la librería)

        _fuenteCtl = fuente;
        _fuente = dato;
        _inicio = e.GetPosition(this);
        // This offset is relative to the card, so the silhouette keeps the point where it was
        // grabbed under the pointer.
        _agarre = e.GetPosition(fuente);   // dónde lo agarró: la silueta vuela de la mano, no del centro
        // NO se captura acá: la captura y el arrastre se arrancan recién al mover un tramo.
    }

    private void AlMover(object? sender, PointerEventArgs e)
    {
        if (_fuente == null) return;

        // The position is relative to this view, the same reference as _inicio.
        var p = e.GetPosition(this);
        if (!_arrastrando)
        {
            // si el botón ya no está apretado, no hay arrastre que empezar
            if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            {
                // A move with the button already up means the release never reached this handler,
                // so the pending press is dropped.
                _fuente = null;
                _fuenteCtl = null;
                return;
            }
            // el arrastre empieza recién cuando el puntero se movió un tramo
            if (System.Math.Abs(p.X - _inicio.X) + System.Math.Abs(p.Y - _inicio.Y) < 7) return;
            EmpezarArrastre(e);
        }

        _ultimo = p;
        Actualizar(p);
        e.Handled = true;
    }

    private void AlSoltar(object? sender, PointerReleasedEventArgs e)
    {
        if (!_arrastrando)
        {
            _fuente = null;
            _fuenteCtl = null;
            return;
        }

        // The source and target are read before capture is released and Limpiar runs.
        var fuente = _fuente;
        var destino = _destino;
        e.Pointer.Capture(null);
        Limpiar();
        // A drop with no target ends the drag through TerminarArrastre, and nothing is moved.
        if (fuente != null && destino != null)
        {
            if (DataContext is ProcesoViewModel vm) { vm.Soltar(fuente, destino); }
        }
        else (DataContext as ProcesoViewModel)?.TerminarArrastre();
        e.Handled = true;
    }

    private void EmpezarArrastre(PointerEventArgs e)
    {
        if (_fuenteCtl == null || _fuente == null || DataContext is not ProcesoViewModel vm) return;
        if (this.FindControl<Canvas>("CapaArrastre") is not { } capa) return;

        _arrastrando = true;
        // With capture, moves and the release keep arriving even when the pointer leaves the view.
        e.Pointer.Capture(this);   // la pieza sigue al puntero adentro y afuera del contenedor

        // The minimum of 1 keeps the scale division and the bitmap size above zero for a card that
        // has not been measured yet.
        var w = Math.Max(1, _fuenteCtl.Bounds.Width);
        var h = Math.Max(1, _fuenteCtl.Bounds.Height);
        // A card 600 wide gives scale 0.5 and a silhouette 300 wide. Cards up to 300 wide keep
        // scale 1.
        _escala = Math.Min(1, MaxAnchoSilueta / w);

        // La miniatura es la pieza de verdad, encogida. Si la foto no se pudo tomar,
        // cae a un texto con su nombre y listo.
        Control miniatura;
        try
        {
            // The bitmap is rendered at the output's real scaling. A card 200 wide at scaling 1.5
            // gives dpi 144 and 300 pixels, which still lays out as 200 units but looks sharp.
            var escalaSalida = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;   // al DPI real de la salida
            var dpi = 96.0 * escalaSalida;
            var bmp = new Avalonia.Media.Imaging.RenderTargetBitmap(
                new PixelSize((int)Math.Ceiling(w * dpi / 96), (int)Math.Ceiling(h * dpi / 96)),
                new Vector(dpi, dpi));
            bmp.Render(_fuenteCtl);
            miniatura = new Image { Source = bmp, Width = w * _escala, Height = h * _escala, Stretch = Avalonia.Media.Stretch.Fill };
        }
        catch
        {
            // The name is shown only when the dragged data is a PiezaRow.
            miniatura = new TextBlock
            {
                Text = (_fuente as PiezaRow)?.Nombre ?? "…",
                Margin = new Thickness(10, 6),
            };
        }

        // La silueta lleva el fondo de la ventana; si no lo hay, blanco.
        var fondoVentana = this.TryFindResource("FondoVentana", ActualThemeVariant, out var rFondo)
            ? rFondo as Avalonia.Media.IBrush ?? Avalonia.Media.Brushes.White
            : Avalonia.Media.Brushes.White;

        _silueta = new Border
        {
            Child = miniatura,
            Background = fondoVentana,
            CornerRadius = new CornerRadius(12),
            Opacity = 0.88,
            ClipToBounds = true,
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 12 30 0 #59000000"),
            RenderTransform = new Avalonia.Media.RotateTransform(-2.5),
        };

        // The drop marker stays hidden until there is a target to show.
        _marca = new Border
        {
            BorderBrush = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#107C10"), 1),
            BorderThickness = new Thickness(2.5),
            CornerRadius = new CornerRadius(12),
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#22107C10"), 1),
            IsVisible = false,
        };

        _letreroTxt = new TextBlock
        {
            Foreground = Avalonia.Media.Brushes.White,
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            FontSize = 12,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            MaxWidth = 320,
        };
        _letrero = new Border
        {
            Child = _letreroTxt,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 5),
            BoxShadow = Avalonia.Media.BoxShadows.Parse("0 4 12 0 #40000000"),
        };

        // Primero la marca (abajo), después la silueta, y arriba de todo el letrero
        capa.Children.Add(_marca);
        capa.Children.Add(_silueta);
        capa.Children.Add(_letrero);

        // The card's own opacity is saved so it can be restored later. While dragging, the card
        // stays in place but dimmed.
        _opacidadAntes = _fuenteCtl.Opacity;
        _fuenteCtl.Opacity = 0.35;
        Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.SizeAll);

        vm.EmpezarArrastre(_fuente);

        // Desplaza el taller cuando la pieza se acerca a un borde
        _autoScroll = new Avalonia.Threading.DispatcherTimer(TimeSpan.FromMilliseconds(30),
            Avalonia.Threading.DispatcherPriority.Input, (_, _) => AutoDesplazar());
        _autoScroll.Start();
    }
}
