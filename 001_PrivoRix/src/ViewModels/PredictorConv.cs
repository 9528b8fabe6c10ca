/*
 * Provides one shared converter that maps a bool to a font weight.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace PrivoRix.ViewModels;

public static class PredictorConv
{
    /// <summary>
    /// True gives Bold and false gives Normal.
    /// </summary>
    public static readonly IValueConverter Negrita =
        new FuncValueConverter<bool, FontWeight>(b => b ? FontWeight.Bold : FontWeight.Normal);
}
