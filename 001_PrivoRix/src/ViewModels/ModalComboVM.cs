using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Globalization;

namespace PrivoRix.ViewModels;

/// <summary>
/// Un componente del combo armado: referencia a un artículo con su cantidad,
/// para mostrar en la grilla y acumular el costo.
/// </summary>
public partial class CompPackRow : ObservableObject
{
    [ObservableProperty] private double _cantidad = 1;
    public long ComponenteId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public double CostoUnit { get; init; }
    public double PrecioUnit { get; init; }

    /// <summary>Caja de texto ↔ cantidad. Ignora valores que no se puedan
    /// leer o que sean negativos.</summary>
    public string CantidadTexto
    {
        // Shows up to 4 decimals with no trailing zeros, so 1 displays as "1".
        get => Cantidad.ToString("0.####", InvComun.Cl);
        set
        {
            // Unreadable or negative input leaves Cantidad at its previous value, and nothing is
            // raised.
            if (!InvComun.LeerNumero(value, out double n) || n < 0) return;
            // Set while the text box is writing so the change handler does not re-raise
            // CantidadTexto, which would reformat the box mid-typing. The finally clears it even
            // if a handler throws.
            _escribiendo = true;
            try { Cantidad = n; }
            finally { _escribiendo = false; }
        }
    }

    /// <summary>Cálculo en el momento, sin guardarlo.</summary>
    public double Subtotal => Math.Round(Cantidad * CostoUnit, 2);
    public double SubtotalPrecio => Math.Round(Cantidad * PrecioUnit, 2);

    public string CostoTexto => "$" + Math.Round(CostoUnit).ToString("N0", CultureInfo.GetCultureInfo("es-CL"));
    /// <summary>
    /// The subtotal is rounded to 2 decimals first, then to whole pesos. For example, 2.5 × 1199.9
    /// = 2999.75 becomes "$3.000".
    /// </summary>
    public string SubtotalTexto => "$" + Math.Round(Subtotal).ToString("N0", CultureInfo.GetCultureInfo("es-CL"));

    /// <summary>Aviso al contenedor cada vez que cambia la cantidad.</summary>
    public Action? AlCambiar { get; set; }
    private bool _escribiendo;

    partial void OnCantidadChanged(double value)
    {
        // Solo los totales; el texto de cantidad se avisa únicamente si
        // el cambio no vino de la propia caja de texto
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(SubtotalTexto));
        if (!_escribiendo) OnPropertyChanged(nameof(CantidadTexto));
        // Runs after this row's notifications, so the container reads the updated Cantidad and
        // Subtotal.
        AlCambiar?.Invoke();
    }
}

/// <summary>Un pack armado para la grilla: código, nombre, cuántos componentes.</summary>
public class PackRow
{
    public long Id { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public double Precio { get; init; }
    public int Componentes { get; init; }

    public string PrecioTexto => "$" + Math.Round(Precio).ToString("N0", CultureInfo.GetCultureInfo("es-CL"));
    public string Detalle => $"{Codigo} · {Componentes} componente(s)";
}
