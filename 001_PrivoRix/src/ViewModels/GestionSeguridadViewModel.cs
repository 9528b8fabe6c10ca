/*
 * Row and card models that a security and audit view binds to. Each one carries plain strings that
 * are set when it is created, plus computed brushes and flags derived from a severity, action,
 * risk or class string. BitacoraRow holds shared static brushes, and AnulacionRow and
 * SospechosaRow reuse them so their rows match warning and danger log rows. VendedorCard maps its
 * risk level and two class strings to brushes and to booleans the view can switch on. Strings that
 * match no case fall through to a default brush or to UnsetValue.
 */
using System;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.ViewModels
{
    public class BitacoraRow
    {
        /// <summary>
        /// The brushes are static and immutable, so every row shares one instance instead of
        /// allocating its own. They are internal so the other row types can reuse them.
        /// </summary>
        internal static readonly IBrush FondoPeligro = new ImmutableSolidColorBrush(Color.Parse("#1FDC2626"));
        internal static readonly IBrush FondoAdvertencia = new ImmutableSolidColorBrush(Color.Parse("#2EFBBF24"));
        internal static readonly IBrush TagPeligro = new ImmutableSolidColorBrush(Color.Parse("#26DC2626"));
        internal static readonly IBrush TagAdvertencia = new ImmutableSolidColorBrush(Color.Parse("#26FBBF24"));
        internal static readonly IBrush TagNeutro = new ImmutableSolidColorBrush(Color.Parse("#1F7F7F7F"));
        /// <summary>
        /// Returns object rather than IBrush so that "info" or any unknown severity can yield
        /// AvaloniaProperty.UnsetValue, which leaves the bound property at its default. For
        /// example, Severidad "warning" gives FondoAdvertencia.
        /// </summary>
        public object FondoFila => Severidad switch { "danger" => FondoPeligro, "warning" => FondoAdvertencia, _ => AvaloniaProperty.UnsetValue };
        /// <summary>
        /// Exactly one of the three action flags is true for any Accion. "anular" sets
        /// AccionAdvertencia, "vaciar" or "eliminar_linea" set AccionPeligro, and anything else,
        /// including empty, sets AccionNeutra. The comparisons are case-sensitive.
        /// </summary>
        public bool AccionAdvertencia => Accion == "anular";
        public bool AccionPeligro => Accion is "vaciar" or "eliminar_linea";
        public bool AccionNeutra => !AccionAdvertencia && !AccionPeligro;
        /// <summary>
        /// These wrappers expose the static brushes as instance properties so row bindings can
        /// reach them.
        /// </summary>
        public IBrush TagFondoAdvertencia => TagAdvertencia;
        public IBrush TagFondoPeligro => TagPeligro;
        public IBrush TagFondoNeutro => TagNeutro;
        public string Fecha { get; init; } = "";
        public string Usuario { get; init; } = "";
        public string Sucursal { get; init; } = "";
        public string Modulo { get; init; } = "";
        public string Accion { get; init; } = "";
        public string Referencia { get; init; } = "";
        public string Ip { get; init; } = "";
        /// <summary>
        /// The default "info" matches no case in FondoFila, so a row left unset gets UnsetValue.
        /// </summary>
        public string Severidad { get; init; } = "info";
    }

    public class AnulacionRow
    {
        /// <summary>
        /// Every void row gets the warning background and tag, whatever its content.
        /// </summary>
        public IBrush FondoFila => BitacoraRow.FondoAdvertencia;
        public IBrush TagFondo => BitacoraRow.TagAdvertencia;
        public string Fecha { get; init; } = "";
        public string Vendedor { get; init; } = "";
        public string Sucursal { get; init; } = "";
        public string Tipo { get; init; } = "";
        public string VentaN { get; init; } = "";
        public string Detalle { get; init; } = "";
        public string Ip { get; init; } = "";
        public string Accion { get; init; } = "";
        public string Referencia { get; init; } = "";
        public string Motivo { get; init; } = "";
        /// <summary>
        /// What the void undid: ⚠️ reopened a cash close, 📦 reversed stock, 💳 needs a payment check.
        /// </summary>
        public string ImpactoIcon { get; init; } = "";
        public string Login { get; init; } = "";
    }

    public class SospechosaRow
    {
        /// <summary>
        /// Every suspicious row gets the danger background and tag, whatever its content.
        /// </summary>
        public IBrush FondoFila => BitacoraRow.FondoPeligro;
        public IBrush TagFondo => BitacoraRow.TagPeligro;
        public string Fecha { get; init; } = "";
        public string Vendedor { get; init; } = "";
        public string Tipo { get; init; } = "";
        public string Referencia { get; init; } = "";
        public string Ip { get; init; } = "";
        public string Usuario { get; init; } = "";
        public string Sucursal { get; init; } = "";
        public string Modulo { get; init; } = "";
        public string Accion { get; init; } = "";
        public string SospechaTexto { get; init; } = "";
    }

    public class VendedorCard
    {
        static readonly IBrush BordeAlto = new ImmutableSolidColorBrush(Color.Parse("#DC2626"));
        static readonly IBrush BordeMedio = new ImmutableSolidColorBrush(Color.Parse("#F59E0B"));
        static readonly IBrush BadgeAlto = new ImmutableSolidColorBrush(Color.Parse("#DC2626"));
        static readonly IBrush BadgeMedio = new ImmutableSolidColorBrush(Color.Parse("#F59E0B"));
        static readonly IBrush BadgeBajo = new ImmutableSolidColorBrush(Color.Parse("#16A34A"));
        static readonly IBrush StatPeligro = new ImmutableSolidColorBrush(Color.Parse("#1ADC2626"));
        static readonly IBrush StatAdvertencia = new ImmutableSolidColorBrush(Color.Parse("#2EFBBF24"));
        static readonly IBrush StatOk = new ImmutableSolidColorBrush(Color.Parse("#1A22C55E"));
        static readonly IBrush StatNeutro = new ImmutableSolidColorBrush(Color.Parse("#147F7F7F"));
        public string Nombre { get; init; } = "";
        public string Riesgo { get; init; } = "bajo";
        /// <summary>
        /// Upper-casing is for display only. BadgeFondo, Borde and GrosorBorde compare the original
        /// string case-sensitively, so "Alto" falls to the low-risk defaults.
        /// </summary>
        public string RiesgoTexto => Riesgo.ToUpperInvariant();
        public IBrush BadgeFondo => Riesgo switch { "alto" => BadgeAlto, "medio" => BadgeMedio, _ => BadgeBajo };
        /// <summary>
        /// Returns object so that any risk other than "alto" or "medio" yields UnsetValue and sets
        /// no custom border.
        /// </summary>
        public object Borde => Riesgo switch { "alto" => BordeAlto, "medio" => BordeMedio, _ => AvaloniaProperty.UnsetValue };
        public double GrosorBorde => Riesgo == "alto" ? 2 : 1;
        public string UltimaTexto { get; init; } = "";
        public string Ventas { get; init; } = "";
        public string Vendido { get; init; } = "";
        public string AnuladasLabel { get; init; } = "";
        public string Anuladas { get; init; } = "";
        public string Sospechosos { get; init; } = "";
        public string CarritoTexto { get; init; } = "";
        /// <summary>
        /// Fondo maps "danger" and "warning" to their brushes and anything else to StatOk. The
        /// flags below compare exactly, so a value such as "info" gets the ok brush while all three
        /// of its flags are false.
        /// </summary>
        public string PctClase { get; init; } = "ok";
        public string SospClase { get; init; } = "ok";
        private static IBrush Fondo(string c) => c switch { "danger" => StatPeligro, "warning" => StatAdvertencia, _ => StatOk };
        public IBrush FondoVentas => StatOk;
        public IBrush FondoNeutro => StatNeutro;
        public IBrush FondoAnuladas => Fondo(PctClase);
        public IBrush FondoSosp => Fondo(SospClase);
        public bool AnulPeligro => PctClase == "danger";
        public bool AnulAdvertencia => PctClase == "warning";
        public bool AnulOk => PctClase == "ok";
        public bool SospPeligro => SospClase == "danger";
        public bool SospAdvertencia => SospClase == "warning";
        public bool SospOk => SospClase == "ok";
    }

    /// <summary>
    /// An immutable card whose four values all arrive as preformatted strings.
    /// </summary>
    public record TopAnuladorCard(string Medalla, string Nombre, string Stat, string Score);
}
