namespace PrivoRix.Views {
    using System;
    using Avalonia;
    using Avalonia.Animation;
    using Avalonia.Animation.Easings;
    using Avalonia.Controls;
    using Avalonia.Controls.Primitives;
    using Avalonia.Data;
    using Avalonia.Data.Converters;
    using Avalonia.Input;
    using Avalonia.Layout;
    using Avalonia.Media;
    using Avalonia.Media.Imaging;
    using Avalonia.Media.Immutable;
    using Avalonia.Platform;
    using Avalonia.Styling;
    using PrivoRix.Services;

    public partial class LoginView : Avalonia.Controls.UserControl {

        private void InitializeComponent() {
            var nombres = new NameScope();
            T Nombrar<T>(T control, string nombre) where T : StyledElement {
                control.Name = nombre;
                nombres.Register(nombre, control);
                return control;
            }

            AgregarEstilos();

            var raiz = Nombrar(new Grid { ColumnDefinitions = new ColumnDefinitions("45*,55*") }, "Raiz");
            Content = raiz;

            var avisoDemo = new Border {
                ZIndex = 20,
                VerticalAlignment = VerticalAlignment.Top,
                IsVisible = ModoDemo.Activo,
                Background = new ImmutableSolidColorBrush(4291176488U),
                Padding = new Thickness(16, 7, 16, 7),
                Child = new TextBlock {
                    Text = "VERSIÓN DE DEMOSTRACIÓN · Las ventas son simuladas y se borran al día siguiente · Prohibida su comercialización",
                    Foreground = new ImmutableSolidColorBrush(4294967295U),
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextAlignment = TextAlignment.Center,
                    TextWrapping = TextWrapping.Wrap
                }
            };
            Grid.SetColumnSpan(avisoDemo, 2);
            raiz.Children.Add(avisoDemo);

            var panelMarca = Nombrar(new Border {
                ClipToBounds = true,
                Background = new LinearGradientBrush {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
                    GradientStops = {
                        new GradientStop(Color.FromUInt32(4278594135U), 0),
                        new GradientStop(Color.FromUInt32(4278925939U), 1)
                    }
                }
            }, "PanelMarca");
            Grid.SetColumn(panelMarca, 0);
            raiz.Children.Add(panelMarca);

            var fotos = new Panel();
            panelMarca.Child = fotos;
            for (int i = 1; i <= 4; i++) {
                var foto = Nombrar(new Image { Source = Imagen($"avares://Gescom/Assets/login/{i}.jpg") }, $"Foto{i}");
                foto.Classes.Add("foto");
                if (i == 1)
                    foto.Classes.Add("actual");
                fotos.Children.Add(foto);
            }

            fotos.Children.Add(Nombrar(new Border {
                IsHitTestVisible = false,
                Background = new LinearGradientBrush {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops = {
                        new GradientStop(Color.FromUInt32(1073741824U), 0),
                        new GradientStop(Color.FromUInt32(0U), 0.3),
                        new GradientStop(Color.FromUInt32(0U), 0.5),
                        new GradientStop(Color.FromUInt32(2566914048U), 0.75),
                        new GradientStop(Color.FromUInt32(3640655872U), 1)
                    }
                }
            }, "Velo"));

            var rotulos = Nombrar(new Grid {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Margin = new Thickness(52, 44, 48, 34)
            }, "Rotulos");
            fotos.Children.Add(rotulos);

            var marca = new StackPanel { Spacing = 6 };
            marca.Classes.Add("entra-1");
            Grid.SetRow(marca, 0);
            rotulos.Children.Add(marca);

            var lineaMarca = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            marca.Children.Add(lineaMarca);
            lineaMarca.Children.Add(new Border {
                Width = 40,
                Height = 40,
                CornerRadius = new CornerRadius(11),
                ClipToBounds = true,
                BorderBrush = new ImmutableSolidColorBrush(872415231U),
                BorderThickness = new Thickness(1),
                Child = new Image { Source = Imagen("avares://Gescom/Assets/logo.png"), Stretch = Stretch.UniformToFill }
            });
            var nombreMarca = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 0 };
            nombreMarca.Children.Add(new TextBlock {
                Text = "Gescom",
                FontSize = 20,
                FontWeight = FontWeight.Bold,
                Foreground = new ImmutableSolidColorBrush(4294967295U)
            });
            nombreMarca.Children.Add(new TextBlock {
                Text = "Gestión Comercial para tu empresa",
                FontSize = 11.5,
                Foreground = new ImmutableSolidColorBrush(4294967295U)
            });
            lineaMarca.Children.Add(nombreMarca);

