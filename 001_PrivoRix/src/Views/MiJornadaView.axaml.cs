using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System.Linq;

namespace PrivoRix.Views
{
    /// <summary>
    /// Vista de Mi jornada. Los botones de las opciones (vinientes de la
    /// plantilla del trabajador o del GO) llegan "en claro" desde la base,
    /// así que aquí se resuelve el tipo de botón por su clase CSS y se lanza
    /// el comando de vista correspondiente sobre el modelo. Un delegado único
    /// sobre el View evita que cada botón dependa de que su propio enlace de
    /// comando resuelva.
    /// </summary>
    public partial class MiJornadaView : UserControl
    {
        public MiJornadaView()
        {
            InitializeComponent();
            // A single bubbling handler on the view catches clicks from every button inside it,
            // including buttons generated from item templates. It is added after
            // InitializeComponent.
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                // Clicks that arrive before the DataContext is a MiJornadaViewModel are ignored.
                if (!(e.Source is Visual origen) || !(DataContext is MiJornadaViewModel m)) return;
                // The click source may be an element inside the button's content, so walk up to
                // the nearest Button. With nested buttons, the innermost one wins.
                var btn = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                // Both the Tag type and the CSS class must match. If a button carries several
                // option classes, the first matching case wins.
                switch (btn?.Tag)
                {
                    case OpcionJornada o when btn.Classes.Contains("op-trabajador"): m.ElegirTrabajador(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-obra-avance"): m.ElegirObraAvance(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-torre"): m.ElegirTorre(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-piso"): m.ElegirPiso(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-obra-inconv"): m.ElegirObraInconv(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-obra-material"): m.ElegirObraMaterial(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-vehiculo"): m.ElegirVehiculo(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-tarea"): m.AbrirTarea(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-proc"): m.AbrirProcedimiento(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-doc"): m.AbrirDocumento(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-programa"): m.MarcarActividad(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-orden-taller"): m.ElegirOrdenTaller(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-pieza-taller"): m.ElegirPiezaTaller(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-tipo-gasto"): m.ElegirTipoGasto(o); break;
                    case OpcionJornada o when btn.Classes.Contains("op-obra-gasto"): m.ElegirObraGasto(o); break;
                    case EventoJornada o when btn.Classes.Contains("op-evento"): m.TocarEvento(o); break;
                    case PendienteJornada o when btn.Classes.Contains("op-pendiente"): m.AbrirItem(o); break;
                    case MaterialJornada o when btn.Classes.Contains("op-material"): m.ElegirMaterial(o); break;
                    // Unrecognised clicks are left unhandled so they keep bubbling.
                    default: return;
                }
                e.Handled = true;
            }, RoutingStrategies.Bubble);
        }
    }
}
