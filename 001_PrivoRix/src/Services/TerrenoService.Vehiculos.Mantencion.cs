using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Los repuestos que salen en cada mantención y la corrección de las mantenciones anotadas.</summary>
public static partial class TerrenoService
{
    /// <summary>Guarda la tabla completa: quita lo que se borró, actualiza lo que ya estaba y agrega lo nuevo.
    /// Exige el tipo y una cantidad mayor que cero; el costo y los intervalos no pueden ser negativos.</summary>
    public static string? GuardarInsumos(long vehiculoId, IReadOnlyList<InsumoNuevo> filas)
    {
        // Every row is checked before the database is opened, so one bad row rejects the whole
        // list and nothing is written.
        foreach (var f in filas)
        {
            if ((f.Tipo ?? "").Trim().Length == 0) return "Elige qué es cada repuesto (neumáticos, aceite…).";
            if (f.Cantidad <= 0) return $"«{f.Tipo}»: la cantidad debe ser mayor que cero.";
            if (f.CostoNeto < 0 || f.CadaKm < 0 || f.CadaHoras < 0) return $"«{f.Tipo}»: el costo y los intervalos no pueden ser negativos.";
        }
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // Ids this vehicle already has; an incoming id missing from this set is inserted as a new
        // row rather than updating another vehicle's row.
        var vistos = Db.Query(cn, "SELECT id FROM terr_veh_insumos WHERE vehiculo_id = $v", ("$v", vehiculoId))
            .Select(r => L(r["id"])).ToHashSet();
        // Any stored row whose id is absent from the list is deleted, so an empty list clears
        // every spare part of the vehicle.
        foreach (var id in vistos.Where(id => filas.All(f => f.Id != id)))
            Db.Execute(cn, "DELETE FROM terr_veh_insumos WHERE id = $i", ("$i", id));
        foreach (var f in filas)
        {
            // A plan id of zero or less is stored as null, meaning the part belongs to no
            // maintenance plan.
            var v = new[] { ("$v", (object)vehiculoId), ("$t", f.Tipo.Trim()), ("$d", (f.Descripcion ?? "").Trim()),
                ("$c", f.Cantidad), ("$cn", Math.Round(f.CostoNeto)), ("$k", f.CadaKm), ("$h", f.CadaHoras),
                ("$p", f.PlanId is > 0 ? f.PlanId : null), ("$n", (f.Nota ?? "").Trim()), ("$i", f.Id) };
            // Rows with id 0, or with an id not among this vehicle's rows, fall through to the
            // insert.
            if (f.Id > 0 && vistos.Contains(f.Id)) Db.Execute(cn,
                "UPDATE terr_veh_insumos SET tipo = $t, descripcion = $d, cantidad = $c, costo_neto = $cn, cada_km = $k, cada_horas = $h,\n                                 plan_id = $p, nota = $n, updated_at = datetime('now','localtime') WHERE id = $i", v);
            else Db.Execute(cn,
                "INSERT INTO terr_veh_insumos (vehiculo_id, tipo, descripcion, cantidad, costo_neto, cada_km, cada_horas, plan_id, nota, updated_at)\n                                 VALUES ($v, $t, $d, $c, $cn, $k, $h, $p, $n, datetime('now','localtime'))", v);
        }
        // Deletes, updates and inserts commit together; an exception before this point leaves the
        // table as it was.
        tx.Commit();
        return null;
    }

    /// <summary>Cuánto salieron los repuestos de una mantención: lo que va en su fila del historial.</summary>
    public static double CostoRepuestosMantencion(SqliteConnection cn, long vehiculoId, long planId) =>
        Insumos(cn, vehiculoId).Where(i => i.PlanId == planId).Sum(i => i.Total);

    /// <summary>Corrige una mantención. Lo que marcaba la vuelta y el costo se redondean; fecha, vehículo, plan,
    /// detalle y taller se guardan tal como van.</summary>
    public static string? EditarMantencion(long id, long vehiculoId, long? planId, DateTime fecha,
        double km, double costo, string detalle, string taller)
    {
        // The same value arrives as kilometres or as hours depending on the vehicle kind.
        if (km < 0 || costo < 0) return "Lo que marcaba y el costo no pueden ser negativos.";
        using var cn = Db.Open();
        var v = Vehiculos(cn).FirstOrDefault(x => x.Id == vehiculoId);
        if (v == null) return "Elige el vehículo.";
        // Without a plan the detail must say what was done, with at least three characters after
        // trimming.
        if ((planId ?? 0) <= 0 && (detalle ?? "").Trim().Length < 3) return "Elige la mantención o describe lo que se hizo.";
        // Machinery stores the reading in hours rounded to one decimal and zero km; other vehicles
        // store whole km and zero hours, e.g. 1234.56 gives km 1235 or horas 1234.6.
        return Db.Execute(cn,
            @"UPDATE terr_veh_mantenciones SET vehiculo_id = $v, plan_id = $p, fecha = $f, km = $k, horas = $h, costo = $c, detalle = $d, taller = $t,
                                updated_at = datetime('now','localtime') WHERE id = $i",
            ("$v", vehiculoId), ("$p", planId is > 0 ? planId : null), ("$f", F(fecha)),
            ("$k", v.EsMaquinaria ? 0d : Math.Round(km)), ("$h", v.EsMaquinaria ? Math.Round(km, 1) : 0d),
            ("$c", Math.Round(costo)), ("$d", (detalle ?? "").Trim()), ("$t", (taller ?? "").Trim()),
            ("$i", id)) > 0 ? null : "La mantención ya no existe.";
    }
}
