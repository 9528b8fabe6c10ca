using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una línea que se va armando en la pantalla antes de guardar la compra.
/// Se usa ObservableObject para que al cambiar cantidad o neto la línea
/// recompute su subtotal y el "neto total" del formulario se actualice.
/// </summary>
public partial class LineaCompraVM : ObservableObject
{
    public string Codigo { get; init; } = "";

    [ObservableProperty] private string _descripcion = "";
    [ObservableProperty] private double _cantidad = 1;
    [ObservableProperty] private double _netoUnitario;
    /// <summary>
    /// Set only at creation; a line without a product keeps its own code and description.
    /// </summary>
    public long? ProductoId { get; init; }   // null si es una línea libre

    /// <summary>
    /// Rounded to two decimals, so 3 x 1,335 gives 4,01 rather than 4,005.
    /// </summary>
    public double Subtotal => Math.Round(Cantidad * NetoUnitario, 2);

    /// <summary>
    /// El texto escrito en los cajones. Escribir en ellos pasa por aqui, y el
    /// valor numerico se actualiza solo si lo escrito es un numero valido: si no,
    /// se conserva lo escrito (<see cref="TextoInvalido"/>).
    /// </summary>
    private string? _cantidadTxt, _netoTxt;

    /// <summary>Lo que se muestra en el cajon de cantidad: lo escrito, o (si no se ha
    /// tocado) el valor exacto, sin redondear.</summary>
    public string CantidadTxt { get => Escrito(_cantidadTxt, Cantidad);
        // A typed value is kept even when it cannot be read; Cantidad changes only for a
        // non-negative number, so a bad or negative entry leaves the last good quantity in the
        // subtotal.
        set { _cantidadTxt = value; if (InvComun.LeerNumero(value, out var d) && d >= 0) Cantidad = d; OnPropertyChanged(nameof(TextoInvalido)); } }

    public string NetoTxt { get => Escrito(_netoTxt, NetoUnitario);
        // Same rule as CantidadTxt: the price changes only for a readable, non-negative number.
        set { _netoTxt = value; if (InvComun.LeerNumero(value, out var d) && d >= 0) NetoUnitario = d; OnPropertyChanged(nameof(TextoInvalido)); } }

    // Lo que hay escrito si sigue dando el mismo valor; si se toca el numero, se
    // vuelve a escribir entero (sin el formato de miles, que se lee como decimales).
    private static string Escrito(string? texto, double valor)
        => texto is not null && InvComun.LeerNumero(texto, out var d) && d == valor ? texto : NumeroExacto(valor);

    /// <summary>Si algun cajon lleva lo que el usuario escribio y no es un numero valido
    /// (o es negativo).</summary>
    public bool TextoInvalido => Invalido(_cantidadTxt) || Invalido(_netoTxt);
    /// <summary>
    /// An untouched box (null text) never counts as invalid.
    /// </summary>
    private static bool Invalido(string? texto)
        => texto is not null && !(InvComun.LeerNumero(texto, out var d) && d >= 0);

    /// <summary>El numero como en el XML (2, no "2.0"), sin redondear y sin separador
    /// de miles.</summary>
    public static string NumeroExacto(double v) => v.ToString("0.###############", CultureInfo.GetCultureInfo("es-CL"));

    /// <summary>
    /// The subtotal and the box text both depend on the value, so both are announced; the box then
    /// shows the typed text only while it still reads as this value.
    /// </summary>
    partial void OnCantidadChanged(double value) { OnPropertyChanged(nameof(Subtotal)); OnPropertyChanged(nameof(CantidadTxt)); }
    partial void OnNetoUnitarioChanged(double value) { OnPropertyChanged(nameof(Subtotal)); OnPropertyChanged(nameof(NetoTxt)); }
}
