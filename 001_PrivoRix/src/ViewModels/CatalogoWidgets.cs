using System.Collections.Generic;
using System.Linq;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// El catálogo fijo de widgets del inicio. Cada uno dice cuál es (clave, título, detalle), con qué
/// ícono se pinta en su cabecera, de qué ancho en el grid, cuándo se puede ver, qué pieza lo pinta
/// y en qué sección va.
/// </summary>
public static class CatalogoWidgets
{
    /// <summary>
    /// Entries meant to share a section must carry exactly this string; the tasks entry passes its
    /// own inline literal instead of a constant.
    /// </summary>
    private const string SeccionVentas = "Ventas y caja";
    /// <summary>
    /// Section label for every field-work entry; most of them become visible only when Terreno()
    /// holds, that is when field work is on and the user has terr_ver.
    /// </summary>
    private const string SeccionObras = "Obras y terreno";

    /// <summary>Si terreno está encendido y el usuario puede ver terreno.</summary>
    private static bool Terreno() => Session.TerrenoActivo() && Session.HasPerm("terr_ver");

    /// <summary>
    /// Predicates and factories are lambdas, so Session checks run each time visibility is asked,
    /// not once at static initialization. Each factory call returns a new instance, and the KPI and
    /// chart entries reuse one class with a different Cual value. Some entries need more than
    /// Terreno(): kanban also needs terr_tableros. costo_obras checks TerrenoActivo with
    /// terr_costos but skips terr_ver. estados_pago depends on ObrasActivo and obr_ver instead.
    /// Keys should stay unique, because Buscar stops at the first match.
    /// </summary>
    public static readonly IReadOnlyList<WidgetTipo> Todos = new List<WidgetTipo>
    {
        // --- Ventas y caja ---
        new WidgetTipo("caja", "Estado de la caja", "Si tu caja está abierta o cerrada hoy.", "IconCaja", 4,
            true, false, i => i.VerCaja, () => new WCaja(), SeccionVentas),
        new WidgetTipo("top_vendedor", "Lo más vendido del mes", "Los 10 productos más vendidos del mes.", "IconTrofeo", 4,
            true, false, i => i.VerTopVendedor, () => new WTopVendedor(), SeccionVentas),
        new WidgetTipo("kpi_ventas", "Ventas de hoy", "Lo vendido hoy con la curva de 14 días.", "IconVentas", 1,
            true, false, i => i.VerCifras, () => new WKpi { Cual = "ventas" }, SeccionVentas),
        new WidgetTipo("kpi_ticket", "Ticket promedio", "El promedio por venta.", "IconReciboDinero", 1,
            true, false, i => i.VerCifras, () => new WKpi { Cual = "ticket" }, SeccionVentas),
        new WidgetTipo("kpi_cobrar", "Por cobrar", "Lo que deben los clientes.", "IconDinero", 1,
            true, false, i => i.VerCifras, () => new WKpi { Cual = "cobrar" }, SeccionVentas),
        new WidgetTipo("kpi_minimo", "Productos bajo mínimo", "Lo que hay que reponer.", "IconCajaVacia", 1,
            true, false, i => i.VerCifras, () => new WKpi { Cual = "minimo" }, SeccionVentas),
        new WidgetTipo("g_mes", "Evolución de ventas", "Las ventas de cada día del mes.", "IconLinea", 2,
            true, false, i => i.VerCifras, () => new WGrafico { Cual = "mes" }, SeccionVentas),
        new WidgetTipo("g_anio", "Ventas por mes", "Las ventas de cada mes del año.", "IconBarras", 2,
            true, false, i => i.VerCifras, () => new WGrafico { Cual = "anio" }, SeccionVentas),
        new WidgetTipo("g_vc", "Ventas contra compras", "Del mes en curso.", "IconTorta", 2,
            true, false, i => i.VerCifras, () => new WGrafico { Cual = "vc" }, SeccionVentas),
        new WidgetTipo("g_medios", "Ingresos por medio de pago", "Del mes en curso.", "IconTarjeta", 2,
            true, false, i => i.VerCifras, () => new WGrafico { Cual = "medios" }, SeccionVentas),
        new WidgetTipo("accesos", "¿Qué quieres hacer?", "Los accesos rápidos a lo que más se usa.", "IconRayo", 4,
            true, false, i => i.Accesos.Count > 0, () => new WAccesos(), SeccionVentas),
        new WidgetTipo("ultimas", "Últimas ventas de hoy", "Las 6 últimas ventas del día.", "IconLista", 4,
            true, false, i => i.VerCifras, () => new WUltimasVentas(), SeccionVentas),

        // --- Obras y terreno ---
        new WidgetTipo("kanban", "Kanban de la obra", "Por hacer, en curso, en revisión y terminado: partidas y maestranza de una obra.",
            "IconCuadricula", 4, false, true, _ => Terreno() && Session.HasPerm("terr_tableros"), () => new WKanban(), SeccionObras),
        new WidgetTipo("avance_obras", "Avance de las obras", "Lo ejecutado de cada obra vigente, la más atrasada primero.",
            "IconTendencia", 2, false, false, _ => Terreno(), () => new WAvanceObras(), SeccionObras),
        new WidgetTipo("taller", "Taller", "Órdenes en fabricación, esperando revisión, observadas y por armar.",
            "IconPortapapelesAjustes", 2, false, true, _ => Terreno(), () => new WTaller(), SeccionObras),
        new WidgetTipo("inconvenientes", "Inconvenientes abiertos", "Lo que está trabando las obras, el más antiguo primero.",
            "IconAlerta", 2, false, true, _ => Terreno(), () => new WInconvenientes(), SeccionObras),
        new WidgetTipo("personal_hoy", "El personal hoy", "Quién marcó entrada hoy y quién no.",
            "IconPersonasLista", 1, false, true, _ => Terreno(), () => new WPersonalHoy(), SeccionObras),
        new WidgetTipo("horas_taller", "Horas de taller", "Las horas hombre del taller en el período.",
            "IconReloj", 1, false, true, _ => Terreno(), () => new WHorasTaller(), SeccionObras),
        new WidgetTipo("costo_obras", "Costo de las obras", "Lo gastado contra el contrato de cada obra.",
            "IconCalculadoraDinero", 2, false, true, _ => Session.TerrenoActivo() && Session.HasPerm("terr_costos"), () => new WCostoObras(), SeccionObras),
        new WidgetTipo("estados_pago", "Estados de pago por cobrar", "Lo presentado al mandante que aún no se paga.",
            "IconReciboDinero", 1, false, false, _ => Session.ObrasActivo() && Session.HasPerm("obr_ver"), () => new WEstadosPago(), SeccionObras),
        new WidgetTipo("flota", "Flota", "Documentos y mantenciones vencidas o por vencer.",
            "IconCamion", 1, false, false, _ => Terreno(), () => new WFlota(), SeccionObras),

        // --- Tareas ---
        new WidgetTipo("tareas", "Tareas pendientes", "Todas tus tareas por hacer (de clientes y de tus listas), con las vencidas aparte; se terminan ahí mismo.",
            "IconTareas", 2, false, true, _ => WTareas.VeCrm() || WTareas.VeListas(), () => new WTareas(), "Tareas"),
    };

    public static WidgetTipo? Buscar(string clave) => Todos.FirstOrDefault(t => t.Clave == clave);
}
