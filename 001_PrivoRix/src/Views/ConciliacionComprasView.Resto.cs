using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// El constructor y el foco de ConciliacionComprasView.Manejadores.axaml.cs, que queda fuera (es otra forma
// de la vista: Raiz, FiladoraCoords, Editor, IniciarEdicion, PausarDeriva, QuitarBanderaDe no
// existen).
public partial class ConciliacionComprasView : UserControl
{
    public ConciliacionComprasView()
    {
        InitializeComponent();

        // Esc con un modal abierto, y el teclado del buscador y de los editores de la fila: en
        // túnel, antes de que el TextBox se quede con las flechas y el Enter.
        AddHandler(KeyDownEvent, AlPreview, RoutingStrategies.Tunnel);
        AddHandler(KeyDownEvent, AlPulsarPre, RoutingStrategies.Tunnel);

        // Clic en los botones de la grilla y de las sugerencias: se
        // despacha según las clases del botón.
        AddHandler(
            Button.ClickEvent,
            (_, e) =>
            {
                if (e.Source is not Visual src) return;
                if (DataContext is not ConciliacionComprasViewModel vm) return;
                // El botón destino, subiendo desde lo clickeado.
                var btn = src.GetSelfAndVisualAncestors()
                .OfType<Button>().FirstOrDefault();
                if (btn is null) return;

                // The button's class and its Tag type must both match, otherwise the click
                // does nothing.
                if (btn.Classes.Contains("sugerencia")
                && btn.Tag is SugerenciaConciliacion s)
                    vm.ElegirSugerencia(s);
                else if (btn.Classes.Contains("mas")
                     && btn.Tag is FilaConciliacion fMas)
                    vm.AgregarProducto(fMas);
                else if (btn.Classes.Contains("quitar")
                     && btn.Tag is FilaConciliacion fQ)
                    vm.QuitarOReversar(fQ);
                else if (btn.Classes.Contains("usar-prop")
                     && btn.Tag is FilaConciliacion fP)
                    vm.UsarPropuesta(fP);
                else if (btn.Classes.Contains("noinv")
                     && btn.Tag is FilaConciliacion fN)
                    vm.PedirNoInventario(fN);
            },
            RoutingStrategies.Bubble);

        // Al salir de un editor se aplica lo escrito; al salir del buscador, la fila vuelve a su producto.
        AddHandler(LostFocusEvent, AlPerderFoco, RoutingStrategies.Bubble);
        // Al entrar al buscador de una fila, esa fila es la activa.
        AddHandler(GotFocusEvent, (_, e) =>
        {
            if (e.Source is TextBox { DataContext: FilaConciliacion fila } tb && tb.Classes.Contains("ta-input")
                && DataContext is ConciliacionComprasViewModel vm)
            {
                _cajaActiva = tb;
                vm.EnfocarBuscador(fila);
            }
        }, RoutingStrategies.Bubble);
    }

    private void AlPerderFoco(object? s, RoutedEventArgs e)
    {
        if (e.Source is not TextBox { DataContext: FilaConciliacion fila } c) return;
        if (c.Classes.Contains("ci-edit")) fila.Aplicar(Equals(c.Tag, "cant"), true);
        else if (c.Classes.Contains("ta-input") && DataContext is ConciliacionComprasViewModel vm
                 && !(ListaSugerencias.IsPointerOver))
            vm.SalirBuscador(fila);
    }
}
