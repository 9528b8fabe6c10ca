/// <summary>
/// "Resultados del programa". Calcula indicadores del programa de puntos para un período:
/// socios inscritos, puntos emitidos/canjeados/vencidos, saldo vivo, tasa de canje y costo del programa;
/// comparación de los que compran con socio v/s los que compran sin tarjeta;
/// evolución mensual; distribución por forma de pago; actividad por cajero y ranking de socios. Se exporta a Excel y PDF.
/// </summary>
using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services
{
    /// <summary>
    /// Calcular runs every query on one connection, loads consents, point movements, sales,
    /// payment-method names and users into memory, and derives every figure with LINQ before
    /// filling one ResultadosPrograma. Excel and PdfInforme only read that result, so they need
    /// Calcular to run first with the same desde and hasta.
    /// </summary>
    public static class PuntosResultados
    {
        /// <summary>
        /// Segment labels are stored as text in SocioResultado.Segmento, and Activos is counted by
        /// comparing against SegPerdido, so renaming a value changes both what is shown and what is
        /// counted.
        /// </summary>
        public const string SegMejor = "Mejor", SegFrecuente = "Frecuente", SegOcasional = "Ocasional",
            SegNuevo = "Nuevo", SegRiesgo = "En riesgo", SegPerdido = "Perdido";

        /// <summary>
        /// Parses a database value with the invariant culture and keeps any time of day, which is
        /// why the period checks below compare against the exclusive bound fin instead of hasta.
        /// </summary>
        private static DateTime Dia(object? v) => DateTime.Parse(Convert.ToString(v)!, CultureInfo.InvariantCulture);
        /// <summary>
        /// Formats a date as yyyy-MM-dd to match SQLite's date() output in the BETWEEN filter of
        /// the sales query.
        /// </summary>
        private static string Fecha(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>Calcula los resultados del programa entre desde y hasta, ambos días incluidos.</summary>
        public static ResultadosPrograma Calcular(DateTime desde, DateTime hasta)
        {
            desde = desde.Date; hasta = hasta.Date;
            // fin is the exclusive upper bound: with hasta on 31 Mar, fin is 1 Apr at 00:00, so a
            // record at 31 Mar 18:30 still counts.
            DateTime fin = hasta.AddDays(1);
            // Only InactivosMeses and ValorPunto are read from the settings; ValorPunto is passed
            // through to the result.
            var a = PuntosService.Ajustes();
            // Clamped to at least 1 so the segment thresholds are never zero; a setting of 0
            // becomes 1 month, meaning lost after 30.4 days and at risk after 15.2.
            int inac = Math.Max(1, a.InactivosMeses);

            using var cn = Db.Open();

            // Consentimientos del programa de clientes: la inscripción la registra el cajero.
            var cons = Db.Query(cn, @"SELECT c.cliente_id, c.accion, c.fecha, IFNULL(c.usuario_id, 0) AS usuario_id, IFNULL(k.razon_social, '') AS nombre, IFNULL(k.rut, '') AS rut
                                       FROM puntos_consentimientos c LEFT JOIN clientes k ON k.id = c.cliente_id
                                      WHERE c.finalidad = 'PROGRAMA' AND IFNULL(c.borrado,0) = 0 ORDER BY c.fecha, c.id")
                .Select(r => (cliente: Convert.ToInt64(r["cliente_id"]), accion: Convert.ToString(r["accion"]) ?? "", fecha: Dia(r["fecha"]),
                              usuario: Convert.ToInt64(r["usuario_id"]), nombre: Convert.ToString(r["nombre"]) ?? "", rut: Convert.ToString(r["rut"]) ?? "")).ToList();
            // Estado vigente del consentimiento (última decisión) por cliente.
            var socios = cons.Where(c => c.fecha < fin).GroupBy(c => c.cliente).Select(g => g.Last()).Where(c => c.accion == "ACEPTA").ToList();
            // Unlike socios, this takes the latest acceptance date per client from every consent
            // with no date cutoff, and the ranking uses it as the enrollment date.
            var inscritos = cons.Where(c => c.accion == "ACEPTA").GroupBy(c => c.cliente).ToDictionary(g => g.Key, g => g.Last().fecha);

            // Counts current members whose latest decision is an acceptance inside the period, so
            // someone who withdrew earlier and accepted again counts as new.
            int nuevos = socios.Count(s => s.fecha >= desde && s.fecha < fin);
            // Counts withdrawal events, not clients, so one client who withdraws twice in the
            // period adds 2.
            int retiros = cons.Count(c => c.accion == "RETIRA" && c.fecha >= desde && c.fecha < fin);

            // Movimientos de puntos. El punto se crea al pagar (movimiento GANA con venta_id) pero se cuenta en el PERÍODO
            // DE LA VENTA, no en el de la confirmación: cobrar hoy y confirmar mañana no corre la venta de mes.
            var movs = Db.Query(cn, @"SELECT m.id, m.cliente_id, IFNULL(m.venta_id, 0) AS venta_id, m.tipo, m.puntos, m.monto, m.fecha, m.vence_en, IFNULL(m.usuario_id, 0) AS usuario_id
                                   FROM puntos_movimientos m WHERE IFNULL(m.borrado,0) = 0 ORDER BY m.fecha, m.id")
                .Select(r => (m: new MovimientoPuntos(Convert.ToInt64(r["id"]), Convert.ToInt64(r["cliente_id"]), Convert.ToInt64(r["venta_id"]), Convert.ToString(r["tipo"]) ?? "", Convert.ToInt64(r["puntos"]), Convert.ToDouble(r["monto"]), "",
                                              Dia(r["fecha"]), r["vence_en"] == null ? null : Dia(r["vence_en"]), ""), usuario: Convert.ToInt64(r["usuario_id"]))).ToList();
            // Each client's movement list keeps the query's fecha, id order and is the input for
            // the balance calculation.
            var porSocio = movs.GroupBy(m => m.m.ClienteId).ToDictionary(g => g.Key, g => g.Select(x => x.m).ToList());
            // A sale's date is taken as the earliest date among all movements carrying that
            // venta_id: a VENTA on 31 Jan and a GANA on 1 Feb both resolve to 31 Jan.
            var fechaCompra = movs.Where(m => m.m.VentaId > 0).GroupBy(m => m.m.VentaId).ToDictionary(g => g.Key, g => g.Min(m => m.m.Fecha));
            // La fecha de la venta quita el desfase con que se creó el punto. Sin venta (una recarga), manda la suya.
            DateTime FechaDePunto(MovimientoPuntos m) => m.VentaId > 0 && fechaCompra.TryGetValue(m.VentaId, out var f) ? f : m.Fecha;
            // Both the period totals and the monthly breakdown go through this test, so they agree
            // on which period a movement belongs to.
            bool EnPeriodo(MovimientoPuntos m) => FechaDePunto(m) >= desde && FechaDePunto(m) < fin;
            var movsPer = movs.Where(m => EnPeriodo(m.m)).ToList();
            // Sum of points earned, using the sale date to place each movement in the period.
            long emitidos = movsPer.Where(m => m.m.Tipo == "GANA").Sum(m => m.m.Puntos);
            // Redemptions are stored as negative points and negated here: a CANJE of -500 adds
            // 500.
            long canjeados = -movsPer.Where(m => m.m.Tipo == "CANJE").Sum(m => m.m.Puntos);

            // Saldo vivo y puntos vencidos a la fecha del corte.
            long saldoVivo = 0, vencidos = 0;
            // Available points at the cutoff per member, reused in the ranking's Saldo column.
            var disponiblePorSocio = new Dictionary<long, long>();
            // Only clients whose last decision is an acceptance contribute, so a withdrawn
            // client's remaining points are left out of saldoVivo.
            foreach (var s in socios)
            {
                // Uses movements recorded before the end of hasta, evaluated at hasta; this
                // filters on the movement's own date, not the sale date.
                var sal = PuntosService.CalcularSaldo((porSocio.GetValueOrDefault(s.cliente) ?? new List<MovimientoPuntos>()).Where(m => m.Fecha < fin), hasta);
                // The same balance at the day before desde gives the expiries that had already
                // happened; the difference is what expired in the period, for example 120 minus 80
                // gives 40.
                var salAnt = PuntosService.CalcularSaldo((porSocio.GetValueOrDefault(s.cliente) ?? new List<MovimientoPuntos>()).Where(m => m.Fecha < desde), desde.AddDays(-1));
                disponiblePorSocio[s.cliente] = sal.Disponibles;
                saldoVivo += sal.Disponibles;
                // Math.Max keeps a negative difference from lowering the total.
                vencidos += Math.Max(0, sal.Vencidos - salAnt.Vencidos);
            }

            // Ventas del período y atribución a socio (la que lleva el puntos_movimientos de tipo VENTA enlazado).
            // Se trae la fecha de la venta a propósito: el cliente sale del movimiento, pero el período sale de la venta.
            var ventas = Db.Query(cn, @"SELECT v.id, v.fecha, v.total, IFNULL(v.medio_pago_id, 0) AS medio_pago_id
                                     FROM ventas v WHERE v.es_venta = 1 AND IFNULL(v.borrado,0) = 0 AND UPPER(TRIM(IFNULL(v.estado_documento,''))) <> 'ANULADO'
                                      AND date(v.fecha) BETWEEN $i AND $f",
                ("$i", Fecha(desde)), ("$f", Fecha(hasta)))
                .Select(r => (id: Convert.ToInt64(r["id"]), fecha: Dia(r["fecha"]), total: Convert.ToDouble(r["total"]), medio: Convert.ToInt64(r["medio_pago_id"]))).ToList();
            // Links each sale to the client of its first VENTA movement; it is built from all
            // movements because the SQL filter has already limited the sales to the period.
            var enlace = movs.Where(m => m.m.Tipo == "VENTA" && m.m.VentaId > 0).GroupBy(m => m.m.VentaId).ToDictionary(g => g.Key, g => g.First().m.ClienteId);
            var conSocio = ventas.Where(v => enlace.ContainsKey(v.id)).ToList();
            var sinSocio = ventas.Where(v => !enlace.ContainsKey(v.id)).ToList();
            // Distinct members with at least one linked sale in the period.
            int sociosQueCompraron = conSocio.Select(v => enlace[v.id]).Distinct().Count();

            // Puntos emitidos por venta del socio (ganados), para el indicador de programa y por forma de pago.
            var nombresMedio = Db.Query(cn, "SELECT id, tipo FROM medios_de_pago").ToDictionary(r => Convert.ToInt64(r["id"]), r => Convert.ToString(r["tipo"]) ?? "");
            // Earned points per sale, restricted to the period by sale date, so sales whose points
            // fall outside the period add 0 below.
            var ganadosPorVenta = movsPer.Where(m => m.m.Tipo == "GANA" && m.m.VentaId > 0).GroupBy(m => m.m.VentaId).ToDictionary(g => g.Key, g => g.Sum(m => m.m.Puntos));
            // Groups member sales by payment method; an id of 0 is labelled "Sin forma de pago",
            // and an id of 7 missing from medios_de_pago becomes "Medio 7".
            var medios = conSocio.GroupBy(v => v.medio).Select(g => new MedioPuntos(
                nombresMedio.GetValueOrDefault(g.Key, g.Key == 0 ? "Sin forma de pago" : "Medio " + g.Key),
                g.Sum(v => ganadosPorVenta.GetValueOrDefault(v.id)), g.Count(), g.Sum(v => v.total)))
                .OrderByDescending(m => m.Puntos).ThenByDescending(m => m.Monto).ToList();

            // Por mes (puntos emitidos/canjeados + compradores del programa en el mes de la venta).
            var meses = new List<MesPuntos>();
            // Starts on the first of desde's month and runs while that first day is not after
            // hasta: 15 Jan to 10 Mar yields Jan, Feb and Mar.
            for (var m = new DateTime(desde.Year, desde.Month, 1); m <= hasta; m = m.AddMonths(1))
            {
                // Draws only from movsPer, so the first and last months hold only the part of the
                // month inside the period.
                var movM = movsPer.Where(x => FechaDePunto(x.m).Year == m.Year && FechaDePunto(x.m).Month == m.Month).ToList();
                // Labels use the short month name plus a two-digit year; the last value counts
                // distinct clients with a VENTA movement that month.
                meses.Add(new MesPuntos($"{MesesCortos[m.Month - 1]} {m:yy}",
                    movM.Where(x => x.m.Tipo == "GANA").Sum(x => x.m.Puntos),
                    -movM.Where(x => x.m.Tipo == "CANJE").Sum(x => x.m.Puntos),
                    movM.Where(x => x.m.Tipo == "VENTA").Select(x => x.m.ClienteId).Distinct().Count()));
            }

            // Socios: compras, monto, ganados, saldo, última compra y su segmento.
            var ultimaCompra = movs.Where(m => m.m.Tipo == "VENTA" && m.m.Fecha < fin)
                .GroupBy(m => m.m.ClienteId).ToDictionary(g => g.Key, g => g.Max(m => m.m.Fecha));
            // Purchase count and amount per member in the period, keyed through the sale-to-client
            // link; members with no purchases are not present.
            var ventasSocio = conSocio.GroupBy(v => enlace[v.id]).ToDictionary(g => g.Key, g => (compras: g.Count(), monto: g.Sum(v => v.total)));
            // Points earned per client in the period, placed by sale date.
            var ganadosSocio = movsPer.Where(m => m.m.Tipo == "GANA").GroupBy(m => m.m.ClienteId).ToDictionary(g => g.Key, g => g.Sum(m => m.m.Puntos));
            // Umbral para "Mejor": el monto del 20 % superior entre los socios con dos o más compras.
            var montosMedianos = ventasSocio.Values.Where(c => c.compras >= 2).Select(c => c.monto).OrderByDescending(x => x).ToList();
            // Sorts amounts in descending order and picks index ceil(n·0.2)−1. With 7 qualifying
            // members that is ceil(1.4)−1 = 1, the second-highest amount. With none,
            // double.MaxValue means nobody reaches Mejor.
            double montoParaMejor = montosMedianos.Count > 0 ? montosMedianos[Math.Max(0, (int)Math.Ceiling(montosMedianos.Count * 0.2) - 1)] : double.MaxValue;
            var ranking = new List<SocioResultado>();
            foreach (var s in socios)
            {
                // A missing member yields the default tuple (0, 0), which the segment rules read
                // as no purchases.
                var v = ventasSocio.GetValueOrDefault(s.cliente);
                // The last purchase comes from VENTA movements up to the cutoff at any earlier
                // time, not just inside the period.
                var ult = ultimaCompra.TryGetValue(s.cliente, out var u) ? (DateTime?)u : null;
                var inscrito = inscritos.GetValueOrDefault(s.cliente, s.fecha);
                // Days since the last purchase, or since enrollment when there was none; both
                // sides are at midnight, so the value is whole days.
                double diasUlt = ult.HasValue ? (hasta - ult.Value.Date).TotalDays : (hasta - inscrito.Date).TotalDays;
                // The first matching rule wins. With inac = 6, lost means 182.4 days or more and
                // at risk means 91.2. A member with 3 high-amount purchases whose last was 100
                // days ago becomes Mejor, because that test comes before the at-risk test. A
                // member enrolled before desde with no purchases for 50 days ends as Ocasional.
                string seg = !ult.HasValue && inscrito >= desde ? SegNuevo :
                             diasUlt >= inac * 30.4 ? SegPerdido :
                             inscrito >= desde && v.compras <= 1 ? SegNuevo :
                             v.compras >= 2 && v.monto >= montoParaMejor ? SegMejor :
                             diasUlt >= inac * 15.2 ? SegRiesgo :
                             v.compras >= 2 ? SegFrecuente : SegOcasional;
                ranking.Add(new SocioResultado(s.cliente, s.nombre, s.rut, inscrito, v.compras, v.monto,
                    ganadosSocio.GetValueOrDefault(s.cliente), disponiblePorSocio.GetValueOrDefault(s.cliente), ult, seg));
            }
            // Every member not marked Perdido counts as active, including Nuevo and Ocasional.
            int activos = ranking.Count(r => r.Segmento != SegPerdido);

            // Cajeros: nombre visible del usuario.
            var nombresUsuario = Db.Query(cn, "SELECT id, usuario, IFNULL(nombre_completo, '') AS nombre FROM usuarios").ToDictionary(r => Convert.ToInt64(r["id"]), r => { var n = Convert.ToString(r["nombre"]) ?? ""; return n.Trim().Length > 0 ? n : Convert.ToString(r["usuario"]) ?? ""; });
            // Users are grouped by display name, so two users with the same name are merged. An id
            // of 0 and unknown ids both become "(sin usuario)".
            string Quien(long id) => id > 0 && nombresUsuario.TryGetValue(id, out var n) ? n : "(sin usuario)";
            // Counts acceptance events recorded by each user in the period.
            var inscripciones = cons.Where(c => c.accion == "ACEPTA" && c.fecha >= desde && c.fecha < fin).GroupBy(c => Quien(c.usuario)).ToDictionary(g => g.Key, g => g.Count());
            // Cashier redemptions are placed by the movement's own date, not the sale date, and
            // only negative CANJE rows count; points are negated to positive.
            var canjes = movs.Where(m => m.m.Tipo == "CANJE" && m.m.Puntos < 0 && m.m.Fecha >= desde && m.m.Fecha < fin).GroupBy(m => Quien(m.usuario)).ToDictionary(g => g.Key, g => (n: g.Count(), pts: -g.Sum(m => m.m.Puntos)));
            // Adjustments keep their sign, so +100 and -30 by the same user net to 70.
            var ajustesU = movs.Where(m => m.m.Tipo == "AJUSTE" && m.m.Fecha >= desde && m.m.Fecha < fin).GroupBy(m => Quien(m.usuario)).ToDictionary(g => g.Key, g => (n: g.Count(), pts: g.Sum(m => m.m.Puntos)));
            // Joins users from the three groups. A user missing from one group gets zeros from the
            // default tuple or int, and the list is sorted by total actions.
            var cajeros = inscripciones.Keys.Concat(canjes.Keys).Concat(ajustesU.Keys).Distinct()
                .Select(u => new CajeroPuntos(u, inscripciones.GetValueOrDefault(u), canjes.GetValueOrDefault(u).n, canjes.GetValueOrDefault(u).pts, ajustesU.GetValueOrDefault(u).n, ajustesU.GetValueOrDefault(u).pts))
                .OrderByDescending(c => c.Inscripciones + c.Canjes + c.Ajustes).ToList();

            // Only base figures are set here; properties such as Inactivos, TasaCanje or
            // TicketSocios that the exports read belong to ResultadosPrograma. The ranking is
            // ordered by amount, then by balance.
            return new ResultadosPrograma
            {
                Socios = socios.Count, Nuevos = nuevos, Retiros = retiros, Activos = activos,
                Emitidos = emitidos, Canjeados = canjeados, Vencidos = vencidos, SaldoVivo = saldoVivo, ValorPunto = a.ValorPunto,
                VentasSocios = conSocio.Count, MontoSocios = conSocio.Sum(v => v.total),
                VentasSinSocio = sinSocio.Count, MontoSinSocio = sinSocio.Sum(v => v.total), SociosQueCompraron = sociosQueCompraron,
                Meses = meses, Medios = medios, Cajeros = cajeros, MesesInactividad = inac,
                Ranking = ranking.OrderByDescending(r => r.Monto).ThenByDescending(r => r.Saldo).ToList(),
            };
        }

        // ------------------------- exportaciones -------------------------

        private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
        /// <summary>
        /// Indexed by Month − 1 when the monthly labels are built.
        /// </summary>
        private static readonly string[] MesesCortos = { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

        /// <summary>
        /// es-CL grouping turns 1234567 into "$1.234.567".
        /// </summary>
        private static string P(double v) => "$" + v.ToString("N0", Cl);              // pesos
        private static string N(double v) => v.ToString("N0", Cl);                    // números
        /// <summary>
        /// One optional decimal with a comma: 12.34 becomes "12,3 %".
        /// </summary>
        private static string Pct(double v) => v.ToString("0.#", Cl) + " %";           // porcentaje
        private static string F(DateTime? d) => d?.ToString("dd-MM-yyyy") ?? "-";      // fechas

        /// <summary>Exporta los indicadores, el ranking de socios y los desgloses a un libro .xlsx.</summary>
        public static void Excel(ResultadosPrograma r, string ruta, DateTime desde, DateTime hasta)
        {
            // Each row is a label and a value; numbers stay numeric so the sheet can calculate
            // with them, and only the ratios and averages are rounded.
            var resumen = new List<IReadOnlyList<object>>
            {
                new object[] { "Período", $"{desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy}" },
                new object[] { "Socios vigentes", r.Socios }, new object[] { "Nuevos en el período", r.Nuevos },
                new object[] { "Retiros", r.Retiros }, new object[] { $"Activos (compra en los últimos {r.MesesInactividad} meses)", r.Activos },
                new object[] { "Inactivos", r.Inactivos }, new object[] { "Puntos emitidos", r.Emitidos },
                new object[] { "Puntos canjeados", r.Canjeados }, new object[] { "Puntos vencidos", r.Vencidos },
                new object[] { "Saldo vivo (puntos)", r.SaldoVivo }, new object[] { "Saldo vivo en pesos", Math.Round(r.SaldoVivoPesos) },
                new object[] { "Tasa de canje %", Math.Round(r.TasaCanje, 1) }, new object[] { "Costo del programa % (canjes ÷ ventas de socios)", Math.Round(r.CostoPct, 2) },
                new object[] { "Ventas con socio", r.VentasSocios }, new object[] { "Monto con socio", r.MontoSocios }, new object[] { "Ticket promedio con socio", Math.Round(r.TicketSocios) },
                new object[] { "Ventas sin socio", r.VentasSinSocio }, new object[] { "Monto sin socio", r.MontoSinSocio }, new object[] { "Ticket promedio sin socio", Math.Round(r.TicketSinSocio) },
                new object[] { "Participación del programa en las ventas %", Math.Round(r.ParticipacionPct, 1) },
                new object[] { "Compras por socio", Math.Round(r.ComprasPorSocio, 2) },
            };
            // Five sheets in fixed order, each with a header array that matches its row arrays
            // column by column.
            var hojas = new[]
            {
                new HojaXlsx("Resumen", new[] { "Indicador", "Valor" }, resumen),
                new HojaXlsx("Socios", new[] { "Cliente", "RUT", "Inscrito", "Compras", "Monto", "Puntos ganados", "Saldo", "Última compra", "Segmento" },
                    r.Ranking.Select(s => (IReadOnlyList<object>)new object[] { s.Nombre, s.Rut, F(s.Inscrito), s.Compras, s.Monto, s.Ganados, s.Saldo, F(s.Ultima), s.Segmento }).ToList()),
                new HojaXlsx("Por mes", new[] { "Mes", "Emitidos", "Canjeados", "Socios que compraron" },
                    r.Meses.Select(m => (IReadOnlyList<object>)new object[] { m.Mes, m.Emitidos, m.Canjeados, m.Socios }).ToList()),
                new HojaXlsx("Por forma de pago", new[] { "Forma de pago", "Puntos", "Compras", "Monto" },
                    r.Medios.Select(m => (IReadOnlyList<object>)new object[] { m.Medio, m.Puntos, m.Compras, m.Monto }).ToList()),
                new HojaXlsx("Por cajero", new[] { "Usuario", "Inscripciones", "Canjes", "Puntos canjeados", "Ajustes", "Puntos ajustados" },
                    r.Cajeros.Select(c => (IReadOnlyList<object>)new object[] { c.Usuario, c.Inscripciones, c.Canjes, c.PuntosCanjeados, c.Ajustes, c.PuntosAjustados }).ToList()),
            };
            Xlsx.GuardarLibro(ruta, hojas);
        }

        /// <summary>Un informe breve en PDF: los indicadores, los compradores con y sin socio y el resumen por mes.</summary>
        public static void PdfInforme(ResultadosPrograma r, string ruta, DateTime desde, DateTime hasta)
        {
            var pdf = new Pdf();
            // y is the top offset of the next line; it grows downward and is reset to 40 on each
            // new page.
            double y = 40;
            pdf.Texto(40, y, "Resultados del programa de puntos", 16, true); y += 20;
            pdf.Texto(40, y, $"{desde:dd-MM-yyyy} al {hasta:dd-MM-yyyy}", 9, false, "#555555"); y += 18;

            // The page-break check comes before the space is added, so a spacer near the bottom
            // moves to the top of a new page.
            void Espacio(double alto = 13)
            {
                if (y > 742) { pdf.NuevaPagina(); y = 40; }
                y += alto;
            }
            // Each row checks for a page break, draws its cells at the given x positions, and
            // advances 13 units.
            void Fila(string[] celdas, double[] xs, bool negrita = false)
            {
                if (y > 742) { pdf.NuevaPagina(); y = 40; }
                for (int i = 0; i < celdas.Length; i++)
                {
                    // recorta el texto hasta que quepa en su columna.
                    var txt = celdas[i];
                    // Every column except the last drops two characters at a time until the text
                    // is narrower than the gap to the next column minus 6, but never below 2
                    // characters. With columns at 40 and 190, that width is 144.
                    while (i < celdas.Length - 1 && txt.Length > 2 && pdf.Medir(txt, 8.5, negrita) > xs[i + 1] - xs[i] - 6)
                        txt = txt[..^2];
                    pdf.Texto(xs[i], y, txt, 8.5, negrita);
                }
                y += 13;
            }
            // A title adds 6 of space (which may break the page) before drawing in bold at size
            // 11.
            void Titulo(string t) { Espacio(6); pdf.Texto(40, y, t, 11, true); y += 15; }

            // The label column gets up to 284 units of width before the value at 330.
            double[] xd = { 40, 330 };
            Fila(new[] { "Socios vigentes", N(r.Socios) }, xd);
            Fila(new[] { "Nuevos en el período / retiros", N(r.Nuevos) + " / " + N(r.Retiros) }, xd);
            Fila(new[] { $"Activos (compra en los últimos {r.MesesInactividad} meses) / inactivos", N(r.Activos) + " / " + N(r.Inactivos) }, xd);
            Fila(new[] { "Puntos emitidos / canjeados / vencidos", $"{N(r.Emitidos)} / {N(r.Canjeados)} / {N(r.Vencidos)}" }, xd);
            Fila(new[] { "Saldo vivo (lo que los socios pueden canjear)", N(r.SaldoVivo) + " puntos = " + P(r.SaldoVivoPesos) }, xd, true);
            Fila(new[] { "Tasa de canje", Pct(r.TasaCanje) }, xd);
            Fila(new[] { "Costo del programa (canjes ÷ ventas de socios)", Pct(r.CostoPct) }, xd, true);

            Titulo("Con socio y sin socio");
            // These four positions are reused for the comparison table, the payment-method table
            // and the monthly table.
            double[] xc = { 40, 220, 320, 420 };
            Fila(new[] { "", "Ventas", "Monto", "Ticket promedio" }, xc, true);
            Fila(new[] { "Con socio", N(r.VentasSocios), P(r.MontoSocios), P(r.TicketSocios) }, xc);
            Fila(new[] { "Sin socio", N(r.VentasSinSocio), P(r.MontoSinSocio), P(r.TicketSinSocio) }, xc);
            Fila(new[] { "Participación del programa en las ventas", Pct(r.ParticipacionPct), "Compras por socio: " + r.ComprasPorSocio.ToString("0.0", Cl), "" }, xc);

            // The section is left out when no member sale was made in the period.
            if (r.Medios.Count > 0)
            {
                Titulo("Puntos por forma de pago");
                Fila(new[] { "Forma de pago", "Puntos", "Compras", "Monto" }, xc, true);
                foreach (var m in r.Medios) Fila(new[] { m.Medio, N(m.Puntos), N(m.Compras), P(m.Monto) }, xc);
            }
            // The monthly table appears only when the period spans more than one calendar month.
            if (r.Meses.Count > 1)
            {
                Titulo("Por mes");
                Fila(new[] { "Mes", "Emitidos", "Canjeados", "Socios que compraron" }, xc, true);
                foreach (var m in r.Meses) Fila(new[] { m.Mes, N(m.Emitidos), N(m.Canjeados), N(m.Socios) }, xc);
            }

            Titulo("Socios");
            double[] xr = { 40, 190, 250, 320, 380, 430, 490 };
            Fila(new[] { "Cliente", "Compras", "Monto", "Ganados", "Saldo", "Última", "Segmento" }, xr, true);
            // Draws a thin rule just above the current y, under the header row, then adds 3 units
            // of spacing.
            pdf.Linea(40, y - 2, 572, y - 2, "#BBBBBB", 0.5); y += 3;
            foreach (var s in r.Ranking)
                Fila(new[] { s.Nombre, N(s.Compras), P(s.Monto), N(s.Ganados), N(s.Saldo), F(s.Ultima), s.Segmento }, xr);

            if (r.Cajeros.Count > 0)
            {
                Titulo("Por cajero");
                double[] xca = { 40, 200, 290, 370, 450 };
                Fila(new[] { "Usuario", "Inscripciones", "Canjes", "Pts canjeados", "Ajustes" }, xca, true);
                // The last column combines the adjustment count and net points; being last, it is
                // never trimmed.
                foreach (var c in r.Cajeros) Fila(new[] { c.Usuario, N(c.Inscripciones), N(c.Canjes), N(c.PuntosCanjeados), N(c.Ajustes) + " (" + N(c.PuntosAjustados) + " pts)" }, xca);
            }
            pdf.Guardar(ruta);
        }
    }
}
