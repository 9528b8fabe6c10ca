/*
 * Builds the activities screen in code: a filter sidebar on the left, a timeline of grouped
 * activities on the right, and two overlay layers above them for the edit form and the
 * confirmation dialog. Every value and action comes through bindings whose paths name properties
 * and commands on the DataContext; the view code itself sets no data. ConstruirInterfaz adds the
 * local styles first, then assembles the layers in drawing order, and finally attaches and
 * completes the name scope that CrearTimeline filled. Small helpers build the repeated pieces, and
 * Icono resolves the icon geometries by resource key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ActividadesView : UserControl
    {
        /// <summary>
        /// Assembles the whole tree under one root Panel. Its steps run in a fixed order: the scope
        /// is created first because CrearTimeline registers into it, and the scope is attached and
        /// completed only after every control exists.
        /// </summary>
        private void ConstruirInterfaz()
        {
            // The scope is filled while the tree is built, not taken from any XAML loader, so only
            // names passed to Register (here just "Lista") can be found by name.
            var ambito = new NameScope();
            AgregarEstilos();

            // A Panel places all its children in the same area, and later children draw above
            // earlier ones, so the two overlays added below cover the main grid whenever they are
            // visible.
            var raiz = new Panel();
            Content = raiz;

            // The sidebar column is fixed at 272 pixels and the timeline takes the rest. Each
            // builder sets its own Grid column: CrearFiltros uses 0 and CrearTimeline uses 1.
            var principal = new Grid { ColumnDefinitions = new ColumnDefinitions("272,*") };
            raiz.Children.Add(principal);
            principal.Children.Add(CrearFiltros());
            principal.Children.Add(CrearTimeline(ambito));

            // The confirmation layer is added last. If both overlays are visible at once, the
            // confirmation layer draws on top of the edit form.
            raiz.Children.Add(CrearPanelEdicion());
            raiz.Children.Add(CrearPanelConfirmacion());

            // Complete marks the scope finished, and Avalonia's NameScope then refuses further
            // registrations. Any new named control must therefore be registered before this line.
            NameScope.SetNameScope(this, ambito);
            ambito.Complete();
        }

        /// <summary>
        /// Adds five styles to this control's Styles. They apply to this view and its descendants
        /// only. Titulo uses the filtro-titulo class. The other classes take effect on any
        /// descendant that carries them, including controls created by the item templates.
        /// </summary>
        private void AgregarEstilos()
        {
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("filtro-titulo"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 10.5),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                    new Setter(Visual.OpacityProperty, 0.55),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 10, 0, 4)),
                }
            });

            // Setting a DynamicResourceExtension as a setter value makes the brush resolve by key
            // when the style applies. It follows later resource changes, such as a theme switch.
            Styles.Add(new Style(x => x.OfType<Border>().Class("tarjeta-act"))
            {
                Setters =
                {
                    new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlBackgroundChromeMediumLowBrush")),
                    new Setter(Border.BorderBrushProperty, new DynamicResourceExtension("LineaSuave")),
                    new Setter(Border.BorderThicknessProperty, new Thickness(1)),
                    new Setter(Border.CornerRadiusProperty, new CornerRadius(10)),
                    new Setter(Decorator.PaddingProperty, new Thickness(12, 9, 12, 9)),
                }
            });

            // This selector reaches into the button's template part PART_ContentPresenter. The
            // transparent brush (alpha 00) and the zero border remove the button chrome, so a
            // ficha-cliente button looks like plain text.
            Styles.Add(new Style(x => x.OfType<Button>().Class("ficha-cliente").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
            {
                Setters =
                {
                    new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0x00FFFFFF)),
                    new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(0)),
                }
            });

            // The :pointerover pseudo-class underlines every TextBlock inside a ficha-cliente
            // button only while the pointer hovers over it, so the button reads like a link.
            Styles.Add(new Style(x => x.OfType<Button>().Class("ficha-cliente").Class(":pointerover").Descendant().OfType<TextBlock>())
            {
                Setters =
                {
                    new Setter(TextBlock.TextDecorationsProperty, TextDecorations.Underline),
                }
            });

            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("separador-dia"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 11.5),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.Bold),
                    new Setter(Visual.OpacityProperty, 0.6),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 14, 0, 6)),
                }
            });
        }

        /// <summary>
        /// Builds the left sidebar as a vertical stack of headings and inputs. It wraps the stack
        /// in a scrolling, padded Border. The filter values live in the bound view-model
        /// properties. The only action is the clear button's command.
        /// </summary>
        private Control CrearFiltros()
        {
            var filtros = new StackPanel();

            // A local Margin overrides the style setter. Without this line the first heading would
            // get the style's 10-pixel top gap, so it sits flush with the padding instead.
            var tituloCliente = Titulo("CLIENTE");
            tituloCliente.Margin = new Thickness(0, 0, 0, 4);
            filtros.Children.Add(tituloCliente);

            // ContainsOrdinal matches the typed text anywhere in an item's text, using an ordinal
            // comparison that ignores case. For example, typing "ana" matches "Mariana".
            var cliente = new AutoCompleteBox
            {
                FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
                PlaceholderText = "Todos los clientes…"
            };
            cliente.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("ClientesFiltrados"));
            cliente.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("ClienteSeleccionado"));
            filtros.Children.Add(cliente);

            filtros.Children.Add(Titulo("TIPO"));
            // DisplayMemberBinding shows each option's Texto property. The selected item written
            // to OpcionTipoSeleccionado is still the whole option object, not its text.
            var tipo = new ComboBox
            {
                DisplayMemberBinding = new Binding("Texto"),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            tipo.Bind(ItemsControl.ItemsSourceProperty, new Binding("OpcionesTipo"));
            tipo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("OpcionTipoSeleccionado"));
            filtros.Children.Add(tipo);

            filtros.Children.Add(Titulo("USUARIO"));
            // No DisplayMemberBinding is set here, so each user option is displayed by its default
            // string form.
            var usuario = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
            usuario.Bind(ItemsControl.ItemsSourceProperty, new Binding("OpcionesUsuario"));
            usuario.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("UsuarioSeleccionado"));
            filtros.Children.Add(usuario);

            filtros.Children.Add(Titulo("RESULTADO"));
            var resultado = new TextBox { PlaceholderText = "Contiene…" };
            resultado.Bind(TextBox.TextProperty, new Binding("FiltroResultado"));
            filtros.Children.Add(resultado);

            filtros.Children.Add(Titulo("RANGO DE FECHAS"));

            var desde = Etiqueta("Desde");
            desde.Margin = new Thickness(0, 0, 0, 2);
            filtros.Children.Add(desde);

            // SelectorFecha is the project's own date control. The date flows through its
            // FechaProperty binding, and Rango receives the same name as the bound path.
            var fechaDesde = new SelectorFecha
            {
                Rango = "FiltroDesde",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, 6)
            };
            fechaDesde.Bind(SelectorFecha.FechaProperty, new Binding("FiltroDesde"));
            filtros.Children.Add(fechaDesde);

            var hasta = Etiqueta("Hasta");
            hasta.Margin = new Thickness(0, 0, 0, 2);
            filtros.Children.Add(hasta);

            var fechaHasta = new SelectorFecha
            {
                Rango = "FiltroHasta",
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            fechaHasta.Bind(SelectorFecha.FechaProperty, new Binding("FiltroHasta"));
            filtros.Children.Add(fechaHasta);

            var limpiar = new Button
            {
                Margin = new Thickness(0, 14, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = ContenidoBoton("CrmRestaurar", "Limpiar filtros", 7)
            };
            // The button takes its enabled state from the command's CanExecute, as Avalonia does
            // for any bound Command.
            limpiar.Bind(Button.CommandProperty, new Binding("LimpiarCommand"));
            filtros.Children.Add(limpiar);

            // The ScrollViewer shows a vertical bar only when the filters are taller than the
            // window.
            var barra = new Border
            {
                Padding = new Thickness(14),
                Child = new ScrollViewer
                {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Content = filtros
                }
            };
            Grid.SetColumn(barra, 0);
            // Binding the background to a DynamicResourceExtension resolves FondoSidebar by key
            // and keeps it updated if the resource changes.
            barra.Bind(Border.BackgroundProperty, new DynamicResourceExtension("FondoSidebar"));
            return barra;
        }

        /// <summary>
        /// Builds the right-hand area in three rows: a header with the title and the add button, a
        /// scrolling list in the star row that takes the remaining height, and a status line at the
        /// bottom. It registers the list in the caller's name scope.
        /// </summary>
        private Control CrearTimeline(NameScope ambito)
        {
            var contenido = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,*,Auto"),
                Margin = new Thickness(18, 14, 18, 12)
            };
            Grid.SetColumn(contenido, 1);

            var cabecera = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 0, 0, 10)
            };
            Grid.SetRow(cabecera, 0);

            var iconoTitulo = new PathIcon
            {
                Data = Icono("IconHistorial"),
                Margin = new Thickness(0, 0, 9, 0)
            };
            iconoTitulo.Classes.Add("title-icon");
            Grid.SetColumn(iconoTitulo, 0);
            cabecera.Children.Add(iconoTitulo);

            var titulo = new TextBlock
            {
                Text = "Timeline de actividades",
                VerticalAlignment = VerticalAlignment.Center
            };
            titulo.Classes.Add("page-title");
            Grid.SetColumn(titulo, 1);
            cabecera.Children.Add(titulo);

            var agregar = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Center,
                Content = ContenidoBoton("IconAgregar", "Nueva actividad", 7)
            };
            agregar.Classes.Add("violeta");
            Grid.SetColumn(agregar, 2);
            agregar.Bind(Button.CommandProperty, new Binding("AgregarCommand"));
            // The add button is hidden, not just disabled, when PuedeEditar is false.
            agregar.Bind(Visual.IsVisibleProperty, new Binding("PuedeEditar"));
            cabecera.Children.Add(agregar);

            contenido.Children.Add(cabecera);

            // FuncDataTemplate<GrupoActividades> applies only to items of that type. The lambda
            // ignores both of its arguments and builds a fresh group control for each item. The
            // item reaches that control through the DataContext that ItemsControl assigns.
            var lista = new ItemsControl
            {
                Name = "Lista",
                ItemTemplate = new FuncDataTemplate<GrupoActividades>((_, _) => CrearPlantillaGrupo())
            };
            // Setting Name alone does not make the control findable here; this Register call is
            // what lets a name lookup from the view resolve "Lista".
            ambito.Register("Lista", lista);
            lista.Bind(ItemsControl.ItemsSourceProperty, new Binding("ActividadesAgrupadas"));

            var vacio = new StackPanel();
            vacio.Classes.Add("empty-state");
            vacio.Bind(Visual.IsVisibleProperty, new Binding("SinActividades"));
            vacio.Children.Add(new PathIcon { Data = Icono("IconHistorial") });
            vacio.Children.Add(new TextBlock { Text = "Sin actividades con estos filtros", MaxWidth = 280 });

            // The inner Panel stacks the list and the empty-state message in the same place. Which
            // of them shows depends on the bound data, so the message appears where the list would
            // be.
            var desplazamiento = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = new Panel { Children = { lista, vacio } }
            };
            Grid.SetRow(desplazamiento, 1);
            contenido.Children.Add(desplazamiento);

            var aviso = new AvisoLinea
            {
                Margin = new Thickness(0, 8, 0, 0),
                FontSize = 12
            };
            Grid.SetRow(aviso, 2);
            // TwoWay lets changes made inside AvisoLinea flow back to Mensaje. Its visibility uses
            // the "!" negation path, so the status line hides while the edit panel is open.
            aviso.Bind(AvisoLinea.TextoProperty, new Binding("Mensaje") { Mode = BindingMode.TwoWay });
            aviso.Bind(AvisoLinea.EsErrorProperty, new Binding("MensajeEsError"));
            aviso.Bind(Visual.IsVisibleProperty, new Binding("!PanelAbierto"));
            contenido.Children.Add(aviso);

            return contenido;
        }

        /// <summary>
        /// Builds the edit overlay: a dimming backdrop plus a modal card (520 pixels wide at most)
        /// with a header, a scrolling form and an action row. One form serves both creating and
        /// editing. EsNueva chooses which client block shows, and the follow-up checkbox appears
        /// only for a new activity.
        /// </summary>
        private Control CrearPanelEdicion()
        {
            var panel = new Panel();
            panel.Bind(Visual.IsVisibleProperty, new Binding("PanelAbierto"));
            panel.Children.Add(Fondo());

            var estructura = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto") };

            var cabecera = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(16, 12, 16, 12)
            };
            cabecera.Children.Add(new PathIcon
            {
                Data = Icono("IconHistorial"),
                Width = 15,
                Height = 15,
                Margin = new Thickness(0, 0, 8, 0),
                Foreground = new ImmutableSolidColorBrush(0xFFAF52DE)
            });

            var titulo = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(titulo, 1);
            titulo.Classes.Add("section-title");
            titulo.Bind(TextBlock.TextProperty, new Binding("TituloPanel"));
            cabecera.Children.Add(titulo);

            var cerrar = new Button
            {
                Content = new PathIcon
                {
                    Data = Icono("IconQuitar"),
                    Width = 11,
                    Height = 11,
                    Opacity = 0.8
                }
            };
            Grid.SetColumn(cerrar, 2);
            cerrar.Classes.Add("close-btn");
            cerrar.Bind(Button.CommandProperty, new Binding("CerrarPanelCommand"));
            cabecera.Children.Add(cerrar);

            estructura.Children.Add(cabecera);

            var formulario = new StackPanel { Spacing = 6 };

            var clienteNuevo = new StackPanel { Spacing = 6 };
            // This block and clienteExistente bind to EsNueva and !EsNueva. While EsNueva holds a
            // boolean, exactly one of the two client blocks is visible.
            clienteNuevo.Bind(Visual.IsVisibleProperty, new Binding("EsNueva"));
            clienteNuevo.Children.Add(Etiqueta("Cliente *"));
            var buscarCliente = new AutoCompleteBox
            {
                FilterMode = AutoCompleteFilterMode.ContainsOrdinal,
                PlaceholderText = "Buscar cliente…"
            };
            buscarCliente.Bind(AutoCompleteBox.ItemsSourceProperty, new Binding("ClientesFiltrados"));
            buscarCliente.Bind(AutoCompleteBox.SelectedItemProperty, new Binding("ClienteFormulario"));
            clienteNuevo.Children.Add(buscarCliente);
            formulario.Children.Add(clienteNuevo);

            var clienteExistente = new StackPanel { Spacing = 4 };
            clienteExistente.Bind(Visual.IsVisibleProperty, new Binding("!EsNueva"));
            clienteExistente.Children.Add(Etiqueta("Cliente"));

            var filaCliente = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            filaCliente.Children.Add(new PathIcon
            {
                Data = Icono("IconPersonaCirculo"),
                Width = 13,
                Height = 13,
                VerticalAlignment = VerticalAlignment.Center
            });

            // The 290-pixel limit and the ellipsis trimming keep a long client name from pushing
            // the map button out of the horizontal row.
            var nombreCliente = new TextBlock
            {
                FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxWidth = 290
            };
            nombreCliente.Bind(TextBlock.TextProperty, new Binding("NombreClienteFormulario"));
            filaCliente.Children.Add(nombreCliente);

            var verMapa = new Button
            {
                Padding = new Thickness(9, 3, 9, 3),
                Content = ContenidoBoton("IconMapa", "Ver en mapa", 5)
            };
            verMapa.Bind(Button.CommandProperty, new Binding("VerEnMapaCommand"));
            filaCliente.Children.Add(verMapa);

            clienteExistente.Children.Add(filaCliente);
            formulario.Children.Add(clienteExistente);

            // The two columns are equal. The inner margins (8 pixels right on the first, 8 pixels
            // left on the second) leave a 16-pixel gap between the type and date fields.
            var tipoYFecha = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*") };

            var columnaTipo = new StackPanel { Spacing = 6, Margin = new Thickness(0, 0, 8, 0) };
            columnaTipo.Children.Add(Etiqueta("Tipo"));
            var tipo = new ComboBox
            {
                DisplayMemberBinding = new Binding("Texto"),
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            tipo.Bind(ItemsControl.ItemsSourceProperty, new Binding("TiposFormulario"));
            tipo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("TipoFormulario"));
            columnaTipo.Children.Add(tipo);
            tipoYFecha.Children.Add(columnaTipo);

            var columnaFecha = new StackPanel { Spacing = 6, Margin = new Thickness(8, 0, 0, 0) };
            Grid.SetColumn(columnaFecha, 1);
            columnaFecha.Children.Add(Etiqueta("Fecha"));
            var fecha = new SelectorFecha { HorizontalAlignment = HorizontalAlignment.Stretch };
            fecha.Bind(SelectorFecha.FechaProperty, new Binding("FechaFormulario"));
            columnaFecha.Children.Add(fecha);
            tipoYFecha.Children.Add(columnaFecha);

            formulario.Children.Add(tipoYFecha);

            formulario.Children.Add(Etiqueta("Descripción"));
            // AcceptsReturn lets Enter insert line breaks in the description instead of being
            // ignored. MinHeight keeps at least 64 pixels visible even when the box is empty.
            var descripcion = new TextBox
            {
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 64
            };
            descripcion.Bind(TextBox.TextProperty, new Binding("DescripcionFormulario"));
            formulario.Children.Add(descripcion);

            formulario.Children.Add(Etiqueta("Resultado"));
            var resultado = new TextBox { PlaceholderText = "Ej: compró, reagendado, no contestó…" };
            resultado.Bind(TextBox.TextProperty, new Binding("ResultadoFormulario"));
            formulario.Children.Add(resultado);

            var seguimiento = new CheckBox
            {
                Content = "Crear tarea de seguimiento en 7 días",
                Margin = new Thickness(0, 4, 0, 0)
            };
            seguimiento.Bind(ToggleButton.IsCheckedProperty, new Binding("CrearSeguimiento"));
            seguimiento.Bind(Visual.IsVisibleProperty, new Binding("EsNueva"));
            formulario.Children.Add(seguimiento);

            // The error text's color resolves the TextoPeligro resource dynamically; its text
            // comes entirely from ErrorFormulario.
            var error = new TextBlock
            {
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap
            };
            error.Bind(TextBlock.TextProperty, new Binding("ErrorFormulario"));
            error.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextoPeligro"));
            formulario.Children.Add(error);

            var desplazamiento = new ScrollViewer
            {
                Margin = new Thickness(16, 0, 16, 0),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = formulario
            };
            Grid.SetRow(desplazamiento, 1);
            estructura.Children.Add(desplazamiento);

            var acciones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
                Spacing = 8,
                Margin = new Thickness(16, 12, 16, 14)
            };
            Grid.SetRow(acciones, 2);

            var cancelar = new Button
            {
                Padding = new Thickness(16, 7, 16, 7),
                Content = new TextBlock { Text = "Cancelar" }
            };
            // Cancel uses the same CerrarPanelCommand as the close button in the header, so both
            // ways of leaving the form behave the same.
            cancelar.Bind(Button.CommandProperty, new Binding("CerrarPanelCommand"));
            acciones.Children.Add(cancelar);

            var guardar = new Button
            {
                Padding = new Thickness(18, 7, 18, 7),
                Content = ContenidoBoton("IconGuardar", "Guardar", 6)
            };
            guardar.Classes.Add("violeta");
            guardar.Bind(Button.CommandProperty, new Binding("GuardarCommand"));
            acciones.Children.Add(guardar);

            estructura.Children.Add(acciones);

            // The card is given zero padding because the header, the form and the action row each
            // set their own 16-pixel side margins.
            panel.Children.Add(new MarcoModal
            {
                Child = Tarjeta(520, new Thickness(0), estructura)
            });
            return panel;
        }

        /// <summary>
        /// Builds the confirmation overlay. It is driven entirely by the nested Dialogo object: its
        /// visibility, message, button texts, commands and which confirm style shows all come from
        /// Dialogo.* paths.
        /// </summary>
        private Control CrearPanelConfirmacion()
        {
            var panel = new Panel();
            panel.Bind(Visual.IsVisibleProperty, new Binding("Dialogo.Visible"));
            panel.Children.Add(Fondo());

            var cuerpo = new StackPanel { Spacing = 12 };

            var mensaje = new TextBlock
            {
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            mensaje.Bind(TextBlock.TextProperty, new Binding("Dialogo.Mensaje"));
            cuerpo.Children.Add(mensaje);

            var acciones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            var textoCancelar = new TextBlock();
            textoCancelar.Bind(TextBlock.TextProperty, new Binding("Dialogo.TextoCancelar"));
            var cancelar = new Button
            {
                Padding = new Thickness(16, 7, 16, 7),
                Content = textoCancelar
            };
            cancelar.Bind(Button.CommandProperty, new Binding("Dialogo.CancelarCommand"));
            cancelar.Bind(Visual.IsVisibleProperty, new Binding("Dialogo.MostrarCancelar"));
            acciones.Children.Add(cancelar);

            // The two confirm buttons share text and command and differ only in style class and
            // visibility flag. If both flags are true, both buttons show; if neither is true,
            // there is no confirm button.
            acciones.Children.Add(BotonConfirmar("rojo", "Dialogo.EsPeligroso"));
            acciones.Children.Add(BotonConfirmar("azul", "Dialogo.EsInformativo"));

            cuerpo.Children.Add(acciones);

            panel.Children.Add(new MarcoModal
            {
                Child = Tarjeta(460, new Thickness(20, 18, 20, 18), cuerpo)
            });
            return panel;
        }

        /// <summary>
        /// Creates one confirm button. The first argument is added as its style class, and the
        /// second is the binding path for its visibility.
        /// </summary>
        private static Button BotonConfirmar(string clase, string visibilidad)
        {
            var texto = new TextBlock { FontWeight = FontWeight.SemiBold };
            texto.Bind(TextBlock.TextProperty, new Binding("Dialogo.TextoConfirmar"));

            var boton = new Button
            {
                Padding = new Thickness(16, 7, 16, 7),
                Content = texto
            };
            boton.Classes.Add(clase);
            boton.Bind(Button.CommandProperty, new Binding("Dialogo.ConfirmarCommand"));
            boton.Bind(Visual.IsVisibleProperty, new Binding(visibilidad));
            return boton;
        }

        /// <summary>
        /// The backdrop is black with alpha 0x66 (102 of 255, about 40% opacity). It stretches over
        /// the whole root. Because it has a background, it takes the pointer input that would
        /// otherwise reach the controls beneath it.
        /// </summary>
        private static Border Fondo()
        {
            return new Border { Background = new ImmutableSolidColorBrush(0x66000000) };
        }

        /// <summary>
        /// Wraps content in a vertically centered Border whose width is capped by anchoMaximo. Its
        /// look comes from the card and elevated classes.
        /// </summary>
        private static Border Tarjeta(double anchoMaximo, Thickness relleno, Control hijo)
        {
            var tarjeta = new Border
            {
                MaxWidth = anchoMaximo,
                VerticalAlignment = VerticalAlignment.Center,
                Padding = relleno,
                Child = hijo
            };
            tarjeta.Classes.Add("card");
            tarjeta.Classes.Add("elevated");
            return tarjeta;
        }

        private static TextBlock Titulo(string texto)
        {
            var bloque = new TextBlock { Text = texto };
            bloque.Classes.Add("filtro-titulo");
            return bloque;
        }

        /// <summary>
        /// Uses the "label" class, which is not among the styles AgregarEstilos registers.
        /// </summary>
        private static TextBlock Etiqueta(string texto)
        {
            var bloque = new TextBlock { Text = texto };
            bloque.Classes.Add("label");
            return bloque;
        }

        /// <summary>
        /// This helper is an instance method, not static, because Icono searches this control's
        /// resources. The spacing value sets the gap between the icon and the text.
        /// </summary>
        private StackPanel ContenidoBoton(string icono, string texto, double espacio)
        {
            var contenido = new StackPanel { Orientation = Orientation.Horizontal, Spacing = espacio };
            var imagen = new PathIcon { Data = Icono(icono) };
            imagen.Classes.Add("btn-icon");
            contenido.Children.Add(imagen);
            contenido.Children.Add(new TextBlock { Text = texto });
            return contenido;
        }

        /// <summary>
        /// Looks the key up from this control first, then in the application's resources. It
        /// returns null when the key is missing or the value is not a Geometry, so an unknown key
        /// gives an icon with no shape instead of an exception.
        /// </summary>
        private Geometry? Icono(string clave)
        {
            // valor is declared by the first call's out argument and reused by the second. The
            // second lookup runs only if the first failed, and ?? false treats a missing
            // Application as not found.
            if (this.TryFindResource(clave, out var valor) ||
                (Application.Current?.TryFindResource(clave, out valor) ?? false))
            {
                return valor as Geometry;
            }
            return null;
        }
    }
}
