namespace PrivoRix.Services;

using System.Globalization;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

/// <summary>
/// Programa de puntos de fidelización: gana puntos por cada peso pagado en caja y los canjea como
/// descuento.
///
/// Incluye el consentimiento: los puntos solo se acumulan a quien firmó el programa, y los datos
/// que recogemos (nombre, RUT, compras, y teléfono y correo si nos los da) solo sirven para la
/// cuenta de puntos. No se usan para venderle. Por eso la autorización es APARTE — es un tratamiento
/// de datos personales.
///
/// Es un programa de la empresa, no por sucursal: comparten el mismo saldo de puntos y los mismos
/// puntajes, como los artículos y los clientes.
/// </summary>
public static class PuntosService
{
    public const string Modulo = "puntos";
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    private const string SelectMovimiento = @"SELECT m.id, m.cliente_id, IFNULL(m.venta_id, 0) AS venta_id, m.tipo, m.puntos, m.monto, m.detalle, m.fecha, m.vence_en, IFNULL(v.doc_numero, '') AS folio
                                                FROM puntos_movimientos m LEFT JOIN ventas v ON v.id = m.venta_id ";

    public static bool Contratado => Session.ModuloActivo(Modulo);
    public static bool EnCaja => Contratado && Ajustes().Activo;

    private static string Fmt(double v) => v.ToString("N0", Cl);

    // ---------------- Ajustes (los fija el dueño en Parámetros) ----------------

    /// <summary>Las finalidades que el cliente autoriza por separado.</summary>
    public const string FinalidadPrograma = "PROGRAMA";
    public const string FinalidadAnalisis = "ANALISIS";

