/*
 * Builds the whole Flota tab in code: InitializeComponent registers styles that match a control
 * type plus a class, then puts the dashboard and two modal dialogs into one Panel and makes that
 * Panel the Content. Every figure, list, flag and command is bound by property name against the
 * inherited DataContext. The view keeps no state of its own, so each string path must match a
 * view-model property exactly. Small static helpers each build one bound control, and Dialogo
 * wraps a form body in a dimmed overlay whose visibility follows a bound flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PrivoRix.Controls;
using PrivoRix.ViewModels;
namespace PrivoRix.Views
{
    /// <summary>La pestaña Flota: dos acciones de todos los días sobre la flota.</summary>
    public partial class FlotaTableroView : UserControl
    {
        // constructor: el de FlotaTableroView.Eventos.axaml.cs (con los manejadores de clic y teclado)

        private void InitializeComponent()
        {
            Styles.Add(Estilo<Border>("kpi-t",
                new Setter(Decorator.PaddingProperty, new Thickness(12, 10, 12, 10)),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 10, 0))));
            Styles.Add(Estilo<TextBlock>("kpi-valor",
                new Setter(TextBlock.FontSizeProperty, 22d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.Bold)));
            Styles.Add(Estilo<Button>("chip-periodo",
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(14)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(13, 5, 13, 5)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 6, 0))));
            Styles.Add(Estilo<Button>("mapa-zoom",
                new Setter(Layoutable.WidthProperty, 30d),
                new Setter(Layoutable.HeightProperty, 30d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center),
                new Setter(TemplatedControl.BackgroundProperty, new DynamicResourceExtension("FondoMiniatura"))));
            Styles.Add(Estilo<Button>("fila",
                new Setter(Layoutable.WidthProperty, 30d),
                new Setter(Layoutable.HeightProperty, 26d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(Layoutable.MarginProperty, new Thickness(2)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(7)),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Center),
                new Setter(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Center)));

            var raiz = new Panel();
            raiz.Children.Add(CrearTablero());
            raiz.Children.Add(CrearDialogoKilometraje());
            raiz.Children.Add(CrearDialogoMantencion());
            Content = raiz;
        }

        /// <summary>
        /// Builds a four-row grid with the header, the indicator strip, the vehicle cards filling
        /// the remaining height, and the status line at the bottom.
        /// </summary>
        private Grid CrearTablero()
        {
            var tablero = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Margin = new Thickness(18),
            };
            // The header gets no Grid.SetRow call, so it stays in row 0 by default.
            tablero.Children.Add(CrearEncabezado());

            // Five equal columns, one per indicator. Each kpi-t card carries a 10-unit right
            // margin, and the -10 right margin here cancels it so the last card lines up with the
            // edge.
            var indicadores = new UniformGrid { Columns = 5, Margin = new Thickness(0, 0, -10, 10) };
            // The second argument is a binding path, not text, and the third is a resource key for
            // the colour. For example, "KVencidos" fills the number and "TextoPeligro" colours
            // both the side bar and the number.
            indicadores.Children.Add(Indicador("Vehículos y maquinaria", "KVehiculos", "Acento"));
            indicadores.Children.Add(Indicador("Al día", "KAlDia", "TextoExito"));
            indicadores.Children.Add(Indicador("Algo por vencer", "KPorVencer", "TextoAdvertencia", "documento o mantención cerca"));
            indicadores.Children.Add(Indicador("Requieren atención", "KVencidos", "TextoPeligro", "vencido o mantención pasada"));
            indicadores.Children.Add(Indicador("Combustible del mes", "KCombustible", "TextoVioleta"));
            var filaIndicadores = new Grid();
            Grid.SetRow(filaIndicadores, 1);
            filaIndicadores.Children.Add(indicadores);
            tablero.Children.Add(filaIndicadores);

            // El panel (WrapItemsPanel) y la tarjeta (CrearTarjetaVehiculo) están en otras piezas de
            // la clase. The template ignores its item,
            // so each card gets its data through the inherited DataContext.
            var tarjetas = new ItemsControl
            {
                ItemsPanel = WrapItemsPanel,
                ItemTemplate = new FuncDataTemplate<TarjetaVehiculo>((_, _) => CrearTarjetaVehiculo()),
            };
            // FuncDataTemplate<TarjetaVehiculo> only matches items of that type, so the Vehiculos
            // collection is expected to hold TarjetaVehiculo items.
            tarjetas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Vehiculos"));
            var lista = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = tarjetas,
            };
            // Row 2 is the star row, so the ScrollViewer gets a bounded height and its vertical
            // bar can appear. In an Auto row it would grow to fit its content and never scroll.
            Grid.SetRow(lista, 2);
            tablero.Children.Add(lista);

            var aviso = new AvisoLinea { Margin = new Thickness(2, 6, 0, 0), FontSize = 12 };
            // The binding is two-way so that AvisoLinea can write the text back, for example when
            // the notice clears itself, and Estado stays in step with what is shown.
            aviso.Bind(AvisoLinea.TextoProperty, new Binding("Estado") { Mode = BindingMode.TwoWay });
            // EstadoEsError is a separate flag, so the same line can show normal or error messages
            // depending on the view model.
            aviso.Bind(AvisoLinea.EsErrorProperty, new Binding("EstadoEsError"));
            Grid.SetRow(aviso, 3);
            tablero.Children.Add(aviso);
            return tablero;
        }

        /// <summary>
        /// Three columns: the icon, the title block that takes the leftover width, and the buttons.
        /// When the buttons need more room, the star column shrinks, and that is why both texts
        /// trim with an ellipsis.
        /// </summary>
        private static Grid CrearEncabezado()
        {
            var icono = new PathIcon
            {
                Classes = { "title-icon" },
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 0, 0),
            };
            // The icon geometry is bound to the resource "IconCamion" instead of being read once,
            // so it is resolved when the icon joins the tree and follows later changes to that
            // resource.
            ConRecurso(icono, PathIcon.DataProperty, "IconCamion");

            var titulos = new StackPanel { Spacing = 2 };
            Grid.SetColumn(titulos, 1);
            titulos.Children.Add(new TextBlock
            {
                Classes = { "page-title" },
                Text = "Flota",
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            titulos.Children.Add(new TextBlock
            {
                Classes = { "label" },
                Text = "Cada vehículo y maquinaria con lo que le toca. Dos acciones de todos los días: anotar el kilometraje y registrar una mantención.",
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

            // The third button's content is an icon and a text side by side, built here and passed
            // to Boton as an ordinary object.
            var iconoAgregar = new PathIcon { Classes = { "btn-icon" } };
            ConRecurso(iconoAgregar, PathIcon.DataProperty, "IconAgregar");
            var contenidoMaestro = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            contenidoMaestro.Children.Add(iconoAgregar);
            contenidoMaestro.Children.Add(new TextBlock { Text = "Vehículos y maestro" });

            var botones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(12, 0, 0, 0),
            };
            Grid.SetColumn(botones, 2);
            // Each button binds Command by name. Only the last one gets the "verde" class, which
            // marks it apart from the two history buttons.
            botones.Children.Add(Boton("IrAKilometrajeCommand", new TextBlock { Text = "Historial de kilometraje" }));
            botones.Children.Add(Boton("IrAMantencionesCommand", new TextBlock { Text = "Historial de mantenciones" }));
            botones.Children.Add(Boton("IrAVehiculosCommand", contenidoMaestro, "verde"));

            var encabezado = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                ColumnSpacing = 9,
                Margin = new Thickness(2, 0, 2, 12),
            };
            encabezado.Children.Add(icono);
            encabezado.Children.Add(titulos);
            encabezado.Children.Add(botones);
            return encabezado;
        }

        /// <summary>
        /// Builds one KPI card. For example, Indicador("Al día", "KAlDia", "TextoExito") gives a
        /// 4-unit bar coloured with TextoExito, the label "Al día", and a large number bound to
        /// KAlDia in the same colour, with no note line.
        /// </summary>
        private static Border Indicador(string etiqueta, string valor, string color, string? nota = null)
        {
            var barra = new Border { CornerRadius = new CornerRadius(2) };
            ConRecurso(barra, Border.BackgroundProperty, color);

            var cifra = new TextBlock { Classes = { "kpi-valor" }, TextTrimming = TextTrimming.CharacterEllipsis };
            cifra.Bind(TextBlock.TextProperty, new Binding(valor));
            ConRecurso(cifra, TextBlock.ForegroundProperty, color);

            var textos = new StackPanel { Spacing = 2, Margin = new Thickness(12, 0, 0, 0) };
            Grid.SetColumn(textos, 1);
            textos.Children.Add(Etiqueta(etiqueta));
            textos.Children.Add(cifra);
            // The note line is added only when a note is passed. Two of the five indicators pass
            // one.
            if (nota != null)
            {
                textos.Children.Add(new TextBlock
                {
                    Classes = { "label" },
                    FontSize = 11,
                    Opacity = 0.7,
                    Text = nota,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            }

            // The first column is fixed at 4 units for the coloured bar. The texts sit in column 1
            // and add a 12-unit gap through their own left margin.
            var grilla = new Grid { ColumnDefinitions = new ColumnDefinitions("4,*") };
            grilla.Children.Add(barra);
            grilla.Children.Add(textos);
            // "kpi-t" and "kpi-valor" are the styles registered in InitializeComponent. They give
            // this card its padding and right margin, and the number its size and weight.
            return new Border { Classes = { "card", "kpi-t" }, Child = grilla };
        }

        /// <summary>
        /// Dialog for recording a mileage reading. Every field binds by name to the DataContext,
        /// and the label above the number comes from KmRotulo, not from fixed text.
        /// </summary>
        private static Panel CrearDialogoKilometraje()
        {
            // KmSalida fills the summary card at the top of the dialog.
            var resumen = new TextBlock { FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap };
            resumen.Bind(TextBlock.TextProperty, new Binding("KmSalida"));

            var etiquetaKm = new TextBlock { Classes = { "label" } };
            etiquetaKm.Bind(TextBlock.TextProperty, new Binding("KmRotulo"));
            // Passing true right-aligns the text, which is used for the numeric fields:
            // kilometres, litres, amount and cost.
            var km = Entrada("KmValor", true);
            km.FontSize = 16;

            var cuerpo = new StackPanel { Spacing = 10, Margin = new Thickness(16, 0, 16, 14) };
            cuerpo.Children.Add(new Border { Classes = { "card" }, Padding = new Thickness(12, 9, 12, 9), Child = resumen });
            // "*,170" gives the date picker a fixed 170-unit column and lets the mileage field
            // take the rest of the width.
            cuerpo.Children.Add(Fila("*,170",
                Campo(etiquetaKm, km),
                Campo(Etiqueta("Fecha"), Fecha("KmFecha"))));
            cuerpo.Children.Add(Fila("*,*",
                Campo(Etiqueta("Combustible (litros, si cargó)"), Entrada("KmLitros", true)),
                Campo(Etiqueta("Monto del combustible"), Entrada("KmMonto", true))));
            cuerpo.Children.Add(Fila("*,*",
                Campo(Etiqueta("Obra a la que fue"), Lista("ObrasCombo", "KmObra")),
                Campo(Etiqueta("Quién lo usó"), Lista("PersonasCombo", "KmQuien"))));
            cuerpo.Children.Add(new TextBlock
            {
                Classes = { "hint" },
                TextWrapping = TextWrapping.Wrap,
                Text = "Con la obra anotada, el combustible y los kilómetros suman a la movilización de esa obra.",
            });
            // KmError shows the dialog's own message line, which is always styled as an error.
            cuerpo.Children.Add(Aviso("KmError"));
            cuerpo.Children.Add(Acciones("CerrarKmCommand", "GuardarKmCommand", "Anotar"));
            // The ✕ in the header and the Cancel button both bind to CerrarKmCommand, so both ways
            // of leaving the dialog run the same command.
            return Dialogo("KmAbierto", "KmTitulo", "CerrarKmCommand", cuerpo);
        }

        /// <summary>
        /// Builds the maintenance form with the same layout as the mileage dialog. MToca fills the
        /// summary, and PlanesCombo supplies the choices for what was done.
        /// </summary>
        private static Panel CrearDialogoMantencion()
        {
            var resumen = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
            resumen.Bind(TextBlock.TextProperty, new Binding("MToca"));

            var detalle = Entrada("MDetalle");
            detalle.PlaceholderText = "Ej.: cambio de aceite y filtros";

            var cuerpo = new StackPanel { Spacing = 10, Margin = new Thickness(16, 0, 16, 14) };
            cuerpo.Children.Add(new Border { Classes = { "card" }, Padding = new Thickness(12, 9, 12, 9), Child = resumen });
            cuerpo.Children.Add(Fila("*,170",
                Campo(Etiqueta("Qué se le hizo"), Lista("PlanesCombo", "MPlan")),
                Campo(Etiqueta("Fecha"), Fecha("MFecha"))));
            cuerpo.Children.Add(Fila("*,*",
                Campo(Etiqueta("Taller o quién la hizo (opcional)"), Entrada("MTaller")),
                Campo(Etiqueta("Costo neto (opcional)"), Entrada("MCosto", true))));
            // The detail field is added without Fila, so it spans the full width of the form.
            cuerpo.Children.Add(Campo(Etiqueta("Detalle (opcional)"), detalle));
            cuerpo.Children.Add(new TextBlock
            {
                Classes = { "hint" },
                TextWrapping = TextWrapping.Wrap,
                Text = "Queda anotada con lo que marca hoy el vehículo, y la próxima se cuenta desde aquí.",
            });
            cuerpo.Children.Add(Aviso("MError"));
            cuerpo.Children.Add(Acciones("CerrarMantCommand", "GuardarMantCommand", "Registrar la mantención"));
            return Dialogo("MantAbierta", "MantTitulo", "CerrarMantCommand", cuerpo);
        }

        /// <summary>
        /// visible, titulo and cerrar are binding paths, not literal values. They name the open
        /// flag, the title text and the close command on the DataContext.
        /// </summary>
        private static Panel Dialogo(string visible, string titulo, string cerrar, Control cuerpo)
        {
            var textoTitulo = new TextBlock { Classes = { "section-title" }, VerticalAlignment = VerticalAlignment.Center };
            textoTitulo.Bind(TextBlock.TextProperty, new Binding(titulo));
            var cruz = Boton(cerrar, new TextBlock { Text = "✕", FontSize = 15 }, "plano");
            Grid.SetColumn(cruz, 1);

            var cabecera = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(16, 12, 16, 12),
            };
            cabecera.Children.Add(textoTitulo);
            cabecera.Children.Add(cruz);

            var contenido = new StackPanel();
            contenido.Children.Add(cabecera);
            contenido.Children.Add(cuerpo);

            // The card is fixed at 600 units wide and centred vertically inside MarcoModal.
            var marco = new MarcoModal
            {
                Child = new Border
                {
                    Classes = { "card", "elevated" },
                    Width = 600,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(0),
                    Child = contenido,
                },
            };

            // Panel stacks its children on top of each other. The backdrop comes first so the
            // frame draws above it, and ARGB 0x66000000 is a semi-transparent black that dims the
            // tab behind the dialog.
            var capa = new Panel();
            // Binding IsVisible on the whole layer shows and hides the backdrop and the frame
            // together.
            capa.Bind(Visual.IsVisibleProperty, new Binding(visible));
            capa.Children.Add(new Border { Background = new ImmutableSolidColorBrush(0x66000000u) });
            capa.Children.Add(marco);
            return capa;
        }

        /// <summary>
        /// OfType matches the exact type only, so a style registered for Button with class "fila"
        /// does not reach subclasses of Button. Setters are copied in the order given.
        /// </summary>
        private static Style Estilo<T>(string clase, params Setter[] setters) where T : StyledElement
        {
            var estilo = new Style(x => x.OfType<T>().Class(clase));
            foreach (var setter in setters)
                estilo.Setters.Add(setter);
            return estilo;
        }

        /// <summary>
        /// Binding to GetResourceObservable keeps the property tied to the resource key, so a theme
        /// or resource change updates it. The control is returned so the call can be chained.
        /// </summary>
        private static T ConRecurso<T>(T control, AvaloniaProperty propiedad, string clave) where T : Control
        {
            control.Bind(propiedad, control.GetResourceObservable(clave));
            return control;
        }

        private static TextBlock Etiqueta(string texto) => new TextBlock { Classes = { "label" }, Text = texto };

        /// <summary>
        /// When clase is null, no class is added and the button keeps its default look.
        /// </summary>
        private static Button Boton(string comando, object contenido, string? clase = null)
        {
            var boton = new Button { Content = contenido };
            if (clase != null)
                boton.Classes.Add(clase);
            boton.Bind(Button.CommandProperty, new Binding(comando));
            return boton;
        }

        /// <summary>
        /// TextBox.Text binds two-way by default, so typed text is written back to the property
        /// named by propiedad.
        /// </summary>
        private static TextBox Entrada(string propiedad, bool derecha = false)
        {
            var entrada = new TextBox();
            entrada.Bind(TextBox.TextProperty, new Binding(propiedad));
            if (derecha)
                entrada.TextAlignment = TextAlignment.Right;
            return entrada;
        }

        private static SelectorFecha Fecha(string propiedad)
        {
            var fecha = new SelectorFecha();
            fecha.Bind(SelectorFecha.FechaProperty, new Binding(propiedad));
            return fecha;
        }

        /// <summary>
        /// Each option is shown through its Nombre property. The selected item goes to the path in
        /// seleccion, while the options come from the path in opciones.
        /// </summary>
        private static ComboBox Lista(string opciones, string seleccion)
        {
            var lista = new ComboBox
            {
                DisplayMemberBinding = new Binding("Nombre"),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            lista.Bind(ItemsControl.ItemsSourceProperty, new Binding(opciones));
            lista.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(seleccion));
            return lista;
        }

        private static StackPanel Campo(Control etiqueta, Control editor)
        {
            var campo = new StackPanel { Spacing = 4 };
            campo.Children.Add(etiqueta);
            campo.Children.Add(editor);
            return campo;
        }

        /// <summary>
        /// The right control is always put in column 1, so columnas must define at least two
        /// columns, as "*,*" and "*,170" do.
        /// </summary>
        private static Grid Fila(string columnas, Control izquierda, Control derecha)
        {
            var fila = new Grid { ColumnDefinitions = new ColumnDefinitions(columnas), ColumnSpacing = 10 };
            Grid.SetColumn(derecha, 1);
            fila.Children.Add(izquierda);
            fila.Children.Add(derecha);
            return fila;
        }

        /// <summary>
        /// EsError is fixed to true here, unlike the dashboard status line, whose error flag is
        /// bound. The text binding is two-way, like the status line.
        /// </summary>
        private static AvisoLinea Aviso(string texto)
        {
            var aviso = new AvisoLinea { EsError = true, FontSize = 12 };
            aviso.Bind(AvisoLinea.TextoProperty, new Binding(texto) { Mode = BindingMode.TwoWay });
            return aviso;
        }

        /// <summary>
        /// Cancel comes first and the confirm button, with the "verde" class, comes last. The whole
        /// row is aligned to the right edge of the form.
        /// </summary>
        private static StackPanel Acciones(string cancelar, string confirmar, string textoConfirmar)
        {
            var acciones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
            };
            acciones.Children.Add(Boton(cancelar, new TextBlock { Text = "Cancelar" }));
            acciones.Children.Add(Boton(confirmar, new TextBlock { Text = textoConfirmar }, "verde"));
            return acciones;
        }
    }
}
