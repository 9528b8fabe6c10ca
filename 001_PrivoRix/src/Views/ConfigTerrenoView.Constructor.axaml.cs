/*
 * Wires this view's controls to its ConfigTerrenoViewModel in code-behind. One bubbling click
 * handler on the whole control finds the clicked button and picks a view-model action from the row
 * type in its Tag and its style class. Other handlers cover the map zoom buttons, choosing a
 * worker photo, searching the map on Enter, opening editors on double tap, and closing the top
 * panel on Escape. Each handler reads DataContext when the event fires, so the view model can be
 * set or replaced after construction.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ConfigTerrenoView : UserControl
    {
        public ConfigTerrenoView()
        {
            // Must run before the FindControl lookups below, which skip their handler when the
            // named control is not found.
            InitializeComponent();
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Visual v || DataContext is not ConfigTerrenoViewModel vm) return;
                // The click source may be text or an icon inside the button, so the search climbs
                // from the source itself to the nearest enclosing Button.
                var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                // Both the Tag's row type and the class must match, e.g. an ItemProtocoloRow on an
                // "it-bajar" button calls MoverItem(it, +1); a null button or Tag falls to
                // default.
                switch (btn?.Tag)
                {
                    case ObraTerrenoRow o when btn.Classes.Contains("ob-editar"): vm.EditarObra(o); break;
                    case CuadrillaRow c when btn.Classes.Contains("cu-editar"): vm.EditarCuadrilla(c); break;
                    case MiembroFila mf when btn.Classes.Contains("cu-quitar"): vm.QuitarMiembro(mf); break;
                    case TrabajadorRow t when btn.Classes.Contains("tr-editar"): vm.EditarTrabajador(t); break;
                    // Lista editable de una obra: subir/bajar/editar/quitar un ítem.
                    case ItemProtocoloRow it when btn.Classes.Contains("it-subir"): vm.MoverItem(it, -1); break;
                    case ItemProtocoloRow it when btn.Classes.Contains("it-bajar"): vm.MoverItem(it, +1); break;
                    case ItemProtocoloRow it when btn.Classes.Contains("it-editar"): vm.EditarItem(it); break;
                    case ItemProtocoloRow it when btn.Classes.Contains("it-quitar"): vm.PedirEliminarItem(it); break;
                    // Unmatched clicks stay unhandled and keep bubbling.
                    default: return;
                }
                e.Handled = true;
            });
            // Foto del trabajador: selector de archivo.
            if (this.FindControl<Button>("BotonFotoTrabajador") is { } foto)
                foto.Click += async (_, _) =>
                {
                    // A photo is set only when the picker returns a non-null path.
                    if (DataContext is ConfigTerrenoViewModel vm && await TerrenoFotos.Elegir(this) is { } p)
                        vm.FijarFotoTrab(p);
                };
            // Botones de zoom del mapa.
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                // The map is looked up on every click; without it, zoom clicks do nothing.
                if (e.Source is not Visual v || this.FindControl<MapaTeselas>("MapaObra") is not { } m) return;
                var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                if (btn == null) return;
                if (btn.Classes.Contains("zoom-mas")) m.CambiarZoom(+1);
                else if (btn.Classes.Contains("zoom-menos")) m.CambiarZoom(-1);
            });

            if (this.FindControl<TextBox>("BuscarObraMapa") is { } buscarMapa)
                buscarMapa.KeyDown += (_, e) =>
                {
                    if (e.Key == Key.Enter && DataContext is ConfigTerrenoViewModel vm)
                    {
                        // Marking Enter handled keeps it from bubbling further.
                        vm.BuscarEnMapaCommand.Execute(null);
                        e.Handled = true;
                    }
                };
            // Doble clic sobre el renglón abre la ficha táctil (más práctico en campo
            // que estirarse hasta el botón Editar).
            if (this.FindControl<DataGrid>("TablaObras") is { } obras)
                obras.DoubleTapped += (_, _) =>
                {
                    // Uses the grid's selected row, not the tapped point.
                    if (obras.SelectedItem is ObraTerrenoRow o && DataContext is ConfigTerrenoViewModel vm)
                        vm.EditarObra(o);
                };
            if (this.FindControl<DataGrid>("TablaTrabajadores") is { } trab)
                trab.DoubleTapped += (_, _) =>
                {
                    if (trab.SelectedItem is TrabajadorRow t && DataContext is ConfigTerrenoViewModel vm)
                        vm.EditarTrabajador(t);
                };
            // Escape cierra la ficha o el diálogo que está abierto.
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                // Escape is consumed only when CerrarLoDeArriba reports that it closed something;
                // otherwise it keeps bubbling.
                if (e.Key == Key.Escape
                    && DataContext is ConfigTerrenoViewModel vm
                    && vm.CerrarLoDeArriba())
                    e.Handled = true;
            }, RoutingStrategies.Bubble);
        }
    }
}
