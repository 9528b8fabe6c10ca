using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una orden de maestranza para la grilla, con su etapa, su avance, sus horas y sus costos.</summary>
public class OrdenMaestranzaRow
{
    public TerrenoService.OrdenMaestranza M { get; init; } = null!;
    public bool PuedeEditar { get; init; }
    public bool VerCostos { get; init; }

    public long Numero => M.Numero;
    public string NumeroTxt => "OM N° " + M.Numero;
    public DateTime Fecha => M.Fecha;
    public string FechaTxt => M.Fecha.ToString("dd-MM-yyyy");
    /// <summary>Sin plazo va al final al ordenar.</summary>
    public DateTime Requerida => M.Requerida ?? DateTime.MaxValue;
    public string RequeridaTxt => M.Requerida is DateTime d ? d.ToString("dd-MM-yyyy") : "—";
    public string Obra => M.Obra;
    public string Descripcion => M.Descripcion;
    /// <summary>«3,000 Un CUBIERTA DE TRASFERING ALUM.», separadas por ·.</summary>
    public string Piezas => string.Join(" · ",
        M.Piezas.Select(p => $"{TerrenoComun.Cant(p.Cantidad)} {p.Unidad} {p.Descripcion}"
            .Replace("  ", " ")));

    public double Horas => M.HorasTotal;
    public string HorasTxt => TerrenoComun.Horas(M.HorasTotal) +
        (M.EnCurso > 0 ? $"  ({M.EnCurso} trabajando ahora)" : "");

    public double Producido => M.Producido;
    public string AvanceTxt => TerrenoComun.Cant(M.Producido) + " de " + TerrenoComun.Cant(M.Pedido);

    public string Maestros => string.Join(" · ", M.Horas.Select(h => h.Trabajador).Distinct());

    public double ManoObra => M.CostoManoObra;
    /// <summary>
    /// The numeric cost properties stay filled for sorting and totals; only the text is hidden when
    /// VerCostos is false.
    /// </summary>
    public string ManoObraTxt => VerCostos ? TerrenoComun.Pesos(M.CostoManoObra) : "—";
    public double Material => M.CostoMaterial;
    public string MaterialTxt => VerCostos ? TerrenoComun.Pesos(M.CostoMaterial) : "—";
    public double Total => M.CostoTotal;
    public string TotalTxt => VerCostos ? TerrenoComun.Pesos(M.CostoTotal) : "—";

    /// <summary>La etapa del taller en que está.</summary>
    TerrenoService.EtapaTaller? EtapaActual => TerrenoService.EtapaDe(M.Etapa);
    public string EtapaTxt => M.Abierta ? TerrenoService.NombreEtapaTaller(M.Etapa) : "—";
    /// <summary>A qué etapa pasa si se la avanza.</summary>
    public string SiguienteTxt
    {
        get
        {
            // On the last stage the next step is leaving the workshop, so the fixed text stands in
            // for a next stage name.
            int i = TerrenoService.PosicionEtapa(M.Etapa);
            return i < TerrenoService.EtapasTaller.Length - 1
                ? TerrenoService.EtapasTaller[i + 1].Nombre
                : "Fabricada y pintada (lista para despacho)";
        }
    }

