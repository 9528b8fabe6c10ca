using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using System;

namespace PrivoRix.Controls
{
    /// <summary>
    /// Deslizador con topes propios: el valor se acota entre <see cref="Piso"/>
    /// y <see cref="Techo"/>, además de Minimum y Maximum.
    /// </summary>
    public class DeslizadorConTope : Slider
    {
        /// <summary>
        /// Tope por abajo: el mínimo que el valor no baja, el mismo papel que
        /// Techo tiene por arriba.
        /// </summary>
        public static readonly StyledProperty<double> PisoProperty =
            AvaloniaProperty.Register<DeslizadorConTope, double>(nameof(Piso), double.NegativeInfinity);

        public static readonly StyledProperty<double> TechoProperty =
            AvaloniaProperty.Register<DeslizadorConTope, double>(nameof(Techo), double.PositiveInfinity);

        public double Piso
        {
            get => GetValue(PisoProperty);
            set => SetValue(PisoProperty, value);
        }

        public double Techo
        {
            get => GetValue(TechoProperty);
            set => SetValue(TechoProperty, value);
        }

        /// <summary>
        /// Usa el estilo del Slider.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(Slider);

        static DeslizadorConTope()
        {
            ValueProperty.OverrideMetadata<DeslizadorConTope>(
                new StyledPropertyMetadata<double>(coerce: Coercer));
        }

        /// <summary>
        /// El valor, al pasar por aquí (fijar, cargar o arrastrar), se acota a los
        /// dos extremos: por arriba y por abajo, nunca fuera de ellos.
        /// Si los extremos se cruzan, gana el de abajo.
        /// </summary>
        private static double Coercer(AvaloniaObject o, double valor)
        {
            // A NaN value is passed through unchanged.
            if (o is not DeslizadorConTope d || double.IsNaN(valor)) return valor;
            // A NaN limit counts as absent and falls back to Minimum/Maximum; the infinite
            // defaults give way to Minimum/Maximum through Max/Min.
            double lo = Math.Max(d.Minimum, double.IsNaN(d.Piso) ? d.Minimum : d.Piso);
            double hi = Math.Min(d.Maximum, double.IsNaN(d.Techo) ? d.Maximum : d.Techo);
            // Without this, Math.Clamp would throw when min is greater than max.
            if (hi < lo) hi = lo; // Si se cruzan, gana la cota de abajo.
            return Math.Clamp(valor, lo, hi);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == PisoProperty || change.Property == TechoProperty ||
                change.Property == MinimumProperty || change.Property == MaximumProperty)
                CoerceValue(ValueProperty);
        }
    }
}
