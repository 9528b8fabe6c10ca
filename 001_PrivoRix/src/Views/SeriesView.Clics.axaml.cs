using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

/// <summary>
/// SeriesView.axaml.cs — code-behind de la lista de series. Enruta los clicks
/// de cada serie (abrir la del receptor / editar o quitar su configuracion
/// propia) a los metodos del view-model, y Esc cierra la ventana superior
/// abierta sin aplicar.
/// </summary>
public partial class SeriesView : UserControl
{
    /// <summary>The row buttons and Escape, wired once the code-built tree exists.</summary>
    private void EngancharEventos()
    {

        // Un clic sobre la lista de series o sobre su configuracion propia abre
        // la serie / edita o quita su configuracion. Subimos por el arbol visual
        // desde lo que se clico buscando el boton del DataTemplate que lo
        // envuelve —no un Border, para que no salte en los huecos y restos entre
        // controles— y esos botones nos dan el dato por el Tag. Solo marcamos
        // Handled cuando el boton lleva la clase que corresponde a su dato.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not SeriesViewModel vm) return;
            // Only the nearest enclosing Button is checked. If a click lands in a button nested
            // inside a row button, the row button is never reached, so nothing opens.
            if (v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault() is not { } b) return;

            switch (b.Tag)
            {
                case SerieRow f when b.Classes.Contains("se-fila"):
                    vm.Abrir(f); e.Handled = true; break;
                case ConSerieRow c when b.Classes.Contains("se-editar"):
                    vm.EditarConfig(c); e.Handled = true; break;
                case ConSerieRow c when b.Classes.Contains("se-quitar"):
                    vm.QuitarConfig(c); e.Handled = true; break;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Esc cierra la ventana superior abierta: la de configurar una serie
        // (sin aplicar), la de numerar o la ficha de series.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Tunnel routing lets this view see Escape before the focused child does, so a text
            // box inside an overlay cannot consume it first.
            if (e.Key != Key.Escape || DataContext is not SeriesViewModel vm) return;
            // Checked from the topmost overlay down. Each Escape closes at most one overlay.
            if (vm.ConfigAbierta)
            { vm.CerrarConfigCommand.Execute(null); e.Handled = true; }
            else if (vm.NumerarAbierto)
            { vm.CerrarNumerarCommand.Execute(null); e.Handled = true; }
            else if (vm.FichaAbierta)
            { vm.CerrarFichaCommand.Execute(null); e.Handled = true; }
        }, RoutingStrategies.Tunnel, handledEventsToo: false);
    }
}
