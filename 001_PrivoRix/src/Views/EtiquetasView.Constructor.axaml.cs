/*
 * Wires three input handlers that forward to the EtiquetasViewModel held in DataContext: bubbling
 * button clicks remove a line, Enter in the scanner box runs a search, and Escape closes the
 * editor.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EtiquetasView : UserControl
{
    public EtiquetasView()
    {
        InitializeComponent();

        // Botón "X" de cada línea (clase et-quitar): quita la línea.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v || DataContext is not EtiquetasViewModel vm) return;
            // The click source can be a visual inside the button, so the nearest Button is found
            // by walking up the ancestors.
            var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // Other buttons fall through unhandled and keep bubbling.
            if (btn?.Tag is PalletLinea l && btn.Classes.Contains("et-quitar"))
            {
                vm.QuitarLinea(l);
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble);

        // Lector: Enter → leer el código escaneado.
        var lector = this.FindControl<TextBox>("CajaLector");
        // Without a CajaLector control, Enter is never hooked up.
        if (lector != null)
            lector.KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter || DataContext is not EtiquetasViewModel vm) return;
                vm.BuscarLectorCommand.Execute(null);
                e.Handled = true;
            };

        // Escape con el editor abierto → cerrarlo.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Escape is marked handled only while the editor is open.
            if (e.Key != Key.Escape || DataContext is not EtiquetasViewModel vm || !vm.ArmandoPallet) return;
            vm.ArmandoPallet = false;
            e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
