/*
 * Builds in code the control tree that draws one stage of a process path, bound against a stage
 * row as its DataContext. CrearFiguraEtapa stacks five grid rows beside a 40-wide side lane: the
 * incoming arrow, the stage box, the arrow into the quality check, the check itself, and the exit
 * with its insertion gap. The lane carries the "No" return line back up to the box. Nearly every
 * value comes from bindings on the row, but the insert button and drop zone read Arrastrando from
 * the enclosing view's DataContext. Interactive pieces hold the row in their Tag and are told
 * apart by style classes, and theme colors come through resource bindings.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProcesoView : UserControl
{
    /// <summary>
    /// Alpha is 0x00, so this brush is fully transparent. A non-null background makes a panel
    /// hit-testable over its whole area rather than only over its children, so pointer input
    /// anywhere on the box, the check grid or the gap reaches them.
    /// </summary>
    static readonly IBrush Transparente = new ImmutableSolidColorBrush(0x00FFFFFF);
    /// <summary>
    /// Opaque amber used for the document outline, the diamond outline and the ◆ mark. The
    /// diamond's fill reuses the same RGB with alpha 0x24, about 14% opacity.
    /// </summary>
    static readonly IBrush Ambar = new ImmutableSolidColorBrush(0xFFB25E00);

    // Figura de una etapa del camino: la flecha que llega, la caja con número, nombre,
    // máquina, tiempo y tareas, el control de calidad opcional con su retorno y el hueco
    // para insertar o soltar la etapa siguiente.
    static Control CrearFiguraEtapa()
    {
        // Column 0 (560 wide) holds the stage, and column 1 (40 wide) is the lane for the return
        // line. Every row is Auto, so when TieneControl is false and everything in rows 2 and 3 is
        // hidden, those rows shrink to zero height.
        var raiz = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("560,40"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
        };

        // Row 0 holds the arrow arriving from the previous stage.
        raiz.Children.Add(new FlechaIso { Height = 22, [Grid.RowProperty] = 0 });

        // Caja de la etapa
        var caja = new Panel { Classes = { "dd-fuente", "dd-destino" }, Background = Transparente, [Grid.RowProperty] = 1 };
        // The box's Tag becomes the row, so whatever reads it from this panel can tell which stage
        // it is.
        EnlazarFila(caja);

        // The shape kind and border color come from the row, while the fill follows the
        // FondoVentana resource. It is added first so it lies beneath the content in the Panel.
        var figura = new FiguraIso { Grosor = 2 };
        figura.Bind(FiguraIso.FiguraProperty, Enlace("Figura"));
        Recurso(figura, FiguraIso.RellenoProperty, "FondoVentana");
        figura.Bind(FiguraIso.TrazoProperty, Enlace("ColorBorde"));
        caja.Children.Add(figura);

        var contenido = new StackPanel { Spacing = 8 };
        // The inset is bound to the row's Margen rather than fixed, so the row decides where the
        // text sits inside the outline.
        contenido.Bind(Layoutable.MarginProperty, Enlace("Margen"));

        // The header columns hold, in order, the handle, the icon frame, the title (which takes
        // the leftover width) and the action buttons.
        var encabezado = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto") };
        // The handle only sets a SizeAll cursor and a tip. It has no handler or Tag of its own, so
        // pointer events on it bubble up to the box that holds the Tag.
        var asa = new TextBlock
        {
            Text = "⠿",
            FontSize = 15,
            Opacity = 0.45,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = new Cursor(StandardCursorType.SizeAll),
        };
        ToolTip.SetTip(asa, "Arrastra la etapa para cambiarla de lugar");
        encabezado.Children.Add(asa);

        var iconoEtapa = new PathIcon { Width = 15, Height = 15 };
        iconoEtapa.Bind(PathIcon.DataProperty, Enlace("Icono"));
        iconoEtapa.Bind(PathIcon.ForegroundProperty, Enlace("ColorIcono"));
        // The glyph, its color and the frame's background all come from the row.
        var marcoIcono = new Border { Width = 30, Height = 30, CornerRadius = new CornerRadius(8), Child = iconoEtapa, [Grid.ColumnProperty] = 1 };
        marcoIcono.Bind(Border.BackgroundProperty, Enlace("FondoIcono"));
        encabezado.Children.Add(marcoIcono);

        var numero = new Run();
        numero.Bind(Run.TextProperty, Enlace("Numero"));
        var nombre = new Run();
        nombre.Bind(Run.TextProperty, Enlace("Nombre"));
        // The title is built from inlines so the number and name bind separately; for example,
        // Numero "3" and Nombre "Corte" render as "3. Corte".
        var titulo = new TextBlock
        {
            FontSize = 15,
            FontWeight = FontWeight.Bold,
            Inlines = new InlineCollection { numero, new Run(". "), nombre },
        };
        // Column 2 is star-sized, but the button is left-aligned, so only the title itself is
        // clickable, not the empty space up to the actions.
        var botonPaso = new Button
        {
            Classes = { "plano", "pr-paso" },
            Margin = new Thickness(10, 0, 8, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(0),
            Content = titulo,
            [Grid.ColumnProperty] = 2,
        };
        EnlazarFila(botonPaso);
        ToolTip.SetTip(botonPaso, "Cambiar el nombre, la máquina y el tiempo");
        encabezado.Children.Add(botonPaso);

        var acciones = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, [Grid.ColumnProperty] = 3 };
        // Up is hidden on the first stage and down on the last through negated bindings, so
        // neither button is offered past an end.
        acciones.Children.Add(BotonChico("pr-subir", "▲", 10, "Subir", EnlaceNegado("EsPrimera")));
        acciones.Children.Add(BotonChico("pr-bajar", "▼", 10, "Bajar", EnlaceNegado("EsUltima")));
        // Passing null leaves the remove button visible on every stage.
        acciones.Children.Add(BotonChico("pr-quitar", "✕", 11, "Sacar de este camino", null));
        encabezado.Children.Add(acciones);
        contenido.Children.Add(encabezado);

        // Máquina o puesto y tiempo por unidad
        var fichaMaquina = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var textoMaquina = new TextBlock();
        textoMaquina.Bind(TextBlock.TextProperty, Enlace("MaquinaTexto"));
        // The foreground is converted from the row's SinMaquina flag, so a stage without a machine
        // shows its label in the converter's brush.
        textoMaquina.Bind(TextBlock.ForegroundProperty, new Binding("SinMaquina") { Converter = Converters.ErrorBrush });
        var botonMaquina = new Button
        {
            Classes = { "chico", "pr-paso" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { Icono("IconOpciones"), textoMaquina } },
        };
        EnlazarFila(botonMaquina);
        ToolTip.SetTip(botonMaquina, "Elegir o crear la máquina o puesto");
        fichaMaquina.Children.Add(botonMaquina);

        // TextBox.Text binds two-way by default in Avalonia, so typed minutes flow back into the
        // row's Tiempo.
        var tiempo = new TextBox { Classes = { "pr-tiempo" }, Width = 96, TextAlignment = TextAlignment.Right };
        EnlazarFila(tiempo);
        tiempo.Bind(TextBox.TextProperty, Enlace("Tiempo"));
        // While the box is empty, the suggested time shows only as placeholder text; it is not
        // written into Tiempo.
        tiempo.Bind(TextBox.PlaceholderTextProperty, Enlace("TiempoSugerido"));
        tiempo.Bind(ToolTip.TipProperty, Enlace("AyudaTiempo"));
        fichaMaquina.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 1,
            Children =
            {
                Icono("IconReloj"),
                tiempo,
                new TextBlock { Text = "min por unidad", Classes = { "label" }, VerticalAlignment = VerticalAlignment.Center },
            },
        });
        contenido.Children.Add(fichaMaquina);

        // Tareas de la etapa
        var tareas = new ItemsControl { ItemTemplate = new FuncDataTemplate<TareaEditRow>((_, _) => CrearFilaTarea()) };
        tareas.Bind(ItemsControl.ItemsSourceProperty, Enlace("Tareas"));
        contenido.Children.Add(tareas);

        // The text is two-way bound to NuevaTarea, and the Tag ties the box to its stage row.
        var nuevaTarea = new TextBox { Classes = { "pr-tarea" }, PlaceholderText = "+ Escribe una tarea y presiona Enter", FontSize = 12 };
        EnlazarFila(nuevaTarea);
        nuevaTarea.Bind(TextBox.TextProperty, Enlace("NuevaTarea"));
        contenido.Children.Add(nuevaTarea);

        // This button attaches no click handler of its own; its pr-control class and its Tag are
        // what identify it and its stage.
        var botonControl = new Button
        {
            Classes = { "chico", "pr-control" },
            HorizontalAlignment = HorizontalAlignment.Left,
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "◆", Foreground = Ambar },
                    new TextBlock { Text = "Agregar un control de calidad", FontSize = 12 },
                },
            },
        };
        EnlazarFila(botonControl);
        contenido.Children.Add(botonControl);

        caja.Children.Add(contenido);
        raiz.Children.Add(caja);

        // Control de calidad: documento de registro, decisión y retorno
        var flechaControl = new FlechaIso { Height = 22, [Grid.RowProperty] = 2 };
        // Row 2 holds the arrow into the quality check, shown only while the row has one.
        flechaControl.Bind(IsVisibleProperty, Enlace("TieneControl"));
        raiz.Children.Add(flechaControl);

        // The column widths match their contents: 168 for the document, 12 for the 12-long dashed
        // connector, 200 for the 200-wide diamond, and the rest for the return line. MinHeight 84
        // equals the diamond panel's height.
        var control = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("168,12,200,*"),
            MinHeight = 84,
            Classes = { "dd-destino" },
            Background = Transparente,
            [Grid.RowProperty] = 3,
        };
        EnlazarFila(control);
        control.Bind(IsVisibleProperty, Enlace("TieneControl"));

        // The document has a fixed kind and an amber outline, while its fill follows FondoVentana
        // like the stage box. The recorded items are drawn over it with a 16 bottom margin.
        var documento = new FiguraIso { Figura = "DOCUMENTO", Trazo = Ambar, Grosor = 1.3 };
        Recurso(documento, FiguraIso.RellenoProperty, "FondoVentana");
        var controles = new ItemsControl { ItemTemplate = new FuncDataTemplate<ControlEditRow>((_, _) => CrearFilaControl()) };
        controles.Bind(ItemsControl.ItemsSourceProperty, Enlace("Controles"));
        control.Children.Add(new Panel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                documento,
                new StackPanel
                {
                    Margin = new Thickness(9, 6, 9, 16),
                    Spacing = 3,
                    Children =
                    {
                        new TextBlock { Text = "Se registra", FontSize = 10, FontWeight = FontWeight.Bold, Classes = { "label" } },
                        controles,
                    },
                },
            },
        });

        // The line is 12 long, matching column 1's width, so the dashed stroke spans exactly the
        // gap between the document and the diamond.
        var conector = new Line
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(12, 0),
            StrokeThickness = 1.2,
            StrokeDashArray = new AvaloniaList<double> { 3, 2 },
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 1,
        };
        Recurso(conector, Shape.StrokeProperty, "TextoTenue");
        control.Children.Add(conector);

        control.Children.Add(new Panel
        {
            Width = 200,
            Height = 84,
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 2,
            Children =
            {
                new FiguraIso { Figura = "DECISION", Relleno = new ImmutableSolidColorBrush(0x24B25E00), Trazo = Ambar },
                new TextBlock
                {
                    Text = "¿Pasa el control?",
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        });

        // This 1.6-thick stroke is centered vertically and runs from the diamond to the right edge
        // of column 0, where the codo in the lane continues it.
        var retorno = new Border { Height = 1.6, VerticalAlignment = VerticalAlignment.Center, [Grid.ColumnProperty] = 3 };
        Recurso(retorno, Border.BackgroundProperty, "TextoTenue");
        control.Children.Add(retorno);

        // The bottom margin of 24 lifts the label above the centered return line rather than onto
        // it.
        var repite = new TextBlock
        {
            Text = "No → se repite",
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(8, 0, 0, 24),
            VerticalAlignment = VerticalAlignment.Center,
            [Grid.ColumnProperty] = 3,
        };
        Recurso(repite, TextBlock.ForegroundProperty, "TextoPeligro");
        control.Children.Add(repite);
        raiz.Children.Add(control);

        // Trazo del retorno por la columna derecha, de vuelta a la caja de la etapa
        var subida = new Border { BorderThickness = new Thickness(0, 1.6, 1.6, 0), Margin = new Thickness(0, 30, 20, 0) };
        Recurso(subida, Border.BorderBrushProperty, "TextoTenue");
        // A left-pointing triangle, 10 tall with its tip at x 0. The 25.8 top margin puts the tip
        // at 25.8 + 5 = 30.8, the center of the stroke that starts at 30, so it points into the
        // box's right edge.
        var punta = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 0,5 L 9,0 L 9,10 Z"),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(1, 25.8, 0, 0),
        };
        Recurso(punta, Shape.FillProperty, "TextoTenue");
        // Subida and punta share the row 1, column 1 cell and are hidden together with the check.
        var vuelta = new Grid { [Grid.RowProperty] = 1, [Grid.ColumnProperty] = 1, Children = { subida, punta } };
        vuelta.Bind(IsVisibleProperty, Enlace("TieneControl"));
        raiz.Children.Add(vuelta);

        // Row 2 of the lane uses only a right border, continuing the vertical stroke through the
        // arrow row with the same 20 right margin.
        var bajada = new Border
        {
            BorderThickness = new Thickness(0, 0, 1.6, 0),
            Margin = new Thickness(0, 0, 20, 0),
            [Grid.RowProperty] = 2,
            [Grid.ColumnProperty] = 1,
        };
        bajada.Bind(IsVisibleProperty, Enlace("TieneControl"));
        Recurso(bajada, Border.BorderBrushProperty, "TextoTenue");
        raiz.Children.Add(bajada);

        // The −0.8 bottom margin pushes the 1.6 bottom border half its thickness past the midline,
        // centering it where the vertically centered retorno line meets it.
        var codo = new Border { BorderThickness = new Thickness(0, 0, 1.6, 1.6), Margin = new Thickness(0, 0, 20, -0.8) };
        Recurso(codo, Border.BorderBrushProperty, "TextoTenue");
        // Two equal star rows split row 3 in half. Codo sits in the upper half by default, so its
        // right stroke runs from the top of row 3 down to the middle.
        var cierre = new Grid
        {
            RowDefinitions = new RowDefinitions("*,*"),
            [Grid.RowProperty] = 3,
            [Grid.ColumnProperty] = 1,
            Children = { codo },
        };
        cierre.Bind(IsVisibleProperty, Enlace("TieneControl"));
        raiz.Children.Add(cierre);

        // Salida hacia la etapa siguiente: flecha "Sí" o tramo recto, y el hueco de inserción
        var salidaSi = new FlechaIso { Height = 20, Etiqueta = "Sí", ColorEtiqueta = new ImmutableSolidColorBrush(0xFF107C10) };
        salidaSi.Bind(IsVisibleProperty, Enlace("TieneControl"));

        var tramo = new Border { Width = 1.6, Height = 10, HorizontalAlignment = HorizontalAlignment.Center };
        Recurso(tramo, Border.BackgroundProperty, "TextoTenue");
        tramo.Bind(IsVisibleProperty, EnlaceNegado("TieneControl"));

        var insertar = new Button
        {
            Classes = { "mas", "pr-insertar" },
            Content = new TextBlock { Text = "+", FontSize = 16, FontWeight = FontWeight.Bold },
        };
        EnlazarFila(insertar);
        ToolTip.SetTip(insertar, "Agregar una etapa aquí");
        // This binding reads Arrastrando from the view, not the row, so during a drag each figure
        // under the same view swaps its + button for the drop zone.
        insertar.Bind(IsVisibleProperty, EnlaceVista("Arrastrando", negado: true));

        var marcoZona = new Rectangle
        {
            RadiusX = 12,
            RadiusY = 12,
            StrokeDashArray = new AvaloniaList<double> { 4, 3 },
            StrokeThickness = 1.5,
        };
        Recurso(marcoZona, Shape.StrokeProperty, "TextoTenue");
        var zona = new Panel
        {
            Classes = { "zona" },
            Children =
            {
                marcoZona,
                new TextBlock
                {
                    Text = "Soltar aquí",
                    Classes = { "hint" },
                    FontSize = 11.5,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        // The zone uses the opposite binding to insertar, so the gap shows one or the other.
        zona.Bind(IsVisibleProperty, EnlaceVista("Arrastrando", negado: false));

        // The gap keeps its transparent background and its Tag whichever child is visible, so it
        // stays a hit target between this stage and the next.
        var hueco = new Panel { Classes = { "dd-destino", "dd-hueco" }, Background = Transparente, Children = { insertar, zona } };
        EnlazarFila(hueco);

        raiz.Children.Add(new StackPanel { Spacing = 0, [Grid.RowProperty] = 4, Children = { salidaSi, tramo, hueco } });

        return raiz;
    }

    /// <summary>
    /// Builds the header's small buttons: the class names the action, and the symbol and size set
    /// the glyph. When visible is given it drives IsVisible, and each button's Tag is the stage
    /// row.
    /// </summary>
    static Button BotonChico(string clase, string simbolo, double tamano, string ayuda, Binding? visible)
    {
        var boton = new Button
        {
            Classes = { "plano", "chico", clase },
            Content = new TextBlock { Text = simbolo, FontSize = tamano },
        };
        EnlazarFila(boton);
        if (visible != null) boton.Bind(IsVisibleProperty, visible);
        ToolTip.SetTip(boton, ayuda);
        return boton;
    }

    /// <summary>
    /// Makes a 12×12 icon whose geometry is a resource looked up by key.
    /// </summary>
    static PathIcon Icono(string clave)
    {
        var icono = new PathIcon { Width = 12, Height = 12 };
        Recurso(icono, PathIcon.DataProperty, clave);
        return icono;
    }

    // El Tag de cada control accionable lleva la fila de la etapa que representa.
    static void EnlazarFila(Control control) => control.Bind(Control.TagProperty, new Binding());

    /// <summary>
    /// A binding with no explicit source resolves against the control's DataContext, which inside
    /// this figure is the stage row.
    /// </summary>
    static Binding Enlace(string ruta) => new(ruta);

    /// <summary>
    /// Works like Enlace but inverts the bool; for example, EsPrimera true gives IsVisible false.
    /// </summary>
    static Binding EnlaceNegado(string ruta) => new(ruta) { Converter = BoolConverters.Not };

    /// <summary>
    /// Climbs to the nearest UserControl ancestor and reads its DataContext, reaching the view's
    /// data instead of the row. With negado false, the converter is null and the value passes
    /// through unchanged.
    /// </summary>
    static Binding EnlaceVista(string ruta, bool negado) => new("DataContext." + ruta)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        Converter = negado ? BoolConverters.Not : null,
    };

    /// <summary>
    /// Binds the property to the resource observable, which resolves the key from the control's
    /// place in the tree and pushes a new value when that resource changes, such as on a theme
    /// switch.
    /// </summary>
    static void Recurso(Control control, AvaloniaProperty propiedad, string clave) =>
        control.Bind(propiedad, control.GetResourceObservable(clave));
}
