using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

/// <summary>Una línea de la factura SII: datos del producto + cantidad/precio
/// EDITABLES (en neto, lo que pide el 33) + descuento.</summary>
public partial class LineaFacturaSii : ObservableObject
{
    public long ProductoId { get; init; }
    [ObservableProperty] private string _codigo = "";
    [ObservableProperty] private string _nombre = "", _descripcion = "", _unidad = "";
    [ObservableProperty] private string _cantidadTxt = "1";
    [ObservableProperty] private string _precioNetoTxt = "0";
    [ObservableProperty] private string _descuentoTxt = "0";
    public bool Exento { get; init; }
    /// <summary>Inmutables de la venta original (precio de lista y neto). Si no se
    /// tocó el precio, se usan tal cual para evitar redondeos fantasma.</summary>
    public double PrecioBrutoOriginal { get; init; }
    /// <summary>
    /// NetoOriginal is compared against PrecioNeto with a tolerance of 0.005 to decide whether the
    /// price was edited.
    /// </summary>
    public double NetoOriginal { get; init; }

    public double Cantidad => Num(CantidadTxt);
    public double PrecioNeto => Num(PrecioNetoTxt);
    /// <summary>
    /// The discount is clamped to 0–100, so a negative or excessive entry never inverts or exceeds
    /// the line.
    /// </summary>
    public double DescuentoPct => Math.Clamp(Num(DescuentoTxt), 0, 100);
    /// <summary>
    /// The subtotal is rounded to whole units, for example 3 × 1000 at a 10% discount gives 2700.
    /// </summary>
    public double SubtotalNeto => Math.Round(Cantidad * PrecioNeto * (1 - DescuentoPct / 100.0));
    public string SubtotalTexto => "$" + SubtotalNeto.ToString("N0", EmisionFacturas.Cl);
    public string ExentoTexto => Exento ? "Exento" : "";

    partial void OnCantidadTxtChanged(string value) => Cambio();
    partial void OnPrecioNetoTxtChanged(string value) => Cambio();
    partial void OnDescuentoTxtChanged(string value) => Cambio();
    private void Cambio()
    {
        // Raise the derived properties before AlCambiar, so the dialog's totals read the updated
        // subtotal.
        OnPropertyChanged(nameof(SubtotalNeto)); OnPropertyChanged(nameof(SubtotalTexto));
        AlCambiar?.Invoke();
    }
    /// <summary>Avisa al diálogo para recalcular totales.</summary>
    public Action? AlCambiar { get; set; }

    /// <summary>Precio de lista bruto de venta. Si el neto no se tocó, vuelve al
    /// valor exacto de la venta; si se editó, lo recalcula desde el neto
    /// (con IVA si es afecto).</summary>
    public double PrecioBrutoVenta => Math.Abs(PrecioNeto - NetoOriginal) < 0.005 && PrecioBrutoOriginal > 0
        ? PrecioBrutoOriginal
        : Math.Round(PrecioNeto * (Exento ? 1.0 : 1.19), 2);

    /// <summary>Decimal tolerante a 123.456, 123,456 y "10.000" (miles = 3 dígitos
    /// exactos al final). Si no se puede leer, devuelve 0.</summary>
    internal static double Num(string t)
    {
        // Null becomes empty, and the "$" sign and spaces are stripped so pasted amounts like "$
        // 1.990" still parse.
        t = (t ?? "").Trim().Replace("$", "").Replace(" ", "");
        // With a comma, dots are thousands separators and the comma is the decimal mark: "1.234,5"
        // becomes 1234.5.
        if (t.Contains(','))
            t = t.Replace(".", "").Replace(',', '.');
        else if (t.Count(c => c == '.') > 1 || (t.Count(c => c == '.') == 1 && t.Length - t.IndexOf('.') == 4))
            t = t.Replace(".", "");
        // Parsing always uses invariant culture, so any comma has already been turned into the
        // decimal point. Unreadable text gives 0 rather than an error, so a bad entry shows a zero
        // subtotal.
        return double.TryParse(t, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>Línea desde una venta: el neto es el precio bruto sin IVA si es afecto.</summary>
    public static LineaFacturaSii DesdeVenta(long productoId, string? codigo, string? nombre, string? descripcion,
        string? unidad, double cantidad, double precioBruto, double descuentoPct, bool exento)
    {
        // The gross price is divided by 1.19 and kept to 2 decimals, for example 1190 gives a net
        // of 1000.
        var neto = exento ? precioBruto : Math.Round(precioBruto / 1.19, 2);
        // La unidad de la venta se normaliza a una unidad SII.
        return new LineaFacturaSii
        {
            ProductoId = productoId, Codigo = codigo ?? "", Nombre = nombre ?? "",
            Descripcion = descripcion ?? "", Unidad = VentasViewModel.UnidadSii(unidad ?? ""), Exento = exento,
            CantidadTxt = cantidad.ToString("#,##0.###", EmisionFacturas.Cl),
            PrecioNetoTxt = neto.ToString("#,##0.##", EmisionFacturas.Cl),
            DescuentoTxt = descuentoPct.ToString("0.##", EmisionFacturas.Cl),
            PrecioBrutoOriginal = precioBruto, NetoOriginal = neto,
        };
    }
}

/// <summary>Resultado: parte emitida + folio + PDF + monto + líneas.</summary>
public sealed record FacturaEmitida(int Parte, string Folio, byte[] Pdf, double Monto,
    IReadOnlyList<LineaFacturaSii> Lineas)
{
    /// <summary>Número total de partes.</summary>
    public int DePartes { get; init; }
}
