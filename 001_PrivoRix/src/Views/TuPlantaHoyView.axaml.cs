/*
 * Sends clicks from any button in the view to the view model's navigation, taking the destination
 * from the row stored in the button's Tag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using System.Linq;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;
public partial class TuPlantaHoyView : UserControl {
    public TuPlantaHoyView() {
        InitializeComponent();
        // Alcance con clic: todo lo que se ve con forma de botón lleva
        // la fila dentro.
        AddHandler(Button.ClickEvent, (_, e) => {
            if(e.Source is not Visual v || DataContext is not TuPlantaHoyViewModel vm) return;
            // The click source may be an element inside a button, so the nearest Button among the
            // source and its ancestors is used.
            var b=v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch(b?.Tag){
                case NumeroPlantaRow fila: vm.Ir(fila.Destino); e.Handled=true; break;
                case AreaPlantaRow fila:   vm.Ir(fila.Destino); e.Handled=true; break;
                // Tags of any other type leave the click unhandled, so it keeps bubbling.
                case PrimeroPlantaRow p:   vm.Ir(p.A.Destino);  e.Handled=true; break;
            }
        }, RoutingStrategies.Bubble);
    }
}
