using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Lo que las demás piezas de TerrenoService usan y no estaba escrito en ninguna: cuadrillas y su gente,
/// el resumen del día, los cierres y las alertas de la flota, el armado de jornadas y el salto de página
/// de la bitácora semanal.
/// </summary>
public static partial class TerrenoService
{
    // -------- cuadrillas --------

    /// <summary>Una persona de la cuadrilla con su rol (M1…M3 maestros, A1…A4 ayudantes).</summary>
    public sealed record MiembroCuadrilla(long TrabajadorId, string Nombre, string Rol)
    {
        public string RolNombre => NombreRol(Rol);
        public bool Maestro => NormalizarRol(Rol).StartsWith('M');
    }

    public sealed partial record Cuadrilla(long Id, string Nombre, string Linea, bool Activa,
        IReadOnlyList<MiembroCuadrilla> Miembros)
    {
        /// <summary>"Equipo 1 · Línea A", o solo el nombre si no tiene línea.</summary>
        public string Rotulo => Linea.Length > 0 ? $"{Nombre} · {Linea}" : Nombre;
        public string MaestroNombre => string.Join(" · ", Miembros.Where(m => m.Maestro).Select(m => m.Nombre));
        public string Ayudantes => string.Join(", ", Miembros.Where(m => !m.Maestro).Select(m => m.Nombre));
    }

    // -------- resumen del día y flota --------

    /// <summary>Los números del panel «Hoy» del terreno.</summary>
    public sealed record Hoy(int EnObra, int Trabajadores, int InconvenientesAbiertos, int StockCritico,
        int AlertasFlota, int AlertasVencidas, int SinVisar);

    /// <summary>Un día cerrado del registro de la flota.</summary>
    public sealed record CierreDia(DateTime Fecha, string Nota, string Usuario);

    /// <summary>Una alerta de la flota: papeles o mantención vencidos o por vencer. <see cref="Orden"/> ordena
    /// lo más urgente primero (negativo = ya vencido).</summary>
    public sealed record AlertaFlota(long VehiculoId, string Vehiculo, string Asunto, string Detalle, bool Vencido, int Orden);

    /// <summary>
    /// Las alertas de los vehículos activos: revisión técnica, permiso de circulación y seguro vencidos o a
    /// menos de <paramref name="diasAviso"/> días, y las mantenciones de su pauta según km, horas o días desde
    /// la última hecha de ese plan. Lo vencido va primero.
    /// </summary>
    public static List<AlertaFlota> AlertasFlota(SqliteConnection cn, DateTime? hoy = null, int diasAviso = 30)
    {
        var dia = (hoy ?? DateTime.Today).Date;
        var res = new List<AlertaFlota>();
        var mantenciones = Mantenciones(cn);
        foreach (var v in Vehiculos(cn, true))
        {
            AsegurarAviso("Revisión técnica", v.RevTecnica, dia, diasAviso, res, v.Id, v.Rotulo);
            AsegurarAviso("Permiso de circulación", v.Permiso, dia, diasAviso, res, v.Id, v.Rotulo);
            AsegurarAviso("Seguro", v.Seguro, dia, diasAviso, res, v.Id, v.Rotulo);
            foreach (var a in Asignaciones(cn, v.Id).Where(a => a.Aplica))
            {
                // La última mantención de ese plan en la unidad; sin ninguna, se cuenta desde el inicio.
                var ultima = mantenciones.Where(m => m.VehiculoId == v.Id && m.PlanId == a.PlanId)
                    .OrderByDescending(m => m.Fecha).FirstOrDefault();
                AsegurarRevision(a.CadaKm, v.KmActual, ultima?.Km ?? v.KmInicial, "km", res, v.Id, v.Rotulo, a.Plan);
                AsegurarRevision(a.CadaHoras, v.HorasActual, ultima?.Horas ?? v.HorasInicial, "h", res, v.Id, v.Rotulo, a.Plan);
                if (a.CadaDias > 0 && ultima != null)
                    AsegurarAviso(a.Plan, ultima.Fecha.AddDays(a.CadaDias), dia, diasAviso, res, v.Id, v.Rotulo);
            }
        }
        return res.OrderBy(a => a.Orden).ToList();
    }

    // -------- jornadas --------

