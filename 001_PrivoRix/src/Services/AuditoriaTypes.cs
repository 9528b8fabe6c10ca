/*
 * Declares an exception type and plain data types that carry audit results. The detail type nests
 * a summary and a list of per-product items, while the listing type repeats the same totals flat
 * on one row. They only hold values and compute nothing, so every total and item figure is
 * whatever the building code assigns.
 */
using System;
using System.Collections.Generic;

namespace PrivoRix.Services;

/// <summary>
/// Takes only a message; there is no constructor that accepts an inner exception.
/// </summary>
public sealed class AuditoriaException : Exception
{
    public AuditoriaException(string mensaje) : base(mensaje) { }
}

public sealed class AuditoriaResumen
{
    public int TotalItems { get; init; }
    public int ItemsConDiferencia { get; init; }
    public double TotalSobrante { get; init; }
    public double TotalFaltante { get; init; }
    public double TotalMerma { get; init; }
}

public sealed class AuditoriaItem
{
    public long Id { get; init; }
    public long ProductoId { get; init; }
    public string ProductoCodigo { get; init; } = "";
    public string ProductoNombre { get; init; } = "";
    public string UnidadNombre { get; init; } = "";
    public double StockSistema { get; init; }
    public double StockContado { get; init; }
    public double Merma { get; init; }
    public double StockReal { get; init; }
    public double Diferencia { get; init; }
    /// <summary>
    /// Defaults to "CUADRA" when an object initializer leaves it unset.
    /// </summary>
    public string Incidencia { get; init; } = "CUADRA";
    public string Nota { get; init; } = "";
}

public sealed class AuditoriaDetalle
{
    public long Id { get; init; }
    public string Estado { get; init; } = "";
    public string FechaInicio { get; init; } = "";
    public string? FechaFin { get; init; }
    public string HallazgosExtranos { get; init; } = "";
    public string ObservacionesFinales { get; init; } = "";
    public string Auditor { get; init; } = "";
    public long UsuarioId { get; init; }
    public long? UsuarioAplicacionId { get; init; }
    /// <summary>
    /// Declared nullable but defaults to an empty string, so it is null only when set to null
    /// explicitly.
    /// </summary>
    public string? UsuarioAplicacion { get; init; } = "";
    public string? FechaAplicacion { get; init; }
    public long SucursalId { get; init; }
    public string? Sucursal { get; init; } = "";
    public bool SaldosAplicados { get; init; }
    public long? MovimientoAplicacionId { get; init; }
    /// <summary>
    /// The only settable property in these types, so it can change after construction; every other
    /// property is init-only.
    /// </summary>
    public bool Reutilizada { get; set; }
    /// <summary>
    /// Resumen and Items start as empty instances rather than null, so readers can use them without
    /// a null check.
    /// </summary>
    public AuditoriaResumen Resumen { get; init; } = new();
    public List<AuditoriaItem> Items { get; init; } = new();
}

/// <summary>
/// Carries the same five totals as AuditoriaResumen directly on the row, with no item list.
/// </summary>
public sealed class AuditoriaListado
{
    public long Id { get; init; }
    public string Estado { get; init; } = "";
    public string FechaInicio { get; init; } = "";
    public string Auditor { get; init; } = "";
    public string? Sucursal { get; init; } = "";
    public bool SaldosAplicados { get; init; }
    public int TotalItems { get; init; }
    public int ItemsConDiferencia { get; init; }
    public double TotalSobrante { get; init; }
    public double TotalFaltante { get; init; }
    public double TotalMerma { get; init; }
}
