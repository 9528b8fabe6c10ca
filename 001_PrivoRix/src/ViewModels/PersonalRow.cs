/*
 * Holds one worker's record as a plain data row, with derived text columns for name, initials and
 * flags, and a photo decoded on demand from a base64 string through PersonalPlanta. The class
 * raises no change notifications, so views bound to it see edits only when the row is rebound.
 */
using System;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public class PersonalRow
    {
        public long Id { get; set; }
        public string Rut { get; set; } = "";
        public string Nombres { get; set; } = "";
        public string Apellidos { get; set; } = "";
        public string Cargo { get; set; } = "";
        public string Comuna { get; set; } = "";
        public string Telefono { get; set; } = "";
        public string Email { get; set; } = "";
        public string Nacionalidad { get; set; } = "";
        public string Direccion { get; set; } = "";
        public string Fono { get; set; } = "";
        public string Movil { get; set; } = "";
        public string FechaNac { get; set; } = "";
        public string Sexo { get; set; } = "N";
        public double Comision { get; set; }
        public bool Vendedor { get; set; }
        public bool Activo { get; set; }
        public bool Planta { get; set; }
        public long? EstadoPostulacionId { get; set; }

        public string FotoBase64 { get; set; } = "";

        private Bitmap? _foto;
        /// <summary>
        /// The separate flag lets a null decode result be cached too, so Foto decodes at most once;
        /// changing FotoBase64 after the first read does not refresh Foto.
        /// </summary>
        private bool _fotoLeida;
        public Bitmap? Foto
        {
            get
            {
                if (!_fotoLeida) { _foto = PersonalPlanta.BitmapDe(FotoBase64); _fotoLeida = true; }
                return _foto;
            }
        }   // se decodifica sólo la primera vez que se pide

        public string Iniciales => PersonalPlanta.Iniciales(NombreCompleto);
        public string PlantaTexto => Planta ? "Sí" : "";

        /// <summary>
        /// Trim drops the spare space when a part is empty, e.g. Nombres "Ana" with empty Apellidos
        /// gives "Ana".
        /// </summary>
        public string NombreCompleto => $"{Nombres} {Apellidos}".Trim();
        public string Trabajador => $"{Apellidos} {Nombres}".Trim();
        public string VendedorTexto => Vendedor ? "Sí" : "No";
        public string ActivoTexto => Activo ? "ACTIVO" : "INACTIVO";
    }
}
