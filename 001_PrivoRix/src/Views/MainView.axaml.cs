using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        EngancharArrastresYPantallaCompleta();
        AttachedToVisualTree += AlActivarVentana;
        KeyDown += AlPresionarTeclaMenu;
        SizeChanged += AlCambiarTamano;
        DataContextChanged += AlCambiarContexto;

        var nav = this.FindControl<ListBox>("navegacion");
        if (nav is not null) nav.PointerReleased += Navegacion_PointerReleased;

        var barra = this.FindControl<Grid>("BarraSuperior");
        if (barra is not null)
        {
            barra.PointerPressed += BarraSuperior_PointerPressed;
            barra.PointerReleased += BarraSuperior_PointerReleased;
        }

        var lista = this.FindControl<ItemsControl>("navegacion");
        if (lista is not null)
        {
            lista.AddHandler(DragDrop.DropEvent, ListaAtajos_Drop);
        }

        var backdrop = this.FindControl<Border>("FueraCampana");
        if (backdrop is not null) backdrop.PointerPressed += FueraCampana_PointerPressed;
        KeyDown += CerrarCampanaConEscape;
    }

    // Prensa inicial del arrastre para no confundirlo con un click.
    private Avalonia.Point? _prensa;
    private NavItem? _tomado;
    private PointerPressedEventArgs? _toque;
    private Window? _ventana;
    private WindowState _estadoAntes;

    /// Al activarse la ventana, se avisa a la campana.
    private void AlActivarVentana(object? sender, System.EventArgs e)
    {
        if (DataContext is MainViewModel vm) vm.CampanaAlActivar();
    }

    /// Inicia el arrastre de un atajo; si falla, queda en la bitácora.
    private static async Task Arrastrar(PointerPressedEventArgs toque, DataTransfer datos)
    {
        // Drag failures are logged rather than thrown, since the task is started from an event
        // handler.
        try { await DragDrop.DoDragDropAsync(toque, datos, DragDropEffects.Move); }
        catch (Exception ex) { Services.Bitacora.Escribir("ARRASTRAR ATAJO", ex); }
    }

    /// La posición entre los atajos a la que corresponde el punto: antes o
    /// después de cada uno, según pasa su línea media.
    private static int IndiceDeCaida(ItemsControl lista, Avalonia.Point punto)
    {
        for (var i = 0; i < lista.ItemCount; i++)
        {
            var c = lista.ContainerFromIndex(i);
            // Returns the first item whose vertical midpoint is below the point; -1 means past the
            // last item, as does an empty list. Items without a realized container are skipped.
            if (c is not null && punto.Y < c.Bounds.Y + c.Bounds.Height / 2) return i;
        }
        return -1;
    }

    private void QuitarAtajo_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if ((sender as Control)?.DataContext is NavItem it) vm.QuitarAtajo(it);
    }

    private void QuitarDeBarra_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        if ((sender as Control)?.DataContext is NavItem it) vm.QuitarDeBarra(it);
    }

    private static int IndiceDeCaidaHorizontal(ItemsControl lista, Avalonia.Point punto)
    {
        for (var i = 0; i < lista.ItemCount; i++)
        {
            var c = lista.ContainerFromIndex(i);
            // Same rule along X: with items 100 wide starting at 0, x = 120 gives 1 and x = 260
            // with two items gives -1.
            if (c is not null && punto.X < c.Bounds.X + c.Bounds.Width / 2) return i;
        }
        return -1;
    }

    /// La boleta se fija al pasar el cursor.
    private void AvanceBoleta_PointerEntered(object? sender, PointerEventArgs e)
        => Services.AvanceBoleta.Instancia.Fijar();

    /// El botón de compartir de la boleta: comparte la venta del comprobante
    /// y muestra el aviso con el resultado.
    private void CompartirBoleta_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var av = Services.AvanceBoleta.Instancia;
        // Nothing happens unless the sender is a control and the receipt can be shared; the
        // receipt is pinned before the share popup opens.
        if (sender is not Control anclado || !av.PuedeCompartir) return;
        av.Fijar();
        Controls.CompartirVenta.Mostrar(anclado, av.VentaId,
            (texto, esError) => { av.AvisoCompartirEsError = esError; av.AvisoCompartir = texto; });
    }

    // ------------------------------------------------------------------
    // Escala de la interfaz para industria
    // ------------------------------------------------------------------

    /// Escala aplicada a la pantalla de industria: 1 es el tamaño actual.
    public double EscalaIndustria { get; private set; } = 1.0;

    /// Tamaño de la interfaz de industria (en %): 0 es automático; 70 a 200
    /// el tamaño fijo, que se guarda en las preferencias.
    public const string PrefTamanoIndustria = "industria_tamano";

    public static int TamanoIndustria
    {
        get
        {
            try
            {
                // Anything missing, unparsable or outside 70 to 200 reads as 0 (automatic), for
                // example "250" gives 0 and "90" gives 90; a failing preference read also gives 0.
                return int.TryParse(Services.Prefs.GetTexto(PrefTamanoIndustria, ""), out var p)
                    && p >= 70 && p <= 200 ? p : 0;
            }
            catch { return 0; }
        }
        set
        {
            // Zero or negative values are stored as an empty text, which reads back as automatic.
            try { Services.Prefs.SetTexto(PrefTamanoIndustria, value <= 0 ? "" : value.ToString()); }
            catch { }
        }
    }

    public static double EscalaAutoIndustria(double ancho, double alto) => 1.0;

    /// Anchura de la barra desplegada y de la tira angosta al esconderse.
    private const double AnchoBarra = 240;
    private const double AnchoTira = 34;

    /// La primera vez no hay transición (la barra queda como se guardó, sin
    /// animar al abrir); luego cada cambio se anima. El turno invalida el
    /// desenlace (el que se sostuvo hasta terminar la transición) cuando se
    /// alterna de nuevo antes de que termine.
    private bool _menuAplicado;
    private int _animacionMenu;

    /// Muestra la barra lateral o la tira angosta según el menú esté oculto.
    private void AplicarMenu()
    {
        // En pantalla completa el menú no se toca: el guardado sigue en la
        // barra, pero no se despliega hasta que se vuelva de la pantalla
        // completa y se reaplique este estado.
        if (Services.PantallaCompleta.Activa) return;
        var vm = DataContext as MainViewModel;
        var oculto = vm is not null && vm.MenuOculto;
        var barra = this.FindControl<Border>("BarraLateral");
        var tira = this.FindControl<Border>("TiraMenu");
        var contenido = this.FindControl<Grid>("ContenidoBarra");
        if (barra is null || tira is null) return;

        // Reaching here with the bar's visibility already equal to the new hidden flag means the
        // state really flips, so it is animated; the first call after load or after leaving full
        // screen is never animated.
        var rehecho = _menuAplicado && barra.IsVisible == oculto;
        _menuAplicado = true;
        // Each call takes a new turn, so a timer from an earlier toggle that fires late sees a
        // stale turn and leaves visibility alone.
        var turno = ++_animacionMenu;

        if (!rehecho)
        {
            // Estado inicial: sin transición de ningún tipo
            SinTransicion(barra, () => barra.Width = oculto ? AnchoTira : AnchoBarra);
            if (contenido is not null) SinTransicion(contenido, () => contenido.Opacity = oculto ? 0 : 1);
            barra.IsVisible = !oculto;
            tira.IsVisible = oculto;
            return;
        }

        if (oculto)
        {
            // Se esconde: la tira aparece al tiro y la barra se angosta; al
            // terminar sin que se haya alternado de nuevo, queda en la tira.
            tira.IsVisible = true;
            if (contenido is not null) contenido.Opacity = 0;
            barra.Width = AnchoTira;
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                // Besides the turn, the width check keeps the bar visible if it was widened again,
                // with half a pixel of slack for rounding; 290 ms is meant to outlast the width
                // transition.
                if (turno == _animacionMenu && barra.Width <= AnchoTira + 0.5)
                    barra.IsVisible = false;
            }, System.TimeSpan.FromMilliseconds(290));
        }
        else
        {
            // Se despliega: la barra recupera su ancho y los rótulos aparecen
            // detrás; al terminar, la tira se aparta.
            SinTransicion(barra, () => barra.Width = AnchoTira);
            barra.IsVisible = true;
            if (contenido is not null) contenido.Opacity = 1;
            barra.Width = AnchoBarra;
            Avalonia.Threading.DispatcherTimer.RunOnce(() =>
            {
                if (turno == _animacionMenu) tira.IsVisible = false;
            }, System.TimeSpan.FromMilliseconds(290));
        }
    }

    private static void SinTransicion(Animatable c, Action cambio)
    {
        var previa = c.Transitions;
        c.Transitions = null;
        // The previous transitions are restored even if the change throws, so a failed change
        // never leaves the control unanimated.
        try { cambio(); } finally { c.Transitions = previa; }
    }

    // En pantalla completa la barra y la tira se esconden y la ventana pasa a
    // pantalla completa; al salir, el menú se reaplica y la ventana recupera
    // el estado que tenía antes.
    private void AplicarPantallaCompleta(bool activa)
    {
        var barra = this.FindControl<Border>("BarraLateral");
        if (barra is not null)
        {
            SinTransicion(barra, () => barra.Width = activa ? 0 : AnchoBarra);
            barra.IsVisible = !activa;
        }
        var tira = this.FindControl<Border>("TiraMenu");
        if (tira is not null) tira.IsVisible = false;
        // Clearing the flag makes AplicarMenu set the saved state directly without animating;
        // AplicarMenu returns early if full screen is still reported as active.
        if (!activa) { _menuAplicado = false; AplicarMenu(); }

        if (Avalonia.Controls.TopLevel.GetTopLevel(this) is Window v)
        {
            if (activa)
            {
                // The prior state is saved only when not already full screen, so entering twice
                // never overwrites it with FullScreen.
                if (v.WindowState != WindowState.FullScreen) _estadoAntes = v.WindowState;
                v.WindowState = WindowState.FullScreen;
            }
            else if (v.WindowState == WindowState.FullScreen)
                v.WindowState = _estadoAntes;
        }
    }

    // Una página que pide (o suelta) la pantalla completa; el aviso puede llegar de cualquier hilo.
    private void AlCambiar(bool activa) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => AplicarPantallaCompleta(activa));

    /// Escala de la página: en industria, el tamaño fijo guardado o el automático según el
    /// espacio; fuera de industria, el tamaño normal.
    private void AjustarTamano()
    {
        var enIndustria = DataContext is MainViewModel { PaginaIndustria: true };
        var tamano = TamanoIndustria;
        EscalaIndustria = !enIndustria ? 1.0
            : tamano > 0 ? tamano / 100.0
            : EscalaAutoIndustria(Bounds.Width, Bounds.Height);
        if (this.FindControl<LayoutTransformControl>("EscalaPagina") is { } escala)
            escala.LayoutTransform = EscalaIndustria == 1.0 ? null
                : new Avalonia.Media.ScaleTransform(EscalaIndustria, EscalaIndustria);
    }

    private static readonly DataFormat<string> FormatoAtajo =
        DataFormat.CreateStringApplicationFormat("gescom-atajo");

    private void AlPresionarTeclaMenu(object? a, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        switch (e.Key)
        {
            case Key.Up:
                vm.MoverEleccionMenu(-1); e.Handled = true; break;
            case Key.Down:
                vm.MoverEleccionMenu(1); e.Handled = true; break;
            case Key.Enter:
                // Enter and Escape are consumed only while a search is active, so they reach other
                // handlers otherwise.
                if (vm.HayBusqueda) { vm.AbrirElegidoMenu(); e.Handled = true; }
                break;
            case Key.Escape:
                if (vm.HayBusqueda)
                {
                    vm.LimpiarBuscadorCommand.Execute(null);
                    e.Handled = true;
                }
                break;
        }
    }

    private void AlCambiarTamano(object? a, SizeChangedEventArgs b) => AjustarTamano();

    private void AlCambiarContexto(object? a, System.EventArgs b)
    {
        // A handler is added on every context change and never removed, so an earlier view model
        // keeps calling into this view.
        if (DataContext is MainViewModel vm)
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "PaginaIndustria") AjustarTamano();
                if (e.PropertyName == "MenuOculto") AplicarMenu();
            };
        AjustarTamano();
        AplicarMenu();
    }

    private void Navegacion_PointerReleased(object? a, PointerReleasedEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        // Un clic sobre una sección la abre o la cierra
        var origen = e.Source as Visual;
        if (origen is null) return;
        var fila = origen.GetSelfAndVisualAncestors()
            .OfType<ListBoxItem>().FirstOrDefault();
        if (fila?.DataContext is NavItem item) vm.AlternarSeccion(item);
    }

    private void BarraSuperior_PointerPressed(object? origen, PointerPressedEventArgs e)
    {
        // Solo el botón principal inicia gesto; si llega con otro ya
        // pulsado (click izquierdo + derecho), se desiste.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            CancelarArrastre();
            return;
        }
        _prensa = e.GetPosition(this);
        _toque = e;
        // The nearest ancestor whose data is a non-group NavItem is taken; groups cannot be
        // dragged.
        _tomado = (e.Source as Visual)?.GetSelfAndVisualAncestors()
            .Select(v => (v as Control)?.DataContext)
            .OfType<NavItem>()
            .FirstOrDefault(n => !n.EsGrupo);
    }

    private void CancelarArrastre() { _prensa = null; _tomado = null; _toque = null; }

    private void BarraSuperior_PointerReleased(object? a, PointerReleasedEventArgs b) => CancelarArrastre();

    private void ListaAtajos_Drop(object? a, DragEventArgs e)
    {
        if (DataContext is not MainViewModel vm) return;
        var dato = e.DataTransfer.TryGetValue(FormatoAtajo);
        if (dato is null) return;
        var (ruta, donde) = LeerArrastre(dato);
        // Any origin other than "barra" removes a menu shortcut.
        if (donde == "barra") vm.QuitarDeBarraPorRuta(ruta);
        else vm.QuitarAtajoPorRuta(ruta);
        e.Handled = true;
    }

    /// "ruta" es un atajo del menú según su ruta; "ruta \n barra" un atajo
    /// de la barra.
    private static (string, string) LeerArrastre(string dato)
    {
        var corte = dato.IndexOf('\n');
        // Without a line break the whole text is the path and the origin is "menu"; for
        // "a/b\nbarra" it is ("a/b", "barra"). Only the first break splits.
        return corte < 0 ? (dato, "menu") : (dato[..corte], dato[(corte + 1)..]);
    }

    private void FueraCampana_PointerPressed(object? a, PointerPressedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
            vm.CerrarCampanaCommand.Execute(null);
        // Marked handled even with no view model, so the press never reaches what lies under the
        // backdrop.
        e.Handled = true;
    }

    private void CerrarCampanaConEscape(object? a, KeyEventArgs e)
    {
        // Skipped when already handled, so Escape that cleared a menu search does not also close
        // the bell in the same press.
        if (e.Key != Key.Escape || e.Handled) return;
        if (DataContext is not MainViewModel vm || !vm.CampanaAbierta) return;
        vm.CerrarCampanaCommand.Execute(null);
        e.Handled = true;
    }
}
