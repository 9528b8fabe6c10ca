using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.ViewModels;

namespace PrivoRix.Services;

/// <summary>Trabajo en terreno: asistencia, producción, cuadrilla, rendiciones, encargos, reemplazos,
/// maestranza (partes de trabajo que descargan material) y control de la flota con alertas.</summary>
public static partial class TerrenoService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Roles de la cuadrilla, en el orden que aparecen en el parte.</summary>
    public static readonly IReadOnlyList<(string Codigo, string Nombre)> RolesCuadrilla = new[]
    {
        ("M1", "Maestro 1"), ("M2", "Maestro 2"), ("M3", "Maestro 3"),
        ("A1", "Ayudante 1"), ("A2", "Ayudante 2"), ("A3", "Ayudante 3"), ("A4", "Ayudante 4"),
    };

    /// <summary>Tipos de gasto de una rendición.</summary>
    public static readonly string[] TiposRendicion =
    {
        "Combustible", "Colación", "Materiales", "Peaje", "Alojamiento", "Pasaje", "Estacionamiento", "Herramientas", "Otro",
    };

    public static readonly string[] DocumentosRendicion = { "Boleta", "Factura", "Vale o recibo", "Sin documento" };

    /// <summary>Motivos de una guía de despacho.</summary>
    public static readonly string[] MotivosGuia =
    {
        "Traslado a obra", "Traslado entre bodegas", "Devolución a bodega", "Entrega a cliente", "Envío a proveedor",
    };

    /// <summary>Condiciones con que se recibe una guía de despacho en terreno.</summary>
    public static readonly string[] CondicionesGuia = { "Conforme", "Conforme con observaciones", "Rechazada" };

    /// <summary>Insumos que llevan plan de cambio (y por lo tanto alerta cuando toca).</summary>
    public static readonly string[] TiposInsumo =
    {
        "Neumáticos", "Aceite de motor", "Aceite de caja", "Correa de distribución", "Cadena de distribución",
        "Correa de accesorios (ventilación)", "Pastillas de freno", "Balatas", "Discos de freno", "Tambores de freno",
        "Filtro de aceite", "Filtro de aire", "Filtro de combustible", "Filtro de cabina",
        "Líquido de frenos", "Refrigerante", "Batería", "Otro",
    };

    /// <summary>Estados de una orden de fabricación, en el orden del ciclo.</summary>
    public static readonly (string Codigo, string Nombre)[] EstadosMaestranza =
    {
        ("ABIERTA", "En fabricación"), ("TERMINADA", "Lista para despacho"), ("DESPACHADA", "En camino a la obra"), ("EN_OBRA", "En obra, por armar"),
        ("ARMADA", "Armada en obra"), ("ANULADA", "Anulada"),
    };

    /// <summary>Tipos de novedad de personal.</summary>
    public static readonly string[] TiposNovedad =
    {
        "Vacaciones", "Licencia médica", "Permiso", "Ausencia", "Ingreso", "Desvinculación", "Cambio de cargo", "Capacitación", "Amonestación", "Otro",
    };

    /// <summary>Las novedades que, al cursar, ponen al trabajador como no disponible.</summary>
    public static readonly string[] NovedadesDeAusencia = { "Vacaciones", "Licencia médica", "Permiso", "Ausencia" };

    /// <summary>Etapas en que puede estar la solicitud de reposición. Recorrido: el operario la pide, el gerente
    /// operativo la autoriza, el gerente general firma, y entonces se entrega.</summary>
    public static readonly (string Codigo, string Nombre)[] EstadosRequisicion =
    {
        ("SOLICITADA", "Pedida por el operario"), ("EN_OPERACIONES", "Con gerente operativo"), ("EN_GERENCIA", "Con gerente general"),
        ("APROBADA", "Aprobada"), ("ENTREGADA", "Entregada"), ("RECHAZADA", "Rechazada"), ("ANULADA", "Anulada"),
    };

    /// <summary>Etapas por las que pasa el trabajo de taller, en el orden en que debe hacerse.</summary>
    public static readonly EtapaTaller[] EtapasTaller =
    {
        new("REQUERIMIENTO", "Requerimiento de fabricación", "Análisis", false),
        new("ANALISIS", "Análisis y planos de fabricación", "Análisis", false),
        new("CORTE", "Corte de material", "Fabricación", false),
        new("CONTROL_MEDICION", "Control de medición", "Fabricación", true),
        new("ARMADO", "Armado de la estructura", "Fabricación", false),
        new("REVISION_ARMADO", "Segunda revisión (contra planos)", "Fabricación", true),
        new("REVISION_FINAL", "Última revisión de fabricación", "Fabricación", true),
        new("LIMPIEZA", "Limpieza de la superficie", "Pintura", false),
        new("ANTICORROSIVO", "Anticorrosivo", "Pintura", false),
        new("SECADO", "Secado", "Pintura", false),
        new("ESMALTE", "Esmalte sintético", "Pintura", false),
        new("REVISION_PINTURA", "Revisión de pintura", "Pintura", true),
    };

    public static readonly string[] ComplejidadesTaller = { "Baja", "Media", "Alta" };

    /// <summary>El valor anotado en la tabla para el tipo. 0 cuando no está escrito.</summary>
    private static double CadaCarta(string tipo, Dictionary<string, double> tabla) => tabla != null && tabla.TryGetValue(tipo, out var v) ? v : 0;

    /// <summary>Una alerta de papeles o servicio. Un vencimiento: pasada la fecha, o a menos de "días de aviso" de
    /// llegar.</summary>
    private static void AsegurarAviso(string nombre, DateTime? vence, DateTime dia, int diasAviso, List<AlertaFlota> res, long vehiculoId, string rotulo)
    {
        // A document without a due date never raises an alert.
        if (vence is not { } fecha) return;
        // Whole days from the given day to the due date, which is negative once the date has
        // passed.
        int falta = (fecha.Date - dia).Days;
        // Overdue alerts are flagged as urgent and store the negative day count, for example -1
        // for "hace 1 día". The plural "s" is dropped only when the count is exactly 1.
        if (falta < 0) { res.Add(new AlertaFlota(vehiculoId, rotulo, nombre + " vencida", $"Venció el {fecha:dd-MM-yyyy} (hace {-falta} día{(falta == -1 ? "" : "s")})", true, falta)); }
        else if (falta <= diasAviso) res.Add(new AlertaFlota(vehiculoId, rotulo, nombre + " por vencer", $"Vence el {fecha:dd-MM-yyyy} (en {falta} día{(falta == 1 ? "" : "s")})", false, falta));
    }

    /// <summary>Una alerta de desgaste: faltan a lo más el 10% del intervalo o ya se pasó.</summary>
    private static void AsegurarRevision(double cada, double actual, double desde, string unidad, List<AlertaFlota> res, long vehiculoId, string rotulo, string plan)
    {
        // A zero or negative interval means the item has no change plan.
        if (cada <= 0) return;
        // Distance still left before the next change. For example, the last change at 40000 with
        // an interval of 10000 and a current reading of 48500 leaves 1500.
        double falta = desde + cada - actual;
        // The sort value is the distance in hundreds of units, clamped at -9999 when overdue. For
        // example, -250 km becomes -2.
        if (falta <= 0) res.Add(new AlertaFlota(vehiculoId, rotulo, plan, $"Tocaba a los {InvComun.N0(desde + cada)} {unidad}; va en {InvComun.N0(actual)} {unidad}", true, (int)Math.Max(falta / 100, -9999)));
        else if (falta <= cada * 0.1) res.Add(new AlertaFlota(vehiculoId, rotulo, plan, $"Faltan {InvComun.N0(falta)} {unidad}", false, (int)(falta / 100)));
    }

    /// <summary>
    /// A null input becomes empty. The text is trimmed, then cut to at most max characters, without
    /// any marker showing that it was cut.
    /// </summary>
    internal static string Recortar(string v, int max)
    {
        var t = (v ?? "").Trim();
        return t.Length <= max ? t : t[..max];
    }

    /// <summary>
    /// Returns the trimmed string at key k. A missing key, or a value of any other JSON type, gives
    /// "".
    /// </summary>
    internal static string Texto(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
    /// <summary>
    /// Only a literal JSON true counts; strings such as "true" and numbers are false.
    /// </summary>
    internal static bool Bool(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Footer line for the weekly log, drawn right-aligned at the same height as the other reports.
    /// </summary>
    static void OamEncabezado(Pdf pdf, string trabajador, DateTime lunes, int pagina) { pdf.Texto(572, 770, $"Bitácora de actividades semanales · {trabajador} · semana del {lunes:dd-MM-yyyy} · página {pagina}", 8, false, "#777777", 2); }
    /// <summary>
    /// Advances y by 56 in total, so callers must pass it by reference to continue below the
    /// heading.
    /// </summary>
    static void OamBloque(Pdf pdf, string empresa, Dictionary<string, object> e, ref double y) { pdf.Texto(40, y, empresa.ToUpperInvariant(), 13, true); y += 16; pdf.Texto(40, y, $"{S(e["nombre"])} · RUT {S(e["rut"])}", 8.5, false, "#555555"); y += 18; pdf.Texto(306, y, "BITÁCORA DE ACTIVIDADES SEMANALES", 12.5, true, "#111111", 1); y += 22; }
    static void OamSeccion(string texto, Pdf pdf, ref double y) { pdf.Rect(40, y, 532, 17, "#E8EEF5", "#8A97A8", .6); pdf.Texto(46, y + 4.5, texto, 9.5, true, "#1B2A3A"); y += 17; }
    /// <summary>
    /// The label cell is always 104 wide. The value cell takes the rest of the given width, so the
    /// width must exceed 104.
    /// </summary>
    static void OamCabDatos(string rotulo, string valor, double x, double ancho, Pdf pdf, double y, double alto = 18) { pdf.Rect(x, y, 104, alto, "#F6F8FA", "#8A97A8", .6); pdf.Texto(x + 6, y + 5, rotulo, 8.5, true, "#333333"); pdf.Rect(x + 104, y, ancho - 104, alto, null, "#8A97A8", .6); pdf.Texto(x + 110, y + 5, valor, 9.5); }

    /// <summary>
    /// The dividers at 70, 372 and 418 define the columns for number, activity, unit and
    /// observation. The header text positions depend on these values.
    /// </summary>
    static void OamCabTabla(Pdf pdf, ref double y) { pdf.Rect(40, y, 532, 18, "#F6F8FA", "#8A97A8", .6); foreach (var x in new[] { 70.0, 372, 418 }) pdf.Linea(x, y, x, y + 18, "#8A97A8", .6); pdf.Texto(55, y + 5, "N°", 8.5, true, "#333333", 1); pdf.Texto(76, y + 5, "ACTIVIDAD / PARTIDA", 8.5, true, "#333333"); pdf.Texto(395, y + 5, "UNID.", 8.5, true, "#333333", 1); pdf.Texto(424, y + 5, "OBSERVACIÓN / ESTADO", 8.5, true, "#333333"); y += 18; }
}
