using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class PersonalTerrenoView : UserControl
{
    public PersonalTerrenoView()
    {
        InitializeComponent();
        // Un único punto de entrada para las tarjetas (Buttons sin Command): la prueba más
        // fiable es la clase css del botón que cayó bajo el cursor.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual visual || DataContext is not ViewModels.PersonalTerrenoViewModel vm)
                return;
            // The click source can be content inside the button, so the nearest Button at or above
            // it is taken.
            var btn = visual.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            // Tag carries the row and the class picks the action; both must match or the click is
            // ignored.
            switch (btn?.Tag)
            {
                case ViewModels.MovimientoPersonalRow m when btn.Classes.Contains("mv-foto"): vm.VerFoto(m); break;
                case ViewModels.NovedadRow nv when btn.Classes.Contains("nv-editar"): vm.EditarNovedad(nv); break;
                case ViewModels.NovedadRow nv when btn.Classes.Contains("nv-quitar"): vm.PedirQuitarNovedad(nv); break;
                case ViewModels.AcuerdoRow ac when btn.Classes.Contains("ac-ver"): vm.VerAcuerdo(ac); break;
                case ViewModels.AcuerdoRow ac when btn.Classes.Contains("ac-papel"): vm.FirmadoEnPapel(ac); break;
                case ViewModels.AcuerdoRow ac when btn.Classes.Contains("ac-revocar"): vm.Revocar(ac); break;
                // Unmatched clicks stay unhandled, so the zoom handler registered later on this
                // same control still receives them.
                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // Pulsar un pin del mapa se pasa al modelo de vista.
        if (this.FindControl<MapaTeselas>("MapaVisor") is { } mapa)
        {
            // The view model is read on each press, so a DataContext set or replaced after
            // construction is used.
            mapa.PinPulsado += p => { if (DataContext is ViewModels.PersonalTerrenoViewModel vm) vm.PinPulsado(p); };
            // Los botones +/− del mapa se reconocen por su clase css.
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Visual v || v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault() is not { } b)
                    return;
                if (b.Classes.Contains("zoom-mas")) mapa.CambiarZoom(1);
                else if (b.Classes.Contains("zoom-menos")) mapa.CambiarZoom(-1);
            }, RoutingStrategies.Bubble);
        }

        // Escape = cerrar lo que esté abierto encima.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Escape is marked handled only when the model reports it closed something; otherwise
            // it keeps bubbling.
            if (e.Key == Key.Escape && DataContext is ViewModels.PersonalTerrenoViewModel vm && vm.CerrarLoDeArriba())
                e.Handled = true;
        }, RoutingStrategies.Bubble);
    }
}
