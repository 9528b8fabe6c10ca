/*
 * Wraps cylinder stock totals, movements, rental stays, deposits and load results as display rows
 * whose read-only properties format values for the views. Each row computes its text, colour and
 * flags from its wrapped data every time a property is read. Money goes through
 * EnvioDocumento.Pesos, colours come from Paleta, and dates use the "dd-MM-yyyy HH:mm" pattern.
 * The boolean flags compare raw state and type strings so the views can pick a style per state.
 * Only CilPillMov raises change notifications, for its selection state.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Stock de cilindros por gas (Listar).</summary>
public record CilResumenGas(string Gas, int Disponibles, int Arrendados, int Vacios, int Eliminados)
{
    /// <summary>
    /// Eliminados is left out, so the total counts only cylinders still in circulation.
    /// </summary>
    public int Total => Disponibles + Arrendados + Vacios;
    public bool HayDisponibles => Disponibles > 0;
    public bool HayArrendados => Arrendados > 0;
    public bool HayVacios => Vacios > 0;
    public bool HayTotal => Total > 0;
    public bool HayEliminados => Eliminados > 0;
}

/// <summary>Cilindros arrendados por cliente, con cuánto deben (Listar).</summary>
public record CilResumenCliente(long ClienteId, string Cliente,
                                int Arrendados, int Vencidos, int PorVencer,
                                double Pendiente)
{
    /// <summary>
    /// Zero or negative debt shows as blank rather than as a zero amount.
    /// </summary>
    public string PendienteTxt => Pendiente > 0 ? EnvioDocumento.Pesos(Pendiente) : "";
    public bool HayArrendados => Arrendados > 0;
    public bool HayVencidos => Vencidos > 0;
    public bool HayPorVencer => PorVencer > 0;
    public bool HayPendiente => Pendiente > 0;
    /// <summary>
    /// Clients with overdue cylinders get a red count; all others stay grey.
    /// </summary>
    public IBrush VencidosFg => Vencidos > 0 ? Paleta.Rojo : Paleta.Gris;
}

/// <summary>Una línea de movimientos.</summary>
public record CilMovFila(CilindrosService.Movimiento M)
{
    public string Fecha => M.Fecha.ToString("dd-MM-yyyy HH:mm");
    public string Codigo => M.Codigo;
    public string Gas => M.Gas;
    public string Tipo => CilindrosService.NombreMovimiento(M.Tipo);
    /// <summary>
    /// Flags compare the stored type string exactly, so a type other than these five leaves every
    /// flag false.
    /// </summary>
    public bool EsIngreso => M.Tipo == "ingreso";
    public bool EsArriendo => M.Tipo == "arriendo";
    public bool EsRetorno => M.Tipo == "retorno";
    public bool EsReingreso => M.Tipo == "reingreso";
    public bool EsBaja => M.Tipo == "baja";
    public string Cliente => M.Cliente;
    public string Usuario => M.Usuario;
    public string Notas => M.Notas;
    public string Retira => M.Retira;
}

/// <summary>Una línea del historial de arriendos de un cilindro (Historial).</summary>
public record CilEstadiaFila(CilindrosService.Estadia E)
{
    public string Cliente => E.Cliente;
    public string Desde => E.Desde.ToString("dd-MM-yyyy HH:mm");
    /// <summary>
    /// A null Hasta means the stay is still open, and it shows as blank.
    /// </summary>
    public string Hasta => E.Hasta?.ToString("dd-MM-yyyy HH:mm") ?? "";
    public bool SigueAlla => E.Hasta is null;
    public bool Volvio => E.Hasta is not null;
    /// <summary>
    /// Exactly one day reads "1 día"; any other count is formatted with thousands grouping and the
    /// plural.
    /// </summary>
    public string Dias => E.Dias == 1 ? "1 día" : $"{E.Dias:N0} días";
    public string Retiro => E.Retiro;       // quién retiró
    public string Entrego => E.Entrego;     // quién entregó
    public string Devolvio => E.Devolvio;   // quién devolvió
    public string Recibio => E.Recibio;     // quién recibió de vuelta
    public string Nota => E.Nota;
    public bool ConGarantia => E.Garantia > 0;
    public string Garantia => E.Garantia > 0 ? EnvioDocumento.Pesos(E.Garantia) : "";
    /// <summary>
    /// With no deposit on the stay, the state name is hidden along with the amount.
    /// </summary>
    public string GarantiaEstado => E.Garantia > 0
        ? CilindrosService.NombreEstadoGarantia(E.GarantiaEstado) : "";
    /// <summary>
    /// These state flags are not gated on Garantia, so they still reflect GarantiaEstado when the
    /// amount is zero.
    /// </summary>
    public bool GarPorCobrar => E.GarantiaEstado == "por_cobrar";
    public bool GarCobrada => E.GarantiaEstado == "cobrada";
    public bool GarPorDevolver => E.GarantiaEstado == "por_devolver";
    public bool GarDevuelta => E.GarantiaEstado == "devuelta";
    public bool GarRetenida => E.GarantiaEstado == "retenida";
    public bool GarAnulada => E.GarantiaEstado == "anulada";
    public string Cobrado => E.Cobrado > 0 ? EnvioDocumento.Pesos(E.Cobrado) : "";
}

/// <summary>Una garantía cobrada o por cobrar (Arriendos).</summary>
public record CilGarantiaFila(CilindrosService.Garantia G)
{
    public string Fecha => G.Fecha.ToString("dd-MM-yyyy HH:mm");
    public string Cliente => G.Cliente;
    public string Codigo => G.Codigo;
    public string Gas => G.Gas;
    public string Monto => EnvioDocumento.Pesos(G.Monto);
    public string Estado => CilindrosService.NombreEstadoGarantia(G.Estado);
    public bool EsPorCobrar => G.Estado == "por_cobrar";
    public bool EsCobrada => G.Estado == "cobrada";
    public bool EsPorDevolver => G.Estado == "por_devolver";
    public bool EsDevuelta => G.Estado == "devuelta";
    public bool EsRetenida => G.Estado == "retenida";
    public bool EsAnulada => G.Estado == "anulada";
    public string Medio => G.Medio;
    /// <summary>Cobrada (o por devolver) con medio electrónico/tarjeta.</summary>
    public bool ConTarjeta => G.Estado is "cobrada" or "por_devolver"
        && CilindrosService.EsTarjeta(G.Medio);
    /// <summary>
    /// Shows the return date, plus " · " and the return method when that is non-empty. The string
    /// is blank until DevueltaEn is set.
    /// </summary>
    public string Devolucion => G.DevueltaEn is { } d
        ? $"{d:dd-MM-yyyy}" + (G.DevueltaMedio.Length > 0 ? " · " + G.DevueltaMedio : "") : "";
    public string Notas => G.Notas;
    public string Usuario => G.Usuario;
}

/// <summary>
/// Pastilla toggle de tipo de movimiento para los reportes/consultas de
/// cilindros.
/// </summary>
public partial class CilPillMov : ObservableObject
{
    /// <summary>
    /// The generated Sel property notifies bindings, so toggling a pill updates its look and any
    /// filter bound to it.
    /// </summary>
    [ObservableProperty] private bool _sel;
    public string Tipo  { get; init; } = "";
    public string Texto { get; init; } = "";
    public IBrush Fondo { get; init; } = Brushes.Gray;
}

/// <summary>Una línea de la lista de cargas.</summary>
public record CilLeido(string Codigo, string Mensaje, bool Ok)
{
    public IBrush Fg => Ok ? Paleta.Verde : Paleta.Rojo;
    /// <summary>
    /// The timestamp is taken once, when the row is created, and uses the local clock. Later reads
    /// do not change it.
    /// </summary>
    public string Hora { get; } = DateTime.Now.ToString("HH:mm:ss");
}
