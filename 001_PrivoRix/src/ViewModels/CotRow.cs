/*
 * Represents one document row for display, with text and numeric fields fixed at creation, a
 * bindable checked flag that can notify an owner through a callback, and derived status properties
 * for a pill badge.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels
{
    public partial class CotRow : ObservableObject
    {
        /// <summary>
        /// The toolkit generates a notifying Marcado property from this field, and its setter calls
        /// OnMarcadoChanged below.
        /// </summary>
        [ObservableProperty] private bool _marcado;

        public long   Id    { get; init; }
        public string Fecha { get; init; } = "";
        public string FechaOrden { get; init; } = "";
        public string Sucursal { get; init; } = "";
        public string Cliente  { get; init; } = "";
        public string Rut      { get; init; } = "";
        public string Documento { get; init; } = "";
        public string Numero    { get; init; } = "";
        public string Neto      { get; init; } = "";
        public string Iva       { get; init; } = "";
        public string Total     { get; init; } = "";

        public double NetoNum  { get; init; }
        public double IvaNum   { get; init; }
        public double TotalNum { get; init; }

        public string EstadoDocumento { get; init; } = "";
        public bool Anulado    { get; init; }
        public bool Convertido { get; init; }

        // Estado para la pildora
        public bool EnPildora => EstadoDocumento is "PENDIENTE" or "ANULADO" or "DEBE";
        /// <summary>
        /// This is the inverse of EnPildora, so it can bind directly to a visibility setting
        /// without a converter.
        /// </summary>
        public bool SinPildora => !EnPildora;
        /// <summary>
        /// PENDIENTE is shown as DEBE, while ANULADO and DEBE pass through unchanged.
        /// </summary>
        public string EstadoPildora => EstadoDocumento == "PENDIENTE" ? "DEBE" : EstadoDocumento;

        public string TipoDocumento { get; init; } = "";
        public bool PuedeAnular { get; init; }

        // Callback al cambiar el Marcado
        public System.Action? AlMarcar { get; set; }
        /// <summary>
        /// The generated setter calls this only when the new value differs, so setting the same
        /// value again does not fire AlMarcar.
        /// </summary>
        partial void OnMarcadoChanged(bool value) => AlMarcar?.Invoke();
    }
}
