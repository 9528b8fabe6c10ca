/*
 * Holds one branch's editable fields as a plain row, with two read-only properties that turn its
 * flags into upper-case text for display.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public class SucursalFila
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = "";
        public string Abreviatura { get; set; } = "";
        public string Comuna { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string Fono { get; set; } = "";
        public string Caja { get; set; } = "";
        public bool Consignacion { get; set; }
        /// <summary>
        /// Starts as true, so a new row shows "ACTIVO" until Activo is set to false.
        /// </summary>
        public bool Activo { get; set; } = true;
        public string EstadoTexto => Activo ? "ACTIVO" : "INACTIVO";
        public string ConsignacionTexto => Consignacion ? "SI" : "NO";
    }
}
