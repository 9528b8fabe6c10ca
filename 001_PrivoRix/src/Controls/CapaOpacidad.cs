using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace PrivoRix.Controls;

/// <summary>Baja la opacidad a 0,45 cuando el valor es verdadero; si no, la deja en 1.</summary>
public sealed class CapaOpacidad : IValueConverter
{
    /// <summary>
    /// This is a shared stateless instance for use from XAML.
    /// </summary>
    public static readonly CapaOpacidad Instancia = new();

    /// <summary>
    /// Only the boxed value true dims the control. False, null and any other value give full
    /// opacity.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? 0.45 : 1.0;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
