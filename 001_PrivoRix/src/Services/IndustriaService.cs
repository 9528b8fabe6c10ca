using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using static PrivoRix.Data.Db;

namespace PrivoRix.Services;

/// <summary>
/// Motor de la Industria: baja a un tablero lo que ya hay cargado.
///
/// La idea base (Eliyahu Goldratt, *La Meta*): **el cuello de botella manda
/// sobre todo lo demás.** Con las operaciones de cada orden (Fabricación), lo
/// terminado de cada una y los datos de cada máquina se arma el programa de
/// los puestos del taller.
///
/// No planifica junto a la gente: las etapas terminadas se descuentan, lo que
/// está en curso resta lo ya trabajado, una preparación con el mismo formato en
/// la misma máquina no se vuelve a instalar y las herramentales exclusivas
/// hacen esperar a la orden que llega después. Cada pedido que queda tarde se
/// marca en su propio bloque.
/// </summary>
public static partial class IndustriaService
{
    /// <summary>Hora a la que arranca la jornada en las máquinas (08:00 locales).</summary>
    public const int HoraInicioJornada = 8;
    /// <summary>Lo que se asume de una fase que todavía no tiene minutos registrados.</summary>
    public const double MinutosSinEstandar = 60;
    /// <summary>
    /// Allowed difference of 0.05; not used by the code shown here.
    /// </summary>
    public const double DiferenciaContadoPermitida = 0.05;

    public const string AlDia = "Al día";
    public const string Pronto = "Pronto";
    public const string Vencido = "Vencido";

    static string Ts(System.DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    static string F(System.DateTime t) => t.ToString("yyyy-MM-dd", Inv);

    static System.DateTime? LeerTs(object? v)
    {
        if (v is null || v is System.DBNull) return null;
        // Parsed with the invariant culture; any value that cannot be read gives null instead of
        // an exception.
        return System.DateTime.TryParse(System.Convert.ToString(v, Inv), Inv,
            System.Globalization.DateTimeStyles.None, out var t) ? t : null;
    }

    /// <summary>El usuario de la sesión, o null si no hay ninguno.</summary>
    static long? Usuario() => Session.UserId <= 0 ? null : Session.UserId;

    // ════════════════════════════════════════════════════════════════
    //  CENTROS DE TRABAJO (los puestos que usa la secuencia)
    // ════════════════════════════════════════════════════════════════

    /// <summary>Los puestos del taller, ordenados por nombre.</summary>
    public static List<Centro> Centros(SqliteConnection cn, bool soloActivos = true)
    {
        var rows = Query(cn, @"SELECT c.id, c.nombre, c.tipo, c.horas_dia, c.dias_semana, c.costo_hora, c.color, c.activo, c.proveedor_id,
                               IFNULL(p.razon_social,'') AS proveedor, c.costo_externo, c.dias_externo
                          FROM fabrica_centros c LEFT JOIN proveedores p ON p.id = c.proveedor_id
                         " + (soloActivos ? "WHERE c.activo = 1" : "") + " ORDER BY c.nombre");
        // Null name, type or colour fall back to empty, MAQUINA and #2563eb; the numeric columns
        // are converted directly and must not be null.
        return rows.Select(r => new Centro(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "",
            Convert.ToString(r["tipo"]) ?? "MAQUINA", Convert.ToDouble(r["horas_dia"]),
            Convert.ToInt32(r["dias_semana"]), Convert.ToDouble(r["costo_hora"]),
            Convert.ToString(r["color"]) ?? "#2563eb", Convert.ToInt64(r["activo"]) != 0)
        {
            ProveedorId = r["proveedor_id"] is null or DBNull ? null : Convert.ToInt64(r["proveedor_id"]),
            Proveedor = Convert.ToString(r["proveedor"]) ?? "",
            CostoExterno = Convert.ToDouble(r["costo_externo"]), DiasExterno = Convert.ToInt32(r["dias_externo"])
        }).ToList();
    }

    /// <summary>Lo que un centro externo lleva por su servicio y cuánto suele demorar.</summary>
    public static string? GuardarDatosExternos(long centroId, long? proveedorId, double costo, int dias)
    {
        if (costo < 0) return "El costo del servicio no puede ser negativo.";
        if (dias < 0 || dias > 365) return "Los días que demora van de 0 a 365.";
        using var cn = Db.Open();
        // A null supplier is allowed and clears the link; a given id must exist.
        if (proveedorId is not null)
            if (Scalar<long>(cn, "SELECT COUNT(*) FROM proveedores WHERE id = $p", ("$p", proveedorId.Value)) == 0)
                return "Ese proveedor ya no existe.";
        Execute(cn, @"UPDATE fabrica_centros SET proveedor_id = $p, costo_externo = $c, dias_externo = $d, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$p", proveedorId), ("$c", Math.Round(costo, 2)), ("$d", dias), ("$i", centroId));
        return null;
    }

    public static List<Centro> Centros(bool soloActivos = true)
    {
        using var cn = Db.Open();
        return Centros(cn, soloActivos);
    }

    /// <summary>Guarda un centro (id null lo crea).</summary>
    public static (long id, string? error) GuardarCentro(long? id, string nombre, string tipo,
        double horasDia, int diasSemana, double costoHora, string color, bool activo = true)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 2) return (0, "Escribe el nombre (ej.: Horno 1, Soldadora MIG, Mesa de armado).");
        // The check only rejects zero and above 24; values between 0 and 0.5 pass here and are
        // raised to 0.5 when scheduling.
        if (horasDia <= 0 || horasDia > 24) return (0, "Las horas por día van de 0,5 a 24.");
        if (diasSemana < 1 || diasSemana > 7) return (0, "Los días por semana van de 1 a 7.");
        if (costoHora < 0) return (0, "El costo por hora no puede ser negativo.");
        // An unknown type is saved as MAQUINA instead of being rejected.
        if (!TiposCentro.Any(t => t.Item1 == tipo)) tipo = "MAQUINA";

