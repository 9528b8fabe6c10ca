/*
 * Wraps meter, reading, monthly energy and incident records from the service in display rows that
 * turn raw values into formatted text and brush colours for binding. Each row holds one service
 * record set at init, and most properties are computed on every read, so nothing is cached. Zero
 * or missing values show placeholders such as "—" or "sin lecturas".
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public class MedidorRow
{
    public EnergiaSeguridadService.Medidor M { get; init; } = null!;
    public string Codigo => M.Codigo;
    public string Nombre => M.Nombre;
    public string Tipo => M.TipoTxt;
    /// <summary>
    /// An empty Centro means the meter applies to the whole plant.
    /// </summary>
    public string Donde => M.Centro.Length > 0 ? M.Centro : "toda la planta";
    public string Precio => M.Precio > 0 ? "$" + M.Precio.ToString("#,##0.##", InvComun.Cl) + " / " + M.Unidad : "sin precio";
    public string Ultima => M.UltimaFecha is DateTime f
        ? (M.UltimaLectura?.ToString("#,##0.##", InvComun.Cl) ?? "") + " " + M.Unidad + " el " + f.ToString("dd-MM-yyyy")
        : "sin lecturas";
    /// <summary>
    /// Amber only when a last reading exists and is more than 35 days old; a reading exactly 35
    /// days back, or no reading at all, keeps normal text.
    /// </summary>
    public IBrush UltimaFg => M.UltimaFecha is DateTime f && (DateTime.Today - f.Date).TotalDays > 35 ? Paleta.Ambar : Paleta.Texto;
}

public class LecturaRow
{
    public EnergiaSeguridadService.Lectura L { get; init; } = null!;
    public string Fecha => L.Fecha.ToString("dd-MM-yyyy");
    public string Valor => L.Valor.ToString("#,##0.##", InvComun.Cl);
    public string Consumo => L.Consumo is double c ? c.ToString("#,##0.##", InvComun.Cl) + " " + Unidad : "primera lectura";
    /// <summary>
    /// Whoever builds the row must set this, or consumption shows without a unit.
    /// </summary>
    public string Unidad { get; init; } = "";
}

public class MesEnergiaRow
{
    static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-CL");
    public EnergiaSeguridadService.MesEnergia M { get; init; } = null!;
    /// <summary>
    /// es-CL month names come out lower-case, so ToTitleCase capitalises them.
    /// </summary>
    public string Mes => Es.TextInfo.ToTitleCase(M.Mes.ToString("MMMM yyyy", Es));
    public string Electricidad => Q("ELECTRICIDAD", "kWh");
    public string Gas => Q("GAS", "m³");
    public string Agua => Q("AGUA", "m³");
    /// <summary>
    /// DIESEL and OTRO are summed into one column; a total of zero or less shows "—".
    /// </summary>
    public string Otros => M.PorTipo.Where(k => k.Key is "DIESEL" or "OTRO").Sum(k => k.Value) is double d && d > 0 ? d.ToString("#,##0.#", Es) : "—";
    /// <summary>
    /// A type absent from PorTipo yields 0 and shows "—".
    /// </summary>
    string Q(string t, string u) => M.PorTipo.GetValueOrDefault(t) is double d && d > 0 ? $"{d:#,##0} {u}" : "—";
    public string Costo => M.Costo > 0 ? "$" + InvComun.N0(M.Costo) : "—";
    public IBrush CostoFg => M.Alza ? Paleta.Rojo : Paleta.Texto;
    public string Producido => M.Producido > 0 ? M.Producido.ToString("#,##0.#", Es) : "—";
    public string PorUnidad => M.CostoPorUnidad is double c ? "$" + InvComun.N0(c) : "—";
    public string Alerta => M.Alza ? "25 % sobre el promedio" : "";
}

public class IncidenteRow
{
    public EnergiaSeguridadService.Incidente I { get; init; } = null!;
    public string Numero => "N° " + I.Numero;
    public string Fecha => I.Fecha.ToString("dd-MM-yyyy");
    public string Tipo => I.TipoTxt;
    /// <summary>
    /// CTP accidents are red, STP accidents amber, and every other type blue.
    /// </summary>
    public IBrush TipoFg => I.Tipo switch { "ACCIDENTE_CTP" => Paleta.Rojo, "ACCIDENTE_STP" => Paleta.Ambar, _ => Paleta.Azul };
    /// <summary>
    /// Only the non-empty parts of Centro and Area are joined; if both are empty, "—" is shown.
    /// </summary>
    public string Donde => string.Join(" · ", new[] { I.Centro, I.Area }.Where(x => x.Length > 0)) is var d && d.Length > 0 ? d : "—";
    public string Persona => I.Persona.Length > 0 ? I.Persona : "—";
    public string Descripcion => I.Descripcion;
    public string Dias => I.DiasPerdidos > 0 ? I.DiasPerdidos.ToString() : "—";
    public string Estado => I.Abierto ? "Abierto" : "Cerrado";
    public IBrush EstadoFg => I.Abierto ? Paleta.Ambar : Paleta.Verde;
}
