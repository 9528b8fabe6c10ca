using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class LoginView : UserControl
{
    // Controles del HTML (index.html) - Animacion propia en C#
    private readonly DispatcherTimer _reloj = new DispatcherTimer { Interval = CadaCuanto };
    private DispatcherTimer? _relojVideo;
    private Avalonia.Controls.Image[] _fotos = System.Array.Empty<Avalonia.Controls.Image>();

    /// <summary>Cada cuanto cambia la imagen (valor del HTML).</summary>
    public static readonly TimeSpan CadaCuanto = TimeSpan.FromSeconds(9);

    /// <summary>El panel de marca se muestra solo en pantallas de este ancho o mayores.</summary>
    public const double AnchoMinimoPanelMarca = 900;

    /// <summary>Apertura de Industria: la diapositiva de sus fotos (índice 2) queda fija. Los
    /// otros sectores las pasan de corrida como el HTML.</summary>
    public const int FotoIndustria = 2;
    public int Diapositiva { get; private set; }
    public int CuadroVideo { get; private set; } = -1;
    public LoginView()
    {
        InitializeComponent();
        Classes.Set("animar", Animar);
        _fotos = new[] { Foto1, Foto2, Foto3, Foto4 };
        // Any failure reading the session falls back to the normal rotating slides.
        try { SoloIndustria = PrivoRix.Services.Session.SinPuntoDeVenta(); } catch { SoloIndustria = false; }
        if (SoloIndustria)
        {
            for (int i = 0; i < _fotos.Length; i++) _fotos[i].IsVisible = (i == FotoIndustria);
            Puntitos.IsVisible = false;
            // This runs before the customer folder is read, so it never starts a video. Line 48
            // covers that case.
            Mostrar(FotoIndustria);
        }
        FotosDelCliente();
        // Posted at Loaded priority so it runs after Acomodar has set the panel visibility that
        // ReproducirVideo checks.
        if (TieneVideo(Diapositiva))
            Dispatcher.UIThread.Post(() => ReproducirVideo(Diapositiva), DispatcherPriority.Loaded);

        _reloj.Tick += (_, _) => Avanzar();

        SizeChanged += (_, e) => Acomodar(e.NewSize.Width);
        // Lays the view out as wide until the first SizeChanged reports the real width.
        Acomodar(AnchoMinimoPanelMarca);

        if (Animar && !SoloIndustria) _reloj.Start();
        // Both timers stop on detach so ticks do not keep touching controls that are off screen.
        DetachedFromVisualTree += (_, _) =>
        {
            _reloj.Stop();
            _relojVideo?.Stop();
        };
    }

    /// <summary>Carpeta con las fotos propias del cliente (1.jpg a 4.jpg, logos/ y N_video/);
    /// vacía si no hay.</summary>
    public static string CarpetaFotosPropias()
    {
        try { return PrivoRix.Services.Licencia.CarpetaFotosLogin(); }
        catch { return ""; }
    }

    /// <summary>Cuántas fotos propias se cargaron.</summary>
    public int FotosPropias { get; private set; }

    /// <summary>Logos propios: PNG sueltos de la carpeta logos/ (hasta cuatro), que se
    /// muestran aparte, en una fila.</summary>
    public int LogosPropios { get; private set; }
    private void LogosDelCliente(string carpeta)
    {
        try
        {
            var dir = Path.Combine(carpeta, "logos");
            if (!Directory.Exists(dir)) return;
            // Hasta cuatro logos en UNA fila ordenada: cada uno toma un alto que le da la
            // misma AREA que a los demás (entre 30 y 60 de alto), así ninguno se nota
            // más grande o más chico que los demás.
            var archivos = Directory.GetFiles(dir, "*.png").OrderBy(x => x, StringComparer.Ordinal).Take(4);
            foreach (var f in archivos)
            {
                try
                {
                    var bmp = new Avalonia.Media.Imaging.Bitmap(f);
                    // A zero-height bitmap has no usable ratio, so it is sized as if it were 3:1.
                    double proporcion = bmp.Size.Height > 0 ? bmp.Size.Width / bmp.Size.Height : 3;
                    // Gives each logo roughly the same area of 5200 units: height = sqrt(5200 /
                    // aspect), clamped to 30..60. A 2:1 logo gets 51, a 4:1 logo gets 36, and a
                    // square logo gets 72, capped at 60. Aspect is floored at 0.5 so very tall
                    // images still clamp to 60.
                    double altoF = Math.Clamp(Math.Sqrt(5200 / Math.Max(0.5, proporcion)), 30, 60);
                    LogosCliente.Children.Add(new Avalonia.Controls.Image
                    {
                        Source = bmp,
                        Height = altoF,
                        Stretch = Avalonia.Media.Stretch.Uniform,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                        Opacity = 0.97,
                        Effect = new Avalonia.Media.DropShadowEffect
                            { BlurRadius = 14, OffsetX = 0, OffsetY = 1, Opacity = 0.55, Color = Avalonia.Media.Colors.Black },
                    });
                    LogosPropios++;
                }
                catch { }
            }
            // The logo row shows only if at least one PNG loaded; bad files are skipped without
            // counting.
            LogosVista.IsVisible = LogosPropios > 0;
        }
        catch { }
    }

    private void FotosDelCliente()
    {
        var carpeta = CarpetaFotosPropias();
        // An empty path or a missing folder means the built-in photos, no logos and no videos.
        if (carpeta.Length == 0 || !Directory.Exists(carpeta)) return;
        LogosDelCliente(carpeta);
        for (int i = 0; i < _fotos.Length; i++)
        {
            var otra = Path.Combine(carpeta, $"{i + 1}.jpg");
            try
            {
                // This continue skips the whole iteration, so a slide without its N.jpg never gets
                // a video either.
                if (!File.Exists(otra)) continue;
                _fotos[i].Source = new Avalonia.Media.Imaging.Bitmap(otra);
                FotosPropias++;
            }
            catch { }
            try
            {
                // Cuadros de video (N_video/*.jpg, en orden). Se reproducen cuando se
                // muestra su diapositiva.
                var carpetaV = Path.Combine(carpeta, $"{i + 1}_video");
                if (!Directory.Exists(carpetaV)) continue;
                // Cuadros en orden por NOMBRE, nunca por fecha.
                var cuadros = Directory.GetFiles(carpetaV, "*.jpg")
                    .OrderBy(f => f, StringComparer.Ordinal).ToArray();
                // A single frame is not treated as a video; that slide keeps its still photo.
                if (cuadros.Length < 2) continue;
                double fps = 18;
                var fpsF = Path.Combine(carpetaV, "fps.txt");
                // Invariant culture so "24.5" parses the same on every locale. Only values
                // strictly between 1 and 61 replace the default 18.
                if (File.Exists(fpsF) && double.TryParse(File.ReadAllText(fpsF).Trim(),
                        System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out double fpsV)
                    && fpsV > 1 && fpsV < 61) fps = fpsV;
                _videos[i] = (cuadros, fps);
            }
            catch { }
        }
    }

    /// <summary>True si la diapositiva (0..3) tiene cuadros de video del cliente.</summary>
    public bool TieneVideo(int cual) =>
        cual >= 0 && cual < 4 && _videos[cual] is not null;
    private readonly (string[] Cuadros, double Fps)?[] _videos = new (string[], double)?[4];

    /// <summary>True mientras los rótulos están visibles (sin video).</summary>
    public bool Rotulando => Rotulos.Opacity >= 1;
    private void ReproducirVideo(int cual)
    {
        _relojVideo?.Stop();
        bool pausarReloj;
        // Reduced motion or a hidden panel shows the still photo with captions instead of playing
        // frames.
        if (_videos[cual] is not { } v ||
            PrivoRix.Controls.MovimientoReducido.Activo || !PanelMarca.IsVisible)
        {
            Rotulos.Opacity = 1;   // sin video (o ahorro): fotos visibles y quietas
            Velo.Opacity = 1;
            CuadroVideo = -1;
            return;
        }
        pausarReloj = _reloj.IsEnabled;
        // The slide timer stays stopped while a video plays, so the video slide is not rotated
        // away.
        _reloj.Stop();

        Rotulos.Opacity = 0;               // las fotos son la animación, y solo ella
        Velo.Opacity = 0;
        var foto = _fotos[cual];
        int i = 0;
        Avalonia.Media.Imaging.Bitmap? anterior = null;
        void mostrar()
        {
            Avalonia.Media.Imaging.Bitmap leido;
            // A missing or unreadable frame throws here, inside the tick or the first call, not
            // earlier; that frame is skipped and the previous one stays on screen.
            try
            {
                using (var archivo = File.OpenRead(v.Cuadros[i]))
                    leido = Avalonia.Media.Imaging.Bitmap.DecodeToWidth(archivo, 960);
            }
            catch { return; }
            foto.Source = leido;
            // The old bitmap is disposed only after the new one is on screen, so only one decoded
            // frame is kept alive.
            if (anterior is not null) anterior.Dispose();
            anterior = leido;
        }
        mostrar();
        var partida = DateTime.UtcNow;
        _relojVideo = new DispatcherTimer(TimeSpan.FromSeconds(1.0 / v.Fps),
            DispatcherPriority.Normal, (_, _) =>
            {
                // Avance por RELOJ REAL: si un cuadro se retrasa, el que sigue
                // se salta para no desfasar la animación del logo.
                int siguiente = (int)((DateTime.UtcNow - partida).TotalSeconds * v.Fps) % v.Cuadros.Length;
                // Several ticks can land in the same frame, so redecoding is skipped.
                if (siguiente == i) return;
                i = siguiente;
                mostrar();
            });
        _relojVideo.Start();
    }

    public void Avanzar()
    {
        // Wraps from the last slide back to 0. In industry-only mode the slide never changes.
        if (!SoloIndustria) Mostrar((Diapositiva + 1) % Diapositivas.Count);
    }

    public bool SoloIndustria { get; private set; }
    private void Mostrar(int cual)
    {
        Diapositiva = cual;

        // El HTML pone "actual" a la imagen, al punto y a esos dos renglones (index.html
        // aplicar()). Las clases lo cambian solas al transicionar (.8s): aparece la nueva y se
        // va la vieja, y los textos hacen lo mismo con su propia transición.
        for (int i = 0; i < _fotos.Length; i++) _fotos[i].Classes.Set("actual", i == cual);
        // Dots are matched to slides by position among the Border children.
        var puntos = Puntitos.Children.OfType<Avalonia.Controls.Border>().ToList();
        for (int i = 0; i < puntos.Count; i++) puntos[i].Classes.Set("actual", i == cual);
        FotoTitulo.Text = Diapositivas[cual].Titulo;
        FotoTexto.Text = Diapositivas[cual].Texto;
        // Las fotos son la animación del logo: el video, cuando toca, ocupa el MISMO
        // lugar y las fotos se esconden del todo. Sin video en la diapositiva, vuelven.
        if (_videos.Length > cual && _videos[cual] is not null)
            ReproducirVideo(cual);
        else
        {
            // Leaving a video slide stops its frames and brings the captions and veil back.
            _relojVideo?.Stop();
            Rotulos.Opacity = 1;
            Velo.Opacity = 1;
        }
    }

    private void Acomodar(double ancho)
    {
        // Sin lugar para el panel de marca: la pantalla queda completa para el formulario.
        // El ancho se calcula AQUI MISMO con el ancho que trae el cambio (e.NewSize /
        // AnchoMinimoPanelMarca).
        var angosta = ancho < AnchoMinimoPanelMarca;
        Classes.Set("angosta", angosta);
        PanelMarca.IsVisible = !angosta;
        // A zero-width column hands the whole grid to the form; 45* restores the panel's share.
        Raiz.ColumnDefinitions[0].Width = angosta
            ? new GridLength(0)
            : new GridLength(45, GridUnitType.Star);
    }
    public static bool Animar { get; set; } = true;

    /// <summary>Diapositivas: título y texto de cada foto.</summary>
    public static readonly IReadOnlyList<(string Titulo, string Texto)> Diapositivas = new[]
    {
        ("Ventas e inventario, bajo control.",
         "Cada venta descuenta el stock al instante y Torrenex te avisa cuando algo se está acabando."),
        ("Reportes de todo tipo.",
         "Más de treinta informes: ventas, resultados, rankings, cobranzas y tendencias, listos en un clic."),
        ("Preparado para la industria.",
         "Gestión Comercial, planta, órdenes de producción, calidad, mantenimiento y costo real, en el mismo sistema."),
        ("Módulos opcionales.",
         "Producción, Industria, Obras, Órdenes de trabajo, Puntos por compra: contratas solo lo que necesitas."),
    };
}
