/*
 * Turns one complaint into side-list labels and colours; day counts and alerts are recomputed
 * against today's date on each property read.
 */
using System;
using System.Linq;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Fila de la lista lateral.</summary>
public class ReclamoRow
{
    public ReclamosService.Reclamo R { get; init; } = null!;
    public string Numero => $"N° {R.Numero}";
    public string Fecha => R.Fecha.ToString("dd-MM-yyyy");
    public string Cliente => R.Cliente;
    public string Producto => R.Producto.Length > 0 ? R.Producto : "—";
    public string Lote => R.Lote.Length > 0 ? R.Lote : "—";
    /// <summary>
    /// Any severity other than ALTA or BAJA, including unexpected codes, reads as Media.
    /// </summary>
    public string Gravedad => R.Gravedad switch { "ALTA" => "Alta", "BAJA" => "Baja", _ => "Media" };
    public IBrush GravedadFg => R.Gravedad switch { "ALTA" => Paleta.Rojo, "BAJA" => Paleta.Gris, _ => Paleta.Ambar };
    /// <summary>
    /// Steps above 7 are clamped to index 7.
    /// </summary>
    public string Paso => R.EstaAbierto ? ReclamosService.Pasos[Math.Min(7, R.PasoActual)] : "Cerrado";

    static string D(int n) => n == 1 ? "1 día" : $"{n} días";
    /// <summary>
    /// Closed complaints reuse DiasAbierto with a "cerró en" prefix.
    /// </summary>
    public string Dias => R.EstaAbierto ? D(R.DiasAbierto(DateTime.Today)) : "cerró en " + D(R.DiasAbierto(DateTime.Today));
    public IBrush DiasFg => R.SinContencionATiempo(DateTime.Today) || R.Vencido(DateTime.Today) ? Paleta.Rojo : Paleta.Gris;
    /// <summary>
    /// Missing containment outranks the 30-day overdue alert when both hold.
    /// </summary>
    public string Alerta => R.EstaAbierto
        ? (R.SinContencionATiempo(DateTime.Today) ? "sin contención" : R.Vencido(DateTime.Today) ? "más de 30 días" : "")
        : "";
}
