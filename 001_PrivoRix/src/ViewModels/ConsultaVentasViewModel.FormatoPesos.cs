/*
 * Keeps one Chilean Spanish culture for formatting peso amounts.
 */
using System.Globalization;

namespace PrivoRix.ViewModels;

public partial class ConsultaVentasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Static, so every instance shares a single lookup.
    /// </summary>
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");
}
