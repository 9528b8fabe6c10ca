/*
 * Builds, entirely in code, the control tree for one reminder row. It is a bordered three-column
 * grid holding a completion button, a title, notes and details block, and action buttons, with an
 * indented list of subtask rows below it. Nearly every displayed value comes from a binding
 * against the row's DataContext, so the item must expose the named properties (Titulo, Editando,
 * Avance, Subtareas and others). Most buttons bind Tag to the whole item and carry style classes
 * but no handlers here. Editing controls show only while Editando is true, and read-only text
 * replaces them otherwise.
 */
using System.Text.Json;
using PrivoRix.Controls;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace PrivoRix.Views;

public partial class RecordatoriosView : UserControl
{
    /// <summary>
    /// FindResource returns null when the key is missing or the resource is not a Geometry. The
    /// PathIcon then draws nothing instead of throwing.
    /// </summary>
    private Geometry? BuscarIcono(string clave) => this.FindResource(clave) as Geometry;

    /// <summary>
    /// Each call returns a fresh, unbound tree and stores nothing on the view. It can therefore
    /// serve as a per-item template, with all values arriving later through the DataContext.
    /// </summary>
    private Control CrearFilaRecordatorio()
    {
        var fila = new StackPanel();

        var marco = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 7, 4, 7),
        };
        // A dynamic resource binding lets the bottom rule follow theme or resource changes instead
        // of keeping the brush found at build time.
        marco[!Border.BorderBrushProperty] = new DynamicResourceExtension("LineaSuave");
        fila.Children.Add(marco);

        // Auto,*,Auto gives the check button and the actions column their natural widths. The text
        // block takes all remaining width.
        var grilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10,
        };
        marco.Child = grilla;

        // Botón para terminar la tarea
        var botonTerminar = new Button
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 2, 0, 0),
        };
        botonTerminar.Classes.Add("rc-icono");
        botonTerminar.Classes.Add("rc-check");
        // A Binding with no path targets the DataContext itself, so the button's Tag holds the
        // reminder item rather than one of its properties.
        botonTerminar[!Control.TagProperty] = new Binding();
        ToolTip.SetTip(botonTerminar, "Terminar");
        grilla.Children.Add(botonTerminar);

        // A corner radius of 11 on a 21 by 21 box is at least half the side, which rounds the
        // border into a circle.
        var circulo = new Border
        {
            Width = 21,
            Height = 21,
            CornerRadius = new CornerRadius(11),
            BorderThickness = new Thickness(2),
        };
        circulo[!Border.BorderBrushProperty] = new Binding("ColorCheck");
        circulo[!Border.BackgroundProperty] = new Binding("FondoCheck");
        botonTerminar.Content = circulo;

        var iconoOk = new PathIcon
        {
            Data = BuscarIcono("IconOk"),
            Width = 11,
            Height = 11,
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
        };
        // The white check shows only while Terminado is true. The circle's own colours come from
        // ColorCheck and FondoCheck, so an unfinished task shows an empty ring.
        iconoOk[!Visual.IsVisibleProperty] = new Binding("Terminado");
        circulo.Child = iconoOk;

        // Título, notas y detalles
        var contenido = new StackPanel { Spacing = 2 };
        Grid.SetColumn(contenido, 1);
        // Binding opacity on the whole content panel dims the title, notes and detail chips
        // together rather than one by one.
        contenido[!Visual.OpacityProperty] = new Binding("OpacidadTexto");
        grilla.Children.Add(contenido);

        var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        contenido.Children.Add(cabecera);

        var prioridad = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 6, 0),
        };
        prioridad[!TextBlock.TextProperty] = new Binding("PrioridadTexto");
        prioridad[!Visual.IsVisibleProperty] = new Binding("TienePrioridad");
        prioridad[!TextBlock.ForegroundProperty] = new Binding("ColorPrioridad");
        cabecera.Children.Add(prioridad);

        var titulo = new TextBox { PlaceholderText = "Nueva tarea" };
        Grid.SetColumn(titulo, 1);
        titulo.Classes.Add("rc");
        titulo.Classes.Add("rc-titulo");
        titulo.Classes.Add("rc-texto");
        // With LostFocus, Titulo is written back once when the box loses focus, not on every
        // keystroke.
        titulo[!TextBox.TextProperty] = new Binding("Titulo") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
        // The leading ! negates the bound value, so the title is editable only while Editando is
        // true. The title box stays visible in both states.
        titulo[!TextBox.IsReadOnlyProperty] = new Binding("!Editando");
        titulo[!Control.TagProperty] = new Binding();
        cabecera.Children.Add(titulo);

        var notas = new TextBox { PlaceholderText = "Notas" };
        notas.Classes.Add("rc");
        notas.Classes.Add("rc-notas");
        notas.Classes.Add("rc-texto");
        // Notes use the same LostFocus write-back as the title. This box is shown only in editing
        // mode.
        notas[!TextBox.TextProperty] = new Binding("Notas") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus };
        notas[!Visual.IsVisibleProperty] = new Binding("Editando");
        notas[!Control.TagProperty] = new Binding();
        contenido.Children.Add(notas);

        var notasTexto = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.65,
        };
        notasTexto[!TextBlock.TextProperty] = new Binding("Notas");
        // The read-only notes appear only when both values are true: not editing and TieneNotas.
        // Together with the edit box above, the notes show at most one way at a time and vanish
        // when there are none.
        notasTexto[!Visual.IsVisibleProperty] = new MultiBinding
        {
            Converter = BoolConverters.And,
            Bindings =
            {
                new Binding("!Editando"),
                new Binding("TieneNotas"),
            },
        };
        contenido.Children.Add(notasTexto);

        var detalles = new WrapPanel();
        contenido.Children.Add(detalles);

        // The background is ARGB with alpha 0x33, about 20 percent opacity. It tints the badge
        // with the same colour the label uses at full opacity.
        var privado = new Border
        {
            Background = new ImmutableSolidColorBrush(0x338B6FD6),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 0, 6, 0),
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        privado[!Visual.IsVisibleProperty] = new Binding("EsPrivado");
        ToolTip.SetTip(privado, "Solo la ves tú");
        privado.Child = new TextBlock
        {
            Text = "Solo para mí",
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Foreground = new ImmutableSolidColorBrush(0xFF8B6FD6),
        };
        detalles.Children.Add(privado);

        var fecha = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        fecha[!TextBlock.TextProperty] = new Binding("FechaTexto");
        fecha[!Visual.IsVisibleProperty] = new Binding("TieneFecha");
        fecha[!TextBlock.ForegroundProperty] = new Binding("ColorFecha");
        detalles.Children.Add(fecha);

        var lista = new TextBlock
        {
            FontSize = 12,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        lista[!TextBlock.TextProperty] = new Binding("NombreLista");
        lista[!Visual.IsVisibleProperty] = new Binding("MostrarLista");
        // The nested path reads Pincel from the item's Lista object, so the list name takes that
        // list's brush as its text colour.
        lista[!TextBlock.ForegroundProperty] = new Binding("Lista.Pincel");
        detalles.Children.Add(lista);

        var obra = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The building icon and name sit in one panel, so hiding the panel via TieneObra hides
        // both together.
        obra[!Visual.IsVisibleProperty] = new Binding("TieneObra");
        obra.Children.Add(new PathIcon
        {
            Data = BuscarIcono("IconEdificio"),
            Width = 11,
            Height = 11,
            Opacity = 0.7,
        });
        var nombreObra = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.8,
        };
        nombreObra[!TextBlock.TextProperty] = new Binding("NombreObra");
        obra.Children.Add(nombreObra);
        detalles.Children.Add(obra);

        var cantidadSubtareas = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // StringFormat wraps the count. For example, CantidadSubtareas = 3 displays as "3
        // subtareas".
        cantidadSubtareas[!TextBlock.TextProperty] = new Binding("CantidadSubtareas") { StringFormat = "{0} subtareas" };
        cantidadSubtareas[!Visual.IsVisibleProperty] = new Binding("TieneSubtareas");
        detalles.Children.Add(cantidadSubtareas);

        var avance = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        // The slider and its percentage label appear only in editing mode.
        avance[!Visual.IsVisibleProperty] = new Binding("Editando");
        detalles.Children.Add(avance);

        // Snapping with TickFrequency 5 limits the value to 21 positions from 0 to 100. A drag
        // released near 37 settles on 35.
        var deslizador = new Slider
        {
            Minimum = 0,
            Maximum = 100,
            TickFrequency = 5,
            IsSnapToTickEnabled = true,
            Width = 200,
        };
        deslizador.Classes.Add("rc-avance");
        // Slider.Value binds two-way by default, so moving the slider writes the snapped value
        // back to Avance.
        deslizador[!Slider.ValueProperty] = new Binding("Avance");
        deslizador[!TemplatedControl.ForegroundProperty] = new Binding("ColorAvance");
        ToolTip.SetTip(deslizador, "Avance de la tarea (100 % = terminada)");
        avance.Children.Add(deslizador);

        var avanceTexto = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 36,
        };
        avanceTexto[!TextBlock.TextProperty] = new Binding("AvanceTexto");
        avanceTexto[!TextBlock.ForegroundProperty] = new Binding("ColorAvance");
        avance.Children.Add(avanceTexto);

        // The fixed width of 260 keeps the progress label and bar a stable size inside the
        // wrapping detail row.
        var progreso = new StackPanel
        {
            Spacing = 3,
            Width = 260,
        };
        progreso[!Visual.IsVisibleProperty] = new Binding("MostrarProgresoSubtareas");
        detalles.Children.Add(progreso);

        var progresoTexto = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.75,
        };
        progresoTexto[!TextBlock.TextProperty] = new Binding("ProgresoSubtareasTexto");
        progreso.Children.Add(progresoTexto);

        // Minimum stays at its default of 0 and Maximum is 100, so ProgresoSubtareas is read as a
        // percentage.
        var barra = new ProgressBar
        {
            Maximum = 100,
            Height = 5,
            MinHeight = 5,
            CornerRadius = new CornerRadius(3),
        };
        barra[!ProgressBar.ValueProperty] = new Binding("ProgresoSubtareas");
        // The bar uses the list's brush, matching the colour of the list name shown beside it.
        barra[!TemplatedControl.ForegroundProperty] = new Binding("Lista.Pincel");
        progreso.Children.Add(barra);

        // Acciones
        var acciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(acciones, 2);
        grilla.Children.Add(acciones);

        var botonAbrir = new Button
        {
            Content = new PathIcon
            {
                Data = BuscarIcono("IconEditar"),
                Width = 13,
                Height = 13,
            },
        };
        botonAbrir.Classes.Add("rc-icono");
        botonAbrir.Classes.Add("rc-abrir");
        botonAbrir[!Control.TagProperty] = new Binding();
        // PuedeAbrir is not tied to Editando, so the open button can show outside editing mode.
        botonAbrir[!Visual.IsVisibleProperty] = new Binding("PuedeAbrir");
        ToolTip.SetTip(botonAbrir, "Abrir para corregir (cuadrilla, día, personas, no cumplimiento…)");
        acciones.Children.Add(botonAbrir);

        var edicion = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
        };
        // Hiding this panel hides every edit action at once. The children's own visibility
        // bindings, such as PuedeAgregarSubtarea, only matter while Editando is true.
        edicion[!Visual.IsVisibleProperty] = new Binding("Editando");
        acciones.Children.Add(edicion);

        var selectorFecha = new SelectorFecha
        {
            Width = 150,
            Margin = new Thickness(0, 0, 4, 0),
        };
        // The date picker's value comes from the item's Fecha through SelectorFecha's own
        // dependency property.
        selectorFecha[!SelectorFecha.FechaProperty] = new Binding("Fecha");
        edicion.Children.Add(selectorFecha);

        var botonPrioridad = new Button();
        botonPrioridad.Classes.Add("rc-icono");
        botonPrioridad.Classes.Add("rc-prioridad");
        botonPrioridad[!Control.TagProperty] = new Binding();
        // Unlike the fixed tooltips elsewhere, this tooltip is bound, so its text can change with
        // the current priority.
        botonPrioridad[!ToolTip.TipProperty] = new Binding("PrioridadTooltip");
        var marcaPrioridad = new TextBlock
        {
            Text = "!!!",
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Width = 22,
            TextAlignment = TextAlignment.Center,
        };
        marcaPrioridad[!TextBlock.ForegroundProperty] = new Binding("ColorPrioridad");
        botonPrioridad.Content = marcaPrioridad;
        edicion.Children.Add(botonPrioridad);

        var botonBandera = new Button();
        botonBandera.Classes.Add("rc-icono");
        botonBandera.Classes.Add("rc-bandera");
        botonBandera[!Control.TagProperty] = new Binding();
        ToolTip.SetTip(botonBandera, "Marcar con bandera");
        var iconoBandera = new PathIcon
        {
            Data = BuscarIcono("IconEstrella"),
            Width = 15,
            Height = 15,
        };
        // Both colour and opacity of the star are bound, so the item can show the flag state by
        // tint, by fading, or both.
        iconoBandera[!TemplatedControl.ForegroundProperty] = new Binding("ColorBandera");
        iconoBandera[!Visual.OpacityProperty] = new Binding("OpacidadBandera");
        botonBandera.Content = iconoBandera;
        edicion.Children.Add(botonBandera);

        var botonSubtarea = new Button
        {
            Content = new PathIcon
            {
                Data = BuscarIcono("IconAgregarCirculo"),
                Width = 15,
                Height = 15,
            },
        };
        botonSubtarea.Classes.Add("rc-icono");
        botonSubtarea.Classes.Add("rc-sub");
        botonSubtarea[!Control.TagProperty] = new Binding();
        botonSubtarea[!Visual.IsVisibleProperty] = new Binding("PuedeAgregarSubtarea");
        ToolTip.SetTip(botonSubtarea, "Agregar una subtarea");
        edicion.Children.Add(botonSubtarea);

        var botonQuitar = new Button();
        botonQuitar.Classes.Add("rc-icono");
        botonQuitar.Classes.Add("rc-quitar");
        botonQuitar[!Control.TagProperty] = new Binding();
        ToolTip.SetTip(botonQuitar, "Quitar");
        var iconoQuitar = new PathIcon
        {
            Data = BuscarIcono("IconBasurero"),
            Width = 14,
            Height = 14,
        };
        // The delete icon takes the TextoPeligro brush dynamically, like the row border, so theme
        // changes reach it.
        iconoQuitar[!TemplatedControl.ForegroundProperty] = new DynamicResourceExtension("TextoPeligro");
        botonQuitar.Content = iconoQuitar;
        edicion.Children.Add(botonQuitar);

        // Subtareas
        var subtareas = new ItemsControl
        {
            Margin = new Thickness(34, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<ItemRecordatorio>((_, _) => CrearFilaSubtarea()),
        };
        subtareas[!ItemsControl.ItemsSourceProperty] = new Binding("Subtareas");
        // The subtask list is added to the outer panel, not inside the bordered grid, so nested
        // rows stack below the parent's bottom rule.
        fila.Children.Add(subtareas);

        // The caller receives the outer StackPanel: the bordered reminder first, then its
        // subtasks.
        return fila;
    }
}
