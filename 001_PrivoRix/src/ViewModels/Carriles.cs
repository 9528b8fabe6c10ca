using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Vista de CARRILES: la planta vista como flujo. Cada carril es un PERFIL
/// (el camino de cada producto), las columnas sus etapas — y cada órden está donde
/// va AHORA. Es una vista DERIVADA: no agrega estado ni duplica nada.</summary>
public partial class CarrilPlantaRow : ObservableObject
{
    public long PerfilId { get; init; }
    public string Nombre { get; init; } = "";
    public string Color { get; init; } = "#2E86C1";
    public List<ColumnaPlantaRow> Columnas { get; init; } = new();
    /// <summary>Ancho del fondo del carril: el más ancho entre las órdenes que tiene.
    /// Lo cuenta la vista al armar.</summary>
    [ObservableProperty] private double _anchoMinimo;
    /// <summary>Órdenes moviendo el carril, separadas por coma ("JV-15, JV-12").
    /// Vacío = nadie gestionando ahí.</summary>
    public string Trabajando { get; init; } = "";

    public IBrush Barra => IconoEtapaGeo.Pincel(Color, 1.0);
    /// <summary>Órdenes en este perfil — para el Tooltip del borde.</summary>
    public int Ordenes => Columnas.Sum(c => c.Tarjetas.Count);
    /// <summary>
    /// Singular only for exactly 1; zero reads "0 órdenes".
    /// </summary>
    public string Conteo => Ordenes == 1 ? "1 orden" : $"{Ordenes} órdenes";
    /// <summary>
    /// Trabajando is empty when nobody is working the lane, so length alone decides the flag.
    /// </summary>
    public bool HayTrabajando => Trabajando.Length > 0;
}

/// <summary>Una fila de la hoja de etapas de una orden activa: la etapa, su estado y
/// quiénes la trabajaron.</summary>
public class EtapaFichaRow
{
    /// <summary>
    /// Set at construction; every derived property reads it, so a row without E fails on first
    /// binding.
    /// </summary>
    public FabricaService.EtapaDeOrden E { get; init; } = null!;
    /// <summary>La etapa sobre la que hay que marcar hoy — la que se resalta en la
    /// orden.</summary>
    public bool EsActual { get; init; }
    /// <summary>Etapa hecha por afuera de la fábrica.</summary>
    public bool Afuera { get; init; }

    public string Nombre => E.Nombre;
    public StreamGeometry Icono => IconoEtapaGeo.De(E.Icono);
    public IBrush Color => IconoEtapaGeo.Pincel(E.Color, 1.0);
    /// <summary>
    /// Done and current stages get a stronger tint (0.18) than pending ones (0.06), matching
    /// Opacidad so past and present stand out from what is still ahead.
    /// </summary>
    public IBrush Fondo => IconoEtapaGeo.Pincel(E.Color, Hecha || EsActual ? 0.18 : 0.06);
    /// <summary>TERMINADA o SALTADA: la etapa ya queda atrás.</summary>
    public bool Hecha => E.Estado is "TERMINADA" or "SALTADA";
    /// <summary>Terminada / Saltada tal cual; la actual es Afuera, En curso (alguien
    /// trabajando) o Le toca; el resto, Por hacer.</summary>
    public string EstadoTxt => E.Estado switch
    {
        "TERMINADA" => "Terminada",
        "SALTADA" => "Saltada",
        _ => EsActual
            ? Afuera ? "Afuera"
                : E.Quienes.Any(q => q.EndsWith("(trabajando)")) ? "En curso" : "Le toca"
            : "Por hacer",
    };
    /// <summary>
    /// Only the current stage turns blue; any state other than TERMINADA or SALTADA falls to grey
    /// unless it is the current one.
    /// </summary>
    public IBrush EstadoFg => E.Estado switch
    {
        "TERMINADA" => Paleta.Verde,
        "SALTADA" => Paleta.Gris,
        _ => EsActual ? Paleta.Azul : Paleta.Gris,
    };
    /// <summary>Duración acumulada, quiénes pusieron mano y lo externo, unidos por
    /// " · " y sin partes vacías.</summary>
    public string Detalle => string.Join(" · ", new[]
    {
        E.Minutos > 0 ? FabricaService.Duracion(E.Minutos) : "",
        string.Join(", ", E.Quienes), Externo,
    }.Where(x => x.Length > 0));
    /// <summary>
    /// Detalle drops empty parts before joining, so this is false only when there are no minutes,
    /// no workers and nothing external.
    /// </summary>
    public bool HayDetalle => Detalle.Length > 0;
    public double Opacidad => Hecha || EsActual ? 1.0 : 0.55;
    /// <summary>Lo hecho por afuera en esta etapa. "" si no hay nada.</summary>
    public string Externo { get; init; } = "";
    /// <summary>Pasos de la hoja de pautas del producto que esta etapa arrastra — marcados
    /// o por marcar (ver FabricaService.ItemsDeParada).</summary>
    public IReadOnlyList<ChecklistItemRow> Items { get; init; } = Array.Empty<ChecklistItemRow>();
    public bool HayItems => Items.Count > 0;
}

/// <summary>Un operario de Planta en la ventanita del botón "+" por etapa del
/// kanban: la foto si tiene, o sus iniciales. Lleva Id y Nombre los dos.</summary>
public partial class OperarioCheckRow : ObservableObject
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    /// <summary>Desglose de lo que se le movió al operario — vacío = nada.</summary>
    public string Detalle { get; init; } = "";
    public string Iniciales => PersonalPlanta.Iniciales(Nombre);
    /// <summary>La foto del operario. Null = no tiene, se queda con las
    /// iniciales.</summary>
    public Avalonia.Media.Imaging.Bitmap? Foto { get; init; }
    /// <summary>
    /// Observable so ticking a worker in the picker updates the check without rebuilding the list.
    /// </summary>
    [ObservableProperty] private bool _elegido;
}

/// <summary>Una línea de la ventanita Terminar: lo que se pidió es fijo; se escribe
/// cuánto salió. Si no se lee como número no negativo, Producida cuenta 0.</summary>
public partial class LineaTerminarRow : ObservableObject
{
    public long Id { get; init; }
    public string Producto { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double Pedida { get; init; }
    /// <summary>
    /// Up to three decimals, trailing zeros dropped: 1500.25 shows as "1,500.25" in the InvComun.Cl
    /// culture's separators.
    /// </summary>
    public string PedidaTxt => Pedida.ToString("#,##0.###", InvComun.Cl);
    [ObservableProperty] private string _producidaTxt = "";
    /// <summary>Verdadero si ProducidaTxt se lee como número no negativo.</summary>
    public bool Valida => InvComun.LeerNumero(ProducidaTxt, out var n) && n >= 0;
    /// <summary>
    /// Any text that does not read as a number, or reads as a negative one, yields 0 here, so a sum
    /// over lines never goes below zero; check Valida to tell a typed 0 from an invalid entry.
    /// </summary>
    public double Producida => InvComun.LeerNumero(ProducidaTxt, out var n) && n >= 0 ? n : 0;
}
