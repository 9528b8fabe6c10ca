using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.Services;
using PrivoRix.Services.Weather;
using PrivoRix.ViewModels.Recursos;

namespace PrivoRix.Views;

/// <summary>
/// Pantalla operativa del cronómetro de la jornada (Recursos > Mi jornada).
/// Mientras la ventana está visible un DispatcherTimer repinta cada segundo
/// la duración total y la de la pieza en curso. También lleva el botón
/// especial de descanso programado, que abre el cronómetro del descanso.
/// </summary>
public partial class MiJornadaView : UserControl
{
    private readonly DispatcherTimer _timerCrono;
    private readonly DispatcherTimer _timerClima;

    // Caché del último resultado del widget del Grid (meteo + polen).
    private WeatherSnapshot? _ultimoClima;
    private string _color1 = "#FF6B1A";
    private string _color2 = "#E0791A";
    private bool _resaltarColores;

    public MiJornadaView()
    {
        InitializeComponent();
        // Both timers start disabled and run only while the view is in the visual tree.
        _timerCrono = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1), IsEnabled = false };
        _timerCrono.Tick += (_, _) => AvanzarDescansoMedio();
        _timerClima = new DispatcherTimer { Interval = TimeSpan.FromMinutes(10), IsEnabled = false };
        _timerClima.Tick += async (_, _) => await RefrescarClimaAsync();
        // Refresca el branding (logo/color) cuando se conoce la venta del
        // operario y cuando cambia el color de acento configurado.
        OperarioState.Changed += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is MiJornadaViewModel vm) vm.RefrescarBranding();
            _ = RefrescarClimaAsync();
        });
        AppTheme.AccentChanged += (_, _) => Dispatcher.UIThread.Post(() =>
        {
            if (DataContext is MiJornadaViewModel vm) vm.RefrescarBranding();
            AplicarSkin();
        });
        AttachedToVisualTree += async (_, _) =>
        {
            // Refresh errors are only logged so the timers and weather card still start.
            if (DataContext is MiJornadaViewModel vm)
                try { await vm.RefrescarAsync(); } catch (Exception ex) { AppLog.Error(ex, "MiJornada"); }
            PasarAlFrente();
            AplicarSkin();
            AplicarClimaConfig();
            _timerCrono.IsEnabled = true;
            _timerClima.IsEnabled = true;
            // Fetches straight away rather than waiting for the first ten-minute tick.
            await RefrescarClimaAsync();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            _timerCrono.IsEnabled = false;
            _timerClima.IsEnabled = false;
        };
    }

    /// <summary>
    /// La vista es un overlay encima del menú y otras páginas sin sacarlos del
    /// árbol. Se mueve al final de los hijos del contenedor para que aparezca
    /// por delante.
    /// </summary>
    private void PasarAlFrente()
    {
        // Removing and re-adding the view detaches and reattaches it, so the attach handler runs
        // again; checking for the last child is what stops that from repeating.
        if (this.GetVisualParent() is Panel contenedor
            && contenedor.Children.Contains(this) && contenedor.Children[^1] != this)
        {
            contenedor.Children.Remove(this);
            contenedor.Children.Add(this);
        }
    }

    private void AplicarSkin()
    {
        var skin = PrivoRix.Data.AjustesDatos.Cargar().TerminalSkin;
        TerminalIndustrial.Classes.Set("terminal-skin", skin != "clasico");
    }

    private void AplicarClimaConfig()
    {
        var cfg = ClimaConfig.Cargar();
        _resaltarColores = cfg.ResaltarColoresMarca;
        if (LogoImg != null)
        {
            LogoImg.MaxWidth = cfg.AnchoLogo;
            LogoImg.MaxHeight = cfg.AltoLogo;
        }
        _ultimoClima = null;   // fuerza redibujado aunque la ubicación no cambie
        // With the cache just cleared, this shows the loading message until the next successful
        // fetch.
        ActualizarTarjetaClima();
    }

    // ---------------------------------------------------------------------
    // Cronómetro: reloj, color de la ventana y avance del descanso medio
    // ---------------------------------------------------------------------

    private void AvanzarDescansoMedio()
    {
        // Ticks arriving before the view model is set do nothing.
        if (DataContext is not MiJornadaViewModel vm) return;
        bool cambio = vm.RefrescarReloj();
        // The break ends on the first tick at or past zero remaining, and the window background is
        // repainted in the same tick.
        if (vm.EnDescansoMedio && vm.RestanteDescanso.TotalSeconds <= 0)
        {
            vm.FinalizarDescansoMedio();
            cambio = true;
        }
        // The background is repainted only when the clock reports a change or the break has just
        // ended.
        if (cambio) ActualizarFondoVentana();
    }

    private void ActualizarFondoVentana()
    {
        if (TopLevel.GetTopLevel(this) is PrivoRix.Views.MainWindow w)
            w.ActualizarFondoCronometro();
    }

    // ---------------------------------------------------------------------
    // Descanso programado (cronómetro del descanso)
    // ---------------------------------------------------------------------

    private async void OnDescansoMedioClick(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MiJornadaViewModel vm) return;
        var futuros = vm.CalcularVueltasFuturas();
        var dialogo = new DescansoNecesarioDialog(futuros);
        // NO se declara el dueño: al disparar el botón ya hay otro modal abierto
        // (el editor de operación) y Avalonia lanzaría "already has a subwindow".
        var resultado = await dialogo.MostrarAsync();
        // Any other result, such as closing the dialog, leaves the break unstarted.
        if (resultado is not (DescansoMedioResultado.Descanso or DescansoMedioResultado.Desembalaje))
            return;

        await vm.IniciarDescansoMedioAsync(resultado == DescansoMedioResultado.Desembalaje);
        // Ticking at once shows the break clock and background without waiting up to a second for
        // the timer.
        AvanzarDescansoMedio();
        PasarAlFrente();
        ActualizarFondoVentana();
    }

    // ---------------------------------------------------------------------
    // Widget de clima (Open-Meteo)
    // ---------------------------------------------------------------------

    private static readonly string[] s_demoTimepoints =
        { "+0h", "+2h", "+3h", "+4h", "+6h", "+12h", "+18h", "+24h", "+48h", "+72h" };

    private async Task RefrescarClimaAsync()
    {
        var (lat, lon) = ResolverUbicacion();
        // One probability per entry of s_demoTimepoints, in the same order ("+0h" takes 45, "+72h"
        // takes 30), so both arrays must keep ten items.
        var probs = new[] { 45, 65, 70, 72, 85, 65, 55, 45, 40, 30 };
        WeatherSnapshot? snap = null;
        try
        {
            snap = await PollenClient.FetchSnapshotAsync(
                lat, lon, s_demoTimepoints, probs, OperarioState.Current.Operario);
        }
        catch (Exception ex) { AppLog.Error(ex, "MiJornada/clima"); }

        // A failed or empty fetch keeps the last card, colours and tracking as they were; the
        // warning appears only if no snapshot has been shown yet.
        if (snap is null)
        {
            if (_ultimoClima is null) PonerMensajeClima("⚠", "Sin datos de clima");
            return;
        }
        _ultimoClima = snap;
        AplicarColoresPaletaClima(snap);
        ActualizarTarjetaClima();
        // Depositar lo recién capturado en el rastreo del día y refrescar su
        // panel si está abierto.
        if (DataContext is MiJornadaViewModel vmClima) vmClima.RefrescarRastreoSiCabe();
    }

    /// <summary>
    /// Con la opción activa toma los colores más representativos de la paleta
    /// del clima para la tarjeta y el fondo del cronómetro. Sin opción,
    /// restaura los tonos fijos.
    /// </summary>
    private void AplicarColoresPaletaClima(WeatherSnapshot snap)
    {
        if (!_resaltarColores)
        {
            // These must match the field initialisers so that turning the option off restores the
            // starting tones.
            _color1 = "#FF6B1A";
            _color2 = "#E0791A";
            return;
        }

        // Only snapshots from the clima source fill the clima and marca sets; every other source
        // fills tarjeta alone.
        string[] preferidas = string.Equals(snap.Source, Weather.SourceClima, StringComparison.Ordinal)
            ? new[] { "tarjeta", "clima", "marca" }
            : new[] { "tarjeta" };

        foreach (var cada in preferidas)
        {
            TarjetaClima.Resources.Remove(ClaveRecurso(cada));
            if (snap.Palette is not { Count: var n } || n == 0) continue;
            // Colours are numbered from 1 in descending Count order: a palette of three writes
            // tarjeta1, tarjeta2 and tarjeta3, with tarjeta1 the most frequent.
            var herencia = snap.Palette.Values.OrderByDescending(p => p.Count).ToList();
            for (int i = 0; i < n; i++)
            {
                TarjetaClima.Resources[ClaveRecurso(cada + (i + 1))] = herencia[i].Hex;
            }
        }
        // Only tarjeta1 and tarjeta2 feed the two tones; a one-colour palette writes no tarjeta2
        // in this pass.
        _color1 = PollenResources.ToAvaloniaBrush(ResolverColor(ClaveRecurso("tarjeta1"), _color1)).ToString() ?? _color1;
        _color2 = PollenResources.ToAvaloniaBrush(ResolverColor(ClaveRecurso("tarjeta2"), _color2)).ToString() ?? _color2;
    }

    private void ActualizarTarjetaClima()
    {
        if (_ultimoClima is not { } snap)
        {
            PonerMensajeClima("🍃", "Cargando clima…");
            return;
        }
        PollenWidgetContent.Attach(TarjetaClima, snap);
    }

    /// <summary>
    /// Muestra un estado simple de carga / error en la tarjeta del clima. Se
    /// recompone cuando llega el primer clima (<see cref="ActualizarTarjetaClima"/>).
    /// </summary>
    private void PonerMensajeClima(string icono, string mensaje)
    {
        // A card hosting CopaDeBosqueJuego keeps its child and gets the message passed in, at a
        // fixed 148 by 148.
        if (TarjetaClima.Child is CopaDeBosqueJuego)
        {
            CopaDeBosqueJuego.AplicarPrimeraEntrada(TarjetaClima, icono, mensaje, 148d, 148d);
            return;
        }

        // The card's MinWidth is used when positive; otherwise the message is 260 wide.
        var ancho = TarjetaClima.MinWidth is > 0 and var w ? w : 260d;
        TarjetaClima.Child = new StackPanel
        {
            Width = ancho,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = icono,
                    FontSize = 30,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
                new TextBlock
                {
                    Text = mensaje,
                    FontSize = 12.5,
                    Opacity = 0.85,
                    TextWrapping = TextWrapping.Wrap,
                    HorizontalAlignment = HorizontalAlignment.Center,
                },
            },
        };
    }

    private static string ClaveRecurso(string sufijo) => $"TorrenexClimaColores.{sufijo}";

    private (double Lat, double Lon) ResolverUbicacion()
    {
        // A null or blank place name falls back to the default coordinates.
        var configurada = (OperarioState.Current.SedeClimaNombre ?? "").Trim();
        if (!string.IsNullOrWhiteSpace(configurada))
        {
            var (lat, lon) = PollenClient.ResolverCoordenadas(configurada);
            // A NaN latitude marks a name that could not be resolved, which also falls back to the
            // default.
            if (!double.IsNaN(lat)) return (lat, lon);
        }
        return (PollenClient.DefaultLat, PollenClient.DefaultLon);
    }

    // ---------------------------------------------------------------------
    // Plantilla de las opciones de pieza del taller
    // ---------------------------------------------------------------------

    /// <summary>
    /// Cada opción es un botón con un círculo (iniciales o foto) y, a su
    /// derecha, el nombre y una línea de detalle opcional.
    /// </summary>
    internal static readonly FuncDataTemplate<object> PlantillaOpcionPiezaTaller =
        new((_, _) => CrearOpcionPiezaTaller());

    private static Button CrearOpcionPiezaTaller()
    {
        var iniciales = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));

        // A radius of 23 on the 46-pixel avatar makes a full circle.
        var circuloIniciales = new Border
        {
            CornerRadius = new CornerRadius(23),
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x338A8A8A)),
            Child = iniciales,
        };

        var foto = new Image { Stretch = Stretch.UniformToFill };
        foto.Bind(Image.SourceProperty, new Binding("Foto"));

        var circuloFoto = new Border
        {
            CornerRadius = new CornerRadius(23),
            ClipToBounds = true,
            Child = foto,
        };
        // The photo circle sits over the initials circle in the same panel and hides them only
        // while TieneFoto is true.
        circuloFoto.Bind(Visual.IsVisibleProperty, new Binding("TieneFoto"));

        var avatar = new Panel
        {
            Width = 46,
            Height = 46,
            Margin = new Thickness(0, 0, 12, 0),
            Children = { circuloIniciales, circuloFoto },
        };
        avatar.Bind(Visual.IsVisibleProperty, new Binding("MostrarAvatar"));

        var nombre = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var detalle = new TextBlock
        {
            FontSize = 12.5,
            Opacity = 0.7,
            TextWrapping = TextWrapping.Wrap,
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));

        var textos = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { nombre, detalle },
        };
        // The texts use the star column; when the avatar is hidden, the Auto column shrinks to
        // nothing.
        Grid.SetColumn(textos, 1);

        var boton = new Button
        {
            Content = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { avatar, textos },
            },
        };
        boton.Classes.Add("opcion");
        boton.Classes.Add("op-pieza-taller");
        boton.BindClass("elegida", new Binding("Elegida"), null);
        // An empty-path binding puts the whole item in Tag.
        boton.Bind(Control.TagProperty, new Binding());
        return boton;
    }
}
