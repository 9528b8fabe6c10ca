using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila del día de un repartidor.</summary>
public class EntregaDiaRow
{
    public long Id { get; init; }
    public long Numero { get; init; }
    public DateTime FechaOrden { get; init; }
    public string Fecha => FechaOrden.ToString("dd-MM-yyyy");
    public string Hora { get; init; } = "";
    /// <summary>
    /// An empty Hora is shown as a dash.
    /// </summary>
    public string HoraTxt => Hora.Length > 0 ? Hora : "—";
    public long ClienteId { get; init; }
    public string Cliente { get; init; } = "";
    public string Direccion { get; init; } = "";
    public string Resumen { get; init; } = "";
    public string Estado { get; init; } = "";   // TERMINADO | PENDIENTE
    public bool Atrasada { get; init; }
    public string EntregadaEn { get; init; } = "";
    public string RecibidoPor { get; init; } = "";

    /// <summary>
    /// Delivery is known only from a non-empty EntregadaEn, and it takes precedence over Estado in
    /// Etapa, Detalle and the colours.
    /// </summary>
    public bool Entregada => EntregadaEn.Length > 0;
    /// <summary>Trabajo terminado, listo para llevar; no confirmado todavía.</summary>
    public bool PorEntregar => Estado == "TERMINADO" && !Entregada;
    /// <summary>Aún se está produciendo: no se puede entregar hasta que esté terminado.</summary>
    public bool EnProduccion => Estado == "PENDIENTE";

    /// <summary>Estado en palabras, para que quede claro de un vistazo.</summary>
    public string Etapa => Entregada ? "ENTREGADA" : (EnProduccion ? "EN PRODUCCIÓN" : "POR ENTREGAR");

    /// <summary>Línea de detalle bajo la dirección/recibió.</summary>
    public string Detalle => Entregada
            ? $"Recibió {RecibidoPor} · {EntregadaEn}"
            : EnProduccion
                ? "Aún se está produciendo" + (Atrasada ? $" (era para el {Fecha})." : ": se entrega cuando esté terminada.")
                : Atrasada ? $"Atrasada: era para el {Fecha}." : "";

    /// <summary>
    /// Uses the same precedence as Etapa: delivered first, then PENDIENTE. Any other Estado gets
    /// the blue "por entregar" look.
    /// </summary>
    public IBrush EtapaFg => Entregada ? Paleta.Verde : (EnProduccion ? Paleta.Ambar : Paleta.Azul);
    public IBrush EtapaBg => Entregada ? Paleta.FondoVerde : (EnProduccion ? Paleta.FondoAmbar : Paleta.FondoAzul);
    /// <summary>
    /// Red only for late work that is finished and not yet delivered. Late work still in production
    /// stays grey.
    /// </summary>
    public IBrush DetalleFg => Atrasada && PorEntregar ? Paleta.Rojo : Paleta.Gris;
}
