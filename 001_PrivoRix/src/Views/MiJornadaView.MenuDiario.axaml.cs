using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoRix.Views
{
    /// <summary>
    /// Vista "Mi Jornada": menú de 5 opciones (Desayuno, Comida, GPS Ruta,
    /// Operar con cliente, Ventas) con animación al inicio de cada día.
    /// El code-behind solo hace de puente hacia el ShellViewModel — las
    /// transiciones de vista siguen yendo por él como el resto de la app.
    /// </summary>
    public partial class MiJornadaView : UserControl
    {
        public MiJornadaView()
        {
            InitializeComponent();
            // Reproduce la animación del día al abrir la vista.
            Loaded += (_, _) => AnimacionIntroService.Instancia.ReproducirConVideo();
        }

        private void AbrirDesayuno(object? sender, RoutedEventArgs e) => IrA<DesayunoViewModel>();
        private void AbrirComida(object? sender, RoutedEventArgs e) => IrA<ComidaViewModel>();
        private void AbrirGps(object? sender, RoutedEventArgs e) => IrA<GpsRutaViewModel>();
        private void AbrirOperar(object? sender, RoutedEventArgs e) => IrA<OperarClienteViewModel>();
        private void AbrirVentas(object? sender, RoutedEventArgs e) => IrA<VentaViewModel>();

        /// <summary>Navega a la sección y la carga cuando implementa
        /// <see cref="ICargable"/>, con indicador discreto mientras carga.</summary>
        private async void IrA<T>()
        {
            // Without a ShellViewModel as DataContext there is nothing to navigate with, so the
            // click does nothing.
            if (DataContext is not ShellViewModel shell) return;
            shell.Navegar<T>();
            // Navegar<T> makes the target T the current view model, so this loads the section
            // just opened. Loading is skipped at stage "Fin" and for view models that don't
            // implement ICargable.
            if (shell.Etapa != "Fin" && shell.ViewModelActual is ICargable cargable)
            {
                // 250 ms de gracia: así una carga que termina deprisa no
                // muestra ni un parpadeo.
                CancellationTokenSource cts = new();
                // The result is discarded on purpose. MostrarCargandoAsync catches its own
                // cancellation, so nothing goes unobserved.
                _ = MostrarCargandoAsync(cts.Token);
                try
                {
                    await cargable.CargarAsync();
                }
                finally
                {
                    // Cancelling in finally ends the pending delay even when CargarAsync throws. A
                    // load that finishes within 250 ms never shows the indicator.
                    cts.Cancel();
                }
                // This hides the indicator when the delay had already run out and shown it.
                // Cancelling alone doesn't hide it.
                IndicadorCarga.IsVisible = false;
            }
        }

        private async Task MostrarCargandoAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                // Cancelling the token makes Task.Delay throw TaskCanceledException, which is
                // swallowed below.
                await Task.Delay(250, ct);
                IndicadorCarga.IsVisible = true;
            }
            catch (TaskCanceledException)
            {
            }
        }

        /// <summary>Botón de una opción de documento: avatar redondo de 46 px
        /// (iniciales o imagen), título y subtítulo opcional. La clase
        /// "elegida" marca la opción seleccionada y el Tag lleva el elemento.</summary>
        private static Button CrearOpcionDocumento()
        {
            var boton = new Button();
            boton.Classes.Add("opcion");
            boton.Classes.Add("op-doc");
            boton.BindClass("elegida", new Binding("Elegida"), null);
            // A binding with no path puts the DataContext itself, the option's item, into Tag.
            boton.Bind(Control.TagProperty, new Binding());

            var rejilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(0, GridUnitType.Auto)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                }
            };
            boton.Content = rejilla;

            var avatar = new Panel
            {
                Width = 46,
                Height = 46,
                Margin = new Thickness(0, 0, 12, 0)
            };
            avatar.Bind(Visual.IsVisibleProperty, new Binding("MostrarAvatar"));
            rejilla.Children.Add(avatar);

            var iniciales = new TextBlock
            {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            iniciales.Bind(TextBlock.TextProperty, new Binding("Iniciales"));
            avatar.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(23),
                Background = new ImmutableSolidColorBrush(Color.Parse("#338A8A8A")),
                Child = iniciales
            });

            var imagen = new Image
            {
                Stretch = Stretch.UniformToFill
            };
            imagen.Bind(Image.SourceProperty, new Binding("Imagen"));
            var marcoImagen = new Border
            {
                CornerRadius = new CornerRadius(23),
                ClipToBounds = true,
                Child = imagen
            };
            marcoImagen.Bind(Visual.IsVisibleProperty, new Binding("TieneImagen"));
            // It is added after the initials, so when TieneImagen is true the image draws over
            // them.
            avatar.Children.Add(marcoImagen);

            var textos = new StackPanel
            {
                Spacing = 2,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textos, 1);
            rejilla.Children.Add(textos);

            var titulo = new TextBlock
            {
                FontSize = 16,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            textos.Children.Add(titulo);

            var subtitulo = new TextBlock
            {
                FontSize = 12.5,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap
            };
            subtitulo.Bind(TextBlock.TextProperty, new Binding("Subtitulo"));
            subtitulo.Bind(Visual.IsVisibleProperty, new Binding("TieneSubtitulo"));
            textos.Children.Add(subtitulo);

            return boton;
        }
    }
}
