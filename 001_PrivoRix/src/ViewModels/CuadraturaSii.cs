using System.Globalization;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>Régimen de pagos provisionales mensuales, con su tasa si la tiene.</summary>
public sealed record RegimenPpm(string Clave, string Nombre, double? Tasa = null);

/// <summary>Un documento tributario, de venta o de compra.</summary>
/// <param name="Tipo">Código DTE.</param>
/// <param name="Neto">Neto para documentos de venta y compra.</param>
/// <param name="Iva">IVA para documentos de venta y compra.</param>
/// <param name="Exento">Exento para documentos de venta y compra.</param>
/// <param name="TipoRef">Tipo del documento referenciado.</param>
/// <param name="FolioRef">Folio del documento referenciado.</param>
public sealed record DocCuadratura(string Tipo, string Folio, string Rut,
    string RazonSocial, string Fecha, double Neto, double Iva,
    double Exento, double Total, string TipoRef = "", string FolioRef = "");

/// <summary>Resultado de cruzar los documentos de GESCOM con los del SII.</summary>
public sealed class ResultadoCuadratura
{
    /// <summary>En Gescom pero no reportado en el SII.</summary>
    public List<DocCuadratura> SoloGescom { get; } = new();

    /// <summary>En Gescom con otra fecha de emisión que en el SII.</summary>
    public List<(DocCuadratura Gescom, DocCuadratura Sii)> OtroPeriodo { get; } = new();

    /// <summary>En el SII pero no registrado en Gescom.</summary>
    public List<DocCuadratura> SoloSii { get; } = new();

    /// <summary>Mismo documento con diferencias entre Gescom y el SII.</summary>
    public List<(DocCuadratura Gescom, DocCuadratura Sii, double Diferencia)> Distintos { get; } = new();

    /// <summary>Documentos electrónicos sin número de folio.</summary>
    public List<DocCuadratura> SinFolio { get; } = new();
}

/// <summary>
/// Una fila del resumen de la cuadratura.
/// </summary>
public sealed record ResumenCuadraturaFila(string Lado, double IvaGescom, double IvaSii, double Diferencia,
    bool FueraDeTolerancia, int SoloGescom, int OtroPeriodo, int SoloSii, int Distintos, int SinFolio)
{
    /// <summary>
    /// Chilean culture, looked up once for every row; C0 uses its peso symbol and dot thousands
    /// separator and shows no decimals, so 1234567 prints as "$1.234.567".
    /// </summary>
    private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// Math.Round rounds half to even before formatting, so 2.5 becomes 2 and 3.5 becomes 4. Taking
    /// it out hands the rounding to C0 alone, which would print 2.5 as 3.
    /// </summary>
    public string IvaGescomTexto => Math.Round(IvaGescom).ToString("C0", Cl);
    public string IvaSiiTexto => Math.Round(IvaSii).ToString("C0", Cl);
    /// <summary>
    /// Diferencia is not passed through Math.Round, so C0 alone sets its whole-peso rounding, and
    /// it can differ by one peso from the two rounded VAT figures.
    /// </summary>
    public string DiferenciaTexto => Diferencia.ToString("C0", Cl);
}
