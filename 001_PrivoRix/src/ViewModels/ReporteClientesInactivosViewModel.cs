/*
 * Row models that turn raw query values into display text, flags, link strings and brushes for
 * grid bindings. ClienteInactivoRow holds one inactive customer; its fields are set at creation
 * except Productos, and every derived member is recomputed on each read. FacturaClienteRow holds
 * one invoice plus a list of FacturaClienteItem lines that callers fill after construction. Date
 * and phone handling go through static helpers of other view models, and number formatting goes
 * through InvComun.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    // Filas para la grilla
    public class ClienteInactivoRow
    {
        public long   Id           { get; init; }
        public string Rut          { get; init; } = "";
        public string Cliente      { get; init; } = "";
        public string Contacto     { get; init; } = "";
        public string Telefono     { get; init; } = "";
        public string Email        { get; init; } = "";
        public string Comuna       { get; init; } = "";
        public string UltimaCompra { get; init; } = "";
        public int    DiasSinComprar { get; init; }
        public int    Facturas { get; init; }
        public double TotalHistorico { get; init; }
        public string Productos { get; set; } = "";

        public string ClienteTexto => Cliente.Length == 0 ? "-" : Cliente;
        /// <summary>
        /// An empty Rut shows as "-", and the separator appears only when Comuna has text, so Rut
        /// "" with Comuna "Centro" gives "- · Centro".
        /// </summary>
        public string RutComuna => (Rut.Length == 0 ? "-" : Rut) + (Comuna.Length > 0 ? " · " + Comuna : "");
        public bool TieneContacto   => Contacto.Length > 0;
        /// <summary>
        /// A phone counts only if normalization leaves something, so a value with no digits reads
        /// as missing here.
        /// </summary>
        public bool TieneTelefono   => ReporteClientesCaidaViewModel.NormalizarTelefono(Telefono).Length > 0;
        public bool TelefonoSinDigitos => Telefono.Length > 0 && !TieneTelefono; // tiene dato, pero no son dígitos (p.ej. "PENDIENTE")
        public bool TieneEmail      => Email.Length > 0;
        /// <summary>
        /// Checks the raw strings, so a phone holding only text like "PENDIENTE" keeps SinMedios
        /// false even though TieneTelefono is false.
        /// </summary>
        public bool SinMedios       => Telefono.Length == 0 && Email.Length == 0;
        /// <summary>
        /// Built from the normalized number, so an empty result still yields the bare prefix;
        /// bindings are expected to gate on TieneTelefono.
        /// </summary>
        public string UrlLlamar    => "tel:+" + ReporteClientesCaidaViewModel.NormalizarTelefono(Telefono);
        public string UrlWhatsApp  => "https://wa.me/" + ReporteClientesCaidaViewModel.NormalizarTelefono(Telefono);
        public string UrlEmail     => $"mailto:{Email}?subject={Uri.EscapeDataString("Hace tiempo que no te vemos — Nordavan")}&body={Uri.EscapeDataString("Hola " + Cliente + ",\n\nTe escribimos desde Nordavan porque hace un tiempo que no nos visitas.\n\nSaludos,")}";
        public string ProductosCorto { get
            {
            // Example: "A, B, C, D" splits into four parts, keeps "A, B, C" and appends "...",
            // while an empty Productos splits into one empty part and shows "-".
            var arr = Productos.Split(", ");
            var corto = string.Join(", ", arr.Take(3));
            return (corto.Length == 0 ? "-" : corto) + (arr.Length > 3 ? "..." : "");
        } }
        public string UltimaTexto => ReporteClientesInactivosViewModel.FechaDmy(UltimaCompra, "-");
        public string DiasTexto => DiasSinComprar.ToString(System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// DiasRojo and DiasAmbar split at 180 with no overlap, so exactly 180 days is ambar and
        /// 181 is rojo.
        /// </summary>
        public bool DiasRojo => DiasSinComprar > 180;
        public bool DiasAmbar => DiasSinComprar <= 180;
        public string FacturasTexto => Facturas.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public string TotalTexto => "$" + InvComun.N0(TotalHistorico);
        private static readonly IBrush FilaPeligro = new ImmutableSolidColorBrush(Color.Parse("#1FDC3545"));
        private static readonly IBrush FilaAviso   = new ImmutableSolidColorBrush(Color.Parse("#1FFFC107"));
        /// <summary>
        /// Typed as object so it can return either a brush or UnsetValue, which leaves the styled
        /// default background in place.
        /// </summary>
        public object FondoFila
        {
            get
            {
                // Checked from the highest threshold down: 400 days gives FilaPeligro, 200 gives
                // FilaAviso, and 180 or fewer falls through to UnsetValue.
                if (DiasSinComprar > 365) return FilaPeligro;
                if (DiasSinComprar > 180) return FilaAviso;
                return AvaloniaProperty.UnsetValue;
            }
        }
    }

    public class FacturaClienteItem
    {
        public string Codigo         { get; init; } = "";
        public string Producto       { get; init; } = "";
        public double Cantidad       { get; init; }
        public double PrecioUnitario { get; init; }
        public double Subtotal       { get; init; }

        public string CodigoTexto   => Codigo.Length == 0 ? "-" : Codigo;
        public string ProductoTexto => Producto.Length == 0 ? "-" : Producto;
        public string CantidadTexto => Cantidad.ToString("#,##0.##", InvComun.Cl);
        public string PrecioTexto   => "$" + InvComun.N0(PrecioUnitario);
        public string SubtotalTexto => "$" + InvComun.N0(Subtotal);
    }

    public class FacturaClienteRow
    {
        public long   Id           { get; init; }
        public string Fecha        { get; init; } = "";
        public string DocNumero    { get; init; } = "";
        public string TipoDocumento { get; init; } = "";
        public string EstadoPago   { get; init; } = "";
        public double Total        { get; init; }
        /// <summary>
        /// Get-only and created empty, so items are added to this list rather than assigned, which
        /// TieneItems and SinItems then reflect.
        /// </summary>
        public List<FacturaClienteItem> Items { get; } = new();

        public string TipoTexto      => (TipoDocumento ?? "").ToUpperInvariant();
        public string NumeroTexto    => "N° " + (DocNumero.Length == 0 ? "-" : DocNumero);
        public string FechaTexto     => ReporteClientesInactivosViewModel.FechaDmy(Fecha, "-");
        public string EstadoTexto    => EstadoPago.Length == 0 ? "-" : EstadoPago.ToUpperInvariant();
        private static readonly IBrush Verde = new ImmutableSolidColorBrush(Color.Parse("#198754"));
        private static readonly IBrush Rojo  = new ImmutableSolidColorBrush(Color.Parse("#DC3545"));
        private static readonly IBrush Gris  = new ImmutableSolidColorBrush(Color.Parse("#6C757D"));
        /// <summary>
        /// Compared in upper case, so "pagado" also maps to Verde, and any other value, including
        /// empty or null, falls to Gris.
        /// </summary>
        public IBrush EstadoFondo => (EstadoPago ?? "").ToUpperInvariant() switch
        {
            "PAGADO" => Verde,
            "DEBE"   => Rojo,
            _        => Gris
        };
        public string TotalTexto     => "$" + InvComun.N0(Total);
        public bool   TieneItems     => Items.Count > 0;
        public bool   SinItems       => Items.Count == 0;
    }
}
