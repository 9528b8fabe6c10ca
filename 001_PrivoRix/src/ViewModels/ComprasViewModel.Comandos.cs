/*
 * Binds the purchases screen's commands to their work. Most commands pass an async method and an
 * action label to EjecutarAsync. The rest toggle panel visibility flags (MercadoLibre, SII,
 * detail, downloads), clear the SII dates, or add and remove entries in LineasCompra. The detail
 * and free-line commands share LineasCompra with the purchase editor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace PrivoRix.ViewModels;

/// <summary>Lista y carga de facturas de compra.</summary>
public partial class ComprasViewModel : ViewModelBase, IRefrescable
{
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Static, so the value is shared by every instance of this view model and outlives any single
    /// one; it starts as an empty string.
    /// </summary>
    public static string EncargoAlEntrar { get; set; } = "";

    /// <summary>
    /// Each task-returning command hands EjecutarAsync a method group or lambda plus a
    /// human-readable label for that action.
    /// </summary>
    [RelayCommand] private System.Threading.Tasks.Task AbrirMercadoLibre() => EjecutarAsync(MercadoLibre, "Abrir MercadoLibre");
    [RelayCommand] private System.Threading.Tasks.Task ConectarMercadoLibre() => EjecutarAsync(ConectarMercadoLibreAsync, "Conectar MercadoLibre");
    [RelayCommand] private void CerrarApareoMl() => MostrarApareoMl = false;
    [RelayCommand] private void CerrarMercadoLibre() => MostrarMercadoLibre = false;

    // --- Importar órdenes de MercadoLibre ---
    [RelayCommand] private System.Threading.Tasks.Task BuscarOrdenesMl() => EjecutarAsync(BuscarOrdenesMlAsync, "Revisar MercadoLibre");
    [RelayCommand] private System.Threading.Tasks.Task ImportarSeleccionadasMl() => EjecutarAsync(ImportarSeleccionadasMlAsync, "Importar a Gescom");
    [RelayCommand] private void AbrirDescargarFacturas() => AbrirDescargarFacturasAsync();
    [RelayCommand] private void CerrarDescargarFacturas() => MostrarDescargarFacturas = false;
    [RelayCommand] private System.Threading.Tasks.Task DescargarDesdeMercadoLibre() => EjecutarAsync(BajarDeMercadoLibreAsync, "Descargar desde MercadoLibre");
    [RelayCommand] private System.Threading.Tasks.Task DescargarDesdeSii() => EjecutarAsync(BajarDeSiiAsync, "Descargar desde SII");
    /// <summary>
    /// Closes the download panel first, then asks the host to switch pages; if no navigation
    /// handler is attached, only the panel closes.
    /// </summary>
    [RelayCommand] private void IrASubidaMasiva() { CerrarDescargarFacturas(); RequestNavigation?.Invoke("Descargar documentos"); }
    [RelayCommand] private void CerrarSii() => MostrarSii = false;
    /// <summary>
    /// Setting both ends to null removes the SII date range entirely rather than narrowing it.
    /// </summary>
    [RelayCommand] private void QuitarFechasSii() { SiiDesde = null; SiiHasta = null; }
    [RelayCommand] private System.Threading.Tasks.Task VerMasAntiguosSii() => EjecutarAsync(VerMasAntiguosSiiAsync, "Ver más antiguos");
    [RelayCommand] private System.Threading.Tasks.Task BuscarSii() => EjecutarAsync(BuscarSiiAsync, "Buscar en SII");
    [RelayCommand] private System.Threading.Tasks.Task ImportarSii() => EjecutarAsync(ImportarSiiAsync, "Importar facturas del SII");

    // ===== Detalle (crear y visualizar una factura de compra) =====

    [RelayCommand] private System.Threading.Tasks.Task VerDetalle(CompraRow? f) => EjecutarAsync(() => VerDetalleAsync(f), "Ver factura de compra");
    [RelayCommand] private void CerrarDetalleCompra() => DetalleCompraVisible = false;
    /// <summary>
    /// The new line gets the Productos list so it can offer the known products.
    /// </summary>
    [RelayCommand] private void AgregarLineaCompra() => LineasCompra.Add(new LineaCompraVM(Productos));
    [RelayCommand] private void AnularCompra() => EjecutarAsync(AnularCompraAsync, "Anular factura de compra");
    [RelayCommand] private void GuardarDetalle() => EjecutarAsync(GuardarDetalleAsync, "Guardar factura de compra");

    // ===== Proveedores (RUT) =====

    [RelayCommand] private System.Threading.Tasks.Task NuevoProveedor() => EjecutarAsync(NuevoProveedorAsync, "Nuevo proveedor");

    /// <summary>
    /// Builds a free-text line from the trimmed inputs, with "* " prefixed to the description, e.g.
    /// LibreDesc " Flete " becomes "* Flete". Each line gets the writer of its own new unbounded
    /// channel, whose reader is not kept here.
    /// </summary>
    [RelayCommand] private void AgregarLibre() => LineasCompra.Add(LineaCompraVM.DeDetalle(
        $"* {LibreDesc.Trim()}", LibreCant.Trim(), LibreNeto.Trim(), Channel.CreateUnbounded<IEnumerable<int>?>().Writer, false));
    /// <summary>
    /// The view may pass a null parameter, so null is ignored instead of being passed to Remove.
    /// </summary>
    [RelayCommand] private void Quitar(LineaCompraVM? l) { if (l is not null) LineasCompra.Remove(l); }

    [RelayCommand] private void Guardar() => EjecutarAsync(GuardarPresupuestoAsync, "Guardar encargo");
}
