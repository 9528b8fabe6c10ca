/*
 * Builds a heading block from three string properties and shows or hides its help panel from a
 * fourth, boolean one. A change to the key, description or icon reruns Armar. A change to Abierto
 * only runs MostrarAyuda, which sets the panel visibility and the button label without rebuilding
 * anything. A static switch lets each new instance start open. Static helpers turn hex text into a
 * brush with a fallback colour and fetch path geometry from the application resources.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Controls
{
    /// <summary>
    /// Bloque de título de una industria: icono, título y una explicación
    /// desplegable («¿Qué es esto?»). Se arma con sus propiedades.
    /// La propiedad estática <see cref="AbiertoPorOmision"/> permite mostrar
    /// las explicaciones abiertas desde el comienzo.
    /// </summary>
    public partial class EncabezadoIndustria : UserControl
    {
        public static readonly StyledProperty<string> ClaveProperty =
            AvaloniaProperty.Register<EncabezadoIndustria, string>(nameof(Clave), "");

        public static readonly StyledProperty<string> DescripcionProperty =
            AvaloniaProperty.Register<EncabezadoIndustria, string>(nameof(Descripcion), "");

        public static readonly StyledProperty<string> IconoProperty =
            AvaloniaProperty.Register<EncabezadoIndustria, string>(nameof(Icono), "");

        public static readonly StyledProperty<bool> AbiertoProperty =
            AvaloniaProperty.Register<EncabezadoIndustria, bool>(nameof(Abierto), false);

        private Border _panelAyuda;
        private TextBlock _textoBoton;

        /// <summary>Clave de la industria.</summary>
        public string Clave
        {
            get => GetValue(ClaveProperty);
            set => SetValue(ClaveProperty, value);
        }

        /// <summary>Descripción de la industria.</summary>
        public string Descripcion
        {
            get => GetValue(DescripcionProperty);
            set => SetValue(DescripcionProperty, value);
        }

        /// <summary>Clave del recurso del icono de la industria.</summary>
        public string Icono
        {
            get => GetValue(IconoProperty);
            set => SetValue(IconoProperty, value);
        }

        /// <summary>Si la explicación está desplegada.</summary>
        public bool Abierto
        {
            get => GetValue(AbiertoProperty);
            set => SetValue(AbiertoProperty, value);
        }

        /// <summary>
        /// Class handlers fire for every instance, so any content property set after construction
        /// rebuilds the block, while toggling Abierto touches only the existing panel and label.
        /// </summary>
        static EncabezadoIndustria()
        {
            ClaveProperty.Changed.AddClassHandler<EncabezadoIndustria>((c, _) => c.Armar());
            DescripcionProperty.Changed.AddClassHandler<EncabezadoIndustria>((c, _) => c.Armar());
            IconoProperty.Changed.AddClassHandler<EncabezadoIndustria>((c, _) => c.Armar());
            AbiertoProperty.Changed.AddClassHandler<EncabezadoIndustria>((c, _) => c.MostrarAyuda());
        }

        /// <summary>Deja la explicación desplegada por omisión.</summary>
        public static bool AbiertoPorOmision { get; set; }

        /// <summary>
        /// AbiertoPorOmision is read only here, so changing it later affects only controls created
        /// afterwards. Setting Abierto fires MostrarAyuda, whose null checks let it run before the
        /// panel exists.
        /// </summary>
        public EncabezadoIndustria()
        {
            Margin = new Thickness(2, 0, 2, 10);
            if (AbiertoPorOmision)
                Abierto = true;
        }

        // ---------------------------------------------------------------------
        // Helpers de presentación.
        // ---------------------------------------------------------------------

        private static IBrush Pincel(string hex, double op = 1.0)
        {
            // Text that fails to parse falls back to SteelBlue; op becomes the brush opacity, so
            // Pincel("bad", .5) yields a half-transparent SteelBlue brush.
            var c = Color.TryParse(hex, out var col) ? col : Colors.SteelBlue;
            return new SolidColorBrush(c, op);
        }

        private static StreamGeometry Geo(string clave)
        {
            // Returns null if there is no running application, the key is missing, or the resource
            // found is not a StreamGeometry, so callers must handle a missing icon.
            if (Application.Current != null
                && Application.Current.TryGetResource(clave, null, out var wasResource)
                && wasResource is StreamGeometry gw)
                return gw;
            return null;
        }

        private void MostrarAyuda()
        {
            if (_panelAyuda != null)
                _panelAyuda.IsVisible = Abierto;
            if (_textoBoton != null)
                _textoBoton.Text = Abierto ? "Cerrar la explicación" : "¿Qué es esto?";
        }
    }
}
