using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using static PrivoRix.ViewModels.InvComun;
using static PrivoRix.Services.TerrenoService;

namespace PrivoRix.ViewModels;

/// <summary>Aviso de vigencia de UN certificado —o el resumen de la ficha—, con su color.</summary>
public class AvisoVehiculo
{
    public bool Vencido { get; init; }
    public string Texto { get; init; } = "";
    /// <summary>
    /// Each warning is red when overdue and amber otherwise.
    /// </summary>
    public IBrush Tinta => Vencido ? Paleta.Rojo : Paleta.Ambar;
    public IBrush Fondo => Vencido ? Paleta.FondoRojo : Paleta.FondoAmbar;
}

/// <summary>
/// Una tarjeta de la grilla "Vehículos y maquinaria": reúne la ficha y el
/// estado de sus certificados con UN solo color que resume todo de un vistazo.
/// </summary>
public class TarjetaVehiculo
{
    public Vehiculo V { get; init; } = null!;
    public bool PuedeEditar { get; init; }
    public string Patente => V.Patente;
    /// <summary>
    /// An empty name falls back to the kind of unit, so the card title is never blank.
    /// </summary>
    public string Nombre => V.Nombre.Length > 0 ? V.Nombre : (V.EsMaquinaria ? "Maquinaria" : "Vehículo");
    public string Tipo => V.EsMaquinaria ? "MAQUINARIA" : "VEHÍCULO";
    /// <summary>
    /// Machinery shows hours of use and vehicles show kilometres; MarcaQue and BotonMarca switch on
    /// the same flag.
    /// </summary>
    public string Marca => V.EsMaquinaria ? N0(V.HorasActual) : N0(V.KmActual);
    public string MarcaQue => V.EsMaquinaria ? "horas de uso" : "km";
    public string Conductor => V.Conductor.Length > 0 ? V.Conductor : "Sin conductor habitual";
    public string Ultimo => V.UltimoKm is { } ultimo
        ? $"Último registro: {ultimo:dd-MM-yyyy}" : "Sin registros todavía";
    public string BotonMarca => V.EsMaquinaria ? "Anotar horas" : "Anotar kilometraje";

    /// <summary>Los certificados con su período cumplido —o por cumplirse—.</summary>
    public List<AvisoVehiculo> Avisos { get; init; } = new();
    /// <summary>
    /// An empty list counts as up to date; AlDia and ConAvisos are always opposite.
    /// </summary>
    public bool AlDia => Avisos.Count == 0;
    public bool ConAvisos => Avisos.Count > 0;
    /// <summary>Algún período ya se venció: requiere atención real.</summary>
    public bool Vencido => Avisos.Any(a => a.Vencido);
    public string MesTxt { get; init; } = "";
    /// <summary>La mantención de su pauta que está más cerca (o ya pasada), en una línea.</summary>
    public string ProximaMantencion { get; init; } = "";

    /// <summary>Un solo color para toda la tarjeta: el estado de sus certificados.</summary>
    public IBrush Borde => Vencido ? Paleta.Rojo : ConAvisos ? Paleta.Ambar : Paleta.Verde;
    /// <summary>El estado en palabras corrientes, para no obligar a adivinar el color.</summary>
    public string EstadoTxt => Vencido ? "Requiere atención"
                             : ConAvisos ? "Algo por vencer" : "Al día";
}
