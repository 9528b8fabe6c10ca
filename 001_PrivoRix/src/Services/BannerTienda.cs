using System.IO;
using Microsoft.Data.Sqlite;
using Avalonia.Media.Imaging;
using PrivoRix.Data;

namespace PrivoRix.Services
{
    /// <summary>Un banner del slider de la tienda.</summary>
    public class BannerTienda
    {
        public long Id { get; set; }
        public string Nombre { get; set; } = "";
        public string Link { get; set; } = "";
        public string Titulo { get; set; } = "";
        public string Texto { get; set; } = "";
        public int Orden { get; set; }
        public bool Activo { get; set; } = true;
        public byte[]? Contenido { get; set; }
        public string MimeType { get; set; } = "image/jpeg";

        /// <summary>
        /// Size is shown in whole kilobytes, rounded: 1536 bytes shows as "2 KB".
        /// </summary>
        public string PesoTexto => Contenido == null || Contenido.Length == 0
            ? "Sin imagen" : $"{Contenido.Length / 1024.0:0} KB";
        public string ActivoTexto => Activo ? "Sí" : "No";

        /// <summary>Vista previa de la imagen tal cual, sin recorte ni redimensión;
        /// null si no hay imagen o no se puede leer.</summary>
        public Bitmap? Vista
        {
            get
            {
                // A new Bitmap is decoded on every read of this property; none is cached.
                if (Contenido == null || Contenido.Length == 0) return null;
                // The stream is disposed as soon as the Bitmap is built. Any decoding error gives
                // null, so a corrupt image leaves the preview empty instead of failing.
                try { using var ms = new MemoryStream(Contenido); return new Bitmap(ms); }
                catch { return null; }
            }
        }
    }
}
