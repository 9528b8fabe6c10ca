/*
 * Wraps quality-service records (non-conformities, their corrective actions, process capability
 * results, SPC charts and SPC signals) in row objects that turn raw fields into display text and
 * brushes for lists. Each row gets its record once through init and computes every other property
 * on read. Missing or empty values generally show as "—", and status colors come from Paleta.
 */
using System.Linq;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public class NoConformidadRow
{
    public CalidadService.NoConformidad N { get; init; } = null!;
    public string Fecha => N.Fecha.ToString("dd-MM-yyyy");
    /// <summary>
    /// The property pattern binds the order number only when it is not null, so an unlinked
    /// non-conformity shows "—".
    /// </summary>
    public string Orden => N.Numero is { } o ? $"N° {o}" : "—";
    public string Etapa => N.Etapa.Length > 0 ? N.Etapa : "—";
    public string Producto => N.Producto.Length > 0 ? N.Producto : "—";
    public string Motivo => N.Motivo;
    /// <summary>
    /// Zero or negative quantities show "—"; otherwise up to three decimals with group separators
    /// from InvComun.Cl.
    /// </summary>
    public string CantidadTxt => N.Cantidad > 0 ? N.Cantidad.ToString("#,##0.###", InvComun.Cl) : "—";
    public string Accion => N.AccionTxt;
    public string Estado => N.Abierta ? "Abierta" : "Cerrada";
    public IBrush EstadoFg => N.Abierta ? Paleta.Ambar : Paleta.Verde;
    /// <summary>
    /// Empty parts are dropped before joining, so a closed entry with description "X" and Cierre
    /// "Y" gives "X · Acción: Y", and an open one with no description gives "".
    /// </summary>
    public string Detalle => string.Join(" · ", new[] { N.Descripcion, N.Abierta ? "" : "Acción: " + N.Cierre }
        .Where(x => x.Length > 0));

    // El paso del ciclo PDCA en el que está la no conformidad.
    public string Pdca => N.Pdca
        + (N.Pdca == "Hacer"
            ? $" ({N.AccionesHechas}/{N.AccionesTotal})"
            : N.Eficaz == false && N.Abierta ? " (no funcionó)" : "");
    /// <summary>
    /// Pairs with Pdca above: in "Hacer" that text adds progress such as "(2/5)". Any stage name
    /// outside the four known ones is painted gray.
    /// </summary>
    public IBrush PdcaFg => N.Pdca switch
    {
        "Planificar" => Paleta.Rojo,
        "Hacer" => Paleta.Ambar,
        "Verificar" => Paleta.Azul,
        "Actuar" => Paleta.Verde,
        _ => Paleta.Gris,
    };
}

public class AccionNcRow
{
    public CalidadService.AccionNc A { get; init; } = null!;
    public string Accion => A.Accion;
    public string Responsable => A.Responsable.Length > 0 ? A.Responsable : "—";
    /// <summary>
    /// With no commitment date, "sin fecha" is shown instead of "—".
    /// </summary>
    public string Compromiso => A.Compromiso is { } c ? "para el " + c.ToString("dd-MM-yyyy") : "sin fecha";
    public IBrush CompromisoFg => A.Atrasada ? Paleta.Rojo : Paleta.Gris;
    public bool Hecha => A.Hecha;
    public string HechaTxt => A.HechaEn is { } h ? "Hecha el " + h.ToString("dd-MM-yyyy") : "";
    /// <summary>
    /// The button label follows the done state, so the same button marks and unmarks the action.
    /// </summary>
    public string BotonTxt => A.Hecha ? "Deshacer" : "Marcar hecha";
}

/// <summary>La metodología 6M: dónde mirar cuando una falla de proceso no salta a la
/// vista.</summary>
public record Categoria6M(string Clave, string Nombre, string Ejemplos);

public class CapacidadProcesoRow
{
    public CalidadService.CapacidadProceso C { get; init; } = null!;
    public string Punto => C.Punto;
    public string Etapa => C.Etapa;
    public string Mediciones => C.N.ToString();
    public string Promedio => C.Media.ToString("0.###", InvComun.Cl) + (C.Unidad.Length > 0 ? " " + C.Unidad : "");

    // Tolerancia: los límites de la especificación; el que falta se ve como «…».
    public string Tolerancia => (C.Minimo is { } min ? min.ToString("0.###", InvComun.Cl) : "…")
        + " a " + (C.Maximo is { } max ? max.ToString("0.###", InvComun.Cl) : "…");

    // Cp y Cpk: el índice, no un promedio de los resultados.
    string N(double? v) => v is { } x ? x.ToString("0.00", InvComun.Cl) : "—";
    /// <summary>
    /// Both indices go through N: two decimals, or "—" when the service gave no value.
    /// </summary>
    public string Cp => N(C.Cp);
    public string Cpk => N(C.Cpk);
    public string Lectura => C.Lectura;
    /// <summary>
    /// Bands by Cpk: 1.33 or more is green, 1.0 up to 1.33 amber, below 1.0 red. For example, 1.2
    /// gives amber, and a missing Cpk gives gray.
    /// </summary>
    public IBrush LecturaFg => C.Cpk is { } k
        ? (k >= 1.33 ? Paleta.Verde : k >= 1.0 ? Paleta.Ambar : Paleta.Rojo)
        : Paleta.Gris;
}

public class CartaSpcRow
{
    public SpcService.Carta C { get; init; } = null!;
    public string Punto => C.Punto;
    public string Etapa => C.Etapa;
    /// <summary>
    /// Without computed limits, the chart type is chosen from the typical subgroup size: above 1
    /// gives "X̄-R", otherwise "I-MR".
    /// </summary>
    public string Tipo => C.L?.Tipo ?? (SpcService.TamanoTipico(C.Subgrupos) > 1 ? "X̄-R" : "I-MR");
    public string Ordenes => C.Subgrupos.Count.ToString();
    public string Limites => C.L is null ? "—" : C.L.Fijos ? "Fijos" + (C.L.FijadoEn is { } f ? " " + f.ToString("dd-MM-yy") : "") : "Del período";
    public string Estado => C.Estado;
    /// <summary>
    /// Gray is checked first, so a chart with no subgroups or still learning never shows red, even
    /// with recent signals.
    /// </summary>
    public IBrush EstadoFg => C.Subgrupos.Count == 0 || C.Aprendiendo ? Paleta.Gris
        : C.SenalesRecientes > 0 ? Paleta.Rojo : Paleta.Verde;
}

public class SenalSpcRow
{
    public SpcService.SenalAbierta S { get; init; } = null!;
    public string Fecha => S.Fecha.ToString("dd-MM HH:mm");
    public string Punto => S.Punto;
    public string Etapa => S.Etapa;
    public string Orden => S.Numero is { } o ? $"N° {o}" : "—";
    // El nombre de la regla, no su clave.
    public string Regla => S.ReglaNombre;
    public string Significa => SpcService.SignificaRegla(S.Regla);
    public string Estado => S.EstaAbierta ? "Sin atender" : "Atendida";
    public IBrush EstadoFg => S.EstaAbierta ? Paleta.Rojo : Paleta.Verde;
    /// <summary>
    /// Open signals show no action. Attended ones show the action, the attending name in
    /// parentheses when present, and a note when a non-conformity is linked.
    /// </summary>
    public string Accion => S.EstaAbierta ? "" : S.Accion + (S.AtendidaNombre.Length > 0 ? " (" + S.AtendidaNombre + ")" : "") + (S.NcId is not null ? " · con no conformidad" : "");
    public bool Abierta => S.EstaAbierta;
}
