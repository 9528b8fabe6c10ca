using System;

namespace PrivoRix.Services;

/// <summary>
/// Parámetros del estimador de compras. Record con igualdad por valor: dos instancias con
/// los mismos días, sucursal y fecha son iguales.
/// </summary>
public sealed record ParametrosEstimador(
    int DiasPeriodo,
    int DiasCubrir,
    long SucursalId,
    // Fecha de referencia del cálculo; null = DateTime.Now.
    DateTime? Hoy = null);
