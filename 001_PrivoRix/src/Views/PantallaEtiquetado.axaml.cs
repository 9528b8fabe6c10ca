/*
 * Builds in code the visual row for one layer in the layer list, with each part bound by name to
 * properties of the row's data context. A three-column grid holds a drag handle and a stack of
 * type icons on the left, the layer's label or editable name in the middle, and a visibility
 * button on the right. The Icono helper loads a path geometry from the resources and can bind its
 * visibility to a boolean property. Several icons are stacked in one Panel so that only those
 * whose flag is true appear.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class EtiquetadorView : UserControl
{
    // Fila de la lista de capas: asa de arrastre, icono del tipo de componente,
    // nombre editable de la capa y botón para mostrarla u ocultarla.
    private Control CrearFilaCapa()
    {
        var fila = new Border();
        fila.Classes.Add("capa");
        // The "sel" class follows the Seleccionada property, so styles for the selected row can
        // target it.
        fila.BindClass("sel", new Binding("Seleccionada"), null);

        // Columns 0 and 2 size to their content, and column 1 takes the remaining width so the
        // name stretches.
        var rejilla = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        fila.Child = rejilla;

        var cabecera = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center
        };
        rejilla.Children.Add(cabecera);

        var asa = Icono("IconAgarre", 12, 14);
        asa.Opacity = 0.45;
        asa.Margin = new Thickness(5, 0, 6, 0);
        cabecera.Children.Add(asa);

        // All seven type icons share this fixed 16x16 cell, and the Es* properties decide which of
        // them show.
        var tipo = new Panel { Width = 16, Height = 16, Margin = new Thickness(0, 0, 3, 0) };
        cabecera.Children.Add(tipo);
        tipo.Children.Add(Icono("IconTextoT", 14, 14, "EsTexto"));
        tipo.Children.Add(Icono("IconEscaner", 15, 15, "EsCodigoBarras"));
        tipo.Children.Add(Icono("IconCuadricula", 14, 14, "EsCodigoQr"));
        tipo.Children.Add(Icono("IconMenos", 14, 14, "EsLinea"));
        tipo.Children.Add(Icono("IconCuadradoTrazo", 14, 14, "EsRectangulo"));
        tipo.Children.Add(Icono("IconCirculoTrazo", 14, 14, "EsElipse"));
        tipo.Children.Add(Icono("IconImagen", 14, 14, "EsImagen"));

        var nombre = new Panel();
        Grid.SetColumn(nombre, 1);
        // The name area's opacity comes from Oculta through CapaOpacidad, which dims the names of
        // hidden layers.
        nombre.Bind(Visual.OpacityProperty, new Binding("Oculta") { Converter = CapaOpacidad.Instancia });
        rejilla.Children.Add(nombre);

        // The label and the editor overlap in one Panel. The label ignores pointer input, so
        // clicks in that cell reach the TextBox.
        var etiqueta = new TextBlock
        {
            IsHitTestVisible = false,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(5, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        etiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
        etiqueta.Bind(Visual.IsVisibleProperty, new Binding("MostrarEtiqueta"));
        nombre.Children.Add(etiqueta);

        var editor = new TextBox();
        editor.Classes.Add("capa-nombre");
        // TextBox.Text binds two-way by default, so typing writes back to Nombre.
        editor.Bind(TextBox.TextProperty, new Binding("Nombre"));
        ToolTip.SetTip(editor, "Escribe aquí para ponerle nombre a la capa");
        nombre.Children.Add(editor);

        var ojo = new Button
        {
            MinHeight = 26,
            MinWidth = 28,
            Padding = new Thickness(6, 4, 6, 4)
        };
        Grid.SetColumn(ojo, 2);
        ojo.Classes.Add("tb");
        ojo.Classes.Add("solo");
        ojo.Classes.Add("capa-ojo");
        ToolTip.SetTip(ojo, "Mostrar u ocultar");
        rejilla.Children.Add(ojo);

        var iconosOjo = new Panel();
        ojo.Content = iconosOjo;
        iconosOjo.Children.Add(Icono("IconOjo", 15, 15, "Visible"));
        // The open and closed eyes overlap, and their visibility follows Visible and Oculta. The
        // closed eye is dimmed.
        var ojoCerrado = Icono("IconOjoCerrado", 15, 15, "Oculta");
        ojoCerrado.Opacity = 0.55;
        iconosOjo.Children.Add(ojoCerrado);

        return fila;
    }

    private PathIcon Icono(string recurso, double ancho, double alto, string? visibleSi = null)
    {
        var icono = new PathIcon
        {
            Data = this.FindResource(recurso) as Geometry,
            Width = ancho,
            Height = alto
        };
        // With no property name, the icon is always visible, as with the drag handle.
        if (visibleSi != null)
            icono.Bind(Visual.IsVisibleProperty, new Binding(visibleSi));
        return icono;
    }
}
