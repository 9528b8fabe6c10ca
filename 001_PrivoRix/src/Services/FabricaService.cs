using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// El hilo del día a día de la planta: en qué etapa va cada orden de producción (CORTE → SOLDADURA → PINTURA →
/// ARMADO), quién y cuánto tiempo le metió y cuánto le costó a la empresa. Las etapas y las máquinas son una lista
/// editable: nada del flujo está escrito en el código (los ejemplos de abajo son plantillas que cada cliente adapta
/// a su negocio).
/// </summary>
public static class FabricaService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public const string EnCurso = "EN_CURSO", Terminada = "TERMINADA", Saltada = "SALTADA";

    // ── Etapas (lista editable) ───────────────────────────────────────────────────────────────────────────────────

    public sealed record Etapa(long Id, string Nombre, int Orden, string Color, bool Activo,
                               string IconoElegido = "",
                               // Estándar de la etapa: minutos de trabajo y de preparación.
                               double MinEstandar = 0, double MinPreparacion = 0)
    {
        // El ícono: el que se eligió, o uno sugerido por el nombre de la etapa.
        public string Icono => IconosEtapa.De(IconoElegido, Nombre);
    }

    /// <summary>
    /// id breaks ties between stages that share an orden value.
    /// </summary>
    public static List<Etapa> Etapas(SqliteConnection cn, bool soloActivas = true)
        => PrivoRix.Data.Db.Query(cn,
                "SELECT id, nombre, orden, color, activo, IFNULL(icono,'') AS icono, IFNULL(min_estandar,0) AS min_estandar, IFNULL(min_preparacion,0) AS min_preparacion " +
                "FROM fabrica_etapas " + (soloActivas ? "WHERE activo = 1" : "") + " ORDER BY orden, id")
            .Select(r => new Etapa(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "",
                Convert.ToInt32(r["orden"]), Convert.ToString(r["color"]) ?? "#2E86C1", Convert.ToInt64(r["activo"]) == 1,
                Convert.ToString(r["icono"]) ?? "", Convert.ToDouble(r["min_estandar"]), Convert.ToDouble(r["min_preparacion"]))).ToList();

    public static List<Etapa> Etapas(bool soloActivas = true)
    {
        using var cn = PrivoRix.Data.Db.Open();
        return Etapas(cn, soloActivas);
    }

    /// <summary>Crea o edita una etapa. Devuelve null si quedó bien o el motivo si no.</summary>
    public static string? GuardarEtapa(long? id, string nombre, string color, bool activo, string icono = "",
                                       double? minEstandar = null, double? minPreparacion = null)
    {
        // Tiempos negativos no existen: el campo es un texto libre y puede venir cualquier cosa.
        if (minEstandar < 0) return "El tiempo estándar no puede ser negativo.";
        if (minPreparacion < 0) return "El tiempo de preparación no puede ser negativo.";
        // Sanidad: una preparación de más de un día entero es casi seguro un dato mal cargado.
        if (minPreparacion > 1440) return "La preparación pasa de 24 horas: revisa los minutos.";

        // An icon key not in the catalogue is stored as empty, so the icon is suggested from the
        // name instead.
        icono = IconosEtapa.Catalogo.Any(i => i.Clave == icono) ? icono : "";
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 2) return "Escribe el nombre de la etapa.";
        using var cn = PrivoRix.Data.Db.Open();
        // id ?? 0 means a new stage is compared against every existing row. The name check ignores
        // case.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_etapas WHERE lower(nombre) = lower($n) AND id <> $i",
                ("$n", nombre), ("$i", id ?? 0)) > 0)
            return $"Ya existe la etapa «{nombre}».";

        if (id is > 0)
            Db.Execute(cn, @"UPDATE fabrica_etapas SET nombre = $n, color = $c, activo = $a, icono = $ic,
                                    min_estandar = COALESCE($me, min_estandar), min_preparacion = COALESCE($mp, min_preparacion),
                                    updated_at = datetime('now','localtime') WHERE id = $i",
                ("$n", nombre), ("$c", color), ("$a", activo ? 1 : 0), ("$ic", icono),
                ("$me", minEstandar is null ? null : Math.Round(minEstandar.Value, 2)),
                ("$mp", minPreparacion is null ? null : Math.Round(minPreparacion.Value, 2)), ("$i", id));
        else
            Db.Execute(cn, "INSERT INTO fabrica_etapas (nombre, color, activo, icono, min_estandar, min_preparacion, orden) VALUES ($n, $c, $a, $ic, $me, $mp, (SELECT IFNULL(MAX(orden),0) + 10 FROM fabrica_etapas))",
                ("$n", nombre), ("$c", color), ("$a", activo ? 1 : 0), ("$ic", icono),
                ("$me", Math.Round(minEstandar ?? 0, 2)), ("$mp", Math.Round(minPreparacion ?? 0, 2)));
        return null;
    }

    /// <summary>Reordena una etapa para que quede en esa posición (0 = primera). Arrastrar la fila la mueve donde
    /// se suelta — no hace falta pulsar muchas veces las flechas cuando la lista crece.</summary>
    public static void MoverEtapaA(long id, int indice)
    {
        using var cn = PrivoRix.Data.Db.Open();
        var etapas = Etapas(cn, soloActivas: false);
        var yo = etapas.FirstOrDefault(x => x.Id == id);
        if (yo == null) return;
        etapas.Remove(yo);
        // Clamping to Count after the removal lets an out-of-range index mean first or last.
        etapas.Insert(Math.Clamp(indice, 0, etapas.Count), yo);
        using var tran = cn.BeginTransaction();
        // Renumbers as 10, 20, 30 in list order. Rows already at their value are not rewritten.
        for (int i = 0; i < etapas.Count; i++)
            if (etapas[i].Orden != (i + 1) * 10)
                Db.Execute(cn, "UPDATE fabrica_etapas SET orden = $o, updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$o", (i + 1) * 10), ("$i", etapas[i].Id));
        tran.Commit();
    }

    public static void MoverEtapa(long id, int direccion)
    {
        using var cn = PrivoRix.Data.Db.Open();
        var etapas = Etapas(cn, soloActivas: false);
        int i = etapas.FindIndex(e => e.Id == id);
        // Math.Sign means any positive or negative direccion moves exactly one place. Moving past
        // either end does nothing.
        int j = i + Math.Sign(direccion);
        if (i < 0 || j < 0 || j >= etapas.Count) return;
        // Reescribe todo el orden (10, 20, 30…): así no quedan empates y el criterio es claro.
        (etapas[i], etapas[j]) = (etapas[j], etapas[i]);
        using var tran = cn.BeginTransaction();
        for (int k = 0; k < etapas.Count; k++)
            if (etapas[k].Orden != (k + 1) * 10)
                Db.Execute(cn, "UPDATE fabrica_etapas SET orden = $o, updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$o", (k + 1) * 10), ("$i", etapas[k].Id));
        tran.Commit();
    }

    /// <summary>Perfiles de producción por rubro: las etapas por las que pasa cada uno, con su color. Son los
    /// caminos de ejemplo con los que arranca un rubro (cada cliente ajusta el suyo).</summary>
    public static readonly IReadOnlyList<(string Rubro, (string Nombre, string Color)[] Etapas)> Plantillas = new[]
    {
        ("Estructuras metálicas",
         new[] { ("Corte", "#2E86C1"), ("Perforado", "#8E44AD"), ("Soldadura", "#D35400"), ("Pintura", "#C0392B"), ("Armado", "#27AE60") }),
        ("Manufactura general",
         new[] { ("Preparación", "#2E86C1"), ("Fabricación", "#D35400"), ("Control de calidad", "#8E44AD"), ("Embalaje", "#27AE60") }),
        ("Mueblería y carpintería",
         new[] { ("Corte", "#2E86C1"), ("Canteado", "#8E44AD"), ("Armado", "#D35400"), ("Terminación", "#27AE60") }),
        ("Alimentos",
         new[] { ("Mezcla", "#2E86C1"), ("Formado", "#8E44AD"), ("Cocción", "#D35400"), ("Envasado", "#27AE60") }),
        ("Panadería y pastelería",
         new[] { ("Amasado", "#B7950B"), ("Formado", "#8E44AD"), ("Fermentación", "#16A085"), ("Horneado", "#D35400"), ("Envasado", "#27AE60") }),
    };

    // Color que identifica a cada rubro al completar su perfil.
    private static string ColorRubro(string? rubro) => rubro switch
    {
        "Estructuras metálicas" => "#2E86C1",
        "Manufactura general"   => "#5D6D7E",
        "Mueblería y carpintería" => "#8E5A2B",
        "Alimentos"             => "#27AE60",
        "Panadería y pastelería" => "#D35400",
        _ => "#2E86C1",
    };

    /// <summary>Agrega al camino las etapas de un rubro que todavía no estén (no pisa las que el cliente arme). Devuelve cuántas entraron.</summary>
    public static int AplicarPlantilla(string? rubro)
    {
        int n = AgregarEtapasPlantilla(rubro);
        // Si el sistema tiene una industria activa, además de las etapas completa el perfil del fabricante.
        if (Session.IndustriaActiva()) CompletarPerfil(rubro);
        return n;
    }

    /// <summary>Completa el perfil de fabricación según el rubro (sin pisar nada de la propia empresa).</summary>
    public static void CompletarPerfil(string? rubro)
    {
        var pl = Plantillas.FirstOrDefault(x => x.Rubro == rubro);
        // When the rubro matches no template, the default tuple has a null Etapas array, so the
        // method returns without changes.
        if (pl.Etapas == null) return;
        AgregarEtapasPlantilla(rubro);                                       // por las dudas (idempotente)
        using var cn = PrivoRix.Data.Db.Open();
        using var tran = cn.BeginTransaction();
        // rubro is non-null here because it matched a template entry.
        PerfilesFabricaService.CompletarPlantilla(cn, rubro!, pl.Etapas, ColorRubro(rubro));
        tran.Commit();
    }

    private static int AgregarEtapasPlantilla(string? rubro)
    {
        var pl = Plantillas.FirstOrDefault(x => x.Rubro == rubro);
        if (pl.Etapas == null) return 0;
        using var cn = PrivoRix.Data.Db.Open();
        int n = 0;
        foreach (var (nombre, color) in pl.Etapas)
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_etapas WHERE lower(nombre) = lower($n)", ("$n", nombre)) <= 0)
            {
                // Template stages are added at the end and matched by name ignoring case, so a
                // repeated call adds nothing.
                Db.Execute(cn, "INSERT INTO fabrica_etapas (nombre, color, activo, icono, orden) VALUES ($n, $c, 1, $ic, (SELECT IFNULL(MAX(orden),0) + 10 FROM fabrica_etapas))",
                    ("$n", nombre), ("$c", color), ("$ic", IconosEtapa.Sugerir(nombre)));
                n++;
            }
        return n;
    }

    /// <summary>Elimina una etapa solo si nunca se usó en una orden; si ya se usó queda inactiva.</summary>
    public static string? EliminarEtapa(long id)
    {
        using var cn = PrivoRix.Data.Db.Open();
        // A stage counts as used if it appears in progress rows or in time rows.
        if (Db.Scalar<long>(cn, "SELECT (SELECT COUNT(*) FROM fabrica_avance WHERE etapa_id = $e) + (SELECT COUNT(*) FROM fabrica_tiempos WHERE etapa_id = $e)",
                ("$e", id)) > 0)
            return "Esa etapa ya se usó en órdenes: no se elimina; desactívala (desmarca «Activa»).";
        // Limpia lo que conviene no dejar colgado de la etapa.
        Db.Execute(cn, "DELETE FROM fabrica_estandar WHERE etapa_id = $e", ("$e", id));        // estándar de tiempos de la etapa
        Db.Execute(cn, "DELETE FROM fabrica_habilidades WHERE etapa_id = $e", ("$e", id));     // capacitación: qué se necesita para esta etapa
        Db.Execute(cn, "DELETE FROM fabrica_smed_pasos WHERE etapa_id = $e", ("$e", id));      // pasos de cambio de esta etapa
        // El AMFE no se borra: se desprende de la etapa para no dejarlo apuntando a una etapa que ya no existe.
        Db.Execute(cn, "UPDATE fabrica_amfe SET etapa_id = NULL WHERE etapa_id = $e", ("$e", id));
        // Los documentos se desprenden y quedan como generales, para no perder nada de lo archivado.
        Db.Execute(cn, "UPDATE fabrica_documentos SET etapa_id = NULL WHERE etapa_id = $e", ("$e", id));
        Db.Execute(cn, "DELETE FROM fabrica_herramental_productos WHERE etapa_id = $e", ("$e", id));
        Db.Execute(cn, "DELETE FROM fabrica_haccp_peligros WHERE etapa_id = $e", ("$e", id));  // peligros de la receta (HACCP)
        // The stage row is deleted last, after its dependent rows are cleared or detached.
        Db.Execute(cn, "DELETE FROM fabrica_etapas WHERE id = $e", ("$e", id));
        return null;
    }

    // ── Operarios (lista editable) ────────────────────────────────────────────────────────────────────────────────

    public sealed record Operario(long Id, string Nombre, double CostoHora, bool Activo);

    public static List<Operario> Operarios(SqliteConnection cn, bool soloActivos = true)
        => PrivoRix.Data.Db.Query(cn, "SELECT o.id, o.nombre, o.costo_hora, o.activo FROM fabrica_operarios o LEFT JOIN personal p ON p.id = o.personal_id\n                        " +
            (soloActivos ? "WHERE o.activo = 1 AND (o.personal_id IS NULL OR p.id IS NULL OR (IFNULL(p.planta,0) = 1 AND p.activo = 1))" : "") + " ORDER BY o.nombre")
            .Select(r => new Operario(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "",
                Convert.ToDouble(r["costo_hora"]), Convert.ToInt64(r["activo"]) == 1)).ToList();

    public static List<Operario> Operarios(bool soloActivos = true)
    {
        using var cn = PrivoRix.Data.Db.Open();
        return Operarios(cn, soloActivos);
    }

    /// <summary>Crea o edita un operario (su costo por hora arma el costo de mano de obra). Null si quedó bien.</summary>
    public static string? GuardarOperario(long? id, string nombre, double costoHora, bool activo)
    {
        nombre = (nombre ?? "").Trim();
        if (nombre.Length < 2) return "Escribe el nombre del operario.";
        // Zero is allowed, and is stored rounded to 2 decimals.
        if (costoHora < 0) return "El costo por hora no puede ser negativo.";
        using var cn = PrivoRix.Data.Db.Open();
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_operarios WHERE lower(nombre) = lower($n) AND id <> $i",
                ("$n", nombre), ("$i", id ?? 0)) > 0)
            return $"Ya existe el operario «{nombre}».";
        if (id is > 0)
            Db.Execute(cn, "UPDATE fabrica_operarios SET nombre = $n, costo_hora = $c, activo = $a, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$n", nombre), ("$c", Math.Round(costoHora, 2)), ("$a", activo ? 1 : 0), ("$i", id));
        else
            Db.Execute(cn, "INSERT INTO fabrica_operarios (nombre, costo_hora, activo) VALUES ($n, $c, $a)",
                ("$n", nombre), ("$c", Math.Round(costoHora, 2)), ("$a", activo ? 1 : 0));
        return null;
    }

    /// <summary>Elimina un operario solo si nunca anotó tiempos; si ya los anotó queda inactivo.</summary>
    public static string? EliminarOperario(long id)
    {
        using var cn = PrivoRix.Data.Db.Open();
        // Operators with logged time are refused here and can only be deactivated.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_tiempos WHERE operario_id = $o", ("$o", id)) > 0)
            return "Ese operario tiene horas registradas: no se elimina; desactívalo (desmarca «Activo»).";
        // se limpia su libreta de qué sabe hacer al borrarlo (no dejar FK colgados)
        Db.Execute(cn, "DELETE FROM fabrica_habilidades WHERE operario_id = $o", ("$o", id));
        // y sus faltas/licencias
        Db.Execute(cn, "DELETE FROM fabrica_asistencia WHERE operario_id = $o", ("$o", id));
        Db.Execute(cn, "DELETE FROM fabrica_operarios WHERE id = $o", ("$o", id));
        return null;
    }

    /// <summary>Trae al menú de operarios a todo el personal activo marcado como de planta que todavía no esté
    /// (por 'personal_id', o por el mismo nombre si la ficha es de antes) — los ya precargados no se duplican.
    /// Devuelve cuántos se incorporaron.</summary>
    public static int ImportarDesdePersonal()
    {
        using var cn = PrivoRix.Data.Db.Open();
        int n = 0;
        foreach (var r in Db.Query(cn, "SELECT id, TRIM(nombres || ' ' || IFNULL(apellidos,'')) AS nombre FROM personal WHERE activo = 1 AND IFNULL(planta,0) = 1 ORDER BY nombres"))
        {
            string nom = (Convert.ToString(r["nombre"]) ?? "").Trim();
            long pid = Convert.ToInt64(r["id"]);
            // Staff with a name shorter than 2 characters are skipped.
            if (nom.Length < 2) continue;
            // una ficha con el mismo vínculo, o sin vínculo y con el mismo nombre, ya cuenta como existente
            bool existia = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_operarios WHERE personal_id = $p OR (personal_id IS NULL AND lower(nombre) = lower($n))",
                ("$p", pid), ("$n", nom)) > 0;
            // The sync runs for existing matches too, so their link and name are refreshed. Only
            // new ones are counted.
            PersonalPlanta.SincronizarOperario(cn, pid, nom, true, true);
            if (!existia) n++;
        }
        return n;
    }

    // ── Tablero de producción ─────────────────────────────────────────────────────────────────────────────────────

    /// <summary>Quién está trabajando ahora una orden: su reloj abierto, el operario y desde cuándo.</summary>
    public sealed record Trabajando(long TiempoId, long OperarioId, string Operario, DateTime Desde);

    /// <summary>Una orden abierta vista desde la planta: qué es, para cuándo, en qué etapa del camino va, quiénes la
    /// están trabajando ahora, cuánto lleva de mano de obra y en qué camino anda (Camino = ids de etapa en orden;
    /// Productos = qué llevaba).</summary>
    public sealed record Tarjeta(long OrdenId, long Numero, DateTime Fecha, string Hora, string Cliente, string Resumen,
                                 long? EtapaId, string EtapaEstado, IReadOnlyList<Trabajando> Trabajando,
                                 double Minutos, int EtapasHechas, int EtapasTotal)
    {
        public IReadOnlyList<long> Camino { get; init; } = Array.Empty<long>();
        public IReadOnlyList<(long ProductoId, string Nombre)> Productos { get; init; } = Array.Empty<(long ProductoId, string Nombre)>();
        // El perfil de la orden.
        public long? PerfilId { get; init; }
        public string Perfil { get; init; } = "";

        public bool Lista => EtapaId == null;
        public bool EtapaEnCurso => EtapaEstado == EnCurso;
    }

    /// <summary>Estado del tablero entre dos fechas: por orden, dónde está parada y cuánto tiempo se le metió.
    /// <para><c>conAtrasadas</c> = trae también lo que quedó de días anteriores (para que no se pierda nada).</para></summary>
    public static List<Tarjeta> Tablero(DateTime desde, DateTime hasta, bool conAtrasadas, DateTime? ahora = null)
    {
        using var _cache = CacheCalculo.Abrir();
        // One reference time for every card, so open clocks on different orders are measured
        // against the same instant.
        var ahora_ = ahora ?? DateTime.Now;
        using var cn = PrivoRix.Data.Db.Open();
        var etapas = Etapas(cn);
        var ordenes = Db.Query(cn, @"
            SELECT o.id, o.numero, substr(o.fecha,1,10) AS fecha, IFNULL(o.hora_entrega,'') AS hora,
                   IFNULL(c.razon_social,'') AS cliente,
                   (SELECT GROUP_CONCAT(p.nombre || ' ' || printf('%g', d.cantidad_pedida), ' · ')
                      FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id WHERE d.orden_id = o.id) AS resumen
              FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id
             WHERE IFNULL(o.borrado,0) = 0 AND o.estado = 'PENDIENTE'
               AND substr(o.fecha,1,10) <= $h AND (substr(o.fecha,1,10) >= $d OR $atr = 1)
             ORDER BY substr(o.fecha,1,10), IFNULL(o.hora_entrega,'') = '', o.hora_entrega, o.numero
             LIMIT 300",
            ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)), ("$atr", conAtrasadas ? 1 : 0));

        var tarjetas = new List<Tarjeta>();
        foreach (var o in ordenes)
        {
            long ordenId = Convert.ToInt64(o["id"]);
            // El avance de la orden en cada etapa: una consulta por orden (nunca un 'IN' enorme).
            var avance = Db.Query(cn, "SELECT etapa_id, estado FROM fabrica_avance WHERE orden_id = $o", ("$o", ordenId))
                .GroupBy(r => Convert.ToInt64(r["etapa_id"]))
                .ToDictionary(g => g.Key, g => Convert.ToString(g.First()["estado"]) ?? "");
            // La etapa en la que está parada = la primera del camino de su perfil que no esté terminada ni saltada;
            // si todas quedaron hechas, la orden queda lista para entregar.
            var perfilOrden = PerfilesFabricaService.DeOrden(cn, ordenId);
            var recorrido = PerfilesFabricaService.EtapasDeOrden(cn, ordenId, etapas);
            var camino = recorrido
                .FirstOrDefault(e => !avance.TryGetValue(e.Id, out var st) || st == EnCurso);
            var trab = Db.Query(cn, @"SELECT t.id, t.operario_id, op.nombre, t.inicio FROM fabrica_tiempos t
                                              JOIN fabrica_operarios op ON op.id = t.operario_id
                                             WHERE t.orden_id = $o AND t.fin IS NULL ORDER BY t.inicio", ("$o", ordenId))
                .Select(r => new Trabajando(Convert.ToInt64(r["id"]), Convert.ToInt64(r["operario_id"]),
                    Convert.ToString(r["nombre"]) ?? "", LeerTs(r["inicio"]))).ToList();
            double minutos = MinutosOrden(cn, ordenId, ahora_);
            var fecha = DateTime.ParseExact(Convert.ToString(o["fecha"])!, "yyyy-MM-dd", Inv);
            var cliente = Convert.ToString(o["cliente"]); cliente = string.IsNullOrEmpty(cliente) ? "Local (stock propio)" : cliente;
            // Los productos de ESTA orden: el tablero los usa para mostrar solo las líneas que pasan por la etapa elegida.
            var productosOrden = Db.Query(cn, "SELECT DISTINCT d.producto_id, p.nombre FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id WHERE d.orden_id = $o", ("$o", ordenId))
                .Select(r => (ProductoId: Convert.ToInt64(r["producto_id"]), Nombre: Convert.ToString(r["nombre"]) ?? ""))
                .ToList();
            tarjetas.Add(new Tarjeta(ordenId, Convert.ToInt64(o["numero"]), fecha, Convert.ToString(o["hora"]) ?? "", cliente,
                Convert.ToString(o["resumen"]) ?? "", camino?.Id, camino != null && avance.TryGetValue(camino.Id, out var est) ? est : "", trab,
                minutos, recorrido.Count(e => avance.TryGetValue(e.Id, out var s) && s != EnCurso), recorrido.Count)
            { Camino = recorrido.Select(e => e.Id).ToList(), PerfilId = perfilOrden.PerfilId, Perfil = perfilOrden.Nombre, Productos = productosOrden });
        }
        return tarjetas;
    }

    private static double MinutosOrden(SqliteConnection cn, long ordenId, DateTime ahora)
        => Db.Query(cn, "SELECT inicio, fin, minutos FROM fabrica_tiempos WHERE orden_id = $o", ("$o", ordenId))
            .Sum(r => r["fin"] == null ? Math.Max(0, (ahora - LeerTs(r["inicio"])).TotalMinutes) : Convert.ToDouble(r["minutos"]));

    // ── Avance (quién está trabajando dónde) ──────────────────────────────────────────────────────────────────────

    private static string ClaveAvance(SqliteConnection cn, long ordenId, long etapaId)
        => $"{Db.Scalar<string>(cn, "SELECT uuid FROM produccion_ordenes WHERE id = $i", ("$i", ordenId)) ?? ordenId.ToString(Inv)}:{Db.Scalar<string>(cn, "SELECT uuid FROM fabrica_etapas WHERE id = $i", ("$i", etapaId)) ?? etapaId.ToString(Inv)}";

    private static string? ValidarOrden(SqliteConnection cn, long ordenId, long etapaId)
    {
        var o = Db.Query(cn, "SELECT numero, estado FROM produccion_ordenes WHERE id = $i AND IFNULL(borrado,0) = 0", ("$i", ordenId)).FirstOrDefault();
        if (o == null) return "La orden no existe.";
        if (Convert.ToString(o["estado"]) != "PENDIENTE") return $"La orden N° {o["numero"]} ya no está en producción ({Convert.ToString(o["estado"])?.ToLowerInvariant()}).";
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) == 0) return "La etapa no existe.";
        return null;
    }

    /// <summary>
    /// where is inserted as raw SQL text, so callers must pass a fixed fragment with $parameters.
    /// Minutes are rounded to 0.1 and clamped at 0.
    /// </summary>
    private static int CerrarRelojes(SqliteConnection cn, string where, DateTime ahora, params (string, object?)[] p)
    {
        var filas = Db.Query(cn, "SELECT id, inicio FROM fabrica_tiempos WHERE fin IS NULL AND " + where, p);
        foreach (var f in filas)
        {
            double min = Math.Round(Math.Max(0, (ahora - LeerTs(f["inicio"])).TotalMinutes), 1);
            Db.Execute(cn, "UPDATE fabrica_tiempos SET fin = $f, minutos = $m, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$f", Ts(ahora)), ("$m", min), ("$i", f["id"]));
        }
        return filas.Count;
    }

    /// <summary>Empieza (o retoma) a trabajar una etapa: marca el avance en curso y abre un reloj por persona — si
    /// alguien estaba anotado en otra orden, ese reloj se cierra solo (nadie está en dos tareas a la vez).
    /// Avisa si alguien todavía no sabía hacer esta etapa.</summary>
    public static (string? Error, List<string> Avisos) Empezar(long ordenId, long etapaId, IReadOnlyCollection<long> operarios,
                                                               DateTime? ahora = null)
    {
        var (error, avisos) = EmpezarSinAnotar(ordenId, etapaId, operarios, ahora);
        // The log entry is written only when the start succeeded. Its detail says how many people
        // were listed, including duplicates or unknown ids.
        if (error == null) AnotarEnBitacora("Empezó una etapa", ordenId, etapaId, operarios.Count == 1 ? "1 persona" : $"{operarios.Count} personas", ahora);
        return (error, avisos);
    }

    /// <summary>Una línea más en la bitácora de la planta (el Encargado la lee sin entrar a cada pantalla).</summary>
    internal static void AnotarEnBitacora(string accion, long ordenId, long etapaId, string detalle, DateTime? cuando = null)
    {
        // Called before the try, so the tablet is notified even if writing the log fails.
        TabletPlanta.HuboCambio();
        try
        {
            using var cn = PrivoRix.Data.Db.Open();
            long num = Db.Scalar<long>(cn, "SELECT numero FROM produccion_ordenes WHERE id = $o", ("$o", ordenId));
            string etapa = Db.Scalar<string>(cn, "SELECT nombre FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) ?? "";
            BitacoraPlanta.Anotar(accion, "Orden", $"N° {num}", etapa + (detalle.Length > 0 ? " · " + detalle : ""), null, cuando);
        }
        catch (Exception ex) { Bitacora.Escribir("Bitácora de la planta", ex); }
    }

    private static (string? Error, List<string> Avisos) EmpezarSinAnotar(long ordenId, long etapaId, IReadOnlyCollection<long> operarios,
                                                               DateTime? ahora = null)
    {
        var t = ahora ?? DateTime.Now;
        var avisos = new List<string>();
        // An empty team is rejected before touching the database.
        if (operarios.Count == 0) return ("Elige quién trabaja en esta etapa.", avisos);
        using var cn = PrivoRix.Data.Db.Open();
        if (ValidarOrden(cn, ordenId, etapaId) is { } err) return (err, avisos);

        // Capacitación: ¿alguien de la lista todavía no sabe hacer esta etapa? Es un aviso, no un bloqueo: la tarea
        // se anota igual (el reloj tiene que correr).
        if (Session.IndustriaActiva())
        {
            var (hayError, lleva) = HabilidadesService.Revisar(cn, etapaId, operarios, t);
            // Revisar can block the start outright. Its other findings are only warnings.
            if (hayError != null) return (hayError, avisos);
            avisos.AddRange(lleva);
        }

        // Progress and clocks are written in one transaction, so the stage is never left EN_CURSO
        // with only part of the team clocked in.
        using var tran = cn.BeginTransaction();
        // The progress key is the order uuid and the stage uuid joined by ':'. Each side falls
        // back to its numeric id when there is no uuid. Each order/stage pair therefore has one
        // row.
        string clave = ClaveAvance(cn, ordenId, etapaId);
        var ya = Db.Query(cn, "SELECT id, estado FROM fabrica_avance WHERE clave = $c", ("$c", clave)).FirstOrDefault();
        if (ya == null) Db.Execute(cn, "INSERT INTO fabrica_avance (clave, orden_id, etapa_id, estado, inicio, usuario_id) VALUES ($c, $o, $e, 'EN_CURSO', $t, $u)",
            ("$c", clave), ("$o", ordenId), ("$e", etapaId), ("$t", Ts(t)), ("$u", Session.UserId > 0 ? Session.UserId : null));
        else if (Convert.ToString(ya["estado"]) != EnCurso)
            Db.Execute(cn, "UPDATE fabrica_avance SET estado = 'EN_CURSO', fin = NULL, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", ya["id"]));

        // Distinct means a repeated id in the list opens only one clock. Unknown operator ids are
        // skipped silently.
        foreach (long opId in operarios.Distinct())
        {
            var op = Db.Query(cn, "SELECT nombre, costo_hora FROM fabrica_operarios WHERE id = $i", ("$i", opId)).FirstOrDefault();
            if (op == null) continue;
            // Someone already timing this exact order and stage is left as is, so no second clock
            // opens for them.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_tiempos WHERE operario_id = $p AND orden_id = $o AND etapa_id = $e AND fin IS NULL",
                    ("$p", opId), ("$o", ordenId), ("$e", etapaId)) > 0) continue;        // ya lo está anotando en esta misma tarea
            var otro = Db.Query(cn, @"SELECT po.numero, e.nombre FROM fabrica_tiempos t JOIN produccion_ordenes po ON po.id = t.orden_id
                                       JOIN fabrica_etapas e ON e.id = t.etapa_id WHERE t.operario_id = $p AND t.fin IS NULL LIMIT 1",
                ("$p", opId)).FirstOrDefault();
            // This closes every open clock of the operator, on any order or stage, so nobody is on
            // two tasks at once. The warning is only added when another open clock was found.
            if (otro != null && CerrarRelojes(cn, "operario_id = $p", t, ("$p", opId)) > 0)
                avisos.Add($"{op["nombre"]} estaba en la orden N° {otro["numero"]} ({otro["nombre"]}): ese tiempo quedó cerrado.");
            Db.Execute(cn, "INSERT INTO fabrica_tiempos (orden_id, etapa_id, operario_id, inicio, costo_hora, usuario_id) VALUES ($o, $e, $p, $t, $c, $u)",
                ("$o", ordenId), ("$e", etapaId), ("$p", opId), ("$t", Ts(t)), ("$c", Convert.ToDouble(op["costo_hora"])), ("$u", Session.UserId > 0 ? Session.UserId : null));
        }
        tran.Commit();

        // Herramental: en cuanto se empieza la etapa, avisar lo que corresponda a la herramienta/máquina que usa.
        if (Session.IndustriaActiva())
        {
            // Runs after the commit. A failure here is only logged, and the stage stays started.
            try { avisos.AddRange(HerramentalesService.AlEmpezar(cn, ordenId, etapaId, clave)); }
            catch (Exception ex) { Bitacora.Escribir("Herramental al empezar", ex); }
        }
        return (null, avisos);
    }

    /// <summary>Pausa la etapa de la orden: cierra el reloj de todos los que estaban.</summary>
    public static string? Pausar(long ordenId, long etapaId, DateTime? ahora = null)
    {
        using var cn = PrivoRix.Data.Db.Open();
        // Returns an error text when no open clock was found for that order and stage.
        return CerrarRelojes(cn, "orden_id = $o AND etapa_id = $e", ahora ?? DateTime.Now, ("$o", ordenId), ("$e", etapaId)) == 0
            ? "No había nadie trabajando en esta etapa." : null;
    }

    /// <summary>Marca la etapa EN_CURSO de la orden sin abrir ningún reloj: sirve para mover la orden de etapa
    /// antes de anotar a cada operario.</summary>
    public static string? PonerEnCurso(SqliteConnection cn, long ordenId, long etapaId, DateTime ahora)
    {
        if (ValidarOrden(cn, ordenId, etapaId) is { } err) return err;
        // Uses the same key and the same insert-or-reopen rule as EmpezarSinAnotar, but opens no
        // clock.
        string clave = ClaveAvance(cn, ordenId, etapaId);
        var ya = Db.Query(cn, "SELECT id, estado FROM fabrica_avance WHERE clave = $c", ("$c", clave)).FirstOrDefault();
        if (ya == null) Db.Execute(cn, "INSERT INTO fabrica_avance (clave, orden_id, etapa_id, estado, inicio, usuario_id) VALUES ($c, $o, $e, 'EN_CURSO', $t, $u)",
            ("$c", clave), ("$o", ordenId), ("$e", etapaId), ("$t", Ts(ahora)), ("$u", Session.UserId > 0 ? Session.UserId : null));
        else if (Convert.ToString(ya["estado"]) != EnCurso)
            Db.Execute(cn, "UPDATE fabrica_avance SET estado = 'EN_CURSO', fin = NULL, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", ya["id"]));
        return null;
    }

    /// <summary>Termina la etapa para la orden (queda «Hecha»): cierra los relojes que queden abiertos y la marca
    /// terminada o saltada. El paso a la siguiente etapa se hace aparte (<see cref="Empezar"/> sobre la próxima).</summary>
    public static string? TerminarEtapa(long ordenId, long etapaId, bool saltar = false, DateTime? ahora = null)
    {
        var err = TerminarEtapaSinAnotar(ordenId, etapaId, saltar, ahora);
        if (err == null) AnotarEnBitacora(saltar ? "Saltó una etapa" : "Terminó una etapa", ordenId, etapaId, "", ahora);
        return err;
    }

    private static string? TerminarEtapaSinAnotar(long ordenId, long etapaId, bool saltar, DateTime? ahora)
    {
        var t = ahora ?? DateTime.Now;
        using var cn = PrivoRix.Data.Db.Open();
        if (ValidarOrden(cn, ordenId, etapaId) is { } err) return err;
        using var tran = cn.BeginTransaction();
        // Open clocks are closed before the state changes, so a finished stage does not keep
        // accumulating time.
        CerrarRelojes(cn, "orden_id = $o AND etapa_id = $e", t, ("$o", ordenId), ("$e", etapaId));
        string clave = ClaveAvance(cn, ordenId, etapaId), nuevo = saltar ? Saltada : Terminada;
        // A stage finished or skipped without ever being started gets a row with inicio equal to
        // fin.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_avance WHERE clave = $c", ("$c", clave)) == 0)
            Db.Execute(cn, "INSERT INTO fabrica_avance (clave, orden_id, etapa_id, estado, inicio, fin, usuario_id) VALUES ($c, $o, $e, $s, $t, $t, $u)",
                ("$c", clave), ("$o", ordenId), ("$e", etapaId), ("$s", nuevo), ("$t", Ts(t)), ("$u", Session.UserId > 0 ? Session.UserId : null));
        else
            Db.Execute(cn, "UPDATE fabrica_avance SET estado = $s, fin = $t, updated_at = datetime('now','localtime') WHERE clave = $c",
                ("$s", nuevo), ("$t", Ts(t)), ("$c", clave));
        tran.Commit();
        return null;
    }

    /// <summary>Reabre una etapa terminada (queda «En curso» sobre la misma orden, sin retomar los relojes cerrados).</summary>
    public static string? ReabrirEtapa(long ordenId, long etapaId)
    {
        using var cn = PrivoRix.Data.Db.Open();
        if (ValidarOrden(cn, ordenId, etapaId) is { } err) return err;
        // Only updates an existing progress row. If the stage never had one, nothing changes and
        // the method still returns null.
        Db.Execute(cn, "UPDATE fabrica_avance SET estado = 'EN_CURSO', fin = NULL, updated_at = datetime('now','localtime') WHERE clave = $c",
            ("$c", ClaveAvance(cn, ordenId, etapaId)));
        return null;
    }

    /// <summary>Mueve la orden a otra etapa de su camino: hacia adelante, lo que queda del camino hasta esa etapa
    /// se marca hecho (o saltado); hacia atrás, se pausa la etapa actual y se reabre la de destino.
    /// <para><paramref name="destinoEtapaId"/> = 0 la da por terminada del todo. Devuelve las etapas marcadas y, si
    /// falló algo, por qué.</para></summary>
    public static (List<string> Saltadas, string? Error) MoverOrdenA(long ordenId, long destinoEtapaId, bool saltar = false, DateTime? ahora = null)
    {
        List<Etapa> camino;
        using (var cn = PrivoRix.Data.Db.Open())
            camino = PerfilesFabricaService.EtapasDeOrden(cn, ordenId, Etapas(cn));
        // The current stage comes from the same card the board builds. The very wide date range
        // plus conAtrasadas makes any PENDIENTE order qualify, but only within the board's 300-row
        // limit.
        var tarjeta = Tablero(new DateTime(2000, 1, 1), new DateTime(2100, 1, 1), true, ahora).FirstOrDefault(x => x.OrdenId == ordenId);
        if (tarjeta == null) return (new(), "La orden ya no está en producción.");
        // del is the index of the current stage, or camino.Count when every stage is done. al is
        // the destination index; 0 as destination means past the last stage.
        int del = tarjeta.EtapaId is { } e ? camino.FindIndex(x => x.Id == e) : camino.Count,
            al = destinoEtapaId == 0 ? camino.Count : camino.FindIndex(x => x.Id == destinoEtapaId);
        if (al < 0) return (new(), "Esta orden no pasa por esa etapa (no está en el camino de su perfil).");
        var s = new List<string>();
        // Same index means the order is already there.
        if (al == del) return (s, null);                    // ya está ahí: no se hace nada
        if (al > del)                                       // se la lleva adelante: lo de antes queda hecho
        {
            // Moving forward marks each stage from the current one up to, but not including, the
            // destination. It stops at the first error, and s holds only the stages already
            // marked.
            for (int i = del; i < al; i++)
            {
                if (TerminarEtapa(ordenId, camino[i].Id, saltar: saltar, ahora: ahora) is { } e1) return (s, e1);
                s.Add(camino[i].Nombre);
            }
            return (s, null);
        }
        // Moving back pauses the current stage and reopens the destination. Stages in between keep
        // whatever state they had.
        if (tarjeta.EtapaId is { } en) Pausar(ordenId, en, ahora);           // paró lo que estaba haciendo
        if (ReabrirEtapa(ordenId, camino[al].Id) is { } e2) return (s, e2);
        s.Add(camino[al].Nombre);
        return (s, null);
    }

    // ── Detalle de una orden ──────────────────────────────────────────────────────────────────────────────────────

    /// <summary>Ficha de una orden para el panel del tablero: qué lleva, quiénes tocaron cada etapa y cuánto
    /// se le fue en cada una.</summary>
    public sealed record DetalleOrden(long OrdenId, long Numero, DateTime Fecha, string Hora, string Cliente,
                                      string Observaciones,
                                      IReadOnlyList<LineaDeOrden> Lineas, IReadOnlyList<EtapaDeOrden> Etapas,
                                      double Minutos);

    public sealed record LineaDeOrden(string Producto, double Cantidad, string Unidad);

    public sealed record EtapaDeOrden(long EtapaId, string Nombre, string Color, string Icono, string Estado,
                                      double Minutos, IReadOnlyList<string> Quienes);

    /// <summary>Todo lo que hay que saber de una orden para el panel: qué pide (líneas y cantidades), cada etapa
    /// de su camino — con los minutos que se le metieron (los relojes abiertos cuentan hasta ahora) y
    /// quiénes — y el total. Devuelve null si la orden no existe.</summary>
    public static DetalleOrden? Detalle(long ordenId, DateTime? ahora = null)
    {
        var t = ahora ?? DateTime.Now;
        using var cn = PrivoRix.Data.Db.Open();
        var o = Db.Query(cn, @"SELECT o.numero, substr(o.fecha,1,10) AS fecha, IFNULL(o.hora_entrega,'') AS hora, IFNULL(o.observaciones,'') AS obs,
                                      IFNULL(c.razon_social,'') AS cliente
                                 FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id WHERE o.id = $i", ("$i", ordenId)).FirstOrDefault();
        // Unlike the board, the detail loads deleted or non-pending orders too; only a missing id
        // returns null.
        if (o == null) return null;
        var lineas = Db.Query(cn, @"SELECT p.nombre, d.cantidad_pedida, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                      FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id LEFT JOIN unidades u ON u.id = p.unidad_id
                                     WHERE d.orden_id = $o ORDER BY d.id", ("$o", ordenId))
            .Select(r => new LineaDeOrden(Convert.ToString(r["nombre"]) ?? "", Convert.ToDouble(r["cantidad_pedida"]), Convert.ToString(r["unidad"]) ?? "")).ToList();
        // Avance por etapa de esta orden.
        var avance = Db.Query(cn, "SELECT etapa_id, estado FROM fabrica_avance WHERE orden_id = $o", ("$o", ordenId))
            .GroupBy(r => Convert.ToInt64(r["etapa_id"]))
            .ToDictionary(g => g.Key, g => Convert.ToString(g.First()["estado"]) ?? "");
        var tiempos = Db.Query(cn, @"SELECT t.etapa_id, op.nombre, t.inicio, t.fin, t.minutos FROM fabrica_tiempos t
                                      JOIN fabrica_operarios op ON op.id = t.operario_id WHERE t.orden_id = $o", ("$o", ordenId));
        var etapas = new List<EtapaDeOrden>();
        foreach (var e in PerfilesFabricaService.EtapasDeOrden(cn, ordenId, Etapas(cn)))   // el camino de su perfil
        {
            var de = tiempos.Where(r => Convert.ToInt64(r["etapa_id"]) == e.Id).ToList();
            // Same rule as MinutosOrden: open clocks count until t.
            double min = de.Sum(r => r["fin"] == null ? Math.Max(0, (t - LeerTs(r["inicio"])).TotalMinutes) : Convert.ToDouble(r["minutos"]));
            // Names are de-duplicated. Someone who is still clocked in appears with a
            // "(trabajando)" mark next to their closed entries.
            var quienes = de.Select(r => Convert.ToString(r["nombre"]) + (r["fin"] == null ? " (trabajando)" : "")).Distinct().ToList();
            etapas.Add(new EtapaDeOrden(e.Id, e.Nombre, e.Color, e.Icono, avance.TryGetValue(e.Id, out var est) ? est : "", min, quienes));
        }
        string? cliente = Convert.ToString(o["cliente"]); cliente = string.IsNullOrEmpty(cliente) ? "Local (stock propio)" : cliente;
        return new DetalleOrden(ordenId, Convert.ToInt64(o["numero"]), DateTime.ParseExact(Convert.ToString(o["fecha"])!, "yyyy-MM-dd", Inv),
            Convert.ToString(o["hora"]) ?? "", cliente!, Convert.ToString(o["obs"]) ?? "", lineas, etapas, etapas.Sum(x => x.Minutos));
    }

    /// <summary>Cierra todos los relojes abiertos de una orden (no pueden quedar subiendo solos después).
    /// No toca el avance de etapas.</summary>
    public static void CerrarRelojesDeOrden(long ordenId, DateTime? ahora = null)
    {
        // Errors are logged, not thrown, so callers can always call this.
        try { using var cn = PrivoRix.Data.Db.Open(); CerrarRelojes(cn, "orden_id = $o", ahora ?? DateTime.Now, ("$o", ordenId)); }
        catch (Exception ex) { Bitacora.Escribir("FabricaService.CerrarRelojesDeOrden", ex); }
    }

    // ── Registro manual de horas ──────────────────────────────────────────────────────────────────────────────────

    /// <summary>Carga horas a mano (el operario se olvidó del reloj, o el tiempo es estimado): suma una entrada
    /// cerrada de <paramref name="minutos"/> que <b>termina</b> en la fecha indicada.</summary>
    public static string? AgregarTiempo(long ordenId, long etapaId, long operarioId, double minutos, DateTime fecha)
    {
        // Manual entries must be between 0 (exclusive) and 1440 minutes, one full day.
        if (minutos <= 0) return "Indica los minutos (más de 0).";
        if (minutos > 1440) return "Son más de 24 horas: revisa el tiempo.";
        using var cn = PrivoRix.Data.Db.Open();
        var op = Db.Query(cn, "SELECT costo_hora FROM fabrica_operarios WHERE id = $i", ("$i", operarioId)).FirstOrDefault();
        if (op == null) return "Elige el operario.";
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_etapas WHERE id = $e", ("$e", etapaId)) == 0) return "Elige la etapa.";
        var fin = fecha;
        // Start is the end time minus the minutes. Example: 90 minutes ending at 12:00 starts at
        // 10:30. The operator's current hourly cost is copied into the row.
        Db.Execute(cn, "INSERT INTO fabrica_tiempos (orden_id, etapa_id, operario_id, inicio, fin, minutos, costo_hora, usuario_id) VALUES ($o, $e, $p, $i, $f, $m, $c, $u)",
            ("$o", ordenId), ("$e", etapaId), ("$p", operarioId), ("$i", Ts(fin.AddMinutes(-minutos))), ("$f", Ts(fin)),
            ("$m", Math.Round(minutos, 1)), ("$c", Convert.ToDouble(op["costo_hora"])), ("$u", Session.UserId > 0 ? Session.UserId : null));
        return null;
    }

    public static string? EditarTiempo(long tiempoId, double minutos)
    {
        // Accepts any value above 0 up to 1440; the message's lower bound of 1 is not enforced.
        if (minutos <= 0 || minutos > 1440) return "Los minutos van de 1 a 1.440.";
        using var cn = PrivoRix.Data.Db.Open();
        // Only closed clocks can be edited. An unknown id also matches zero rows and returns the
        // same message.
        return Db.Execute(cn, "UPDATE fabrica_tiempos SET minutos = $m, updated_at = datetime('now','localtime') WHERE id = $i AND fin IS NOT NULL",
            ("$m", Math.Round(minutos, 1)), ("$i", tiempoId)) == 0
            ? "Ese reloj sigue abierto: páusalo o termina la etapa primero." : null;
    }

    public static void QuitarTiempo(long tiempoId)
    {
        using var cn = PrivoRix.Data.Db.Open();
        Db.Execute(cn, "DELETE FROM fabrica_tiempos WHERE id = $i", ("$i", tiempoId));
    }

    // ── Otros costos de la orden ──────────────────────────────────────────────────────────────────────────────────

    public static string? AgregarOtroCosto(long ordenId, string concepto, double monto)
    {
        concepto = (concepto ?? "").Trim();
        if (concepto.Length < 2) return "Escribe el concepto (gas, luz, arriendo de máquina…).";
        // The amount must be above 0 and is stored rounded to 2 decimals with today's date.
        if (monto <= 0) return "Indica el monto (neto, más de 0).";
        using var cn = PrivoRix.Data.Db.Open();
        Db.Execute(cn, "INSERT INTO fabrica_otros_costos (orden_id, concepto, monto, fecha, usuario_id) VALUES ($o, $c, $m, $f, $u)",
            ("$o", ordenId), ("$c", concepto), ("$m", Math.Round(monto, 2)), ("$f", DateTime.Today.ToString("yyyy-MM-dd", Inv)),
            ("$u", Session.UserId > 0 ? Session.UserId : null));
        return null;
    }

    public static void QuitarOtroCosto(long id)
    {
        using var cn = PrivoRix.Data.Db.Open();
        Db.Execute(cn, "DELETE FROM fabrica_otros_costos WHERE id = $i", ("$i", id));
    }

    // ── Costo de la orden ─────────────────────────────────────────────────────────────────────────────────────────

    /// <summary>Un tramo de trabajo anotado en la orden, con su costo de mano de obra.</summary>
    public sealed record LineaTiempo(long Id, string Etapa, string Operario, DateTime Inicio, DateTime? Fin,
                                     double Minutos, double CostoHora)
    {
        /// <summary>
        /// Example: 90 minutes at 3000 per hour costs 4500. Rounding happens per line, so the order
        /// total is a sum of rounded lines.
        /// </summary>
        public double Costo => Math.Round(Minutos / 60.0 * CostoHora, 2);
        public bool Abierto => Fin == null;
    }

    public sealed record OtroCosto(long Id, string Concepto, double Monto, string Fecha);

    public sealed record PorEtapa(string Etapa, string Color, double Minutos, double Costo);

    /// <summary>Desglose de lo que le costó a la empresa una orden de producción.</summary>
    public sealed record CostoOrden(long OrdenId, long Numero, string Fecha, string Cliente, string Estado,
                                    double Materiales, double ManoObra, double Otros, double Valor, double Minutos,
                                    IReadOnlyList<LineaTiempo> Tiempos, IReadOnlyList<OtroCosto> OtrosCostos,
                                    IReadOnlyList<PorEtapa> Etapas)
    {
        public double Total => Math.Round(Materiales + ManoObra + Otros, 2);
        public double Ganancia => Math.Round(Valor - Total, 2);
        /// <summary>
        /// Margen is over sale value and Recargo is over cost. Example: Valor 1000 and Total 800
        /// give Ganancia 200, Margen 20% and Recargo 25%. Both are null when the divisor is zero.
        /// </summary>
        public double? Margen => Valor > 0 ? Ganancia / Valor * 100 : null;
        public double? Recargo => Valor > 0 && Total > 0 ? Ganancia / Total * 100 : null;
        // ¿De cada $100 de venta, cuántos quedan después de la materia prima?
        public double? MargenReceta => Valor > 0 ? (Valor - Materiales) / Valor * 100 : null;
    }

    /// <summary>Arma el costo de una orden: materiales (cantidades por su costo unitario), mano de obra (los
    /// tiempos anotados) y otros costos, frente al valor de la orden.</summary>
    public static CostoOrden? Costo(long ordenId, DateTime? ahora = null)
    {
        using var cn = PrivoRix.Data.Db.Open();
        return Costo(cn, ordenId, ahora ?? DateTime.Now);
    }

    private static CostoOrden? Costo(SqliteConnection cn, long ordenId, DateTime ahora)
    {
        var o = Db.Query(cn, @"SELECT o.numero, substr(o.fecha,1,10) AS fecha, o.estado, IFNULL(c.razon_social,'') AS cliente
                                 FROM produccion_ordenes o LEFT JOIN clientes c ON c.id = o.cliente_id WHERE o.id = $i", ("$i", ordenId)).FirstOrDefault();
        if (o == null) return null;
        string estado = Convert.ToString(o["estado"]) ?? "";
        // Pending orders are costed on the quantity asked for. Any other state uses the quantity
        // actually produced.
        double Materiales = Db.Query(cn, "SELECT producto_id, cantidad_pedida, cantidad_producida FROM produccion_ordenes_detalle WHERE orden_id = $i", ("$i", ordenId))
            .Sum(r => (estado == "PENDIENTE" ? Convert.ToDouble(r["cantidad_pedida"]) : Convert.ToDouble(r["cantidad_producida"]))
                      * MermasService.CostoUnitario(cn, Convert.ToInt64(r["producto_id"])));
        var tiempos = Db.Query(cn, @"SELECT t.id, IFNULL(e.nombre,'') AS etapa, IFNULL(op.nombre,'') AS operario, t.inicio, t.fin, t.minutos, t.costo_hora
                                       FROM fabrica_tiempos t LEFT JOIN fabrica_etapas e ON e.id = t.etapa_id
                                       LEFT JOIN fabrica_operarios op ON op.id = t.operario_id
                                      WHERE t.orden_id = $i ORDER BY t.inicio", ("$i", ordenId))
            .Select(r => { var i = LeerTs(r["inicio"]); DateTime? f = r["fin"] == null ? null : LeerTs(r["fin"]);
                // An open clock counts up to ahora, and never below zero. Its stored minutos are
                // only filled in when it closes.
                double m = f == null ? Math.Round(Math.Max(0, (ahora - i).TotalMinutes), 1) : Convert.ToDouble(r["minutos"]);
                return new LineaTiempo(Convert.ToInt64(r["id"]), Convert.ToString(r["etapa"]) ?? "", Convert.ToString(r["operario"]) ?? "", i, f, m, Convert.ToDouble(r["costo_hora"])); }).ToList();
        var otros = Db.Query(cn, "SELECT id, concepto, monto, fecha FROM fabrica_otros_costos WHERE orden_id = $i ORDER BY fecha, id", ("$i", ordenId))
            .Select(r => new OtroCosto(Convert.ToInt64(r["id"]), Convert.ToString(r["concepto"]) ?? "", Convert.ToDouble(r["monto"]), Convert.ToString(r["fecha"]) ?? "")).ToList();
        // Con industria activa, la hora de máquina (los relojes de cada etapa, a la tarifa del centro que la usa)
        // y los subcontratos con costo entran como otros costos.
        if (Session.IndustriaActiva())
        {
            try
            {
                // Time lines carry the stage name, not its id, so the id is looked up by name.
                // With duplicate names, the first stage is used.
                var etapaPorNombre = Etapas(cn, soloActivas: false).GroupBy(e => e.Nombre).ToDictionary(g => g.Key, g => g.First().Id);
                var centroPorEtapa = IndustriaService.CentroDeEtapas(cn);
                var centros = IndustriaService.Centros(cn, soloActivos: false).ToDictionary(c => c.Id);
                // Negative ids mark computed rows that do not exist in fabrica_otros_costos.
                long otroId = -1;
                foreach (var grupo in tiempos.GroupBy(t => t.Etapa))
                {
                    // A stage is skipped if it has no machine centre or the centre has no positive
                    // hourly rate.
                    if (!etapaPorNombre.TryGetValue(grupo.Key, out long etapaId) || !centroPorEtapa.TryGetValue(etapaId, out long cenId)
                        || !centros.TryGetValue(cenId, out var cen) || cen.CostoHora <= 0) continue;
                    // Machine time for a stage is the largest per-operator total, not the sum.
                    // People working side by side share one machine. Example: operators with 30
                    // and 45 minutes give 45 min; at 1200 per hour that is 900.
                    double al = grupo.GroupBy(t => t.Operario).Max(o2 => o2.Sum(t => t.Minutos));
                    if (al > 0) otros.Add(new OtroCosto(otroId--, $"Máquina: {cen.Nombre} ({Duracion(al)} en {grupo.Key})",
                        Math.Round(al / 60.0 * cen.CostoHora, 0), ""));
                }
                foreach (var subc in SubcontratosService.DeOrden(cn, ordenId).Where(s => s.Costo > 0))
                    otros.Add(new OtroCosto(otroId--, $"Subcontrato: {subc.Proveedor} ({subc.Etapa}{(subc.Abierto ? ", aún afuera" : "")})",
                        Math.Round(subc.Costo, 0), subc.Enviado.ToString("yyyy-MM-dd", Inv)));
            }
            catch (Exception ex) { Bitacora.Escribir("FabricaService.Costo máquina", ex); }
        }
        var colores = Etapas(cn, false).ToDictionary(e => e.Nombre, e => e.Color);
        // Stages are sorted by their position in the full list. A name no longer in the list gets
        // index -1 and sorts first, with a grey colour.
        List<PorEtapa> etapas = tiempos.GroupBy(t => t.Etapa).Select(g => new PorEtapa(g.Key, colores.GetValueOrDefault(g.Key, "#888888"),
            g.Sum(x => x.Minutos), g.Sum(x => x.Costo))).OrderBy(e => Etapas(cn, false).FindIndex(x => x.Nombre == e.Etapa)).ToList();
        string? cliente = Convert.ToString(o["cliente"]); cliente = string.IsNullOrEmpty(cliente) ? "Local (stock propio)" : cliente;
        return new CostoOrden(ordenId, Convert.ToInt64(o["numero"]), Convert.ToString(o["fecha"]) ?? "", cliente!, estado,
            Math.Round(Materiales, 2), Math.Round(tiempos.Sum(x => x.Costo), 2), Math.Round(otros.Sum(x => x.Monto), 2),
            Math.Round(ProduccionService.TotalesOrden(cn, ordenId).Item1, 2), tiempos.Sum(x => x.Minutos), tiempos, otros, etapas);
    }

    /// <summary>Costo de todas las órdenes entre dos fechas (para el reporte).</summary>
    public static List<CostoOrden> CostosPeriodo(DateTime desde, DateTime hasta, string estado = "", DateTime? ahora = null)
    {
        var t = ahora ?? DateTime.Now;
        using var cn = PrivoRix.Data.Db.Open();
        // Cancelled orders are excluded, and at most 500 orders are costed, newest first. An empty
        // estado means any state.
        return Db.Query(cn, @"SELECT id FROM produccion_ordenes
                               WHERE IFNULL(borrado,0) = 0 AND estado <> 'ANULADO'
                                 AND substr(fecha,1,10) >= $d AND substr(fecha,1,10) <= $h AND ($e = '' OR estado = $e)
                               ORDER BY substr(fecha,1,10) DESC, numero DESC LIMIT 500",
                ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)), ("$e", estado))
            .Select(r => Costo(cn, Convert.ToInt64(r["id"]), t)).Where(c => c != null).Select(c => c!).ToList();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────────────────────────────────────────

    // yyyy-MM-dd HH:mm:ss: se compara como texto contra datetime('now','localtime') (hora local), sin T ni offsets.
    private static string Ts(DateTime t) => t.ToString("yyyy-MM-dd HH:mm:ss", Inv);
    private static DateTime LeerTs(object? v)
        => DateTime.TryParse(Convert.ToString(v, Inv), Inv, System.Globalization.DateTimeStyles.None, out var t) ? t : DateTime.MinValue;

    public static string Duracion(double minutos)
    {
        int m = (int)Math.Round(minutos);
        // Minutes are rounded first. 125 gives "2 h 5 min", 120 gives "2 h", and 59.6 gives "1 h".
        return m >= 60 ? (m % 60 == 0 ? $"{m / 60} h" : $"{m / 60} h {m % 60} min") : $"{m} min";
    }
}
