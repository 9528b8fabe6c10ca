using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// -- OT (unificada) -----------------------------------------------------------

/// <summary>Una Orden de Trabajo en la lista.</summary>
public class OtRow
{
    /// <summary>
    /// Every text and brush below reads from O; it must be set at init, since null! only silences
    /// the warning and any getter would throw on a missing O.
    /// </summary>
    public OtMantencionService.Ot O { get; init; } = null!;
    public string Numero => $"OT {O.Numero}";
    public string Fecha => O.Fecha.ToString("dd-MM-yyyy HH:mm");
    public string Centro => O.Centro;
    public string Tipo => O.TipoTxt;
    /// <summary>
    /// Any priority other than "ALTA" or "BAJA", including an unexpected code, shows as Media,
    /// matching the amber fallback in PrioridadFg.
    /// </summary>
    public string Prioridad => O.Prioridad switch { "ALTA" => "Alta", "BAJA" => "Baja", _ => "Media" };

    /// <summary>Rojo si es Alta; ámbar si es Media; atenuado si es Baja.</summary>
    public IBrush PrioridadFg => O.Prioridad switch { "ALTA" => Paleta.Rojo, "BAJA" => Paleta.Gris, _ => Paleta.Ambar };

    /// <summary>Qué hay que hacer en esta máquina/instalación.</summary>
    public string Descripcion => O.Descripcion;

    /// <summary>
    /// An empty responsible name shows as "sin asignar" rather than a blank cell.
    /// </summary>
    public string Responsable => O.Responsable.Length > 0 ? O.Responsable : "sin asignar";

    /// <summary>El estado, más una marca si detuvo una línea (urgente) o, si
    /// no, si está vencida (atrasada).</summary>
    public string Estado => O.EstadoTxt + (O.Urgente(DateTime.Now) ? " · urgente" : O.Atrasada(DateTime.Now) ? " · atrasada" : "");

    /// <summary>Color del estado: rojo si hay que atenderla ahora (urgente o
    /// vencida); de lo contrario, el color propio del estado.</summary>
    public IBrush EstadoFg => O.Urgente(DateTime.Now) || O.Atrasada(DateTime.Now)
        ? Paleta.Rojo
        : (O.Estado switch
        {
            "CERRADA" => Paleta.Verde,
            "TERMINADA" => Paleta.Azul,
            "EN_CURSO" => Paleta.Ambar,
            "ANULADA" => Paleta.Gris,
            _ => Paleta.Texto,
        });
    /// <summary>
    /// A missing scheduled date shows a dash.
    /// </summary>
    public string Programada => O.Programada is { } p ? p.ToString("dd-MM-yyyy") : "—";

    /// <summary>«máquina detenida» si todavía está abierta y detienen una
    /// máquina. Vacío en cualquier otro caso.</summary>
    public string Detenida => O.ParadaId is not null && O.Abierta ? "máquina detenida" : "";
}

/// <summary>
/// Read-only wrapper around one checklist item; C must be set at init like O above.
/// </summary>
public class ChequeoOtRow
{
    public OtMantencionService.Chequeo C { get; init; } = null!;
    public string Que => C.Que;
    public bool Hecho => C.Hecho;
}

public partial class RepuestoLineaRow : ObservableObject
{
    /// <summary>
    /// Identity and price of the spare part are fixed at creation; only the quantity text changes
    /// afterwards.
    /// </summary>
    public long ProductoId { get; init; }
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double CostoUnit { get; init; }

    /// <summary>Cantidad del repuesto consumido; -1 si lo escrito no es un
    /// número (no se descuenta).</summary>
    public double Cantidad => InvComun.LeerNumero(CantidadTxt, out var d) ? d : -1;

    /// <summary>Valor de la línea, costo unitario por cantidad.</summary>
    public string Costo => CostoUnit > 0 ? $"${InvComun.N0(Math.Max(0, Cantidad) * CostoUnit)}" : "sin costo";

    /// <summary>
    /// Starts at "1" so a newly added part counts one unit until the user edits it.
    /// </summary>
    [ObservableProperty] private string _cantidadTxt = "1";

    /// <summary>Se invoca al cambiar la cantidad, para que el llamador
    /// recalcule el total y habilite el botón.</summary>
    public Action? Cambio { get; set; }

    /// <summary>
    /// Costo depends on CantidadTxt but is not an observable property itself, so its change is
    /// raised by hand; then Cambio lets the owner refresh totals. An invalid entry gives Cantidad
    /// -1, which Costo clamps to 0, so the line shows $0 instead of a negative cost.
    /// </summary>
    partial void OnCantidadTxtChanged(string value)
    {
        OnPropertyChanged(nameof(Costo));
        Cambio?.Invoke();
    }
}

