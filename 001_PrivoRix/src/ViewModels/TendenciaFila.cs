using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Fila del informe de tendencia.
// Cada fecha va doble: el texto es el que se lee; el valor de orden, el que se
// ordena.
public sealed class TendenciaFila
{
    public FilaTendencia F { get; init; } = null!;

    static string N(double v) => v.ToString("N0", EmisionFacturas.Cl);

    public string Nombre        => F.Nombre;
    public string Rut           => F.Rut;
    public int    Compras       => F.Compras;
    public double Monto         => F.Monto;
    public string MontoTexto    => "$" + N(F.Monto);
    public double Promedio      => F.Promedio;
    public string PromedioTexto => "$" + N(F.Promedio);

    /// <summary>
    /// A missing interval counts as 0 so the column can still be sorted.
    /// </summary>
    public double Cada      => F.CadaDias ?? 0;     // 0 = sin dato
    public string CadaTexto => PuntosInformes.TextoDias(F.CadaDias);

    public string UltimaTexto  => PuntosInformes.TextoFecha(F.Ultima);
    /// <summary>
    /// yyyyMMdd text sorts in date order; a missing date gives an empty string, which sorts first.
    /// </summary>
    public string UltimaOrden  => F.Ultima?.ToString("yyyyMMdd") ?? "";
    public string ProximaTexto => PuntosInformes.TextoFecha(F.Proxima);
    public string ProximaOrden => F.Proxima?.ToString("yyyyMMdd") ?? "";

    /// <summary>
    /// Inactive takes precedence over the purchase count.
    /// </summary>
    public string EstadoTexto => F.Inactivo ? "Sin venir"
        : F.Compras <= 0 ? "Sin compras" : "Al día";
}
