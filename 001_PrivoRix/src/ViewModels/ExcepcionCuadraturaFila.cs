/*
 * Holds one flattened exception row and derives display text for it. Amounts are rounded to whole
 * units and formatted as es-CL currency, and the IVA difference and the date get their own text.
 */
using System;
using System.Globalization;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Data.Sqlite;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una fila del detalle de excepciones, ya aplanada y lista para pintar.
/// </summary>
public sealed record ExcepcionCuadraturaFila(
    string Estado,
    string Clase,
    string Tipo,
    string Folio,
    string Contraparte,
    string Rut,
    string Fecha,
    double? NetoGescom,
    double? IvaGescom,
    double? NetoSii,
    double? IvaSii)
{
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// A missing amount shows as a dash. Math.Round rounds midpoints to even, so 2.5 becomes 2 and
    /// 3.5 becomes 4.
    /// </summary>
    private static string M(double? v) => v.HasValue
        ? Math.Round(v.Value).ToString("C0", Cl)
        : "—";

    public string NetoGescomTexto => M(NetoGescom);
    public string IvaGescomTexto => M(IvaGescom);
    public string NetoSiiTexto => M(NetoSii);
    public string IvaSiiTexto => M(IvaSii);
    /// <summary>
    /// SII minus Gescom, and null unless both exist: IvaSii 190 and IvaGescom 171 give 19.
    /// </summary>
    public double? DifIva => IvaGescom.HasValue && IvaSii.HasValue ? IvaSii.Value - IvaGescom.Value : null;
    public string DifIvaTexto => M(DifIva);

    /// <summary>
    /// Text that does not parse as a date is shown unchanged.
    /// </summary>
    public string FechaTexto => DateTime.TryParse(Fecha, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var d)
        ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture)
        : Fecha;

    public bool HayRut => Rut.Length > 0;
}
