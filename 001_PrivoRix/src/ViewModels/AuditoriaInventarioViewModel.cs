/*
 * Wraps audit list records and audit line items as read-only display rows for binding. Each
 * computed property reads the wrapped Datos or Item and turns it into text or a boolean flag.
 * Number, date and quantity formatting is handed to AuditoriaInventarioService, and empty texts
 * fall back to "-". The rows keep no state beyond the wrapped record, so each value is recomputed
 * on every read.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila del listado de auditorías de inventario.</summary>
public sealed class AuditoriaFilaRow
{
    /// <summary>
    /// Defaults to a new instance, so a row built without Datos still has a record to read.
    /// </summary>
    public AuditoriaListado Datos { get; init; } = new();
    public long Id => Datos.Id;
    public string Numero => AuditoriaInventarioService.Numero(Datos.Id);
    public string Fecha => AuditoriaInventarioService.FechaHora(Datos.FechaInicio);
    public string FechaOrden => Datos.FechaInicio;
    public string Auditor => Datos.Auditor.Length > 0 ? Datos.Auditor : "-";
    public string Sucursal => Datos.Sucursal.Length > 0 ? Datos.Sucursal : "-";
    public string Estado => Datos.Estado.Length > 0 ? Datos.Estado : "-";
    /// <summary>
    /// Only the exact code "FINALIZADA" counts as finished; any other state, including an empty
    /// one, makes EstadoAbierta true.
    /// </summary>
    public bool EstadoFinalizada => Datos.Estado == "FINALIZADA";
    /// <summary>Recuento aún abierto.</summary>
    public bool EstadoAbierta => !EstadoFinalizada;
    public string Saldos => Datos.SaldosAplicados ? "Aplicados" : "Pendientes";
    public bool SaldosAplicados => Datos.SaldosAplicados;
    public bool SaldosPendientes => !Datos.SaldosAplicados;
    public string Items => AuditoriaInventarioService.Entero(Datos.TotalItems);
    public string Dif => AuditoriaInventarioService.Entero(Datos.ItemsConDiferencia);
    public bool HayDif => Datos.ItemsConDiferencia > 0;
    public bool SinDif => !HayDif;
    public string Merma => AuditoriaInventarioService.Cant(Datos.TotalMerma);
    public string Faltante => AuditoriaInventarioService.Cant(Datos.TotalFaltante);
    public string Sobrante => AuditoriaInventarioService.Cant(Datos.TotalSobrante);
}

/// <summary>Fila del detalle de una auditoría.</summary>
public sealed class AuditoriaDetalleRow
{
    public AuditoriaItem Item { get; init; } = new();
    public string Producto => Item.ProductoNombre.Length > 0 ? Item.ProductoNombre : "-";
    /// <summary>
    /// Joins code and unit with " · ", skipping empty parts: code "A12" with an empty unit gives
    /// "A12", and both empty gives "Sin código".
    /// </summary>
    public string SubLinea => string.Join(" · ", new[] { Item.ProductoCodigo, Item.UnidadNombre }
        .Where(v => v.Length > 0)) is { Length: > 0 } s ? s : "Sin código";
    public string Sistema => AuditoriaInventarioService.Cant(Item.StockSistema);
    public string Contado => AuditoriaInventarioService.Cant(Item.StockContado);
    public string Merma => AuditoriaInventarioService.Cant(Item.Merma);
    public string Real => AuditoriaInventarioService.Cant(Item.StockReal);
    /// <summary>
    /// The sign is dropped, so the direction of the difference shows only through Resultado and the
    /// Res flags.
    /// </summary>
    public string Diferencia => AuditoriaInventarioService.Cant(Math.Abs(Item.Diferencia));
    public string Resultado => AuditoriaInventarioService.EtiquetaIncidencia(Item.Incidencia);
    public string Nota => Item.Nota.Length > 0 ? Item.Nota : "-";
    public bool ResCuadra => Item.Incidencia == "CUADRA";
    /// <summary>
    /// Ordinal prefix match, so any incidence code starting with "FALTANTE" sets this flag.
    /// </summary>
    public bool ResSobrante => Item.Incidencia.StartsWith("SOBRANTE", StringComparison.Ordinal);
    public bool ResFaltante => Item.Incidencia.StartsWith("FALTANTE", StringComparison.Ordinal);
    public bool ResMerma => Item.Incidencia == "MERMA";
    /// <summary>
    /// Matching counts and surpluses are green; shortages and MERMA are not.
    /// </summary>
    public bool ResVerde => ResCuadra || ResSobrante;
}
