/*
 * Builds the whole applicant-list view in code: it registers local text and combo styles, then
 * fills a four-row root grid with a filter bar and action buttons, a collapsible advanced-filter
 * card, a results table with an empty-state overlay, and a status notice. Every editor, list and
 * button is bound by path string to the DataContext, so the view keeps no data of its own and all
 * values flow through whatever object is set as context. Small static helpers build
 * label-plus-editor stacks and place them in grid cells. Icon geometries are looked up as
 * resources. The table is registered by name in a new name scope at the end.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Controls;
using PrivoRix.Services.Postulantes;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class PostulantesView : UserControl
    {
        private void ConstruirDiseno()
        {
            // Styles added to this control reach its descendants. The classes "mini", "grupo" and
            // "filtro" are added by Campo, TituloGrupo and Combo below, so renaming one here means
            // changing the matching helper too.
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("mini"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 11.5),
                    new Setter(Visual.OpacityProperty, 0.85),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 0, 3))
                }
            });
            Styles.Add(new Style(x => x.OfType<TextBlock>().Class("grupo"))
            {
                Setters =
                {
                    new Setter(TextBlock.FontSizeProperty, 10.5),
                    new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
                    new Setter(TextBlock.ForegroundProperty, new DynamicResourceExtension("Acento")),
                    new Setter(Layoutable.MarginProperty, new Thickness(0, 4, 0, 4))
                }
            });
            Styles.Add(new Style(x => x.OfType<ComboBox>().Class("filtro"))
            {
                Setters =
                {
                    new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)
                }
            });

            // Row 0 holds the main filters, row 1 the advanced card and row 2 the table, which
            // takes all remaining height. Row 3 holds the notice. Auto rows shrink to zero when
            // their content is hidden.
            var raiz = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto"),
                Margin = new Thickness(0, 10, 0, 0)
            };
            Content = raiz;

            // Filtros principales
            var filtros = new Grid
            {
                Margin = new Thickness(0, 0, 0, 8),
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            Grid.SetRow(filtros, 0);
            raiz.Children.Add(filtros);

            // EnCelda takes the panel, row, column and margin. Every cell but the last gets a
            // right margin of 8, so gaps appear only between columns.
            filtros.Children.Add(EnCelda(Campo("Cargo postulado", Combo("Cargos", "CargoSeleccionado")), 0, 0, new Thickness(0, 0, 8, 0)));
            filtros.Children.Add(EnCelda(Campo("Ciudad", Combo("Ciudades", "CiudadSeleccionada")), 0, 1, new Thickness(0, 0, 8, 0)));
            filtros.Children.Add(EnCelda(Campo("Antigüedad laboral", Combo("AntiguedadesLaborales", "AntiguedadSeleccionada")), 0, 2, new Thickness(0, 0, 8, 0)));
            filtros.Children.Add(EnCelda(Campo("Idiomas", Combo("Idiomas", "IdiomaSeleccionado")), 0, 3, new Thickness(0, 0, 8, 0)));
            filtros.Children.Add(EnCelda(Campo("Licencia de conducir", Combo("Licencias", "LicenciaSeleccionada")), 0, 4, default));

            // The empty star column 1 pushes the last three buttons to the right edge, while
            // "Nuevo postulante" stays at the left.
            var acciones = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto,Auto"),
                Margin = new Thickness(0, 10, 0, 0)
            };
            Grid.SetRow(acciones, 1);
            Grid.SetColumn(acciones, 0);
            Grid.SetColumnSpan(acciones, 5);
            filtros.Children.Add(acciones);

            var botonNuevo = BotonConIcono("NuevoPostulanteCommand", "IconAgregar", "Nuevo postulante");
            botonNuevo.Classes.Add("azul");
            Grid.SetColumn(botonNuevo, 0);
            acciones.Children.Add(botonNuevo);

            // This button is built by hand, without an icon, unlike the ones made by
            // BotonConIcono.
            var botonLimpiar = new Button
            {
                Margin = new Thickness(0, 0, 8, 0),
                Content = new TextBlock { Text = "Limpiar filtros", HorizontalAlignment = HorizontalAlignment.Center }
            };
            botonLimpiar.Bind(Button.CommandProperty, new Binding("LimpiarFiltrosCommand"));
            Grid.SetColumn(botonLimpiar, 2);
            acciones.Children.Add(botonLimpiar);

            var botonAvanzados = BotonConIcono("AlternarFiltrosAvanzadosCommand", "IconOpciones", "Filtros avanzados");
            botonAvanzados.Margin = new Thickness(0, 0, 8, 0);
            Grid.SetColumn(botonAvanzados, 3);
            acciones.Children.Add(botonAvanzados);

            var botonFiltrar = BotonConIcono("FiltrarCommand", "IconBuscar", "Filtrar");
            botonFiltrar.Classes.Add("turquesa");
            Grid.SetColumn(botonFiltrar, 4);
            acciones.Children.Add(botonFiltrar);

            // Filtros avanzados
            var tarjetaAvanzados = new Border
            {
                Padding = new Thickness(14, 10, 14, 10),
                Margin = new Thickness(0, 0, 0, 8)
            };
            tarjetaAvanzados.Classes.Add("card");
            tarjetaAvanzados.Bind(Visual.IsVisibleProperty, new Binding("MostrarFiltrosAvanzados"));
            Grid.SetRow(tarjetaAvanzados, 1);
            raiz.Children.Add(tarjetaAvanzados);

            var avanzados = new StackPanel();
            // The 230 cap stops the expanded filters from pushing the table off screen. Longer
            // content scrolls inside the card instead.
            tarjetaAvanzados.Child = new ScrollViewer
            {
                MaxHeight = 230,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = avanzados
            };

            avanzados.Children.Add(TituloGrupo("ESTUDIOS SUPERIORES"));
            var estudios = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            // Row 0 holds entry #1 and row 1 holds entry #2, with four fields each. The last
            // column draws from the shared OpcionesSiNo list and has no right margin.
            estudios.Children.Add(EnCelda(Campo("Institución #1", Texto("Institucion1")), 0, 0, new Thickness(0, 0, 8, 8)));
            estudios.Children.Add(EnCelda(Campo("Carrera #1", Texto("Carrera1")), 0, 1, new Thickness(0, 0, 8, 8)));
            estudios.Children.Add(EnCelda(Campo("Duración #1", Texto("Duracion1")), 0, 2, new Thickness(0, 0, 8, 8)));
            estudios.Children.Add(EnCelda(Campo("Titulado #1", Combo("OpcionesSiNo", "Titulado1")), 0, 3, new Thickness(0, 0, 0, 8)));
            estudios.Children.Add(EnCelda(Campo("Institución #2", Texto("Institucion2")), 1, 0, new Thickness(0, 0, 8, 8)));
            estudios.Children.Add(EnCelda(Campo("Carrera #2", Texto("Carrera2")), 1, 1, new Thickness(0, 0, 8, 8)));
            estudios.Children.Add(EnCelda(Campo("Duración #2", Texto("Duracion2")), 1, 2, new Thickness(0, 0, 8, 8)));
            estudios.Children.Add(EnCelda(Campo("Titulado #2", Combo("OpcionesSiNo", "Titulado2")), 1, 3, new Thickness(0, 0, 0, 8)));
            avanzados.Children.Add(estudios);

            avanzados.Children.Add(TituloGrupo("POSTGRADOS / CURSOS"));
            var postgrados = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*,*"),
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            // This uses the same 2×4 layout as the studies grid. The duration paths are
            // DuracionCurso1/2, not Duracion1/2, so they bind to separate properties.
            postgrados.Children.Add(EnCelda(Campo("Institución PG #1", Texto("InstitucionPostgrado1")), 0, 0, new Thickness(0, 0, 8, 8)));
            postgrados.Children.Add(EnCelda(Campo("Curso #1", Texto("Curso1")), 0, 1, new Thickness(0, 0, 8, 8)));
            postgrados.Children.Add(EnCelda(Campo("Duración #1", Texto("DuracionCurso1")), 0, 2, new Thickness(0, 0, 8, 8)));
            postgrados.Children.Add(EnCelda(Campo("Finalizado #1", Combo("OpcionesSiNo", "Finalizado1")), 0, 3, new Thickness(0, 0, 0, 8)));
            postgrados.Children.Add(EnCelda(Campo("Institución PG #2", Texto("InstitucionPostgrado2")), 1, 0, new Thickness(0, 0, 8, 8)));
            postgrados.Children.Add(EnCelda(Campo("Curso #2", Texto("Curso2")), 1, 1, new Thickness(0, 0, 8, 8)));
            postgrados.Children.Add(EnCelda(Campo("Duración #2", Texto("DuracionCurso2")), 1, 2, new Thickness(0, 0, 8, 8)));
            postgrados.Children.Add(EnCelda(Campo("Finalizado #2", Combo("OpcionesSiNo", "Finalizado2")), 1, 3, new Thickness(0, 0, 0, 8)));
            avanzados.Children.Add(postgrados);

            avanzados.Children.Add(TituloGrupo("EXPERIENCIA LABORAL"));
            var experiencia = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,*,*")
            };
            // The first argument feeds both the label and the binding-path suffix; for example, 2
            // gives "Empresa #2" bound to Empresa2.
            experiencia.Children.Add(ColumnaExperiencia(1, 0, new Thickness(0, 0, 8, 0)));
            experiencia.Children.Add(ColumnaExperiencia(2, 1, new Thickness(0, 0, 8, 0)));
            experiencia.Children.Add(ColumnaExperiencia(3, 2, default));
            avanzados.Children.Add(experiencia);

            // Tabla de resultados
            var tarjetaTabla = new Border { Padding = new Thickness(6) };
            tarjetaTabla.Classes.Add("card");
            Grid.SetRow(tarjetaTabla, 2);
            raiz.Children.Add(tarjetaTabla);

            var contenedorTabla = new Grid();
            tarjetaTabla.Child = contenedorTabla;

            // Cells cannot be edited because IsReadOnly is set. The name matches the one
            // registered in the name scope at the end of this method.
            var tabla = new DataGrid
            {
                Name = "TablaPostulantes",
                IsReadOnly = true,
                GridLinesVisibility = DataGridGridLinesVisibility.Horizontal,
                Background = Brushes.Transparent,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            tabla.Classes.Add("compacta");
            tabla.Bind(DataGrid.ItemsSourceProperty, new Binding("Postulantes"));
            // A local resource with this key takes precedence over the same key from the theme,
            // but only inside this grid.
            tabla.Resources.Add("DataGridSortIconMinWidth", 0d);
            tabla.Columns.Add(new DataGridTextColumn
            {
                Header = "RUT",
                Binding = new Binding("Rut"),
                Width = DataGridLength.Auto,
                MinWidth = 110
            });
            // The star weights 2:1:1:1 split the width left over after the Auto RUT column and the
            // fixed 90-pixel actions column. With 1000 pixels left, the name gets 400 and each
            // other column 200. When the MinWidth values no longer fit, the Auto scrollbar
            // appears.
            tabla.Columns.Add(new DataGridTextColumn
            {
                Header = "Nombre postulante",
                Binding = new Binding("NombreCompleto"),
                Width = new DataGridLength(2, DataGridLengthUnitType.Star),
                MinWidth = 190
            });
            tabla.Columns.Add(new DataGridTextColumn
            {
                Header = "Ciudad",
                Binding = new Binding("Ciudad"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 110
            });
            tabla.Columns.Add(new DataGridTextColumn
            {
                Header = "Cargo postulado",
                Binding = new Binding("CargoPostulado"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 140
            });
            tabla.Columns.Add(new DataGridTextColumn
            {
                Header = "Estado postulación",
                Binding = new Binding("EstadoPostulacion"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star),
                MinWidth = 140
            });
            // The template ignores its arguments and returns a fresh CrearCeldaAcciones cell for
            // each realized row. The row's item reaches those controls through the inherited
            // DataContext.
            tabla.Columns.Add(new DataGridTemplateColumn
            {
                Header = "Acciones",
                Width = new DataGridLength(90),
                CellTemplate = new FuncDataTemplate<Ficha>((_, _) => CrearCeldaAcciones())
            });
            contenedorTabla.Children.Add(tabla);

            // The empty-state panel shares the container's single cell with the table and is drawn
            // above it because it is added later. "!Postulantes.Count" negates the count, so 0
            // shows the panel and any positive count hides it.
            var vacio = new StackPanel();
            vacio.Classes.Add("empty-state");
            vacio.Bind(Visual.IsVisibleProperty, new Binding("!Postulantes.Count"));
            vacio.Children.Add(new PathIcon { Data = BuscarGeometria("IconPersonasLista") });
            var mensajeVacio = new TextBlock();
            mensajeVacio.Bind(TextBlock.TextProperty, new Binding("MensajeVacio"));
            vacio.Children.Add(mensajeVacio);
            contenedorTabla.Children.Add(vacio);

            // Aviso de estado
            var aviso = new AvisoLinea();
            // With TwoWay binding, a change to TextoProperty made inside AvisoLinea flows back to
            // Mensaje.
            aviso.Bind(AvisoLinea.TextoProperty, new Binding("Mensaje") { Mode = BindingMode.TwoWay });
            aviso.Bind(AvisoLinea.EsErrorProperty, new Binding("MensajeEsError"));
            Grid.SetRow(aviso, 3);
            aviso.Margin = new Thickness(0, 8, 0, 0);
            aviso.FontSize = 12;
            // A null or empty Mensaje hides the notice, and the Auto row 3 then takes no space.
            aviso.Bind(Visual.IsVisibleProperty, new Binding("Mensaje") { Converter = StringConverters.IsNotNullOrEmpty });
            raiz.Children.Add(aviso);

            // This creates a fresh scope on this control holding only the table. Complete marks
            // the scope as finished, so any later Register on it is rejected.
            var ambito = new NameScope();
            ambito.Register("TablaPostulantes", tabla);
            NameScope.SetNameScope(this, ambito);
            ambito.Complete();
        }

        /// <summary>
        /// Builds one vertical stack of three text fields per experience entry. Numero builds both
        /// the labels and the paths, for example Empresa3, Cargo3 and Tiempo3 for 3. Columna places
        /// the stack in the parent grid.
        /// </summary>
        private static StackPanel ColumnaExperiencia(int numero, int columna, Thickness margen)
        {
            var panel = new StackPanel { Margin = margen, Spacing = 6 };
            Grid.SetColumn(panel, columna);
            panel.Children.Add(Campo("Empresa #" + numero, Texto("Empresa" + numero)));
            panel.Children.Add(Campo("Cargo #" + numero, Texto("Cargo" + numero)));
            panel.Children.Add(Campo("Tiempo #" + numero, Texto("Tiempo" + numero)));
            return panel;
        }

        /// <summary>
        /// Returns a section heading styled by the "grupo" class registered in ConstruirDiseno.
        /// </summary>
        private static TextBlock TituloGrupo(string texto)
        {
            var titulo = new TextBlock { Text = texto };
            titulo.Classes.Add("grupo");
            return titulo;
        }

        /// <summary>
        /// Stacks a small "mini" label above any editor. It returns a StackPanel so EnCelda or a
        /// parent stack can position it.
        /// </summary>
        private static StackPanel Campo(string etiqueta, Control editor)
        {
            var panel = new StackPanel();
            var texto = new TextBlock { Text = etiqueta };
            texto.Classes.Add("mini");
            panel.Children.Add(texto);
            panel.Children.Add(editor);
            return panel;
        }

        /// <summary>
        /// Sets the grid row and column on the given panel and returns that same panel, so calls
        /// can be nested. Any margin set earlier is overwritten.
        /// </summary>
        private static StackPanel EnCelda(StackPanel panel, int fila, int columna, Thickness margen)
        {
            Grid.SetRow(panel, fila);
            Grid.SetColumn(panel, columna);
            panel.Margin = margen;
            return panel;
        }

        /// <summary>
        /// Origen is the path of the item list and seleccion the path of the chosen item.
        /// SelectedItem binds two-way by default in Avalonia, so a pick is written back to that
        /// property.
        /// </summary>
        private static ComboBox Combo(string origen, string seleccion)
        {
            var combo = new ComboBox();
            combo.Classes.Add("filtro");
            combo.Bind(ItemsControl.ItemsSourceProperty, new Binding(origen));
            combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(seleccion));
            return combo;
        }

        /// <summary>
        /// TextBox.Text binds two-way by default, so typing updates the property at ruta.
        /// </summary>
        private static TextBox Texto(string ruta)
        {
            var caja = new TextBox();
            caja.Bind(TextBox.TextProperty, new Binding(ruta));
            return caja;
        }

        /// <summary>
        /// This is an instance method, unlike the other helpers, because BuscarGeometria searches
        /// this control's resources. The icon and label sit centered side by side, seven pixels
        /// apart.
        /// </summary>
        private Button BotonConIcono(string comando, string icono, string texto)
        {
            var boton = new Button();
            boton.Bind(Button.CommandProperty, new Binding(comando));
            var imagen = new PathIcon { Data = BuscarGeometria(icono) };
            imagen.Classes.Add("btn-icon");
            boton.Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 7,
                HorizontalAlignment = HorizontalAlignment.Center,
                Children = { imagen, new TextBlock { Text = texto } }
            };
            return boton;
        }

        /// <summary>
        /// The search walks this control's resource chain first. If the key is not there, for
        /// example while the view is not yet in a tree, it falls back to application resources. A
        /// value that is found but is not a Geometry yields null without trying the fallback, and a
        /// PathIcon with null data draws nothing.
        /// </summary>
        private Geometry? BuscarGeometria(string clave)
        {
            if (this.TryFindResource(clave, out var valor))
                return valor as Geometry;
            return Application.Current?.FindResource(clave) as Geometry;
        }
    }
}
