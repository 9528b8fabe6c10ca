using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Las filas de la pantalla de puntos: la fila de la lista de socios y los
// tres tipos de fila de las tablas.
public sealed class SocioFila
{
    /// <summary>
    /// Must be set at creation; every property reads through it.
    /// </summary>
    public FilaSocio S { get; init; } = null!;

    private static string N(double v) => v.ToString("N0", EmisionFacturas.Cl);

    // El enlace del buscador enlaza por nombre de propiedad, así que las
    // que el listado conoce se reenvían tal cual.
    public string Nombre => S.Nombre;
    public string Rut => S.Rut;

    /// <summary>
    /// Each figure is exposed as a number for sorting and as formatted text for display.
    /// </summary>
    public long Saldo => S.Saldo.Disponibles;
    public string SaldoTexto => N(S.Saldo.Disponibles);
    public long Ganados => S.GanadosPeriodo;
    public string GanadosTexto => N(S.GanadosPeriodo);
    public long Canjeados => S.CanjeadosPeriodo;
    public string CanjeadosTexto => N(S.CanjeadosPeriodo);

    public string InscritoTexto => S.Inscrito.ToString("dd-MM-yyyy");
    /// <summary>
    /// The yyyyMMdd key sorts as plain text in date order, unlike the dd-MM-yyyy display text; for
    /// example 20240105 comes before 20241230.
    /// </summary>
    public string InscritoOrden => S.Inscrito.ToString("yyyyMMdd");
    public string UltimaTexto => PuntosInformes.TextoFecha(S.UltimaCompra);
    /// <summary>
    /// With no purchase the key is empty, so those members sort before every dated one.
    /// </summary>
    public string UltimaOrden => S.UltimaCompra?.ToString("yyyyMMdd") ?? "";
    public string VenceTexto => PuntosInformes.TextoFecha(S.Saldo.ProximoVence);
    public string VenceOrden => S.Saldo.ProximoVence?.ToString("yyyyMMdd") ?? "";
}

public sealed record MovimientoFila(
    string Fecha, string Tipo, string Detalle, string Folio,
    string Puntos, string Saldo, IBrush Color);

public sealed record CompraFila(
    string Fecha, string Documento, string Folio, string Total, string Estado);

public sealed record AutorizacionFila(
    string Fecha, string Que, string Accion, string Quien, string Texto);
