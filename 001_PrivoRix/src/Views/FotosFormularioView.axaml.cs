/*
 * Sends clicks from the per-photo buttons to the view model's remove or mark command, passing the
 * photo held in the button's Tag.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views;

public partial class FotosFormularioView : UserControl
{
    public FotosFormularioView()
    {
        InitializeComponent();
        // Los botones de cada foto están en un ItemTemplate: se atiende aquí, en el origen
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Avalonia.Visual origen || DataContext is not FotosFormulario vm) return;
            // The click source may be a visual inside the button, so this searches the source and
            // its ancestors for the nearest Button.
            var boton = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (boton?.Tag is not FotoDeFormulario foto) return;
            // The button's style class picks the command, and a button with neither class leaves
            // the event unhandled.
            if (boton.Classes.Contains("ff-quitar")) vm.QuitarCommand.Execute(foto);
            else if (boton.Classes.Contains("ff-marcar")) vm.MarcarCommand.Execute(foto);
            else return;
            // Marking the event handled stops it bubbling further up the tree.
            e.Handled = true;
        }, Avalonia.Interactivity.RoutingStrategies.Bubble);
    }
}
