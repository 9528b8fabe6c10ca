using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace PrivoRix.ViewModels
{
    /// <summary>Celda de costo de un mes: el mes (Mes), el texto a mostrar
    /// (Valor) e indicación de si hay dato para ese mes (ConDato).</summary>
    public record CostoMesCelda(string Mes, string Valor, bool ConDato);

    /// <summary>Ítem del combo de proveedores. Favorito marca a los
    /// proveedores favoritos; NoFavorito es su contrario.</summary>
    public class CostoProveedorItem
    {
        public string Proveedor { get; init; } = "";
        public string NombreCorto { get; init; } = "";
        public bool Favorito { get; init; }
        /// <summary>
        /// Derived on each read from Favorito, which is init-only, so the two can never disagree.
        /// </summary>
        public bool NoFavorito => !Favorito;
    }

    /// <summary>Fila de la tabla de sugerencias de compra. Marcado indica si
    /// la sugerencia está elegida; Activo indica si la fila está activa.</summary>
    public partial class CostoSugerencia : ObservableObject
    {
        /// <summary>Se invoca cada vez que cambia Marcado.</summary>
        internal Action<CostoSugerencia>? AlMarcar;
        /// <summary>Posición de la fila en la tabla.</summary>
        public int Indice { get; init; }
        public string Producto { get; init; } = "";
        public string Proveedor { get; init; } = "";
        /// <summary>
        /// The toolkit generates the Marcado property and its change notification from this field.
        /// </summary>
        [ObservableProperty]
        private bool _marcado;
        [ObservableProperty]
        private bool _activo;
        /// <summary>
        /// The toolkit calls this only when the stored value really changes, so setting Marcado to
        /// its current value never raises AlMarcar. The row passes itself, so one handler can serve
        /// every row.
        /// </summary>
        partial void OnMarcadoChanged(bool value) => AlMarcar?.Invoke(this);
    }
}
