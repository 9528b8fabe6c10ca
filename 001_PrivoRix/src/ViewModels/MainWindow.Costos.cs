using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public class IgualAConverter : Avalonia.Data.Converters.IValueConverter
    {
        /// <summary>
        /// A single shared instance, since the converter keeps no state.
        /// </summary>
        public static readonly IgualAConverter Instancia = new();

        public object Convert(object? value, System.Type targetType, object? parameter,
            System.Globalization.CultureInfo culture)
        {
            // Ordinal, case-sensitive comparison; a value or parameter that is not a string
            // becomes null, so two non-strings compare equal and give true.
            return string.Equals(value as string, parameter as string, System.StringComparison.Ordinal);
        }

        public object ConvertBack(object? value, System.Type targetType, object? parameter,
            System.Globalization.CultureInfo culture)
        {
            // Only one-way use is supported; a two-way binding fails when it tries to write back.
            throw new System.NotSupportedException();
        }
    }
    /// <summary>Convertidores compartidos por las vistas.
    /// Siempre son estáticos, usar <c>Binding Source={x:Static vm:Converters.FondoAviso}</c>.</summary>
    public static class Converters
    {
        /// <summary>De si hay algo que avisar a un tono de fondo (rojo o verde).
        /// <see cref="Paleta"/> da los pinceles.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter FondoAviso =
            new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.IBrush>(
                e => e ? Paleta.FondoRojo : Paleta.FondoVerde);

        /// <summary>Texto con la coma decimal, para el TextBox de entrada de
        /// decimales. Ver <see cref="InvComun.ComaDecimal"/>, que es la que manda.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter ComaDecimal =
            new Avalonia.Data.Converters.FuncValueConverter<object?, string?>(v => InvComun.ComaDecimal(v?.ToString()));

        /// <summary>Número a texto y de vuelta, para cantidades y precios.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter Cantidad = new NumeroTexto(true);
        /// <summary>
        /// Both share NumeroTexto and differ only in that flag, so Cantidad and Precio are two-way
        /// converters while the FuncValueConverter ones here are not.
        /// </summary>
        public static readonly Avalonia.Data.Converters.IValueConverter Precio = new NumeroTexto(false);

        /// <summary>Sí si el número es cero.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter EsCero =
            new Avalonia.Data.Converters.FuncValueConverter<int, bool>(i => i == 0);

        /// <summary>Sí si el número es 1 (<c>EsUno</c>) o 2 (<c>EsDos</c>).</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter EsUno =
            new Avalonia.Data.Converters.FuncValueConverter<int, bool>(i => i == 1);
        /// <summary>
        /// A value that is neither 1 nor 2 leaves both EsUno and EsDos false.
        /// </summary>
        public static readonly Avalonia.Data.Converters.IValueConverter EsDos =
            new Avalonia.Data.Converters.FuncValueConverter<int, bool>(i => i == 2);

        /// <summary>De sí/no a un tono de borde: el acento del tema para lo
        /// elegido, transparente para lo demás.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter ElegidoBorde =
            new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.IBrush>(b =>
                b ? (Avalonia.Application.Current?.TryGetResource("Acento", Avalonia.Application.Current.ActualThemeVariant, out var r) == true
                        && r is Avalonia.Media.IBrush ac ? ac : Avalonia.Media.Brushes.DodgerBlue)
                  : Avalonia.Media.Brushes.Transparent);

        /// <summary>Las flechas del botón: « si es sí, » si es no.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter Flechas =
            new Avalonia.Data.Converters.FuncValueConverter<bool, string>(b => b ? "«" : "»");

        /// <summary>Negrita sí/no.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter NegritaPeso =
            new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.FontWeight>(b =>
                b ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal);

        /// <summary>Del paso al que llega un comprobante y el tramo de un artículo
        /// (el texto "1".."3", como parámetro) a la opacidad del renglón: un tramo
        /// por encima del paso queda tenue, los demás enteros.
        /// Si no se lee el tramo, cuenta como 1.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter OpacidadTramo =
            new Avalonia.Data.Converters.FuncValueConverter<int, string, double>((paso, tramo) =>
            {
                // The tramo comes in as the converter parameter; an unparsable or null parameter
                // counts as 1, so with paso 0 the row dims to 0.22 and with paso 1 or more it
                // stays at 1.0. Example: paso 2, tramo "3" gives 0.22; paso 3, tramo "3" gives
                // 1.0.
                if (paso < (int.TryParse(tramo, out int t) ? t : 1)) return 0.22;
                return 1.0;
            });

        /// <summary>De sí/no a la opacidad del casillero: el marcado queda entero
        /// y los sin marcar se van a 0.35.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter OpacidadSi =
            new Avalonia.Data.Converters.FuncValueConverter<bool, double>(b => b ? 1.0 : 0.35);

        /// <summary>El borde de un casillero: azul si está elegido, transparente si no.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter BordeElegido =
            new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.IBrush>(b =>
                b ? Paleta.Azul : Avalonia.Media.Brushes.Transparent);

        /// <summary>De si hay error (sí/no) a rojo o verde de <see cref="Paleta"/>;
        /// <c>ErrorBrushSobreBlanco</c> da los rellenos para fondo blanco.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter ErrorBrush =
            new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.IBrush>(
                esError => esError ? Paleta.Rojo : Paleta.Verde);
        /// <summary>
        /// Same rule as ErrorBrush, but with the fill brushes meant for a white background.
        /// </summary>
        public static readonly Avalonia.Data.Converters.IValueConverter ErrorBrushSobreBlanco =
            new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.IBrush>(
                esError => esError ? Paleta.RellenoRojo : Paleta.RellenoVerde);

        /// <summary>De un bool a rojo o al color del texto, para un número que
        /// cambia de color si es negativo.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter RojoSiNegativo =
            new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.IBrush>(
                neg => neg ? Paleta.Rojo : Paleta.Texto);

        /// <summary>De sí/no a negrita, para resaltar una fila de un listado,
        /// como en <see cref="NegritaPeso"/>.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter NegritaSi =
            new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.FontWeight>(b =>
                b ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal);

        /// <summary>Del botón de activar a su texto, quieto o con el trabajo en marcha.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter TextoActivando =
            new Avalonia.Data.Converters.FuncValueConverter<bool, string>(a =>
                a ? "Activando…" : "Activar");

        /// <summary>De sí/no a verde o ámbar de <see cref="Paleta"/>.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter OkBrush =
            new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.IBrush>(
                ok => ok ? Paleta.Verde : Paleta.Ambar);

        /// <summary>De si hay un problema a un tono para el punto de estado:
        /// ámbar si lo hay, verde si no.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter EstadoPuntoBrush =
            new Avalonia.Data.Converters.FuncValueConverter<bool, Avalonia.Media.IBrush>(
                problema => problema ? Paleta.Ambar : Paleta.Verde);

        /// <summary>Color de letra para el texto de un estado, según su nombre.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter EstadoFg =
            new Avalonia.Data.Converters.FuncValueConverter<string?, Avalonia.Media.IBrush>(estado => estado switch
            {
                "PAGADO" or "INGRESO" or "ABIERTA" or "OK" => Paleta.Verde,
                "DEBE" => Paleta.Ambar,
                "EGRESO" or "ANULADO" => Paleta.Rojo,
                _ => Paleta.Gris,
            });

        /// <summary>Sí si el estado es "OK".</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter EsOk =
            new Avalonia.Data.Converters.FuncValueConverter<string?, bool>(s => s == "OK");

        /// <summary>Color de letra para el estado del stock</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter StockFg =
            new Avalonia.Data.Converters.FuncValueConverter<string?, Avalonia.Media.IBrush>(estado => estado switch
            {
                "OK" => Paleta.Verde,
                "BAJO MÍNIMO" => Paleta.Ambar,
                "SIN STOCK" => Paleta.Rojo,
                _ => Paleta.Gris,
            });
        /// <summary>
        /// Same state names as StockFg, so text and background change together; any unlisted state,
        /// including null, falls to grey.
        /// </summary>
        public static readonly Avalonia.Data.Converters.IValueConverter StockBg =
            new Avalonia.Data.Converters.FuncValueConverter<string?, Avalonia.Media.IBrush>(estado => estado switch
            {
                "OK" => Paleta.FondoVerde,
                "BAJO MÍNIMO" => Paleta.FondoAmbar,
                "SIN STOCK" => Paleta.FondoRojo,
                _ => Paleta.FondoGris,
            });

        /// <summary>Un tono (verde/ambar/rojo/azul) a un pincel de letra o de
        /// fondo; cualquier otro va en gris.</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter TonoFg =
            new Avalonia.Data.Converters.FuncValueConverter<string?, Avalonia.Media.IBrush>(tono => tono switch
            {
                "verde" => Paleta.Verde,
                "ambar" => Paleta.Ambar,
                "rojo" => Paleta.Rojo,
                "azul" => Paleta.Azul,
                _ => Paleta.Gris,
            });
        /// <summary>
        /// Matching is exact and case-sensitive, so "Verde" or "ámbar" with an accent go to grey,
        /// as in TonoFg.
        /// </summary>
        public static readonly Avalonia.Data.Converters.IValueConverter TonoBg =
            new Avalonia.Data.Converters.FuncValueConverter<string?, Avalonia.Media.IBrush>(tono => tono switch
            {
                "verde" => Paleta.FondoVerde,
                "ambar" => Paleta.FondoAmbar,
                "rojo" => Paleta.FondoRojo,
                "azul" => Paleta.FondoAzul,
                _ => Paleta.FondoGris,
            });

        /// <summary>Fondo del estado de una venta web (PAGADO verde / DEBE rojo /
        /// ANULADO ámbar), con letra blanca encima (<see cref="EstadoVentaWebFg"/>).</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter EstadoVentaWebBg =
            new Avalonia.Data.Converters.FuncValueConverter<string?, Avalonia.Media.IBrush>(estado => estado switch
            {
                "PAGADO" => Paleta.RellenoVerde,
                "DEBE" => Paleta.RellenoRojo,
                "ANULADO" => Paleta.RellenoAmbar,
                _ => Paleta.FondoGris,
            });
        /// <summary>
        /// White text is chosen only for the three states that get a solid fill in
        /// EstadoVentaWebBg; any other state keeps grey text on the grey background.
        /// </summary>
        public static readonly Avalonia.Data.Converters.IValueConverter EstadoVentaWebFg =
            new Avalonia.Data.Converters.FuncValueConverter<string?, Avalonia.Media.IBrush>(estado =>
                estado is "PAGADO" or "DEBE" or "ANULADO" ? Avalonia.Media.Brushes.White : Paleta.Gris);

        /// <summary>Color de fondo para el estado de un comprobante</summary>
        public static readonly Avalonia.Data.Converters.IValueConverter EstadoBg =
            new Avalonia.Data.Converters.FuncValueConverter<string?, Avalonia.Media.IBrush>(estado => estado switch
            {
                "PAGADO" or "INGRESO" or "ABIERTA" or "OK" => Paleta.FondoVerde,
                "DEBE" => Paleta.FondoAmbar,
                "EGRESO" or "ANULADO" => Paleta.FondoRojo,
                _ => Paleta.FondoGris,
            });

        /// <summary>Número a texto y de vuelta, para cantidades (hasta 3 decimales)
        /// y precios (hasta 4), con la cultura de <see cref="InvComun"/>.</summary>
        private sealed class NumeroTexto : Avalonia.Data.Converters.IValueConverter
        {
            /// <summary>
            /// True selects the quantity format and parsing, false the price ones; the choice is
            /// fixed per instance.
            /// </summary>
            private readonly bool cantidad;
            public NumeroTexto(bool cantidad) => this.cantidad = cantidad;

            public object? Convert(object? value, System.Type targetType, object? parameter,
                System.Globalization.CultureInfo culture)
            {
                double n;
                // Only a double is formatted; any other non-null value goes back as its own
                // ToString, and null stays null so the TextBox shows empty.
                if (value is double d) n = d;
                else if (value is null) return null;
                else return value.ToString();
                // Quantities keep up to three decimals and prices up to four, trailing zeros
                // dropped, using the culture InvComun.Cl rather than the binding culture. Example:
                // 2.5 as a quantity gives "2.5" or "2,5" depending on that culture, and 1.23456 as
                // a price rounds to four places.
                return n.ToString(cantidad ? "0.###" : "0.####",
                    InvComun.Cl);
            }

            public object ConvertBack(object? value, System.Type targetType, object? parameter,
                System.Globalization.CultureInfo culture)
            {
                // Text that cannot be read returns DoNothing, so the bound source keeps its
                // previous value instead of receiving zero or an error.
                var t = value?.ToString();
                // Quantities are parsed by InvComun.LeerCantidad and then rounded with RedCantidad
                // before they reach the source; prices go through ItemCarro.LeerPrecio and are
                // stored as read.
                if (cantidad)
                    return InvComun.LeerCantidad(t, out var cant)
                        ? InvComun.RedCantidad(cant)
                        : Avalonia.Data.BindingOperations.DoNothing;
                return ItemCarro.LeerPrecio(t) is double p ? p : Avalonia.Data.BindingOperations.DoNothing;
            }
        }
    }
}