    /// <summary>El grupo de la etapa en que está; de él salen los colores del estado.</summary>
    public string Grupo => M.Abierta ? (EtapaActual?.Grupo ?? "") : "";
    public bool EnRevision => M.Abierta && EtapaActual is { EsRevision: true };
    public string Complejidad => M.Complejidad.Length > 0 ? M.Complejidad : "—";
    /// <summary>Días que lleva en la etapa en que está.</summary>
    public int DiasEtapa => M.Abierta ? M.DiasEnEtapa(DateTime.Today) : 0;
    public string DiasEtapaTxt => M.Abierta ? (DiasEtapa == 0 ? "hoy" : DiasEtapa == 1 ? "1 día" : $"{DiasEtapa} días") : "—";
    /// <summary>
    /// Orders without a deadline sort last via 99999, matching Requerida's DateTime.MaxValue;
    /// PlazoTxt and PlazoFg show them as "—" and grey.
    /// </summary>
    public double PlazoOrden => M.Requerida is DateTime d ? (d.Date - DateTime.Today).Days : 99999;
    public string PlazoTxt
    {
        get
        {
            if (!M.Abierta) return "—";
            if (M.Requerida is DateTime d)
            {
                // Only the date parts are compared, so the hour does not shift the count: a
                // deadline of tomorrow at 08:00 seen today at 23:00 still gives 1 day.
                int dias = (d.Date - DateTime.Today).Days;
                return dias < 0 ? $"atrasada {-dias} día{(dias == -1 ? "" : "s")}"
                    : dias == 0 ? "vence hoy" : $"quedan {dias} día{(dias == 1 ? "" : "s")}";
            }
            return "—";
        }
    }
    public IBrush PlazoFg
    {
        get
        {
            if (!M.Abierta || M.Requerida is not DateTime d) return Paleta.Gris;
            int dias = (d.Date - DateTime.Today).Days;
            // Overdue is red, due today up to two days ahead is amber, three days or more is
            // green.
            return dias < 0 ? Paleta.Rojo : dias <= 2 ? Paleta.Ambar : Paleta.Verde;
        }
    }
    /// <summary>
    /// In review stages the long stage names are shortened, so "Revisión de pintura" shows as
    /// "REVISIÓN · PINTURA"; a closed order shows its state name instead of the stage.
    /// </summary>
    public string Estado => M.Abierta
        ? ((EnRevision ? "REVISIÓN · " : "") + (EnRevision ? EtapaTxt.Replace("Segunda revisión (contra planos)", "contra planos")
            .Replace("Última revisión de fabricación", "final")
            .Replace("Revisión de pintura", "pintura").Replace("Control de medición", "medición") : EtapaTxt)).ToUpperInvariant()
        : M.NombreEstado.ToUpperInvariant();
    /// <summary>
    /// The fixed end states take their colour first; only the remaining states fall back to review
    /// red or the stage group's colour, with amber for any group not named here.
    /// </summary>
    public IBrush EstadoFg => M.Estado switch
    {
        "ARMADA" => Paleta.Verde,
        "DESPACHADA" or "TERMINADA" => Paleta.Azul,
        "EN_OBRA" => Paleta.Ambar,
        "ANULADA" => Paleta.Gris,
        _ => EnRevision ? Paleta.Rojo : (Grupo == "Análisis" ? Paleta.Azul : (Grupo == "Pintura" ? Paleta.Verde : Paleta.Ambar)),
    };
    /// <summary>
    /// Must keep the same cases as EstadoFg so the text and its background always match.
    /// </summary>
    public IBrush EstadoBg => M.Estado switch
    {
        "ARMADA" => Paleta.FondoVerde,
        "DESPACHADA" or "TERMINADA" => Paleta.FondoAzul,
        "EN_OBRA" => Paleta.FondoAmbar,
        "ANULADA" => Paleta.FondoGris,
        _ => EnRevision ? Paleta.FondoRojo : (Grupo == "Análisis" ? Paleta.FondoAzul : (Grupo == "Pintura" ? Paleta.FondoVerde : Paleta.FondoAmbar)),
    };

