/*
 * Builds code-defined cell and row controls for the labels view. Each control binds to properties
 * of whatever data context it gets, so no control reads view state directly. Editors bind
 * Cantidad. Text cells bind a value together with a colour property. Line builders show the item
 * itself or its Codigo and Descripcion, and the selection row pairs a Nombre with a remove button.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

public partial class EtiquetasView : UserControl
{
    /// <summary>
    /// TextBox.Text binds two-way by default in Avalonia, so typed quantities flow back into the
    /// item's Cantidad property.
    /// </summary>
    private static Control CrearEditorCantidadArticulos()
    {
        var campo = new TextBox
        {
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(4, 2, 4, 2),
            MinHeight = 26,
            Padding = new Thickness(6, 2, 6, 2),
            Width = 70
        };
        campo.Bind(TextBox.TextProperty, new Binding("Cantidad"));
        return campo;
    }

    private static Control CrearTextoValor()
    {
        var texto = new TextBlock
        {
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Valor"));
        // The item chooses the text colour through ValorColor, so each row can be coloured on its
        // own.
        texto.Bind(TextBlock.ForegroundProperty, new Binding("ValorColor"));
        return texto;
    }

    /// <summary>
    /// This has the same layout and binding as the article quantity editor, kept as a separate
    /// factory for the selection cells.
    /// </summary>
    private static Control CrearEditorCantidadSeleccion()
    {
        var campo = new TextBox
        {
            TextAlignment = TextAlignment.Right,
            Margin = new Thickness(4, 2, 4, 2),
            MinHeight = 26,
            Padding = new Thickness(6, 2, 6, 2),
            Width = 70
        };
        campo.Bind(TextBox.TextProperty, new Binding("Cantidad"));
        return campo;
    }

    private static Control CrearTextoTotal()
    {
        var texto = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Total"));
        texto.Bind(TextBlock.ForegroundProperty, new Binding("TotalColor"));
        return texto;
    }

    private static Control CrearLineaTexto()
    {
        var texto = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 1, 0, 1)
        };
        // A path-less Binding targets the data context itself, so a plain string item is shown
        // as-is.
        texto.Bind(TextBlock.TextProperty, new Binding());
        return texto;
    }

    private static Control CrearLineaArticulo()
    {
        var texto = new TextBlock();

        var codigo = new Run { FontWeight = FontWeight.SemiBold };
        codigo.Bind(Run.TextProperty, new Binding("Codigo"));
        // Separate Runs let the code appear semibold while the description stays regular, all
        // inside one TextBlock.
        texto.Inlines!.Add(codigo);

        texto.Inlines.Add(new Run(" · "));

        var descripcion = new Run();
        descripcion.Bind(Run.TextProperty, new Binding("Descripcion"));
        texto.Inlines.Add(descripcion);

        return texto;
    }

    private static Control CrearFilaSeleccion()
    {
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 2, 0, 2)
        };

        var nombre = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        fila.Children.Add(nombre);

        var quitar = new Button { Padding = new Thickness(6, 2, 6, 2) };
        fila.Children.Add(quitar);
        Grid.SetColumn(quitar, 1);
        quitar.Classes.Add("icono");
        quitar.Classes.Add("plano");
        quitar.Classes.Add("et-quitar");
        // Tag carries the row's whole data item, so the button itself identifies which entry it
        // belongs to.
        quitar.Bind(Control.TagProperty, new Binding());

        var icono = new PathIcon { Width = 11, Height = 11 };
        // If there is no application, the IconQuitar resource is absent or it is not a Geometry,
        // the icon stays empty but the button still works.
        if (Application.Current != null
            && Application.Current.TryFindResource("IconQuitar", out var recurso)
            && recurso is Geometry geometria)
        {
            icono.Data = geometria;
        }
        quitar.Content = icono;

        return fila;
    }
}
