using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// Fila de la grilla de precios especiales por cliente: un producto con su
/// precio normal de lista y un campo para el precio especial de ESTE cliente.
/// </summary>
public partial class PrecioClienteRow : ObservableObject
{
    public long ProductoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double Iva { get; init; } = 0.19;
    public bool Exento { get; init; }

    /// <summary>Precio normal de lista (fijo): base de la diferencia.</summary>
    public double PrecioLista { get; init; }
    public string PrecioListaTxt => "$" + InvComun.N0(PrecioLista);

    /// <summary>Valor cargado al abrir (null = sin precio especial).</summary>
    public double? Original { get; init; }

    [ObservableProperty] private string _precioTxt = "";

    partial void OnPrecioTxtChanged(string value)
    {
        OnPropertyChanged(nameof(Invalido));
        OnPropertyChanged(nameof(Precio));
        OnPropertyChanged(nameof(Cambiado));
        OnPropertyChanged(nameof(NetoTxt));
        OnPropertyChanged(nameof(DiferenciaTxt));
        OnPropertyChanged(nameof(DiferenciaFg));
    }

    /// <summary>Texto no vacío que no es un número mayor o igual a cero.</summary>
    public bool Invalido
    {
        get
        {
            string t = (PrecioTxt ?? "").Trim();
            // Written as !(x >= 0) so that NaN is rejected as well as negatives. Blank text is not
            // invalid; it means no special price.
            return t.Length > 0 && (!InvComun.LeerNumero(PrecioTxt, out var x) || !(x >= 0));
        }
    }

    /// <summary>Precio especial de la fila redondeado a dos decimales (null = sin
    /// especial).</summary>
    public double? Precio
    {
        get
        {
            if (Invalido || string.IsNullOrWhiteSpace(PrecioTxt)) return null;
            InvComun.LeerNumero(PrecioTxt, out var x);
            // Rounding to two decimals lets Cambiado treat 1000.004 as equal to an Original of
            // 1000.
            return Math.Round(x, 2);
        }
    }

    /// <summary>Precio con el que se vende: el especial o el de lista.</summary>
    public double Efectivo => Precio ?? PrecioLista;

    /// <summary>¿Cambia respecto del valor cargado?</summary>
    public bool Cambiado => !Invalido && Precio != Original;

    /// <summary>
    /// Tax is removed only when the product is not exempt. For example, 11900 with Iva 0.19 gives
    /// 11900 / 1.19 = 10000.
    /// </summary>
    public string NetoTxt => "$" + InvComun.N0(Exento ? Efectivo : Efectivo / (1 + Iva));

    /// <summary>Variación % frente al precio de lista.</summary>
    public string DiferenciaTxt
    {
        get
        {
            if (Invalido) return "revisa";
            if (Precio is not { } p) return "de lista";
            // A list price of zero or less would make the percentage divide by zero or flip its
            // sign.
            if (PrecioLista <= 0) return "especial";
            if (p == PrecioLista) return "igual a lista";
            // Positive values carry "+" and negatives a minus sign. For example, list 1000 and
            // special 900 give "−10.0 %".
            return $"{(p - PrecioLista) / PrecioLista * 100:+0.0;−0.0} %";
        }
    }

    /// <summary>
    /// Follows the same order of checks as DiferenciaTxt: below list is amber, above list is green.
    /// </summary>
    public IBrush DiferenciaFg => Invalido ? Paleta.Rojo
        : Precio is not { } p ? Paleta.Gris
        : PrecioLista <= 0 ? Paleta.Gris
        : p < PrecioLista ? Paleta.Ambar
        : p > PrecioLista ? Paleta.Verde
        : Paleta.Gris;
}