    public static AjustesPuntos Ajustes()
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, @"SELECT puntos_activo, puntos_valor, puntos_minimo, puntos_tope_pct, puntos_vigencia_meses, puntos_inactivos_meses,
                                      puntos_texto_programa, puntos_texto_consentimiento, puntos_texto_analisis, puntos_version
                                 FROM config_empresa WHERE id = 1").FirstOrDefault();
        // Without a company row: inactive, point value 1, no minimum, 100 % cap, no expiry, 24
        // months of inactivity, default texts and version 1.
        if (r is null) return new AjustesPuntos(false, 1, 0, 100, 0, 24, "", "", "", 1);
        string T(string k) => r[k] as string ?? "";
        var (textoPrograma, textoConsent, textoAnalisis) = TextosBase();
        return new AjustesPuntos(
            Convert.ToInt64(r["puntos_activo"] ?? 0L) == 1L,
            Convert.ToDouble(r["puntos_valor"] ?? 1d),
            Convert.ToInt64(r["puntos_minimo"] ?? 0L),
            Convert.ToDouble(r["puntos_tope_pct"] ?? 100d),
            Convert.ToInt32(r["puntos_vigencia_meses"] ?? 0L),
            Convert.ToInt32(r["puntos_inactivos_meses"] ?? 24L),
            T("puntos_texto_programa").Length > 0 ? T("puntos_texto_programa") : textoPrograma,
            T("puntos_texto_consentimiento").Length > 0 ? T("puntos_texto_consentimiento") : textoConsent,
            T("puntos_texto_analisis").Length > 0 ? T("puntos_texto_analisis") : textoAnalisis,
            Convert.ToInt32(r["puntos_version"] ?? 1L));
    }

    /// <summary>Devuelve el motivo si algo no cuadra. Una fila por FORMA DE PAGO (cuánto acumula
    /// pagar con ella), que es lo que el dueño entiende.</summary>
    public static string? GuardarAjustes(AjustesPuntos a, IEnumerable<ReglaPuntos> reglas, IEnumerable<long> categoriasExcluidas)
    {
        // VALIDAR ANTES que nada: si un dato malo llega después de haber cambiado la versión de los
        // textos, el cliente piensa que hay un papel firmable cuyo contenido no corresponde.
        if (a.ValorPunto <= 0) return "El valor del punto debe ser mayor que cero.";
        if (a.MinimoCanje < 0) return "El mínimo para canjear no puede ser negativo.";
        if (a.TopeCanjePct <= 0 || a.TopeCanjePct > 100) return "El tope del canje debe estar entre 1 % y 100 %.";
        if (a.VigenciaMeses < 0 || a.InactivosMeses < 0) return "Los meses no pueden ser negativos.";
        var reglasL = reglas.ToList();
        if (reglasL.Any(r => r.PesosPorPunto < 0)) return "Los pesos por punto no pueden ser negativos.";
        if (a.Activo && !reglasL.Any(r => r.PesosPorPunto > 0)) return "Para activar el programa, al menos una forma de pago debe acumular puntos.";
        // Los textos base no van a la base si el dueño no escribió nada propio — así se pueden mejorar
        // después sin tocar lo guardado.
        string Propio(string texto, string partida) => texto.Trim() == partida ? "" : texto.Trim();
        // El consentimiento y el programa deben ser completos: un dato pendiente sería firmar algo
        // incompleto. Con el programa apagado el dueño todavía está configurando,
        // así que solo se exige cuando se va a encender.
        if (a.TextoConsentimiento.Trim().Length == 0 || a.TextoPrograma.Trim().Length == 0)
            return "Faltan los textos que lee el cliente.";
        // Placeholders are resolved first. Any '[' left means company data is missing or the owner
        // left bracketed text. This is checked only when the program is being switched on.
        if (a.Activo && Resolver(a.TextoConsentimiento + a.TextoPrograma).Contains('['))
            return "Faltan datos en los textos: completa el nombre, el RUT y el correo o teléfono de la empresa en Parámetros, o lo que esté entre corchetes.";
        var (bPrograma, bConsent, bAnalisis) = TextosBase();
        var anterior = Ajustes();
        // The comparison uses the effective texts, with defaults filled in. A text equal to the
        // default therefore does not count as a change just because it is stored empty.
        var textosCambiaron = anterior.TextoPrograma != a.TextoPrograma
                           || anterior.TextoConsentimiento != a.TextoConsentimiento
                           || anterior.TextoAnalisis != a.TextoAnalisis;

        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        Db.Execute(cn, @"UPDATE config_empresa SET puntos_activo = $a, puntos_valor = $v, puntos_minimo = $m, puntos_tope_pct = $t, puntos_vigencia_meses = $vi,
                            puntos_inactivos_meses = $in, puntos_texto_programa = $tp, puntos_texto_consentimiento = $tc, puntos_texto_analisis = $ta, puntos_version = $ve
                          WHERE id = 1",
            ("$a", a.Activo ? 1 : 0), ("$v", a.ValorPunto), ("$m", a.MinimoCanje), ("$t", a.TopeCanjePct),
            ("$vi", a.VigenciaMeses), ("$in", a.InactivosMeses),
            ("$tp", Propio(a.TextoPrograma, bPrograma)), ("$tc", Propio(a.TextoConsentimiento, bConsent)), ("$ta", Propio(a.TextoAnalisis, bAnalisis)),
            ("$ve", anterior.Version + (textosCambiaron ? 1 : 0)));
        // Cada forma de pago su cuota.
        foreach (var r in reglasL)
        {
            // Only rows that are not deleted are updated. When none exists, a new row is inserted.
            var existe = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM puntos_medios WHERE medio_pago_id = $m AND IFNULL(borrado,0) = 0", ("$m", r.MedioId)) > 0;
            Db.Execute(cn, existe
                ? "UPDATE puntos_medios SET pesos_por_punto = $p WHERE medio_pago_id = $m AND IFNULL(borrado,0) = 0"
                : "INSERT INTO puntos_medios (medio_pago_id, pesos_por_punto) VALUES ($m, $p)",
                ("$m", r.MedioId), ("$p", r.PesosPorPunto));
        }

        // EXCEPCIONES: qué categorías no acumulan. Se marca o desmarca la fila como borrada.
        var marcadas = categoriasExcluidas.ToHashSet();
        var yaExcluidas = Db.Query(cn, "SELECT categoria_id FROM puntos_exclusiones WHERE IFNULL(borrado,0) = 0").Select(x => Convert.ToInt64(x["categoria_id"])).ToHashSet();
        // Categories no longer marked are soft-deleted rather than removed.
        foreach (var quitar in yaExcluidas.Except(marcadas))
            Db.Execute(cn, "UPDATE puntos_exclusiones SET borrado = 1 WHERE categoria_id = $c", ("$c", quitar));
        foreach (var agregar in marcadas.Except(yaExcluidas))
        {
            // A row previously marked deleted is reused. An insert happens only when no row for
            // that category exists at all.
            if (Db.Execute(cn, "UPDATE puntos_exclusiones SET borrado = 0 WHERE categoria_id = $c", ("$c", agregar)) == 0)
                Db.Execute(cn, "INSERT INTO puntos_exclusiones (categoria_id) VALUES ($c)", ("$c", agregar));
        }
        tx.Commit();
        return null;
    }

    /// <summary>Lo que arma la tabla: una fila por forma de pago.</summary>
    public static List<ReglaPuntos> Reglas()
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT m.id, m.tipo, IFNULL((SELECT p.pesos_por_punto FROM puntos_medios p WHERE p.medio_pago_id = m.id AND IFNULL(p.borrado,0) = 0 ORDER BY p.id DESC LIMIT 1), 0) AS pesos
                                FROM medios_de_pago m
                               WHERE m.activado = 1 AND IFNULL(m.borrado,0) = 0 AND UPPER(m.tipo) NOT IN ('ANULADO', 'ABONOS', 'DEBE')
                               ORDER BY m.id")
            .Select(r => new ReglaPuntos(Convert.ToInt64(r["id"]), Convert.ToString(r["tipo"]) ?? "", Convert.ToDouble(r["pesos"]))).ToList();
    }

    /// <summary>Las categorías de la empresa y cuáles no acumulan.</summary>
    public static List<(long Id, string Nombre, bool Excluida)> Categorias()
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT c.id, c.nombre, EXISTS (SELECT 1 FROM puntos_exclusiones e WHERE e.categoria_id = c.id AND IFNULL(e.borrado,0) = 0) AS ex
                                FROM categorias c ORDER BY c.nombre")
            .Select(r => (Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "", Convert.ToInt64(r["ex"]) == 1)).ToList();
    }

    // Los textos base para el cliente; el dueño los puede reemplazar por los suyos en Parámetros.
    public static (string Programa, string Consentimiento, string Analisis) TextosBase() => (
        "Con el programa de puntos de {empresa}, cada compra suma puntos a su cuenta y, al juntar los necesarios, los puede canjear como descuento en una compra siguiente. Para acumular basta con dar su RUT en la caja. Inscribirse es voluntario y gratis: si prefiere no hacerlo, compra igual que siempre.",
        "{empresa}, RUT {rut}, es responsable de sus datos. Con su autorización guardaremos su nombre, su RUT, las compras asociadas y, si nos los entrega, su teléfono y su correo, con la única finalidad de administrar su cuenta de puntos: acumularlos, informarle su saldo y canjearlos. El teléfono y el correo son opcionales y solo los usaremos para avisarle sobre su cuenta de puntos. No los compartiremos con terceros, salvo que la ley lo exija. Los conservaremos mientras participe en el programa. El programa es para mayores de 18 años. Su autorización es voluntaria y puede retirarla cuando quiera, sin dar motivos; al retirarla deja de acumular y pierde los puntos que tenga. También puede pedir acceso a sus datos, rectificarlos, suprimirlos, oponerse a su uso, bloquearlos o llevarlos a otro proveedor en {contacto}.",
        "Además, autorizo analizar mis compras (productos, frecuencia y gasto) para conocer mis preferencias y mejorar la atención. Es opcional: si no marco esta casilla, igual acumulo puntos.");

    /// <summary>Rellena lo que va entre llaves con los datos de la empresa. Va en el MOMENTO EN QUE SE
    /// MUESTRA, no al guardar el texto: así si después cambia el RUT o el mail, el texto no queda con
    /// el dato viejo.</summary>
    public static string Resolver(string texto)
    {
        using var cn = Db.Open();
        var r = Db.Query(cn, "SELECT nombre, nombre_fantasia, rut, email, fono FROM config_empresa WHERE id = 1").FirstOrDefault();
        // Values that are blank after trimming count as missing, so a placeholder is shown
        // instead.
        string V(string k) => r?[k] as string is { } s && s.Trim().Length > 0 ? s.Trim() : "";
        // The trade name takes priority over the legal name.
        var empresa = V("nombre_fantasia").Length > 0 ? V("nombre_fantasia") : V("nombre");
        // Email and phone are joined with " o ". Either one alone is used as it is.
        var contacto = string.Join(" o ", new[] { V("email"), V("fono") }.Where(x => x.Length > 0));
        return texto
            .Replace("{empresa}", empresa.Length > 0 ? empresa : "[nombre de la empresa]")
            .Replace("{rut}", V("rut").Length > 0 ? V("rut") : "[RUT]")
            .Replace("{contacto}", contacto.Length > 0 ? contacto : "[correo o teléfono de contacto]");
    }

    /// <summary>Los ajustes con los textos ya rellenos, SOLO para lo que VA AL CLIENTE (el papel que
    /// firma, el aviso en la caja). No para guardar: el dueño tiene que seguir viendo —y editando—
    /// las llaves en Parámetros.</summary>
    public static AjustesPuntos ParaCliente()
    {
        var a = Ajustes();
        // The record is copied with "with", so the stored settings keep their braces.
        return a with { TextoPrograma = Resolver(a.TextoPrograma), TextoConsentimiento = Resolver(a.TextoConsentimiento), TextoAnalisis = Resolver(a.TextoAnalisis) };
    }

    /// <summary>"Gana 1 punto por cada $100 pagados" y cuánto vale, para que el operador se lo explique.</summary>
    public static string ExplicarReglas(AjustesPuntos a, IEnumerable<ReglaPuntos> reglas)
    {
        // Only payment methods that actually earn points are explained.
        var r = reglas.Where(r => r.PesosPorPunto > 0).ToList();
        if (r.Count == 0) return "Ninguna forma de pago acumula puntos todavía.";
        // Las que dan lo mismo van juntas ("cada $100 pagados con Efectivo, Tarjeta o Cheque"): decir
        // las mismas reglas tres veces es justo lo que les parece complicado a los dueños.
        var porCuota = r.GroupBy(r => r.PesosPorPunto).OrderBy(g => g.Key)
            .Select(g => $"1 punto por cada ${Fmt(g.Key)} pagados con " + string.Join(", ", g.Select(r => NombreMedio(r.Medio))));
        var partes = new List<string> { "Gana " + string.Join("; ", porCuota) + "." };
        partes.Add($"Cada punto vale ${Fmt(a.ValorPunto)} de descuento" +
            (a.MinimoCanje > 0 ? $" y se canjea desde {Fmt(a.MinimoCanje)} puntos" : "") +
            (a.TopeCanjePct < 100 ? $", hasta el {a.TopeCanjePct.ToString("0.##", Cl)} % de la compra." : "."));
        partes.Add(a.VigenciaMeses > 0 ? $"Los puntos expiran a los {a.VigenciaMeses} meses de la compra." : "Los puntos no expiran.");
        return string.Join(" ", partes);
    }

    internal static string NombreMedio(string m)
    {
        // Mayúscula solo al comienzo: "EFECTIVO" se lee "Efectivo".
        return m.Length == 0 ? m : char.ToUpper(m[0]) + m[1..].ToLowerInvariant();
    }

    /// <summary>Puntos que gana una venta según sus cobros: cada forma de pago con su cuota.
    /// factorBase deja fuera de la base lo excluido y lo anulado por notas.</summary>
    public static long PuntosDeCobros(IEnumerable<(long Medio, double Monto)> cobros, double factorBase, IReadOnlyDictionary<long, double> pesosPorMedio)
    {
        // Los pesos son PROPIOS de cada forma de pago: la plata de cada medio pasa por SU cuota,
        // y se redondea a dos decimales antes de dividir.
        return cobros.GroupBy(c => c.Medio).Sum(g =>
        {
            // A payment method with no rate, or a rate of 0 or less, earns nothing.
            if (!pesosPorMedio.TryGetValue(g.Key, out var peso) || peso <= 0) return 0L;
            // The paid amount is scaled by factorBase and rounded to 2 decimals before dividing.
            // For example, 7.000 × 0,7 = 4.900 with 100 pesos per point gives 49 points.
            var pagado = Math.Round(g.Sum(c => c.Monto) * factorBase, 2);
            // The result is floored, so partial points are lost per payment method, not per sale.
            // For example, 150 in cash and 150 by card at 100 each give 1 + 1 = 2 points, not 3.
            return (long)Math.Floor(pagado / peso);
        });
    }

    /// <summary>Cuánto puede canjear como máximo en una compra: el saldo, el tope de la compra. Sin esto,
    /// una venta de $10.000 pagada con puntos saldría gratis.</summary>
    public static long MaximoCanje(long disponibles, double totalCompra, AjustesPuntos a)
    {
        // A balance below the redemption minimum allows nothing, even if the cap would allow some.
        if (a.ValorPunto <= 0 || disponibles <= 0 || disponibles < a.MinimoCanje) return 0;
        // The cap is a percentage of the purchase, floored to whole pesos and then to whole
        // points. For example, a total of 10.000 with a 50 % cap gives 5.000 pesos. With a point
        // worth 2, that is 2.500 points, limited again by the available balance.
        var maxPesos = Math.Floor(totalCompra * a.TopeCanjePct / 100.0);
        var maxPuntos = (long)Math.Floor(maxPesos / a.ValorPunto);
        return Math.Min(disponibles, maxPuntos);
    }

    // ---------------- Saldo ----------------

    /// <summary>El saldo NO se guarda: se calcula de los movimientos. Un saldo guardado se corrompe con
    /// una anulación y nadie se da cuenta; recalculado siempre cuadra.</summary>
    public static SaldoPuntos CalcularSaldo(IEnumerable<MovimientoPuntos> movimientos, DateTime hoy)
    {
        var ms = movimientos.OrderBy(m => m.Fecha).ThenBy(m => m.Id).ToList();

        // Lo de una misma venta se junta: lo ganado en un pozo y lo canjeado en otro. Los ajustes, los
        // retiros y lo que no viene de una venta entran uno por uno.
        var pozos = new List<(DateTime Fecha, long Puntos, DateTime? Vence, bool Canje)>();
        // All GANA rows of one sale are merged into a single pool, using the first row's date and
        // expiry. Later corrections therefore net against the original earning rather than
        // spending older lots. For example, +120 and then -20 form one lot of 100.
        foreach (var gVenta in ms.Where(m => m.Tipo == "GANA" && m.VentaId > 0).GroupBy(m => m.VentaId))
            pozos.Add((gVenta.First().Fecha, gVenta.Sum(m => m.Puntos), gVenta.First().VenceEn, false));
        // CANJE rows of one sale also net together. A redemption of -500 and its refund of +500
        // after a void add up to 0 and consume nothing.
        foreach (var gVenta in ms.Where(m => m.Tipo == "CANJE" && m.VentaId > 0).GroupBy(m => m.VentaId))
            pozos.Add((gVenta.First().Fecha, gVenta.Sum(m => m.Puntos), null, true));
        // Adjustments, withdrawals and movements without a sale enter one by one. A GANA with no
        // sale keeps its own expiry.
        foreach (var m in ms.Where(m => m.Tipo is "AJUSTE" or "RETIRO" || ((m.Tipo is "GANA" or "CANJE") && !(m.VentaId > 0))))
            pozos.Add((m.Fecha, m.Puntos, m.VenceEn, m.Tipo == "CANJE"));

        // Cada ganancia queda como un lote con su vencimiento. Lo que se gasta sale de los lotes más
        // antiguos que aún no vencían en esa fecha; si no alcanza, queda como deuda que pagan primero
        // las ganancias siguientes.
        var lotes = new List<(long Puntos, DateTime? Vence)>();
        long deuda = 0;
        long ganados = 0;
        long canjeados = 0;
        // Gains are ordered before spends within the same timestamp, by sorting on points
        // descending. That way a sale's redemption can draw on points earned at the same moment,
        // instead of becoming debt first. For example, +100 and -80 at 10:00 leave a lot of 20 and
        // no debt.
        foreach (var p in pozos.OrderBy(x => x.Fecha).ThenByDescending(x => x.Puntos))
        {
            // Redemptions are stored as negative numbers, so subtracting them adds a positive
            // amount to the redeemed total.
            if (p.Canje) canjeados -= p.Puntos;
            if (p.Puntos > 0)
            {
                // A positive redemption pool, which is a refund, restores balance but is not
                // counted as earned.
                ganados += p.Canje ? 0 : p.Puntos;
                var resto = p.Puntos;
                var pagado = Math.Min(deuda, resto);
                deuda -= pagado;
                resto -= pagado;
                if (resto > 0) lotes.Add((resto, p.Vence));
            }
            else
            {
                var sobrante = -p.Puntos;
                for (var i = 0; i < lotes.Count && sobrante > 0; i++)
                {
                    // A lot that had already expired on the day of the spend cannot pay for it.
                    // The spend moves on to the next lot, and whatever is still uncovered becomes
                    // debt.
                    if (lotes[i].Vence is { } v && v.Date < p.Fecha.Date) continue;
                    var c = Math.Min(lotes[i].Puntos, sobrante);
                    lotes[i] = (lotes[i].Puntos - c, lotes[i].Vence);
                    sobrante -= c;
                }
                // Debt is paid off by the next positive pool before any new lot is created. It is
                // also subtracted from the active total in the final balance.
                deuda += sobrante;
            }
        }

        // Lots whose expiry is before today count as expired, including lots already partly spent.
        // Only the points still left in them are summed.
        var vencidos = lotes.Where(l => l.Vence is { } v && v.Date < hoy.Date).Sum(l => l.Puntos);
        var activos = lotes.Where(l => l.Puntos > 0 && !(l.Vence is { } v && v.Date < hoy.Date)).ToList();

        // Lo próximo a vencer (próximos 30 días), para avisar al cliente.
        var venceProx = activos.Where(l => l.Vence is { } v && v.Date <= hoy.Date.AddDays(30)).Sum(l => l.Puntos);
        // This is the earliest expiry among active lots, or null when none expires.
        var proxima = activos.Where(l => l.Vence is not null).Select(l => l.Vence).OrderBy(v => v).FirstOrDefault();

        // Available equals active lots minus outstanding debt. For example, lots of 300 and debt
        // of 50 give 250. The result can be negative if debt exceeds what is left.
        return new SaldoPuntos(
            activos.Sum(l => l.Puntos) - deuda,
            ganados,
            canjeados,
            vencidos, venceProx, proxima);
    }

    public static SocioPuntos? Socio(long clienteId)
    {
        if (clienteId <= 0) return null;
        using var cn = Db.Open();
        var ultimo = UltimaAccion(cn, clienteId, FinalidadPrograma);
        // Membership is decided only by the latest PROGRAMA consent. A withdrawal after an
        // acceptance means not a member.
        if (ultimo?.Accion != "ACEPTA") return null;
        var c = Db.Query(cn, "SELECT rut, razon_social FROM clientes WHERE id = $c", ("$c", clienteId)).FirstOrDefault();
        if (c is null) return null;
        var a = UltimaAccion(cn, clienteId, FinalidadAnalisis);
        return new SocioPuntos(clienteId, c["rut"] as string ?? "", c["razon_social"] as string ?? "",
            ultimo.Value.Fecha, a?.Accion == "ACEPTA");
    }

    /// <summary>Socios del programa que coinciden con el texto buscado, para el aviso "ya está inscrito".
    /// Palabras en cualquier orden, y se puede buscar por el RUT: así el aviso sirve justo cuando el
    /// cliente corrige un RUT mal escrito y aparece uno ya inscrito.</summary>
    public static List<SocioPuntos> BuscarSocios(string texto, int maximo = 8)
    {
        var palabras = BusquedaTexto.Palabras(texto);
        if (palabras.Count == 0) return new();
        using var cn = Db.Open();
        var nom = BusquedaTexto.SinTildesSql("c.razon_social");
        // The RUT is compared lowercase and without dots or hyphens, and the search word gets the
        // same treatment. For example, "12.345.678-9" matches "123456789".
        var rut = "REPLACE(REPLACE(LOWER(IFNULL(c.rut, '')), '.', ''), '-', '')";
        var con = new List<string>();
        var pars = new List<(string, object)>();
        for (var i = 0; i < palabras.Count; i++)
        {
            // Every word must match either the name or the RUT, because the conditions are joined
            // with AND.
            con.Add($"({nom} LIKE $p{i} OR {rut} LIKE $r{i})");
            pars.Add(($"$p{i}", "%" + palabras[i] + "%"));
            pars.Add(($"$r{i}", "%" + palabras[i].Replace(".", "").Replace("-", "") + "%"));
        }
        // Se traen hasta 60 con algún consentimiento y se filtran con Socio: vale solo si el último
        // movimiento del programa es una aceptación. Se corta en `maximo`.
        var ids = Db.Query(cn, $@"SELECT DISTINCT c.id FROM clientes c
                                   JOIN puntos_consentimientos pc ON pc.cliente_id = c.id AND pc.finalidad = '{FinalidadPrograma}' AND IFNULL(pc.borrado,0) = 0
                                  WHERE IFNULL(c.borrado,0) = 0 AND {string.Join(" AND ", con)}
                                  ORDER BY c.razon_social LIMIT 60", pars.ToArray())
            .Select(r => Convert.ToInt64(r["id"])).ToList();
        var list = new List<SocioPuntos>();
        foreach (var id in ids)
        {
            var s = Socio(id);
            if (s is not null) list.Add(s);
            if (list.Count >= maximo) break;
        }
        return list;
    }

    /// <summary>El último movimiento del consentimiento de UN cliente para UNA finalidad. Es el que vale.</summary>
    private static (string Accion, DateTime Fecha)? UltimaAccion(SqliteConnection cn, long clienteId, string finalidad)
    {
        var r = Db.Query(cn, @"SELECT accion, fecha FROM puntos_consentimientos
                                WHERE cliente_id = $c AND finalidad = $f AND IFNULL(borrado,0) = 0
                                ORDER BY fecha DESC, id DESC LIMIT 1",
            ("$c", clienteId), ("$f", finalidad)).FirstOrDefault();
        // Dates are stored in invariant text, so they are parsed with the invariant culture
        // regardless of the machine's locale.
        return r is null ? null : (Convert.ToString(r["accion"]) ?? "",
            DateTime.Parse(Convert.ToString(r["fecha"])!, CultureInfo.InvariantCulture));
    }

    private static void Consentimiento(SqliteConnection cn, long clienteId, string finalidad, string accion, string texto, int version)
    {
        // Se guarda el texto que vio el cliente y su versión: así se puede probar a qué se inscribió
        // cada uno, aunque después cambie el programa.
        Db.Execute(cn, @"INSERT INTO puntos_consentimientos (cliente_id, finalidad, accion, version, texto, usuario_id, sucursal_id, caja_id)
                         VALUES ($c, $f, $a, $v, $t, $u, $s, $ca)",
            ("$c", clienteId), ("$f", finalidad), ("$a", accion), ("$v", version), ("$t", texto),
            ("$u", Session.UserId > 0 ? Session.UserId : null),
            ("$s", Session.SucursalId > 0 ? Session.SucursalId : null),
            ("$ca", Session.UserId > 0 ? CajaService.Abierta(cn)?.Id : null));
    }

    /// <summary>El programa se le ofrece a un cliente que todavía no está inscrito y que no es empresa.</summary>
    public static bool SePuedeOfrecer(long clienteId)
    {
        if (clienteId <= 0) return false;
        if (Socio(clienteId) is not null) return false;
        // Empresa = a la que se le ha facturado.
        return !EsEmpresa(clienteId);
    }

    /// <summary>Un cliente es empresa si tiene alguna venta con factura.</summary>
    public static bool EsEmpresa(long clienteId)
    {
        if (clienteId <= 0) return false;
        using var cn = Db.Open();
        return Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM ventas WHERE id_cliente = $c AND IFNULL(es_venta,1) = 1
                                        AND UPPER(IFNULL(tipo_documento,'')) LIKE 'FACTURA%' AND IFNULL(borrado,0) = 0", ("$c", clienteId)) > 0;
    }

    // ---------------- Altas ----------------

    /// <summary>
    /// Inscribe a un cliente. EXIGE la autorización explícita — sin ella los puntos no se acumulan.
    /// El análisis de compras se autoriza aparte.
    /// </summary>
    public static string? Inscribir(long clienteId, bool analisis)
    {
        if (clienteId <= 0) return "Elige un cliente.";
        if (EsEmpresa(clienteId)) return "A este cliente se le ha facturado: es empresa y el programa de puntos es para personas.";
        var a = ParaCliente();
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        // Lo firmado queda con su VERSIÓN y su TEXTO: si mañana cambian el programa, se sigue viendo
        // a quién se le leyó cada cosa.
        var firmado = a.TextoPrograma + "\n\n" + a.TextoConsentimiento;
        Consentimiento(cn, clienteId, FinalidadPrograma, "ACEPTA", firmado, a.Version);
        // Analysis consent is recorded only when granted. When it is not given, no row is written,
        // and Socio reads that as not accepted.
        if (analisis) Consentimiento(cn, clienteId, FinalidadAnalisis, "ACEPTA", a.TextoAnalisis, a.Version);
        tx.Commit();
        return null;
    }

    /// <summary>Da o retira el consentimiento para análisis sin tocar el de la cuenta de puntos.</summary>
    public static void CambiarAnalisis(long clienteId, bool acepta)
    {
        var a = ParaCliente();
        using var cn = Db.Open();
        Consentimiento(cn, clienteId, FinalidadAnalisis, acepta ? "ACEPTA" : "RETIRA", a.TextoAnalisis, a.Version);
    }

    /// <summary>
    /// El cliente retira su autorización. Registra el retiro de ambos consentimientos y SUPRIME los
    /// puntos que tenía: sin autorización no hay base para conservarlos. Las ventas quedan — son datos
    /// del comercio —, pero ya no cuentan como datos personales para esta finalidad.
    /// </summary>
    public static string? Retirar(long clienteId)
    {
        var a = ParaCliente();
        // The balance is calculated before the withdrawal rows are written, and then zeroed with a
        // single RETIRO movement.
        var saldo = CalcularSaldo(Movimientos(clienteId), DateTime.Today);
        using var cn = Db.Open();
        using var tx = cn.BeginTransaction();
        Consentimiento(cn, clienteId, FinalidadPrograma, "RETIRA", a.TextoConsentimiento, a.Version);
        Consentimiento(cn, clienteId, FinalidadAnalisis, "RETIRA", a.TextoAnalisis, a.Version);
        // Nothing is written when the balance is zero or negative.
        if (saldo.Disponibles > 0)
            Mover(cn, clienteId, null, "RETIRO", -saldo.Disponibles, 0, "Retiró su autorización", null);
        tx.Commit();
        return null;
    }

    /// <summary>Supresión por derecho del cliente: borra los movimientos. El consentimiento
    /// retirado se conserva como respaldo.</summary>
    public static void Suprimir(SqliteConnection cn, long clienteId)
    {
        // This runs on the caller's connection, so it is part of whatever transaction the caller
        // has open.
        Db.Execute(cn, "UPDATE puntos_movimientos SET borrado = 1 WHERE cliente_id = $c", ("$c", clienteId));
    }

    public static List<ConsentimientoPuntos> Consentimientos(long clienteId)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"SELECT p.finalidad, p.accion, p.version, p.fecha, p.texto, IFNULL(p.caja_id, 0) AS caja, IFNULL(u.usuario, '') AS usuario, IFNULL(s.nombre, '') AS sucursal
                                FROM puntos_consentimientos p
                                LEFT JOIN usuarios u ON u.id = p.usuario_id
                                LEFT JOIN sucursales s ON s.id = p.sucursal_id
                               WHERE p.cliente_id = $c AND IFNULL(p.borrado,0) = 0 ORDER BY p.fecha DESC, p.id DESC", ("$c", clienteId))
            .Select(r => new ConsentimientoPuntos(Convert.ToString(r["finalidad"]) ?? "",
                Convert.ToString(r["accion"]) ?? "", Convert.ToInt32(r["version"]),
                DateTime.Parse(Convert.ToString(r["fecha"])!, CultureInfo.InvariantCulture),
                Convert.ToString(r["usuario"]) ?? "", Convert.ToString(r["sucursal"]) ?? "",
                Convert.ToInt64(r["caja"]), Convert.ToString(r["texto"]) ?? "")).ToList();
    }

    // ---------------- Movimientos ----------------

    private static MovimientoPuntos AMovimiento(Dictionary<string, object?> r) =>
        new(Convert.ToInt64(r["id"]), Convert.ToInt64(r["cliente_id"]), Convert.ToInt64(r["venta_id"]),
            Convert.ToString(r["tipo"]) ?? "", Convert.ToInt64(r[Modulo]), Convert.ToDouble(r["monto"]),
            Convert.ToString(r["detalle"]) ?? "",
            DateTime.Parse(Convert.ToString(r["fecha"])!, CultureInfo.InvariantCulture),
            r["vence_en"] is string v && v.Length > 0 ? DateTime.Parse(v, CultureInfo.InvariantCulture) : null,
            Convert.ToString(r["folio"]) ?? "");

    public static List<MovimientoPuntos> Movimientos(long clienteId)
    {
        using var cn = Db.Open();
        return MovimientosEn(cn, clienteId);
    }

    private static List<MovimientoPuntos> MovimientosEn(SqliteConnection cn, long clienteId) =>
        Db.Query(cn, SelectMovimiento + "WHERE m.cliente_id = $c AND IFNULL(m.borrado,0) = 0 ORDER BY m.fecha, m.id", ("$c", clienteId))
            .Select(AMovimiento).ToList();

    public static SaldoPuntos Saldo(long clienteId) => CalcularSaldo(Movimientos(clienteId), DateTime.Today);

    private static void Mover(SqliteConnection cn, long clienteId, long? ventaId, string tipo, long puntos,
        double monto, string detalle, DateTime? vence, DateTime? fecha = null)
    {
        Db.Execute(cn, @"INSERT INTO puntos_movimientos (cliente_id, venta_id, tipo, puntos, monto, detalle, fecha, vence_en, usuario_id, sucursal_id)
                         VALUES ($c, $v, $t, $p, $m, $d, $f, $ve, $u, $s)",
            ("$c", clienteId), ("$v", ventaId), ("$t", tipo), ("$p", puntos), ("$m", monto), ("$d", detalle),
            ("$f", (fecha ?? DateTime.Now).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)),
            ("$ve", vence?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ("$u", Session.UserId > 0 ? Session.UserId : null),
            ("$s", Session.SucursalId > 0 ? Session.SucursalId : null));
    }

    /// <summary>Suma o resta puntos a mano (corrección, cortesía). Devuelve el motivo si no se pudo.</summary>
    public static string? Ajustar(long clienteId, long puntos, string motivo)
    {
        if (puntos == 0) return "Escribe los puntos a sumar o restar.";
        if (motivo.Trim().Length < 3) return "Escribe el motivo del ajuste.";
        // Only subtractions check the balance. A removal that would leave it below zero is
        // rejected.
        if (puntos < 0 && Saldo(clienteId).Disponibles + puntos < 0)
            return "No se puede dejar el saldo bajo cero.";
        var a = Ajustes();
        using var cn = Db.Open();
        // Si suma, los puntos nuevos vencen como los ganados en una compra.
        Mover(cn, clienteId, null, "AJUSTE", puntos, 0, motivo.Trim(),
            puntos > 0 && a.VigenciaMeses > 0 ? DateTime.Today.AddMonths(a.VigenciaMeses) : null);
        ConsultaVentaService.Auditar(Modulo, "ajuste_puntos", "cliente", clienteId,
            $"Ajuste de {puntos:+0;-0} puntos: {motivo.Trim()}", "info", new { puntos, motivo = motivo.Trim() });
        return null;
    }

    // ---------------- En la venta ----------------

    /// <summary>
    /// Aplica los puntos de una venta al cliente: registra la venta, canjea los que usó y calcula los
    /// que gana.
    /// </summary>
    internal static void AplicarEnVenta(SqliteConnection cn, long ventaId, long clienteId, long canje, double totalCompra, string folio)
    {
        // Throws instead of returning a message so the caller's sale transaction does not commit a
        // sale for someone who is not a member.
        if (UltimaAccion(cn, clienteId, FinalidadPrograma)?.Accion != "ACEPTA")
            throw new InvalidOperationException("Ese cliente no está inscrito en el programa de puntos.");
        // This zero-point VENTA row marks the sale as part of the program. RecalcularEn, Resumen
        // and Reconciliar all look for it, so it must be written before the recalculation.
        Mover(cn, clienteId, ventaId, "VENTA", 0, 0, "Compra N° " + folio, null);
        if (canje > 0)
        {
            var aviso = ValidarCanje(cn, clienteId, canje, totalCompra);
            if (aviso is not null) throw new InvalidOperationException(aviso);
            var a = Ajustes();
            // The peso amount of the redemption is points × point value, rounded. Resumen reports
            // this as the discount.
            Mover(cn, clienteId, ventaId, "CANJE", -canje, Math.Round(canje * a.ValorPunto),
                "Pago con puntos en compra N° " + folio, null);
        }
        // Earned points are computed from what is already stored for the sale, so this must come
        // after its payments are saved.
        RecalcularEn(cn, ventaId);
    }

    /// <summary>Lo que se puede canjear en una venta, o el motivo por el que no. La regla que vale es
    /// esta al guardar — no el aviso de la pantalla —, porque la BD puede cambiar entretanto.</summary>
    public static string? ValidarCanje(long clienteId, long puntos, double totalCompra)
    {
        using var cn = Db.Open();
        return ValidarCanje(cn, clienteId, puntos, totalCompra);
    }

    internal static string? ValidarCanje(SqliteConnection cn, long clienteId, long puntos, double totalCompra)
    {
        var a = Ajustes();
        if (!a.Activo || a.ValorPunto <= 0) return "El programa de puntos no está activo.";
        if (puntos <= 0) return "Escribe los puntos a canjear.";
        if (UltimaAccion(cn, clienteId, FinalidadPrograma)?.Accion != "ACEPTA")
            return "Ese cliente no está inscrito en el programa de puntos.";
        // The balance is computed on the caller's connection, so inside a sale transaction it
        // includes movements already written there.
        var disponibles = CalcularSaldo(MovimientosEn(cn, clienteId), DateTime.Today).Disponibles;
        // The checks run in a fixed order, so the message names the first limit that fails.
        // Balance is checked before the minimum, and the minimum before the cap.
        if (puntos > disponibles) return $"El cliente tiene {Fmt(disponibles)} puntos: no alcanza para canjear {Fmt(puntos)}.";
        if (disponibles < a.MinimoCanje) return $"Para canjear necesita al menos {Fmt(a.MinimoCanje)} puntos acumulados; tiene {Fmt(disponibles)}.";
        if (puntos < a.MinimoCanje) return "El mínimo para canjear es " + Fmt(a.MinimoCanje) + " puntos.";
        var max = MaximoCanje(disponibles, totalCompra, a);
        if (puntos > max) return "En esta compra puede canjear hasta " + Fmt(max) + " puntos.";
        return null;
    }

    /// <summary>
    /// El medio de pago de sistema "Puntos", con el que se cobra el canje. Si no existe se crea, con
    /// id 7 si está libre.
    /// </summary>
    public static long MedioPuntos(SqliteConnection cn)
    {
        // Se busca por TIPO: la fila puede tener otro id que 7.
        var porTipo = Db.Scalar<long>(cn,
            "SELECT IFNULL((SELECT MIN(id) FROM medios_de_pago WHERE UPPER(TRIM(tipo)) = 'PUNTOS'), 0)");
        if (porTipo > 0) return porTipo;
        // Id 7 is used only if it is free. The method is created deactivated, probably so it does
        // not show among the regular payment methods.
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM medios_de_pago WHERE id = 7") == 0)
            Db.Execute(cn, "INSERT INTO medios_de_pago (id, tipo, activado) VALUES (7, 'PUNTOS', 0)");
        else Db.Execute(cn, "INSERT INTO medios_de_pago (tipo, activado) VALUES ('PUNTOS', 0)");
        // The minimum id is returned so that repeated calls give the same row as the lookup by
        // type.
        return Db.Scalar<long>(cn,
            "SELECT MIN(id) FROM medios_de_pago WHERE UPPER(TRIM(tipo)) = 'PUNTOS'");
    }

    /// <summary>Recalcula los puntos de una venta — llamar tras guardar una corrección (folio, total,
    /// medio, anulación). Si la venta nunca pasó por el programa, no crea nada.
    /// Los errores van a la bitácora: la venta ya quedó guardada.</summary>
    public static void TrasCambioDeVenta(long ventaId)
    {
        // Errors are only logged because the sale is already saved at this point. A missed
        // recalculation can be repaired by Reconciliar.
        try { using var cn = Db.Open(); RecalcularEn(cn, ventaId); }
        catch (Exception e) { Bitacora.Escribir("PuntosService.TrasCambioDeVenta", e); }
    }

    /// <summary>Una venta reemplazada por otra: sus movimientos de puntos pasan a la nueva y se
    /// recalculan con ella.</summary>
    public static void MoverVenta(long ventaAntes, long ventaNueva)
    {
        using var cn = Db.Open();
        // Every movement of the old sale moves over, including its VENTA marker, so the new sale
        // is recalculated as a program sale.
        Db.Execute(cn, "UPDATE puntos_movimientos SET venta_id = $n WHERE venta_id = $a",
            ("$n", ventaNueva), ("$a", ventaAntes));
        RecalcularEn(cn, ventaNueva);
    }

    /// <summary>Una venta está anulada si su estado_documento o su estado_pago es ANULADO, o si está
    /// borrada.</summary>
    private static bool Anulada(Dictionary<string, object?> v) =>
        (Convert.ToString(v["estado_documento"]) ?? "").Trim().ToUpperInvariant() == "ANULADO"
        || Convert.ToString(v["estado_pago"]) == "ANULADO"
        || (v.TryGetValue("borrado", out var b) && b is not null && Convert.ToInt64(b) == 1);

    // Un barrido por minuto como máximo.
    private static DateTime _ultimaReconciliacion = DateTime.MinValue;

    public static void ReconciliarSiToca()
    {
        // The timestamp is updated before the sweep runs, so a sweep that throws is still not
        // retried within the same minute.
        if (DateTime.Now - _ultimaReconciliacion < TimeSpan.FromMinutes(1)) return;
        _ultimaReconciliacion = DateTime.Now;
        try { Reconciliar(); }
        catch (Exception e) { Bitacora.Escribir("PuntosService.Reconciliar", e); }
    }

    /// <summary>Recalcula los puntos de las ventas con puntos que cambiaron desde la última vuelta.
    /// Devuelve el número de ventas que tocó.</summary>
    public static int Reconciliar()
    {
        if (!Contratado) return 0;
        using var cn = Db.Open();
        // Se barre desde lo último que se reconcilió y se avanza el cursor; a lo más 500 ventas por vuelta.
        var cursor = Prefs.GetTexto("puntos_reconciliado", "");
        var tocadas = Db.Query(cn, @"SELECT DISTINCT v.id, IFNULL(v.actualizado_en, '') AS a FROM ventas v
                                     JOIN puntos_movimientos m ON m.venta_id = v.id AND m.tipo = 'VENTA' AND IFNULL(m.borrado,0) = 0
                                    WHERE IFNULL(v.actualizado_en, '') > $d ORDER BY v.actualizado_en LIMIT 500", ("$d", cursor));
        var nuevo = cursor;
        foreach (var r in tocadas)
        {
            RecalcularEn(cn, Convert.ToInt64(r["id"]));
            var a = Convert.ToString(r["a"]) ?? "";
            // Ordinal comparison matches how SQLite orders these text timestamps, so the cursor
            // only moves forward.
            if (string.CompareOrdinal(a, nuevo) > 0) nuevo = a;
        }
        // The cursor is saved only when it advanced, so a run with no rows does not touch Prefs.
        if (nuevo != cursor) Prefs.SetTexto("puntos_reconciliado", nuevo);
        return tocadas.Count;
    }

    private static void RecalcularEn(SqliteConnection cn, long ventaId)
    {
        // El cliente es el del movimiento de la venta: sin él, la venta no pasó por el programa.
        var ganado = Db.Query(cn, "SELECT cliente_id FROM puntos_movimientos WHERE venta_id = $v AND tipo = 'VENTA' AND IFNULL(borrado,0) = 0 LIMIT 1", ("$v", ventaId)).FirstOrDefault();
        if (ganado is null) return;
        var clienteId = Convert.ToInt64(ganado["cliente_id"]);
        var v = Db.Query(cn, "SELECT id, doc_numero, fecha, total, estado_pago, estado_documento, medio_pago_id, IFNULL(borrado,0) AS borrado FROM ventas WHERE id = $v", ("$v", ventaId)).FirstOrDefault();
        if (v is null) return;
        // A sale counts as voided when either status is ANULADO or it is soft-deleted.
        var anulada = Anulada(v);
        // The folio is read again here, so corrected folios show up in later movements.
        var folio = Convert.ToString(v["doc_numero"]) ?? "";

        // ---- El canje: si la venta se anuló se devuelve entero; si vuelve a valer, se descuenta de nuevo.
        var ultC = Db.Query(cn, @"SELECT puntos, monto FROM puntos_movimientos WHERE venta_id = $v AND tipo = 'CANJE' AND puntos < 0 AND IFNULL(borrado,0) = 0 ORDER BY id LIMIT 1", ("$v", ventaId)).FirstOrDefault();
        if (ultC is not null)
        {
            // The first negative CANJE row is the original redemption and sets the target. When
            // the sale is voided, the target is 0, so the difference posted refunds it in full.
            // For example, if the original was -500 and the sum so far is -500, a void posts +500.
            // If the sale becomes valid again with the sum at 0, -500 is posted again.
            var canjeOrigen = anulada ? 0 : Convert.ToInt64(ultC[Modulo]);
            var canjeYa = Db.Scalar<long>(cn, "SELECT IFNULL(SUM(puntos), 0) FROM puntos_movimientos WHERE venta_id = $v AND tipo = 'CANJE' AND IFNULL(borrado,0) = 0", ("$v", ventaId));
            // Only the difference is written, so running the recalculation repeatedly on an
            // unchanged sale adds nothing.
            if (canjeOrigen != canjeYa)
            {
                Mover(cn, clienteId, ventaId, "CANJE", canjeOrigen - canjeYa, 0,
                    anulada ? "Se devuelve el canje: compra N° " + folio + " anulada" : "Vuelve el canje de la compra N° " + folio, null);
            }
        }

        // ---- Lo ganado: se asienta solo la diferencia con lo que ya se le dio.
        var puntosVenta = anulada ? 0L : PuntosDeVenta(cn, v);
        var ganYa = Db.Scalar<long>(cn, "SELECT IFNULL(SUM(puntos), 0) FROM puntos_movimientos WHERE venta_id = $v AND tipo = 'GANA' AND IFNULL(borrado,0) = 0", ("$v", ventaId));
        // When the target already matches, nothing is written. This is what lets the
        // reconciliation sweep call this method freely.
        if (puntosVenta == ganYa)
            return;  // ya está bien hecho

        var vigencia = Convert.ToInt32(Db.Scalar<long>(cn, "SELECT puntos_vigencia_meses FROM config_empresa WHERE id = 1"));
        var fecha = DateTime.Parse(Convert.ToString(v["fecha"])!, CultureInfo.InvariantCulture).Date;
        // Only an increase gets an expiry, counted in months from the sale date rather than from
        // today. Decreases carry no expiry and are treated as spends against existing lots.
        Mover(cn, clienteId, ventaId, "GANA", puntosVenta - ganYa, 0,
            puntosVenta > ganYa ? "Compra N° " + folio : anulada ? "Compra N° " + folio + " anulada" : "Ajuste de la compra N° " + folio,
            puntosVenta > ganYa && vigencia > 0 ? fecha.AddMonths(vigencia) : null);
    }

    /// <summary>Puntos que gana una venta según lo que se cobró por cada forma de pago, sin lo de las
    /// categorías excluidas ni lo anulado por notas de crédito.</summary>
    private static long PuntosDeVenta(SqliteConnection cn, Dictionary<string, object?> v)
    {
        var id = Convert.ToInt64(v["id"]);
        var total = Convert.ToDouble(v["total"]);
        // A zero or negative total earns nothing. This check also keeps the factor below from
        // dividing by zero.
        if (total <= 0) return 0;

        // Cobros de la venta por medio de pago. Si la venta está pagada y los abonos no cubren el
        // total, lo que falta se atribuye a su medio de pago.
        var cobros = Db.Query(cn, "SELECT IFNULL(medio_pago_id, 0) AS medio, SUM(monto) AS monto FROM ventas_abonos WHERE venta_id = $v AND IFNULL(borrado,0) = 0 GROUP BY 1", ("$v", id))
            .Select(r => (Medio: Convert.ToInt64(r["medio"]), Monto: Convert.ToDouble(r["monto"]))).ToList();
        // Only a sale marked PAGADO that has a payment method gets the uncovered remainder
        // credited. A difference of 0,5 or less is ignored as rounding.
        if (Convert.ToString(v["estado_pago"]) == "PAGADO" && v["medio_pago_id"] is not null)
        {
            var diff = total - cobros.Sum(c => c.Monto);
            if (diff > 0.5) cobros.Add((Convert.ToInt64(v["medio_pago_id"]), diff));
        }

        // Lo que NO acumula: lo de las categorías excluidas y las notas de crédito (61) que no
        // bloquean la factura.
        var excluido = Db.Scalar<double>(cn, @"SELECT IFNULL(SUM(d.subtotal), 0) FROM ventas_detalles d JOIN productos p ON p.id = d.producto_id
                                                WHERE d.venta_id = $v
                                                  AND p.categoria_id IN (SELECT categoria_id FROM puntos_exclusiones WHERE IFNULL(borrado,0) = 0)", ("$v", id));
        var nc = Db.Scalar<double>(cn, "SELECT IFNULL(SUM(total), 0) FROM ventas_notas_sii WHERE venta_id = $v AND tipo_dte = 61 AND bloquea_factura = 0 AND IFNULL(borrado,0) = 0", ("$v", id));
        // The share of the sale that earns points, limited to the range 0 to 1. For example, a
        // total of 10.000 with 2.000 in excluded categories and a 1.000 credit note gives (10.000
        // − 2.000 − 1.000) / 10.000 = 0,7. Exclusions plus notes above the total give 0, not a
        // negative value.
        var factorBase = Math.Clamp((total - excluido - nc) / total, 0, 1);

        // La cuota de cada forma de pago; si hay varias filas, vale la última.
        var pesosPorMedio = Db.Query(cn, "SELECT medio_pago_id, pesos_por_punto FROM puntos_medios WHERE IFNULL(borrado,0) = 0")
            .GroupBy(r => Convert.ToInt64(r["medio_pago_id"]))
            .ToDictionary(g => g.Key, g => Convert.ToDouble(g.Last()["pesos_por_punto"]));
        return PuntosDeCobros(cobros, factorBase, pesosPorMedio);
    }

    /// <summary>Puntos que ganaría una venta AHORA MISMO, para mostrarlos en la caja antes de cobrar.
    /// Los EXCLUIDOS (cigarros y demás) no cuentan: por eso hace falta pasarle los ítems.</summary>
    public static long Estimar(IEnumerable<LineaVenta> lineas, long medioId)
    {
        using var cn = Db.Open();
        var pesos = Db.Scalar<double>(cn, "SELECT IFNULL((SELECT pesos_por_punto FROM puntos_medios WHERE medio_pago_id = $m AND IFNULL(borrado,0) = 0 ORDER BY id DESC LIMIT 1), 0)", ("$m", medioId));
        if (pesos <= 0) return 0;
        var excluidas = Db.Query(cn, "SELECT categoria_id FROM puntos_exclusiones WHERE IFNULL(borrado,0) = 0").Select(r => Convert.ToInt64(r["categoria_id"])).ToHashSet();
        double baseDeLaVenta = 0;
        foreach (var l in lineas)
        {
            // Product categories are queried only when some exclusion exists.
            if (excluidas.Count > 0)
            {
                var cat = Db.Scalar<long?>(cn, "SELECT categoria_id FROM productos WHERE id = $p", ("$p", l.ProductoId));
                if (cat is not null && excluidas.Contains(cat.Value)) continue;
            }
            baseDeLaVenta += l.Subtotal;
        }
        // The estimate uses a single payment method and leaves out credit notes. It is floored
        // over the whole base. For example, a base of 4.990 at 100 pesos per point gives 49
        // points.
        return (long)Math.Floor(baseDeLaVenta / pesos);
    }


    // ---------------- Vista de la venta ----------------

    /// <summary>Lo que el resumen de una venta necesita, ya contado. <c>Descuento</c> es lo que la compra
    /// se abarató con los puntos canjeados; <c>PorPagar</c> indica que la venta aún se debe y sus puntos
    /// se suman al pagarla.</summary>
    public sealed record ResumenVenta(string Cliente, long Ganados, long Canjeados, double Descuento, long Saldo, bool PorPagar);

    /// <summary>Los datos para el renglón de la venta ("Ganó 200 puntos. Saldo: 850 puntos."), o null
    /// si la venta no pasó por el programa.</summary>
    public static ResumenVenta? Resumen(long ventaId)
    {
        try
        {
            using var cn = Db.Open();
            var mío = Db.Query(cn, "SELECT cliente_id FROM puntos_movimientos WHERE venta_id = $v AND tipo = 'VENTA' AND IFNULL(borrado,0) = 0 LIMIT 1", ("$v", ventaId)).FirstOrDefault();
            if (mío is null) return null;
            var cliente = Convert.ToInt64(mío["cliente_id"]);
            var todos = MovimientosEn(cn, cliente);
            var esta = todos.Where(m => m.VentaId == ventaId).ToList();
            var venta = Db.Query(cn, "SELECT estado_pago FROM ventas WHERE id = $v", ("$v", ventaId)).FirstOrDefault();
            return new ResumenVenta(
                Db.Scalar<string>(cn, "SELECT razon_social FROM clientes WHERE id = $c", ("$c", cliente)) ?? "",
                esta.Where(m => m.Tipo == "GANA").Sum(m => m.Puntos), -esta.Where(m => m.Tipo == "CANJE").Sum(m => m.Puntos),
                esta.Where(m => m.Tipo == "CANJE").Sum(m => m.Monto),
                CalcularSaldo(todos, DateTime.Today).Disponibles,
                Convert.ToString(venta?["estado_pago"]) == "DEBE");
        }
        catch (Exception e) { Bitacora.Escribir("PuntosService.Resumen", e); return null; }
    }

    public static string ResumenTexto(ResumenVenta r)
    {
        var partes = new List<string>();
        if (r.Canjeados > 0) partes.Add("canjeó " + Fmt(r.Canjeados) + " puntos");
        // While the sale is still owed, it earns nothing yet, so a note is shown instead of "ganó
        // 0".
        partes.Add(r.PorPagar ? "los puntos de esta compra se suman al pagarla" : "ganó " + Fmt(r.Ganados) + " puntos");
        // The list always has at least the earning part, so partes[0] exists. Only the first
        // letter of the joined sentence is capitalised.
        return char.ToUpper(partes[0][0]) + string.Join(" y ", partes)[1..] + ". Saldo: " + Fmt(r.Saldo) + " puntos.";
    }

    /// <summary>Los socios inscritos hace más de <c>meses</c> que no han comprado en ese tiempo, para la
    /// pestaña de avisos.</summary>
    public static List<long> SociosInactivos(int meses)
    {
        // Zero or negative months returns an empty list instead of listing everyone.
        if (meses <= 0) return new();
        // The cutoff is a yyyy-MM-dd string so it compares directly with date(...) in SQLite. For
        // example, with 6 months and today 2024-07-15, this gives 2024-01-15.
        var corte = DateTime.Today.AddMonths(-meses).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        using var cn = Db.Open();
        // ÚLTIMO consentimiento del cliente en el programa (el id desempata fechas iguales): un cliente
        // que aceptó y después retiró no cuenta como socio.
        return Db.Query(cn, @"SELECT c.cliente_id FROM puntos_consentimientos c
                               WHERE c.finalidad = 'PROGRAMA' AND IFNULL(c.borrado,0) = 0
                                 AND c.id = (SELECT x.id FROM puntos_consentimientos x WHERE x.cliente_id = c.cliente_id AND x.finalidad = 'PROGRAMA' AND IFNULL(x.borrado,0) = 0 ORDER BY x.fecha DESC, x.id DESC LIMIT 1)
                                 AND c.accion = 'ACEPTA' AND date(c.fecha) < $c
                                 AND NOT EXISTS (SELECT 1 FROM puntos_movimientos m WHERE m.cliente_id = c.cliente_id AND m.tipo = 'VENTA' AND IFNULL(m.borrado,0) = 0 AND date(m.fecha) >= $c)", ("$c", corte))
            .Select(r => Convert.ToInt64(r["cliente_id"])).ToList();
    }
}
