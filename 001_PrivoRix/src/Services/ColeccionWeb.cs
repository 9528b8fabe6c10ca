/*
 * Holds a store product collection with its id, name, active flag, order and product id/name
 * pairs, plus display text for its flag and count.
 */
using System.Collections.Generic;

namespace PrivoRix.Services
{
    // Colección de productos de la tienda.
    public class ColeccionWeb
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = "";
        public bool Activo { get; set; } = true;
        public int Orden { get; set; }
        public List<(long productoId, string nombre)> Productos { get; set; } = new List<(long, string)>();

        public string ActivoTexto => Activo ? "Sí" : "No";
        /// <summary>
        /// A count of 1 gives "1 producto"; any other count, including 0, uses the plural, as in "0
        /// productos".
        /// </summary>
        public string ProductosTexto => Productos.Count + (Productos.Count == 1 ? " producto" : " productos");
    }
}
