using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PrivoRix.ViewModels;

/// <summary>Fila de la flota para la grilla.</summary>
public class VehiculoRow
{
    public TerrenoService.Vehiculo V { get; init; } = null!;
    public bool PuedeEditar { get; init; }
    public int Avisos { get; init; }        // documentos por vencer
    public int Vencidos { get; init; }
    public string Patente => V.Patente;
    public string Nombre => V.Nombre;
    public string Conductor => V.Conductor.Length > 0 ? V.Conductor : "—";
    public double Km => V.KmActual;
    public string KmTxt => V.Marca;
    public string Tipo => V.EsMaquinaria ? "Maquinaria" : "Vehículo";
    public string UltimoKmTxt => V.UltimoKm?.ToString("dd-MM-yyyy") ?? "sin registros";
    private static string Doc(DateTime? f) => f?.ToString("dd-MM-yyyy") ?? "—";
    public string RevTecnicaTxt => Doc(V.RevTecnica);
    public string PermisoTxt => Doc(V.Permiso);
    public string SeguroTxt => Doc(V.Seguro);
    public string Estado
    {
        get
        {
            // The order sets precedence: inactive overrides everything, then expired documents,
            // then ones about to expire. EstadoFg and EstadoBg must follow the same order so
            // colour matches text.
            if (!V.Activo) return "INACTIVO";
            if (Vencidos > 0) return "VENCIDO";
            if (Avisos > 0) return "POR VENCER";
            return "AL DÍA";
        }
    }
    public IBrush EstadoFg
    {
        get
        {
            if (!V.Activo) return Paleta.Gris;
            return Vencidos > 0 ? Paleta.Rojo : Avisos > 0 ? Paleta.Ambar : Paleta.Verde;
        }
    }
    public IBrush EstadoBg
    {
        get
        {
            if (!V.Activo) return Paleta.FondoGris;
            if (Vencidos > 0) return Paleta.FondoRojo;
            return Avisos > 0 ? Paleta.FondoAmbar : Paleta.FondoVerde;
        }
    }
}

/// <summary>Una alerta de vencimiento para la cola.</summary>
public class AlertaFlotaRow
{
    public TerrenoService.AlertaFlota A { get; init; } = null!;
    public string Vehiculo => A.Vehiculo;
    public string Asunto => A.Asunto;
    public string Detalle => A.Detalle;
    public string Estado => A.Vencido ? "VENCIDO" : "PRONTO";
    public IBrush EstadoFg => A.Vencido ? Paleta.Rojo : Paleta.Ambar;
    public IBrush EstadoBg => A.Vencido ? Paleta.FondoRojo : Paleta.FondoAmbar;
}

/// <summary>Registro de kilometraje/horómetro.</summary>
public class KmRow
{
    public TerrenoService.RegistroKm K { get; init; } = null!;
    public bool PuedeEditar { get; init; }
    public DateTime Fecha => K.Fecha;
    public string FechaTxt => K.Fecha.ToString("dd-MM-yyyy");
    public string Vehiculo => K.Vehiculo;
    public double Km => K.Km;
    /// <summary>
    /// When a reading has hours it is treated as an hour-meter and the km value is not shown. Zero
    /// hours falls back to km.
    /// </summary>
    public string KmTxt => K.Horas > 0 ? InvComun.N0(K.Horas) + " h" : InvComun.N0(K.Km);
    public double Recorrido => K.Recorrido;
    /// <summary>
    /// Follows the same rule as KmTxt: hours used for hour-meter readings, distance in km
    /// otherwise.
    /// </summary>
    public string RecorridoTxt => K.Horas > 0 ? InvComun.N0(K.HorasUsadas) + " h" : InvComun.N0(K.Recorrido) + " km";
    public double Litros => K.Litros;
    public string LitrosTxt => K.Litros > 0 ? TerrenoComun.Cant(K.Litros) + " L" : "—";
    public double Monto => K.Monto;
    public string MontoTxt => K.Monto > 0 ? TerrenoComun.Pesos(K.Monto) : "—";
    public string Obra => K.Obra.Length > 0 ? K.Obra : "—";
    public string Trabajador => K.Trabajador;
    public string Nota => K.Nota;
}

/// <summary>Una mantención realizada.</summary>
public class MantencionRow
{
    public TerrenoService.Mantencion M { get; init; } = null!;
    public bool PuedeEditar { get; init; }
    public DateTime Fecha => M.Fecha;
    public string FechaTxt => M.Fecha.ToString("dd-MM-yyyy");
    public string Vehiculo => M.Patente;
    /// <summary>
    /// When there is no plan name, the detail takes its place as the title and Detalle below
    /// returns empty, so the text is not shown twice.
    /// </summary>
    public string Plan => M.Plan.Length > 0 ? M.Plan : (M.Nota ?? "");
    public string Detalle => M.Plan.Length > 0 ? (M.Nota ?? "") : "";
    public double Km => M.Km;
    /// <summary>
    /// Hours take precedence over km. A maintenance with neither shows "—" instead of 0.
    /// </summary>
    public string KmTxt => M.Horas > 0 ? InvComun.N0(M.Horas) + " h" : (M.Km > 0 ? InvComun.N0(M.Km) : "—");
    public double Costo => M.Monto;
    public string CostoTxt => TerrenoComun.Pesos(M.Monto);
    public string Taller => M.Taller;
}

