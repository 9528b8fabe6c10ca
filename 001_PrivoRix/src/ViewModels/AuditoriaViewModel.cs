// ─── Filas de las listas ───────────────────────────────────────────────
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
using static PrivoRix.ViewModels.InvComun;
using A = PrivoRix.Services.AuditoriasService;

namespace PrivoRix.ViewModels;

/// <summary>Una auditoría en la lista: datos + color del cumplimiento.</summary>
public class AuditoriaRow
{
    /// <summary>
    /// The audit record behind the row; every display property reads from it, so it must be set
    /// when the row is created.
    /// </summary>
    public A.Auditoria A { get; init; } = null!;

    public string Numero => $"N° {A.Numero}";
    public string Fecha => A.FechaPlan.ToString("dd-MM-yyyy");
    public string Tipo => AuditoriasService.NombreTipo(A.Tipo);
    /// <summary>
    /// The area is added after " · " only when it is non-empty and not already part of the title,
    /// e.g. title "Inventario" with area "Bodega" gives "Inventario · Bodega".
    /// </summary>
    public string Titulo => A.Titulo + (A.Area.Length > 0 && !A.Titulo.Contains(A.Area) ? " · " + A.Area : "");
    public string Auditor => A.Auditor;
    /// <summary>
    /// Being overdue as of today takes precedence over the stored state and is re-evaluated on
    /// every read.
    /// </summary>
    public string Estado => A.Atrasada(DateTime.Today) ? "Atrasada" : AuditoriasService.NombreEstado(A.Estado);

    /// <summary>
    /// Overdue rows are red; otherwise the colour follows the state code, and unknown codes fall
    /// back to gray.
    /// </summary>
    public IBrush EstadoFg => A.Atrasada(DateTime.Today)
        ? Paleta.Rojo
        : A.Estado switch { "CERRADA" => Paleta.Verde, "REALIZADA" => Paleta.Ambar,
                            "EN_CURSO" => Paleta.Azul, _ => Paleta.Gris };
    /// <summary>Fondo suave de la píldora del estado, mismo tono que el texto.</summary>
    public IBrush EstadoFondo => EstadoFg is ISolidColorBrush b
        ? new Avalonia.Media.Immutable.ImmutableSolidColorBrush(b.Color, 0.15)
        : Paleta.FondoGris;

    /// <summary>
    /// A null percentage shows a dash; otherwise it is rounded to no decimals with the Cl culture,
    /// e.g. 87.6 gives "88 %".
    /// </summary>
    public string Cumplimiento => A.Pct is double p ? p.ToString("0", Cl) + " %" : "—";
    /// <summary>
    /// 90 or more is green, 75 up to below 90 is amber, lower is red; e.g. 80 is amber.
    /// </summary>
    public IBrush CumplimientoFg => A.Pct is double p
        ? (p >= 90 ? Paleta.Verde : p >= 75 ? Paleta.Ambar : Paleta.Rojo) : Paleta.Gris;

    public string Hallazgos
    {
        get
        {
            // Items linked to a nonconformity (NcId set) count as findings; with none, completed
            // or closed audits show "ninguno" and the rest a dash.
            int n = A.Items.Count(i => i.NcId != null);
            return n > 0 ? $"{n} ({A.HallazgosAbiertos} abiertos)"
                : A.Estado is "REALIZADA" or "CERRADA" ? "ninguno" : "—";
        }
    }
}

/// <summary>Un ítem del chequeo en edición: enlazado bidireccional con las casillas.</summary>
public partial class ChequeoRow : ObservableObject
{
    /// <summary>
    /// The saved item; Resultado, Evidencia and Mayor hold the edits that are compared against it.
    /// </summary>
    public A.Item I { get; init; } = null!;

    public string Requisito => I.Requisito;
    public string Pregunta => I.Pregunta;
    public string Sugerencia { get; init; } = "";
    public bool ConSugerencia => Sugerencia.Length > 0;

    // Grupo del RadioButton: un grupo por ítem (el conjunto es la lista entera).
    public string Grupo => "aud" + I.Id;
    public bool Editable { get; init; } = true;

    [ObservableProperty] private string _resultado = "";
    [ObservableProperty] private string _evidencia = "";
    [ObservableProperty] private bool _mayor;

    /// <summary>
    /// The setters act only on true, so the false written when another button of the group unchecks
    /// does not clear Resultado.
    /// </summary>
    public bool Cumple    { get => Resultado == "CUMPLE";     set { if (value) Resultado = "CUMPLE"; } }
    public bool NoCumple  { get => Resultado == "NO_CUMPLE";  set { if (value) Resultado = "NO_CUMPLE"; } }
    public bool Observacion { get => Resultado == "OBSERVACION"; set { if (value) Resultado = "OBSERVACION"; } }
    public bool NoAplica  { get => Resultado == "NO_APLICA";  set { if (value) Resultado = "NO_APLICA"; } }
    public bool EsNoCumple => Resultado == "NO_CUMPLE";

    /// <summary>
    /// Resultado is the single source for the four booleans, EsNoCumple and Fondo, so their names
    /// are raised here; without this the bound controls and background would stay stale.
    /// </summary>
    partial void OnResultadoChanged(string value)
    {
        foreach (var n in new[] { nameof(Cumple), nameof(NoCumple), nameof(Observacion),
                                  nameof(NoAplica), nameof(EsNoCumple), nameof(Fondo) })
            OnPropertyChanged(n);
    }

    /// <summary>Difiere de lo guardado (crea/actualiza el no cumple).</summary>
    public bool Cambiado => Resultado != I.Resultado || Evidencia != I.Evidencia
        || (EsNoCumple && ((Mayor ? "MAYOR" : "MENOR")) != I.Gravedad);

    /// <summary>
    /// An empty result or NO_APLICA gets a transparent background.
    /// </summary>
    public IBrush Fondo => Resultado switch
    {
        "NO_CUMPLE"  => Paleta.FondoRojo,
        "OBSERVACION" => Paleta.FondoAmbar,
        "CUMPLE"     => Paleta.FondoVerde,
        _            => Brushes.Transparent,
    };
}

/// <summary>Un hallazgo del detalle (con su NC asociada).</summary>
public class HallazgoRow
{
    public A.Item I { get; init; } = null!;

    public string Requisito => I.Requisito;
    public string Pregunta => I.Pregunta;
    public string Gravedad => I.Gravedad == "MAYOR" ? "Mayor" : "Menor";
    public string Evidencia => I.Evidencia;
    /// <summary>
    /// Any NcEstado other than "ABIERTA" is shown as closed.
    /// </summary>
    public string Estado => I.NcEstado == "ABIERTA"
        ? "Abierta · PDCA: " + I.NcPaso
        : "Cerrada";
    public IBrush EstadoFg => I.NcEstado == "ABIERTA" ? Paleta.Rojo : Paleta.Verde;
    /// <summary>
    /// Same hue as the text at 15% opacity; a non-solid brush falls back to the gray background.
    /// </summary>
    public IBrush EstadoFondo => EstadoFg is ISolidColorBrush b
        ? new Avalonia.Media.Immutable.ImmutableSolidColorBrush(b.Color, 0.15)
        : Paleta.FondoGris;
}
