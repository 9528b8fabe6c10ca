/*
 * Builds the audit screen in code. The page has a header with a year selector and a plan button,
 * five indicator cards, the audit table with an empty-state message, and a status line. An overlay
 * editor with three tabs appears when FichaAbierta is true. Controls bind by path to the
 * DataContext, which holds all state and commands. The name scope is set and completed last.
 */
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Controls;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;
public partial class AuditoriasView : UserControl
{
    /// <summary>
    /// Assigned in InitializeComponent, so it is null until that runs.
    /// </summary>
    internal DataGrid TablaAud = null!;

    /// <summary>
    /// The overlay panel is added to raiz after principal, so it draws on top of the page.
    /// </summary>
    private void InitializeComponent()
    {
        var ambito = new NameScope();

        var raiz = new Panel();
        Content = raiz;

        var principal = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto"),
            Margin = new Thickness(18)
        };
        raiz.Children.Add(principal);

        var cabecera = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto"),
            Margin = new Thickness(2, 0, 2, 10)
        };
        principal.Children.Add(cabecera);

        cabecera.Children.Add(new EncabezadoIndustria
        {
            Clave = "Auditorías internas",
            Icono = "IconLibroOk",
            Descripcion = "El programa del año, la lista de chequeo de cada auditoría (ISO 9001, BPM, HACCP, 5S o seguridad) y sus hallazgos, que pasan a no conformidades con su plan de acción.",
            Margin = new Thickness(0)
        });

        var anios = new ComboBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            MinWidth = 100
        };
        Grid.SetColumn(anios, 1);
        anios.Bind(ItemsControl.ItemsSourceProperty, new Binding("Anios"));
        anios.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Anio"));
        cabecera.Children.Add(anios);

        var planificar = new Button { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(planificar, 2);
        planificar.Classes.Add("verde");
        planificar.Bind(Button.CommandProperty, new Binding("PlanificarCommand"));
        var contenidoPlanificar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
        var iconoAgregar = new PathIcon();
        iconoAgregar.Classes.Add("btn-icon");
        if (Application.Current != null && Application.Current.TryGetResource("IconAgregar", null, out var recurso))
            iconoAgregar.Data = recurso as Geometry;
        contenidoPlanificar.Children.Add(iconoAgregar);
        contenidoPlanificar.Children.Add(new TextBlock { Text = "Planificar auditoría" });
        planificar.Content = contenidoPlanificar;
        cabecera.Children.Add(planificar);

        var indicadores = new UniformGrid { Columns = 5, Margin = new Thickness(0, 0, 0, 10) };
        Grid.SetRow(indicadores, 1);
        indicadores.Children.Add(Tarjeta(Numero("En el programa", "KpiProgramadas", "IconCalendario", "#2E86C1", null), true));
        indicadores.Children.Add(Tarjeta(Numero("Realizadas", "KpiRealizadas", "IconOk", "#27AE60", "TextoExito"), true));
        indicadores.Children.Add(Tarjeta(Numero("Atrasadas", "KpiAtrasadas", "IconReloj", "#D13438", "TextoPeligro"), true));
        indicadores.Children.Add(Tarjeta(Numero("Hallazgos abiertos", "KpiHallazgos", "IconAlerta", "#C77700", "TextoAdvertencia"), true));
        indicadores.Children.Add(Tarjeta(Numero("Cumplimiento promedio", "KpiCumplimiento", "IconVelocimetro", "#27AE60", null), false));
        principal.Children.Add(indicadores);

        var consejo = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(2, 0, 2, 8),
            Text = "Lo ideal: cada proceso auditado al menos una vez al año, por alguien que no trabaje en él. Al responder, Torrenex muestra lo que sabe de cada punto (instrumentos vencidos, proveedores clase C, no conformidades viejas…) para que el auditor lo verifique."
        };
        Grid.SetRow(consejo, 2);
        consejo.Classes.Add("hint");
        principal.Children.Add(consejo);

        var marcoTabla = new Border { Padding = new Thickness(4) };
        Grid.SetRow(marcoTabla, 3);
        marcoTabla.Classes.Add("card");
        var panelTabla = new Panel();
        marcoTabla.Child = panelTabla;

        TablaAud = new DataGrid
        {
            Name = "TablaAud",
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        ambito.Register("TablaAud", TablaAud);
        TablaAud.Bind(DataGrid.ItemsSourceProperty, new Binding("Auditorias"));
        TablaAud.Columns.Add(ColumnaTexto("N°", "Numero", DataGridLength.Auto, 60));
        TablaAud.Columns.Add(ColumnaTexto("Fecha", "Fecha", DataGridLength.Auto, 100));
        TablaAud.Columns.Add(ColumnaTexto("Tipo", "Tipo", DataGridLength.Auto, 200));
        TablaAud.Columns.Add(ColumnaTexto("Qué se audita", "Titulo", new DataGridLength(1, DataGridLengthUnitType.Star), 220));
        TablaAud.Columns.Add(ColumnaTexto("FAuditor", "Auditor", DataGridLength.Auto, 140));
        TablaAud.Columns.Add(ColumnaPlantilla("Estado",
            new FuncDataTemplate<AuditoriaRow>((_, _) => new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Estado")
            }), 200));
        TablaAud.Columns.Add(ColumnaPlantilla("Cumplimiento",
            new FuncDataTemplate<AuditoriaRow>((_, _) => new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Cumplimiento")
            }), 110));
        TablaAud.Columns.Add(ColumnaTexto("Hallazgos", "Hallazgos", DataGridLength.Auto, 130));
        TablaAud.Columns.Add(ColumnaPlantilla("",
            new FuncDataTemplate<AuditoriaRow>((_, _) => BotonAbrir()), null));
        panelTabla.Children.Add(TablaAud);

        var sinAuditorias = new TextBlock
        {
            Text = "No hay auditorías en el programa de este año. Toca «Planificar auditoría».",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        sinAuditorias.Bind(IsVisibleProperty, new Binding("SinAuditorias"));
        sinAuditorias.Classes.Add("label");
        panelTabla.Children.Add(sinAuditorias);
        principal.Children.Add(marcoTabla);

        var aviso = new AvisoLinea { Margin = new Thickness(2, 8, 2, 0), FontSize = 12 };
        aviso.Bind(AvisoLinea.TextoProperty, new Binding("Estado") { Mode = BindingMode.TwoWay });
        aviso.Bind(AvisoLinea.EsErrorProperty, new Binding("EstadoEsError"));
        Grid.SetRow(aviso, 4);
        principal.Children.Add(aviso);

        var capa = new Panel();
        capa.Bind(IsVisibleProperty, new Binding("FichaAbierta"));
        raiz.Children.Add(capa);
        capa.Children.Add(new Border { Background = new ImmutableSolidColorBrush(0x66000000) });

        var editor = new Border
        {
            Width = 1040,
            Height = 760,
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        editor.Classes.Add("card");
        editor.Classes.Add("elevated");
        capa.Children.Add(editor);

        var cuerpo = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,*,Auto,Auto") };
        editor.Child = cuerpo;

        var barraTitulo = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var titulo = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        titulo.Classes.Add("section-title");
        titulo.Bind(TextBlock.TextProperty, new Binding("FichaTitulo"));
        barraTitulo.Children.Add(titulo);
        var cerrarX = new Button { Content = new TextBlock { Text = "✕", FontSize = 15 } };
        Grid.SetColumn(cerrarX, 1);
        cerrarX.Classes.Add("plano");
        cerrarX.Bind(Button.CommandProperty, new Binding("CerrarFichaCommand"));
        barraTitulo.Children.Add(cerrarX);
        cuerpo.Children.Add(barraTitulo);

        var avisoEditor = new TextBlock { Margin = new Thickness(0, 4, 0, 6) };
        Grid.SetRow(avisoEditor, 1);
        avisoEditor.Classes.Add("hint");
        avisoEditor.Bind(TextBlock.TextProperty, new Binding("FResumen"));
        avisoEditor.Bind(IsVisibleProperty, new Binding("FResumen.Length"));
        cuerpo.Children.Add(avisoEditor);

        var pestanas = new TabControl();
        Grid.SetRow(pestanas, 2);
        pestanas.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("FichaPestania"));
        cuerpo.Children.Add(pestanas);

        var tabDatos = new TabItem { Header = "Datos" };
        var datos = new StackPanel
        {
            Spacing = 10,
            Margin = new Thickness(0, 8, 0, 0),
            MaxWidth = 760,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        tabDatos.Content = datos;

        var filaTipo = new Grid { ColumnDefinitions = new ColumnDefinitions("300,10,*") };
        var tipo = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        tipo.Bind(ItemsControl.ItemsSourceProperty, new Binding("TiposL"));
        tipo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("FTipo"));
        tipo.DisplayMemberBinding = new Binding("Nombre");
        tipo.Bind(IsEnabledProperty, new Binding("!Existe"));
        filaTipo.Children.Add(Campo("Tipo", tipo, 0));
        filaTipo.Children.Add(Campo("Qué se audita", Texto("FTitulo", "Sistema de calidad · producción y bodega"), 2));
        datos.Children.Add(filaTipo);

        var filaArea = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,160") };
        filaArea.Children.Add(Campo("Área o proceso", Texto("FArea", "Panadería, bodega, despacho…"), 0));
        var fecha = new SelectorFecha();
        fecha.Bind(SelectorFecha.FechaProperty, new Binding("FFecha"));
        filaArea.Children.Add(Campo("Fecha", fecha, 2));
        datos.Children.Add(filaArea);

        var filaPersonas = new Grid { ColumnDefinitions = new ColumnDefinitions("*,10,*") };
        filaPersonas.Children.Add(Campo("Auditor", Texto("FAuditor", "Quién audita (de otra área)"), 0));
        filaPersonas.Children.Add(Campo("Auditados", Texto("FAuditados", "Jefe del área y quienes participan"), 2));
        datos.Children.Add(filaPersonas);

        var guardarDatos = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new TextBlock { Text = "Guardar datos" }
        };
        guardarDatos.Classes.Add("verde");
        guardarDatos.Bind(Button.CommandProperty, new Binding("GuardarDatosCommand"));
        guardarDatos.Bind(IsVisibleProperty, new Binding("Editable"));
        datos.Children.Add(guardarDatos);
        pestanas.Items.Add(tabDatos);

        var tabChequeo = new TabItem { Header = "Lista de chequeo" };
        tabChequeo.Bind(IsEnabledProperty, new Binding("Existe"));
        var chequeo = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        tabChequeo.Content = chequeo;
        var preguntas = new ItemsControl();
        preguntas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Chequeo"));
        preguntas.ItemTemplate = new FuncDataTemplate<ChequeoRow>((_, _) => FilaChequeo());
        chequeo.Children.Add(new ScrollViewer { Content = preguntas });

        var nuevaPregunta = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("140,10,*,10,Auto"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        Grid.SetRow(nuevaPregunta, 1);
        nuevaPregunta.Bind(IsVisibleProperty, new Binding("Editable"));
        nuevaPregunta.Children.Add(Texto("NuevoRequisito", "Requisito"));
        var textoPregunta = Texto("NuevaPregunta", "Agregar una pregunta propia");
        Grid.SetColumn(textoPregunta, 2);
        nuevaPregunta.Children.Add(textoPregunta);
        var agregar = new Button { Content = new TextBlock { Text = "Agregar" } };
        Grid.SetColumn(agregar, 4);
        agregar.Bind(Button.CommandProperty, new Binding("AgregarPreguntaCommand"));
        nuevaPregunta.Children.Add(agregar);
        chequeo.Children.Add(nuevaPregunta);
        pestanas.Items.Add(tabChequeo);

        var tabConclusion = new TabItem { Header = "Conclusión y hallazgos" };
        tabConclusion.Bind(IsEnabledProperty, new Binding("Existe"));
        var conclusion = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,*"),
            Margin = new Thickness(0, 8, 0, 0)
        };
        tabConclusion.Content = conclusion;

        var textoConclusion = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 80
        };
        textoConclusion.Bind(TextBox.TextProperty, new Binding("FConclusion"));
        textoConclusion.Bind(TextBox.IsReadOnlyProperty, new Binding("!Editable"));
        conclusion.Children.Add(Campo("Conclusión (fortalezas, debilidades y si el sistema es eficaz)", textoConclusion, 0));

        var explicacion = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 8),
            Text = "Al terminar, cada «no cumple» pasa a Calidad → No conformidades con su evidencia, para analizar la causa raíz y hacer su plan de acción. La auditoría se cierra cuando todas estén cerradas."
        };
        Grid.SetRow(explicacion, 1);
        explicacion.Classes.Add("hint");
        conclusion.Children.Add(explicacion);

        var marcoHallazgos = new Border { Padding = new Thickness(4) };
        Grid.SetRow(marcoHallazgos, 2);
        marcoHallazgos.Classes.Add("card");
        var hallazgos = new DataGrid
        {
            IsReadOnly = true,
            GridLinesVisibility = DataGridGridLinesVisibility.All,
            Background = Brushes.Transparent
        };
        hallazgos.Bind(DataGrid.ItemsSourceProperty, new Binding("Hallazgos"));
        hallazgos.Columns.Add(ColumnaTexto("Requisito", "Requisito", DataGridLength.Auto, 100));
        hallazgos.Columns.Add(ColumnaTexto("Hallazgo", "Pregunta", new DataGridLength(1, DataGridLengthUnitType.Star), 200));
        hallazgos.Columns.Add(ColumnaTexto("Gravedad", "Gravedad", DataGridLength.Auto, 85));
        hallazgos.Columns.Add(ColumnaTexto("Evidencia", "Evidencia", new DataGridLength(1, DataGridLengthUnitType.Star), 200));
        hallazgos.Columns.Add(ColumnaPlantilla("No conformidad",
            new FuncDataTemplate<HallazgoRow>((_, _) => new TextBlock
            {
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.TextProperty] = new Binding("Estado")
            }), 190));
        marcoHallazgos.Child = hallazgos;
        conclusion.Children.Add(marcoHallazgos);
        pestanas.Items.Add(tabConclusion);

        var errorEditor = new AvisoLinea
        {
            EsError = true,
            Margin = new Thickness(0, 8, 0, 0),
            FontWeight = FontWeight.SemiBold
        };
        errorEditor.Bind(AvisoLinea.TextoProperty, new Binding("FError") { Mode = BindingMode.TwoWay });
        Grid.SetRow(errorEditor, 3);
        cuerpo.Children.Add(errorEditor);

        var botones = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto,Auto,Auto"),
            Margin = new Thickness(0, 10, 0, 0)
        };
        Grid.SetRow(botones, 4);

        var eliminar = new Button { Margin = new Thickness(0, 0, 8, 0), Content = new TextBlock { Text = "Eliminar" } };
        eliminar.Classes.Add("rojo");
        eliminar.Bind(Button.CommandProperty, new Binding("EliminarCommand"));
        eliminar.Bind(IsVisibleProperty, new Binding("PuedeEliminar"));
        botones.Children.Add(eliminar);

        var informe = new Button { Content = new TextBlock { Text = "Informe PDF" } };
        Grid.SetColumn(informe, 1);
        informe.Bind(Button.CommandProperty, new Binding("InformeCommand"));
        informe.Bind(IsVisibleProperty, new Binding("Existe"));
        botones.Children.Add(informe);

        var cerrarVentana = new Button { Margin = new Thickness(0, 0, 8, 0), Content = new TextBlock { Text = "Cerrar ventana" } };
        Grid.SetColumn(cerrarVentana, 3);
        cerrarVentana.Bind(Button.CommandProperty, new Binding("CerrarFichaCommand"));
        botones.Children.Add(cerrarVentana);

        var guardar = new Button { Margin = new Thickness(0, 0, 8, 0), Content = new TextBlock { Text = "Guardar" } };
        Grid.SetColumn(guardar, 4);
        guardar.Classes.Add("azul");
        guardar.Bind(Button.CommandProperty, new Binding("GuardarCommand"));
        guardar.Bind(IsVisibleProperty, new Binding("PuedeTerminar"));
        botones.Children.Add(guardar);

        var terminar = new Button { Margin = new Thickness(0, 0, 8, 0), Content = new TextBlock { Text = "Terminar auditoría" } };
        Grid.SetColumn(terminar, 5);
        terminar.Classes.Add("verde");
        terminar.Bind(Button.CommandProperty, new Binding("TerminarCommand"));
        terminar.Bind(IsVisibleProperty, new Binding("PuedeTerminar"));
        botones.Children.Add(terminar);

        var cerrarAuditoria = new Button { Content = new TextBlock { Text = "Cerrar auditoría" } };
        Grid.SetColumn(cerrarAuditoria, 6);
        cerrarAuditoria.Classes.Add("verde");
        cerrarAuditoria.Bind(Button.CommandProperty, new Binding("CerrarCommand"));
        cerrarAuditoria.Bind(IsVisibleProperty, new Binding("PuedeCerrar"));
        botones.Children.Add(cerrarAuditoria);
        cuerpo.Children.Add(botones);

        NameScope.SetNameScope(this, ambito);
        ambito.Complete();
    }

    /// <summary>
    /// Only the fifth card passes false, so no gap trails the row.
    /// </summary>
    private static Border Tarjeta(Control hijo, bool conMargen)
    {
        var tarjeta = new Border { Padding = new Thickness(14, 10, 14, 10), Child = hijo };
        if (conMargen)
            tarjeta.Margin = new Thickness(0, 0, 10, 0);
        tarjeta.Classes.Add("card");
        return tarjeta;
    }

    private static NumeroIndustria Numero(string titulo, string ruta, string icono, string color, string? pincel)
    {
        var numero = new NumeroIndustria { Titulo = titulo };
        numero.Bind(NumeroIndustria.ValorProperty, new Binding(ruta));
        numero.Icono = icono;
        numero.Color = color;
        // With a null pincel the value keeps its default brush; otherwise the brush follows the
        // named resource.
        if (pincel != null)
            numero.Bind(NumeroIndustria.ValorBrushProperty, numero.GetResourceObservable(pincel));
        return numero;
    }

    /// <summary>
    /// The column is set on the wrapper, so callers pass 0 or 2 to skip the 10-pixel gap column.
    /// </summary>
    private static StackPanel Campo(string etiqueta, Control control, int columna)
    {
        var campo = new StackPanel { Spacing = 4 };
        Grid.SetColumn(campo, columna);
        var titulo = new TextBlock { Text = etiqueta };
        titulo.Classes.Add("label");
        campo.Children.Add(titulo);
        campo.Children.Add(control);
        return campo;
    }

    private static TextBox Texto(string ruta, string marca)
    {
        var texto = new TextBox { PlaceholderText = marca };
        texto.Bind(TextBox.TextProperty, new Binding(ruta));
        return texto;
    }

    private static DataGridTextColumn ColumnaTexto(string encabezado, string ruta, DataGridLength ancho, double minimo)
    {
        return new DataGridTextColumn
        {
            Header = encabezado,
            Binding = new Binding(ruta),
            Width = ancho,
            MinWidth = minimo
        };
    }

    private static DataGridTemplateColumn ColumnaPlantilla(string encabezado, IDataTemplate plantilla, double? minimo)
    {
        var columna = new DataGridTemplateColumn
        {
            Header = encabezado,
            Width = DataGridLength.Auto,
            CellTemplate = plantilla
        };
        // Null leaves the default minimum width; only the button column passes it.
        if (minimo.HasValue)
            columna.MinWidth = minimo.Value;
        return columna;
    }
}
