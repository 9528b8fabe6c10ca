/*
 * Routes three kinds of input to the view model found in DataContext when each event fires: a
 * bubbled button click edits the row held in that button's Tag, a grid double tap edits the
 * selected row if it is annotated, and Escape closes an open annotation editor.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CostoCalidadView : UserControl
    {
        public CostoCalidadView()
        {
            // Must run before the FindControl lookup below, which needs the loaded markup.
            InitializeComponent(true);

            // El botón de edición de cada fila lleva la fila en su Tag y la
            // clase "cc-editar".
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Avalonia.Visual origen || DataContext is not CostoCalidadViewModel vm)
                    return;

                // Takes the nearest button at or above the click source, since the source may be
                // content inside the button.
                var boton = origen.GetSelfAndVisualAncestors()
                                  .OfType<Button>()
                                  .FirstOrDefault();
                if (boton?.Tag is PartidaCalidadRow fila && boton.Classes.Contains("cc-editar"))
                {
                    vm.Editar(fila);
                    e.Handled = true;
                }
            }, RoutingStrategies.Bubble);

            // Las filas anotadas también se editan con doble clic.
            var grid = this.FindControl<DataGrid>("TablaPartidas");
            // Without this grid, double-tap editing is simply not wired.
            if (grid != null)
            {
                grid.DoubleTapped += (_, _) =>
                {
                    if (grid.SelectedItem is not PartidaCalidadRow fila) return;
                    if (!fila.EsAnotado) return;
                    if (DataContext is CostoCalidadViewModel vm)
                        vm.Editar(fila);
                };
            }

            // Escape cierra el editor de anotación abierto.
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Escape is only marked handled while the editor is open; otherwise it keeps
                // bubbling.
                if (e.Key != Key.Escape || DataContext is not CostoCalidadViewModel vm || !vm.AnotarAbierto)
                    return;
                vm.AnotarAbierto = false;
                e.Handled = true;
            }, RoutingStrategies.Bubble);
        }
    }
}
