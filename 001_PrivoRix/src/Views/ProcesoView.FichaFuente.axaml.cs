/*
 * Completes drags within the process view, moves keyboard focus to step and quantity text boxes,
 * and builds the draggable source chip in code. Drop targets and text boxes are found by walking
 * the view's visual descendants and matching a style class plus the control's Tag, so templates
 * must set both for these lookups to succeed. The chip binds its Tag to its own data item, which
 * exposes that item on the control.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ProcesoView : UserControl
{
    // Al soltar, el destino es la columna visible más chica que contiene el puntero.
    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // With no source control recorded for the drag, the release is ignored.
        if (_fuenteCtl is null) return;
        var pos = e.GetPosition(this);
        // Nested candidates can all contain the pointer; ordering by area picks the innermost, so
        // a 100x40 column (4000) beats a 300x200 panel (60000). Candidates without a rectangle or
        // failing DentroDeSuVista are discarded.
        var destino = this.GetVisualDescendants().OfType<Avalonia.Controls.Control>()
            .Where(c => c.Classes.Contains("dd-destino") && c.IsEffectivelyVisible && c != _fuenteCtl)
            .Select(c => (c, r: RectEn(c)))
            .Where(x => x.r is { } r0 && r0.Contains(pos) && DentroDeSuVista(x.c, pos))
            .OrderBy(x => x.r!.Value.Width * x.r!.Value.Height).FirstOrDefault();
        // With no candidate, FirstOrDefault yields a default tuple whose control is null, so this
        // pattern fails and nothing moves; targets whose Tag is not a ControlEditRow are likewise
        // ignored.
        if (destino.c is { Tag: ControlEditRow otro }) DealColumn(_fuenteCtl, otro);
    }
    void FocusPasoField(PasoEditRow r)
    {
        // Posting at Render priority defers the search until after layout, so a text box for a
        // just-created row is already in the visual tree.
        Dispatcher.UIThread.Post(() =>
        {
            // The match uses reference identity on Tag, so only the box bound to this exact row
            // object qualifies.
            var tb = this.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.Classes.Contains("pr-tarea") && ReferenceEquals(t.Tag, r));
            tb?.Focus(); tb?.BringIntoView();
        }, DispatcherPriority.Render);
    }
    void FocusInsumoQty(long padre, long insumo)
    {
        Dispatcher.UIThread.Post(() =>
        {
            // A quantity box is identified by its row's parent id and product id together.
            var tb = this.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.Classes.Contains("pr-cantidad") && t.Tag is NodoEditRow n && n.PadreId == padre && n.ProductoId == insumo);
            // Selecting all lets typing replace the current quantity.
            tb?.Focus(); tb?.SelectAll(); tb?.BringIntoView();
        }, DispatcherPriority.Render);
    }

    // Ficha arrastrable de la lista de fuentes: círculo con sigla o ícono, nombre y detalle.
    static Control CrearFichaFuente()
    {
        var ficha = new Border
        {
            Cursor = new Cursor(StandardCursorType.Hand),
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(6, 4),
            Margin = new Thickness(0, 0, 0, 4),
            BorderThickness = new Thickness(1),
        };
        ficha.Classes.Add("dd-fuente");
        // A binding with no path yields the DataContext itself.
        ficha.Bind(Control.TagProperty, new Binding());
        ficha.Bind(Border.BackgroundProperty, new Binding("Fondo"));
        ficha.Bind(Border.BorderBrushProperty, new Binding("Acento"));
        ToolTip.SetTip(ficha, "Arrástrala al dibujo");

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        ficha.Child = grid;

        var circulo = new Border
        {
            Width = 22,
            Height = 22,
            CornerRadius = new CornerRadius(11),
            VerticalAlignment = VerticalAlignment.Center,
        };
        circulo.Bind(Border.BackgroundProperty, new Binding("Acento"));
        var centro = new Panel();
        circulo.Child = centro;

        var sigla = new TextBlock
        {
            Foreground = Brushes.White,
            FontWeight = FontWeight.Bold,
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        sigla.Bind(TextBlock.TextProperty, new Binding("Sigla"));
        // The initials and the icon share the circle's panel; their visibility flags decide which
        // one appears.
        sigla.Bind(Visual.IsVisibleProperty, new Binding("TieneSigla"));
        centro.Children.Add(sigla);

        var icono = new PathIcon { Width = 12, Height = 12, Foreground = Brushes.White };
        icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
        icono.Bind(Visual.IsVisibleProperty, new Binding("TieneIcono"));
        centro.Children.Add(icono);
        grid.Children.Add(circulo);

        var textos = new StackPanel { Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        // Column 1 is star-sized, so the texts take the leftover width and trim with an ellipsis.
        Grid.SetColumn(textos, 1);
        var nombre = new TextBlock { FontSize = 12, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        textos.Children.Add(nombre);
        var detalle = new TextBlock { FontSize = 10.5, TextTrimming = TextTrimming.CharacterEllipsis };
        detalle.Classes.Add("hint");
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));
        textos.Children.Add(detalle);
        grid.Children.Add(textos);

        return ficha;
    }
}