    /// <summary>El paso que toca, para que se entienda qué va a pasar antes de apretar.</summary>
    public bool PuedeAvanzar => PuedeEditar && M.Abierta;
    /// <summary>
    /// Only "ABIERTA" depends on the stage; every other state maps to one fixed next step, and any
    /// unlisted state shows "—".
    /// </summary>
    public string SiguienteAccion => M.Estado switch
    {
        "ABIERTA" => EnRevision ? "Hacer la revisión: " + EtapaTxt.ToLowerInvariant()
            : "Terminar «" + EtapaTxt + "» y pasar a «" + SiguienteTxt + "»",
        "TERMINADA" => "Despachar a la obra (con su guía)",
        "DESPACHADA" => "Anotar que llegó a la obra",
        "EN_OBRA" => "Revisar el armado en la obra",
        "ARMADA" => "Nada: armada en la obra",
        _ => "—",
    };
    public bool TieneSiguiente => PuedeEditar && M.Viva;
    public bool PuedeCargar => PuedeEditar && M.Abierta;
    public bool PuedeTerminar => PuedeEditar && M.Abierta;
    /// <summary>Se despacha solo desde «Terminada».</summary>
    public bool PuedeDespachar => PuedeEditar && M.Estado == "TERMINADA";
    /// <summary>Tiene su guía de despacho.</summary>
    public bool ConGuia => M.GuiaNumero is > 0;
    /// <summary>Despachada (o ya en obra) y sin guía hecha: hay que emitirla.</summary>
    bool SinGuiaPendiente => !ConGuia && M.Estado is "DESPACHADA" or "EN_OBRA";
    /// <summary>
    /// A guide number shows whenever there is one; "Sin guía" marks a dispatched or delivered order
    /// still missing it.
    /// </summary>
    public string GuiaTxt => ConGuia ? "Guía N° " + M.GuiaNumero
        : (SinGuiaPendiente ? "Sin guía" : (M.Salio ? "—" : ""));
    public IBrush GuiaFg => ConGuia ? Paleta.Azul : (SinGuiaPendiente ? Paleta.Rojo : Paleta.Gris);
    /// <summary>Despachada pero sin su guía hecha: hay que emitirla.</summary>
    public bool FaltaGuia => SinGuiaPendiente && PuedeEditar;
    /// <summary>
    /// The button opens an existing guide for anyone, but creating one needs edit rights through
    /// FaltaGuia.
    /// </summary>
    public bool VerBotonGuia => ConGuia || FaltaGuia;
    public string GuiaAccion => ConGuia ? $"Ver la guía de despacho N° {M.GuiaNumero} (PDF)"
        : "Hacer la guía de despacho de esta orden";
    public bool PuedeReabrir => PuedeEditar && M.Estado == "TERMINADA";
    /// <summary>
    /// Only an open order with no hours logged and no material cost can be voided.
    /// </summary>
    public bool PuedeAnular => PuedeEditar && M.Abierta && M.Horas.Count == 0 && M.CostoMaterial <= 0;
}

public class HorasHombreRow
{
    public TerrenoService.HorasHombre H { get; init; } = null!;
    public bool VerCostos { get; init; }

    /// <summary>A qué parte o rendición corresponde (si está enlazado), para cruzar con la planilla.</summary>
    public string ParteTxt { get; init; } = "";

    public string Trabajador => H.Trabajador;
    public string Cargo => H.Cargo;
    public string Centro => H.Centro;
    public string Tipo => H.Tipo;
    public IBrush TipoFg => H.Tipo == "Maestranza" ? Paleta.Ambar : Paleta.Azul;

    public int Dias => H.Dias;
    public double Horas => H.Horas;
    public string HorasTxt => TerrenoComun.Horas(H.Horas);
    public double HorasExtra => H.HorasExtra;
    public string HorasExtraTxt => H.HorasExtra > 0 ? TerrenoComun.Horas(H.HorasExtra) : "—";
    public double ValorHora => H.ValorHora;
    /// <summary>
    /// A zero hourly rate shows "—" even to users who may see costs.
    /// </summary>
    public string ValorHoraTxt => VerCostos && H.ValorHora > 0 ? TerrenoComun.Pesos(H.ValorHora) : "—";
    public double Costo => H.Costo;
    public string CostoTxt => VerCostos ? TerrenoComun.Pesos(H.Costo) : "—";
}
public partial class PiezaNueva : ObservableObject
{
    [ObservableProperty] private long? _productoId;
    /// <summary>Lo que dice el botón de elegir: la descripción, o si no hay, que elija.</summary>
    public string ElegirTxt => Descripcion.Trim().Length > 0 ? Descripcion : "Elegir producto…";
    public bool SinElegir => Descripcion.Trim().Length == 0;
    public double OpacidadTxt => SinElegir ? 0.55 : 1;
    /// <summary>
    /// ElegirTxt, SinElegir and OpacidadTxt are computed from Descripcion, so they are notified
    /// here; without that the button text and dimming would not update.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ElegirTxt), nameof(SinElegir), nameof(OpacidadTxt))] private string _descripcion = "";
    [ObservableProperty] private string _cantidadTxt = "";
    [ObservableProperty] private string _unidad = "";
}

