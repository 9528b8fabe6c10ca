/*
 * Routes per-line button clicks and Enter presses inside the view to the view model through two
 * bubbling handlers, and supplies two converters that choose questionnaire labels from a boolean.
 * The button handler acts only when a view model is present and the button's Tag holds the line it
 * acts on.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class DocumentosTerrenoView : UserControl
{
    public DocumentosTerrenoView()
    {
        InitializeComponent();
        // Flechas/papelera de cada línea (cada botón lleva su acción en su Tag)
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not DocumentosTerrenoViewModel vm) return;
            // The walk starts at the click source itself, so this finds the source if it is a
            // button, otherwise its nearest button ancestor.
            var boton = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton?.Tag is not LineaDocumento l) return;
            // The button's style class picks the action: -1 moves the line up one place and +1
            // moves it down.
            if (boton.Classes.Contains("ln-subir")) vm.MoverLinea(l, -1);
            else if (boton.Classes.Contains("ln-bajar")) vm.MoverLinea(l, +1);
            else if (boton.Classes.Contains("ln-editar")) vm.EditarLinea(l);
            else if (boton.Classes.Contains("ln-quitar")) vm.PedirEliminarLinea(l);
            else return;
            // Only clicks that matched one of the four classes are marked handled, so other
            // buttons' clicks keep bubbling.
            e.Handled = true;
        }, RoutingStrategies.Bubble);
        // Enter en los campos que agregan líneas o avanzan un paso
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Enter is consumed only when the view model reports that it acted; otherwise it keeps
            // bubbling.
            if (DataContext is DocumentosTerrenoViewModel vm && vm.CerrarLoDeArriba()) e.Handled = true;
        }, RoutingStrategies.Bubble);
    }

    /// <summary>Rótulos del cuestionario según el tipo de documento (usado en el XAML).</summary>
    public static readonly IValueConverter RotuloNombre = new FuncValueConverter<bool, string>(esProtocolo =>
        esProtocolo ? "Nombre del estado de avance (como se elige en las obras)" : "Título del procedimiento");
    public static readonly IValueConverter RotuloLinea = new FuncValueConverter<bool, string>(esProtocolo =>
        esProtocolo ? "Ítem" : "Título del paso");
}
