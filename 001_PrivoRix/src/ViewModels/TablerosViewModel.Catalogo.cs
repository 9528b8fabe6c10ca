/*
 * Declares the board catalogue shown by the kanban view, grouped by area, with each entry's
 * visibility given by a predicate evaluated against the current session, such as the "obras" board
 * needing the obr_ver permission or Terreno(). It also holds fixed lookup tables (day names,
 * grouping options, group colours, a named palette) and small helpers that normalise card types,
 * filter cards by the selected KPI and format priorities.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Tableros (kanban) — vistas visuales de la información de siempre.
/// </summary>
public partial class TablerosViewModel : ViewModelBase
{
    /// <summary>
    /// Seven day abbreviations, Monday first: index 0 is "lun" and index 6 is "dom".
    /// </summary>
    private static readonly string[] _nombres = { "lun", "mar", "mié", "jue", "vie", "sáb", "dom" };
    /// <summary>
    /// The es-CL culture is fetched once and reused; GetCultureInfo returns a cached read-only
    /// instance.
    /// </summary>
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");
    /// <summary>Tableros disponibles, agrupados por área (Operaciones, Taller), en el mismo orden en que se pintan.</summary>
    public static readonly IReadOnlyList<DefTablero> Catalogo = new[]
    {
        new DefTablero("obras", "Obras", "Todas las obras por estado. Arrastra para cambiar el estado.",
            "IconEdificio", "Operaciones", true, false, false, false, () => Services.Session.HasPerm("obr_ver") || Terreno()),
        new DefTablero("partidas", "Partidas de la obra", "Lo que falta, lo que está en curso, lo que espera visto bueno y lo terminado.",
            "IconListaVinetas", "Operaciones", false, true, true, false, Terreno),
        new DefTablero("inconvenientes", "Inconvenientes", "Del aviso a la solución visada. Arrastra para gestionarlos.",
            "IconAlerta", "Operaciones", true, true, false, true, Terreno),
        new DefTablero("materiales", "Materiales", "Las peticiones de materiales, de lo pedido a lo entregado.",
            "IconCajaFlechaArriba", "Operaciones", true, true, false, true, Terreno),
        new DefTablero("ep", "Estados de pago", "Lo cobrado al mandante: emitido, facturado y pagado.",
            "IconReciboDinero", "Operaciones", true, true, false, true, () => Services.Session.ObrasActivo() && Services.Session.HasPerm("obr_ver")),
        new DefTablero("fabricacion", "Fabricación por etapa", "Cada orden en su etapa real del taller (cambia con la revisión).",
            "IconPortapapelesAjustes", "Taller", false, true, false, false, Terreno),
        new DefTablero("carga", "Carga por maestro", "Qué tiene cada maestro y cuántas horas le ha puesto.",
            "IconPersonasLista", "Taller", false, true, false, true, Terreno),
        new DefTablero("calidad", "Calidad", "Lo que espera revisión, lo observado y lo aprobado.",
            "IconEscudoOk", "Taller", false, true, false, true, Terreno),
    };

    /// <summary>Con qué se agrupan las tarjetas de un tablero (cuadrilla, obra, responsable...).</summary>
    private static readonly ComboItemTexto[] _agrupaciones =
    {
        new("", "Sin agrupar"),
        new("cuadrilla", "Por cuadrilla"),
        new("obra", "Por obra"),
        new("responsable", "Por responsable"),
    };

    /// <summary>Colores con que se pintan los grupos en el swimlane.</summary>
    private static readonly string[] _coloresGrupo = { "#0A6ED1", "#1C9AA0", "#8B6FD6", "#D9607F", "#2E9E44", "#D48A00", "#7A7A85" };

    /// <summary>
    /// Eight palette names, one more than the seven group colours above.
    /// </summary>
    private static readonly string[] _paletaObras = { "azul", "verde", "violeta", "rosa", "ambar", "turquesa", "rojo", "gris" };

    /// <summary>
    /// Only the exact, case-sensitive "EVENTO" becomes "TAREA"; any other value, including "evento"
    /// or null, is returned unchanged.
    /// </summary>
    internal static string TipoGuardado(string tipo) => tipo == "EVENTO" ? "TAREA" : tipo;

    /// <summary>
    /// Unrecognised or null FiltroKpi values fall to the discard arm, so every card passes; e.g.
    /// FiltroKpi "terminadas" keeps only cards with Terminada true.
    /// </summary>
    private bool PasaKpi(TarjetaTablero t) => FiltroKpi switch
    {
        "terminadas" => t.Terminada,
        "nocumplidas" => t.NoCumplida,
        "reprogramadas" => t.Reprogramada,
        _ => true,
    };

    /// <summary>
    /// Applies the same EVENTO-to-TAREA mapping as TipoGuardado.
    /// </summary>
    internal static string TipoCopiado(string tipo) => tipo == "EVENTO" ? "TAREA" : tipo;

    /// <summary>
    /// Priorities below 2 are shown as 1: 0 and -3 both give "1", while 5 gives "5".
    /// </summary>
    internal static string PrioridadTexto(int p) => (p >= 2 ? p : 1).ToString();
}
