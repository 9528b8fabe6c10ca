using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.Json;

namespace PrivoRix.Services;

/// <summary>
/// Un producto o SERVICIO comprado, con las veces y el monto acumulados.
/// </summary>
public sealed record ProductoCompras(string Nombre, double Veces, double Monto);

/// <summary>
/// Las compras de un mes del período: cuántas fueron y por cuánto.
/// </summary>
public sealed record MesCompras(string Mes, int Compras, double Monto);

/// <summary>
/// Una categoría de lo comprado, con su monto y su parte (%) del total.
/// </summary>
public sealed record CategoriaCompras(string Nombre, double Monto, double Pct);

/// <summary>
/// Una fila del comparativo: un cliente con sus totales, su promedio, su cadencia y
/// cuando fue su ultima compra.
/// </summary>
public sealed record FilaTendencia(
    long ClienteId, string? Nombre, string? Rut, int Compras, double Monto,
    double Promedio, double? CadaDias, DateTime? Ultima, DateTime? Proxima, bool Inactivo);

/// <summary>
/// Lo que devuelve el consolidador de tendencias, ya listo para graficar y cruzar.
/// </summary>
public sealed class TendenciasPuntos
{
    public int Compras { get; init; }

    public double Monto { get; init; }

    /// <summary>
    /// Computed on each read rather than stored, so it always matches Compras and Monto. With no
    /// purchases, or a negative count, it gives 0 instead of dividing by zero. Example: 4 purchases
    /// totalling 100000 give 25000.
    /// </summary>
    public double Promedio => Compras <= 0 ? 0 : Monto / Compras;

    public double? CadaDias { get; init; }

    public DateTime? Proxima { get; init; }

    /// <summary>
    /// Starts empty, not null, so display code can show it without a null check.
    /// </summary>
    public string Tendencia { get; init; } = "";

    public int SinAutorizacion { get; init; }

    /// <summary>
    /// These lists start empty rather than null, so charts can iterate them even when no data was
    /// loaded.
    /// </summary>
    public List<MesCompras> Meses { get; init; } = new();

    public List<CategoriaCompras> Categorias { get; init; } = new();

    public List<ProductoCompras> Productos { get; init; } = new();

    public List<FilaTendencia> Clientes { get; init; } = new();
}
