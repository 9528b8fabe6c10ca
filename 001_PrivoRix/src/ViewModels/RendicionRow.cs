/*
 * Presents one expense report row. Amounts are paired with peso text, and the state drives the
 * label, the colours and the review actions. Rows built without PuedeRevisar offer no review
 * action.
 */
using Avalonia.Media;
using PrivoRix.Services;
using static PrivoRix.ViewModels.TerrenoComun;   // Pesos
using static PrivoRix.ViewModels.InvComun;       // Cl

namespace PrivoRix.ViewModels;

/// <summary>Fila de la planilla de rendiciones de gasto (grupo 5 — Gastos en terreno).</summary>
public class RendicionRow
{
    public TerrenoService.Rendicion R { get; init; } = null!;
    public bool PuedeRevisar { get; init; }

    public DateTime Fecha => R.Fecha;
    public string FechaTxt => R.Fecha.ToString("dd-MM-yyyy");
    public string Trabajador => R.Trabajador;
    public string Centro => R.Centro;
    public string Tipo => R.Tipo;
    public string Proveedor => R.Proveedor;
    public string Documento => (R.Documento + " " + R.Folio).Trim();
    public double Neto => R.Costo;
    public string NetoTxt => Pesos(R.Costo);
    public double Total => R.Total;
    public string TotalTxt => Pesos(R.Total);
    /// <summary>
    /// Confianza is shown as a percentage, e.g. 0.87 gives "IA · 87 %". Any origin other than "IA"
    /// reads as entered by hand.
    /// </summary>
    public string Lectura => R.Origen == "IA" ? "IA · " + (R.Confianza * 100).ToString("0", Cl) + " %" : "A mano";
    /// <summary>
    /// For a rejected report, the rejection reason replaces the note.
    /// </summary>
    public string Nota => R.Estado == "RECHAZADA" ? "Rechazada: " + R.Motivo : R.Nota;

    public string Estado => TerrenoService.NombreEstadoRendicion(R.Estado).ToUpperInvariant();
    /// <summary>
    /// Every state other than "POR_REVISAR" and "APROBADA", including unknown ones, is shown in
    /// red.
    /// </summary>
    public IBrush EstadoFg => R.Estado switch
    {
        "POR_REVISAR" => Paleta.Ambar,
        "APROBADA" => Paleta.Verde,
        _ => Paleta.Rojo
    };
    public IBrush EstadoBg => R.Estado switch
    {
        "POR_REVISAR" => Paleta.FondoAmbar,
        "APROBADA" => Paleta.FondoVerde,
        _ => Paleta.FondoRojo
    };

    /// <summary>
    /// PorRevisar and PuedeReabrir are mutually exclusive, so a report offers either review or
    /// reopening, never both.
    /// </summary>
    public bool PorRevisar => PuedeRevisar && R.Estado == "POR_REVISAR";
    public bool PuedeReabrir => PuedeRevisar && R.Estado != "POR_REVISAR";
    public bool ConFoto => R.ConFoto;
}
