using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Fila de la tabla de stock: un renglón que muestra de dónde vino el
/// producto o insumo, con su vencimiento, la cantidad y la retención.
/// </summary>
public class LoteRow
{
    /// <summary>
    /// Must be set before any other property is read; they all dereference it.
    /// </summary>
    public LotesService.Lote L { get; init; } = null!;

    /// <summary>
    /// Up to three decimals, trailing zeros dropped, with grouping and separators from InvComun.Cl,
    /// so 1234.5 becomes "1,234.5" in that culture's symbols.
    /// </summary>
    static string Q(double v) => v.ToString("#,##0.###", InvComun.Cl);

    public string Codigo => L.Codigo;
    public string Tipo => L.EsInsumo ? "Insumo" : "Producto";
    public Avalonia.Media.IBrush TipoFg => L.EsInsumo ? Paleta.Azul : Paleta.Verde;
    public string Producto => L.Producto;
    public string Fecha => L.Fecha.ToString("dd-MM-yyyy");
    public string Vence => L.Vencimiento?.ToString("dd-MM-yyyy") ?? "—";

    /// <summary>«Vencido», «Vence hoy» o «En N días»; vacío si falta más de una semana.</summary>
    public string VenceEstado => L.DiasParaVencer is { } d
        ? d < 0 ? "Vencido"
          : d == 0 ? "Vence hoy"
          : d <= 7 ? $"En {d} días"
          : ""
        : "";

    /// <summary>
    /// Uses the same thresholds as VenceEstado: negative days red, 0 to 7 amber, more than 7 or no
    /// expiry date grey.
    /// </summary>
    public Avalonia.Media.IBrush VenceFg => L.DiasParaVencer is { } d
        ? (d < 0 ? Paleta.Rojo : d <= 7 ? Paleta.Ambar : Paleta.Gris)
        : Paleta.Gris;

    public string CantidadTxt => Q(L.Cantidad) + " " + L.Unidad;
    /// <summary>
    /// Only inputs carry a running balance; product lots always show a dash here.
    /// </summary>
    public string SaldoTxt => L.EsInsumo ? Q(L.Saldo) + " " + L.Unidad : "—";

    /// <summary>«Orden N° 123 · Cliente» o «Proveedor» según toque.</summary>
    public string Origen => L.EsInsumo
        ? (L.Proveedor.Length > 0 ? L.Proveedor : "—")
        : (L.Numero is long n ? $"Orden N° {n} · {L.Cliente}" : "—");

    public bool Retenido => L.Retenido;
    /// <summary>
    /// Always the opposite of Retenido, for bindings that need the positive case.
    /// </summary>
    public bool Libre => !L.Retenido;

    /// <summary>«Retenido: motivo» o vacío cuando está libre.</summary>
    public string RetencionTxt => L.Retenido ? "Retenido: " + L.MotivoRetencion : "";

    /// <summary>Fondo suave de la celda Tipo, verde para producto y azul para insumo.</summary>
    public Avalonia.Media.IBrush TipoFondo => L.EsInsumo ? Paleta.FondoAzul : Paleta.FondoVerde;

    /// <summary>
    /// Follows VenceEstado, so it is false when there is no expiry date or more than seven days
    /// remain.
    /// </summary>
    public bool TieneVenceEstado => VenceEstado.Length > 0;

    /// <summary>Vencimiento: rojo si ya venció, naranja si vence esta semana.</summary>
    public Avalonia.Media.IBrush VenceFondo =>
        L.DiasParaVencer is { } d ? (d < 0 ? Paleta.FondoRojo : d <= 7 ? Paleta.FondoAmbar : Paleta.FondoGris) : Paleta.FondoGris;
}

/// <summary>Un renglón del detalle: qué lote se consumió, cuánto y de dónde.</summary>
public class ConsumoLoteRow
{
    public LotesService.Consumo C { get; init; } = null!;

    public string Codigo => C.Codigo;
    public string Insumo => C.Insumo;
    public string CantidadTxt => C.Cantidad.ToString("#,##0.###", InvComun.Cl) + " " + C.Unidad;
    public string Vence => C.Vencimiento is { } d ? "vence " + d.ToString("dd-MM-yyyy") : "";
}

/// <summary>
/// Una fila de la grilla de lotes: el insumo que pide el producto, el lote
/// que el operario elige de una lista y la cantidad a descontar de ese lote.
/// </summary>
public partial class SugerenciaLoteRow : ObservableObject
{
    public LotesService.Sugerencia S { get; init; } = null!;

    /// <summary>Las opciones del desplegable.</summary>
    public List<ComboItem> Lotes { get; init; } = new();

    /// <summary>
    /// Null until the operator picks a lot; with an empty Lotes list it stays null.
    /// </summary>
    [ObservableProperty] private ComboItem? _loteSel;
    public string Insumo => S.Insumo;
    public string NecesarioTxt => S.Necesario.ToString("#,##0.###", InvComun.Cl) + " " + S.Unidad;
    public bool SinLotes => Lotes.Count == 0;
    public bool ConLotes => !SinLotes;

    /// <summary>
    /// Kept as raw text so the operator can type freely; nothing here parses it or checks it
    /// against the needed amount.
    /// </summary>
    [ObservableProperty] private string _cantidadTxt = "";
}

/// <summary>
/// Un renglón de la cadena de un lote: a dónde fue o de dónde vino,
/// con la sangría según a cuántos pasos está.
/// </summary>
public class PasoRastreoRow
{
    public LotesService.Paso P { get; init; } = null!;

    public string Titulo => P.Titulo;
    public string Detalle => P.Detalle;

    // Sangría y color según el paso: el eje es el medio.
    public string Flecha => P.Nivel < 0 ? "← de dónde vino" : P.Nivel == 0 ? "● el lote" : "→ a dónde fue";
    /// <summary>
    /// Indent grows with distance from the lot itself, not with direction: level -2 and level 2
    /// both get 52 px, and the arrow text and colour tell the two sides apart.
    /// </summary>
    public Avalonia.Thickness Sangria => new(System.Math.Abs(P.Nivel) * 26, 0, 0, 0);
    public Avalonia.Media.IBrush Color => P.Nivel < 0 ? Paleta.Azul : P.Nivel == 0 ? Paleta.Texto : Paleta.Verde;
    public Avalonia.Media.IBrush Fondo => P.Nivel == 0 ? Paleta.FondoAzul : Avalonia.Media.Brushes.Transparent;
}
