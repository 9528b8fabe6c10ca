/*
 * Connects the cutting-optimizer view's input to its view model. Picking a list item chooses a
 * product, a click on a row button runs an action chosen by the button's Tag type and style class,
 * and Escape closes an open popup. All handlers are attached in the constructor and read
 * DataContext when each event fires, doing nothing unless it is an OptimizadorCorteViewModel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class OptimizadorCorteView : UserControl
    {
        public OptimizadorCorteView()
        {
            InitializeComponent();
            // If no ListBox named ListaProductos exists, product selection is simply not wired.
            if (this.FindControl<ListBox>("ListaProductos") is { } lista)
            {
                lista.SelectionChanged += (_, _) =>
                {
                    // Clearing the selection or selecting a non-SugerenciaMov item calls nothing.
                    if (lista.SelectedItem is SugerenciaMov m && DataContext is OptimizadorCorteViewModel vm)
                        vm.ElegirProducto(m);
                };
            }

            // clicks en los botones de las filas (quitar, descartar, editar)
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Visual v || DataContext is not OptimizadorCorteViewModel vm) return;
                // The click source may be content inside the button, so this walks up from the
                // source itself to the nearest Button.
                var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                if (btn?.Tag is PiezaEditRow pz)
                {
                    if (btn.Classes.Contains("pz-quitar")) vm.QuitarPieza(pz);
                    else return;
                }
                else if (btn?.Tag is DespieceEditRow dp)
                {
                    if (btn.Classes.Contains("dp-quitar")) vm.QuitarLineaDespiece(dp);
                    else return;
                }
                else if (btn?.Tag is RetazoRow rz)
                {
                    if (btn.Classes.Contains("rz-descartar")) vm.DescartarRetazo(rz);
                    else if (btn.Classes.Contains("rz-editar")) vm.EditarRetazo(rz);
                    else return;
                }
                else if (btn?.Tag is MaterialRow mt
                         && btn.Classes.Contains("mt-editar"))
                    vm.EditarMaterial(mt);
                else return;
                // Reached only after an action ran; unmatched buttons return earlier and stay
                // unhandled for other listeners.
                e.Handled = true;
            }, RoutingStrategies.Bubble);

            // atajos de teclado: Escape cierra los popups de retazo/material
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Escape || DataContext is not OptimizadorCorteViewModel vm) return;
                // The retazo editor is checked first, so with both popups open, one Escape closes
                // it and a second closes the material popup.
                if (vm.RetazoEdAbierto)
                {
                    vm.CerrarRetazoEdCommand.Execute(null);
                    e.Handled = true;
                }
                else if (vm.MaterialAbierto)
                {
                    vm.CerrarMaterialCommand.Execute(null);
                    e.Handled = true;
                }
            }, RoutingStrategies.Bubble);
        }
    }
}
