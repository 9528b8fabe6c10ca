using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// ==========================================================================
// "QUÉ HACE FALTA COMPRAR PARA FABRICAR": los insumos que faltan, cuánto
// pedir y para cuándo.
// ==========================================================================

/// <summary>Una fila del MRP, ya con los textos y los rojos/ámbar listos.</summary>
public class LineaMrpRow
{
    /// <summary>
    /// Must be set at init; all columns read from L.
    /// </summary>
    public IndustriaService.LineaMrp L { get; init; } = null!;
    /// <summary>
    /// Thousands separator and up to three decimals, e.g. 1234.5 gives "1,234.5" in the invariant
    /// style or the equivalent in InvComun.Cl.
    /// </summary>
    private static string Q(double v) => v.ToString("#,##0.###", InvComun.Cl);

    public string Codigo => L.Codigo;
    public string Insumo => L.Nombre;
    public string Unidad => L.Unidad;
    public string NecesarioTxt => Q(L.Necesario);
    public string StockTxt => Q(L.Stock);
    public string MinimoTxt => L.Minimo > 0 ? Q(L.Minimo) : "—";
    public string FaltanteTxt => L.Faltante > 0 ? Q(L.Faltante) : "—";
    public string EnCaminoTxt => L.EnCamino > 0 ? Q(L.EnCamino) : "—";
    public string ComprarTxt => L.Sugerido > 0 ? Q(L.Sugerido) : "—";

    /// <summary>Gris si no hay nada que comprar; rojo si hay faltante;
    /// ámbar en otro caso.</summary>
    public IBrush ComprarFg => L.Sugerido <= 0 ? Paleta.Gris
        : (L.Faltante > 0 ? Paleta.Rojo : Paleta.Ambar);

    /// <summary>
    /// Past or today's dates collapse to "Hoy"; ParaCuando depends on this exact text.
    /// </summary>
    public string CuandoTxt => L.Cuando is { } d
        ? (d.Date <= DateTime.Today ? "Hoy" : d.ToString("dd-MM"))
        : "";

    /// <summary>
    /// A non-empty MotivoProveedor marks the supplier as chosen by evaluation.
    /// </summary>
    public string Proveedor => (L.Proveedor.Length > 0 ? L.Proveedor : "—")
        + (L.MotivoProveedor.Length > 0 ? " (mejor evaluado)" : "");

    /// <summary>
    /// Full reason, kept apart from the short mark in Proveedor.
    /// </summary>
    public string MotivoProveedor => L.MotivoProveedor;
    public string CostoTxt => L.CostoEstimado > 0 ? $"${InvComun.N0(L.CostoEstimado)}" : "—";

    /// <summary>De dónde sale la necesidad, para no perder el rastro al pedir.</summary>
    public string Origen => string.Join(", ", L.Ordenes.Take(6))
        + (L.Ordenes.Count > 6 ? $" y {L.Ordenes.Count - 6} más" : "");

    /// <summary>El faltante en palabras: «Faltan 4 bot».</summary>
    public string FaltaGrande => "Faltan " + Q(L.Faltante) + " " + L.Unidad;

    /// <summary>Barra de cobertura: cuánto de lo que se va a gastar hay hoy.</summary>
    public double CubrePct => L.Necesario <= 0 ? 100
        : Math.Min(100, L.Stock / L.Necesario * 100);

    /// <summary>«hay 7 de 11 bot · vienen 1».</summary>
    public string CubreTxt => $"hay {Q(L.Stock)} de {Q(L.Necesario)} {L.Unidad}"
        + (L.EnCamino > 0 ? $" · vienen {Q(L.EnCamino)}" : "");

    /// <summary>«Hace falta el 18-07».</summary>
    public string ParaCuando => CuandoTxt.Length == 0 ? ""
        : (CuandoTxt == "Hoy" ? "Hace falta hoy" : "Hace falta el " + CuandoTxt);

    /// <summary>
    /// True also when both are zero, so a line with no shortfall counts as covered and shows "Ya
    /// viene en camino".
    /// </summary>
    public bool Cubierto => L.EnCamino >= L.Faltante;

    /// <summary>
    /// "Revisar" appears when not covered yet nothing is suggested to buy.
    /// </summary>
    public string Accion => Cubierto ? "Ya viene en camino"
        : (L.Sugerido > 0 ? "Pedir " + Q(L.Sugerido) + " " + L.Unidad : "Revisar");

    /// <summary>Tono del bloque de acción: rojo cuando lo que viene en camino
    /// no cubre el faltante, ámbar cuando sí lo cubre.</summary>
    public IBrush Tono => Cubierto ? Paleta.Ambar : Paleta.Rojo;
    /// <summary>
    /// Background tone follows the same covered rule as Tono.
    /// </summary>
    public IBrush TonoFondo => Cubierto ? Paleta.FondoAmbar : Paleta.FondoRojo;
}
