/*
 * Builds, entirely in code, the control for one calendar day cell, with its visible values bound
 * to properties of the cell's data context rather than set directly. The cell is a bordered
 * vertical stack: a day-number button, an item list that renders each card through
 * CrearTarjetaDia, and a button for cards that do not fit. Each call creates a new control tree,
 * and only theme resources are looked up from outside it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class TablerosView : UserControl
{
    /// <summary>
    /// Celda de un dia del calendario: numero del dia (resaltado si es hoy),
    /// las tarjetas de ese dia y el boton con las que no entran en la celda.
    /// </summary>
    private Control CrearCeldaCalendario()
    {
        // The fill has zero alpha, so it is invisible, but unlike a null background it still lets
        // the cell receive pointer hits. Drawing only the top and right edges avoids doubled lines
        // where neighbouring cells meet, and ClipToBounds cuts off cards that overflow the cell.
        var celda = new Border
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0, 1, 1, 0),
            Padding = new Thickness(4, 3, 4, 3),
            ClipToBounds = true
        };
        celda.Classes.Add("cal-celda");
        // An empty Binding makes Tag the data context object itself, so code handling the cell can
        // read which day it belongs to.
        celda.Bind(Control.TagProperty, new Binding());
        // Bound as a resource observable rather than read once, so the border colour follows theme
        // changes.
        celda.Bind(Border.BorderBrushProperty, celda.GetResourceObservable("LineaSuave"));
        celda.Bind(Visual.OpacityProperty, new Binding("Opacidad"));

        var contenido = new StackPanel { Spacing = 2 };
        celda.Child = contenido;

        // Boton con el numero del dia
        var botonDia = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0)
        };
        botonDia.Classes.Add("cal-dia");
        botonDia.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(botonDia, "Ver este día");

        // MinWidth equals Height and the corner radius below is half of 24, so a one-digit day
        // gets a circle while wider text stretches it into a pill.
        var marco = new Panel { MinWidth = 24, Height = 24 };
        botonDia.Content = marco;

        var circuloHoy = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new ImmutableSolidColorBrush(0xFFE5484Du)
        };
        circuloHoy.Bind(Visual.IsVisibleProperty, new Binding("EsHoy"));
        // Added before the text so the circle is drawn behind the number.
        marco.Children.Add(circuloHoy);

        var textoDia = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0)
        };
        textoDia.Bind(TextBlock.TextProperty, new Binding("Dia"));
        textoDia.Bind(TextBlock.ForegroundProperty, textoDia.GetResourceObservable("TextoPrincipal"));
        // Toggles the hoy style class while EsHoy is true, leaving the highlighted text colour to
        // styles.
        textoDia.BindClass("hoy", new Binding("EsHoy"), null);
        marco.Children.Add(textoDia);

        contenido.Children.Add(botonDia);

        // Tarjetas del dia
        var tarjetas = new ItemsControl
        {
            ItemTemplate = new FuncDataTemplate<TarjetaTablero>((_, _) => CrearTarjetaDia())
        };
        tarjetas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tarjetas"));
        contenido.Children.Add(tarjetas);

        // Boton "mas" con las tarjetas que no entran
        var botonMas = new Button
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFFu),
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4, 0, 4, 0)
        };
        botonMas.Classes.Add("cal-dia");
        botonMas.Bind(Control.TagProperty, new Binding());
        // Reuses the cal-dia class and carries the day object in Tag, like the day button.
        botonMas.Bind(Visual.IsVisibleProperty, new Binding("HayMas"));

        var textoMas = new TextBlock
        {
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.7
        };
        textoMas.Bind(TextBlock.TextProperty, new Binding("TextoMas"));
        botonMas.Content = textoMas;

        contenido.Children.Add(botonMas);

        return celda;
    }
}
