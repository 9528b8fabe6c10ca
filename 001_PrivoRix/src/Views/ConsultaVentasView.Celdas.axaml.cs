/*
 * Builds, in code rather than markup, the controls that fill the sales query grid's cells and
 * period selector. Each static factory takes binding paths as strings, resolved against whatever
 * DataContext the control receives, so one builder can serve several columns or rows. The client
 * cell shows either a clickable link or plain text. The document cell adds a note line under the
 * document text, shown only when the row has one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class ConsultaVentasView : UserControl
{
    private static Control CrearPanelPeriodos() => new WrapPanel();

    private static Control CrearChipPeriodo(string rutaActivo, string rutaTexto, string rutaComando)
    {
        var chip = new Button();
        chip.Classes.Add("chip-periodo");
        // Adds the "activo" style class while the bound value is true and removes it when false,
        // so the styles can mark the selected period.
        chip.BindClass("activo", new Binding(rutaActivo), null);
        chip.Margin = new Thickness(0, 0, 6, 0);
        chip.Bind(ContentControl.ContentProperty, new Binding(rutaTexto));
        chip.Bind(Button.CommandProperty, new Binding(rutaComando));
        return chip;
    }

    private static Control CrearCasilla(string rutaMarcada, string rutaHabilitada)
    {
        var casilla = new CheckBox();
        casilla.Bind(ToggleButton.IsCheckedProperty, new Binding(rutaMarcada));
        casilla.Bind(InputElement.IsEnabledProperty, new Binding(rutaHabilitada));
        casilla.HorizontalAlignment = HorizontalAlignment.Center;
        casilla.MinHeight = 18;
        casilla.Padding = new Thickness(0);
        casilla.Margin = new Thickness(0);
        return casilla;
    }

    private static Control CrearCeldaCliente(string rutaTieneEnlace, string rutaComandoAbrir, string rutaNombre)
    {
        // A Panel overlays its children in the same spot; the link and the plain text sit on top
        // of each other, and their opposite visibility bindings decide which one shows.
        var celda = new Panel { Margin = new Thickness(8, 0, 8, 0) };

        var enlace = new Button
        {
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0)
        };
        enlace.Classes.Add("link-cliente");
        enlace.Bind(Visual.IsVisibleProperty, new Binding(rutaTieneEnlace));
        ToolTip.SetTip(enlace, "Abrir en Clientes");
        // The open command lives on the grid's DataContext, not on the row, so the binding walks
        // up to the enclosing DataGrid and prefixes the path with "DataContext.".
        enlace.Bind(Button.CommandProperty, new Binding("DataContext." + rutaComandoAbrir)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(DataGrid) }
        });
        // A path-less Binding passes the row's own DataContext as the parameter, so the command
        // knows which client to open.
        enlace.Bind(Button.CommandParameterProperty, new Binding());

        var textoEnlace = new TextBlock();
        textoEnlace.Bind(TextBlock.TextProperty, new Binding(rutaNombre));
        textoEnlace.TextTrimming = TextTrimming.CharacterEllipsis;
        textoEnlace.TextDecorations = TextDecorations.Underline;
        textoEnlace.FontSize = 12;
        enlace.Content = textoEnlace;
        celda.Children.Add(enlace);

        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding(rutaNombre));
        texto.TextTrimming = TextTrimming.CharacterEllipsis;
        texto.VerticalAlignment = VerticalAlignment.Center;
        texto.FontSize = 12;
        // The "!" prefix negates the boolean, so this text shows exactly when the link above is
        // hidden.
        texto.Bind(Visual.IsVisibleProperty, new Binding("!" + rutaTieneEnlace));
        celda.Children.Add(texto);

        return celda;
    }

    private static Control CrearCeldaDocumento(string rutaTexto, string rutaNota, string rutaTieneNota)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(8, 3, 8, 3),
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };

        var texto = new TextBlock();
        texto.Bind(TextBlock.TextProperty, new Binding(rutaTexto));
        texto.FontSize = 12;
        panel.Children.Add(texto);

        var nota = new TextBlock();
        nota.Bind(TextBlock.TextProperty, new Binding(rutaNota));
        nota.FontSize = 10.5;
        nota.FontWeight = FontWeight.SemiBold;
        nota.TextWrapping = TextWrapping.Wrap;
        // With wrapping on, the width cap makes long notes wrap onto more lines rather than
        // widening the column.
        nota.MaxWidth = 170;
        // Takes its color from the "TextoPeligro" resource through an observable, so the note
        // follows changes to that resource rather than keeping a fixed brush.
        nota.Bind(TextBlock.ForegroundProperty, nota.GetResourceObservable("TextoPeligro"));
        nota.Bind(Visual.IsVisibleProperty, new Binding(rutaTieneNota));
        ToolTip.SetTip(nota, "Nota de crédito o débito del SII ligada a esta venta");
        panel.Children.Add(nota);

        return panel;
    }
}
