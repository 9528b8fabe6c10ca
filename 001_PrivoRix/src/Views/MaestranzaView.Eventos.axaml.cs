/*
 * Routes this view's UI events to the MaestranzaViewModel in DataContext. One bubbling Click
 * handler reads the clicked button's Tag and style class to choose a view model action. A double
 * tap on the orders grid, and the callback given to ModalRegistro for the analysis table, open an
 * order's sheet. Escape asks the view model to close its top layer. Each handler reads DataContext
 * when the event fires and does nothing unless it is that view model.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class MaestranzaView : UserControl
{
    public MaestranzaView()
    {
        // Must run first so the named controls TablaAnalisis and TablaMaestranza exist before
        // handlers are attached to them.
        InitializeComponent();

        ModalRegistro.AbrirAlPinchar(TablaAnalisis, o =>
        {
            if (o is AnalisisPlanoRow r && DataContext is MaestranzaViewModel m)
            {
                m.AbrirFichaMaestranza(r.Orden);
            }
        });

        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual src || DataContext is not MaestranzaViewModel vm) return;
            // The click source may be an element inside the button's content, so the walk up
            // through self and ancestors finds the nearest enclosing Button.
            var btn = src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            if (btn is null) return;
            object? tag = btn.Tag;
            // The Tag type alone is not enough, since many buttons carry an OrdenMaestranzaRow;
            // the class picks the action, e.g. such a tag with class "mz-horas" calls
            // AbrirHorasMaestranza. The first matching case wins.
            switch (tag)
            {
                case PiezaNueva pz when btn.Classes.Contains("mz-pieza"):      vm.ElegirPieza(pz); break;
                case AnalisisPlanoRow ap when btn.Classes.Contains("an-ficha"): vm.AbrirFichaMaestranza(ap.Orden); break;
                case Services.Adjuntos.Adjunto adj when btn.Classes.Contains("an-plano"): vm.AbrirPlano(adj); break;
                case OrdenMaestranzaRow o when btn.Classes.Contains("mz-ficha"):   vm.AbrirFichaMaestranza(o); break;
                case OrdenMaestranzaRow o when btn.Classes.Contains("mz-siguiente"): vm.SiguientePaso(o); break;
                case OrdenMaestranzaRow o when btn.Classes.Contains("mz-horas"):   vm.AbrirHorasMaestranza(o); break;
                case OrdenMaestranzaRow o when btn.Classes.Contains("mz-material"): vm.AbrirMaterialMaestranza(o); break;
                case OrdenMaestranzaRow o when btn.Classes.Contains("mz-informe"): vm.VerInformeMaestranza(o); break;
                case OrdenMaestranzaRow o when btn.Classes.Contains("mz-despachar"): vm.PedirDespacharMaestranza(o); break;
                case OrdenMaestranzaRow o when btn.Classes.Contains("mz-guia"):    vm.GuiaDeMaestranza(o); break;
                case OrdenMaestranzaRow o when btn.Classes.Contains("mz-reabrir"): vm.ReabrirMaestranza(o); break;
                case OrdenMaestranzaRow o when btn.Classes.Contains("mz-anular"):  vm.PedirAnularMaestranza(o); break;
                case RevisionTallerRow rv when btn.Classes.Contains("rv-fotos"):   vm.VerFotosRevision(rv); break;
                case PersonaHorasRow ph when btn.Classes.Contains("mh-quitar"):    vm.QuitarElegido(ph); break;
                case AdjuntoTallerRow at when btn.Classes.Contains("adj-abrir"):   vm.AbrirAdjunto(at); break;
                case AdjuntoTallerRow at when btn.Classes.Contains("adj-quitar"):  vm.QuitarAdjunto(at); break;
                // Unmatched buttons leave the event unhandled so it keeps bubbling.
                default: return;
            }
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        var tabla = this.FindControl<DataGrid>(nameof(TablaMaestranza));
        if (tabla is not null)
        {
            tabla.DoubleTapped += (_, _) =>
            {
                // Uses the selected row, not the tapped element, to choose the order.
                if (tabla.SelectedItem is OrdenMaestranzaRow o && DataContext is MaestranzaViewModel vm)
                {
                    vm.AbrirFichaMaestranza(o); // doble clic en la tabla de órdenes: abre su ficha
                }
            };
        }

        // Escape cierra lo de arriba, si lo hay.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Only marked handled when CerrarLoDeArriba reports it closed something, so otherwise
            // Escape keeps bubbling.
            if (e.Key == Key.Escape && DataContext is MaestranzaViewModel vm && vm.CerrarLoDeArriba())
            {
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: false);
    }
}
