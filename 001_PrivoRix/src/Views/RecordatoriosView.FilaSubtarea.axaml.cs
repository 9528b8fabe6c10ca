/*
 * Builds one subtask row entirely in code. A completion circle sits on the left, the editable
 * title and notes with an optional date line sit in the middle, and a date picker, priority button
 * and remove button sit on the right. Each value comes from bindings against the row's
 * DataContext, so one construction works for any subtask item. Theme brushes and icon geometry are
 * read as resource observables rather than fixed values.
 */
namespace PrivoRix.Views;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;

public partial class RecordatoriosView : UserControl
{
    private const string PlaceholderTitulo = "Subtarea";
    private const string PlaceholderNotas = "Notas";

    /// <summary>
    /// Returns the outer Border as the root. The grid's Auto,*,Auto columns let the check and
    /// action buttons size to their content, while the text stack takes whatever width is left.
    /// </summary>
    private static Control CrearFilaSubtarea()
    {
        var fila = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 6, 4, 6)
        };
        // The bottom border brush follows the "LineaSuave" resource, so it updates once the
        // resource resolves or changes.
        fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("LineaSuave"));

        var rejilla = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            ColumnSpacing = 10
        };
        fila.Child = rejilla;

        var botonCheck = new Button
        {
            Classes = { "rc-icono", "rc-check" },
            Padding = new Thickness(0),
            Margin = new Thickness(0, 2, 0, 0)
        };
        // A Binding with no path binds to the DataContext itself, so the button's Tag holds the
        // subtask item. The same pattern repeats on the text boxes and the other buttons.
        botonCheck.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(botonCheck, "Terminar");

        // A corner radius of 9 is half of the 18-pixel size, which makes the border a full circle.
        var circulo = new Border
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(2)
        };
        circulo.Bind(Border.BorderBrushProperty, new Binding("ColorCheckBorde"));
        circulo.Bind(Border.BackgroundProperty, new Binding("ColorCheckFondo"));

        var iconoOk = new PathIcon
        {
            Width = 9,
            Height = 9,
            Foreground = Brushes.White
        };
        iconoOk.Bind(PathIcon.DataProperty, iconoOk.GetResourceObservable("IconOk"));
        // The tick is shown only while Completada is true, so an unfinished subtask shows an empty
        // circle.
        iconoOk.Bind(Visual.IsVisibleProperty, new Binding("Completada"));
        circulo.Child = iconoOk;
        botonCheck.Content = circulo;
        rejilla.Children.Add(botonCheck);

        var textos = new StackPanel { Spacing = 1 };
        Grid.SetColumn(textos, 1);
        // Binding Opacity on the stack fades the title, notes and date together.
        textos.Bind(Visual.OpacityProperty, new Binding("Opacidad"));

        var titulo = new TextBox
        {
            Classes = { "rc", "rc-titulo", "rc-texto" },
            PlaceholderText = PlaceholderTitulo,
            FontSize = 13
        };
        // LostFocus writes the title back only when the box loses focus, not on every keystroke.
        titulo.Bind(TextBox.TextProperty, new Binding("Titulo") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
        titulo.Bind(Control.TagProperty, new Binding());
        textos.Children.Add(titulo);

        var notas = new TextBox
        {
            Classes = { "rc", "rc-notas", "rc-texto" },
            PlaceholderText = PlaceholderNotas
        };
        notas.Bind(TextBox.TextProperty, new Binding("Notas") { UpdateSourceTrigger = UpdateSourceTrigger.LostFocus });
        notas.Bind(Control.TagProperty, new Binding());
        textos.Children.Add(notas);

        var fechaTexto = new TextBlock { FontSize = 12 };
        fechaTexto.Bind(TextBlock.TextProperty, new Binding("FechaTexto"));
        // When TieneFecha is false the date line is hidden, and the StackPanel gives it no space.
        fechaTexto.Bind(Visual.IsVisibleProperty, new Binding("TieneFecha"));
        fechaTexto.Bind(TextBlock.ForegroundProperty, new Binding("ColorFecha"));
        textos.Children.Add(fechaTexto);
        rejilla.Children.Add(textos);

        var acciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(acciones, 2);

        var selectorFecha = new SelectorFecha
        {
            Width = 150,
            Margin = new Thickness(0, 0, 4, 0)
        };
        selectorFecha.Bind(SelectorFecha.FechaProperty, new Binding("Fecha"));
        acciones.Children.Add(selectorFecha);

        var botonPrioridad = new Button
        {
            Classes = { "rc-icono", "rc-prioridad" }
        };
        botonPrioridad.Bind(Control.TagProperty, new Binding());
        // Unlike the fixed "Terminar" and "Quitar" tips, this tooltip text comes from the item's
        // PrioridadTexto.
        botonPrioridad.Bind(ToolTip.TipProperty, new Binding("PrioridadTexto"));

        var marcaPrioridad = new TextBlock
        {
            Text = "!!!",
            FontWeight = FontWeight.Bold,
            FontSize = 13,
            Width = 22,
            TextAlignment = TextAlignment.Center
        };
        marcaPrioridad.Bind(TextBlock.ForegroundProperty, new Binding("ColorPrioridad"));
        botonPrioridad.Content = marcaPrioridad;
        acciones.Children.Add(botonPrioridad);

        var botonQuitar = new Button
        {
            Classes = { "rc-icono", "rc-quitar" }
        };
        botonQuitar.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(botonQuitar, "Quitar");

        var iconoBasurero = new PathIcon
        {
            Width = 14,
            Height = 14
        };
        iconoBasurero.Bind(PathIcon.DataProperty, iconoBasurero.GetResourceObservable("IconBasurero"));
        // The icon colour comes from the "TextoPeligro" resource rather than from a fixed brush.
        iconoBasurero.Bind(TemplatedControl.ForegroundProperty, iconoBasurero.GetResourceObservable("TextoPeligro"));
        botonQuitar.Content = iconoBasurero;
        acciones.Children.Add(botonQuitar);
        rejilla.Children.Add(acciones);

        return fila;
    }
}
