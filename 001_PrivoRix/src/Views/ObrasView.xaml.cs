/*
 * Wraps an Obra with an optional order number so a view can bind to flat display properties that
 * mostly read through to the wrapped Obra.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using PrivoRix.ViewModels;
using PrivoRix.Services;

namespace PrivoRix.Views;

public partial class ObrasView : UserControl
{
    public class ObraRow
    {
        /// <summary>
        /// Must be set before any forwarding property is read.
        /// </summary>
        public Obra Obra { get; set; } = null!;
        public int? Orden { get; set; }
        public string Nombre      => Obra.Nombre;
        public string ClienteNombre => Obra.ClienteNombre ?? "";
        public string? ObraNro    => Obra.ObraNro;
        public string Tipo        => Obra.Tipo;
        public string Estado      => Obra.Estado;
        /// <summary>
        /// Orden 3 gives "#3"; without Orden this is null and VerOrden is false.
        /// </summary>
        public string? OrdenStr   => Orden.HasValue ? "#" + Orden.Value : null;
        public bool   VerOrden    => Orden.HasValue;
    }
}
