/*
 * Builds the cell controls for the rows of this view in code rather than markup, and toggles the
 * filter panel. Each builder returns a new control whose text, visibility and style classes are
 * bound by property name to the data context it inherits where it is placed. A row item therefore
 * needs every property these bindings name.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;

namespace PrivoRix.Views;

public partial class CilindrosView : UserControl
{
    /// <summary>
    /// Each call flips the panel's current visibility, so the button shows and hides it in turn.
    /// </summary>
    private void OnFiltros(object? s, RoutedEventArgs e) => PanelFiltros.IsVisible = !PanelFiltros.IsVisible;

    /// <summary>
    /// Every call creates a new control, so one instance can be made per row without sharing.
    /// </summary>
    private static class PlantillasFila
    {
        public static Control Contador()
        {
            var pill = new Border();
            pill.Classes.Add("pill");
            pill.Classes.Add("num");
            pill.Classes.Add("violeta");
            // Visibility is bound on its own, apart from the text, so the pill disappears whenever
            // MostrarContador is false.
            pill.Bind(Visual.IsVisibleProperty, new Binding("MostrarContador"));
            var texto = new TextBlock();
            pill.Child = texto;
            texto.Bind(TextBlock.TextProperty, new Binding("Contador"));
            return pill;
        }

        public static Control BotonFicha()
        {
            var boton = new Button();
            boton.Classes.Add("icono");
            boton.Classes.Add("fila");
            boton.Classes.Add("icono-vivo");
            boton.Classes.Add("violeta");
            boton.Classes.Add("cil-ficha");
            // A binding with no path passes the whole row item, so each button carries its own
            // row's object in Tag.
            boton.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(boton, "Ficha e historial");
            var icono = new PathIcon();
            boton.Content = icono;
            // The icon geometry is looked up from the icon's place in the tree and follows later
            // changes to that resource.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconHistorial"));
            return boton;
        }

        public static Control Seleccion()
        {
            var check = new CheckBox();
            check.Bind(CheckBox.IsCheckedProperty, new Binding("Seleccionado"));
            check.HorizontalAlignment = HorizontalAlignment.Center;
            return check;
        }

        public static Control Estado()
        {
            var pill = new Border();
            pill.Classes.Add("pill");
            pill.Classes.Add("est");
            // Each class is switched on or off by its own flag, and nothing here makes the four
            // flags exclusive.
            pill.BindClass("verde", new Binding("EsVerde"), null);
            pill.BindClass("azul", new Binding("EsAzul"), null);
            pill.BindClass("ambar", new Binding("EsAmbar"), null);
            pill.BindClass("gris", new Binding("EsGris"), null);
            var texto = new TextBlock();
            pill.Child = texto;
            texto.Bind(TextBlock.TextProperty, new Binding("Estado"));
            return pill;
        }

        public static Control Revision()
        {
            var pill = new Border();
            pill.Classes.Add("pill");
            pill.Classes.Add("est");
            pill.BindClass("verde", new Binding("RevisionOk"), null);
            pill.BindClass("ambar", new Binding("RevisionProxima"), null);
            pill.BindClass("rojo", new Binding("RevisionVencida"), null);
            // When TieneRevision is false the whole pill is hidden, whatever the colour flags say.
            pill.Bind(Visual.IsVisibleProperty, new Binding("TieneRevision"));
            var texto = new TextBlock();
            pill.Child = texto;
            texto.Bind(TextBlock.TextProperty, new Binding("RevisionTexto"));
            return pill;
        }
    }
}
