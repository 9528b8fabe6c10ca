using System.Globalization;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Energía y Seguridad e Higiene.
///
/// Energía: un medidor por servicio (electricidad, gas, agua, diésel), su lectura periódica,
/// y el consumo y el costo por mes, con la alza marcada y cuánto se gasta por unidad producida.
///
/// Seguridad e Higiene: se llevan los incidentes y se calculan los indicadores: días sin
/// accidentes, accidentabilidad, siniestralidad, y la frecuencia por la fórmula internacional
/// (accidentes con tiempo perdido × 1.000.000 / horas hombre trabajadas), con las horas que ya
/// se anotan en los tiempos de máquina.
/// </summary>
public static class EnergiaSeguridadService
{
    /// <summary>
    /// Dates and numbers for storage are formatted this way, so the result does not depend on the
    /// machine's culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ===================================================================
    //  ENERGÍA
    // ===================================================================

    public static readonly (string Codigo, string Txt, string Unidad)[] TiposMedidor =
    {
        ("ELECTRICIDAD", "Electricidad", "kWh"),
        ("GAS", "Gas", "m³"),
        ("AGUA", "Agua", "m³"),
        ("DIESEL", "Diésel", "lt"),
        ("OTRO", "Otro", ""),
    };

    public sealed record Medidor(
        long Id, string Codigo, string Nombre, string Tipo, string Unidad,
        long? CentroId, string Centro, double Precio, bool Activo,
        DateTime? UltimaFecha, double? UltimaLectura)
    {
        /// <summary>Descripción del tipo, para la grilla y el título del medidor.</summary>
        public string TipoTxt => TiposMedidor.FirstOrDefault(t => t.Codigo == Tipo).Txt ?? Tipo;
    }

    /// <summary>
    /// Una lectura del contador. En los medidores, cada lectura va sumando: dos lecturas nunca
    /// pueden bajar — el consumo del período es la diferencia.
    /// </summary>
    public sealed record Lectura(long Id, DateTime Fecha, double Valor, double? Consumo, string Observacion);

    public sealed record MesEnergia(
        DateTime Mes,
        IReadOnlyDictionary<string, double> PorTipo,   // tipo → consumo del mes
        double Costo,                                   // total del mes
        double Producido,                               // cantidad producida en órdenes terminadas en el mes
        double? CostoPorUnidad,
        bool Alza);

    public sealed record MaquinaEnergia(string Medidor, string Centro, string Unidad,
                                        double Consumo, double Horas)
    {
        /// <summary>
        /// This is null when the machine logged no hours, so there is no division by zero.
        /// </summary>
        public double? PorHora => Horas > 0 ? Consumo / Horas : null;
    }

    public static List<Medidor> Medidores(bool soloActivos = false)
    {
        using var con = Db.Open();
        // The last reading is picked by date, and by id within the same date, which matches the
        // order Lecturas uses.
        return Db.Query(con,
            "SELECT m.*, IFNULL(c.nombre,'') AS centro,\n" +
            "                                      (SELECT l.fecha FROM fabrica_lecturas l WHERE l.medidor_id = m.id AND IFNULL(l.borrado,0) = 0 ORDER BY l.fecha DESC, l.id DESC LIMIT 1) AS ufecha,\n" +
            "                                      (SELECT l.lectura FROM fabrica_lecturas l WHERE l.medidor_id = m.id AND IFNULL(l.borrado,0) = 0 ORDER BY l.fecha DESC, l.id DESC LIMIT 1) AS ulectura\n" +
            "                                 FROM fabrica_medidores m LEFT JOIN fabrica_centros c ON c.id = m.centro_id\n" +
            "                                WHERE IFNULL(m.borrado,0) = 0 " + (soloActivos ? "AND m.activo = 1" : "") + " ORDER BY m.tipo, m.nombre")
            .Select(r => new Medidor(
                Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "",
                Convert.ToString(r["tipo"]) ?? "OTRO", Convert.ToString(r["unidad"]) ?? "",
                r["centro_id"] != null ? Convert.ToInt64(r["centro_id"]) : null,
                Convert.ToString(r["centro"]) ?? "", Convert.ToDouble(r["precio"]),
                Convert.ToInt64(r["activo"]) == 1, Fecha(r["ufecha"]),
                r["ulectura"] != null ? Convert.ToDouble(r["ulectura"]) : null))
            .ToList();
    }