public class ProduccionRow
{
    /// <summary>Lo que salió de maestranza esos días.</summary>
    public double Piezas { get; init; }
    public string PiezasTxt => TerrenoComun.Cant(Piezas);
    public int Dias { get; init; }
    public int Obras { get; init; }
    public double Horas { get; init; }
    public string HorasTxt => TerrenoComun.Horas(Horas);

    /// <summary>Piezas que sale la hora de éste.</summary>
    public double PorHora => Horas > 0 ? Piezas / Horas : 0;
    public string PorHoraTxt => Horas > 0 ? PorHora.ToString("0.00", InvComun.Cl) : "—";

    /// <summary>Piezas que sale un día de éste.</summary>
    public double PorDia => Dias > 0 ? Piezas / Dias : 0;
    public string PorDiaTxt => Dias > 0 ? PorDia.ToString("0.0", InvComun.Cl) : "—";

    /// <summary>El cambio, en porcentaje, de la salida. Null si no hay base para comparar.</summary>
    public double? Tendencia { get; init; }                     // null = sin datos para comparar
    /// <summary>
    /// Rows with no trend sort below every real percentage.
    /// </summary>
    public double TendenciaOrden => Tendencia ?? -9999;
    /// <summary>
    /// Changes under 5 % either way read as stable: +3.4 shows "≈ estable", +12 shows "▲ +12 %", -7
    /// shows "▼ -7 %", the minus coming from the number itself.
    /// </summary>
    public string TendenciaTxt => Tendencia is double t && Math.Abs(t) >= 5
        ? (t > 0 ? "▲ +" : "▼ ") + t.ToString("0", InvComun.Cl) + " %" : (Tendencia is null ? "—" : "≈ estable");
    /// <summary>
    /// Uses the same 5 % threshold as TendenciaTxt so colour and text agree.
    /// </summary>
    public IBrush TendenciaFg => Tendencia is double t && Math.Abs(t) >= 5 ? (t > 0 ? Paleta.Verde : Paleta.Rojo) : Paleta.Gris;

    /// <summary>Solo cuando se mira un trabajador, qué y cuánto hizo cada día.</summary>
    public string Detalle { get; init; } = "";

    /// <summary>Para cruzar con la planilla (solo en la lista por trabajador).</summary>
    public string Trabajador { get; init; } = "";
    public string Cargo { get; init; } = "";
    public string ParteTxt { get; init; } = "";
}
public partial class LineaReqNueva : ObservableObject
{
    [ObservableProperty] private string _producto = "";
    [ObservableProperty] private string _cantidadTxt = "";
    [ObservableProperty] private string _proveedor = "";
    [ObservableProperty] private ComboItem? _obra;
}

/// <summary>Un material para aprobarlo o rechazarlo, con su observación.</summary>
public partial class ItemRevision : ObservableObject
{
    public long Id { get; init; }
    public string Material { get; init; } = "";
    public string CantidadTxt { get; init; } = "";
    public string Obra { get; init; } = "";
    public string EnBodega { get; init; } = "";
    public Avalonia.Media.IBrush EnBodegaFg { get; init; } = Paleta.Gris;
    public string Proveedor { get; init; } = "";
    /// <summary>
    /// Every item starts approved; the user unticks the ones to reject.
    /// </summary>
    [ObservableProperty] private bool _aprobar = true;
    [ObservableProperty] private string _obs = "";
}
