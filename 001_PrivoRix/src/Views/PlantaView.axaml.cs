using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Tablero de planta: columnas con tarjetas. Una tarjeta se arrastra a la columna de otra etapa
/// para cambiarla de etapa, o se abre su ficha con un clic.
/// </summary>
public partial class PlantaView : UserControl
{
    // === Los carriles se acomodan solos al espacio disponible (siempre a la vista) ===
    private readonly Avalonia.Threading.DispatcherTimer _reloj;
    public double Escala { get; private set; } = 1.0;     // escala aplicada — la que usa el LayoutTransformControl
    private PlantaViewModel? _vmConectado;
    private bool _ajustePendiente;

    public const double MinColumna = 250;
    public const double Angosta = 150;
    public const double Tira = 58;
    public const double Separacion = 10;
    public const double MinTarjeta = 236;

    private void Conectar()
    {
        if (_vmConectado != null) _vmConectado.Columnas.CollectionChanged -= AlCambiarColumnas;
        _vmConectado = DataContext as PlantaViewModel;
        if (_vmConectado != null)
        {
            _vmConectado.Carriles.CollectionChanged += (_, _) => PedirAjuste();
            _vmConectado.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(PlantaViewModel.Vista)) PedirAjuste(); };
            _vmConectado.Columnas.CollectionChanged += AlCambiarColumnas;
            foreach (var c in _vmConectado.Columnas)
            {
                // Removing before adding keeps a column that is already hooked from being
                // subscribed twice.
                c.Tarjetas.CollectionChanged -= AlCambiarTarjetas;
                c.Tarjetas.CollectionChanged += AlCambiarTarjetas;
            }
        }
        Ajustar();
    }

    private void AlCambiarColumnas(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        if (e.NewItems != null)
            foreach (ColumnaPlantaRow c in e.NewItems)
            {
                // Removing first also makes a column that is moved back and forth safe.
                c.Tarjetas.CollectionChanged -= AlCambiarTarjetas;
                c.Tarjetas.CollectionChanged += AlCambiarTarjetas;
            }
        PedirAjuste();
    }
    private void AlCambiarTarjetas(object? s, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => PedirAjuste();

    /// <summary>Reajusta una vez por lote de cambios.</summary>
    private void PedirAjuste()
    {
        // Many collection events in one batch share a single posted adjustment.
        if (_ajustePendiente) return;
        _ajustePendiente = true;
        // The flag is cleared before adjusting, so changes made while adjusting schedule one more
        // pass. Background priority runs this after pending layout and input.
        Dispatcher.UIThread.Post(() => { _ajustePendiente = false; Ajustar(); AjustarCarriles(); }, DispatcherPriority.Background);
    }

    /// <summary>Tamaño que prefiere el usuario: 0 = automático, o un porcentaje fijo (70–200).</summary>
    public static int TamanoElegido
    {
        get
        {
            // Text that is not a number, or that falls outside 70–200, falls back to 0
            // (automatic). The same happens when the preference store throws.
            try { return int.TryParse(Services.Prefs.GetTexto(PrefTamano, ""), out int n) && n >= 70 && n <= 200 ? n : 0; }
            catch { return 0; }
        }
        // Zero or negative values are stored as empty text, which reads back as automatic.
        set { try { Services.Prefs.SetTexto(PrefTamano, value <= 0 ? "" : value.ToString()); } catch { } }
    }

    public const string PrefTamano = "planta_tamano";

    /// <summary>Escala automática de la planta: siempre 1.</summary>
    public static double EscalaAuto(double ancho, double alto) => 1.0;

    /// <summary>Reparto del ancho entre columnas: (ancho de las llenas, ancho de las vacías,
    /// forma de las vacías: 0 = como las llenas, 1 = angostas, 2 = en tira).</summary>
    public static (double, double, int) Repartir(double disponible, int columnas, int vacias)
    {
        // With no columns there is nothing to share, so the minimums are returned unchanged.
        if (columnas <= 0) return (MinColumna, MinColumna, 0);
        double util = disponible - Separacion * (columnas - 1);
        double parejo = util / columnas;
        // When the even share already reaches MinColumna, or there are no empty columns, every
        // column gets the same width. That width is never below MinColumna, so a narrow space
        // makes the row overflow rather than shrink the columns.
        if (parejo >= MinColumna || vacias == 0) return (Math.Floor(Math.Max(MinColumna, parejo)), Math.Floor(Math.Max(MinColumna, parejo)), 0);
        int llenas = columnas - vacias;
        // If every column is empty, the first value is unused. Empty columns take the even share,
        // never below Tira. They count as narrow (1) from Angosta upward and as strips (2) below
        // it.
        if (llenas == 0) return (MinColumna, Math.Floor(Math.Max(Tira, parejo)), parejo >= Angosta ? 1 : 2);
        // Example: disponible 1000, 4 columns, 1 empty. util = 970 and the even share is 242.5,
        // under 250. The full columns then get (970 − 150) / 3 = 273.3, floored to 273, and the
        // empty one gets 150.
        double conAngostas = (util - Angosta * vacias) / llenas;
        if (conAngostas >= MinColumna) return (Math.Floor(conAngostas), Angosta, 1);
        double conTiras = (util - Tira * vacias) / llenas;
        // Strips are the last resort. Full columns still keep at least MinColumna even if the
        // total then exceeds the available width.
        return (Math.Floor(Math.Max(MinColumna, conTiras)), Tira, 2);
    }

    // === Tableros por carril: cada carril muestra su tablero ===
    /// <summary>Ancho de columna del carril cuando no hay columnas.</summary>
    public const double MinColCarril = 170;
    /// <summary>Ancho de tarjeta del carril cuando no hay columnas.</summary>
    public const double MinCompacta = 200;

    public void AjustarCarriles()
    {
        var sv = this.FindControl<ScrollViewer>("Carriles");
        // Before layout the width is 0 or too small to split, so nothing is adjusted until the
        // panel measures at least 100 px.
        if (sv is not { Bounds.Width: >= 100 } || DataContext is not PlantaViewModel vm) return;
        // 44 px is reserved for the borders and the scrollbar.
        var ancho = sv.Bounds.Width - 44;                                    // bordes + barra de scroll
        foreach (var carril in vm.Carriles)
        {
            var (_, _, anchoCol, minimo) = RepartirCarril(ancho, carril.Columnas.Count);
            foreach (var col in carril.Columnas) col.AnchoTarjeta = anchoCol;
            carril.AnchoMinimo = minimo;
        }
    }

    /// <summary>Reparto de un tablero entre sus columnas:
    /// (ancho de columna, tarjetas por fila, ancho de tarjeta, mínimo del carril; 0 = no pide mínimo).</summary>
    public static (double, int, double, double) RepartirCarril(double disponible, int columnas)
    {
        if (columnas <= 0) return (MinColCarril, 1, MinCompacta, 0);
        // Each column loses 6 px of spacing before the split. Example: 900 px over 3 columns gives
        // floor(882 / 3) = 294, an interior of 282 and one card per row, since floor(288 / 206) =
        // 1.
        double guia = Math.Floor((disponible - 6 * columnas) / columnas);      // ancho de cada columna
        double interior = guia - 12;
        // 206 is a 200 px card plus a 6 px gap, so one gap is added back first. At least one card
        // always fits.
        int tarjetas = Math.Max(1, (int)Math.Floor((interior + 6) / 206));
        // Cards never go below 110 px, even when the column is narrower than that.
        double col = Math.Max(110, Math.Floor((interior - 6 * (tarjetas - 1)) / tarjetas));
        return (guia, tarjetas, col, 0);
    }

    /// <summary>Ancho mínimo de las columnas: las llenas al mínimo, las vacías en tira, más las separaciones.</summary>
    public static double AnchoMinimo(int columnas, int vacias) =>
        columnas <= 0 ? 0 : (columnas - vacias) * MinColumna + vacias * Tira + Separacion * (columnas - 1);

    /// <summary>Cuántas tarjetas caben en una columna de ese ancho, y el ancho que queda a cada una.</summary>
    public static (int cantidad, double ancho) Tarjetas(double anchoColumna) { double interior = anchoColumna - 24; int tarjetas = Math.Max(1, (int)Math.Floor((interior + 8) / 244)); return (tarjetas, Math.Floor((interior - 8 * (tarjetas - 1)) / tarjetas)); }

    // === Arrastre de tarjetas ===
    // La tarjeta tomada queda tenue en su lugar y un fantasma (su imagen) sigue al cursor.
    private Point? _prensa;                          // donde se apretó en el tablero (root)
    private Vector _agarre;                          // a qué distancia del borde de la tarjeta se la tomó
    private TarjetaPlantaRow? _tomada;               // a quién se le prensó
    private Border? _tarjetaCtrl;                    // su control en el tablero
    private Control? _fantasma;                      // copia que va en el Canvas de arrastre
    private bool _arrastrando;
    private ColumnaPlantaRow? _destino;
    private readonly Avalonia.Threading.DispatcherTimer _autoScroll;
    private double _velocidadScroll;                 // px por tic cuando se está arrastrando al borde

    private void AlMover(object? sender, PointerEventArgs e)
    {
        if (_prensa is null || _tomada is null || _tarjetaCtrl is null) return;
        // The button can be released where no release event reaches this control. A move with the
        // button up ends the press.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) { Limpiar(); return; }
        var punto = e.GetPosition(this);
        if (!_arrastrando)
        {
            var d = punto - _prensa.Value;
            // Movement under 6 px on both axes is still a click. It opens the card's details on
            // release instead of dragging.
            if (Math.Abs(d.X) < 6 && Math.Abs(d.Y) < 6) return;
            Empezar(e);
        }
        // El fantasma sigue al cursor en el Canvas de arrastre.
        var capa = this.FindControl<Canvas>("CapaArrastre");
        if (capa != null && _fantasma != null)
        {
            var ahora = e.GetPosition(capa);
            Canvas.SetLeft(_fantasma, ahora.X - _agarre.X);
            Canvas.SetTop(_fantasma, ahora.Y - _agarre.Y);
        }
        MarcarDestino(ColumnaEn(punto));
        // Arrastrando al borde del tablero, se corre solo.
        var sv = this.FindControl<ScrollViewer>("Tablero");
        if (sv != null)
        {
            var x = e.GetPosition(sv).X;
            // Within 50 px of either edge the board scrolls 18 px per tick of _autoScroll, left or
            // right. Elsewhere it stops.
            _velocidadScroll = x < 50 ? -18 : x > sv.Bounds.Width - 50 ? 18 : 0;
        }
        e.Handled = true;
    }

    private void Empezar(PointerEventArgs e)
    {
        _arrastrando = true;
        if (DataContext is PlantaViewModel vm) vm.Arrastrando = true;
        // El fantasma es la imagen de la tarjeta, recortada al DPI del monitor y a la escala de la planta,
        // con sombra y un leve giro; la tarjeta misma queda tenue en su lugar.
        var card = _tarjetaCtrl!;
        // Bounds are logical units before the board's scale. The bitmap is sized in device pixels:
        // a 240×120 card at RenderScaling 1.5 and Escala 1 gives 360×180 px at 144 dpi.
        double dpi = (TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0) * Escala, wl = Math.Max(1, card.Bounds.Width), hl = Math.Max(1, card.Bounds.Height);   // Bounds son lógicos: se escalan abajo
        // The ghost lives in the drag layer at scaled size, so the grab offset is scaled too. This
        // keeps the cursor on the same spot of the image.
        _agarre *= Escala;
        Control contenido;
        try
        {
            var rtb = new RenderTargetBitmap(new PixelSize((int)Math.Ceiling(wl * dpi), (int)Math.Ceiling(hl * dpi)), new Vector(96 * dpi, 96 * dpi));
            rtb.Render(card);
            contenido = new Image { Source = rtb, Width = wl * Escala, Height = hl * Escala, Stretch = Stretch.Fill };
        }
        catch { contenido = new Rectangle { Width = wl * Escala, Height = hl * Escala, Fill = Brushes.SteelBlue, Opacity = 0.4 }; }  // respaldo: rectángulo de color si el recorte falla
        _fantasma = new Border { Child = contenido, CornerRadius = new CornerRadius(8), Opacity = 0.96, BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 10, Blur = 26, Color = Avalonia.Media.Color.FromArgb(110, 0, 0, 0) }), RenderTransform = new RotateTransform(2.5) };
        var capa = this.FindControl<Canvas>("CapaArrastre");
        capa?.Children.Add(_fantasma);                                       // encima del tablero (todo)
        card.Opacity = 0.3;                                                  // la tarjeta queda "tomada" en su lugar
        // Capturing the pointer keeps moves and the release arriving here when the cursor leaves
        // the card or the board.
        e.Pointer.Capture(this);
        _autoScroll.Start();
    }

    private ColumnaPlantaRow? ColumnaEn(Point punto)
    {
        if (this.InputHitTest(punto) is not Visual hit) return null;
        Border? b = hit.GetSelfAndVisualAncestors().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("columna"));
        return b?.DataContext as ColumnaPlantaRow;
    }

    private void MarcarDestino(ColumnaPlantaRow? col)
    {
        if (ReferenceEquals(col, _destino)) return;
        if (_destino != null) _destino.Resaltada = false;
        _destino = col;
        // Solo se resalta la columna de otra etapa.
        if (_destino != null && _tomada != null && _destino.EtapaId != _tomada.T.EtapaId.GetValueOrDefault()) _destino.Resaltada = true;
    }

    private void AlSoltar(object? sender, PointerReleasedEventArgs e)
    {
        if (DataContext is not PlantaViewModel vm || _tomada is null) { Limpiar(); return; }
        // The card is copied first because Limpiar clears _tomada.
        var tomada = _tomada;
        if (_arrastrando)
        {
            // The release point is hit-tested again because the last move event may not match
            // where the button went up.
            var destino = ColumnaEn(e.GetPosition(this));                    // última posición (Moved no siempre llega al último píxel)
            // Releasing the capture can raise capture-lost, which calls Limpiar. Limpiar runs
            // again right after, and a second call only resets fields.
            e.Pointer.Capture(null);                                         // devolver la captura antes de mover tarjetas
            Limpiar();
            // Dropping on the card's own stage, or outside any column, only ends the drag.
            if (destino != null && destino.EtapaId != tomada.T.EtapaId.GetValueOrDefault())
            {
                // Los datos se reordenan después, cuando el despachador termina con el arrastre.
                Dispatcher.UIThread.Post(() =>
                {
                    // The move runs after the current pointer dispatch ends, so the collections
                    // are not rebuilt while the release event is still being handled.
                    vm.SoltarEn(tomada, destino);
                });
            }
            e.Handled = true;
        }
        else
        {
            Limpiar();
            vm.AbrirFicha(tomada);
            e.Handled = true;
        }
    }

    private void Limpiar()
    {
        _autoScroll.Stop();
        _velocidadScroll = 0;
        if (_fantasma != null)
        {
            var capa = this.FindControl<Canvas>("CapaArrastre");
            capa?.Children.Remove(_fantasma);
        }
        _fantasma = null;
        if (_tarjetaCtrl != null) _tarjetaCtrl.Opacity = 1.0;
        MarcarDestino(null);
        if (DataContext is PlantaViewModel vm) vm.Arrastrando = false;
        _arrastrando = false;
        _tomada = null;
        _tarjetaCtrl = null;
        _prensa = null;
    }

    // Reloj del tablero: refresca solo cuando el modelo lo permite.
    private void AlTicReloj(object? s, EventArgs e)
    {
        // Refreshing is skipped whenever the model says it cannot refresh on its own.
        if (DataContext is PlantaViewModel vm && vm.PuedeRefrescarSolo) vm.Refrescar();
    }

    private void AlAdjuntar(object? s, VisualTreeAttachmentEventArgs e)
    {
        // The refresh timer runs only while the view is attached, and the detach handler stops it.
        _reloj.Start();
        Ajustar();
    }

    private void AlCambiarTamano(object? s, SizeChangedEventArgs e) => Ajustar();

    private void AlCambiarTamanoCarriles(object? s, SizeChangedEventArgs e) => AjustarCarriles();

    private void AlCambiarContexto(object? s, EventArgs e) => Conectar();

    private void AlQuitar(object? s, VisualTreeAttachmentEventArgs e)
    {
        _reloj.Stop();
        _autoScroll.Stop();
    }

    // Corre el tablero mientras se arrastra junto a un borde.
    private void AlTicAutoScroll(object? s, EventArgs e)
    {
        // The timer can still tick after the drag ends, and it does nothing then.
        if (!_arrastrando || _velocidadScroll == 0) return;
        var sv = this.FindControl<ScrollViewer>("Tablero");
        if (sv == null) return;
        // The right limit is the content width minus the visible width. It is never negative, so
        // content narrower than the view stays at offset 0.
        double maximo = Math.Max(0, sv.Extent.Width - sv.Viewport.Width);
        sv.Offset = new Vector(Math.Clamp(sv.Offset.X + _velocidadScroll, 0, maximo), sv.Offset.Y);
    }

    private void AlTeclaEscaneo(object? s, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && DataContext is PlantaViewModel vm)
        {
            vm.AbrirEscaneadaCommand.Execute(null);
            e.Handled = true;
        }
    }

    // Por si se pierde la captura: nunca queda un arrastre colgado.
    private void AlPerderCaptura(object? s, PointerCaptureLostEventArgs e)
    {
        // Capture lost during a drag ends it the same way as a release outside any column.
        if (_arrastrando) Limpiar();
    }

    // Escape cancela el arrastre o cierra lo que esté abierto, de a uno.
    private void AlTeclaEscape(object? s, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || DataContext is not PlantaViewModel vm) return;
        // Escape handles one thing per press: first an active drag, then instructions, shipping,
        // move, and finally the card details.
        if (_arrastrando)
        {
            Limpiar();
            e.Handled = true;
            return;
        }
        if (vm.InstruccionAbierta)
        {
            vm.CerrarInstruccionCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (vm.Envio.Abierto)
        {
            vm.Envio.Cerrar();
            e.Handled = true;
            return;
        }
        if (vm.MoverAbierto)
        {
            vm.CancelarMoverCommand.Execute(null);
            e.Handled = true;
            return;
        }
        if (vm.FichaAbierta)
        {
            vm.CerrarFichaCommand.Execute(null);
            e.Handled = true;
        }
    }
}
