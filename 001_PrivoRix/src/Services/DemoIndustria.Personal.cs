using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Carga de DEMOSTRACIÓN de la industria: completa lo que la carga sintética no trae (personas
/// de planta, fotos, turnos, asistencia del día, SST, auditorías, medidores y mermas ligadas a
/// su etapa) para que ningún tablero esté vacío en una presentación.
/// </summary>
public static partial class DemoIndustria
{
    /// <summary>Altas de planta + cargos + fotos de retrato (avatar bosquejado).</summary>
    public static string SembrarPersonalPlanta(SqliteConnection cn)
    {
        // Rut de DENTRO DE LA FÁBRICA: bosquejo estable del nombre; el dígito validador sale del
        // MISMO módulo 11 del Rut.Validar, así las cédulas son verificables.
        string Rut(string semilla)
        {
            // FNV-1a style hash over the UTF-16 chars; uint arithmetic wraps on overflow, which
            // the hash relies on.
            uint h = 2166136261;
            foreach (char c in semilla) { h ^= c; h *= 16777619; }
            // Maps the hash into 11,000,000..23,999,999, so every generated Rut has eight digits
            // and the same name always yields the same number.
            int n = 11000000 + (int)(h % 13000000);
            int s = 0, m = 2;
            // Weights 2,3,4,5,6,7 are applied from the last digit leftward and then repeat; e.g.
            // 12345678 gives 6+14+24+30+12+15+16+21 = 138.
            for (int v = n; v > 0; v /= 10) { s += v % 10 * m; m = m == 7 ? 2 : m + 1; }
            // With s = 138, 138 % 11 = 6 and r = 5, so the check digit is "5"; r = 11 maps to "0"
            // and r = 10 to "K".
            int r = 11 - s % 11;
            // The thousands separator is written as a dot, giving e.g. "12.345.678-5"; the comma
            // replace assumes the format produced commas.
            return $"{n:#,0}".Replace(",", ".") + "-" + (r == 11 ? "0" : r == 10 ? "K"
                : r.ToString(Inv));
        }
        // Teléfono celular de ejemplo, estable por nombre.
        string Telefono(string semilla)
        {
            uint h = 2166136261;
            foreach (char c in semilla) { h ^= c; h *= 16777619; }
            // Keeps eight digits in 50,000,000..89,999,999, split as two blocks of four after "+56
            // 9".
            int n = 50000000 + (int)(h % 40000000);
            return $"+56 9 {n / 10000:0000} {n % 10000:0000}";
        }
        void Cargo(string nombre)
        {
            // Case-insensitive check so a cargo already present with different capitalisation is
            // not inserted twice; running the method again adds nothing.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM cargos WHERE lower(nombre) = lower($n)",
                ("$n", nombre)) == 0)
                Db.Execute(cn, "INSERT INTO cargos (nombre, activo) VALUES ($n, 1)", ("$n", nombre));
        }
        // One transaction around all the inserts and updates: if anything throws before Commit, no
        // partial staff load remains.
        using var tx = cn.BeginTransaction();
        int nuevas = 0, fotos = 0;
        Cargo("Operario de planta");
        Cargo("Operaria de planta");
        Cargo("Jefe de turno");
        Cargo("Secretaria");
        Cargo("Vendedor");
        Cargo("Contadora");

        // Operarios reales del ERP que aún no tienen ficha de personal: se los da de alta dentro
        // de la fábrica con su foto, para que todos vean la cara de quien les habla o advierte.
        var operarios = Db.Query(cn,
            "SELECT id, nombre, personal_id FROM fabrica_operarios ORDER BY id");
        // ToList materialises the rows before the loop writes to the same tables.
        foreach (var o in operarios.ToList())
        {
            string nom = (Convert.ToString(o["nombre"]) ?? "").Trim();
            // Names shorter than two characters are skipped, so partes below always has at least
            // one element.
            if (nom.Length < 2) continue;
            // Splits into at most two parts: the first word becomes nombres and the rest, possibly
            // empty, apellidos.
            var partes = nom.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            bool mujer = AvataresDemo.EsMujer(nom);
            long personalId;

            // Si el operario ya está vinculado a su ficha de personal, la usa; si no, alta nueva.
            object? vinculado = o["personal_id"];
            // A personal_id that points to a deleted row is treated as unlinked and falls through
            // to the name match.
            if (vinculado != null && Db.Scalar<long>(cn,
                    "SELECT COUNT(*) FROM personal WHERE id = $p", ("$p", vinculado)) > 0)
                personalId = Convert.ToInt64(vinculado);
            else
            {
                // Matches an existing record by full name, ignoring case and surrounding spaces,
                // so a rerun reuses the record instead of duplicating it.
                var prev = Db.Query(cn,
                    "SELECT id FROM personal WHERE lower(TRIM(nombres || ' ' || apellidos)) = lower($n) LIMIT 1",
                    ("$n", nom)).FirstOrDefault();
                if (prev != null) personalId = Convert.ToInt64(prev["id"]);
                else
                {
                    Db.Execute(cn,
                        @"INSERT INTO personal (rut, nombres, apellidos, cargo, telefono, email, comision, vendedor, activo, nacionalidad, sexo, planta, movil)
                                 VALUES ($r, $n, $a, $c, $t, '', 0, 0, 1, 'Chilena', $s, 1, $t)",
                        ("$r", Rut(nom)), ("$n", partes[0]),
                        ("$a", partes.Length > 1 ? partes[1] : ""),
                        ("$c", Convert.ToInt64(o["id"]) % 9 == 0 ? "Jefe de turno"
                            : mujer ? "Operaria de planta" : "Operario de planta"),
                        ("$t", Telefono(nom)), ("$s", mujer ? "F" : "M"));
                    personalId = Db.LastInsertId(cn);
                    nuevas++;
                }
            }
            // La planta de fábrica SIEMPRE queda fija, también en el alta previa:
            // toda persona de planta debe aparecer en la lista de quienes guardan el celular ahí.
            Db.Execute(cn, "UPDATE personal SET planta = 1 WHERE id = $p", ("$p", personalId));
            // Retrato: solo si no tiene ya uno cargado a mano.
            string foto = Db.Scalar<string>(cn,
                "SELECT IFNULL(foto_base64,'') FROM personal WHERE id = $p", ("$p", personalId)) ?? "";
            // Replaces an empty photo, or a sketched 192-pixel avatar when a real photo exists for
            // that name; any other stored photo is left untouched.
            if (foto.Length == 0 || (foto == AvataresDemo.Dibujo(nom, 192) && AvataresDemo.Foto(nom) != null))
            {
                Db.Execute(cn, "UPDATE personal SET foto_base64 = $f WHERE id = $p",
                    ("$f", AvataresDemo.Retrato(nom)), ("$p", personalId));
                fotos++;
            }
            // Links the operario to the chosen record, so the next run takes the personal_id path.
            Db.Execute(cn, "UPDATE fabrica_operarios SET personal_id = $p WHERE id = $o",
                ("$p", personalId), ("$o", o["id"]));
        }

        // Personal administrativo sin ficha: secretaria, vendedor y contadora.
        foreach (var (nom, ape, cargo, vend, sexo) in new[]
        {
            ("Verónica", "Aguilar", "Secretaria", 0, "F"),
            ("Claudio", "Rojas", "Vendedor", 1, "M"),
            ("Mónica", "Pérez", "Contadora", 0, "F"),
        })
        {
            // Exact, case-sensitive name match, unlike the operario lookup above.
            var yaExiste = Db.Query(cn,
                    "SELECT id, IFNULL(foto_base64,'') AS f FROM personal WHERE nombres = $n AND apellidos = $a",
                    ("$n", nom), ("$a", ape))
                .FirstOrDefault();
            if (yaExiste != null)
            {
                // Esta persona existe pero su foto sigue siendo el bosquejo del programa:
                // le toca la fotografía real.
                if (Convert.ToString(yaExiste["f"]) == AvataresDemo.Dibujo(nom + " " + ape, 192))
                {
                    string? fotoNueva = AvataresDemo.Foto(nom + " " + ape);
                    if (fotoNueva != null)
                    {
                        Db.Execute(cn, "UPDATE personal SET foto_base64 = $f WHERE id = $p",
                            ("$f", fotoNueva), ("$p", yaExiste["id"]));
                        fotos++;
                    }
                }
                continue;
            }
            Db.Execute(cn,
                @"INSERT INTO personal (rut, nombres, apellidos, cargo, telefono, email, comision, vendedor, activo, nacionalidad, sexo, planta, foto_base64)
                             VALUES ($r, $n, $a, $c, '', '', $com, $v, 1, 'Chilena', $s, 0, $f)",
                ("$r", Rut(nom + ape)), ("$n", nom), ("$a", ape), ("$c", cargo),
                ("$com", vend == 1 ? 3 : 0), ("$v", vend), ("$s", sexo), ("$f", AvataresDemo.Retrato(nom + " " + ape)));
            nuevas++; fotos++;
        }
        tx.Commit();
        return $"{nuevas} fichas de personal y {fotos} fotos";
    }

    /// <summary>Mermas sin etapa: se les pone la etapa del último tiempo registrado en su orden,
    /// y así la evaluación por etapa las alcanza.</summary>
    public static int CompletarEtapaDeMermas(SqliteConnection cn) => Db.Execute(cn,
        @"UPDATE produccion_mermas SET etapa_id = (SELECT t.etapa_id FROM fabrica_tiempos t WHERE t.orden_id = produccion_mermas.orden_id
                                                                ORDER BY IFNULL(t.fin, t.inicio) DESC LIMIT 1)
                         WHERE etapa_id IS NULL AND orden_id IS NOT NULL AND EXISTS (SELECT 1 FROM fabrica_tiempos t WHERE t.orden_id = produccion_mermas.orden_id)");

    /// <summary>La fecha de entrega a cliente era independiente del cierre de la orden y podía
    /// quedar muy lejos de él; se la lleva a poco después del cierre, como ocurriría en la
    /// realidad. Solo toca las órdenes que estaban mal.</summary>
    public static int CorregirEntregasDeMuestra(SqliteConnection cn) => Db.Execute(cn,
        @"UPDATE produccion_ordenes SET entregada_en = datetime(terminada_en, '+' || ((numero * 37) % 180) || ' minutes')
                         WHERE entregada_en IS NOT NULL AND terminada_en IS NOT NULL AND entregada_en > datetime(terminada_en, '+2 days')");

    /// <summary>Turnos típicos de una fábrica (semana corrida, mañana y tarde, administrativo,
    /// y fin de semana), con el turno de cada operario; habilidades cruzadas para que la polifunción
    /// se note, etapas que exigen habilitación y una ausencia del día con su motivo.</summary>
    public static string SembrarTurnosYHabilidades(SqliteConnection cn, DateTime ahora)
    {
        var hoy = ahora.Date;
        // 1) Catálogo de turnos.
        var turnos = new[]
        {
            ("Mañana", "07:00", "15:00", "1111100", "#0F6CBD"),
            ("Tarde", "15:00", "23:00", "1111100", "#CA5010"),
            ("Administrativo", "08:00", "17:00", "1111100", "#107C10"),
            ("Fin de semana", "08:00", "16:00", "0000011", "#8764B8")
        };
        var ids = new Dictionary<string, long>();
        foreach (var (n, i, f, dias, c) in turnos)
        {
            long? ya = Db.Scalar<long?>(cn, "SELECT id FROM fabrica_turnos WHERE nombre = $n", ("$n", n));
            // Reuses a turno with the same name; otherwise creates one and keeps the id from the
            // first tuple item.
            ids[n] = ya ?? HabilidadesService.GuardarTurno(null, n, i, f, dias, c, true).Item1;
        }

        // 2) Turno a quien no lo tenga: se alterna el reparto entre los cuatro.
        var operarios = Db.Query(cn, "SELECT id, IFNULL(turno_id, 0) AS turno FROM fabrica_operarios WHERE IFNULL(activo,1) = 1 ORDER BY id")
            .Select(r => (Id: Convert.ToInt64(r["id"]), Turno: Convert.ToInt64(r["turno"]))).ToList();
        int conTurno = 0;
        for (int k = 0; k < operarios.Count; k++)
        {
            if (operarios[k].Turno > 0) continue;   // el ERP trajo el turno de cada quién
            // Out of every ten operarios by position: five Mañana, three Tarde, one
            // Administrativo, one Fin de semana.
            var nombre = (k % 10) switch
            {
                0 or 1 or 2 or 3 or 4 => "Mañana",
                5 or 6 or 7 => "Tarde",
                8 => "Administrativo",
                _ => "Fin de semana"
            };
            // Positions 12, 25, 38… stay without a turno; this check comes after choosing the
            // name, so it only skips the assignment.
            if (k % 13 == 12) continue; // una o dos personas quedan sin turno a propósito
            // A zero or missing id means the turno could not be saved, so nobody is assigned to
            // it.
            if (ids.TryGetValue(nombre, out long tid) && tid > 0)
            {
                HabilidadesService.AsignarTurno(operarios[k].Id, tid);
                conTurno++;
            }
        }

        // 3) Habilidades cruzadas: se arman por operario, con las etapas de los perfiles de sus etapas.
        var yaHay = Db.Query(cn, "SELECT operario_id AS o, etapa_id AS e FROM fabrica_habilidades WHERE IFNULL(borrado,0) = 0")
            .Select(r => (O: Convert.ToInt64(r["o"]), E: Convert.ToInt64(r["e"]))).ToHashSet();
        var nominas = Db.Query(cn, "SELECT DISTINCT operario_id AS o, etapa_id AS e FROM fabrica_tiempos WHERE operario_id IS NOT NULL AND etapa_id IS NOT NULL")
            .Select(r => (O: Convert.ToInt64(r["o"]), E: Convert.ToInt64(r["e"]))).ToList();
        var enPerfil = Db.Query(cn, "SELECT perfil_id AS p, etapa_id AS e FROM fabrica_perfil_etapas")
            .Select(r => (P: Convert.ToInt64(r["p"]), E: Convert.ToInt64(r["e"]))).ToList();

        int nuevasHab = 0;
        foreach (var grupo in nominas.GroupBy(x => x.O))
        {
            var etapasSuyas = grupo.Select(x => x.E).ToHashSet();
            // Profiles containing any stage the operario has worked; candidates are every stage of
            // those profiles, including ones already worked.
            var perfiles = enPerfil.Where(x => etapasSuyas.Contains(x.E)).Select(x => x.P).ToHashSet();
            foreach (var cand in enPerfil.Where(x => perfiles.Contains(x.P)).Select(x => x.E).Distinct().OrderBy(x => x).ToList())
            {
                if (yaHay.Contains((grupo.Key, cand))) continue;
                // Deterministic spread: e.g. operario 3, stage 4 gives (93+68) % 10 = 1,
                // intermediate; results 8 and 9 are skipped.
                long h = (grupo.Key * 31 + cand * 17) % 10;
                if (h >= 8) continue; // no todos se solapan: la búsqueda tiene dónde elegir
                int nivel = h < 5 ? 2 : 1; // 0-4: intermedio, 5-7: básico
                // FijarNivel is treated as returning null on success; only then is the pair
                // counted and recorded to prevent a repeat.
                if (HabilidadesService.FijarNivel(grupo.Key, cand, nivel, null) == null) { nuevasHab++; yaHay.Add((grupo.Key, cand)); }
            }
        }

        // 4) Soldadura, pasteurizado y cocción exigen operario habilitado.
        foreach (var (nom, iniDias) in new[] { ("Soldadura", 20), ("Pasteurizado", -5), ("Cocción", 120) })
        {
            // IFNULL turns a missing stage into 0, which skips it.
            long etapaId = Db.Scalar<long>(cn, "SELECT IFNULL((SELECT id FROM fabrica_etapas WHERE nombre = $n), 0)", ("$n", nom));
            if (etapaId == 0) continue;
            // el operario de mejor nivel en la etapa queda habilitado ya
            var mejor = Db.Scalar<long?>(cn, @"SELECT operario_id FROM fabrica_habilidades WHERE etapa_id = $e AND nivel >= 2 AND IFNULL(borrado,0) = 0
                                               ORDER BY nivel DESC, operario_id LIMIT 1", ("$e", etapaId));
            if (mejor is long o)
                HabilidadesService.FijarNivel(o, etapaId, 3, hoy.AddDays(iniDias));
            HabilidadesService.FijarExige(etapaId, true);
        }

        // 5) Una ausencia del día (por motivo), si aún no hay asistencia marcada.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_asistencia WHERE fecha = $f", ("$f", hoy.ToString("yyyy-MM-dd"))) == 0)
        {
            // Picks the highest-id active operario with no open time entry, so the absent person
            // is not someone currently clocked in.
            var trabajando = Db.Scalar<long?>(cn, @"SELECT o.id FROM fabrica_operarios o WHERE IFNULL(o.activo,1) = 1
                                               AND NOT EXISTS (SELECT 1 FROM fabrica_tiempos t WHERE t.operario_id = o.id AND t.fin IS NULL) ORDER BY o.id DESC LIMIT 1");
            if (trabajando is long quieta)
                HabilidadesService.Marcar(quieta, hoy, "VACACIONES", "Vacaciones de invierno (muestra)");
        }
        return $"{turnos.Length} turnos, {conTurno} persona(s) con turno, {nuevasHab} habilidad(es) nuevas";
    }

    /// <summary>Niveles de habilidad según los tiempos registrados, medidores con sus lecturas,
    /// incidentes de SST, pasos de un cambio de formato y auditorías con sus acciones.</summary>
    static void CargarPersonasYMejora(SqliteConnection cn, DateTime ahora)
    {
        var hoy = ahora.Date;
        var tiempos = Db.Query(cn, @"SELECT operario_id AS o, etapa_id AS e, COUNT(*) AS n FROM fabrica_tiempos
                                    WHERE operario_id IS NOT NULL AND etapa_id IS NOT NULL GROUP BY operario_id, etapa_id")
            .Select(r => (O: Convert.ToInt64(r["o"]), E: Convert.ToInt64(r["e"]), N: Convert.ToInt32(r["n"]))).ToList();
        var todos = tiempos.Select(x => x.O).Distinct().OrderBy(x => x).ToList();

        // Por etapa: quien más tiempos registra es avanzado, el resto intermedio y un aprendiz de otra etapa.
        foreach (var grupo in tiempos.GroupBy(x => x.E))
        {
            var orden = grupo.OrderByDescending(x => x.N).ToList();
            for (int m = 0; m < orden.Count; m++)
                HabilidadesService.FijarNivel(orden[m].O, grupo.Key, m == 0 && orden[m].N >= 2 ? 3 : 2, null);
            // Learner: the lowest-id operario whose id matches the stage id mod 7 and who has not
            // worked that stage; 0 means none.
            long aprendiz = todos.FirstOrDefault(o => o % 7 == grupo.Key % 7 && orden.All(x => x.O != o));
            if (aprendiz > 0)
                HabilidadesService.FijarNivel(aprendiz, grupo.Key, 1, null);
        }

        // Medidores con lecturas mensuales desde hace seis meses (el gas sube en invierno).
        foreach (var (codigo, nombre, tipo, unidad, tarifa, consumoMes, maquina) in new (string, string, string, string, double, double, string?)[]
        {
            ("LUZ-01", "Empalme eléctrico principal", "ELECTRICIDAD", "kWh", 165, 18000, null),
            ("GAS-01", "Gas de los hornos y marmitas", "GAS", "m³", 1150, 2200, "Horno rotativo"),
            ("AGUA-01", "Agua potable de la planta", "AGUA", "m³", 950, 420, null),
        })
        {
            var (medidorId, error) = EnergiaSeguridadService.GuardarMedidor(null, codigo, nombre, tipo, unidad,
                maquina == null ? null : MaquinaId(cn, maquina), tarifa, true);
            // A medidor that fails to save gets no readings; readings go on whether the medidor is
            // new or updated.
            if (error != null) continue;
            double lectura = 100000;
            var inicioMes = new DateTime(hoy.Year, hoy.Month, 1);
            // Seven monthly readings from the first of the month six months back to this month's
            // first, starting at 100000.
            for (var fecha = inicioMes.AddMonths(-6); fecha <= hoy; fecha = fecha.AddMonths(1))
            {
                EnergiaSeguridadService.AnotarLectura(medidorId, fecha, Math.Round(lectura), "Lectura del medidor (demostración)");
                double invierno = fecha.Month >= 5 && fecha.Month <= 8 ? 1.35 : 1;
                // Gas rises 35% from May to August; the factor 0.92 + (month % 3) × 0.06 varies
                // between 0.92, 0.98 and 1.04.
                lectura += consumoMes * (tipo == "GAS" ? invierno : 1) * (0.92 + fecha.Month % 3 * 0.06);
            }
            if (hoy.Day > 1)
                EnergiaSeguridadService.AnotarLectura(medidorId, hoy, Math.Round(lectura - consumoMes * (1 - hoy.Day / 30d)),
                    "Lectura de hoy (demostración)");
        }

        // Incidentes de seguridad: un casi accidente abierto y un accidente ya cerrado.
        EnergiaSeguridadService.GuardarIncidente(null, hoy.AddDays(-4), "CASI_ACCIDENTE", MaquinaId(cn, "Sierra de cinta"), "Corte",
            "Operario de corte (demostración)", "La hoja de la sierra se soltó al cortar un perfil; nadie se lastimó.",
            "La hoja estaba gastada y mal tensada.",
            "Revisar la tensión al empezar el turno y cambiar la hoja según su vida útil.", 0, "Jefe de planta");
        long quemadura = EnergiaSeguridadService.GuardarIncidente(null, hoy.AddDays(-20), "ACCIDENTE_STP", MaquinaId(cn, "Horno rotativo"), "Horneado",
            "Panadera (demostración)", "Quemadura leve en el antebrazo al sacar un carro del horno.",
            "No usaba la manga larga de protección.",
            "Se compraron mangas térmicas y se agregaron a la instrucción del horneado.", 0, "Jefa de turno").Item1;
        // Closes the incident only if it was saved with a positive id.
        if (quemadura > 0)
            EnergiaSeguridadService.CerrarIncidente(quemadura);

        // Pasos del cambio de plancha en la impresión offset.
        long etapaOffset = EtapaId(cn, "Impresión offset");
        if (etapaOffset > 0)
        {
            foreach (var (paso, minutos, clase, mejorado, mejora) in new (string, double, string, double?, string)[]
            {
                ("Buscar la plancha nueva y la orden en el archivo", 12, "INTERNA", 0, "Dejarla junto a la prensa antes de terminar el trabajo anterior"),
                ("Desmontar la plancha anterior", 8, "INTERNA", 6, ""),
                ("Montar y registrar la plancha nueva", 15, "INTERNA", 9, "Topes de registro marcados en la plancha"),
                ("Ajustar las tintas con hojas de prueba", 20, "INTERNA", 10, "Tabla de densidad por trabajo guardada"),
                ("Preparar el papel del trabajo siguiente", 10, "EXTERNA", null, ""),
            })
                MejoraContinuaService.GuardarPaso(null, etapaOffset, paso, minutos, clase, mejorado, mejora);
        }

        // Auditorías: la sala de amasado mejora con el tiempo; el pañol todavía no.
        MejoraContinuaService.GuardarAuditoria(null, "Sala de amasado", hoy.AddDays(-62), new[] { 3, 2, 3, 2, 2 }, "Primera revisión (demostración)");
        MejoraContinuaService.GuardarAuditoria(null, "Sala de amasado", hoy.AddDays(-32), new[] { 4, 3, 4, 3, 3 }, "Se marcaron los lugares de los carros");
        // Only the last audit's id is kept, to attach the pending action to it.
        long ultimaAmasado = MejoraContinuaService.GuardarAuditoria(null, "Sala de amasado", hoy.AddDays(-2), new[] { 5, 4, 4, 4, 4 },
            "Muy bien: falta el tablero de limpieza a la vista").Item1;
        if (ultimaAmasado > 0)
            MejoraContinuaService.AgregarAccion(ultimaAmasado, "Poner el tablero de limpieza a la vista", "Jefa de panadería", hoy.AddDays(7));
        long panol = MejoraContinuaService.GuardarAuditoria(null, "Pañol de herramientas", hoy.AddDays(-9), new[] { 2, 1, 2, 1, 2 },
            "Hay herramientas sin lugar y repuestos de otros sectores").Item1;
        if (panol > 0)
            MejoraContinuaService.AgregarAccion(panol, "Jornada de clasificar: sacar lo que no es del pañol", "Encargado de pañol", hoy.AddDays(3));
    }
}