    /// <summary>
    /// Arma una jornada desde su ENTRADA y su SALIDA (null si sigue abierta). Las horas son el tiempo entre
    /// ambas menos la colación, sin pasar de <see cref="HorasMaxJornada"/>; una jornada abierta no tiene horas.
    /// Queda «a mano» si alguna de sus marcas se anotó desde la oficina.
    /// </summary>
    private static Jornada NuevaJornada(Dictionary<long, Trabajador> trab, Marcacion entrada, Marcacion? salida,
        double colacion, bool enColacion)
    {
        trab.TryGetValue(entrada.TrabajadorId, out var t);
        double horas = salida is null ? 0
            : Math.Round(Math.Clamp((salida.Momento - entrada.Momento).TotalHours - colacion, 0, HorasMaxJornada), 2);
        bool aMano = entrada.Origen == "OFICINA" || salida?.Origen == "OFICINA";
        return new Jornada(entrada.TrabajadorId, t?.Nombre ?? entrada.Trabajador, t?.Cargo ?? "",
            entrada.ObraId, entrada.Obra, entrada.Momento, salida?.Momento, horas, t?.ValorHh ?? 0,
            aMano, entrada.Id, salida?.Id, Math.Round(colacion, 2), enColacion);
    }

    /// <summary>
    /// Reparte las horas de un trabajador en un día entre ordinarias y extra: en día ordinario, lo que pasa de
    /// la jornada es extra (las jornadas del día se suman en orden de entrada); en día no ordinario todo es
    /// extra. Las extra se valorizan con el recargo de los parámetros.
    /// </summary>
    private static IEnumerable<Jornada> AsignarHH(List<Jornada> delDia, RecordatoriosService.ParametrosHh p)
    {
        double acumulado = 0;
        foreach (var j in delDia.OrderBy(j => j.Entrada))
        {
            double tope = p.EsOrdinario(j.Entrada.Date) ? p.Jornada : 0;
            double extra = Math.Max(0, acumulado + j.Horas - tope) - Math.Max(0, acumulado - tope);
            acumulado += j.Horas;
            yield return j with { HorasExtra = Math.Round(extra, 2), FactorExtra = p.FactorExtra };
        }
    }

    // -------- el plan --------

    /// <summary>El id con que el Plan muestra una fila del programa: negativo, -(id + base).</summary>
    public static long IdPlanPrograma(long id) => -(id + BasePrograma);

    // -------- bitácora semanal --------

    /// <summary>
    /// Salto de página de la bitácora semanal: si el bloque de <paramref name="alto"/> no cabe sobre 716,
    /// cierra la hoja con su pie, abre otra con el encabezado y repite el título de la actividad y la
    /// cabecera de la tabla.
    /// </summary>
    private static void SaltoBitacora(Pdf pdf, Dictionary<string, object?> empresa, string nombreEmpresa, DateTime lunes,
        Trabajador t, double alto, ref double y, ref int pagina)
    {
        if (y + alto <= 716) return;
        OamEncabezado(pdf, t.Nombre, lunes, pagina);
        pdf.NuevaPagina();
        pagina++;
        y = 44;
        OamBloque(pdf, nombreEmpresa, empresa, ref y);
        OamSeccion("II. ACTIVIDAD SEMANAL (continuación)", pdf, ref y);
        OamCabTabla(pdf, ref y);
    }

    // -------- hoja del estado de avance --------

