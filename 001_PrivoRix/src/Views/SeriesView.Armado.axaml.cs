/*
 * Builds the serial-number and warranty screen entirely in code: a header with actions, a search
 * box with filter pills, a card listing unit rows, a footer notice, and three modal layers for a
 * unit's detail, numbering an order and setting up serial products. Controls get their data and
 * commands through bindings whose paths resolve against the view's DataContext. The small static
 * builders (Comando, Enlazar, Pildora, Modal and the rest) do that wiring and keep no fields. Each
 * modal is a sibling layer over the main grid, shown or hidden by a single view-model flag.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using PrivoRix.Controls;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;


namespace PrivoRix.Views
{
    public partial class SeriesView : UserControl
    {
        public SeriesView()
        {
            InitializeComponent();
            // Called after the tree is built, so the controls created by InitializeComponent
            // already exist when it runs.
            EngancharEventos();
        }

        /// <summary>
        /// The main grid's rows are Auto,Auto,*,Auto, so the list card takes whatever height the
        /// header, filters and footer leave. Enter in CajaSerie runs BuscarCommand. The KeyBinding
        /// uses the box as its binding source, so its path goes through the box's DataContext. The
        /// empty-state hint shares a Panel with the list's ScrollViewer and covers it while
        /// SinSeries is true. The three modal layers come after the main grid in the root Panel, so
        /// they draw over it. CajaSerie is the only registered name, and the scope is completed
        /// last.
        /// </summary>
        private void InitializeComponent()
        {
            var nombres = new NameScope();

            var principal = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Margin = new Thickness(18)
            };

            // Encabezado con las acciones principales
            var encabezado = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(2, 0, 2, 10)
            };
            encabezado.Children.Add(new EncabezadoIndustria
            {
                Clave = "Números de serie y garantías",
                Icono = "IconEtiquetas",
                Margin = new Thickness(0),
                Descripcion = "Un número por cada unidad que fabricas: de qué orden y lote salió, a quién se vendió, hasta cuándo tiene garantía y todo lo que le ha pasado."
            });

            var numerar = Comando("AbrirNumerarCommand", ConIcono("IconAgregar", "Numerar una orden"));
            numerar.Classes.Add("verde");
            var etiquetas = Comando("ImprimirEtiquetasCommand", ConIcono("IconImprimir", "Etiquetas"));
            ToolTip.SetTip(etiquetas, "Etiquetas con código de barras de las unidades que se ven en la lista");

            var acciones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Top,
                Children =
                {
                    numerar,
                    Comando("AbrirConSerieCommand", new TextBlock { Text = "Productos con serie" }),
                    etiquetas
                }
            };
            Grid.SetColumn(acciones, 1);
            encabezado.Children.Add(acciones);
            principal.Children.Add(encabezado);

            // Búsqueda y filtros
            var cajaSerie = new TextBox
            {
                Name = "CajaSerie",
                Watermark = "Escanea o escribe el número de serie, el producto o el cliente",
                MinWidth = 380,
                Margin = new Thickness(0, 0, 12, 6)
            };
            nombres.Register("CajaSerie", cajaSerie);
            cajaSerie.Bind(TextBox.TextProperty, new Binding("Busqueda"));
            var buscar = new KeyBinding { Gesture = KeyGesture.Parse("Enter") };
            buscar.Bind(KeyBinding.CommandProperty, new Binding("DataContext.BuscarCommand") { Source = cajaSerie });
            cajaSerie.KeyBindings.Add(buscar);

            var resumen = Enlazar(new TextBlock
            {
                Classes = { "hint" },
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 6)
            }, TextBlock.TextProperty, "Resumen");

            var filtros = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 8),
                Children =
                {
                    cajaSerie,
                    Pildora("Todas", "TODAS"),
                    Pildora("En bodega", "EN_STOCK"),
                    Pildora("Vendidas", "VENDIDA"),
                    resumen
                }
            };
            Grid.SetRow(filtros, 1);
            principal.Children.Add(filtros);

            // Lista de unidades
            var lista = Enlazar(new ItemsControl
            {
                Margin = new Thickness(0, 0, 12, 0),
                ItemsPanel = new FuncTemplate<Panel?>(CrearPanelSeries),
                ItemTemplate = new FuncDataTemplate<SerieRow>((fila, _) => CrearFilaSerie(fila))
            }, ItemsControl.ItemsSourceProperty, "Series");

            var vacio = Enlazar(new TextBlock
            {
                Classes = { "label" },
                TextWrapping = TextWrapping.Wrap,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 460,
                Text = "Activa en «Productos con serie» lo que numeras (una bomba, un equipo, un portón) y después usa «Numerar una orden»: cada unidad recibe su número y su etiqueta."
            }, IsVisibleProperty, "SinSeries");

            var tarjeta = new Border
            {
                Classes = { "card" },
                Padding = new Thickness(12),
                Child = new Panel
                {
                    Children =
                    {
                        new ScrollViewer
                        {
                            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                            Content = lista
                        },
                        vacio
                    }
                }
            };
            Grid.SetRow(tarjeta, 2);
            principal.Children.Add(tarjeta);

            // Pie con la nota y el aviso
            var aviso = new AvisoLinea { FontWeight = FontWeight.SemiBold };
            aviso.Bind(AvisoLinea.TextoProperty, new Binding("Mensaje") { Mode = BindingMode.TwoWay });
            aviso.Bind(AvisoLinea.EsErrorProperty, new Binding("MensajeEsError"));

            var pie = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(2, 8, 2, 0),
                Children =
                {
                    new TextBlock
                    {
                        Classes = { "hint" },
                        FontSize = 11.5,
                        TextWrapping = TextWrapping.Wrap,
                        Text = "La garantía corre desde la venta (mientras no se venda, desde la fabricación). Cada número lleva dos letras del equipo que lo generó: dos equipos numerando a la vez no se repiten."
                    },
                    aviso
                }
            };
            Grid.SetRow(pie, 3);
            principal.Children.Add(pie);

            Content = new Panel
            {
                Children =
                {
                    principal,
                    Modal("FichaAbierta", 640, CrearDetalle()),
                    Modal("NumerarAbierto", 560, CrearNumerar()),
                    Modal("ConfigAbierta", 620, CrearConSerie())
                }
            };

            NameScope.SetNameScope(this, nombres);
            nombres.Complete();
        }

        /// <summary>
        /// Builds the body of the unit detail modal: a header with the unit number and a subtitle,
        /// three tabs (data, warranty, history) and an error notice.
        /// </summary>
        private Control CrearDetalle()
        {
            var titulo = new TextBlock { Classes = { "section-title" }, FontSize = 17 };
            // FallbackValue keeps the title empty while Seleccionada is null and the path cannot
            // resolve.
            titulo.Bind(TextBlock.TextProperty, new Binding("Seleccionada.Numero") { FallbackValue = "" });
            var subtitulo = Enlazar(new TextBlock
            {
                Classes = { "label" },
                TextWrapping = TextWrapping.Wrap
            }, TextBlock.TextProperty, "DetalleSubtitulo");

            var cerrar = BotonCerrar("CerrarFichaCommand");
            // Top alignment keeps the close button level with the title when the subtitle wraps
            // onto several lines.
            cerrar.VerticalAlignment = VerticalAlignment.Top;

            var cabecera = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel { Children = { titulo, subtitulo } },
                    cerrar
                }
            };

            // Pestaña de datos
            var cliente = Enlazar(new TextBox { Watermark = "Nombre del cliente" }, TextBox.TextProperty, "VentaCliente");
            var columnaFecha = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    Rotulo("Cuándo"),
                    Enlazar(new SelectorFecha(), SelectorFecha.FechaProperty, "VentaFecha")
                }
            };
            // The sale grid has columns *,10,160. Column 2 is therefore the fixed 160-pixel date
            // column, column 1 is a 10-pixel gap, and the client box stays in the star column 0.
            Grid.SetColumn(columnaFecha, 2);

            var vender = Comando("MarcarVendidaCommand", new TextBlock { Text = "Marcar vendida (parte la garantía)" });
            vender.Classes.Add("verde");
            vender.HorizontalAlignment = HorizontalAlignment.Left;

            // The whole sale block is visible only while PuedeVender is true.
            var venta = Enlazar(new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10),
                Child = new StackPanel
                {
                    Spacing = 8,
                    Children =
                    {
                        new TextBlock { Classes = { "section-title" }, Text = "Se vendió" },
                        new Grid
                        {
                            ColumnDefinitions = new ColumnDefinitions("*,10,160"),
                            Children =
                            {
                                new StackPanel { Spacing = 3, Children = { Rotulo("A quién"), cliente } },
                                columnaFecha
                            }
                        },
                        vender
                    }
                }
            }, IsVisibleProperty, "PuedeVender");
            // The border colour comes from the LineaSuave resource through an observable, so it
            // follows later resource or theme changes instead of being read once.
            venta.Bind(Border.BorderBrushProperty, venta.GetResourceObservable("LineaSuave"));

            var datos = new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(0, 10, 0, 0),
                Children =
                {
                    Enlazar(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "DetalleOrigen"),
                    Enlazar(new TextBlock
                    {
                        FontWeight = FontWeight.SemiBold,
                        TextWrapping = TextWrapping.Wrap
                    }, TextBlock.TextProperty, "DetalleEstado"),
                    venta,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Children = { Comando("ImprimirEtiquetaCommand", ConIcono("IconImprimir", "Su etiqueta")) }
                    }
                }
            };

            // Pestaña de garantía
            var estadoGarantia = Enlazar(new TextBlock
            {
                FontSize = 22,
                FontWeight = FontWeight.Black
            }, TextBlock.TextProperty, "GarantiaEstado");
            // The text colour and the badge border below both bind to GarantiaColor, so the status
            // and its frame share one colour.
            estadoGarantia.Bind(TextBlock.ForegroundProperty, new Binding("GarantiaColor"));

            var garantia = new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(0, 14, 0, 0),
                Children =
                {
                    Enlazar(new Border
                    {
                        BorderThickness = new Thickness(2),
                        CornerRadius = new CornerRadius(12),
                        Padding = new Thickness(16, 12, 16, 12),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Child = estadoGarantia
                    }, Border.BorderBrushProperty, "GarantiaColor"),
                    Enlazar(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "GarantiaDetalle")
                }
            };

            // Pestaña de historia
            var eventos = Enlazar(new ItemsControl
            {
                Margin = new Thickness(0, 0, 10, 0),
                ItemTemplate = new FuncDataTemplate<EventoSerieRow>((fila, _) => CrearFilaEvento(fila))
            }, ItemsControl.ItemsSourceProperty, "Eventos");

            var tipoEvento = Enlazar(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch },
                ItemsControl.ItemsSourceProperty, "TiposEvento");
            // The options come from TiposEvento, and the chosen one is written to TipoEvento.
            tipoEvento.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("TipoEvento"));

            var descripcionEvento = Enlazar(new TextBox
            {
                Watermark = "Qué pasó (por ejemplo: no enciende, se cambió el motor)"
            }, TextBox.TextProperty, "EventoDescripcion");
            Grid.SetColumn(descripcionEvento, 2);

            var anotar = Comando("AnotarEventoCommand", new TextBlock { Text = "Anotar" });
            // With columns 150,10,*,10,Auto, the type picker is 150 pixels wide at column 0, the
            // description stretches at column 2, and Anotar takes its own width at column 4.
            Grid.SetColumn(anotar, 4);

            var motivoBaja = Enlazar(new TextBox
            {
                Watermark = "Motivo para darla de baja (destruida, chatarra, devuelta al proveedor…)"
            }, TextBox.TextProperty, "MotivoBaja");
            var darDeBaja = Comando("DarDeBajaCommand", new TextBlock { Text = "Dar de baja" });
            // The button sits at column 2 of a *,10,Auto grid, so the reason box stretches to its
            // left. The whole row shows only while PuedeDarDeBaja is true.
            Grid.SetColumn(darDeBaja, 2);

            var historia = new StackPanel
            {
                Spacing = 8,
                Margin = new Thickness(0, 10, 0, 0),
                Children =
                {
                    new ScrollViewer
                    {
                        // Caps the event list at 200 pixels. A longer history scrolls inside it,
                        // and the entry rows below stay in view.
                        MaxHeight = 200,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = eventos
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("150,10,*,10,Auto"),
                        Children = { tipoEvento, descripcionEvento, anotar }
                    },
                    Enlazar(new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,10,Auto"),
                        Margin = new Thickness(0, 6, 0, 0),
                        Children = { motivoBaja, darDeBaja }
                    }, IsVisibleProperty, "PuedeDarDeBaja")
                }
            };

            // The selected tab is bound to PestanaDetalle, so the view model can choose which tab
            // the detail opens on.
            var pestanas = Enlazar(new TabControl(), SelectingItemsControl.SelectedIndexProperty, "PestanaDetalle");
            pestanas.Items.Add(new TabItem { Header = "Datos", Content = datos });
            pestanas.Items.Add(new TabItem { Header = "Garantía", Content = garantia });
            pestanas.Items.Add(new TabItem { Header = "Historia", Content = historia });

            var aviso = new AvisoLinea { EsError = true, FontWeight = FontWeight.SemiBold };
            // EsError is fixed on for this notice. The TwoWay binding lets a change made by
            // AvisoLinea itself reach MensajeDetalle.
            aviso.Bind(AvisoLinea.TextoProperty, new Binding("MensajeDetalle") { Mode = BindingMode.TwoWay });

            return new StackPanel
            {
                Spacing = 12,
                Children = { cabecera, pestanas, aviso }
            };
        }

        /// <summary>
        /// Builds the numbering modal: choose an order from Ordenes, read the optional warning, and
        /// confirm with NumerarCommand. It can also jump to product setup through
        /// AbrirConSerieCommand.
        /// </summary>
        private Control CrearNumerar()
        {
            var ordenes = Enlazar(new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch },
                ItemsControl.ItemsSourceProperty, "Ordenes");
            ordenes.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("OrdenSeleccionada"));
            // Each order shows its Descripcion, both in the closed box and in the drop-down list.
            ordenes.DisplayMemberBinding = new Binding("Descripcion");

            var advertencia = Enlazar(new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeight.SemiBold
            }, TextBlock.TextProperty, "AvisoNumerar");
            // Visibility follows the Length of AvisoNumerar rather than the text. A length of 0
            // converts to hidden, and any text shows the line.
            advertencia.Bind(IsVisibleProperty, new Binding("AvisoNumerar.Length"));
            // The warning colour comes from the TextoAdvertencia resource and follows changes to
            // it.
            advertencia.Bind(TextBlock.ForegroundProperty, advertencia.GetResourceObservable("TextoAdvertencia"));

            var confirmar = Comando("NumerarCommand", new TextBlock { Text = "Numerar e imprimir" });
            confirmar.Classes.Add("verde");

            return new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    CabeceraModal("Numerar una orden", "CerrarNumerarCommand"),
                    new TextBlock
                    {
                        Classes = { "hint" },
                        FontSize = 11.5,
                        TextWrapping = TextWrapping.Wrap,
                        Text = "Cada unidad entera recibe su número (si la orden está terminada, de lo producido; si no, de lo pedido). Si ya tenía algunos, solo agrega los que faltan, y abre sus etiquetas."
                    },
                    ordenes,
                    advertencia,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children =
                        {
                            Comando("AbrirConSerieCommand", new TextBlock { Text = "Productos con serie" }),
                            Comando("CerrarNumerarCommand", new TextBlock { Text = "Cancelar" }),
                            confirmar
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Builds the setup modal. It lists ProductosConSerie and edits one entry through a product
        /// picker, a prefix and the warranty months, which are saved by GuardarConSerieCommand.
        /// </summary>
        private Control CrearConSerie()
        {
            var productos = Enlazar(new ItemsControl
            {
                Margin = new Thickness(0, 0, 10, 0),
                ItemTemplate = new FuncDataTemplate<ConSerieRow>((fila, _) => CrearFilaConSerie(fila))
            }, ItemsControl.ItemsSourceProperty, "ProductosConSerie");

            var selector = Enlazar(new SelectorDeLista { Titulo = "Producto" },
                SelectorDeLista.ItemsSourceProperty, "Productos");
            // The picker's items come from Productos, and the chosen product is bound to
            // ProductoSerie.
            selector.Bind(SelectorDeLista.SelectedItemProperty, new Binding("ProductoSerie"));

            var prefijo = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    Rotulo("Prefijo"),
                    Enlazar(new TextBox { Watermark = "BOMB" }, TextBox.TextProperty, "PrefijoSerie")
                }
            };
            Grid.SetColumn(prefijo, 2);

            var meses = new StackPanel
            {
                Spacing = 3,
                Children =
                {
                    Rotulo("Garantía (meses)"),
                    Enlazar(new TextBox { TextAlignment = TextAlignment.Right }, TextBox.TextProperty, "GarantiaMeses")
                }
            };
            // With columns *,10,110,10,110, the product picker gets the free width, the prefix
            // sits at column 2 and the months at column 4, each 110 pixels wide.
            Grid.SetColumn(meses, 4);

            var aviso = new AvisoLinea { EsError = true, FontWeight = FontWeight.SemiBold };
            // This binding sets no Mode, unlike the TwoWay notices of the main view and the detail
            // modal.
            aviso.Bind(AvisoLinea.TextoProperty, new Binding("MensajeConSerie"));

            var guardar = Comando("GuardarConSerieCommand", new TextBlock { Text = "Guardar" });
            guardar.Classes.Add("verde");

            return new StackPanel
            {
                Spacing = 12,
                Children =
                {
                    CabeceraModal("Productos con número de serie", "CerrarConfigCommand"),
                    new ScrollViewer
                    {
                        MaxHeight = 220,
                        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                        Content = productos
                    },
                    new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("*,10,110,10,110"),
                        Children =
                        {
                            new StackPanel { Spacing = 3, Children = { Rotulo("Producto"), selector } },
                            prefijo,
                            meses
                        }
                    },
                    aviso,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children =
                        {
                            Comando("CerrarConfigCommand", new TextBlock { Text = "Cerrar" }),
                            guardar
                        }
                    }
                }
            };
        }

        /// <summary>
        /// Wraps a modal body in a layer that fills the view, whose IsVisible follows rutaVisible.
        /// A black backdrop with alpha 0x66 (about 40 percent) dims the content beneath. The card
        /// on top is limited to anchoMaximo and centred vertically inside MarcoModal. The callers
        /// pass 640, 560 and 620 pixels for detail, numbering and setup.
        /// </summary>
        private static Panel Modal(string rutaVisible, double anchoMaximo, Control contenido)
        {
            var capa = Enlazar(new Panel(), IsVisibleProperty, rutaVisible);
            // Because it has a background, the backdrop takes pointer input, so clicks on the
            // dimmed area do not reach the controls beneath.
            capa.Children.Add(new Border { Background = new ImmutableSolidColorBrush(0x66000000u) });
            capa.Children.Add(new MarcoModal
            {
                Child = new Border
                {
                    Classes = { "card", "elevated" },
                    MaxWidth = anchoMaximo,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(20),
                    Child = contenido
                }
            });
            return capa;
        }

        private static Grid CabeceraModal(string titulo, string rutaCerrar)
        {
            var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            cabecera.Children.Add(new TextBlock
            {
                Classes = { "section-title" },
                FontSize = 16,
                Text = titulo,
                VerticalAlignment = VerticalAlignment.Center
            });
            // BotonCerrar places itself in column 1, the Auto column, leaving the title the star
            // column.
            cabecera.Children.Add(BotonCerrar(rutaCerrar));
            return cabecera;
        }

        private static Button BotonCerrar(string ruta)
        {
            var boton = Comando(ruta, new TextBlock { Text = "✕", FontSize = 15 });
            boton.Classes.Add("plano");
            // Setting the column here means the caller's grid must have its close slot at column
            // 1, as both this header and the detail header do.
            Grid.SetColumn(boton, 1);
            return boton;
        }

        /// <summary>
        /// Builds a filter pill whose command is FiltrarCommand with the pill's fixed code as
        /// parameter, for example "EN_STOCK" for "En bodega". The accent class is switched by
        /// passing the current Filtro and this code through IgualAConverter.
        /// </summary>
        private static Button Pildora(string texto, string filtro)
        {
            var boton = new Button { Classes = { "pildora" } };
            boton.BindClass("accent", new Binding("Filtro")
            {
                Converter = IgualAConverter.Instancia,
                ConverterParameter = filtro
            }, null);
            boton.Content = texto;
            boton.Bind(Button.CommandProperty, new Binding("FiltrarCommand"));
            boton.CommandParameter = filtro;
            boton.Margin = new Thickness(0, 0, 6, 6);
            return boton;
        }

        /// <summary>
        /// Binds the button's Command to a path on the DataContext. Callers add classes, alignment
        /// or a grid column afterwards.
        /// </summary>
        private static Button Comando(string ruta, object contenido)
        {
            var boton = new Button { Content = contenido };
            boton.Bind(Button.CommandProperty, new Binding(ruta));
            return boton;
        }

        private static StackPanel ConIcono(string recurso, string texto)
        {
            return new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children = { Icono(recurso), new TextBlock { Text = texto } }
            };
        }

        private static PathIcon Icono(string recurso)
        {
            var icono = new PathIcon { Classes = { "btn-icon" } };
            // If there is no current application, the key is missing, or the resource is not a
            // Geometry, the icon is returned without Data instead of throwing.
            if (Application.Current?.FindResource(recurso) is Geometry geometria)
                icono.Data = geometria;
            return icono;
        }

        private static TextBlock Rotulo(string texto)
        {
            return new TextBlock { Classes = { "label" }, Text = texto };
        }

        /// <summary>
        /// Binds one property to a path and returns the same control, so the call can sit inside
        /// object and collection initialisers. No Mode is set, so the property's default binding
        /// mode applies.
        /// </summary>
        private static T Enlazar<T>(T control, AvaloniaProperty propiedad, string ruta) where T : AvaloniaObject
        {
            control.Bind(propiedad, new Binding(ruta));
            return control;
        }
    }
}
