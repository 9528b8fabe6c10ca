/*
 * Static factories build reusable cell templates for tabular views: a check box, a two-line text
 * cell, a detail button and a plain text cell. Each factory returns a FuncDataTemplate that
 * creates a new control tree for every cell. The controls get their values only through bindings
 * whose paths are resolved against the cell's data context. The callers supply those paths as
 * strings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PedidosOnlineView : UserControl
{


    /// <summary>
    /// The template lambda ignores the data item and name scope it receives, so the row reaches the
    /// check box only through its inherited data context.
    /// </summary>
    internal static IDataTemplate CrearCeldaSeleccion(string rutaMarcado) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var casilla = new CheckBox
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                MinHeight = 18,
                Padding = new Thickness(0, 0, 0, 0),
                Margin = new Thickness(0, 0, 0, 0)
            };
            casilla.Bind(ToggleButton.IsCheckedProperty, new Binding(rutaMarcado));
            return casilla;
        });

    /// <summary>
    /// The three flags are independent. With all defaults, both lines render at normal weight and
    /// wrap or overflow instead of ending in an ellipsis.
    /// </summary>
    internal static IDataTemplate CrearCeldaDosLineas(
        string rutaPrincipal,
        string rutaSecundaria,
        bool principalNegrita = false,
        bool recortarPrincipal = false,
        bool recortarSecundaria = false) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var principal = new TextBlock();
            principal.Bind(TextBlock.TextProperty, new Binding(rutaPrincipal));
            if (principalNegrita)
                principal.FontWeight = FontWeight.SemiBold;
            if (recortarPrincipal)
                principal.TextTrimming = TextTrimming.CharacterEllipsis;

            // Only the secondary line gets a fixed smaller size (11); the primary line keeps the
            // inherited font size.
            var secundaria = new TextBlock { FontSize = 11 };
            secundaria.Bind(TextBlock.TextProperty, new Binding(rutaSecundaria));
            if (recortarSecundaria)
                secundaria.TextTrimming = TextTrimming.CharacterEllipsis;

            var panel = new StackPanel
            {
                Spacing = 1,
                Margin = new Thickness(4, 6, 4, 6)
            };
            panel.Children.Add(principal);
            panel.Children.Add(secundaria);
            return panel;
        });

    internal static IDataTemplate CrearCeldaVerDetalle() =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var boton = new Button
            {
                Padding = new Thickness(7, 5, 7, 5),
                Margin = new Thickness(6, 2, 6, 2),
                HorizontalAlignment = HorizontalAlignment.Center
            };
            boton.Classes.Add("icono");
            boton.Classes.Add("accion-ver");
            // A binding with no path yields the whole data context, so Tag holds the row item
            // itself.
            boton.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(boton, "Ver detalle");

            var icono = new PathIcon
            {
                Width = 14,
                Height = 14
            };
            // The icon geometry follows the IconConsulta resource as an observable, so it updates
            // if the resource is replaced after creation.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconConsulta"));
            boton.Content = icono;
            return boton;
        });

    /// <summary>
    /// A single bound line with no trimming, weight or margin.
    /// </summary>
    internal static IDataTemplate CrearCeldaTexto(string rutaTexto) =>
        new FuncDataTemplate<object>((_, _) =>
        {
            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding(rutaTexto));
            return texto;
        });
}