            marca.Children.Add(Nombrar(new Viewbox {
                IsVisible = false,
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.Both,
                MaxHeight = 150,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(14, 0, 14, 0),
                Child = Nombrar(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 44 }, "LogosCliente")
            }, "LogosVista"));

            var textosFoto = new StackPanel {
                VerticalAlignment = VerticalAlignment.Bottom,
                Spacing = 0,
                MaxWidth = 440,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 24, 0, 18)
            };
            Grid.SetRow(textosFoto, 1);
            rotulos.Children.Add(textosFoto);

            textosFoto.Children.Add(Nombrar(new Border {
                Width = 36,
                Height = 3,
                CornerRadius = new CornerRadius(2),
                Background = new ImmutableSolidColorBrush(4284194032U),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 18)
            }, "BarraAcento"));

            var fotoTitulo = Nombrar(new TextBlock {
                Text = "Ventas e inventario, bajo control.",
                FontSize = 30,
                FontWeight = FontWeight.SemiBold,
                Foreground = new ImmutableSolidColorBrush(4294967295U),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 38
            }, "FotoTitulo");
            fotoTitulo.Classes.Add("entra-2");
            textosFoto.Children.Add(fotoTitulo);

            var fotoTexto = Nombrar(new TextBlock {
                Text = "Cada venta descuenta el stock al instante y Gescom te avisa cuando algo se está acabando.",
                FontSize = 14.5,
                Foreground = new ImmutableSolidColorBrush(4291418607U),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22,
                Margin = new Thickness(0, 12, 0, 18),
                MaxWidth = 400,
                HorizontalAlignment = HorizontalAlignment.Left
            }, "FotoTexto");
            fotoTexto.Classes.Add("entra-3");
            textosFoto.Children.Add(fotoTexto);

            var puntitos = Nombrar(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 }, "Puntitos");
            puntitos.Classes.Add("entra-4");
            for (int i = 0; i < 4; i++) {
                var punto = new Border();
                punto.Classes.Add("punto");
                if (i == 0)
                    punto.Classes.Add("actual");
                puntitos.Children.Add(punto);
            }
            textosFoto.Children.Add(puntitos);

            var version = new TextBlock { FontSize = 11, Foreground = new ImmutableSolidColorBrush(4286553284U) };
            version.Bind(TextBlock.TextProperty, new Binding("VersionLabel"));
            Grid.SetRow(version, 2);
            rotulos.Children.Add(version);

            var desplazamiento = new ScrollViewer {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            Grid.SetColumn(desplazamiento, 1);
            raiz.Children.Add(desplazamiento);

            var formulario = Nombrar(new StackPanel {
                Width = 360,
                Spacing = 0,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(24, 40, 24, 40)
            }, "Formulario");
            desplazamiento.Content = formulario;

            var encabezado = Nombrar(new StackPanel { Spacing = 0, Margin = new Thickness(0, 0, 0, 28) }, "Encabezado");
            encabezado.Classes.Add("entra-2");
            formulario.Children.Add(encabezado);

            var marcaCompacta = Nombrar(new Panel {
                Margin = new Thickness(0, 0, 0, 20),
                HorizontalAlignment = HorizontalAlignment.Center
            }, "MarcaCompacta");
            var logoCompacto = new Border {
                Width = 64,
                Height = 64,
                CornerRadius = new CornerRadius(16),
                ClipToBounds = true
            };
            logoCompacto.Bind(Visual.IsVisibleProperty, new Binding("!TieneLogo"));
            logoCompacto.Child = new Image { Source = Imagen("avares://Gescom/Assets/logo.png"), Stretch = Stretch.UniformToFill };
            marcaCompacta.Children.Add(logoCompacto);
            encabezado.Children.Add(marcaCompacta);

            var cabecera = new Image {
                Stretch = Stretch.Uniform,
                MaxHeight = 64,
                MaxWidth = 220,
                Margin = new Thickness(0, 0, 0, 20)
            };
            cabecera.Bind(Image.SourceProperty, new Binding("LogoEmpresa"));
            cabecera.Bind(Visual.IsVisibleProperty, new Binding("TieneLogo"));
            RenderOptions.SetBitmapInterpolationMode(cabecera, BitmapInterpolationMode.HighQuality);
            encabezado.Children.Add(cabecera);

            encabezado.Children.Add(new TextBlock {
                Text = "Bienvenido",
                FontSize = 28,
                FontWeight = FontWeight.Bold,
                TextWrapping = TextWrapping.Wrap
            });

            var eslogan = new TextBlock {
                FontSize = 15,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            };
            eslogan.Bind(TextBlock.TextProperty, new Binding("NombreEmpresa"));
            ConRecurso(eslogan, TextBlock.ForegroundProperty, "Acento");
            eslogan.Bind(Visual.IsVisibleProperty, new Binding("NombreEmpresa") { Converter = StringConverters.IsNotNullOrEmpty });
            encabezado.Children.Add(eslogan);

            encabezado.Children.Add(new TextBlock {
                Text = "Ingresa a tu cuenta para continuar.",
                FontSize = 13,
                Opacity = 0.6,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0)
            });

            var cajaDatos = CajaAviso(new Thickness(14, 12, 14, 12));
            cajaDatos.Bind(Visual.IsVisibleProperty, new Binding("HayNubePendiente"));
            var contenidoDatos = new StackPanel { Spacing = 9 };
            var textosDatos = new StackPanel { Spacing = 3 };
            textosDatos.Children.Add(TextoAviso("NubePendienteTexto"));
            textosDatos.Children.Add(new TextBlock {
                Text = "Puedes entrar y trabajar desde ya: los datos de la empresa ya están en este equipo.",
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Opacity = 0.65
            });
            contenidoDatos.Children.Add(FilaConIcono(IconoAviso("IconAyuda", "Acento", 10), textosDatos));
            var esperaDatos = new ProgressBar {
                Height = 4,
                MinHeight = 4,
                CornerRadius = new CornerRadius(2),
                Margin = new Thickness(25, 0, 0, 0)
            };
            esperaDatos.Bind(ProgressBar.IsIndeterminateProperty, new Binding("!NubePendienteProblema"));
            esperaDatos.Bind(Visual.IsVisibleProperty, new Binding("!NubePendienteProblema"));
            contenidoDatos.Children.Add(esperaDatos);
            cajaDatos.Child = contenidoDatos;
            formulario.Children.Add(cajaDatos);

            var cajaAviso = CajaAviso(new Thickness(14, 12, 14, 12));
            cajaAviso.Bind(Visual.IsVisibleProperty, new Binding("Recibiendo"));
            var contenidoAviso = new StackPanel { Spacing = 9 };
            contenidoAviso.Children.Add(FilaConIcono(IconoAviso("IconAyuda", "Acento", 10), TextoAviso("TextoRecepcion")));
            var progresoAviso = new ProgressBar {
                Minimum = 0,
                Maximum = 100
            };
            progresoAviso.Bind(RangeBase.ValueProperty, new Binding("AvanceRecepcion"));
            progresoAviso.Height = 4;
            progresoAviso.MinHeight = 4;
            progresoAviso.CornerRadius = new CornerRadius(2);
            progresoAviso.Margin = new Thickness(25, 0, 0, 0);
            progresoAviso.Transitions = new Transitions {
                new DoubleTransition {
                    Property = RangeBase.ValueProperty,
                    Duration = TimeSpan.FromMilliseconds(600),
                    Easing = new CubicEaseOut()
                }
            };
            contenidoAviso.Children.Add(progresoAviso);
            contenidoAviso.Children.Add(new TextBlock {
                Text = "Cuando termine, entra con tu usuario y clave de siempre.",
                FontSize = 11.5,
                Opacity = 0.6,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(25, 0, 0, 0)
            });
            cajaAviso.Child = contenidoAviso;
            formulario.Children.Add(cajaAviso);

            var cajaPlanes = CajaAviso(new Thickness(14, 11, 14, 11));
            cajaPlanes.Bind(Visual.IsVisibleProperty, new Binding("PistaInstalacionNueva") { Converter = StringConverters.IsNotNullOrEmpty });
            cajaPlanes.Child = FilaConIcono(IconoAviso("IconAyuda", "Acento", 10), TextoAviso("PistaInstalacionNueva"));
            formulario.Children.Add(cajaPlanes);

            var acceso = new StackPanel { Spacing = 16 };
            acceso.Bind(Visual.IsVisibleProperty, new Binding("!PideCambioClave"));
            acceso.Classes.Add("entra-4");

            var campoUsuario = Nombrar(new TextBox { PlaceholderText = "Tu usuario" }, "CampoUsuario");
            campoUsuario.Bind(TextBox.TextProperty, new Binding("Usuario"));
            acceso.Children.Add(Campo("Usuario", campoUsuario));

            var campoClave = new TextBox { PasswordChar = '•', PlaceholderText = "Tu clave" };
            campoClave.Bind(TextBox.TextProperty, new Binding("Password"));
            acceso.Children.Add(Campo("Clave", campoClave));

            var sucursal = new ComboBox();
            sucursal.Bind(ItemsControl.ItemsSourceProperty, new Binding("Sucursales"));
            sucursal.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SucursalSeleccionada"));
            sucursal.HorizontalAlignment = HorizontalAlignment.Stretch;
            var campoSucursal = Campo("Sucursal", sucursal);
            campoSucursal.Bind(Visual.IsVisibleProperty, new Binding("VariasSucursales"));
            acceso.Children.Add(campoSucursal);
            formulario.Children.Add(acceso);

            var cambioClave = new StackPanel { Spacing = 16 };
            cambioClave.Bind(Visual.IsVisibleProperty, new Binding("PideCambioClave"));
            var explicacion = new StackPanel { Spacing = 6 };
            explicacion.Children.Add(new TextBlock {
                Text = "Define tu clave",
                FontSize = 15,
                FontWeight = FontWeight.SemiBold
            });
            explicacion.Children.Add(new TextBlock {
                FontSize = 12,
                Opacity = 0.7,
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 17,
                Text = "La clave con la que entraste es provisoria. Elige una nueva (mínimo 6 caracteres) para continuar."
            });
            cambioClave.Children.Add(explicacion);

            var campoClaveNueva = new TextBox { PasswordChar = '•', PlaceholderText = "Mínimo 6 caracteres" };
            campoClaveNueva.Bind(TextBox.TextProperty, new Binding("ClaveNueva"));
            cambioClave.Children.Add(Campo("Clave nueva", campoClaveNueva));

            var campoClaveNueva2 = new TextBox { PasswordChar = '•', PlaceholderText = "Repite la clave nueva" };
            campoClaveNueva2.Bind(TextBox.TextProperty, new Binding("ClaveNueva2"));
            cambioClave.Children.Add(Campo("Repite la clave", campoClaveNueva2));
            formulario.Children.Add(cambioClave);

            var cajaError = new Border {
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 18, 0, 0),
                Background = new ImmutableSolidColorBrush(449918008U),
                BorderBrush = new ImmutableSolidColorBrush(1087452216U),
                BorderThickness = new Thickness(1)
            };
            cajaError.Bind(Visual.IsVisibleProperty, new Binding("Error") { Converter = StringConverters.IsNotNullOrEmpty });
            var textoError = new TextBlock();
            textoError.Bind(TextBlock.TextProperty, new Binding("Error"));
            ConRecurso(textoError, TextBlock.ForegroundProperty, "TextoPeligro");
            textoError.FontSize = 12.5;
            textoError.TextWrapping = TextWrapping.Wrap;
            cajaError.Child = FilaConIcono(IconoAviso("IconAlerta", "TextoPeligro", 9), textoError);
            formulario.Children.Add(cajaError);

            var trabajando = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 18, 0, 0)
            };
            trabajando.Bind(Visual.IsVisibleProperty, new Binding("Entrando"));
            trabajando.Children.Add(new ProgressBar {
                IsIndeterminate = true,
                Width = 70,
                VerticalAlignment = VerticalAlignment.Center
            });
            var paso = new TextBlock();
            paso.Bind(TextBlock.TextProperty, new Binding("EntrandoTexto"));
            paso.FontSize = 12.5;
            paso.Opacity = 0.8;
            paso.VerticalAlignment = VerticalAlignment.Center;
            trabajando.Children.Add(paso);
            formulario.Children.Add(trabajando);

            var entrar = new Button();
            entrar.Classes.Add("accent");
            entrar.Classes.Add("entrar");
            entrar.Classes.Add("entra-6");
            entrar.Bind(Button.CommandProperty, new Binding("IngresarCommand"));
            entrar.Margin = new Thickness(0, 26, 0, 0);
            entrar.IsDefault = true;
            entrar.Bind(Visual.IsVisibleProperty, new Binding("!PideCambioClave"));
            entrar.Bind(InputElement.IsEnabledProperty, new Binding("!Entrando"));
            var contenidoEntrar = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            contenidoEntrar.Children.Add(new TextBlock { Text = "Ingresar", VerticalAlignment = VerticalAlignment.Center });
            contenidoEntrar.Children.Add(new PathIcon { Data = Geometria("IconChevronDer"), VerticalAlignment = VerticalAlignment.Center });
            entrar.Content = contenidoEntrar;
            formulario.Children.Add(entrar);

            var confirmar = new Button();
            confirmar.Classes.Add("accent");
            confirmar.Classes.Add("entrar");
            confirmar.Bind(Button.CommandProperty, new Binding("ConfirmarClaveNuevaCommand"));
            confirmar.Margin = new Thickness(0, 26, 0, 0);
            confirmar.IsDefault = true;
            confirmar.Bind(Visual.IsVisibleProperty, new Binding("PideCambioClave"));
            var contenidoConfirmar = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            contenidoConfirmar.Children.Add(new PathIcon { Data = Geometria("IconGuardar"), VerticalAlignment = VerticalAlignment.Center });
            contenidoConfirmar.Children.Add(new TextBlock { Text = "Guardar clave y entrar", VerticalAlignment = VerticalAlignment.Center });
            confirmar.Content = contenidoConfirmar;
            formulario.Children.Add(confirmar);

            var versionCompacta = Nombrar(new TextBlock(), "VersionCompacta");
            versionCompacta.Bind(TextBlock.TextProperty, new Binding("VersionLabel"));
            versionCompacta.FontSize = 10.5;
            versionCompacta.Opacity = 0.4;
            versionCompacta.HorizontalAlignment = HorizontalAlignment.Center;
            versionCompacta.Margin = new Thickness(0, 22, 0, 0);
            formulario.Children.Add(versionCompacta);

            NameScope.SetNameScope(this, nombres);
            nombres.Complete();

            Raiz = raiz;
            PanelMarca = panelMarca;
            Foto1 = nombres.Find<Image>("Foto1")!;
            Foto2 = nombres.Find<Image>("Foto2")!;
            Foto3 = nombres.Find<Image>("Foto3")!;
            Foto4 = nombres.Find<Image>("Foto4")!;
            Velo = nombres.Find<Border>("Velo")!;
            Rotulos = rotulos;
            LogosVista = nombres.Find<Viewbox>("LogosVista")!;
            LogosCliente = nombres.Find<StackPanel>("LogosCliente")!;
            FotoTitulo = fotoTitulo;
            FotoTexto = fotoTexto;
            Puntitos = puntitos;
        }

        // Los controles con nombre que usa LoginView.axaml.cs, como los daría el XAML.
        private Grid Raiz = null!;
        private Border PanelMarca = null!;
        private Image Foto1 = null!, Foto2 = null!, Foto3 = null!, Foto4 = null!;
        private Border Velo = null!;
        private Grid Rotulos = null!;
        private Viewbox LogosVista = null!;
        private StackPanel LogosCliente = null!;
        private TextBlock FotoTitulo = null!, FotoTexto = null!;
        private StackPanel Puntitos = null!;

        private void AgregarEstilos() {
            Styles.Add(new Style(x => x.OfType<StackPanel>().Name("Formulario").Descendant().OfType<TextBox>()) {
                Setters = {
                    new Setter(Layoutable.MinHeightProperty, 40d),
                    new Setter(TemplatedControl.FontSizeProperty, 13.5),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 8, 12, 8)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10))
                }
            });
            Styles.Add(new Style(x => x.OfType<StackPanel>().Name("Formulario").Descendant().OfType<ComboBox>()) {
                Setters = {
                    new Setter(Layoutable.MinHeightProperty, 40d),
                    new Setter(TemplatedControl.FontSizeProperty, 13.5),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6, 12, 6)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10))
                }
            });
            Styles.Add(new Style(x => x.OfType<StackPanel>().Name("Formulario").Descendant().OfType<TextBlock>().Class("etiqueta")) {
                Setters = {
                    new Setter(TextBlock.FontSizeProperty, 12d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(Visual.OpacityProperty, 0.75)
                }
            });
            Styles.Add(new Style(x => x.OfType<StackPanel>().Name("Formulario").Descendant().OfType<Button>().Class("entrar")) {
                Setters = {
                    new Setter(Layoutable.MinHeightProperty, 44d),
                    new Setter(TemplatedControl.FontSizeProperty, 14d),
                    new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(10)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)
                }
            });
            Styles.Add(new Style(x => x.OfType<StackPanel>().Name("Formulario").Descendant().OfType<Button>().Class("entrar").Descendant().OfType<PathIcon>()) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 14d),
                    new Setter(Layoutable.HeightProperty, 14d)
                }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("valor-icono")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 38d),
                    new Setter(Layoutable.HeightProperty, 38d),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(11)),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(536870911U)),
                    new Setter(Border.BorderBrushProperty, new ImmutableSolidColorBrush(654311423U)),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Top)
                }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("valor-icono").Child().OfType<PathIcon>()) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 18d),
                    new Setter(Layoutable.HeightProperty, 18d),
                    new Setter(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(4288464631U))
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("valor-titulo")) {
                Setters = {
                    new Setter(TextBlock.FontSizeProperty, 14d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(4294967295U)),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("valor-texto")) {
                Setters = {
                    new Setter(TextBlock.FontSizeProperty, 12.5),
                    new Setter(TextBlock.ForegroundProperty, new ImmutableSolidColorBrush(4289972195U)),
                    new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap),
                    new Setter(TextBlock.LineHeightProperty, 18d)
                }
            });
            Styles.Add(new Style(x => x.OfType<StackPanel>().Name("Encabezado").Child().OfType<Image>()) {
                Setters = {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)
                }
            });
            Styles.Add(new Style(x => x.OfType<LoginView>().Class("angosta").Descendant().OfType<StackPanel>().Name("Encabezado").Child().OfType<Image>()) {
                Setters = {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Center)
                }
            });
            Styles.Add(new Style(x => x.OfType<LoginView>().Class("angosta").Descendant().OfType<StackPanel>().Name("Encabezado").Child().OfType<TextBlock>()) {
                Setters = {
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Center)
                }
            });
            Styles.Add(new Style(x => x.OfType<LoginView>().Not(y => y.Class("angosta")).Descendant().OfType<Panel>().Name("MarcaCompacta")) {
                Setters = {
                    new Setter(Visual.IsVisibleProperty, false)
                }
            });
            Styles.Add(new Style(x => x.OfType<LoginView>().Not(y => y.Class("angosta")).Descendant().OfType<TextBlock>().Name("VersionCompacta")) {
                Setters = {
                    new Setter(Visual.IsVisibleProperty, false)
                }
            });

            for (int i = 1; i <= 10; i++)
                Styles.Add(EstiloEntrada("entra-" + i, TimeSpan.FromMilliseconds(100 + 90 * i)));

            Styles.Add(new Style(x => x.OfType<LoginView>().Class("animar").Descendant().OfType<Border>().Name("BarraAcento")) {
                Animations = {
                    new Animation {
                        Duration = TimeSpan.FromMilliseconds(900),
                        Delay = TimeSpan.FromMilliseconds(150),
                        FillMode = FillMode.Both,
                        Easing = new CubicEaseOut(),
                        Children = {
                            new KeyFrame { Cue = new Cue(0d), Setters = { new Setter(ScaleTransform.ScaleXProperty, 0d) } },
                            new KeyFrame { Cue = new Cue(1d), Setters = { new Setter(ScaleTransform.ScaleXProperty, 1d) } }
                        }
                    }
                },
                Setters = {
                    new Setter(Visual.RenderTransformOriginProperty, new RelativePoint(0, 0.5, RelativeUnit.Relative))
                }
            });
            Styles.Add(new Style(x => x.OfType<Image>().Class("foto")) {
                Setters = {
                    new Setter(Image.StretchProperty, Stretch.UniformToFill),
                    new Setter(Visual.OpacityProperty, 0d),
                    new Setter(Animatable.TransitionsProperty, new Transitions {
                        new DoubleTransition {
                            Property = Visual.OpacityProperty,
                            Duration = TimeSpan.FromMilliseconds(700),
                            Easing = new SineEaseInOut()
                        }
                    })
                }
            });
            Styles.Add(new Style(x => x.OfType<Image>().Class("foto").Class("actual")) {
                Setters = {
                    new Setter(Visual.OpacityProperty, 1d)
                }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("punto")) {
                Setters = {
                    new Setter(Layoutable.WidthProperty, 7d),
                    new Setter(Layoutable.HeightProperty, 7d),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(4)),
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(1728053247U))
                }
            });
            Styles.Add(new Style(x => x.OfType<Border>().Class("punto").Class("actual")) {
                Setters = {
                    new Setter(Border.BackgroundProperty, new ImmutableSolidColorBrush(4284194032U)),
                    new Setter(Layoutable.WidthProperty, 18d)
                }
            });
        }

        private static Style EstiloEntrada(string clase, TimeSpan retardo) =>
            new Style(x => x.OfType<LoginView>().Class("animar").Descendant().Is<Control>().Class(clase)) {
                Animations = {
                    new Animation {
                        Duration = TimeSpan.FromMilliseconds(800),
                        Delay = retardo,
                        FillMode = FillMode.Both,
                        Easing = new CubicEaseOut(),
                        Children = {
                            FotogramaEntrada(0d, 0d, 22d),
                            FotogramaEntrada(1d, 1d, 0d)
                        }
                    }
                }
            };

        private static KeyFrame FotogramaEntrada(double cue, double opacidad, double desplazamiento) =>
            new KeyFrame {
                Cue = new Cue(cue),
                Setters = {
                    new Setter(Visual.OpacityProperty, opacidad),
                    new Setter(TranslateTransform.YProperty, desplazamiento)
                }
            };

        private static Border CajaAviso(Thickness relleno) {
            var caja = new Border();
            ConRecurso(caja, Border.BackgroundProperty, "AcentoSuave");
            caja.CornerRadius = new CornerRadius(10);
            caja.Padding = relleno;
            caja.Margin = new Thickness(0, 0, 0, 20);
            return caja;
        }

        private static PathIcon IconoAviso(string clave, string color, double separacion) {
            var icono = new PathIcon { Data = Geometria(clave), Width = 15, Height = 15 };
            ConRecurso(icono, TemplatedControl.ForegroundProperty, color);
            icono.VerticalAlignment = VerticalAlignment.Top;
            icono.Margin = new Thickness(0, 1, separacion, 0);
            return icono;
        }

        private static TextBlock TextoAviso(string propiedad) {
            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding(propiedad));
            texto.FontSize = 12;
            texto.TextWrapping = TextWrapping.Wrap;
            texto.Opacity = 0.9;
            texto.LineHeight = 17;
            return texto;
        }

        private static Grid FilaConIcono(PathIcon icono, Control contenido) {
            var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
            fila.Children.Add(icono);
            Grid.SetColumn(contenido, 1);
            fila.Children.Add(contenido);
            return fila;
        }

        private static StackPanel Campo(string etiqueta, Control control) {
            var campo = new StackPanel { Spacing = 7 };
            var texto = new TextBlock { Text = etiqueta };
            texto.Classes.Add("etiqueta");
            campo.Children.Add(texto);
            campo.Children.Add(control);
            return campo;
        }

        private static IImage Imagen(string ruta) => new Bitmap(AssetLoader.Open(new Uri(ruta)));

        private static Geometry Geometria(string clave) => Application.Current?.FindResource(clave) as Geometry;

        private static void ConRecurso(StyledElement control, AvaloniaProperty propiedad, string clave) =>
            control.Bind(propiedad, control.GetResourceObservable(clave));
    }
}