/// <summary>Un repuesto que una máquina va a necesitar.</summary>
public class NecesidadRepuestoRow
{
    public RepuestosService.Necesidad N { get; init; } = null!;
    public string Codigo => N.Codigo;
    public string Nombre => N.Nombre;
    /// <summary>
    /// Up to two decimals with the shared culture; Trim drops the trailing space when the unit is
    /// empty, e.g. 2.5 with no unit gives "2,5" or "2.5" depending on InvComun.Cl.
    /// </summary>
    public string Necesario => $"{N.Necesario.ToString("0.##", InvComun.Cl)} {N.Unidad}".Trim();
    /// <summary>
    /// A stock at or above half of double.MaxValue is treated as "does not track stock" rather than
    /// shown as a huge number.
    /// </summary>
    public string Stock => N.Stock >= double.MaxValue / 2 ? "no controla stock" : N.Stock.ToString("0.##", InvComun.Cl);
    /// <summary>
    /// Zero or negative shortfall means covered, shown as a dash and in green by FaltaFg.
    /// </summary>
    public string Falta => N.Falta <= 0 ? "—" : N.Falta.ToString("0.##", InvComun.Cl);
    public IBrush FaltaFg => N.Falta <= 0 ? Paleta.Verde : Paleta.Rojo;

    /// <summary>Para qué se va a gastar: «OT 12 · OT 15».</summary>
    public string Para => string.Join(" · ", N.Para);

    /// <summary>Cuándo hace falta: la fecha, «ya (vencido)» si ya pasó, o
    /// «por horas de uso» cuando el vencimiento es por horas.</summary>
    public string Cuando => N.Cuando is { } c
        ? (c <= DateTime.Today ? "ya (vencido)" : c.ToString("dd-MM-yyyy"))
        : "por horas de uso";
}

public class DisponibilidadRow
{
    public RepuestosService.DispMaquina D { get; init; } = null!;

    /// <summary>Porcentaje con un decimal; «—» si no hay dato.</summary>
    private static string Pct(double? v) => v is { } d ? $"{d * 100:0.#} %" : "—";

    /// <summary>
    /// D must be set at init; every column reads from it.
    /// </summary>
    public string Centro => D.Centro;
    /// <summary>Pincel con el color de la etapa.</summary>
    public IBrush Pincel => IconoEtapaGeo.Pincel(D.Color, 1.0);
    /// <summary>
    /// Availability is a fraction; Pct turns 0.934 into "93.4 %".
    /// </summary>
    public string Ultimas => Pct(D.Ultimas4);
    /// <summary>
    /// Thresholds on the fraction: 0.95 and above green, 0.85 to 0.95 amber, lower red, gray with
    /// no data.
    /// </summary>
    public IBrush UltimasFg => D.Ultimas4 is { } u
        ? (u >= 0.95 ? Paleta.Verde : u >= 0.85 ? Paleta.Ambar : Paleta.Rojo)
        : Paleta.Gris;
    public string Anteriores => Pct(D.Anteriores4);

    /// <summary>Compara el bloque reciente con el anterior para ver si la
    /// máquina mejoró, empeoró o se mantuvo.</summary>
    public string Tendencia => (D.Ultimas4, D.Anteriores4) switch
    {
        ({ } u, { } a) when u - a > 0.005 => "▲ mejora",
        ({ } u, { } a) when a - u > 0.005 => "▼ empeora",
        ({ }, { }) => "= igual",
        _ => "—",
    };

    /// <summary>Color del indicador: verde si mejoró, rojo si empeoró y
    /// gris si se mantuvo.</summary>
    public IBrush TendenciaFg => Tendencia.StartsWith("▲") ? Paleta.Verde
        : Tendencia.StartsWith("▼") ? Paleta.Rojo
        : Paleta.Gris;

    /// <summary>Tiempo perdido por fallas.</summary>
    public string Perdido => D.MinFallas <= 0 ? "—" : FabricaService.Duracion(D.MinFallas);

    /// <summary>Lo que cuesta mantenerla, con el repuesto gastado aparte.</summary>
    public string CostoMant => D.CostoMant <= 0 ? "—" :
        $"${InvComun.N0(D.CostoMant)}" + (D.CostoRepuestos > 0 ? $" (repuestos ${InvComun.N0(D.CostoRepuestos)})" : "");

    /// <summary>
    /// No cost per hour gives a dash.
    /// </summary>
    public string CostoHora => D.CostoPorHora is { } c ? $"${InvComun.N0(c)}" : "—";

    /// <summary>
    /// Example: PctPreventivo 0.75 with 3 preventive and 1 corrective gives "75 % (3 de 4)". Colour
    /// thresholds below: 0.7 green, 0.5 amber.
    /// </summary>
    public string Preventivo => D.PctPreventivo is { } p
        ? $"{p * 100:0} % ({D.Preventivas} de {D.Preventivas + D.Correctivas})"
        : "—";
    public IBrush PreventivoFg => D.PctPreventivo is { } p
        ? (p >= 0.7 ? Paleta.Verde : p >= 0.5 ? Paleta.Ambar : Paleta.Rojo)
        : Paleta.Gris;
}
