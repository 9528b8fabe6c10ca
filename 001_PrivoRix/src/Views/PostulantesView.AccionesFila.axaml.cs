/*
 * Wires two ways to open an applicant's Ficha through the view model: a click on a row of
 * TablaPostulantes, and a click on a "post-ver" button whose Tag holds that Ficha.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using static PrivoRix.Services.Postulantes;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PostulantesView : UserControl
{
    public PostulantesView()
    {
        // Must run first so that TablaPostulantes exists before the row handler is attached.
        InitializeComponent();
        // Click en toda la fila abre la ficha completa.
        ModalRegistro.AbrirAlPinchar(TablaPostulantes, fila =>
        {
            if (fila is Ficha f && DataContext is PostulantesViewModel vm) vm.Abrir(f);
        });
        // Acciones de la grilla.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            // The click source can be content inside a button, so this walks up to the nearest
            // Button.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // Buttons without a Ficha in Tag, or a DataContext that is not the view model, are
            // ignored.
            if (btn?.Tag is not Ficha f || DataContext is not PostulantesViewModel vm) return;
            if (btn.Classes.Contains("post-ver")) vm.Abrir(f);
        }, RoutingStrategies.Bubble, handledEventsToo: false);
    }
}