        using var cn = Db.Open();
        // Compared case-insensitively and excluding the centre itself; a new centre uses id 0,
        // which no saved row has.
        if (Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_centros WHERE lower(nombre) = lower($n) AND id <> $i",
            ("$n", nombre), ("$i", id ?? 0)) > 0)
            return (0, $"Ya existe «{nombre}».");

        if (id is > 0)
        {
            Execute(cn, @"UPDATE fabrica_centros SET nombre = $n, tipo = $t, horas_dia = $h, dias_semana = $d, costo_hora = $c, color = $co, activo = $a,
                                    updated_at = datetime('now','localtime') WHERE id = $i",
                ("$n", nombre), ("$t", tipo), ("$h", Math.Round(horasDia, 2)), ("$d", diasSemana),
                ("$c", Math.Round(costoHora, 2)), ("$co", color), ("$a", activo ? 1 : 0), ("$i", id));
            return (id.Value, null);
        }
        Execute(cn, @"INSERT INTO fabrica_centros (nombre, tipo, horas_dia, dias_semana, costo_hora, color, activo) VALUES ($n, $t, $h, $d, $c, $co, $a)",
            ("$n", nombre), ("$t", tipo), ("$h", Math.Round(horasDia, 2)), ("$d", diasSemana),
            ("$c", Math.Round(costoHora, 2)), ("$co", color), ("$a", activo ? 1 : 0));
        return (LastInsertId(cn), null);
    }

    /// <summary>Da de baja un puesto. Una máquina que ya tiene trabajos no se borra: se
    /// la <b>desactiva</b> (no se usa más y desaparece del Tablero) y se la quita de las
    /// etapas del proceso, pero el histórico de sus trabajos y paradas queda intacto.</summary>
    public static (bool dadoDeBaja, string? error) EliminarCentro(long id)
    {
        using var cn = Db.Open();
        // Counts only stoppages and maintenance records or work orders; any of them keeps the
        // centre deactivated instead of deleted.
        var trabajos = Scalar<long>(cn, @"SELECT (SELECT COUNT(*) FROM fabrica_paradas WHERE centro_id = $c) + (SELECT COUNT(*) FROM fabrica_mant_registros WHERE centro_id = $c)
                                                + (SELECT COUNT(*) FROM fabrica_mant_ot WHERE centro_id = $c)", ("$c", id));
        using var tx = cn.BeginTransaction();
        // En la estructura del producto el centro debe quedar libre; si no se lo desasigna,
        // el FK fallaría y el botón «Eliminar» no haría nada visible.
        Execute(cn, "UPDATE fabrica_etapas SET centro_id = NULL, updated_at = datetime('now','localtime') WHERE centro_id = $c", ("$c", id));
        if (trabajos > 0)
        {
            Execute(cn, "UPDATE fabrica_centros SET activo = 0, updated_at = datetime('now','localtime') WHERE id = $c", ("$c", id));
            tx.Commit();
            return (true, null);
        }
        // Plans are deleted; meters, incidents and tooling keep their rows but lose the link, so
        // the centre delete does not break their references.
        Execute(cn, "DELETE FROM fabrica_mant_planes WHERE centro_id = $c", ("$c", id));
        Execute(cn, "UPDATE fabrica_medidores SET centro_id = NULL WHERE centro_id = $c", ("$c", id));
        Execute(cn, "UPDATE fabrica_incidentes SET centro_id = NULL WHERE centro_id = $c", ("$c", id));
        Execute(cn, "UPDATE fabrica_herramentales SET centro_id = NULL WHERE centro_id = $c", ("$c", id));
        Execute(cn, "DELETE FROM fabrica_centros WHERE id = $c", ("$c", id));
        tx.Commit();
        return (false, null);
    }

    /// <summary>Qué puesto ocupa cada etapa del producto (solo las que lo tienen).</summary>
    public static Dictionary<long, long> CentroDeEtapas(SqliteConnection cn) =>
        Query(cn, "SELECT id, centro_id FROM fabrica_etapas WHERE centro_id IS NOT NULL")
            .ToDictionary(r => Convert.ToInt64(r["id"]), r => Convert.ToInt64(r["centro_id"]));

    /// <summary>Pone una etapa en un puesto (null la deja pendiente de asignar).</summary>
    public static string? AsignarCentro(long etapaId, long? centroId)
    {
        using var cn = Db.Open();
        if (centroId is { } cid)
            if (Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_centros WHERE id = $c", ("$c", cid)) == 0)
                return "Ese centro ya no existe.";
        Execute(cn, "UPDATE fabrica_etapas SET centro_id = $c, updated_at = datetime('now','localtime') WHERE id = $e",
            ("$c", centroId), ("$e", etapaId));
        return null;
    }

    // ════════════════════════════════════════════════════════════════
    //  LA SECUENCIA (el sistema propone; la gente autoriza)
    // ════════════════════════════════════════════════════════════════

    /// <summary>
    /// Programa las órdenes pendientes sobre los puestos del taller.
    /// </summary>
    /// <param name="ahora">
    /// El momento desde el que se programa; si no se indica, se usa el reloj.
    /// </param>
    /// <param name="secuenciaPropuesta">
    /// Una secuencia que el <b>usuario armó y quiere revisar</b> (el boceto de la
    /// solapa Programa): <b>se respeta tal cual</b> y el sistema sólo la expande —
    /// pone cada pedido donde cabe, saltea lo que ya está hecho y avisa si queda
    /// tarde. Los pendientes que el usuario no incluyó van detrás.
    /// </param>
    public static Programa Programar(System.DateTime? ahora = null,
        IReadOnlyList<long>? secuenciaPropuesta = null)
    {
        var t0 = ahora ?? System.DateTime.Now;
        using var cc = CacheCalculo.Abrir();
        using var cn = Db.Open();

        var etapas = FabricaService.Etapas(cn);
        var centros = Centros(cn).ToDictionary(c => c.Id);
        var centroDe = CentroDeEtapas(cn);

        var libreDesde = new Dictionary<string, System.DateTime>();   // fila → cuándo se desocupa
        var filas = new Dictionary<string, Fila>();
        var bloques = new List<Bloque>();

        // La fila de una etapa: su centro si lo tiene; si no, la etapa misma con la jornada
        // habitual (8 h, lunes a viernes). Cada fila se registra una vez para el programa.
        Fila ElegirFila(FabricaService.Etapa e)
        {
            var f = centroDe.TryGetValue(e.Id, out var cid) && centros.TryGetValue(cid, out var c)
                ? new Fila(c.Nombre, c.Color, c.HorasDia, c.DiasSemana, true) { Externa = c.EsExterno }
                : new Fila(e.Nombre, e.Color, 8, 5, false);
            return filas.TryAdd(f.Nombre, f) ? f : filas[f.Nombre];
        }

        // Minutos ya trabajados de un tiempo registrado; uno abierto cuenta hasta t0.
        double HorasReales(Dictionary<string, object?> r) => r["fin"] is null or DBNull
            ? Math.Max(0, (t0 - (LeerTs(r["inicio"]) ?? t0)).TotalMinutes)
            : Convert.ToDouble(r["minutos"]);

        var ordenes = Query(cn, @"SELECT o.id, o.numero, substr(o.fecha,1,10) AS fecha, IFNULL(o.hora_entrega,'') AS hora, IFNULL(c.razon_social,'') AS cliente
                                       FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id
                                      WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'PENDIENTE'
                                      ORDER BY substr(o.fecha,1,10), IFNULL(o.hora_entrega,'') = '', o.hora_entrega, o.numero LIMIT 400");

        var cotizadas = new HashSet<long>();
        var industria = Session.IndustriaActiva();
        var conSecuencia = false;
        var secuenciaFormato = new Dictionary<long, string>();
        // ── LA SECUENCIA: decide quién pasa primero ──────────
        if (industria && ordenes.Count > 0)
        {
            // El compromiso por orden, una sola vez.
            var porComp = ordenes.Select(o => (
                id: Convert.ToInt64(o["id"]),
                comp: CompromisoDe(o))).ToList();
            // Si el usuario armó la suya, no se la pisa: primero sus pedidos en su
            // orden, detrás los pendientes que no incluyó.
            List<long> ids;
            // Ids from the proposal that are no longer pending are dropped; pending orders the
            // user left out keep the order of the query and go after the user's.
            if (secuenciaPropuesta is not null)
                ids = secuenciaPropuesta.Where(id => porComp.Any(p => p.id == id)).Concat(
                      porComp.Select(p => p.id).Where(id => !secuenciaPropuesta.Contains(id))).ToList();
            else
            {
                var posiciones = SecuenciaService.Posiciones(cn);
                conSecuencia = posiciones.Count > 0;
                ids = SecuenciaService.Ordenar(porComp, posiciones);
            }
            // Y en ese orden se recorren las órdenes.
            var porId = ordenes.ToDictionary(o => Convert.ToInt64(o["id"]));
            // Every id here comes from the pending list, so the lookup cannot fail; without
            // Industria the order stays by date, time and number.
            ordenes = ids.Select(id => porId[id]).ToList();
            // El formato de cada pedido, una sola vez: decide si hay cambio de preparación.
            secuenciaFormato = SecuenciaService.FormatoDeOrdenes(cn, ids);
        }

        // Los tiempos de preparación y las herramentales: cada fila guarda qué etapa
        // y qué formato preparó por última vez, y cada herramental cuándo se libera.
        var quien = new Dictionary<string, (long etapaId, string formato)>();
        var herramentalDe = new Dictionary<(long orden, long etapa), (long id, string nombre)>();
        var liberaHerramental = new Dictionary<long, System.DateTime>();
        if (industria && ordenes.Count > 0)
        {
            try
            {
                // Los pares de órdenes y etapas que el plan va a mirar, en una sola consulta.
                var pares = ordenes.SelectMany(o =>
                    PerfilesFabricaService.EtapasDeOrden(cn, Convert.ToInt64(o["id"]), etapas)
                        .Select(e => (Convert.ToInt64(o["id"]), e.Id)));
                // If this fails, herramentalDe stays empty and no order waits for tooling.
                herramentalDe = HerramentalesService.ParaProgramar(cn, pares);
            }
            catch (System.Exception ex)   // si esto falla, el plan sigue sin herramentales,
            {                             // pero queda registrado por qué.
                Bitacora.Escribir("Programar: herramentales", ex);
            }
        }
        var huecos = 0;
        double minutosPreparacion = 0, minutosAhorrados = 0;
        int cambios = 0;            // preparaciones con cambio de verdad
        foreach (var o in ordenes)
        {
            long oid = Convert.ToInt64(o["id"]);
            var sale = DateTime.ParseExact(Convert.ToString(o["fecha"])!, "yyyy-MM-dd", Inv);
            var hh = Convert.ToString(o["hora"]);
            // Same rule as CompromisoDe: an order without a delivery time is due at 23:59 that
            // day.
            var comp = TimeSpan.TryParse(hh, Inv, out var ts) ? sale + ts : sale.AddHours(23).AddMinutes(59);
            var cliente = Convert.ToString(o["cliente"]) is { Length: > 0 } cl ? cl : "Local (stock propio)";

            // El estado de cada etapa de la orden.
            var avance = Query(cn, "SELECT etapa_id, estado FROM fabrica_avance WHERE orden_id = $o", ("$o", oid))
                .GroupBy(r => Convert.ToInt64(r["etapa_id"]))
                .ToDictionary(g => g.Key, g => Convert.ToString(g.First()["estado"]) ?? "");
            // Las etapas que le tocan a esta orden.
            var etapasOrden = PerfilesFabricaService.EtapasDeOrden(cn, oid, etapas);

            var inicio = t0;
            foreach (var e in etapasOrden)
            {
                var estado = avance.TryGetValue(e.Id, out var a) ? a : "";
                // Finished and skipped stages are left out, so they neither take up capacity nor
                // move the next stage's start.
                if (estado is "TERMINADA" or "SALTADA") continue;

                // Subcontratista: no tiene máquina propia — el trabajo vuelve cuando
                // vuelve. Se lo muestra como un bloque de plazo, sin carril ni cupo,
                // para no comerse la capacidad interna.
                if (centroDe.TryGetValue(e.Id, out var cidE) && centros.TryGetValue(cidE, out var centroExt) && centroExt.EsExterno)
                {
                    var filaExt = ElegirFila(e);
                    // Si hay un envío abierto de esta orden y etapa, el bloque arranca
                    // el día que se mandó y termina el del compromiso.
                    var sub = SubcontratosService.Abierto(cn, oid, e.Id);
                    System.DateTime extIni, extFin;
                    if (sub is not null)
                    {
                        extIni = sub.Enviado;
                        // The block ends at 17:00 on the promised day; if that is already past, it
                        // is pushed to one hour after the scheduling time so it still shows as
                        // pending.
                        extFin = sub.Comprometido.Date.AddHours(17);      // fin de la jornada
                        if (extFin < t0) extFin = t0.AddHours(1);         // vencido: se corre
                    }
                    else
                    {
                        extIni = inicio;
                        // Without an open shipment the external stage takes at least one calendar
                        // day from when the order reaches it, counting weekends, since it does not
                        // go through Ubicar.
                        extFin = inicio.AddDays(Math.Max(1, centroExt.DiasExterno));
                    }
                    var blqExt = new Bloque(oid, Convert.ToInt64(o["numero"]), cliente, e.Id, e.Nombre, e.Color,
                        filaExt.Nombre, extIni, extFin, comp, false, sub is not null)
                    {
                        Proveedor = sub?.Proveedor ?? centroExt.Proveedor
                    };
                    bloques.Add(blqExt);
                    if (blqExt.Atrasado) cotizadas.Add(oid);
                    // The next stage of the order cannot start before the subcontractor returns
                    // the work, but no internal row is taken.
                    inicio = extFin;
                    continue;
                }

                var minutos = RendimientoService.EstandarOrdenEtapa(cn, oid, e.Id);
                var sinEstandar = minutos <= 0;
                if (sinEstandar) { minutos = MinutosSinEstandar; huecos++; }
                var yaHechas = estado == "EN_CURSO"
                    ? Query(cn, "SELECT inicio, fin, minutos FROM fabrica_tiempos WHERE orden_id = $o AND etapa_id = $e",
                             ("$o", oid), ("$e", e.Id)).Sum(HorasReales)
                    : 0;

                var fila = ElegirFila(e);

                // Preparación: si la fila acaba de preparar la misma etapa con el mismo
                // formato, no se vuelve a instalar y se ahorra ese tiempo; si no, es un
                // cambio. Solo cuenta cuando la etapa tiene una preparación capturada.
                if (industria && !sinEstandar)
                {
                    var prep = RendimientoService.MinutosPreparacion(cn, e.Id);
                    // Without a known format the key is unique to the order, so two orders without
                    // a format never count as a repeated setup.
                    var clave = secuenciaFormato.GetValueOrDefault(oid, "P?" + oid);   // sin formato, cada orden se trata aparte
                    // A job already in progress neither saves nor counts a setup, yet the line
                    // below still records it as the last setup on the row, so the next order with
                    // the same format saves time.
                    if (prep > 0 && estado != "EN_CURSO")
                        if (quien.TryGetValue(fila.Nombre, out var previa) && previa.etapaId == e.Id && previa.formato == clave)
                        {   // la misma preparación, otra vez: no se vuelve a instalar.
                            // The setup time is taken off the standard but the block keeps at
                            // least one minute, so a standard shorter than its setup still shows
                            // up.
                            minutos = Math.Max(1, minutos - prep);
                            minutosAhorrados += prep;
                        }
                        else
                        {
                            cambios++;                            // un cambio de verdad
                            minutosPreparacion += prep;          // lo que cuesta pasar de un pedido al otro
                        }
                    // Updated on every row this stage lands on when the order has a standard, so
                    // the comparison always looks only at the most recent setup on that row.
                    quien[fila.Nombre] = (e.Id, clave);
                }

                // Work already logged is subtracted but at least 10 % of the standard is always
                // kept; example: 120 standard, 130 worked leaves 12 minutes, so a running job
                // never disappears from the board.
                var restantes = Math.Max(minutos * 0.1, minutos - yaHechas);

                // Herramental exclusivo: no se largan dos órdenes que preparan la misma
                // a la vez; la que llega después espera a que la otra la libere. Lo que
                // ya está en curso no espera — sólo marca cuándo queda libre.
                var desde = libreDesde.TryGetValue(fila.Nombre, out var libre) && libre > inicio ? libre : inicio;
                var usaHerramental = herramentalDe.TryGetValue((oid, e.Id), out var hr);
                // Only orders not yet started wait for the tool; a job in progress keeps its own
                // start but still sets when the tool is released below.
                if (usaHerramental && estado != "EN_CURSO" && liberaHerramental.TryGetValue(hr.id, out var del) && del > desde) desde = del;
                var (tIni, tFin) = Ubicar(desde, restantes, fila.HorasDia, fila.DiasSemana);

                libreDesde[fila.Nombre] = tFin;
                if (usaHerramental) liberaHerramental[hr.id] = tFin;
                inicio = tFin;

                var blq = new Bloque(oid, Convert.ToInt64(o["numero"]), cliente, e.Id, e.Nombre, e.Color, fila.Nombre,
                    tIni, tFin, comp, sinEstandar, estado == "EN_CURSO")
                { Herramental = usaHerramental ? hr.nombre : "" };
                bloques.Add(blq);
                if (blq.Atrasado) cotizadas.Add(oid);
            }
        }

        var orden = bloques.Select(b => b.Fila).Distinct().ToList();
        // Rows are listed in the order they first appear in the blocks.
        return new Programa(filas.Values.OrderBy(f => orden.IndexOf(f.Nombre)).ToList(), bloques, t0, cotizadas.Count, huecos)
        { Orden = ordenes.Select(o => Convert.ToInt64(o["id"])).ToList(), Cambios = cambios, MinPreparacion = minutosPreparacion, MinAhorrados = minutosAhorrados, ConSecuencia = conSecuencia };
    }

    /// <summary>El compromiso de una orden: su fecha de entrega + la hora que figura.</summary>
    static System.DateTime CompromisoDe(Dictionary<string, object?> o)
    {
        var sale = DateTime.ParseExact(Convert.ToString(o["fecha"])!, "yyyy-MM-dd", Inv);
        var hh = Convert.ToString(o["hora"]);
        return TimeSpan.TryParse(hh, Inv, out var ts)
            ? sale + ts
            : sale.AddHours(23).AddMinutes(59);
    }

    /// <summary>
    /// Calendario laboral: los días de la semana son los que marca el puesto y
    /// la jornada arranca a las 8 (los talleres no abren a las cero).
    /// Devuelve inicio y fin del bloque, pasada la noche o el fin de semana si
    /// hace falta.
    /// </summary>
    public static (System.DateTime, System.DateTime) Ubicar(System.DateTime desde, double minutos, double horasDia, int diasSemana)
    {
        // Lunes = 0 … domingo = 6
        bool Habil(System.DateTime t) => ((int)t.DayOfWeek + 6) % 7 < diasSemana;

        // Una máquina de 24 horas no conoce el cierre ni la jornada: trabaja sin
        // parar, así que «dentro del horario» es siempre el mismo día.
        bool F24(System.DateTime t) => horasDia >= 24;
        // A 24-hour centre opens at midnight and closes at the next midnight, so Normalizar never
        // pushes it to 08:00 and a block only skips days outside its weekdays.
        System.DateTime Abre(System.DateTime t) => F24(t) ? t.Date : t.Date.AddHours(HoraInicioJornada);
        System.DateTime Cierra(System.DateTime t) => F24(t) ? t.Date.AddDays(1) : t.Date.AddHours(HoraInicioJornada + horasDia);

        // Ubica el instante dentro de un día laboral y dentro del horario.
        System.DateTime Normalizar(System.DateTime t)
        {
            // Every pass either returns or moves at least one day ahead, and with diasSemana of at
            // least 1 a working day comes within seven days, so the 400 cap is never the exit.
            for (var guarda = 0; guarda < 400; guarda++)  // tope de seguridad
            {
                if (!Habil(t)) { t = Abre(t.Date.AddDays(1)); continue; }   // día no laboral ⇒ apertura del día siguiente
                if (t < Abre(t)) return Abre(t);            // antes de la apertura ⇒ a la misma apertura
                if (t >= Cierra(t)) { t = Abre(t.Date.AddDays(1)); continue; }   // después del cierre ⇒ día siguiente a la hora de apertura
                return t;
            }
            return t;   // inalcanzable con diasSemana ≥ 1
        }

        // Clamped after the local helpers are declared, which is fine because they capture these
        // parameters and only run below; a centre saved with 0.2 h runs as 0.5 h, and 9 weekdays
        // become 7.
        horasDia = Math.Clamp(horasDia, 0.5, 24);
        diasSemana = Math.Clamp(diasSemana, 1, 7);

        var ini = Normalizar(desde);
        var t = ini;
        // A zero or negative duration still takes one minute, so every block has an end after its
        // start.
        var quedan = Math.Max(1, minutos);
        for (var guarda = 0; guarda < 2000 && quedan > 0.0001; guarda++)
        {
            t = Normalizar(t);
            // Minutes left before today's close; example: 8 h shift at 15:00 leaves 60, so a
            // 150-minute job uses 60 today and starts the next working day at 08:00 with 90.
            var libres = (Cierra(t) - t).TotalMinutes;
            if (libres >= quedan)
            {
                t = t.AddMinutes(quedan);
                quedan = 0;
            }
            else
            {
                quedan -= libres;
                t = Cierra(t);   // la jornada se acabó: se sigue al próximo día laboral
            }
        }
        // The start returned is the normalised one, not the requested time, so a request at 20:00
        // is shown starting the next working morning.
        return (ini, t);
    }
}
