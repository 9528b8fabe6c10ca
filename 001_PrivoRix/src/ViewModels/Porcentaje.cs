using System.Globalization;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una fracción que la planilla muestra como porcentaje (0,425 → "42,5%"); la exportación de
/// ventas por producto la usa en las columnas de margen y recargo.
/// </summary>
public readonly record struct Porcentaje(double Valor)
{
    public override string ToString() => (Valor * 100).ToString("0.0", CultureInfo.GetCultureInfo("es-CL")) + "%";
}
