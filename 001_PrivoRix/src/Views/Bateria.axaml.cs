/*
 * Builds a kanban card's control tree in code, with no data of its own. Its colors, texts, icon
 * choice and progress all come from bindings to the card's DataContext, so the same layout can
 * show any item it is given. A bordered two-column grid puts a thin colored stripe beside a body
 * that holds a header row, a subtitle and an optional progress bar.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class InicioView : UserControl
{
    /// <summary>
    /// Each call returns a new tree. Its values appear only once a DataContext supplies Estado,
    /// EsChecklist, Titulo, Subtitulo, Progreso and TieneProgreso.
    /// </summary>
    private Control CrearTarjetaKanban()
    {
        var tarjeta = new Border();
        tarjeta.Classes.Add("tarjeta-kanban");
        tarjeta.Bind(Border.BorderBrushProperty, new Binding("Estado.ColorBorde"));
        tarjeta.Padding = new Thickness(0, 0, 0, 0);
        // Clipping keeps the stripe and body inside the border's outline.
        tarjeta.ClipToBounds = true;

        // The stripe gets a fixed 4-pixel column and the body takes the rest of the width.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("4,*") };
        tarjeta.Child = grid;

        var franja = new Border();
        grid.Children.Add(franja);
        franja.Bind(Border.BackgroundProperty, new Binding("Estado.ColorFranja"));

        var cuerpo = new Border();
        grid.Children.Add(cuerpo);
        Grid.SetColumn(cuerpo, 1);
        cuerpo.Bind(Border.BackgroundProperty, new Binding("Estado.ColorFondo"));
        cuerpo.Padding = new Thickness(9, 7, 9, 7);

        var contenido = new StackPanel { Spacing = 3 };
        cuerpo.Child = contenido;

        var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        contenido.Children.Add(cabecera);

        var iconoChecklist = new PathIcon();
        cabecera.Children.Add(iconoChecklist);
        // If the resource key is missing or isn't a Geometry, the `as` cast yields null and the
        // icon draws nothing.
        iconoChecklist.Data = this.FindResource("IconPortapapelesAjustes") as Geometry;
        iconoChecklist.Width = 11;
        iconoChecklist.Height = 11;
        iconoChecklist.Margin = new Thickness(0, 0, 5, 0);
        iconoChecklist.Opacity = 0.75;
        iconoChecklist.Bind(Visual.IsVisibleProperty, new Binding("EsChecklist"));

        var iconoLista = new PathIcon();
        cabecera.Children.Add(iconoLista);
        iconoLista.Data = this.FindResource("IconListaVinetas") as Geometry;
        iconoLista.Width = 11;
        iconoLista.Height = 11;
        iconoLista.Margin = new Thickness(0, 0, 5, 0);
        iconoLista.Opacity = 0.75;
        // Both icons share column 0, and the negated binding means only one of them shows at a
        // time.
        iconoLista.Bind(Visual.IsVisibleProperty, new Binding("!EsChecklist"));

        var titulo = new TextBlock();
        cabecera.Children.Add(titulo);
        Grid.SetColumn(titulo, 1);
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        titulo.FontSize = 12;
        titulo.FontWeight = FontWeight.SemiBold;
        titulo.TextWrapping = TextWrapping.Wrap;
        // A long title wraps to at most two lines and then ends in an ellipsis.
        titulo.MaxLines = 2;
        titulo.TextTrimming = TextTrimming.CharacterEllipsis;

        var subtitulo = new TextBlock();
        contenido.Children.Add(subtitulo);
        subtitulo.Bind(TextBlock.TextProperty, new Binding("Subtitulo"));
        subtitulo.Classes.Add("label");
        subtitulo.FontSize = 10.5;
        subtitulo.TextTrimming = TextTrimming.CharacterEllipsis;

        var progreso = new ProgressBar();
        contenido.Children.Add(progreso);
        progreso.Bind(ProgressBar.ValueProperty, new Binding("Progreso"));
        // Progreso is read as a percentage, so a value of 40 fills 40% of the bar.
        progreso.Maximum = 100;
        progreso.Bind(Visual.IsVisibleProperty, new Binding("TieneProgreso"));
        progreso.Bind(ProgressBar.ForegroundProperty, new Binding("Estado.ColorFranja"));

        return tarjeta;
    }
}
