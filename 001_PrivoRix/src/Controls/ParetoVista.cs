using Avalonia;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Controls
{
    public class ParetoVista : DibujoBase
    {
        public static readonly StyledProperty<IReadOnlyList<CalidadService.BarraPareto>?> DatosProperty =
            AvaloniaProperty.Register<ParetoVista, IReadOnlyList<CalidadService.BarraPareto>?>(nameof(Datos));
        public static readonly StyledProperty<string> UnidadProperty =
            AvaloniaProperty.Register<ParetoVista, string>(nameof(Unidad), "");

        public IReadOnlyList<CalidadService.BarraPareto>? Datos { get => GetValue(DatosProperty); set => SetValue(DatosProperty, value); }
        public string Unidad { get => GetValue(UnidadProperty); set => SetValue(UnidadProperty, value); }

        static ParetoVista()
        {
            AffectsRender<ParetoVista>(DatosProperty, UnidadProperty);
        }

        /// <summary>
        /// This control always takes all the finite space offered. It falls back to 500 × 260 only
        /// when the parent leaves a dimension unbounded.
        /// </summary>
        protected override Size MeasureOverride(Size disponible)
            => new(double.IsInfinity(disponible.Width) ? 500 : disponible.Width,
                   double.IsInfinity(disponible.Height) ? 260 : disponible.Height);
    }
}
