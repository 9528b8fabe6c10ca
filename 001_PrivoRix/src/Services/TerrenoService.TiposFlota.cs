using System;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Terreno (m?#4104;bil 2): veh?#4104;culos propios y la <b>bit?#4104;cora de kilometraje</b> — cada salida
/// se descuenta a la bodega de km del veh?#4104;culo del mismo modo que un despacho. Calcula el
/// recorrido entre salidas y, con los litros y el monto que cada ingreso confirm?#4104;, el consumo
/// real (km/l) y el costo por km.
/// </summary>
public static partial class TerrenoService
{
    /// <summary>Veh?#4104;culo propio y su conductor habitual.</summary>
    public sealed record Vehiculo(long Id, string Patente, string Nombre, long? ConductorId, string? Conductor,
        double KmInicial, DateTime? RevTecnica, DateTime? Permiso, DateTime? Seguro, bool Activo,
        double KmActual, DateTime? UltimoKm, bool EsMaquinaria, double HorasInicial, double HorasActual)
    {
        /// <summary>
        /// Falls back to the plate alone when the name is empty, so a unit without a name shows no
        /// trailing separator; a name of "Camioneta" gives "AB1234 · Camioneta". Nombre must not be
        /// null here, since its Length is read directly.
        /// </summary>
        public string Rotulo => Nombre.Length > 0 ? $"{Patente} · {Nombre}" : Patente;
        /// <summary>Marca vigente en la unidad que corresponde: km para un veh?#4104;culo, horas para una moledora o grua.</summary>
        public string Marca => EsMaquinaria ? $"{PrivoRix.ViewModels.InvComun.N0(HorasActual)} h" : $"{PrivoRix.ViewModels.InvComun.N0(KmActual)} km";
    }

    /// <summary>Una fila de la bit?#4104;cora: cu?#4104;nto rod? entre esta salida y la anterior.</summary>
    public sealed record RegistroKm(long Id, long VehiculoId, string Vehiculo, DateTime Fecha, double Km,
        double Recorrido, double Litros, double Monto, string? Obra, string? Trabajador, string? Nota,
        double Horas = 0, double HorasUsadas = 0);

    /// <summary>
    /// Plan de mantenci?#4104;n: cada cu?#4104;ntos km, horas o d?#4104;as se repite.
    /// </summary>
    public sealed record PlanMant(long Id, string Nombre, double CadaKm, int CadaDias, bool Activo, double CadaHoras = 0);

    /// <summary>Asignaci?#4104;n de una pauta a un veh?#4104;culo: los mismos intervalos pero sólo para esa unidad (override propio).</summary>
    public sealed record AsignacionMant(long PlanId, string Plan, bool Aplica, double CadaKm, double CadaHoras, int CadaDias, bool Propia);

    /// <summary>Una mantenci?#4104;n ya hecha a una unidad.</summary>
    public sealed record Mantencion(long Id, long VehiculoId, string Patente, long? PlanId, string? Plan,
        DateTime Fecha, double Km, double Monto, string? Taller, string? Nota, double Horas = 0);
}
