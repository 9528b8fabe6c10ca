/*
 * Holds one invoice or boleta sale row and turns its raw values into display text: a reformatted
 * date, Chilean-peso amounts, placeholders for a blank client or RUT, and a detail line that
 * merges the void flag with the notes. The row's SII notes are fetched from NotasSii only on first
 * read and then cached. SeguimientoNota pairs a row with a note type, mode and emission id while a
 * submission is followed.
 */
using System.Collections.Generic;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public sealed record FacturaNotaFila(long Id, string Fecha, string Folio, string Cliente, string Rut,
    double Neto, double Iva, double Total, bool Anulada, string Notas,
    string Tipo = "FACTURA", string Detalle = "")
{
    public bool EsBoleta => Tipo == "BOLETA";
    public string TipoTexto => EsBoleta ? "Boleta" : "Factura";
    /// <summary>
    /// A date that parses under the invariant culture is rewritten as day-month-year. Any other
    /// text is shown as stored.
    /// </summary>
    public string FechaTexto => System.DateTime.TryParse(Fecha, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.None, out var fecha) ? fecha.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture) : Fecha;
    public string ClienteTexto => string.IsNullOrWhiteSpace(Cliente) ? "Sin razón social" : Cliente;
    public string RutTexto => string.IsNullOrWhiteSpace(Rut) ? "—" : Rut;
    /// <summary>
    /// Math.Round rounds midpoints to even, so 1234.5 shows as 1234 but 1235.5 as 1236.
    /// </summary>
    public string NetoTexto => System.Math.Round(Neto).ToString("C0", Cl);
    public string IvaTexto => System.Math.Round(Iva).ToString("C0", Cl);
    public string TotalTexto => System.Math.Round(Total).ToString("C0", Cl);
    public bool PuedeCrearNota => !Anulada;
    /// <summary>
    /// Notas must not be null, since its Length is read here and in Documentos. A voided row with
    /// notes "X" shows "Marcada anulada en Gescom · X".
    /// </summary>
    public string DetalleTexto => Anulada ? "Marcada anulada en Gescom" + (Notas.Length > 0 ? " · " + Notas : "") : Notas;
    public bool TieneDetalle => DetalleTexto.Length > 0;
    IReadOnlyList<NotasSii.Nota>? _documentos;
    /// <summary>
    /// The lookup runs only when Notas is non-empty. Its list is kept in _documentos, so later
    /// reads reuse it.
    /// </summary>
    public IReadOnlyList<NotasSii.Nota> Documentos => _documentos ??= Notas.Length > 0 ? NotasSii.DeVenta(Id) : System.Array.Empty<NotasSii.Nota>();
    public bool TieneDocumentos => Documentos.Count > 0;

    /// <summary>
    /// One shared es-CL culture formats every amount text.
    /// </summary>
    static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
}

/// <summary>Nota SII en seguimiento hasta que termine su envío.</summary>
public sealed class SeguimientoNota : ObservableObject
{
    public required FacturaNotaFila Factura { get; init; }
    public required int TipoDte { get; init; }
    public required string Modo { get; init; }
    public required string EmisionId { get; init; }
    public double MontoBoleta { get; init; }
    /// <summary>
    /// Intentos and Fallos have setters rather than init, so the counters can change in place
    /// during tracking.
    /// </summary>
    public int Intentos { get; set; }
    public int Fallos { get; set; }

    /// <summary>Texto de la nota para el encabezado.</summary>
    public string Texto => Factura.EsBoleta
        ? "Nota de crédito que anula la boleta N° " + Factura.Folio
        : (TipoDte == 61 ? "Nota de crédito" : "Nota de débito") + " sobre factura N° " + Factura.Folio +
          (TipoDte == 61 ? (Modo == "anula" ? " · anula completa" : " · corrige parcial") : "");
}
