using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.Views;
using System;
using System.Collections.Generic;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// ViewModel del POS: búsqueda de productos, carrito, importe y finalización de venta.
    /// </summary>
    public partial class VentasViewModel : ViewModelBase, IRefrescable
    {
        public static bool ConsultarSiiPorRut { get; set; } = true;

        /// <summary>
        /// Collapses runs of spaces and trims the ends after uppercasing, so "  ana   pérez "
        /// becomes "ANA PÉREZ". The result is always single-spaced, and an all-space input gives an
        /// empty string.
        /// </summary>
        internal static string NormalizarNombre(string s) => string.Join(" ", s.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

        private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");

        // ===== Fotos de artículo: caché + generación en 2º plano (la ficha no congela el POS) =====
        private static readonly object FotosLock = new();
        /// <summary>
        /// Shared by every instance and guarded by FotosLock. Sig is stored next to the bitmap, and
        /// either one may be null.
        /// </summary>
        private static readonly Dictionary<long, (string? Sig, Bitmap? Bmp)> Fotos = new();
        /// <summary>
        /// Ids in the order they were cached, kept beside Fotos so the cache has an insertion
        /// order.
        /// </summary>
        private static readonly Queue<long> FotosOrden = new();
        /// <summary>
        /// Ids whose photo is being built in the background, so the same id is not queued twice.
        /// </summary>
        private static readonly HashSet<long> FotosEnCurso = new();

        private void ResolverRutDocRapido(string rut) => ResolverRut(rut, UsarFichaEnDocRapido);

        /// <summary>
        /// Maps only Id, Rut, RazonSocial and Direccion into the ficha. Any other field keeps its
        /// default.
        /// </summary>
        private void UsarClienteEnDocRapido(ClienteItem c) => UsarFichaEnDocRapido(
            new FichaCliente { Id = c.Id, Rut = c.Rut, RazonSocial = c.RazonSocial, Direccion = c.Direccion });

        // --- Factura del cobro (modo rápido) ---
        private void ResolverRutFactura(string rut) => ResolverRut(rut, UsarClienteFactura);

        private void UsarClienteItemFactura(ClienteItem c) => UsarClienteFactura(
            new FichaCliente { Id = c.Id, Rut = c.Rut, RazonSocial = c.RazonSocial, Direccion = c.Direccion });

        /// <summary>¿Este equipo puede abrir el portal del SII (Windows o macOS)? En Linux no.</summary>
        public static bool FacturaSiiEnEsteEquipo { get; set; } = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();

        [RelayCommand] private void VerSuper() { L.AbrirUrl("https://super.lider.cl/"); NotificatorGlobal.MostrarNotificacion("Super Líder", "Abriendo Super Líder en el navegador…", NotificatorEstilo.Info, 2500); }
        public override void Refrescar() { CargarCarrito(); }

        private sealed record ProductoVenta(
            long Id, string Codigo, string Nombre, double Precio, double Stock, string Unidad, bool SinInventario);
    }
}