    /// <summary>Crea o edita un medidor. Devuelve (id, error null si anduvo).</summary>
    public static (long Id, string? Error) GuardarMedidor(long? id, string codigo, string nombre,
                                                          string tipo, string unidad, long? centroId,
                                                          double precio, bool activo)
    {
        codigo = (codigo ?? "").Trim().ToUpperInvariant();
        nombre = (nombre ?? "").Trim();
        if (codigo.Length < 2) return (0, "Ponle un código al medidor (ej.: LUZ-01, el número del medidor).");
        if (nombre.Length < 3) return (0, "Escribe qué mide (ej.: Electricidad general de la planta).");
        if (precio < 0) return (0, "El precio no puede ser negativo.");

        // The type must be normalized before the unit default below, because First would throw for
        // a type that is not in the list.
        if (!TiposMedidor.Any(t => t.Codigo == tipo)) tipo = "OTRO";
        // A blank unit takes the unit of the type. For "OTRO" that is an empty unit.
        if ((unidad ?? "").Trim().Length == 0) unidad = TiposMedidor.First(t => t.Codigo == tipo).Unidad;

        using var con = Db.Open();
        // Codes are compared in upper case, the same way they are stored. When editing, the
        // meter's own row is excluded. A new meter passes 0.
        if (Db.Scalar<long>(con, "SELECT COUNT(*) FROM fabrica_medidores WHERE upper(codigo) = $c AND IFNULL(borrado,0) = 0 AND id <> $i",
                ("$c", codigo), ("$i", id ?? 0)) > 0)
            return (0, $"Ya hay un medidor con el código {codigo}.");

        var ps = new (string, object?)[]
        {
            ("$c", codigo), ("$n", nombre), ("$t", tipo), ("$u", unidad.Trim()), ("$ce", centroId),
            ("$p", Math.Round(precio, 2)), ("$a", activo ? 1 : 0), ("$i", id ?? 0),
        };

        if (id is > 0)
        {
            Db.Execute(con, "UPDATE fabrica_medidores SET codigo = $c, nombre = $n, tipo = $t, unidad = $u, centro_id = $ce, precio = $p, activo = $a,\n                                    updated_at = datetime('now','localtime') WHERE id = $i", ps);
            return (id.Value, null);
        }
        Db.Execute(con, "INSERT INTO fabrica_medidores (codigo, nombre, tipo, unidad, centro_id, precio, activo) VALUES ($c, $n, $t, $u, $ce, $p, $a)", ps);
        return (Db.LastInsertId(con), null);
    }

    /// <summary>
    /// Las lecturas de un medidor, con el consumo de cada período (lectura actual − la
    /// anterior; la primera queda sin consumo porque no hay de dónde restarla).
    /// </summary>
    public static List<Lectura> Lecturas(long medidorId)
    {
        using var con = Db.Open();
        var ls = Db.Query(con,
                "SELECT id, fecha, lectura, observacion FROM fabrica_lecturas WHERE medidor_id = $m AND IFNULL(borrado,0) = 0 ORDER BY fecha, id",
                ("$m", medidorId))
            .Select(r => (Id: Convert.ToInt64(r["id"]), Fecha: Fecha(r["fecha"]) ?? DateTime.Today,
                          Val: Convert.ToDouble(r["lectura"]), Obs: Convert.ToString(r["observacion"]) ?? ""))
            .ToList();

        // Se devuelven de la más nueva a la más vieja.
        return ls.Select((l, i) => new Lectura(
                l.Id, l.Fecha, l.Val,
                i == 0 ? null : Math.Round(l.Val - ls[i - 1].Val, 3),
                l.Obs))
            .Reverse()
            .ToList();
    }

