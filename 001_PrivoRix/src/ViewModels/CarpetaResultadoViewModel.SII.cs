/*
 * Two immutable rows keep RCV figures as raw numbers and text, and expose formatted read-only
 * properties for display, using Chilean culture for counts and for currency without decimals.
 */
using System;
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Fila del resumen operacional: una por tipo de documento RCV.
/// </summary>
public sealed record ResumenRcvFila(string Tipo, int Documentos, double Neto, double Iva, double Total)
{
    /// <summary>
    /// The "N0" and "C0" formats with this culture round to whole units, so fractional amounts are
    /// not shown.
    /// </summary>
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    public string DocumentosTexto => Documentos.ToString("N0", Cl);
    public string NetoTexto => Neto.ToString("C0", Cl);
    public string IvaTexto => Iva.ToString("C0", Cl);
    public string TotalTexto => Total.ToString("C0", Cl);
}

/// <summary>
/// Una linea del detalle de documentos.
/// </summary>
public sealed record DocumentoRcvFila(
    string Tipo, string Folio, string Rut, string Contraparte,
    string Fecha, double Neto, double Iva, double Total, string Referencia)
{
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    public string NetoTexto => Neto.ToString("C0", Cl);
    public string IvaTexto => Iva.ToString("C0", Cl);
    public string TotalTexto => Total.ToString("C0", Cl);

    /// <summary>
    /// A date the invariant culture can parse is rewritten as day-month-year; unparsable text is
    /// shown unchanged.
    /// </summary>
    public string FechaTexto => DateTime.TryParse(Fecha, CultureInfo.InvariantCulture, DateTimeStyles.None, out var f)
        ? f.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
        : Fecha;

    /// <summary>
    /// An empty reference string counts as no reference.
    /// </summary>
    public bool HayReferencia => Referencia.Length > 0;
}