/// <summary>Un plan de mantención (el repertorio).</summary>
public class PlanFlotaRow
{
    public TerrenoService.PlanMant P { get; init; } = null!;
    public bool PuedeEditar { get; init; }
    public string Nombre => P.Nombre;
    /// <summary>Texto de vehículos, rellenado por la pantalla.</summary>
    public string Vehiculos { get; init; } = "";
    /// <summary>Frecuencia en lo que corresponda: km, horas o días.</summary>
    public string CadaTxt => string.Join(" o ", new[]
    {
        P.CadaKm > 0 ? "cada " + InvComun.N0(P.CadaKm) + " km" : "",
        P.CadaHoras > 0 ? "cada " + InvComun.N0(P.CadaHoras) + " horas de uso" : "",
        P.CadaDias > 0 ? $"cada {P.CadaDias} días" : ""
    }.Where(x => x.Length > 0));
    public string Estado => P.Activo ? "ACTIVA" : "INACTIVA";
    public IBrush EstadoFg => P.Activo ? Paleta.Verde : Paleta.Gris;
    public IBrush EstadoBg => P.Activo ? Paleta.FondoVerde : Paleta.FondoGris;
}

/// <summary>
/// Una fila de la lista «aplica a cada plan» del vehículo: el plan con sus propias
/// frecuencias para él.
/// </summary>
public partial class AsignacionFlotaRow : ObservableObject
{
    public long PlanId { get; init; }
    public string Nombre { get; init; } = "";
    /// <summary>
    /// New rows start as applying to the vehicle. The frequency fields are kept as raw text so the
    /// user can type freely.
    /// </summary>
    [ObservableProperty] private bool _aplica = true;
    [ObservableProperty] private string _cadaKm = "";
    [ObservableProperty] private string _cadaHoras = "";
    [ObservableProperty] private string _cadaDias = "";
    /// <summary>Repuestos del plan, para mostrarlos en la fila.</summary>
    public string Repuestos { get; init; } = "";
}

/// <summary>Un ítem (insumo o tarea) de un plan, editable en su lugar.</summary>
public partial class InsumoFlotaRow : ObservableObject
{
    /// <summary>Tipos del insumo (aceite, filtro…), compartidos con el menú de la fila.</summary>
    public IReadOnlyList<string> Tipos => TerrenoService.TiposInsumo;
    public FlotaTerrenoViewModel Vm { get; init; } = null!;
    [ObservableProperty] private string _tipo = null!;
    [ObservableProperty] private string _descripcion = "";
    /// <summary>
    /// Starts at "1" so that entering only a cost already yields a total.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalTxt), nameof(PorKmTxt))] private string _cantidad = "1";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalTxt), nameof(PorKmTxt))] private string _costo = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PorKmTxt))] private string _cada = "";
    /// <summary>A qué plan va asignado el ítem, si está repartido en varios.</summary>
    public List<ComboItem> Planes { get; init; } = new();

    // avisan a la pantalla para que recalcule los costos
    partial void OnCantidadChanged(string value) => Vm?.AvisarCostos();
    /// <summary>
    /// Every field that feeds Total or PorUnidad notifies the screen, so the plan's cost summary
    /// stays in step with each edit. Vm may still be null while the row is being initialised, hence
    /// the null-conditional call.
    /// </summary>
    partial void OnCostoChanged(string value) => Vm?.AvisarCostos();
    partial void OnCadaChanged(string value) => Vm?.AvisarCostos();
    /// <summary>
    /// Changing the assigned plan also moves this item's cost from one plan's total to another's.
    /// </summary>
    partial void OnPlanChanged(ComboItem value) => Vm?.AvisarCostos();
    [ObservableProperty]
    private ComboItem _plan = null!;
    /// <summary>El vehículo del plan es maquinaria, así habla en horas y no en km.</summary>
    public bool EsMaquinaria { get; init; }
    public bool EsVehiculo => !EsMaquinaria;
    public long Id { get; init; }
    /// <summary>
    /// Text that cannot be read as a number counts as zero, so a half-typed field never throws. It
    /// only turns the totals into "—".
    /// </summary>
    private static double N(string t) => InvComun.LeerNumero(t, out var v) ? v : 0;
    /// <summary>
    /// Rounded to whole pesos after multiplying. Quantity 1.5 at cost 9999 gives 14998.5, which
    /// rounds to 14998 under the default banker's rounding.
    /// </summary>
    public double Total => Math.Round(N(Cantidad) * N(Costo));
    public string TotalTxt => Total > 0 ? TerrenoComun.Pesos(Total) : "—";
    /// <summary>Lo que cuesta cada unidad que se cumple (un filtro cada 250 h → $/hora).</summary>
    public double PorUnidad => N(Cada) > 0 ? Total / N(Cada) : 0;
    /// <summary>
    /// Uses the es-CL culture, so thousands are grouped with dots and at most one decimal is shown.
    /// The unit follows EsMaquinaria: hours for machinery, km otherwise.
    /// </summary>
    public string PorKmTxt => PorUnidad > 0
        ? "$" + PorUnidad.ToString("#,##0.#", CultureInfo.GetCultureInfo("es-CL")) + (EsMaquinaria ? " / h" : " / km")
        : "—";
}

/// <summary>Un cierre de día del registro operativo.</summary>
public class CierreFlotaRow
{
    public TerrenoService.CierreDia C { get; init; } = null!;
    public bool PuedeEditar { get; init; }
    public DateTime Fecha => C.Fecha;
    public string FechaTxt => C.Fecha.ToString("dd-MM-yyyy");
    /// <summary>
    /// An empty note is shown with placeholder text instead of a blank cell.
    /// </summary>
    public string Nota => C.Nota.Length > 0 ? C.Nota : "Sin observaciones";
    public string Usuario => C.Usuario;
}