    static string F(DateTime d) => d.ToString("yyyy-MM-dd", Inv);
    /// <summary>
    /// This returns null for null or unreadable values, so callers decide what to fall back to.
    /// </summary>
    static DateTime? Fecha(object? v) => DateTime.TryParse(Convert.ToString(v, Inv), Inv, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>Anota una lectura del contador del día (con su fecha).</summary>
    public static string? AnotarLectura(long medidorId, DateTime fecha, double lectura, string observacion = "")
    {
        if (lectura < 0) return "La lectura no puede ser negativa.";
        if (fecha.Date > DateTime.Today) return "La lectura no puede ser de una fecha futura.";

        using var con = Db.Open();

        // El contador solo avanza, pero las anotaciones no vienen necesariamente en orden
        // (se puede ingresar una del mes pasado después). Se busca contra quiénes queda
        // “antes” y “después” en la FECHA, no en el orden en que se anotaron.
        var antes = Db.Query(con,
                "SELECT lectura FROM fabrica_lecturas WHERE medidor_id = $m AND IFNULL(borrado,0) = 0 AND fecha <= $f ORDER BY fecha DESC, id DESC LIMIT 1",
                ("$m", medidorId), ("$f", F(fecha)))
            .FirstOrDefault();
        // Equal readings are allowed, and the 1e-9 tolerance keeps floating-point noise from
        // rejecting them. The check uses the latest reading on or before the same date, so a
        // reading may repeat the value of an earlier one on that day.
        if (antes != null && lectura < Convert.ToDouble(antes["lectura"]) - 1e-9)
            return $"La lectura es menor que la anterior ({Convert.ToDouble(antes["lectura"]).ToString("#,##0.##", CultureInfo.GetCultureInfo("es-CL"))}). Si cambiaron el medidor, crea uno nuevo.";

        var despues = Db.Query(con,
                "SELECT lectura FROM fabrica_lecturas WHERE medidor_id = $m AND IFNULL(borrado,0) = 0 AND fecha > $f ORDER BY fecha, id LIMIT 1",
                ("$m", medidorId), ("$f", F(fecha)))
            .FirstOrDefault();
        // The new reading must also not go above the first later-dated reading. Otherwise a
        // reading entered late could make the counter run backwards.
        if (despues != null && lectura > Convert.ToDouble(despues["lectura"]) + 1e-9)
            return "La lectura es mayor que una posterior: revisa la fecha.";

        Db.Execute(con, "INSERT INTO fabrica_lecturas (medidor_id, fecha, lectura, observacion, usuario_id) VALUES ($m, $f, $l, $o, $u)",
            ("$m", medidorId), ("$f", F(fecha)), ("$l", Math.Round(lectura, 3)),
            ("$o", (observacion ?? "").Trim()), ("$u", Session.UserId > 0 ? Session.UserId : null));
        return null;
    }

    public static void QuitarLectura(long id)
    {
        using var con = Db.Open();
        Db.Execute(con, "UPDATE fabrica_lecturas SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    /// <summary>
    /// Consumo por mes de un medidor, prorrateando cuando el período entre dos lecturas cruza
    /// un cambio de mes. Si anotan la lectura un viernes y la siguiente el lunes, el consumo se
    /// reparte entre ambos meses según los días del período.
    /// </summary>
    public static Dictionary<DateTime, double> ConsumoMensual(long medidorId)
    {
        // Lecturas returns newest first, so the list is put back in date order before taking
        // consecutive differences.
        var ls = Lecturas(medidorId).OrderBy(l => l.Fecha).ToList();
        var porMes = new Dictionary<DateTime, double>();
        for (int i = 1; i < ls.Count; i++)
        {
            var a = ls[i - 1]; var b = ls[i];
            double consumo = b.Valor - a.Valor;
            int dias = (int)(b.Fecha.Date - a.Fecha.Date).TotalDays;
            // Two readings on the same day leave no days to share the consumption across, so the
            // whole difference goes to the month of the later reading. Without this, the loop
            // below would divide by zero.
            if (dias <= 0) { porMes[Mes(b.Fecha)] = porMes.GetValueOrDefault(Mes(b.Fecha)) + consumo; continue; }

            // This spreads the consumption evenly over the days from the earlier reading up to the
            // day before the later one. For example, 100 on Jan 30 and 130 on Feb 2 is 3 days at
            // 10 each: Jan 30 and 31 give January 20, and Feb 1 gives February 10.
            for (var d = a.Fecha.Date; d < b.Fecha.Date; d = d.AddDays(1))
                porMes[Mes(d)] = porMes.GetValueOrDefault(Mes(d)) + consumo / dias;
        }
        // Rounding happens only after all the shares are added, so rounding error does not build
        // up day by day.
        return porMes.ToDictionary(k => k.Key, k => Math.Round(k.Value, 3));
    }

    public static DateTime Mes(DateTime d) => new(d.Year, d.Month, 1);

    /// <summary>
    /// Consumo y costo por mes de todos los medidores, lo producido en el mes (órdenes
    /// terminadas) y el costo por unidad. La alza se marca cuando un mes supera el promedio
    /// de los tres anteriores con costo en más de un 25 %.
    /// </summary>
    public static List<MesEnergia> Resumen(int meses = 12, DateTime? hoy = null)
    {
        var t = (hoy ?? DateTime.Today).Date;
        // This lists the months oldest first and ends with the month of t. For example, meses = 12
        // covers t's month and the 11 months before it.
        var periodo = Enumerable.Range(0, meses).Select(i => Mes(t).AddMonths(-(meses - 1) + i)).ToList();

        var meds = Medidores();
        var porMed = meds.ToDictionary(m => m.Id, m => ConsumoMensual(m.Id));

        using var con = Db.Open();
        // Producido: cantidad de las órdenes terminadas, por mes.
        var producido = Db.Query(con,
                "SELECT substr(IFNULL(o.terminada_en, o.fecha),1,7) AS m, SUM(d.cantidad_producida) AS q FROM produccion_ordenes o\n                                    JOIN produccion_ordenes_detalle d ON d.orden_id = o.id WHERE o.estado = 'TERMINADO' AND IFNULL(o.borrado,0) = 0 GROUP BY m")
            .ToDictionary(r => Convert.ToString(r["m"]) ?? "", r => Convert.ToDouble(r["q"] ?? 0));

        var res = new List<MesEnergia>();
        for (int i = 0; i < periodo.Count; i++)
        {
            var m = periodo[i];
            var porTipo = meds.GroupBy(x => x.Tipo).ToDictionary(g => g.Key,
                g => Math.Round(g.Sum(x => porMed[x.Id].GetValueOrDefault(m)), 2));
            double costo = Math.Round(meds.Sum(x => porMed[x.Id].GetValueOrDefault(m) * x.Precio), 0);
            // The "yyyy-MM" key has to match the substr(...,1,7) month key of the production
            // query.
            double qty = producido.GetValueOrDefault(m.ToString("yyyy-MM", Inv));

            var prev = new List<double>();
            for (int k = 1; k <= 3; k++)
            {
                var pm = m.AddMonths(-k);
                // The earlier costs are not rounded here, while the month's own cost is rounded to
                // whole units.
                double c = meds.Sum(x => porMed[x.Id].GetValueOrDefault(pm) * x.Precio);
                // Months with no cost are left out, so a month without readings does not pull the
                // average down and make a normal month look like a rise.
                if (c > 0) prev.Add(c);
            }
            // A rise needs at least two earlier months with cost, so the first months of a new
            // meter never count as rises. For example, previous costs of 100 and 120 average 110,
            // so the month is a rise only above 137.5.
            bool alza = prev.Count >= 2 && costo > prev.Average() * UmbralAlza;

            // Cost per unit stays null when nothing was produced or there was no cost, so it never
            // divides by zero.
            res.Add(new MesEnergia(m, porTipo, costo, qty, qty > 0 && costo > 0 ? Math.Round(costo / qty, 0) : null, alza));
        }
        return res;
    }

    /// <summary>Consumo del mes de cada medidor asignado a una máquina, con las horas trabajadas de esa máquina.</summary>
    public static List<MaquinaEnergia> PorMaquina(DateTime mes)
    {
        var m0 = Mes(mes);
        // The period runs from the first to the last day of the month. OEE is looked up by work
        // centre.
        var oee = IndustriaService.CalcularOee(m0, m0.AddMonths(1).AddDays(-1)).ToDictionary(o => o.CentroId);
        return Medidores(true).Where(x => x.CentroId.HasValue).Select(x =>
            new MaquinaEnergia(x.Nombre, x.Centro, x.Unidad,
                ConsumoMensual(x.Id).GetValueOrDefault(m0), oee.TryGetValue(x.CentroId!.Value, out var o) ? o.MinTrabajados / 60.0 : 0)).ToList();
    }

    // ===================================================================
    //  SEGURIDAD E HIGIENE
    // ===================================================================

    public static readonly (string Codigo, string Txt)[] TiposIncidente =
    {
        ("ACCIDENTE_CTP", "Accidente con tiempo perdido"),
        ("ACCIDENTE_STP", "Accidente sin tiempo perdido"),
        ("CASI_ACCIDENTE", "Casi accidente"),
        ("CONDICION_INSEGURA", "Condición insegura"),
    };

    public const string ConTiempo = "ACCIDENTE_CTP";
    public const string SinTiempo = "ACCIDENTE_STP";
    public const string CasiAccidente = "CASI_ACCIDENTE";
    public const string CondicionInsegura = "CONDICION_INSEGURA";

    /// <summary>Factor sobre el promedio de los meses anteriores a partir del cual un mes está en alza.</summary>
    public const double UmbralAlza = 1.25;
    public const double MinHorasFrecuencia = 2000;

    public sealed record Incidente(long Id, long Numero, DateTime Fecha, string Tipo, long? CentroId,
                                   string Centro, string Area, string Persona, string Descripcion,
                                   string Causa, string Accion, int DiasPerdidos, bool Abierto,
                                   DateTime? CerradoEn, string Reporta)
    {
        /// <summary>Descripción del tipo, para la grilla y el título del caso.</summary>
        public string TipoTxt => TiposIncidente.FirstOrDefault(t => t.Codigo == Tipo).Txt ?? Tipo;
    }

    public sealed record IndicadoresSeguridad(
        int? DiasSinAccidentes, int? Record,
        int Accidentes12m, int ConTiempo12m, int DiasPerdidos12m,
        int CasiAccidentes12m, int Condiciones12m,
        int Dotacion, double HorasHombre12m, int Abiertos)
    {
        /// <summary>% de los que sufrieron un accidente con tiempo perdido en el año.</summary>
        public double? Accidentabilidad => Dotacion > 0 ? Math.Round(ConTiempo12m * 100.0 / Dotacion, 2) : null;
        /// <summary>Días perdidos cada 100 trabajadores del año.</summary>
        public double? Siniestralidad => Dotacion > 0 ? Math.Round(DiasPerdidos12m * 100.0 / Dotacion, 1) : null;
        /// <summary>Tasa de frecuencia OIT: accidentes con tiempo perdido × 1.000.000 / HH.</summary>
        public double? Frecuencia => HorasHombre12m > 0 ? Math.Round(ConTiempo12m * 1_000_000 / HorasHombre12m, 1) : null;
    }

    /// <summary>
    /// Near misses and unsafe conditions do not count as accidents.
    /// </summary>
    public static bool EsAccidente(string tipo) => tipo == "ACCIDENTE_CTP" || tipo == "ACCIDENTE_STP";

    public static List<Incidente> Incidentes(bool soloAbiertos = false)
    {
        using var con = Db.Open();
        return Db.Query(con,
            "SELECT i.*, IFNULL(c.nombre,'') AS centro FROM fabrica_incidentes i LEFT JOIN fabrica_centros c ON c.id = i.centro_id\n                                WHERE IFNULL(i.borrado,0) = 0 " + (soloAbiertos ? "AND i.estado = 'ABIERTO'" : "") + " ORDER BY i.fecha DESC, i.numero DESC")
            .Select(r => new Incidente(
                Convert.ToInt64(r["id"]), Convert.ToInt64(r["numero"]), Fecha(r["fecha"]) ?? DateTime.Today,
                Convert.ToString(r["tipo"]) ?? CasiAccidente,
                r["centro_id"] != null ? Convert.ToInt64(r["centro_id"]) : null, Convert.ToString(r["centro"]) ?? "",
                Convert.ToString(r["area"]) ?? "", Convert.ToString(r["persona"]) ?? "", Convert.ToString(r["descripcion"]) ?? "",
                Convert.ToString(r["causa"]) ?? "", Convert.ToString(r["accion"]) ?? "",
                Convert.ToInt32(r["dias_perdidos"]), Convert.ToString(r["estado"]) == "ABIERTO",
                Fecha(r["cerrado_en"]), Convert.ToString(r["reporta"]) ?? ""))
            .ToList();
    }

    /// <summary>Devuelve (id, error null si anduvo).</summary>
    public static (long Id, string? Error) GuardarIncidente(long? id, DateTime fecha, string tipo, long? centroId,
                                                            string area, string persona, string descripcion,
                                                            string causa, string accion, int diasPerdidos, string reporta = "")
    {
        if (!TiposIncidente.Any(t => t.Codigo == tipo)) return (0, "Elige qué tipo de incidente fue.");
        if ((descripcion ?? "").Trim().Length < 5) return (0, "Describe qué pasó (dónde, cómo, qué se lastimó o qué pudo pasar).");
        if (fecha.Date > DateTime.Today) return (0, "La fecha no puede ser futura.");
        if (diasPerdidos < 0) return (0, "Los días perdidos no pueden ser negativos.");
        // Only accidents with lost time keep lost days, so Siniestralidad counts lost days from
        // those accidents only.
        if (tipo != "ACCIDENTE_CTP") diasPerdidos = 0; // sin tiempo perdido no hay días

        using var con = Db.Open();
        var ps = new List<(string, object?)>
        {
            ("$f", F(fecha)), ("$t", tipo), ("$c", centroId), ("$a", (area ?? "").Trim()),
            ("$p", (persona ?? "").Trim()), ("$d", descripcion.Trim()), ("$ca", (causa ?? "").Trim()),
            ("$ac", (accion ?? "").Trim()), ("$dp", diasPerdidos), ("$r", (reporta ?? "").Trim()),
        };
        if (id is > 0)
        {
            ps.Add(("$i", id));
            // Editing leaves the state, the reporter and the number unchanged.
            Db.Execute(con, "UPDATE fabrica_incidentes SET fecha = $f, tipo = $t, centro_id = $c, area = $a, persona = $p, descripcion = $d, causa = $ca, accion = $ac,\n                                    dias_perdidos = $dp, updated_at = datetime('now','localtime') WHERE id = $i", ps.ToArray());
            return (id.Value, null);
        }

        // The next number is the highest one plus one, counting deleted incidents too, so deleted
        // numbers are never given out again.
        ps.Add(("$n", Db.Scalar<long>(con, "SELECT IFNULL(MAX(numero),0) + 1 FROM fabrica_incidentes")));
        ps.Add(("$u", Session.UserId > 0 ? Session.UserId : null));
        Db.Execute(con, "INSERT INTO fabrica_incidentes (numero, fecha, tipo, centro_id, area, persona, descripcion, causa, accion, dias_perdidos, reporta, usuario_id)\n                         VALUES ($n, $f, $t, $c, $a, $p, $d, $ca, $ac, $dp, $r, $u)", ps.ToArray());
        return (Db.LastInsertId(con), null);
    }

    public static string? CerrarIncidente(long id)
    {
        using var con = Db.Open();
        var r = Db.Query(con, "SELECT causa, accion, estado FROM fabrica_incidentes WHERE id = $i", ("$i", id)).FirstOrDefault();
        if (r == null) return "El incidente ya no existe.";
        // The cause and action are read from the saved row, so they must be saved before the
        // incident can be closed.
        if (Convert.ToString(r["estado"]) != "ABIERTO") return "Ya está cerrado.";
        if ((Convert.ToString(r["causa"]) ?? "").Trim().Length < 3) return "Para cerrar, escribe la causa.";
        if ((Convert.ToString(r["accion"]) ?? "").Trim().Length < 3) return "Para cerrar, escribe la acción para que no se repita.";
        // The closing date is stored as today's date, with no time.
        Db.Execute(con, "UPDATE fabrica_incidentes SET estado = 'CERRADO', cerrado_en = $h, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$h", F(DateTime.Today)), ("$i", id));
        return null;
    }

    public static void EliminarIncidente(long id)
    {
        using var con = Db.Open();
        Db.Execute(con, "UPDATE fabrica_incidentes SET borrado = 1, updated_at = datetime('now','localtime') WHERE id = $i", ("$i", id));
    }

    /// <summary>
    /// Los indicadores de seguridad del último año. “Días sin accidentes” cuenta desde el último
    /// accidente (con o sin tiempo perdido), junto con el récord histórico.
    /// </summary>
    public static IndicadoresSeguridad Indicadores(DateTime? hoy = null)
    {
        var t = (hoy ?? DateTime.Today).Date;
        var todos = Incidentes();
        var accs = todos.Where(i => EsAccidente(i.Tipo)).OrderBy(i => i.Fecha).ToList();
        // This is null when no accident has ever been recorded. Both kinds of accident reset the
        // count.
        int? dias = accs.Count == 0 ? null : (int)(t - accs[^1].Fecha.Date).TotalDays;

        int? record = null;
        if (accs.Count > 0)
        {
            var gaps = accs.Zip(accs.Skip(1)).Select(p => (int)(p.Second.Fecha.Date - p.First.Fecha.Date).TotalDays).ToList();
            // When accs is not empty, dias is never null. Adding the current streak lets the
            // record include the run of days still in progress.
            gaps.Add(dias!.Value); // y el intervalo que sigue al último, hasta hoy
            record = gaps.Max();
        }

        // This covers the year that ends today. A date exactly one year ago is left out.
        var ult12 = todos.Where(i => i.Fecha.Date > t.AddYears(-1)).ToList();
        int dotacion; double hh;
        using (var con = Db.Open())
        {
            // The headcount is the current count of active operators, not an average over the
            // year.
            dotacion = (int)Db.Scalar<long>(con, "SELECT COUNT(*) FROM fabrica_operarios WHERE activo = 1 AND IFNULL(borrado,0) = 0");
            // The ISO date text is compared as a string, which works because both sides are
            // "yyyy-MM-dd". Minutes are converted to hours.
            hh = Db.Scalar<double>(con, "SELECT IFNULL(SUM(minutos),0) FROM fabrica_tiempos WHERE substr(inicio,1,10) > $d",
                ("$d", F(t.AddYears(-1)))) / 60.0;
        }

        return new IndicadoresSeguridad(
            dias, record,
            ult12.Count(i => EsAccidente(i.Tipo)),
            ult12.Count(i => i.Tipo == "ACCIDENTE_CTP"),
            ult12.Sum(i => i.DiasPerdidos),
            ult12.Count(i => i.Tipo == "CASI_ACCIDENTE"),
            ult12.Count(i => i.Tipo == "CONDICION_INSEGURA"),
            dotacion, Math.Round(hh, 1), todos.Count(i => i.Abierto));
    }
}
