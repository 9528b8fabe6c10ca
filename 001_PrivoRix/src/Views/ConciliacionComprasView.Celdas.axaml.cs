/*
 * Builds the Avalonia cell controls of the purchase reconciliation grid in code. Each factory
 * creates a control whose properties are bound by path to its data context. The control therefore
 * holds no row state of its own and can be created once per row. The quantity and cost editors
 * share one builder. That builder turns style classes on and off for the dirty and invalid states
 * and binds read-only mode.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConciliacionComprasView : UserControl
{
    private static Control CrearCeldaCantidad() =>
        CrearEditorCelda("cant", "CantidadTexto", "CantidadInvalida");

    private static Control CrearCeldaCosto() =>
        CrearEditorCelda("costo", "CostoTexto", "CostoInvalido");

    /// <summary>
    /// The tag marks which field the editor holds. Only the text and invalid paths differ between
    /// editors, while Sucio and SoloLectura are read from the same property names for both.
    /// </summary>
    private static TextBox CrearEditorCelda(string tag, string rutaTexto, string rutaInvalido)
    {
        var editor = new TextBox
        {
            Tag = tag,
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        editor.Bind(TextBox.TextProperty, new Binding(rutaTexto));
        // The class ci-edit is always present, while sucio and invalido come and go with their
        // bindings, so styles can combine all three.
        editor.Classes.Add("ci-edit");
        editor.BindClass("sucio", new Binding("Sucio"), null);
        editor.BindClass("invalido", new Binding(rutaInvalido), null);
        editor.Bind(TextBox.IsReadOnlyProperty, new Binding("SoloLectura"));
        return editor;
    }

    private static Control CrearBotonSugerencia()
    {
        var boton = new Button();
        boton.Classes.Add("sugerencia");
        boton.BindClass("activa", new Binding("Activa"), null);
        // A binding with no path sets Tag to the data context itself, so a click handler can read
        // the whole suggestion object from the button.
        boton.Bind(Control.TagProperty, new Binding());
        boton.Bind(ToolTip.TipProperty, new Binding("Texto"));

        // Long text is cut with an ellipsis, but the tooltip is bound to the same Texto path and
        // shows it in full.
        var texto = new TextBlock
        {
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Texto"));
        boton.Content = texto;
        return boton;
    }

    private static Control CrearCeldaDescripcion()
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(4, 5, 4, 5),
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var descripcion = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeight.SemiBold,
        };
        descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
        panel.Children.Add(descripcion);

        var fila = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
        };

        var detalle = new TextBlock
        {
            FontSize = 11,
            Opacity = 0.7,
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        fila.Children.Add(detalle);

        // The pill's text is fixed, and it is visible only while PareceServicio is true.
        var pildora = new Border
        {
            Background = new ImmutableSolidColorBrush(0x26C77700),
        };
        pildora.Classes.Add("pill");
        pildora.Bind(Visual.IsVisibleProperty, new Binding("PareceServicio"));

        var aviso = new TextBlock { Text = "parece servicio" };
        // The resource observable follows resource lookup, so the foreground updates when
        // TextoAdvertencia is resolved or changes once the control is in the tree.
        aviso.Bind(TextBlock.ForegroundProperty, aviso.GetResourceObservable("TextoAdvertencia"));
        pildora.Child = aviso;

        fila.Children.Add(pildora);
        panel.Children.Add(fila);
        return panel;
    }

    private static Control CrearCeldaNota()
    {
        // Wrapped notes taller than 48 pixels are cut off with an ellipsis instead of growing the
        // row.
        var nota = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 11.5,
            Opacity = 0.8,
            MaxHeight = 48,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 5, 4, 5),
            VerticalAlignment = VerticalAlignment.Center,
        };
        nota.Bind(TextBlock.TextProperty, new Binding("Nota"));
        return nota;
    }

    private static Control CrearSelectorProveedor()
    {
        // The items come from a shared static list, and SelectedItem binds two-way by default, so
        // Proveedor must match one of those items to show as selected.
        var combo = new ComboBox
        {
            ItemsSource = ProveedorConciliacion.Opciones,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(4, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("Proveedor"));
        return combo;
    }
}
