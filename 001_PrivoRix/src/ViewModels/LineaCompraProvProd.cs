/*
 * Wraps one service purchase line for a table row, exposing raw values for sorting and es-CL
 * formatted strings for display.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>Fila de la tabla de líneas (un documento compra/nota de crédito × producto).</summary>
    public sealed class LineaCompraProvProd
    {
        /// <summary>
        /// Must be set at creation, since every property reads it.
        /// </summary>
        public ComprasProveedorProductoService.Linea L { get; init; } = null!;
        private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

        public DateTime Fecha => L.Fecha;
        public string FechaTxt => L.Fecha.ToString("dd-MM-yyyy");
        public string Proveedor => L.Proveedor;
        /// <summary>
        /// Trim drops the joining space when either part is empty.
        /// </summary>
        public string Documento => (Corto(L.TipoDoc) + " " + L.Folio).Trim();
        public string Codigo => L.Codigo;
        public string Producto => L.Producto;
        public double Cantidad => L.Cantidad;
        public string CantidadTxt => L.SinCantidad ? ""
            : L.Cantidad.ToString("#,##0.###", Cl) + (L.Unidad.Length > 0 ? " " + L.Unidad : "");
        /// <summary>
        /// Unit net price, for example Neto 15000 over Cantidad 3 gives 5000; quantities within
        /// 1e-6 of zero give 0 to avoid division by zero.
        /// </summary>
        public double Precio => Math.Abs(L.Cantidad) > 1e-6 ? L.Neto / L.Cantidad : 0;
        /// <summary>
        /// Blank when the line has no quantity, rather than showing a zero price.
        /// </summary>
        public string PrecioTxt => (L.SinCantidad || Math.Abs(L.Cantidad) < 1e-6) ? ""
            : "$" + Precio.ToString("#,##0.##", Cl);
        public double Neto => L.Neto;
        public string NetoTxt => "$" + L.Neto.ToString("#,##0", Cl);
        public bool EsNotaCredito => L.EsNotaCredito;
        /// <summary>
        /// Only lines with a positive purchase id can be opened.
        /// </summary>
        public bool PuedeVer => L.CompraId > 0;

        private static string Corto(string tipo)
        {
            // Credit notes become "NC", invoice types containing "xenta" become "FE exenta", and
            // any other type passes through unchanged.
            if (ComprasProveedorProductoService.EsNotaCredito(tipo)) return "NC";
            if (tipo.StartsWith("Factura", StringComparison.OrdinalIgnoreCase))
                return tipo.Contains("xenta", StringComparison.OrdinalIgnoreCase) ? "FE exenta" : "Factura";
            return tipo;
        }
    }
}
