using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ActividadesView : UserControl
{
    public ActividadesView()
    {
        InitializeComponent();
        // Las fichas son <Button> enteros -> se capta el clic por Source en
        // burbuja y se resuelve el tipo por su clase CSS.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual origen ||
                DataContext is not ActividadesViewModel vm) return;
            // The click source may be content inside the button, so the nearest Button ancestor is
            // used.
            var ficha = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (ficha is null) return;
            // A button with none of these classes, or whose Tag is not an ActividadFila, does
            // nothing.
            if (ficha.Classes.Contains("act-tarea") && ficha.Tag is ActividadFila f1)
                vm.CrearTareaSeguimientoCommand.Execute(f1);
            else if (ficha.Classes.Contains("act-borrar") && ficha.Tag is ActividadFila f2)
                vm.EliminarActividadCommand.Execute(f2);
            else if (ficha.Classes.Contains("ficha-cliente") && ficha.Tag is ActividadFila f3)
                vm.AbrirFichaClienteCommand.Execute(f3);
        }, RoutingStrategies.Bubble);
        // Clic (Tapped) sobre la zona vacía de un Border con fila abre esa
        // actividad. En burbuja, también si el evento ya se marcó como manejado.
        Lista.AddHandler(InputElement.TappedEvent, (_, e) =>
        {
            if (e.Source is not Visual origen ||
                DataContext is not ActividadesViewModel vm) return;
            foreach (var v in origen.GetSelfAndVisualAncestors())
            {
                // Stop at the list itself so that a tagged Border outside the list never opens an
                // activity.
                if (v == Lista) return;
                // A tap on a button or input inside the row is left to that control and does not
                // also open the activity.
                if (v is Button or TextBox or ComboBox) return;
                if (v is Border b && b.Tag is ActividadFila f)
                {
                    vm.AbrirActividadCommand.Execute(f);
                    return;
                }
            }
        }, RoutingStrategies.Bubble, true);
        // Escape cierra el diálogo (si está) o el modal
        Controls.ModalRegistro.CerrarConEscape(this, () =>
        {
            if (DataContext is not ActividadesViewModel vm) return false;
            // The dialog is checked first, so Escape closes only the dialog and leaves the modal
            // behind it open.
            if (vm.Dialogo.Abierto) { vm.Dialogo.NoCommand.Execute(null); return true; }
            if (vm.ModalAbierto) { vm.CerrarModalCommand.Execute(null); return true; }
            return false;
        });
    }
}
