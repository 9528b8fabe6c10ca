/*
 * Forwards row button clicks and the Escape key, caught while bubbling, to the
 * CentrosTrabajoViewModel in DataContext; both handlers do nothing for any other DataContext.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class CentrosTrabajoView : UserControl
    {
        public CentrosTrabajoView()
        {
            InitializeComponent();
            // Trampolín de botón por tagueo: acciones de fila
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Avalonia.Visual v ||
                    DataContext is not CentrosTrabajoViewModel vm) return;
                // A click can come from a visual inside the button, so the nearest Button at or
                // above the source is used.
                var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                // The Tag's type and a style class together choose the action; any other
                // combination returns unhandled, so the click keeps bubbling.
                switch (btn?.Tag)
                {
                    case CentroRow row when btn.Classes.Contains("ce-editar"):
                        vm.Editar(row); break;
                    case string key when btn.Classes.Contains("ce-color"):
                        vm.ElegirColorCommand.Execute(key); break;
                    default: return;
                }
                e.Handled = true;
            }, RoutingStrategies.Bubble);

            // Escape = Cerrar del modal abierto
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Escape is consumed only while a modal is open; otherwise it keeps bubbling.
                if (e.Key == Key.Escape && DataContext is CentrosTrabajoViewModel vm
                                        && vm.ModalAbierto)
                {
                    vm.CerrarCommand.Execute(null);
                    e.Handled = true;
                }
            }, RoutingStrategies.Bubble);
        }
    }
}
