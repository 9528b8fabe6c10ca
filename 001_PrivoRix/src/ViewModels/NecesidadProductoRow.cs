/*
 * Immutable display row for one product's required quantity, the clients behind it and whether it
 * has a recipe, with ready-made text for binding.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels
{
    public class NecesidadProductoRow
    {
        public long ProductoId { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string Unidad { get; init; } = "";
        /// <summary>
        /// CantidadTxt shows this with thousands grouping and at most three decimals, using
        /// InvComun.Cl separators.
        /// </summary>
        public double Cantidad { get; init; }
        public string Clientes { get; init; } = "";
        /// <summary><c>Cantidad</c> formateada para mostrar.</summary>
        public string CantidadTxt => Cantidad.ToString("#,##0.###", InvComun.Cl);
        /// <summary>Indica si el producto tiene receta.</summary>
        public bool ConReceta { get; init; }
        /// <summary>
        /// Empty when a recipe exists, so only products without one show a warning.
        /// </summary>
        public string AvisoReceta => ConReceta ? "" : "sin receta";
    }
}
