using Avalonia.Media;
using PrivoRix.Services;
using static PrivoRix.ViewModels.TerrenoComun;   // Pesos

namespace PrivoRix.ViewModels;

/// <summary>Fila de la planilla de guías de despacho (grupo 5 — Despachos).</summary>
public class GuiaRow
{
    public TerrenoService.Guia G { get; init; } = null!;
    public bool PuedeEditar { get; init; }

    public long Numero => G.Numero;
    public string NumeroTxt => "N° " + G.Numero;
    public DateTime Fecha => G.Fecha;
    public string FechaTxt => G.Fecha.ToString("dd-MM-yyyy");
    public string Motivo => G.Motivo;
    public string Destino => G.Destinatario;
    public string Direccion => G.Direccion;
    /// <summary>
    /// Empty carrier or vehicle values are dropped so no stray separator appears.
    /// </summary>
    public string Lleva => string.Join(" · ", new[] { G.Transportista, G.Vehiculo }.Where(x => x.Length > 0));
    public int Lineas => G.Lineas.Count;
    public double Neto => G.Neto;
    public string NetoTxt => Pesos(G.Neto);

    /// <summary>
    /// Cancellation takes precedence over receipt; an unreceived guide shows as issued.
    /// </summary>
    public string Estado => G.Anulada ? "ANULADA"
        : G.Recibida ? G.CondicionTexto.ToUpperInvariant() : "EMITIDA";
    /// <summary>
    /// Issued and received guides share green; only a rejected condition turns red.
    /// </summary>
    public IBrush EstadoFg => G.Anulada ? Paleta.Gris
        : (G.Condicion == "RECHAZADA" ? Paleta.Rojo : Paleta.Verde);
    public IBrush EstadoBg => G.Anulada ? Paleta.FondoGris
        : (G.Condicion == "RECHAZADA" ? Paleta.FondoRojo : Paleta.FondoVerde);

    /// <summary>
    /// Cancelling requires edit rights and is not offered twice.
    /// </summary>
    public bool PuedeAnular => PuedeEditar && !G.Anulada;

    /// <summary>La recepción de la guía y los documentos se abren siempre que no esté anulada,
    /// sin depender de la edición.</summary>
    public bool PuedeRecibir => !G.Anulada;
    /// <summary>Ayuda de la casilla: «Recepción y documentos (2)» cuando la guía tiene adjuntos.</summary>
    public string AyudaRecibir => G.Adjuntos > 0
        ? $"Recepción y documentos ({G.Adjuntos})" : "Recepción y documentos";
}
