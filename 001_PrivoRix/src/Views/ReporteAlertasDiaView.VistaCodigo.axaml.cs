/*
 * Builds the daily alerts dashboard in code rather than markup: a theme-aware resource dictionary,
 * a set of class-based styles, and a control tree of a header, a sales summary, six alert cards
 * and a modal notice. Everything shown is bound to the DataContext by property path. Refreshing
 * goes through RefrescarCommand, opening a detail through AbrirDetalleCommand with a string
 * parameter per card, and the notice through the Aviso properties. ConstruirVista is the entry
 * point and must install resources before building content, because icons resolve their geometry
 * at creation time. The per-row templates receive the service provider passed in there.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Transformation;
using Avalonia.Styling;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ReporteAlertasDiaView : UserControl
    {
        public ReporteAlertasDiaView() => InitializeComponent();

        /// <summary>
        /// Resources are assigned first on purpose: Icono looks up geometries immediately through
        /// RecursoEstatico, so building content before this line would miss the Ico* keys in the
        /// view's own dictionary. Those icons would then depend on the application fallback or end
        /// up with no Data.
        /// </summary>
        private static void ConstruirVista(IServiceProvider servicios, ReporteAlertasDiaView vista)
        {
            vista.Resources = CrearRecursos();
            AgregarEstilos(vista.Styles);

            // A Panel places its children in the same area with later children drawn on top, so
            // the notice added second overlays the scrolling dashboard.
            var raiz = new Panel();
            raiz.Children.Add(new ScrollViewer { Content = CrearContenido(vista, servicios) });
            raiz.Children.Add(CrearAviso());
            vista.Content = raiz;
        }

        /// <summary>
        /// The light and dark dictionaries hold the same two keys, so DynamicResource lookups of
        /// AlertaInfoTexto and AlertaSeparador pick the entry for the active theme variant and
        /// switch when it changes. The icon geometries are registered once, outside the theme
        /// dictionaries. AddDeferred runs each factory only when the key is first looked up.
        /// </summary>
        private static ResourceDictionary CrearRecursos()
        {
            var recursos = new ResourceDictionary();

            var claro = new ResourceDictionary();
            claro.AddDeferred("AlertaInfoTexto", Plantillas.AlertaInfoTextoClaro);
            claro.AddDeferred("AlertaSeparador", Plantillas.AlertaSeparadorClaro);
            recursos.ThemeDictionaries.Add(ThemeVariant.Light, claro);

            var oscuro = new ResourceDictionary();
            oscuro.AddDeferred("AlertaInfoTexto", Plantillas.AlertaInfoTextoOscuro);
            oscuro.AddDeferred("AlertaSeparador", Plantillas.AlertaSeparadorOscuro);
            recursos.ThemeDictionaries.Add(ThemeVariant.Dark, oscuro);

            recursos.AddDeferred("IcoRayo", Plantillas.IcoRayo);
            recursos.AddDeferred("IcoRefrescar", Plantillas.IcoRefrescar);
            recursos.AddDeferred("IcoPerdida", Plantillas.IcoPerdida);
            recursos.AddDeferred("IcoPersonaNo", Plantillas.IcoPersonaNo);
            recursos.AddDeferred("IcoHerramienta", Plantillas.IcoHerramienta);
            recursos.AddDeferred("IcoInfo", Plantillas.IcoInfo);
            return recursos;
        }

        private static void AgregarEstilos(Styles estilos)
        {
            // Zero padding and stretch alignment let the card fill its whole grid cell. The 12px
            // right and bottom margin forms the gutter, and CrearTarjetas cancels the right-hand
            // one with a -12 margin on the grid. The base translateY(0px) gives the transition a
            // TransformOperations starting value to interpolate from when hovering moves it to
            // -2px over 150 ms.
            estilos.Add(new Style(x => x.OfType<Button>().Class("alerta"))
            {
                Setters =
                {
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12)),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch),
                    new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch),
                    new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch),
                    new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)),
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateY(0px)")),
                    new Setter(Animatable.TransitionsProperty, new Transitions
                    {
                        new TransformOperationsTransition
                        {
                            Property = Visual.RenderTransformProperty,
                            Duration = TimeSpan.FromMilliseconds(150)
                        }
                    })
                }
            });

            // Makes the button's own template presenter fully transparent (alpha 0) and
            // borderless, so only the card border inside it draws.
            estilos.Add(new Style(x => x.OfType<Button>().Class("alerta").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0))
                }
            });

            // Hovering lifts the card 2px upward. Thanks to the transition set in the base style,
            // it eases up on enter and back down on leave.
            estilos.Add(new Style(x => x.OfType<Button>().Class("alerta").Class(":pointerover"))
            {
                Setters =
                {
                    new Setter(Visual.RenderTransformProperty, TransformOperations.Parse("translateY(-2px)"))
                }
            });

            // The shadow exists only while hovered: no horizontal offset, 4px down, 12px blur, no
            // spread, in low-alpha black.
            estilos.Add(new Style(x => x.OfType<Button>().Class("alerta").Class(":pointerover").Descendant().OfType<Border>().Class("card"))
            {
                Setters =
                {
                    new Setter(Border.BoxShadowProperty, BoxShadows.Parse("0 4 12 0 #1A000000"))
                }
            });

            // Zero padding puts the stripe flush against the card edge. ClipToBounds keeps the
            // stripe and body drawn within the card's bounds.
            estilos.Add(new Style(x => x.OfType<Button>().Class("alerta").Descendant().OfType<Border>().Class("card"))
            {
                Setters =
                {
                    new Setter(Decorator.PaddingProperty, new Thickness(0)),
                    new Setter(Visual.ClipToBoundsProperty, true)
                }
            });

            // The stripe shares a Grid cell with the card body and covers its left 5px. The body's
            // 21px left margin is 5 + 16, matching its 16px right margin so the text sits at equal
            // distance from both inner edges.
            estilos.Add(new Style(x => x.OfType<Border>().Class("franja"))
            {
                Setters =
                {
                    new Setter(Layoutable.WidthProperty, 5d),
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Left)
                }
            });

            estilos.Add(new Style(x => x.OfType<TextBlock>().Class("alerta-label"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 11.5),
                    new Setter(Visual.OpacityProperty, 0.7),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            });

            // A line height of 32 against a 30pt font keeps the large count from adding much
            // vertical space.
            estilos.Add(new Style(x => x.OfType<TextBlock>().Class("alerta-count"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 30d),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.ExtraBold),
                    new Setter(TextBlock.LineHeightProperty, 32d)
                }
            });

            // The separator colour is resolved dynamically from the theme dictionaries, so it
            // follows light and dark mode. CuerpoSimple replaces the 8px vertical margin with a
            // local value, which takes precedence over this setter.
            estilos.Add(new Style(x => x.OfType<Border>().Class("hr"))
            {
                Setters =
                {
                    new Setter(Layoutable.HeightProperty, 1d),
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AlertaSeparador")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 8, 0, 8))
                }
            });
        }

        /// <summary>
        /// Children stack in order with 12px between them: header, sales summary, alert cards, then
        /// a centered footer hint.
        /// </summary>
        private static StackPanel CrearContenido(ReporteAlertasDiaView vista, IServiceProvider servicios)
        {
            var contenido = new StackPanel { Margin = new Thickness(18), Spacing = 12 };
            contenido.Children.Add(CrearEncabezado(vista));
            contenido.Children.Add(CrearResumenVentas());
            contenido.Children.Add(CrearTarjetas(vista, servicios));

            var pie = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 5,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 0)
            };
            // A null colour key leaves the icon's foreground inherited. The lower opacity dims it
            // to match the hint text.
            var info = IconoChico(vista, "IcoInfo", null);
            info.Opacity = 0.6;
            pie.Children.Add(info);
            pie.Children.Add(Etiqueta("Click en cualquier tarjeta para ver el detalle. Actualizado al abrir la página."));
            contenido.Children.Add(pie);
            return contenido;
        }

        private static Grid CrearEncabezado(ReporteAlertasDiaView vista)
        {
            // "*,Auto" gives the title all remaining width and sizes the refresh button to its
            // content in the right column.
            var encabezado = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };

            var titulo = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 9,
                VerticalAlignment = VerticalAlignment.Center
            };
            var rayo = Icono(vista, "IcoRayo");
            rayo.Classes.Add("title-icon");
            // This icon alone gets a fixed ARGB brush as a local value instead of a theme
            // resource.
            rayo.Foreground = new ImmutableSolidColorBrush(0xFFFFC107);
            titulo.Children.Add(rayo);
            var textoTitulo = new TextBlock
            {
                Text = "Dashboard de Alertas Diarias",
                VerticalAlignment = VerticalAlignment.Center
            };
            textoTitulo.Classes.Add("page-title");
            titulo.Children.Add(textoTitulo);
            encabezado.Children.Add(titulo);

            var refrescar = new Button
            {
                Padding = new Thickness(10, 4),
                BorderThickness = new Thickness(1)
            };
            Grid.SetColumn(refrescar, 1);
            // The ! indexer binds a property, here to RefrescarCommand on the DataContext. Acento
            // is not in this view's dictionary, so the dynamic lookup resolves it from an ancestor
            // or the application resources.
            refrescar[!Button.CommandProperty] = new Binding("RefrescarCommand");
            refrescar[!TemplatedControl.BorderBrushProperty] = new DynamicResourceExtension("Acento");
            var contenidoBoton = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            contenidoBoton.Children.Add(IconoChico(vista, "IcoRefrescar", "Acento"));
            var textoRefrescar = new TextBlock { Text = "Refrescar", FontSize = 12 };
            textoRefrescar[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("Acento");
            contenidoBoton.Children.Add(textoRefrescar);
            refrescar.Content = contenidoBoton;
            encabezado.Children.Add(refrescar);
            return encabezado;
        }

        private static Border CrearResumenVentas()
        {
            var resumen = new Border();
            resumen.Classes.Add("card");
            // Three equal-width columns: today's sales, the figure from seven days earlier, and
            // the variation.
            var columnas = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*") };

            var hoy = new StackPanel { Spacing = 2 };
            Grid.SetColumn(hoy, 0);
            hoy.Children.Add(Etiqueta("Ventas de hoy"));
            var ventasHoy = new TextBlock { FontSize = 34, FontWeight = FontWeight.Bold };
            ventasHoy[!TextBlock.TextProperty] = new Binding("VentasHoy");
            ventasHoy[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextoExito");
            hoy.Children.Add(ventasHoy);
            // Two runs join a bound count with literal text, so a TicketsHoy of 5 reads "5
            // tickets". Inlines is null-forgiven because a TextBlock has an inline collection.
            var tickets = new TextBlock();
            tickets.Classes.Add("label");
            var cantidadTickets = new Run();
            cantidadTickets[!Run.TextProperty] = new Binding("TicketsHoy");
            tickets.Inlines!.Add(cantidadTickets);
            tickets.Inlines.Add(new Run(" tickets"));
            hoy.Children.Add(tickets);
            columnas.Children.Add(hoy);

            var semanaAnterior = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(semanaAnterior, 1);
            semanaAnterior.Children.Add(Etiqueta("Hace 7 días"));
            var ventasAnteriores = new TextBlock { FontSize = 21, Opacity = 0.65 };
            ventasAnteriores[!TextBlock.TextProperty] = new Binding("VentasHace7Dias");
            semanaAnterior.Children.Add(ventasAnteriores);
            columnas.Children.Add(semanaAnterior);

            var variacion = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(variacion, 2);
            variacion.Children.Add(Etiqueta("Variación"));
            // Three overlapping TextBlocks all show the same Variacion text and differ only in
            // colour and visibility. The neutral one, in the default colour, shows when
            // HayComparacion is false (the ! prefix negates inside the binding path). The
            // success-coloured one shows on VariacionPositiva, the danger-coloured one on
            // VariacionNegativa. The view model's flags decide which is drawn.
            var valores = new Panel();
            var neutra = TextoVariacion();
            neutra[!Visual.IsVisibleProperty] = new Binding("!HayComparacion");
            valores.Children.Add(neutra);
            var positiva = TextoVariacion();
            positiva[!Visual.IsVisibleProperty] = new Binding("VariacionPositiva");
            positiva[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextoExito");
            valores.Children.Add(positiva);
            var negativa = TextoVariacion();
            negativa[!Visual.IsVisibleProperty] = new Binding("VariacionNegativa");
            negativa[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextoPeligro");
            valores.Children.Add(negativa);
            variacion.Children.Add(valores);
            columnas.Children.Add(variacion);

            resumen.Child = columnas;
            return resumen;

            // A shared factory so the three variation texts get identical size, weight and text
            // binding.
            static TextBlock TextoVariacion()
            {
                var texto = new TextBlock { FontSize = 21, FontWeight = FontWeight.Bold };
                texto[!TextBlock.TextProperty] = new Binding("Variacion");
                return texto;
            }
        }

        private static UniformGrid CrearTarjetas(ReporteAlertasDiaView vista, IServiceProvider servicios)
        {
            // Three columns for six cards give two rows of equal-sized cells. The -12 right margin
            // absorbs the gutter of the last column.
            var tarjetas = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, -12, 0) };

            // Each card takes a command parameter string, an ARGB stripe colour and a body whose
            // strings are binding paths. The template ignores the item and namescope arguments and
            // builds a new row control per item; that item becomes the row's DataContext.
            tarjetas.Children.Add(TarjetaAlerta("cxc", 0xFFDC3545,
                CuerpoConDetalle(vista, "IconReloj", "TextoPeligro", "CUENTAS VENCIDAS (+30D)",
                    "CxcCantidad", "Total", "CxcTotal", "CxcTop", "CxcMas",
                    new FuncDataTemplate<AlertaTopRow>((_, _) => Plantillas.FilaCxc(servicios)))));

            // This card and the next both send "stock", so AbrirDetalleCommand receives the same
            // parameter from either.
            tarjetas.Children.Add(TarjetaAlerta("stock", 0xFFFD7E14,
                CuerpoConDetalle(vista, "IconInventario", "TextoAdvertencia", "PRODUCTOS SIN STOCK",
                    "SinStockCantidad", "Reponer", "SinStockReponer", "SinStockTop", "SinStockMas",
                    new FuncDataTemplate<AlertaTopRow>((_, _) => Plantillas.FilaSinStock(servicios)))));

            // IconReloj, IconInventario and IconAlerta are not registered in CrearRecursos.
            // RecursoEstatico finds them only through the view's ancestors or the application
            // resources; otherwise the icon gets null Data and draws nothing.
            tarjetas.Children.Add(TarjetaAlerta("stock", 0xFFFD7E14,
                CuerpoSimple(vista, "IconAlerta", "TextoAdvertencia", "STOCK BAJO MÍNIMO",
                    "StockBajoCantidad", "Productos que ya deberías reponer", false)));

            tarjetas.Children.Add(TarjetaAlerta("margen", 0xFFDC3545,
                CuerpoSimple(vista, "IcoPerdida", "TextoPeligro", "VENDIDOS CON PÉRDIDA",
                    "PerdidaCantidad", "Productos vendidos bajo costo en 3 meses", false)));

            // Only the last two descriptions set ajustar to true, so their longer text wraps
            // inside the card width instead of running past it.
            tarjetas.Children.Add(TarjetaAlerta("inactivos", 0xFF0DCAF0,
                CuerpoSimple(vista, "IcoPersonaNo", "AlertaInfoTexto", "CLIENTES INACTIVOS",
                    "InactivosCantidad", "Recurrentes (≥3 compras) sin comprar hace 3+ meses", true)));

            tarjetas.Children.Add(TarjetaAlerta("ot", 0xFF0D6EFD,
                CuerpoSimple(vista, "IcoHerramienta", "Acento", "OT PENDIENTES (+7D)",
                    "OtPendientesCantidad", "Órdenes de trabajo abiertas hace más de 7 días", true)));

            return tarjetas;
        }

        /// <summary>
        /// The whole card is the button, so a click anywhere on it runs AbrirDetalleCommand with
        /// parametro. The stripe and body are both placed in the single cell of capas, so the
        /// stripe lies under the left edge of the body.
        /// </summary>
        private static Button TarjetaAlerta(string parametro, uint colorFranja, Control cuerpo)
        {
            var boton = new Button();
            boton.Classes.Add("alerta");
            boton[!Button.CommandProperty] = new Binding("AbrirDetalleCommand");
            boton.CommandParameter = parametro;

            var tarjeta = new Border();
            tarjeta.Classes.Add("card");
            var capas = new Grid();
            var franja = new Border { Background = new ImmutableSolidColorBrush(colorFranja) };
            franja.Classes.Add("franja");
            capas.Children.Add(franja);
            capas.Children.Add(cuerpo);
            tarjeta.Child = capas;
            boton.Content = tarjeta;
            return boton;
        }

        /// <summary>
        /// Every string after titulo except etiquetaTotal is a binding path or a resource key, not
        /// display text. color is one resource key shared by the icon, count and total, so all
        /// three take the same theme colour.
        /// </summary>
        private static StackPanel CuerpoConDetalle(ReporteAlertasDiaView vista, string icono, string color, string titulo,
            string cantidad, string etiquetaTotal, string total, string top, string mas, IDataTemplate plantilla)
        {
            var cuerpo = new StackPanel { Margin = new Thickness(21, 14, 16, 14) };

            // The left column holds the header and count; the right, sized to content, holds the
            // label and the bound total, right-aligned.
            var fila = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            var izquierda = new StackPanel { Spacing = 4 };
            izquierda.Children.Add(EncabezadoAlerta(vista, icono, color, titulo));
            izquierda.Children.Add(Conteo(cantidad, color));
            fila.Children.Add(izquierda);

            var derecha = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
            Grid.SetColumn(derecha, 1);
            var etiqueta = Etiqueta(etiquetaTotal);
            etiqueta.HorizontalAlignment = HorizontalAlignment.Right;
            derecha.Children.Add(etiqueta);
            var valor = new TextBlock { FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Right };
            valor[!TextBlock.TextProperty] = new Binding(total);
            valor[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(color);
            derecha.Children.Add(valor);
            fila.Children.Add(derecha);
            cuerpo.Children.Add(fila);

            cuerpo.Children.Add(Separador());

            // Renders each element of the collection at path top through plantilla, one row per
            // element.
            var lista = new ItemsControl { ItemTemplate = plantilla };
            lista[!ItemsControl.ItemsSourceProperty] = new Binding(top);
            cuerpo.Children.Add(lista);

            // Visibility binds to the string's Length, for example "CxcMas.Length". A length of 0
            // converts to false and hides the line, and any positive length shows it.
            var masTexto = new TextBlock { FontSize = 12, Opacity = 0.6 };
            masTexto[!TextBlock.TextProperty] = new Binding(mas);
            masTexto[!Visual.IsVisibleProperty] = new Binding(mas + ".Length");
            cuerpo.Children.Add(masTexto);
            return cuerpo;
        }

        /// <summary>
        /// A lighter card with no list: header, count, a separator and a fixed description, which
        /// wraps only when ajustar is true.
        /// </summary>
        private static StackPanel CuerpoSimple(ReporteAlertasDiaView vista, string icono, string color, string titulo,
            string cantidad, string descripcion, bool ajustar)
        {
            var cuerpo = new StackPanel { Margin = new Thickness(21, 14, 16, 14), Spacing = 4 };
            cuerpo.Children.Add(EncabezadoAlerta(vista, icono, color, titulo));
            cuerpo.Children.Add(Conteo(cantidad, color));
            var separador = Separador();
            // Thickness(0, 4) means no horizontal margin and 4px above and below, overriding the
            // hr style's 8px.
            separador.Margin = new Thickness(0, 4);
            cuerpo.Children.Add(separador);
            var texto = Etiqueta(descripcion);
            if (ajustar)
                texto.TextWrapping = TextWrapping.Wrap;
            cuerpo.Children.Add(texto);
            return cuerpo;
        }

        private static StackPanel EncabezadoAlerta(ReporteAlertasDiaView vista, string icono, string color, string texto)
        {
            var encabezado = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
            encabezado.Children.Add(IconoChico(vista, icono, color));
            var etiqueta = new TextBlock { Text = texto };
            etiqueta.Classes.Add("alerta-label");
            encabezado.Children.Add(etiqueta);
            return encabezado;
        }

        /// <summary>
        /// The count's text comes from the path propiedad, and its colour from the same resource
        /// key as the header icon.
        /// </summary>
        private static TextBlock Conteo(string propiedad, string color)
        {
            var conteo = new TextBlock();
            conteo.Classes.Add("alerta-count");
            conteo[!TextBlock.TextProperty] = new Binding(propiedad);
            conteo[!TextBlock.ForegroundProperty] = new DynamicResourceExtension(color);
            return conteo;
        }

        private static Border Separador()
        {
            var separador = new Border();
            separador.Classes.Add("hr");
            return separador;
        }

        private static TextBlock Etiqueta(string texto)
        {
            var etiqueta = new TextBlock { Text = texto };
            etiqueta.Classes.Add("label");
            return etiqueta;
        }

        /// <summary>
        /// The overlay appears whenever Aviso.Visible is true. Its semi-transparent backdrop fills
        /// the whole view, and because it has a background it catches pointer input over the
        /// dashboard beneath while shown.
        /// </summary>
        private static Panel CrearAviso()
        {
            var aviso = new Panel();
            aviso[!Visual.IsVisibleProperty] = new Binding("Aviso.Visible");
            aviso.Children.Add(new Border { Background = new ImmutableSolidColorBrush(0x66000000) });

            // A fixed 460px card centered in both directions. Its wrapped message grows downward
            // as the text gets longer.
            var tarjeta = new Border
            {
                Width = 460,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(20, 18)
            };
            tarjeta.Classes.Add("card");
            tarjeta.Classes.Add("elevated");

            var contenido = new StackPanel { Spacing = 12 };
            var mensaje = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap };
            mensaje[!TextBlock.TextProperty] = new Binding("Aviso.Mensaje");
            contenido.Children.Add(mensaje);

            // The right-aligned action button takes both its command and its label from the Aviso
            // object.
            var accion = new Button
            {
                Padding = new Thickness(16, 7),
                HorizontalAlignment = HorizontalAlignment.Right
            };
            accion.Classes.Add("azul");
            accion[!Button.CommandProperty] = new Binding("Aviso.AccionCommand");
            var textoAccion = new TextBlock { FontWeight = FontWeight.SemiBold };
            textoAccion[!TextBlock.TextProperty] = new Binding("Aviso.TextoAccion");
            accion.Content = textoAccion;
            contenido.Children.Add(accion);

            tarjeta.Child = contenido;
            aviso.Children.Add(tarjeta);
            return aviso;
        }

        /// <summary>
        /// Resolves the geometry once, when the icon is created. The as cast gives null Data, an
        /// empty icon, when the key is absent or holds something other than a Geometry.
        /// </summary>
        private static PathIcon Icono(ReporteAlertasDiaView vista, string clave)
            => new PathIcon { Data = RecursoEstatico(vista, clave) as Geometry };

        /// <summary>
        /// Fixes the icon at 12×12. A non-null colour key is bound dynamically so it follows theme
        /// changes; null leaves the inherited foreground.
        /// </summary>
        private static PathIcon IconoChico(ReporteAlertasDiaView vista, string clave, string? color)
        {
            var icono = Icono(vista, clave);
            icono.Width = 12;
            icono.Height = 12;
            if (color != null)
                icono[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension(color);
            return icono;
        }

        /// <summary>
        /// Looks the key up once, with no tracking of later changes: first from the view through
        /// its own Resources and any ancestors, then in the application resources with no theme
        /// variant given. It returns null when neither holds the key or when no application exists.
        /// </summary>
        private static object? RecursoEstatico(ReporteAlertasDiaView vista, string clave)
        {
            if (vista.TryFindResource(clave, out var valor))
                return valor;
            object? global = null;
            Application.Current?.TryGetResource(clave, null, out global);
            return global;
        }
    }
}
