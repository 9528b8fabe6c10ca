namespace PrivoRix.Services
{
    // Ficha de producto publicado para la tienda (datos web + estado en línea).
    public class ProductoWeb
    {
        public long ProductoId { get; set; }
        public long FichaId { get; set; }
        public string Codigo { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string Categoria { get; set; } = "";
        public double Precio { get; set; }
        public string NombreWeb { get; set; } = "";
        public string DescripcionCorta { get; set; } = "";
        public string Etiquetas { get; set; } = "";
        public bool VentaOnline { get; set; }
        /// <summary>
        /// Defaults to true, so a new record counts as published unless told otherwise.
        /// </summary>
        public bool Publicado { get; set; } = true;
        public int Orden { get; set; }
        public bool Destacado { get; set; }
        public bool TieneFoto { get; set; }
        public int Ventas90d { get; set; }
        /// <summary>
        /// Display text is derived on each read, so it follows Precio without extra notification.
        /// </summary>
        public string PrecioTexto => TiendaService.Pesos(Precio);
        /// <summary>
        /// Publicado only matters while VentaOnline is true; a product not sold online shows "No
        /// está en línea" whatever Publicado holds.
        /// </summary>
        public string PublicadoTexto => VentaOnline ? (Publicado ? "Sí" : "Oculto") : "No está en línea";
        public string DestacadoTexto => Destacado ? "★" : "";
        public string FotoTexto => TieneFoto ? "Sí" : "Sin foto";
        // Nombre con el que el cliente ve el producto en la tienda: el nombre web si está cargado, si no el del local.
        public string NombreEnTienda => NombreWeb.Length > 0 ? NombreWeb : Nombre;
    }
}