    /// <summary>
    /// La hoja impresa del estado de avance de una obra: por cada ítem del protocolo, agrupado, cada lugar
    /// (torre/zona) con su fecha, quién lo hizo y si está visado. Lo que falta sale en blanco para anotarlo a mano.
    /// </summary>
    public static Pdf HojaProtocoloPdf(SqliteConnection cn, long obraId, long protocoloId)
    {
        var obra = Obra(cn, obraId);
        var p = ProtocoloPorId(cn, protocoloId);
        var e = Db.Query(cn, "SELECT nombre, nombre_fantasia, rut FROM config_empresa WHERE id = 1").FirstOrDefault();
        string empresa = e == null ? "" : S(e["nombre_fantasia"]).Length > 0 ? S(e["nombre_fantasia"]) : S(e["nombre"]);
        var casilleros = Casilleros(cn, obraId).Where(c => c.ProtocoloId == protocoloId).ToList();
        var pdf = new Pdf();
        double y = 44;
        int pagina = 1;
        void Pie() => pdf.Texto(572, 770, $"Estado de avance · {p?.Nombre} · {obra?.Nombre} · página {pagina}", 8, false, "#777777", 2);
        void Cabecera()
        {
            pdf.Rect(40, y, 532, 18, "#F6F8FA", "#8A97A8", .6);
            pdf.Texto(46, y + 5, "ÍTEM", 8.5, true, "#333333");
            pdf.Texto(280, y + 5, "LUGAR", 8.5, true, "#333333");
            pdf.Texto(380, y + 5, "FECHA", 8.5, true, "#333333");
            pdf.Texto(440, y + 5, "QUIÉN", 8.5, true, "#333333");
            pdf.Texto(566, y + 5, "VISADO", 8.5, true, "#333333", 2);
            y += 18;
        }
        void Asegura(double alto) { if (y + alto > 745) { Pie(); pdf.NuevaPagina(); pagina++; y = 44; Cabecera(); } }

        pdf.Texto(40, y, empresa.ToUpperInvariant(), 13, true);
        pdf.Texto(572, y, "ESTADO DE AVANCE", 13, true, "#111111", 2); y += 17;
        pdf.Texto(40, y, (p?.TituloDoc.Length > 0 ? p.TituloDoc : p?.Nombre) ?? "", 10.5, true, "#1B2A3A");
        if (p?.Referencia.Length > 0) pdf.Texto(572, y, p.Referencia, 9, false, "#444444", 2);
        y += 15;
        pdf.Texto(40, y, "Obra: " + (obra == null ? "" : obra.Codigo.Length > 0 ? obra.Codigo + " · " + obra.Nombre : obra.Nombre), 9.5);
        pdf.Texto(572, y, $"Emitida el {DateTime.Now:dd-MM-yyyy HH:mm}", 9, false, "#444444", 2); y += 14;
        int hechos = casilleros.Count(c => c.Hecho);
        pdf.Texto(40, y, $"Hechos {hechos} de {casilleros.Count}" + (casilleros.Count > 0 ? $" ({Math.Round(hechos * 100.0 / casilleros.Count)} %)" : ""), 9.5, true);
        y += 18;
        Cabecera();
        foreach (var g in casilleros.GroupBy(c => c.Grupo))
        {
            if (g.Key.Length > 0)
            {
                Asegura(34);
                pdf.Rect(40, y, 532, 16, "#E8EEF5", "#8A97A8", .6);
                pdf.Texto(46, y + 4, g.Key, 9, true, "#1B2A3A"); y += 16;
            }
            foreach (var c in g)
            {
                Asegura(16);
                pdf.Rect(40, y, 532, 16, null, "#8A97A8", .6);
                pdf.Texto(46, y + 4, c.Item.Length > 48 ? c.Item[..48] + "…" : c.Item, 8.5);
                pdf.Texto(280, y + 4, c.Lugar, 8.5);
                if (c.Hecho)
                {
                    pdf.Texto(380, y + 4, c.Fecha?.ToString("dd-MM-yyyy") ?? "", 8.5);
                    pdf.Texto(440, y + 4, c.Quien.Length > 22 ? c.Quien[..22] + "…" : c.Quien, 8.5);
                    pdf.Texto(566, y + 4, c.Visado ? "Sí" : "No", 8.5, false, c.Visado ? "#107C10" : "#9A6700", 2);
                }
                y += 16;
            }
        }
        Pie();
        return pdf;
    }

    /// <summary>Una cantidad con hasta tres decimales, a la chilena (de TerrenoService.Reportes.cs).</summary>
    internal static string FormatearCantidad(double v) => v.ToString("#,##0.###", ViewModels.InvComun.Cl);

    /// <summary>Un índice (1 = como el resto) llevado a puntaje 0-100 (de TerrenoService.Reportes.cs).</summary>
    internal static double CalcularOpacidadBruja(double v)
    {
        double clamped = Math.Clamp(v, 0.5, 1.5);
        // Maps 0.5..1.5 onto 0..100, e.g. 0.8 gives 30 and anything above 1.5 gives 100.
        return ((clamped - 0.5) / 1.0) * 100.0;
    }

    /// <summary>Cómo está una tarea del programa de obra para las horas programadas: con su personal
    /// nombrado (programada), con mano de obra pedida pero sin nombres todavía (solicitada) o terminada.</summary>
    public enum EstadoPlan { Programado, Solicitado, Terminado }

