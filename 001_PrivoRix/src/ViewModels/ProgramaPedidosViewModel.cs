using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una línea de la rejilla de "nueva línea programada": producto, cantidad, hora y
/// días de repetición.</summary>
public partial class ProgramaLineaRow : ObservableObject
{
    public long Id { get; init; }
    public long ProductoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";

    /// <summary>Cantidad como texto editable (InvComun.LeerNumero); inválida o no positiva = 0.</summary>
    [ObservableProperty] private string _cantidadTxt = "1";

    /// <summary>Hora de servicio como texto; `HoraInvalida` indica si no se puede normalizar.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HoraInvalida))]
    private string _horaTxt = "";

    /// <summary>
    /// True when NormalizarHora cannot turn the text into a time; an empty HoraTxt counts as
    /// invalid only if NormalizarHora returns null for it.
    /// </summary>
    public bool HoraInvalida => ProduccionService.NormalizarHora(HoraTxt) == null;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RepiteDias), nameof(DiasTexto))]
    private bool _unaVez;

    /// <summary>
    /// Unparseable, zero or negative text all give 0, so callers must treat 0 as "no valid
    /// quantity" rather than a real amount.
    /// </summary>
    public double Cantidad => InvComun.LeerNumero(CantidadTxt, out double q) && q > 0 ? q : 0;

    /// <summary>Días de la semana (Lun..Dom) en que se repite la línea.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(DiasTexto))]
    private bool _lun = true, _mar = true, _mie = true, _jue = true, _vie = true, _sab = true, _dom = true;

    /// <summary>
    /// Inverse of UnaVez; it refreshes because UnaVez notifies it.
    /// </summary>
    public bool RepiteDias => !UnaVez;

    private int DiasMarcados => (new[] { Lun, Mar, Mie, Jue, Vie, Sab, Dom }).Count(d => d);

    public string DiasTexto => UnaVez ? "una sola vez"
        : DiasMarcados == 0 ? "marca al menos un día"
        : DiasMarcados == 7 ? "todos los días"
        : Lun && Mar && Mie && Jue && Vie && !Sab && !Dom ? "de lunes a viernes"
        : $"{DiasMarcados} día(s) a la semana";

    // Frecuencia derivada de los días marcados: puntual, diaria (los 7 días) o semanal
    // (días ISO 1..7).
    [ObservableProperty] private System.DateTime? _fechaPuntual = System.DateTime.Today.AddDays(1);
    /// <summary>
    /// Zero marked days still yields SEMANAL with an empty DiasSemana; only DiasTexto warns about
    /// it.
    /// </summary>
    public string FrecuenciaClave => UnaVez ? "PUNTUAL" : DiasMarcados == 7 ? "DIARIA" : "SEMANAL";
    /// <summary>
    /// ISO numbering, Monday 1 to Sunday 7; with all days marked this gives "1,2,3,4,5,6,7", with
    /// weekdays only "1,2,3,4,5".
    /// </summary>
    public string DiasSemana => string.Join(",",
        new[] { (1, Lun), (2, Mar), (3, Mie), (4, Jue), (5, Vie), (6, Sab), (7, Dom) }
            .Where(x => x.Item2).Select(x => x.Item1));
}

/// <summary>Resumen de la programación de pedidos de un cliente: texto resumen y número de
/// líneas.</summary>
public class ProgramaClienteRow
{
    public long ClienteId { get; init; }
    public string Cliente { get; init; } = "";
    public string Resumen { get; init; } = "";
    public int Lineas { get; init; }
}
