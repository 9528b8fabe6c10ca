using Avalonia.Media.Imaging;
using System.IO;

namespace PrivoRix.Services
{
    // Categoría o subcategoría publicada en la tienda online.
    // Si SubcategoriaId == 0 es una categoría; si no, es una subcategoría de la CategoriaId indicada.
    public class CategoriaWeb
    {
        public long FichaId { get; set; }
        public long CategoriaId { get; set; }
        public long SubcategoriaId { get; set; }
        public string Nombre { get; set; } = "";
        public string Padre { get; set; } = "";
        public int Orden { get; set; }
        public byte[] Imagen { get; set; }          // ícono propio (opcional)
        public string DescripcionWeb { get; set; } = "";
        public bool VentaOnline { get; set; }

        /// <summary>
        /// Only positive ids mark a subcategory; zero or negative is treated as a category.
        /// </summary>
        public bool EsSubcategoria => SubcategoriaId > 0;
        public string NombreTexto => EsSubcategoria ? "   ↳ " + Nombre : Nombre;
        public string TipoTexto => EsSubcategoria ? "Subcategoría" : "Categoría";
        /// <summary>
        /// An empty array counts as no image, matching Vista; "Ícono" means the default icon is
        /// used.
        /// </summary>
        public string ImagenTexto => (Imagen != null && Imagen.Length > 0) ? "Sí" : "Ícono";

        // Miniatura para la columna del panel Web: el ícono propio si lo hay, si no null.
        public Bitmap Vista
        {
            get
            {
                if (Imagen == null || Imagen.Length == 0) return null;
                // A new Bitmap is decoded on every read; bytes that fail to decode yield null
                // rather than throwing, so the column just shows nothing.
                try { using (var ms = new MemoryStream(Imagen)) return new Bitmap(ms); }
                catch { return null; }
            }
        }
    }
}