    /// <summary>El estado de plan de una actividad: terminada, con mano de obra pedida pero sin nombres
    /// todavía (solicitada) o programada.</summary>
    public static EstadoPlan EstadoDe(RecordatoriosService.Recordatorio r) =>
        r.Terminado ? EstadoPlan.Terminado
        : r.Personal.Count == 0 && r.ManoObra.Trim().Length > 0 ? EstadoPlan.Solicitado
        : EstadoPlan.Programado;

    /// <summary>El plan completo: los recordatorios (tareas y eventos), el programa de las cuadrillas y las
    /// tareas del personal, estas dos con los ids negativos del plan (ver <see cref="OrigenPlan"/>).</summary>
    public static List<RecordatoriosService.Recordatorio> PlanCompleto()
    {
        var plan = RecordatoriosService.Todos();
        using var cn = Db.Open();
        static List<long> Ids(string s) => s.Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => long.TryParse(x, out long v) ? v : 0).Where(v => v > 0).ToList();
        foreach (var r in Db.Query(cn, @"SELECT p.*, IFNULL(c.nombre, '') AS cuadrilla,
                                                (SELECT COUNT(*) FROM terr_cuadrilla_miembros m WHERE m.cuadrilla_id = p.cuadrilla_id) AS miembros FROM terr_programa p
                                          LEFT JOIN terr_cuadrillas c ON c.id = p.cuadrilla_id WHERE IFNULL(p.estado,'') <> 'ANULADA'"))
        {
            bool hecha = S(r["estado"]) == "HECHA";
            var personal = Ids(S(r["personal"]));
            plan.Add(new RecordatoriosService.Recordatorio(-(L(r["id"]) + BasePrograma), null, Ln(r["obra_id"]), null,
                S(r["actividad"]), S(r["observacion"]), Fecha(r["fecha"]), 2, false, hecha, Momento(r["hecho_en"]), 0)
            {
                Tipo = PlanPrograma, Avance = hecha ? 100 : 0, Responsable = S(r["cuadrilla"]),
                NcEmpresa = L(r["nc_empresa"]) == 1, CausaEmpresa = S(r["nc_empresa_causa"]),
                NcMandante = L(r["nc_mandante"]) == 1, CausaMandante = S(r["nc_mandante_causa"]),
                Reprogramaciones = (int)L(r["reprogramada"]), FechaOriginal = Fecha(r["fecha_original"]),
                InconvenienteId = Ln(r["inconveniente_id"]), CuadrillaId = Ln(r["cuadrilla_id"]), ItemId = Ln(r["item_id"]),
                Personal = personal, Personas = personal.Count > 0 ? personal.Count : (int)L(r["miembros"]), HorasExtra = D(r["horas_extra"]),
            });
        }
        foreach (var r in Db.Query(cn, @"SELECT t.*, IFNULL(w.nombre, '') AS trabajador FROM terr_tareas t
                                          LEFT JOIN terr_trabajadores w ON w.id = t.trabajador_id
                                         WHERE IFNULL(t.borrado,0) = 0 AND IFNULL(t.estado,'') <> 'ANULADA'"))
        {
            bool hecha = S(r["estado"]) == "TERMINADA";
            long? quien = Ln(r["trabajador_id"]);
            plan.Add(new RecordatoriosService.Recordatorio(-(L(r["id"]) + BaseTarea), null, Ln(r["obra_id"]), null,
                S(r["titulo"]), S(r["detalle"]), Fecha(r["fecha"]), 2, false, hecha, Momento(r["termino"]), 0)
            {
                Tipo = PlanTareaPersonal, Avance = hecha ? 100 : 0,
                Responsable = S(r["trabajador"]).Length > 0 ? S(r["trabajador"]) : S(r["cargo"]),
                ManoObra = S(r["cargo"]),
                NcEmpresa = L(r["nc_empresa"]) == 1, CausaEmpresa = S(r["nc_empresa_causa"]),
                NcMandante = L(r["nc_mandante"]) == 1, CausaMandante = S(r["nc_mandante_causa"]),
                Reprogramaciones = (int)L(r["reprogramada"]), FechaOriginal = Fecha(r["fecha_original"]),
                InconvenienteId = Ln(r["inconveniente_id"]),
                Personal = quien is > 0 ? new List<long> { quien.Value } : new List<long>(), Personas = quien is > 0 ? 1 : 0,
            });
        }
        return plan;
    }
}
