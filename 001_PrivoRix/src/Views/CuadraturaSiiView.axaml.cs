/*
 * Builds, entirely in code, the monthly SII reconciliation screen: period and tax parameters, a
 * run button, help notes, status cards, IVA and PPM estimate cards, a summary grid, and grids of
 * sales and purchase exceptions. Dynamic values reach the controls through path bindings against
 * the inherited DataContext, made by Enlazar and by the column bindings in Columna. Colours come
 * from theme resources through Recurso, and icon geometries come from Icono. The constructor runs
 * ConstruirVista once: it registers the local kpi styles, sets a ScrollViewer as Content, and
 * appends each section to one root StackPanel, so the order on screen is the order of the Add
 * calls. The small static factories keep the layout consistent and hold no state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CuadraturaSiiView : UserControl
{
    // The screen is built in code; there is no .axaml for it.
    public CuadraturaSiiView() => ConstruirVista();

    /// <summary>
    /// Must run before anything reads Content, since it creates the whole visual tree. Calling it a
    /// second time would add the styles again and replace Content with a fresh tree.
    /// </summary>
    private void ConstruirVista()
    {
        // Styles added to this control's Styles collection apply only to this view and its
        // descendants. A kpi card is 215 wide plus a 12 right margin, so each card takes 227 px of
        // row width in the KPI WrapPanel, and the cards flow to a new row when that width runs
        // out.
        Styles.Add(new Style(x => x.OfType<Border>().Class("kpi"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 215d),
                new Setter(Layoutable.MinHeightProperty, 104d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 12, 12)),
                new Setter(Decorator.PaddingProperty, new Thickness(14))
            }
        });
        // kpi-label and kpi-info have identical setters, 11 pt text at 0.65 opacity that wraps, so
        // the label above a value and the note below it look alike.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("kpi-label"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(Visual.OpacityProperty, 0.65),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });
        // kpi-valor is the large bold figure in the middle of each KPI card; its 4/2 vertical
        // margin separates it from the label and the note.
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("kpi-valor"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 21d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 2))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("kpi-info"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 11d),
                new Setter(Visual.OpacityProperty, 0.65),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });

        // The single root panel that every section below is appended to; the 14 spacing is the gap
        // between sections.
        var raiz = new StackPanel { Margin = new Thickness(22), Spacing = 14 };
        // With the horizontal scrollbar disabled, the panel is measured against the viewport
        // width, so the WrapPanels wrap their children instead of growing sideways. Only vertical
        // scrolling remains.
        Content = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = raiz
        };

        // Encabezado
        var iconoTitulo = new PathIcon { Data = Icono("IconBalanza") };
        // Classes such as title-icon, page-title and label have no setters in this file, so their
        // look comes from styles outside this view.
        iconoTitulo.Classes.Add("title-icon");
        var titulo = Texto("page-title", "Cuadratura SII e IVA mensual");
        var subtitulo = Texto("label", "Cruza los documentos locales de PrivoRix con el Registro de Compras y Ventas del SII, mes a mes.");
        subtitulo.TextWrapping = TextWrapping.Wrap;
        raiz.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 9,
            Children =
            {
                iconoTitulo,
                new StackPanel { Spacing = 2, Children = { titulo, subtitulo } }
            }
        });

        // Parámetros
        var periodo = Enlazar(new TextBox { Width = 112, PlaceholderText = "AAAA-MM" }, TextBox.TextProperty, "Periodo");
        // Read-only because the company is shown, not chosen, on this screen; it still binds to
        // RutEmpresa so it tracks the view model.
        var empresa = Enlazar(new TextBox { IsReadOnly = true, Width = 160 }, TextBox.TextProperty, "RutEmpresa");
        // Limits the per-document tolerance to whole pesos from 0 to 100. FormatString N0 shows no
        // decimals, so 2.6 would display as 3 while the bound value is not changed by the format.
        var tolerancia = Enlazar(new NumericUpDown
        {
            Minimum = 0m,
            Maximum = 100m,
            Increment = 1m,
            Width = 145,
            FormatString = "N0"
        }, NumericUpDown.ValueProperty, "Tolerancia");

        // The template builds a TextBlock bound to Nombre for each RegimenPpm item, so the list
        // shows names rather than the items' ToString output.
        var regimen = new ComboBox
        {
            Width = 330,
            ItemTemplate = new FuncDataTemplate<RegimenPpm>((_, _) =>
                Enlazar(new TextBlock(), TextBlock.TextProperty, "Nombre"))
        };
        // ItemsSource and SelectedItem are bound separately; the selected item must be one of the
        // objects in Regimenes for the combo box to show it as selected.
        Enlazar(regimen, ItemsControl.ItemsSourceProperty, "Regimenes");
        Enlazar(regimen, SelectingItemsControl.SelectedItemProperty, "RegimenSeleccionado");

        var tasaPpm = new TextBox { Width = 130, PlaceholderText = "0,000" };
        Enlazar(tasaPpm, TextBox.TextProperty, "TasaPpm");
        // Enabling is left to the view model through TasaPpmHabilitada, so the rate can only be
        // typed when the chosen regime allows it.
        Enlazar(tasaPpm, InputElement.IsEnabledProperty, "TasaPpmHabilitada");

        var iconoBuscar = new PathIcon { Data = Icono("IconBuscar") };
        iconoBuscar.Classes.Add("btn-icon");
        // The bottom margin of 8 matches the bottom margin Campo gives each field, so inside the
        // bottom-aligned WrapPanel the button lines up with the input boxes and not with their
        // labels.
        var botonCuadrar = new Button
        {
            Margin = new Thickness(0, 0, 0, 8),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                Children =
                {
                    iconoBuscar,
                    Enlazar(new TextBlock { Text = "Consultando…" }, Visual.IsVisibleProperty, "Consultando"),
                    Enlazar(new TextBlock { Text = "Cuadrar período" }, Visual.IsVisibleProperty, "!Consultando")
                }
            }
        };
        botonCuadrar.Classes.Add("azul");
        Enlazar(botonCuadrar, Button.CommandProperty, "CompararCommand");
        // The "!" prefix negates the bound boolean. The two labels above switch on Consultando and
        // !Consultando, so exactly one shows, and the button is disabled while a query runs so it
        // cannot be started again from here.
        Enlazar(botonCuadrar, InputElement.IsEnabledProperty, "!Consultando");

        var ocultarAnuladas = new CheckBox
        {
            Content = new TextBlock
            {
                Text = "Ocultar facturas anuladas totalmente por nota(s) de crédito en este período",
                TextWrapping = TextWrapping.Wrap
            }
        };
        // Bound two-way by default, as IsChecked is; the view model decides which exception rows
        // this hides.
        Enlazar(ocultarAnuladas, ToggleButton.IsCheckedProperty, "OcultarAnuladasPorNc");

        var avisoLectura = Texto("label", "La lectura del RCV es directa, desde este equipo hacia el puente local; no se guarda información del SII en PrivoRix. La tolerancia se aplica por documento.");
        avisoLectura.TextWrapping = TextWrapping.Wrap;

        raiz.Children.Add(Tarjeta(new Thickness(16), new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new WrapPanel
                {
                    // Bottom alignment keeps the fields and the button on a shared baseline when a
                    // row of the WrapPanel has children of different heights.
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Children =
                    {
                        Campo("Período tributario", periodo),
                        Campo("Empresa configurada", empresa),
                        Campo("Tolerancia de redondeo ($)", tolerancia),
                        Campo("Régimen para simular PPM", regimen),
                        Campo("Tasa PPM simulada (%)", tasaPpm),
                        botonCuadrar
                    }
                },
                ocultarAnuladas,
                avisoLectura
            }
        }));

        // Ayuda
        raiz.Children.Add(Tarjeta(new Thickness(16), new StackPanel
        {
            Spacing = 6,
            Children =
            {
                new TextBlock { FontWeight = FontWeight.SemiBold, Text = "Cómo interpretar una diferencia" },
                Nota("Solo Gescom: está registrado localmente, pero no se encontró en el RCV del mismo período. Revisa emisión, anulación, fecha tributaria y folio."),
                Nota("Registrada en otro mes: tipo, RUT y folio coinciden, pero PrivoRix la tiene en un período distinto. Revisa la fecha local antes de cambiar o declarar."),
                Nota("Solo SII: el DTE aparece en el RCV, pero no se encontró en PrivoRix ni en otro período. En ventas puede haber sido emitido fuera de PrivoRix; en compras, normalmente falta ingresarlo o clasificarlo."),
                Nota("Monto distinto: tipo y folio coinciden, pero la diferencia supera la tolerancia elegida en neto, IVA o total. Suele deberse a notas de crédito/débito, una edición manual o una carga incompleta."),
                Nota("Sin folio local: PrivoRix no puede identificar ese documento uno a uno; no se concluye que sea una diferencia tributaria hasta revisar el resumen del RCV.")
            }
        }));

        // Mensajes
        var textoError = Enlazar(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "Estado");
        // Recurso binds to the resource observable, so the colour updates if the TextoPeligro
        // resource changes, for example on a theme switch.
        Recurso(textoError, TextBlock.ForegroundProperty, "TextoPeligro");
        // This card and the next one share the "Estado" text but are shown under opposite
        // conditions, so the same message appears either as an error or as a neutral notice, never
        // both.
        raiz.Children.Add(Enlazar(Tarjeta(new Thickness(14), textoError), Visual.IsVisibleProperty, "EstadoEsError"));

        // The 17×17 size keeps this icon and the alert icon below the same size within their
        // status cards.
        var iconoBanco = new PathIcon { Data = Icono("IconBanco"), Width = 17, Height = 17 };
        Recurso(iconoBanco, TemplatedControl.ForegroundProperty, "Acento");
        raiz.Children.Add(Enlazar(Tarjeta(new Thickness(14), new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                iconoBanco,
                Enlazar(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "Estado")
            }
        }), Visual.IsVisibleProperty, "!EstadoEsError"));

        var iconoAlerta = new PathIcon { Data = Icono("IconAlerta"), Width = 17, Height = 17 };
        Recurso(iconoAlerta, TemplatedControl.ForegroundProperty, "TextoAdvertencia");
        var textoAdvertencia = Enlazar(new TextBlock { TextWrapping = TextWrapping.Wrap }, TextBlock.TextProperty, "DetalleParcial");
        Recurso(textoAdvertencia, TextBlock.ForegroundProperty, "TextoAdvertencia");
        // The warning card is shown only while ResultadoParcial is true and shows DetalleParcial
        // in the warning colour. It sits outside the result block, so it does not depend on
        // TieneResultados.
        raiz.Children.Add(Enlazar(Tarjeta(new Thickness(14), new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { iconoAlerta, textoAdvertencia }
        }), Visual.IsVisibleProperty, "ResultadoParcial"));

        // Resultado
        var resultado = Enlazar(new StackPanel { Spacing = 10 }, Visual.IsVisibleProperty, "TieneResultados");
        raiz.Children.Add(resultado);

        var basada = Texto("label", "Basada en el RCV del SII; montos en pesos chilenos.");
        basada.VerticalAlignment = VerticalAlignment.Bottom;
        resultado.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children =
            {
                new TextBlock { Text = "Estimación de IVA y PPM del período", FontWeight = FontWeight.SemiBold, FontSize = 16 },
                basada
            }
        });

        // Six KPI cards; the third takes its label from SaldoEtiqueta, so its caption changes with
        // the result while its note is fixed text.
        resultado.Children.Add(new WrapPanel
        {
            Children =
            {
                Kpi(Texto("kpi-label", "DÉBITO FISCAL · VENTAS RCV"), "DebitoTexto", TextoEnlazado("kpi-info", "DebitoDocs")),
                Kpi(Texto("kpi-label", "CRÉDITO FISCAL · COMPRAS RCV"), "CreditoTexto", TextoEnlazado("kpi-info", "CreditoDocs")),
                Kpi(TextoEnlazado("kpi-label", "SaldoEtiqueta"), "SaldoTexto", Texto("kpi-info", "Débito menos crédito del RCV")),
                Kpi(Texto("kpi-label", "PPM SIMULADO"), "PpmTexto", TextoEnlazado("kpi-info", "PpmInfo")),
                Kpi(Texto("kpi-label", "TOTAL F29 PRELIMINAR"), "F29Texto", TextoEnlazado("kpi-info", "F29Info")),
                Kpi(Texto("kpi-label", "CRÉDITO SIN REGISTRAR EN PRIVORIX"), "CreditoPendienteTexto", TextoEnlazado("kpi-info", "CreditoPendienteInfo"))
            }
        });

        resultado.Children.Add(Tarjeta(new Thickness(12), new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Text = "Control preventivo, no F29 definitivo. Considera débito y crédito informados en el RCV. El PPM es una simulación opcional sobre ventas RCV netas y exentas; no reemplaza la base ni la tasa propuesta por el SII. El total preliminar no incorpora remanente de crédito de períodos anteriores, retenciones, proporcionalidad de crédito fiscal, activo fijo ni otras partidas propias de la declaración. Revisa la clasificación de compras antes de declarar."
        }));

        // Resumen de cuadratura
        var textoResumen = TextoEnlazado("label", "ToleranciaInfo");
        textoResumen.TextWrapping = TextWrapping.Wrap;

        // The badge uses a fixed white foreground over the AcentoRelleno background resource; only
        // the background follows the theme.
        var insignia = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3, 8, 3),
            VerticalAlignment = VerticalAlignment.Top,
            Child = Enlazar(new TextBlock
            {
                Foreground = Brushes.White,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold
            }, TextBlock.TextProperty, "PeriodoTitulo")
        };
        // Column 1 of the header grid is Auto, so the badge keeps its natural width and the text
        // column (*) takes the remaining space.
        Recurso(insignia, Border.BackgroundProperty, "AcentoRelleno");
        Grid.SetColumn(insignia, 1);

        var cabeceraResumen = new Border
        {
            Padding = new Thickness(14, 10, 14, 10),
            Child = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Children =
                {
                    new StackPanel
                    {
                        Spacing = 2,
                        Children =
                        {
                            new TextBlock { Text = "Resumen de cuadratura", FontWeight = FontWeight.SemiBold },
                            textoResumen
                        }
                    },
                    insignia
                }
            }
        };
        // Background comes from the SuperficieSuave resource, which tints the header row above the
        // summary table.
        Recurso(cabeceraResumen, Border.BackgroundProperty, "SuperficieSuave");

        // Passing null leaves the summary table without a height limit, so it grows with its rows;
        // both exception tables are capped at 460 and scroll inside.
        var tablaResumen = Tabla("Resumen", null);
        // Row 1 places the table under the header, which has no Grid.Row and so sits in row 0 of
        // the Auto,Auto grid.
        Grid.SetRow(tablaResumen, 1);
        var columnaLado = Columna("Lado", "Lado", new DataGridLength(100));
        columnaLado.FontWeight = FontWeight.SemiBold;
        tablaResumen.Columns.Add(columnaLado);
        tablaResumen.Columns.Add(Columna("Gescom · IVA", "IvaGescomTexto", new DataGridLength(130)));
        tablaResumen.Columns.Add(Columna("SII · IVA", "IvaSiiTexto", new DataGridLength(130)));
        // Unlike the other columns, this is a template column so the difference can be
        // right-aligned with side margins. It binds to DiferenciaTexto on each
        // ResumenCuadraturaFila.
        tablaResumen.Columns.Add(new DataGridTemplateColumn
        {
            Header = "Dif. SII − Gescom",
            Width = new DataGridLength(150),
            CellTemplate = new FuncDataTemplate<ResumenCuadraturaFila>((_, _) =>
                Enlazar(new TextBlock
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(8, 0, 8, 0)
                }, TextBlock.TextProperty, "DiferenciaTexto"))
        });
        tablaResumen.Columns.Add(Columna("Solo Gescom", "SoloGescom", new DataGridLength(110)));
        tablaResumen.Columns.Add(Columna("Otro período", "OtroPeriodo", new DataGridLength(110)));
        tablaResumen.Columns.Add(Columna("Solo SII", "SoloSii", new DataGridLength(95)));
        tablaResumen.Columns.Add(Columna("Monto distinto", "Distintos", new DataGridLength(125)));
        // The one star-sized column takes whatever width the fixed columns leave, but never less
        // than 120 px.
        var columnaSinFolio = Columna("Sin folio local", "SinFolio", new DataGridLength(1, DataGridLengthUnitType.Star));
        columnaSinFolio.MinWidth = 120;
        tablaResumen.Columns.Add(columnaSinFolio);

        resultado.Children.Add(Tarjeta(new Thickness(0), new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto"),
            Children = { cabeceraResumen, tablaResumen }
        }));

        // Excepciones de ventas
        resultado.Children.Add(Subtitulo("Excepciones de ventas"));
        // The ✓ message and the table below have separate visibility paths, SinExcepcionesVentas
        // and HayExcepcionesVentas; the view model sets both.
        resultado.Children.Add(SinDiferencias("✓ No hay diferencias documentales en ventas para este período.", "SinExcepcionesVentas"));
        var tablaVentas = Tabla("ExcepcionesVentas", 460);
        // For sales the counterparty column is headed "Cliente", and no RUT column is added.
        AgregarColumnasExcepciones(tablaVentas, "Cliente", false);
        resultado.Children.Add(Enlazar(Tarjeta(new Thickness(0), tablaVentas), Visual.IsVisibleProperty, "HayExcepcionesVentas"));

        // Excepciones de compras
        resultado.Children.Add(Subtitulo("Excepciones de compras"));
        resultado.Children.Add(SinDiferencias("✓ No hay diferencias documentales en compras para este período.", "SinExcepcionesCompras"));
        var tablaCompras = Tabla("ExcepcionesCompras", 460);
        // Purchases pass true, so this table gets the extra RUT emisor column.
        AgregarColumnasExcepciones(tablaCompras, "Proveedor", true);
        resultado.Children.Add(Enlazar(Tarjeta(new Thickness(0), tablaCompras), Visual.IsVisibleProperty, "HayExcepcionesCompras"));
    }

    /// <summary>
    /// Appends columns in display order: Estado, Tipo, Folio, counterparty, an optional RUT, Fecha,
    /// then the Gescom and SII amounts and the IVA difference. That gives 10 columns for sales and
    /// 11 for purchases. The counterparty header changes but always binds to Contraparte, so both
    /// tables expect rows with the same property names.
    /// </summary>
    private static void AgregarColumnasExcepciones(DataGrid tabla, string contraparte, bool conRutEmisor)
    {
        var estado = Columna("Estado", "Estado", new DataGridLength(190));
        estado.FontWeight = FontWeight.SemiBold;
        tabla.Columns.Add(estado);
        tabla.Columns.Add(Columna("Tipo", "Tipo", new DataGridLength(150)));
        tabla.Columns.Add(Columna("Folio", "Folio", new DataGridLength(85)));
        // A star-sized counterparty column with a 200 minimum absorbs spare width. Once the fixed
        // columns exceed the space, the table scrolls horizontally.
        var columnaContraparte = Columna(contraparte, "Contraparte", new DataGridLength(1, DataGridLengthUnitType.Star));
        columnaContraparte.MinWidth = 200;
        tabla.Columns.Add(columnaContraparte);
        if (conRutEmisor)
            tabla.Columns.Add(Columna("RUT emisor", "Rut", new DataGridLength(115)));
        tabla.Columns.Add(Columna("Fecha", "FechaTexto", new DataGridLength(100)));
        tabla.Columns.Add(Columna("Neto Gescom", "NetoGescomTexto", new DataGridLength(115)));
        tabla.Columns.Add(Columna("IVA Gescom", "IvaGescomTexto", new DataGridLength(105)));
        tabla.Columns.Add(Columna("Neto SII", "NetoSiiTexto", new DataGridLength(110)));
        tabla.Columns.Add(Columna("IVA SII", "IvaSiiTexto", new DataGridLength(100)));
        tabla.Columns.Add(Columna("Dif. IVA", "DifIvaTexto", new DataGridLength(100)));
    }

    /// <summary>
    /// Builds a read-only grid whose rows come from the view model path origen. Columns are not
    /// generated, so only those added afterward appear. A null altoMaximo leaves the height
    /// unlimited.
    /// </summary>
    private static DataGrid Tabla(string origen, double? altoMaximo)
    {
        var tabla = new DataGrid
        {
            IsReadOnly = true,
            AutoGenerateColumns = false,
            GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
            Background = Brushes.Transparent,
            Margin = new Thickness(4),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        if (altoMaximo.HasValue)
            tabla.MaxHeight = altoMaximo.Value;
        // The binding is attached before any columns are added; the columns bind relative to each
        // row item, not the DataContext.
        return Enlazar(tabla, DataGrid.ItemsSourceProperty, origen);
    }

    /// <summary>
    /// Each column binds its cells to ruta on the row item. Width may be fixed pixels or
    /// star-sized.
    /// </summary>
    private static DataGridTextColumn Columna(string encabezado, string ruta, DataGridLength ancho)
    {
        return new DataGridTextColumn
        {
            Header = encabezado,
            Binding = new Binding(ruta),
            Width = ancho
        };
    }

    /// <summary>
    /// Stacks the given label, a large value bound to rutaValor, and the given note. The card and
    /// kpi classes give it the shared card look and the fixed KPI size.
    /// </summary>
    private static Border Kpi(TextBlock etiqueta, string rutaValor, TextBlock info)
    {
        var tarjeta = new Border
        {
            Child = new StackPanel
            {
                Children = { etiqueta, TextoEnlazado("kpi-valor", rutaValor), info }
            }
        };
        tarjeta.Classes.Add("card");
        tarjeta.Classes.Add("kpi");
        return tarjeta;
    }

    /// <summary>
    /// Puts a caption above the control. The right margin of 12 and bottom margin of 8 space the
    /// fields out when the WrapPanel wraps them.
    /// </summary>
    private static StackPanel Campo(string etiqueta, Control control)
    {
        return new StackPanel
        {
            Spacing = 4,
            Margin = new Thickness(0, 0, 12, 8),
            Children = { Texto("label", etiqueta), control }
        };
    }

    /// <summary>
    /// Wraps any content in a card Border. Callers pick the padding; the summary and exception
    /// tables use 0 so the grid reaches the card edges.
    /// </summary>
    private static Border Tarjeta(Thickness relleno, Control contenido)
    {
        var tarjeta = new Border { Padding = relleno, Child = contenido };
        tarjeta.Classes.Add("card");
        return tarjeta;
    }

    /// <summary>
    /// Builds a success-coloured card with a fixed message, visible only while the boolean at
    /// rutaVisible is true.
    /// </summary>
    private static Border SinDiferencias(string texto, string rutaVisible)
    {
        var mensaje = new TextBlock { Text = texto };
        Recurso(mensaje, TextBlock.ForegroundProperty, "TextoExito");
        return Enlazar(Tarjeta(new Thickness(14), mensaje), Visual.IsVisibleProperty, rutaVisible);
    }

    private static TextBlock Subtitulo(string texto)
    {
        return new TextBlock
        {
            Text = texto,
            FontWeight = FontWeight.SemiBold,
            FontSize = 16,
            Margin = new Thickness(0, 6, 0, 0)
        };
    }

    /// <summary>
    /// Help notes use 12 pt wrapping text with no class, so no page styles change them.
    /// </summary>
    private static TextBlock Nota(string texto)
    {
        return new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12, Text = texto };
    }

    /// <summary>
    /// Sets static text and one style class; the text never changes after creation.
    /// </summary>
    private static TextBlock Texto(string clase, string texto)
    {
        var bloque = new TextBlock { Text = texto };
        bloque.Classes.Add(clase);
        return bloque;
    }

    /// <summary>
    /// The styled counterpart of Texto: its text comes from a binding to ruta instead of a literal.
    /// </summary>
    private static TextBlock TextoEnlazado(string clase, string ruta)
    {
        var bloque = new TextBlock();
        bloque.Classes.Add(clase);
        return Enlazar(bloque, TextBlock.TextProperty, ruta);
    }

    /// <summary>
    /// A Binding with only a path resolves against the control's DataContext, which is inherited
    /// from this view. Returning the same control lets calls be nested inside object initializers.
    /// </summary>
    private static T Enlazar<T>(T control, AvaloniaProperty propiedad, string ruta) where T : AvaloniaObject
    {
        control.Bind(propiedad, new Binding(ruta));
        return control;
    }

    /// <summary>
    /// Binding to GetResourceObservable means the property follows the resource's current value,
    /// not a copy taken once.
    /// </summary>
    private static T Recurso<T>(T control, AvaloniaProperty propiedad, string clave) where T : Control
    {
        control.Bind(propiedad, control.GetResourceObservable(clave));
        return control;
    }

    /// <summary>
    /// Searches this view's resources first, then the application's. Returns null when the key is
    /// found in neither, or when the value found is not a Geometry, and a PathIcon with null Data
    /// draws nothing.
    /// </summary>
    private Geometry? Icono(string clave)
    {
        if (this.TryFindResource(clave, out var valor) ||
            (Application.Current?.TryFindResource(clave, out valor) ?? false))
            return valor as Geometry;
        return null;
    }
}
