/*
 * Declares an immutable positional record that groups eight values under one type.
 */
using System;

namespace PrivoRix.Services
{
    /// <summary>
    /// Two instances are equal only when all eight members match by value.
    /// </summary>
    public sealed record ConsentimientoPuntos(
        string Finalidad,
        string Accion,
        int Version,
        DateTime Fecha,
        string Usuario,
        string Sucursal,
        long CajaId,
        string Texto);
}
