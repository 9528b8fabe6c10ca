/*
 * Builds the gas rows and cylinder pills of CilindrosView in code instead of markup. Every binding
 * is relative to the DataContext each generated control receives. A gas row shows the gas name,
 * four right-aligned price boxes and a remove button bound to QuitarCommand. A cylinder pill nests
 * a ring border, a coloured pill border and a name text inside a flat button, and the pills go
 * into a wrap panel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.ViewModels;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Views;

public partial class CilindrosView : UserControl
{
    private Control CrearFilaGas()
    {
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,8,88,6,88,6,88,6,88,2,30"),
            Margin = new Thickness(0, 2, 0, 2)
        };
        fila.Bind(ToolTip.TipProperty, new Binding("Detalle"));

        var nombre = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Gas"));
        fila.Children.Add(nombre);

        // The placeholder shows only while the bound text is empty, so a row with no Arriendo
        // reads "No arrienda".
        fila.Children.Add(CrearCampoPrecio(2, "Arriendo", "No arrienda"));
        fila.Children.Add(CrearCampoPrecio(4, "Precio1", "General"));
        fila.Children.Add(CrearCampoPrecio(6, "Precio2", "General"));
        fila.Children.Add(CrearCampoPrecio(8, "Precio3", "General"));

        var quitar = new Button
        {
            Width = 30,
            Padding = new Thickness(0)
        };
        Grid.SetColumn(quitar, 10);
        quitar.Classes.Add("icono");
        quitar.Classes.Add("plano");
        quitar.Bind(Button.CommandProperty, new Binding("QuitarCommand"));
        ToolTip.SetTip(quitar, "Quitar este gas (el cliente no lo usa)");

        var icono = new PathIcon
        {
            Data = this.FindResource("IconQuitar") as Geometry,
            Width = 11,
            Height = 11
        };
        // A dynamic resource keeps the icon colour in step with changes to the TextoPeligro
        // resource.
        icono.Bind(PathIcon.ForegroundProperty, new DynamicResourceExtension("TextoPeligro"));
        quitar.Content = icono;
        fila.Children.Add(quitar);

        return fila;
    }

    private static TextBox CrearCampoPrecio(int columna, string propiedad, string marcador)
    {
        var campo = new TextBox
        {
            TextAlignment = TextAlignment.Right,
            PlaceholderText = marcador
        };
        Grid.SetColumn(campo, columna);
        // The path is resolved against the row's DataContext, not the view's.
        campo.Bind(TextBox.TextProperty, new Binding(propiedad));
        return campo;
    }

    private static Panel CrearPanelPills()
    {
        return new WrapPanel();
    }

    private static Control CrearPillCilindro()
    {
        var boton = new Button
        {
            Padding = new Thickness(0),
            Margin = new Thickness(0, 0, 6, 4),
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        boton.Classes.Add("plano");
        boton.Classes.Add("cil-pill-mov");
        boton.Classes.Add("cil-pill-gar");
        // The empty binding puts the whole bound item in Tag, so a handler can read it from the
        // button.
        boton.Bind(Control.TagProperty, new Binding());

        var anillo = new Border();
        anillo.Classes.Add("anillo-pill");
        // The "sel" class is on the ring only while Seleccionado is true.
        anillo.BindClass("sel", new Binding("Seleccionado"), null);

        var pill = new Border
        {
            Padding = new Thickness(12, 5, 12, 5),
            CornerRadius = new CornerRadius(13)
        };
        pill.Classes.Add("pill");
        pill.Bind(Border.BackgroundProperty, new Binding("Color"));

        var texto = new TextBlock
        {
            FontSize = 12
        };
        texto.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        pill.Child = texto;
        anillo.Child = pill;
        boton.Content = anillo;

        return boton;
    }
}
