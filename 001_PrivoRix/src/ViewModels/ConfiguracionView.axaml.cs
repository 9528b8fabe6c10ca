/*
 * Wraps subscription items and contracted modules as display rows for the configuration view. The
 * rows turn an item's state strings into flags and Spanish texts the view can bind to without
 * logic of its own. SuscripcionRow reads everything through Item, so Item must be set at init
 * before any property is read.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public sealed class SuscripcionRow
    {
        public SuscripcionService.Item Item { get; init; } = null!;
        public string Nombre => Item.Nombre;
        public string EstadoTxt => Item.EstadoTxt;
        public bool EsActiva => Item.Estado == "activa";
        public bool EsAlerta => Item.Estado is "cancelada" or "vencida" or "error";
        /// <summary>
        /// The three flags split every state: "activa" is EsActiva; "cancelada", "vencida" and
        /// "error" are EsAlerta; anything else, such as "terminada", is EsNeutra, so exactly one is
        /// true.
        /// </summary>
        public bool EsNeutra => !EsActiva && !EsAlerta;
        public bool PuedeCancelar => Item.PuedeCancelar;
        public bool PuedeReanudar => Item.PuedeReanudar;

        public string Detalle
        {
            get
            {
                // The one-time check runs before the state switch, so a "unico" item shows no
                // monthly text whatever its Estado.
                if (Item.Tipo == "unico") return "Pago único: sin mensualidad.";
                // States without their own arm, including "error", fall to the default text.
                return Item.Estado switch
                {
                    "activa"     => TiendaService.Pesos(Item.Precio) + " al mes · pagado hasta el " + Item.PagadoHasta,
                    "cancelada"  => "Cancelada: la usas hasta el " + Item.PagadoHasta + " y no se vuelve a cobrar.",
                    "vencida"    => "En pausa desde el " + Item.PagadoHasta + ": paga el mes siguiente y vuelve a funcionar.",
                    "terminada"  => "Terminada. Puedes volver a contratarla cuando quieras.",
                    _            => "La estamos preparando.",
                };
            }
        }
    }

    public sealed class ModuloContratadoRow
    {
        public string Clave { get; init; } = "";
        public string Nombre { get; init; } = "";
        public bool Activo { get; init; }
        public string EstadoTxt => Activo ? "Contratado" : "No contratado";
    }
}
