using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>El pantallazo de una característica que está en OTRO módulo: al navegar a ella, en
    /// vez de eso.</summary>
    public partial class ModuloBloqueadoViewModel : ViewModelBase
    {
        /// <summary>
        /// Builds the screen shown in place of a feature whose module is not active; clave selects
        /// the module and funcion only feeds the title.
        /// </summary>
        public ModuloBloqueadoViewModel(string clave, string funcion)
        {
            Clave = clave;
            Funcion = funcion;

            // Session.Modulos holds tuples, so FirstOrDefault returns a default tuple with null
            // fields when no key matches rather than throwing.
            var m = Session.Modulos.FirstOrDefault(x => x.Item1 == clave);
            // With no matching module the raw key is shown as its name, so the title never carries
            // an empty name.
            Modulo = m.Item2 ?? clave;
            // Detalle falls back to an empty string, so a module with no entry in Incluye and no
            // session match shows a single blank point.
            Detalle = m.Item3 ?? "";

            // Los puntos de cada módulo están escritos acá, y se muestran TODOS; si el módulo no
            // tiene lista, se muestra su detalle.
            Puntos = Incluye.TryGetValue(clave, out var puntos) ? puntos : new[] { Detalle };
        }

        /// <summary>Lo que cada módulo incluye, uno por uno — lo que el cliente recibe al activarlo,
        /// no la descripción comercial del módulo.</summary>
        private static readonly System.Collections.Generic.Dictionary<string, string[]> Incluye = new()
        {
            ["bodega_ubicaciones"] = new[]
            {
                "Ubicaciones por pasillo, estante y nivel (A-01-3), creadas de una vez.",
                "Dónde está cada producto y cuánto hay en cada lugar.",
                "Lo que llegó y todavía no tiene lugar («sin ubicar»), para guardarlo.",
                "Mover entre ubicaciones sin tocar el stock.",
                "Lista de retiro para la producción del día: de qué estante sacar cada material.",
                "Lo vendido que no se retiró de su ubicación se descuenta con un clic, para que todo cuadre.",
            },
            ["etiquetas"] = new[]
            {
                "Etiquetas de productos con su nombre, precio (o precio de oferta) y código de barras EAN-13 o Code 128.",
                "Etiquetas de lotes con su fecha de elaboración y vencimiento, para saber qué se usa primero.",
                "Pallets: se arman con sus lotes, llevan su etiqueta grande y se despachan y reciben escaneándolos.",
                "Impresora térmica de etiquetas (50 × 25, 60 × 40, 100 × 50 o 100 × 150 mm) u hojas carta autoadhesivas.",
                "Un lector que reconoce cualquier código: pallet, lote, producto u orden, y avisa si está retenido o vencido.",
            },
            ["puntos"] = new[]
            {
                "Cada compra suma puntos a la cuenta del cliente, según la forma de pago que usted defina.",
                "Inscripción en la caja con la autorización del cliente, registrada como pide la Ley 21.719.",
                "Canje de puntos como descuento, con el mínimo y el tope que usted decida.",
                "El saldo aparece en la caja y en cada comprobante.",
                "Consulta por cliente e informe de compras y tendencias, en PDF y Excel.",
            },
            ["inventario_avanzado"] = new[]
            {
                "Stock disponible de verdad: lo que hay menos lo reservado para producción, lo vendido sin despachar y lo retenido o vencido.",
                "Qué falta y no está pedido, y qué ya viene en camino.",
                "Clasificación ABC: los pocos productos que mueven la mayor parte de la plata, para cuidarlos primero.",
                "Rotación: cuántas veces al año sale cada producto, días de inventario y para cuántos días alcanza lo que hay.",
                "Plata quieta: lo que lleva meses sin moverse, con su valor en bodega.",
                "Todo exportable a Excel.",
            },
        };

        /// <summary>
        /// Clave must match both a key in Session.Modulos and one in Incluye; a key present in only
        /// one shows partial information.
        /// </summary>
        public string Clave { get; }
        public string Funcion { get; }
        public string Modulo { get; }
        public string Detalle { get; }

        /// <summary>Cada punto en su renglón.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Puntos { get; }

        /// <summary>Lo mismo, sin los signos de adorno: para leerlo en voz alta.</summary>
        public System.Collections.Generic.IReadOnlyList<string> PuntosTelefono => Novedades.ParaTelefono(Puntos);

        /// <summary>
        /// Funcion and Modulo are both quoted in guillemets, matching the style of the listed
        /// points.
        /// </summary>
        public string Titulo => $"«{Funcion}» es parte del módulo adicional «{Modulo}»";

        /// <summary>El formulario de contacto para solicitar el módulo, con el producto ya indicado.</summary>
        public const string UrlSolicitud = "https://evrera.example/contacto.php?producto=gescom";

        /// <summary>
        /// The generated command is SolicitarCommand; it only opens the contact form in the
        /// system's browser and records nothing itself.
        /// </summary>
        [RelayCommand]
        private void Solicitar() => Plataforma.AbrirEnSistema(UrlSolicitud);
    }
}
