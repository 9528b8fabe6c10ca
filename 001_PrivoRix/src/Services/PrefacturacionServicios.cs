using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// Integración con Prefacturación Servicios de la plataforma Nordavan. Aquí el comercio ve a los clientes
/// que le contrataron un servicio y, para cada mes, elige un caso y le llega el borrador a dibujar
/// (esqueleto, imponible inflado y contexto). El cobro real y la cobranza siguen viviendo en el
/// servidor: PrivoRix no inventa montos ni manda facturas, sólo entrega datos y anota de vuelta
/// el folio que dibujó.
public static class PrefacturacionServicios
{
    /// RUT genérico que acepta el SII para un receptor sin identificar ("Factura a no Contribuyente
    /// por ventas menores o igual a 5 UF"). Es exactamente el RUT que la plataforma espera recibir
    /// para esos casos (Plataforma/prefacturacion.php, constante RUT_SIN_FACTURA).
    public const string RutSinFactura = "66666666-6";

    /// Prefijo de los folios que emite el modo "no contribuyente": "SD" = "Sin Datos" del receptor.
    /// Para que la revisión en Prefacturación y la enrollada los agrupen junto bajo este prefijo.
    public const string PrefijoSinFactura = "SD-";

    private const string SelectVenta = @"SELECT v.id, v.doc_numero, v.total, v.adeudado, v.estado_pago, v.estado_documento, IFNULL(m.tipo, '') AS medio
                                           FROM ventas v LEFT JOIN medios_de_pago m ON m.id = v.medio_pago_id ";

    /// ¿Se puede usar esta sección? Sólo en la empresa Nordavan, con el equipo conectado a la nube y
    /// fuera del teléfono.
    public static bool Disponible => Session.EsEmpresaNordavan() && NubeService.Conectada && !Plataforma.EsTelefono;

    /// Cliente HTTP hacia la plataforma, con 60 segundos de espera.
    private static readonly HttpClient Http = Red.ClienteNordavan(TimeSpan.FromSeconds(60));

    /// Reemplaza la consola de la nube. Ausente en una build normal; las pruebas la ponen para jugar
    /// con el contrato sin un servidor de ida y vuelta.
    public static Func<DateTime, DateTime, List<Cobro>>? ConsolaDePrueba { get; set; }

    /// Reemplaza la llamada que anota de vuelta el folio dibujado del lado de la nube. El resto de
    /// la integración contra la nube (bajar la consola) sigue siendo la real.
    public static Action<string, string, string, string>? MarcaDePrueba { get; set; }

    /// Ídem para el pago en la nube: reemplaza la llamada a prefacturacion.php?a=pago sin enganchar.
    public static Action<string, string, string, double>? PagoDePrueba { get; set; }

    private static string Api
    {
        get
        {
            var casa = NubeService.Api;
            int i = casa.LastIndexOf('/');
            // Keeps everything up to and including the last slash of the cloud API address and
            // swaps the file name, so "…/privorix/api.php" becomes
            // "…/privorix/prefacturacion.php". With no slash past position 0, the fixed root is
            // used.
            var raiz = i > 0 ? casa[..(i + 1)] : "https://nordavan.cl/privorix/";
            return raiz + "prefacturacion.php";
        }
    }

    /// POST al mismo endpoint que Weblink y Past: acción en la query, token y datos en el cuerpo.
    /// `Error` trae el mensaje que hay que mostrarle al comerciante.
    private static async Task<(JsonElement? Datos, string? Error)> Llamar(string accion, Dictionary<string, object?> datos)
    {
        if (!NubeService.Conectada)
            return (null, "Este equipo no está conectado a la nube de la empresa.");
        // The token is written into the caller's dictionary, so every call carries it in the body.
        datos["token"] = NubeService.Token;
        try
        {
            var resp = await Http.PostAsync(Api + "?a=" + Uri.EscapeDataString(accion),
                new StringContent(JsonSerializer.Serialize(datos), Encoding.UTF8, "application/json"));
            var cuerpo = await resp.Content.ReadAsStringAsync();
            JsonElement json;
            // Clone detaches the root element from the JsonDocument, so it can be returned after
            // parsing.
            try { json = JsonDocument.Parse(cuerpo).RootElement.Clone(); }
            catch (JsonException) { return (null, "El servidor respondió algo que no se entiende."); }
            // An object body with an "error" property counts as a failure even when the HTTP status is
            // a success (a list has none); its text is passed on, and otherwise the status code is shown.
            if (!resp.IsSuccessStatusCode || json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out _))
                return (null, json.ValueKind == JsonValueKind.Object && json.TryGetProperty("error", out var e) ? e.GetString() : $"El servidor rechazó la operación ({(int)resp.StatusCode}).");
            return (json, null);
        }
        catch (TaskCanceledException) { return (null, "El servidor no respondió a tiempo. Vuelve a intentarlo."); }
        catch (Exception)
        {
            return (null, "Sin conexión con el servidor. Esta sección necesita internet.");
        }
    }

    /// Un campo que el servidor manda limpio o como null, nada de por medio. Convertirlo a texto de
    /// todas formas le deja al comerciante una celda con la palabra "null" dentro.
    private static string Txt(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "";

    public static async Task<(List<Cobro> Cobros, string? Error)> Listar(DateTime desde, DateTime hasta)
    {
        // With the test console set, nothing goes over the network and the cloud is never asked.
        if (ConsolaDePrueba != null) return (ConsolaDePrueba(desde, hasta), null);
        var r = await Llamar("consola", new Dictionary<string, object?>
        {
            ["desde"] = desde.ToString("yyyy-MM-dd"),
            ["hasta"] = hasta.ToString("yyyy-MM-dd"),
            ["neto"] = "-iva",
        });
        // Both an error and a missing body return an empty list, so the caller always gets a list.
        if (r.Error != null || r.Datos == null) return ([], r.Error);

        var lista = new List<Cobro>();
        // The response must be a JSON array; "meses", "total" and "pagado" are required and throw
        // if missing, while the text fields and pago_monto fall back to "" or 0.
        foreach (var el in r.Datos.Value.EnumerateArray())
        {
            lista.Add(new Cobro(
                Txt(el, "codigo"), Txt(el, "nombre"), Txt(el, "rut"), Txt(el, "servicio"),
                Txt(el, "etiqueta"), el.GetProperty("meses").GetInt32(), Txt(el, "periodo"), el.GetProperty("total").GetDouble(),
                Txt(el, "estado"), Txt(el, "documento"), el.GetProperty("pagado").GetBoolean(),
                Txt(el, "contacto"), Txt(el, "telefono"), Txt(el, "email"),
                el.TryGetProperty("pago_monto", out var pm) && pm.ValueKind != JsonValueKind.Null ? pm.GetDouble() : 0d,
                Txt(el, "pago_metodo"), Txt(el, "pago_fecha"), Txt(el, "pago_nota")));
        }
        return (lista, null);
    }

    /// Avisa de vuelta el folio de boleta dibujado para ese caso y mes, y actualiza el estado.
    public static async Task<string?> Marcar(string codigo, string periodo, string estado, string documento = "", double total = 0d)
    {
        // With the test console set, only MarcaDePrueba is called, and null means success.
        if (ConsolaDePrueba != null) { MarcaDePrueba?.Invoke(codigo, periodo, estado, documento); return null; }
        // Net and VAT are sent already split, so the server gets the same rounding as local
        // screens: total 11900 gives neto 10000 and iva 1900.
        var neto = Neto(total);
        return (await Llamar("marcar", new()
        {
            ["codigo"] = codigo,
            ["periodo"] = periodo,
            ["estado"] = estado,
            ["documento"] = documento,
            ["neto"] = neto,
            ["iva"] = total - neto,
            ["total"] = total,
        })).Error;
    }

    /// Anotar (o borrar) en la NUBE de Nordavan que el cliente pagó este período, con datos. El cobro y
    /// la cobranza viven en la plataforma: sin esto, lo que se anota acá se pierde apenas toquen un caso.
    private static async Task<string?> AvisarPago(string accion, string codigo, string periodo,
                                                  double monto, string metodo, string documento)
    {
        // In test mode the call is recorded through PagoDePrueba and counts as successful.
        if (ConsolaDePrueba != null) { PagoDePrueba?.Invoke(accion, codigo, periodo, monto); return null; }
        return (await Llamar(accion, new()
        {
            ["codigo"] = codigo, ["periodo"] = periodo, ["monto"] = monto,
            ["metodo"] = metodo, ["documento"] = documento,
        })).Error;
    }

    /// Anota en la nube de Nordavan que el cliente pagó este período, con sus datos. Devuelve el error
    /// que hay que enseñarle al comerciante, o null si quedó anotado.
    public static async Task<string?> GuardarPagoConsola(string codigo, string periodo, double monto, string metodo,
                                                         DateTime fecha, string nota)
    {
        if (ConsolaDePrueba != null) { PagoDePrueba?.Invoke("guardar_pago", codigo, periodo, monto); return null; }
        return (await Llamar("guardar_pago", new()
        {
            ["codigo"] = codigo, ["periodo"] = periodo, ["monto"] = monto, ["metodo"] = metodo,
            ["fecha"] = fecha.ToString("yyyy-MM-dd"), ["nota"] = nota,
        })).Error;
    }

    /// Deja de decir que el cliente pagó (la nube recuenta a "pendiente" sola).
    public static async Task<string?> QuitarPagoConsola(string codigo, string periodo)
    {
        if (ConsolaDePrueba != null) { PagoDePrueba?.Invoke("quitar_pago", codigo, periodo, 0); return null; }
        return (await Llamar("quitar_pago", new() { ["codigo"] = codigo, ["periodo"] = periodo })).Error;
    }

    /// Cada vez que se toca un PAGO desde acá (cobrar en Prefacturación o una cobranza en la enrollada),
    /// reconcilia de paso la nube. Los métodos de abajo no deben llamar a Reconciliar() directamente:
    /// eso lo hace tantas veces esta pantalla se abre, y después de cada reconciliación.
    public static void TrasCambioDePago()
    {
        // Con la consola de pruebas puesta también se reconcilia, aunque el equipo no esté conectado.
        if (ConsolaDePrueba != null || Disponible) _ = ReconciliarPagos();
    }

    public static async Task ReconciliarPagos()
    {
        // Dos llamadas en vuelo a la vez (clic en "Actualizar" que cruza con una carga en curso)
        // leerían cada caso con el aviso todavía sin mover y lo mandarían dos veces: el SAC le
        // registraba el pago dos veces. De a una.
        await UnoALaVez.WaitAsync();
        try { await Reconciliar(); }
        catch (Exception e) { Bitacora.Escribir("Prefacturacion.ReconciliarPagos", e); }
        finally { UnoALaVez.Release(); }
    }

    /// <summary>
    /// Initial count 1 and maximum 1 make this a mutex that can be awaited.
    /// </summary>
    private static readonly SemaphoreSlim UnoALaVez = new(1, 1);

    private static async Task Reconciliar()
    {
        // La conexión sólo alrededor de la consulta, nunca alrededor del await: un Open()
        // atrapado en un using sostiene la conexión mientras se espera la red, y la siguiente
        // escritura revienta con SQLITE_BUSY.
        List<Dictionary<string, object?>> filas;
        // The using block ends before the loop, so no connection is held across any await below.
        using (var cn = Db.Open())
            filas = Db.Query(cn, @"SELECT p.id, p.codigo, p.periodo, p.folio, p.pago_avisado, v.total, v.estado_pago, UPPER(IFNULL(m.tipo, '')) AS medio
                                     FROM prefacturacion_servicios p
                                     JOIN ventas v ON v.id = p.venta_id
                                     LEFT JOIN medios_de_pago m ON m.id = v.medio_pago_id
                                    WHERE IFNULL(p.borrado,0) = 0");
        foreach (var f in filas)
        {
            // Only the exact text "PAGADO" counts as paid; any other state, including null, is
            // reported as unpaid.
            var pagada = f["estado_pago"] as string == "PAGADO";
            // A null pago_avisado means never reported, which here counts as 0.
            var avisada = Convert.ToInt64(f["pago_avisado"] ?? 0L) == 1;
            // Only rows whose local payment state differs from what was last reported are sent;
            // when they already match, nothing goes over the network.
            if (pagada == avisada) continue;

            var error = await AvisarPago(pagada ? "pago" : "impago",
                Convert.ToString(f["codigo"]) ?? "", Convert.ToString(f["periodo"]) ?? "",
                Convert.ToDouble(f["total"] ?? 0d),
                Convert.ToString(f["medio"]) ?? "", Convert.ToString(f["folio"]) ?? "");
            // A failed notice stops the whole pass, leaving this row and the rest with
            // pago_avisado unchanged so the next pass retries them; pago_avisado is written only
            // after the cloud accepted the call.
            if (error != null) return; // se reintenta en la próxima consola

            // A fresh connection per row, opened after the await has finished, keeps the write
            // short and outside the network wait.
            using var cn = Db.Open();
            Db.Execute(cn, "UPDATE prefacturacion_servicios SET pago_avisado = $a, updated_at = datetime('now','localtime') WHERE id = $id",
                ("$a", pagada ? 1 : 0), ("$id", f["id"]));
        }
    }

    /// Neto a quemarle a cada documento: el total dividido por 1,19, redondeado al peso. Antes cada
    /// pantalla y cada PDF lo calculaban aparte con distintos redondeos y los totales no cuadraban.
    public static double Neto(double total) => Math.Round(total / 1.19);

    /// Nombre del producto con que se emiten los servicios: siempre el mismo, sea cual sea la etiqueta.
    public static string NombreProducto(string etiqueta) => "Servicios informáticos";

    /// Lo que se sugiere escribir como detalle de una prefacturación nueva, con el período ya
    /// armado igual que en el resto del sistema (WeblinkServicios.PeriodoPrefacturacion).
    public static string DetalleSugerido(Cobro c)
        => "Servicios informáticos, período " + TextoPeriodo(c.Periodo, c.Meses);

    private static readonly CultureInfo Es = new("es-CL");

    /// "Julio 2026" o "Julio 2026 a septiembre 2026": el período que mandan mes=YYYY-MM con los meses
    /// corridos desde ahí. Si el período no se entiende, se devuelve tal cual.
    public static string TextoPeriodo(string periodo, int meses)
    {
        // The period is expected as "yyyy-MM"; "-01" is added so a full date can be parsed, and
        // anything else is returned as is.
        if (!DateTime.TryParseExact(periodo + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out var mes))
            return periodo;

        // The first letter is raised because es-CL month names are lowercase: "julio 2026" becomes
        // "Julio 2026".
        string Mes(DateTime x) { var s = x.ToString("MMMM yyyy", Es); return char.ToUpper(s[0], Es) + s[1..]; }
        // With meses = 3 starting in 2026-07 the range ends at 2026-09, since the last month is
        // start plus meses − 1. Zero or one month gives a single month.
        return meses > 1 ? Mes(mes) + " a " + Mes(mes.AddMonths(meses - 1)).ToLower(Es) : Mes(mes);
    }

    /// "Ene 26" o "Ene 26 – mar 26": la forma corta del mismo período, para listados donde la
    /// variante larga estira todo sin aportar.
    public static string PeriodoCorto(string periodo, int meses)
    {
        if (!DateTime.TryParseExact(periodo + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                    DateTimeStyles.None, out var mes))
            return periodo;

        // La abreviatura puede traer su punto en es-CL: se lo saca y se cuelga el año corto.
        string Mes(DateTime x) => x.ToString("MMM", Es).TrimEnd('.') + " " + x.ToString("yy");

        var uno = Mes(mes);
        uno = char.ToUpper(uno[0], Es) + uno[1..]; // "sep" arranca en minúscula y a ojo no convence
        // Only the first month is capitalized; the second keeps its lowercase abbreviation, e.g.
        // "Ene 26 – mar 26".
        return meses > 1 ? uno + " – " + Mes(mes.AddMonths(meses - 1)) : uno;
    }

    /// RUT en su forma de la tabla clientes, para pegar contra clientes.rut sin trampas de
    /// mayúsculas o puntos.
    public static string RutLimpio(string? rut)
        => (rut ?? "").Replace(".", "").Replace(" ", "").Trim().ToUpperInvariant();

    /// ¿Este RUT, tal como lo usan en la servidora, tiene DTE de verdad?
    ///  - El comodín "sin factura" (66666666-6) no es a quien se factura.
    ///  - Un RUT con dígito verificador malo es un error de tipeo, no un cliente.
    ///  - 11.111.111-1 es el de este equipo en pruebas: nadie podría hacerse un DTE a sí mismo.
    public static bool RutFacturable(string? rut)
        => RutLimpio(rut) is not ("11111111-1" or RutSinFactura)
           && ClienteSii.RutValido(rut);

    /// <summary>
    /// Matches the generic RUT whether or not it has dots: "66.666.666-6" also counts.
    /// </summary>
    public static bool EsSinFactura(string? rut) => RutLimpio(rut) == RutSinFactura;

    /// ¿El folio pertenece a una emisión sin factura? Para que la pila no mezcle los folios "SD-####"
    /// con las boletas reales del comercio en su configuración de ENVÍO AL SII (que rechazaría un folio
    /// que no le toca) y para que Notas de crédito salte esas ventas (no tienen DTE previo).
    public static bool EsFolioSinFactura(string? folio)
        => (folio ?? "").StartsWith(PrefijoSinFactura, StringComparison.Ordinal);

    /// Emite en la enrollada la BOLETA del mes sin factura para un cliente de la nube que NO tiene RUT
    /// (la nube lo manda con el RUT genérico 66666666-6). No es un DTE: lleva folio propio SD-####.
    /// Devuelve (ventaId, folio) o un error. El cobro y la cobranza siguen en la nube; esto sólo trae
    /// el documento.
    public static (long VentaId, string Folio, string? Error) RegistrarSinFactura(
        Cobro c, string etiqueta, string detalle, double total,
        long? medioId = null, string medioNombre = "DEBE")
    {
        // Zero or negative totals are rejected before any client, product or folio is created.
        if (total <= 0) return (0, "", "El monto debe ser mayor que cero.");
        var clienteId = ClienteSinFactura(c.Nombre, c.Contacto, c.Telefono, c.Email);
        var (productoId, prodCodigo, prodNombre) = Producto(etiqueta);

        // Folio propio SD-xxxx (no del SII): el folio=0 se guardaba en blanco y, como el resto de las boletas
        // del comercio va con la numeración del SII, ese caso nunca se reimprimía en la vista previa. Así queda
        // anotado igual que cualquier otra boleta y se reimprime, sin venta huérfana.
        string folio;
        // The connection is closed before VentaService.Finalizar runs, so the folio read and the
        // sale insert happen on separate connections.
        using (var cn = Db.Open())
        {
            // SUBSTR from position 4 skips the three characters of "SD-", so "SD-0042" yields 42.
            // With no SD- receipts MAX is null and the first folio becomes SD-0001.
            var maximo = Db.Scalar<long>(cn, @"SELECT IFNULL(MAX(CAST(SUBSTR(doc_numero, 4) AS INTEGER)), 0) FROM ventas
                                           WHERE tipo_documento = 'BOLETA' AND doc_numero LIKE 'SD-%'");
            // The format "0000" pads to four digits but does not cap them: after 9999 the next
            // folio is SD-10000, which still sorts numerically because the query casts to INTEGER.
            folio = PrefijoSinFactura + (maximo + 1).ToString("0000");
        }
        var r = VentaService.Finalizar(new List<LineaVenta>
        {
            new() { ProductoId = productoId, Codigo = prodCodigo, Nombre = prodNombre, Descripcion = detalle,
                    Cantidad = 1, PrecioUnitario = total }
        }, "BOLETA", folio, medioId, medioNombre, clienteId, c.Nombre, RutSinFactura,
           detalle: "Sin DTE (cliente sin RUT) · " + detalle);
        if (r.Error != null) return (0, "", r.Error);
        // The folio is stored on the prefacturación row only after the sale succeeded; on error
        // nothing is linked and no folio is recorded locally.
        RegistrarFactura(c.Codigo, c.Periodo, r.VentaId, folio);
        return (r.VentaId, folio, null);
    }

    /// Cliente "sin dato" de la nube (RUT genérico): uno por nombre. Reusa el que ya tenga ese nombre;
    /// si no, crea uno nuevo, sin dirección.
    public static long ClienteSinFactura(string nombre, string contacto, string telefono, string email)
    {
        using var cn = Db.Open();
        // The match uses the generic RUT plus the name, trimmed and case-insensitive, and when
        // several rows match the oldest one is taken.
        var id = Db.Scalar<long>(cn, @"SELECT IFNULL(MIN(id), 0) FROM clientes WHERE REPLACE(REPLACE(UPPER(rut),'.',''),' ','') = $r
                                         AND UPPER(TRIM(razon_social)) = UPPER(TRIM($n)) AND IFNULL(borrado,0) = 0",
            ("$r", RutSinFactura), ("$n", nombre));
        if (id > 0) return id;
        // The name is stored trimmed so later lookups with TRIM find it again.
        Db.Execute(cn, @"INSERT INTO clientes (rut, razon_social, giro, contacto, telefono, email, notas, estado)
                         VALUES ($r, $n, '', $k, $t, $e, 'Cliente sin RUT: se le cobra sin factura (sin DTE), RUT genérico 66.666.666-6.', 'Activo')",
            ("$r", RutSinFactura), ("$n", nombre.Trim()), ("$k", contacto ?? ""), ("$t", telefono ?? ""), ("$e", email ?? ""));
        // last_insert_rowid depends on the connection, so it must run on the same cn as the
        // INSERT.
        return Db.Scalar<long>(cn, "SELECT last_insert_rowid()");
    }

    /// Lo ya prefacturado en esta máquina, para no repetir lo que ya se preparó: por caso y mes,
    /// el monto, el giro aprobado y el folio que ya quedó en la enrollada.
    public static Dictionary<string, Revision> Revisiones()
    {
        using var cn = Db.Open();
        // If there are several non-deleted rows for the same case and month, only the first one
        // the query returns is used.
        return Db.Query(cn, "SELECT * FROM prefacturacion_servicios WHERE IFNULL(borrado,0) = 0")
            .GroupBy(r => Clave(Convert.ToString(r["codigo"])!, Convert.ToString(r["periodo"])!))
            .ToDictionary(g => g.Key, g =>
            {
                var r = g.First();
                return new Revision(Convert.ToString(r["rut"]) ?? "", Convert.ToString(r["etiqueta"]) ?? "", Convert.ToString(r["detalle"]) ?? "",
                    Convert.ToDouble(r["total"] ?? 0), Convert.ToInt64(r["aprobada"] ?? 0L) == 1,
                    Convert.ToString(r["folio"]) ?? "", r["venta_id"] == null ? 0 : Convert.ToInt64(r["venta_id"]));
            });
    }

    /// <summary>
    /// "|" separates code and period; a code that itself contains "|" could give the same key as
    /// another pair.
    /// </summary>
    public static string Clave(string codigo, string periodo) => codigo + "|" + periodo;

    public static void Guardar(string codigo, string periodo, string rut, string etiqueta, string detalle, double total, bool aprobada)
    {
        using var cn = Db.Open();
        // The newest live row for the case and month is updated; a new row is inserted only when
        // none exists.
        var id = Db.Scalar<long>(cn, "SELECT IFNULL(MAX(id), 0) FROM prefacturacion_servicios WHERE codigo = $c AND periodo = $p AND IFNULL(borrado,0) = 0",
            ("$c", codigo), ("$p", periodo));
        if (id > 0)
            Db.Execute(cn, @"UPDATE prefacturacion_servicios SET rut = $r, etiqueta = $e, detalle = $d, total = $t, aprobada = $a,
                                    updated_at = datetime('now','localtime') WHERE id = $id",
                ("$r", rut), ("$e", etiqueta), ("$d", detalle), ("$t", total), ("$a", aprobada ? 1 : 0), ("$id", id));
        else
            Db.Execute(cn, @"INSERT INTO prefacturacion_servicios (codigo, periodo, rut, etiqueta, detalle, total, aprobada, updated_at)
                             VALUES ($c, $p, $r, $e, $d, $t, $a, datetime('now','localtime'))",
                ("$c", codigo), ("$p", periodo), ("$r", rut), ("$e", etiqueta), ("$d", detalle), ("$t", total), ("$a", aprobada ? 1 : 0));
    }

    public static void RegistrarFactura(string codigo, string periodo, long ventaId, string folio)
    {
        using var cn = Db.Open();
        // Updates every live row for the case and month, not just one.
        Db.Execute(cn, @"UPDATE prefacturacion_servicios SET venta_id = $v, folio = $f, updated_at = datetime('now','localtime')
                          WHERE codigo = $c AND periodo = $p AND IFNULL(borrado,0) = 0",
            ("$v", ventaId), ("$f", folio), ("$c", codigo), ("$p", periodo));
    }

    /// Suelta a mano la venta del período sin tocar la venta: el comerciante lo hace cuando se
    /// corrige algo a posta y, si la venta se borró sola (ProcesarBorrado lo hace al traer la nube),
    /// cuando hay que crear el período de nuevo.
    public static void QuitarEnlace(string codigo, string periodo)
    {
        using var cn = Db.Open();
        // Also clears the approval, so the period has to be approved again before a new document
        // is issued.
        Db.Execute(cn, @"UPDATE prefacturacion_servicios SET venta_id = NULL, folio = '', aprobada = 0, updated_at = datetime('now','localtime')
                          WHERE codigo = $c AND periodo = $p AND IFNULL(borrado,0) = 0",
            ("$c", codigo), ("$p", periodo));
    }

    /// El estado de cobro de la venta ligada, para mostrarlo sin tener que mirar los dos lados.
    public sealed record VentaEnlazada(long Id, string Folio, double Total, double Adeudado, string EstadoPago, string EstadoDocumento, string Medio);

    private static VentaEnlazada AVenta(Dictionary<string, object?> r) =>
        new(Convert.ToInt64(r["id"]), Convert.ToString(r["doc_numero"]) ?? "", Convert.ToDouble(r["total"] ?? 0), Convert.ToDouble(r["adeudado"] ?? 0),
            Convert.ToString(r["estado_pago"]) ?? "", Convert.ToString(r["estado_documento"]) ?? "", Convert.ToString(r["medio"]) ?? "");

    /// El período al que pertenece una venta, si es de prefacturación: la enrollada lo usa para no ofrecerla
    /// en Notas de crédito (una NC anularía esa prefacturación desde los dos lados y la dejaría repetida).
    public sealed record Enlace(string Codigo, string Periodo, string Rut, string Etiqueta, string Detalle, double Total, string Folio);

    public static Enlace? EnlaceDeVenta(long ventaId)
    {
        if (ventaId <= 0) return null;
        using var cn = Db.Open();
        // If a sale is linked to several live rows, the newest one by id wins.
        var r = Db.Query(cn, "SELECT codigo, periodo, rut, etiqueta, detalle, total, folio FROM prefacturacion_servicios WHERE venta_id = $v AND IFNULL(borrado,0) = 0 ORDER BY id DESC LIMIT 1",
            ("$v", ventaId)).FirstOrDefault();
        return r == null ? null : new Enlace(Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["periodo"]) ?? "", Convert.ToString(r["rut"]) ?? "",
            Convert.ToString(r["etiqueta"]) ?? "", Convert.ToString(r["detalle"]) ?? "", Convert.ToDouble(r["total"] ?? 0), Convert.ToString(r["folio"]) ?? "");
    }

    public static VentaEnlazada? Venta(long id)
    {
        using var cn = Db.Open();
        // SelectVenta ends with a space, so the WHERE can be appended directly.
        var r = Db.Query(cn, SelectVenta + "WHERE v.id = $id", ("$id", id)).FirstOrDefault();
        return r == null ? null : AVenta(r);
    }

    /// Medios que cuentan como pago: los activos, salvo ANULADO, ABONOS y DEBE.
    public static List<(long Id, string Tipo)> Medios()
    {
        using var cn = Db.Open();
        // The exclusion ignores case through UPPER, but the returned type keeps its original case.
        return Db.Query(cn, "SELECT id, tipo FROM medios_de_pago WHERE activado = 1 AND IFNULL(borrado,0) = 0 AND UPPER(tipo) NOT IN ('ANULADO', 'ABONOS', 'DEBE') ORDER BY id")
            .Select(r => (Convert.ToInt64(r["id"]), Convert.ToString(r["tipo"]) ?? "")).ToList();
    }

    /// El producto del comercio con el nombre para servicios. Si no existe, se crea con código
    /// SERVICIOS-INFORMATICOS, la categoría "Servicios" y la unidad "Servicio" si las hay, precio en
    /// cero y sin manejar inventario.
    public static (long Id, string Codigo, string Nombre) Producto(string etiqueta)
    {
        var nombre = NombreProducto(etiqueta);
        const string codigo = "SERVICIOS-INFORMATICOS";
        using var cn = Db.Open();
        // Cualquier producto del comercio con ese nombre sirve, aunque traiga precio o servicio
        // técnico propio: no se revisa nada, se usa tal cual.
        var p = Db.Query(cn, "SELECT id, codigo FROM productos WHERE nombre = $n AND IFNULL(borrado,0) = 0 LIMIT 1",
            ("$n", nombre)).FirstOrDefault();
        if (p != null)
            return (Convert.ToInt64(p["id"]), Convert.ToString(p["codigo"]) ?? "", nombre);

        // Without a "Servicios" category or "Servicio" unit, NULL is stored in that column.
        object? cat = Db.Query(cn, "SELECT id FROM categorias WHERE nombre = 'Servicios' AND IFNULL(borrado,0) = 0 LIMIT 1").FirstOrDefault() is { } c ? c["id"] : null;
        object? und = Db.Query(cn, "SELECT id FROM unidades WHERE nombre = 'Servicio' AND IFNULL(borrado,0) = 0 LIMIT 1").FirstOrDefault() is { } u ? u["id"] : null;
        Db.Execute(cn, @"INSERT INTO productos (codigo, categoria_id, unidad_id, nombre, manejainventario, precio_venta, activo)
                         VALUES ($c, $k, $u, $n, 0, 0, 1)",
            ("$c", codigo), ("$k", cat), ("$u", und), ("$n", nombre));
        // A newly created product always gets the fixed code, even if another product already uses
        // it under a different name.
        return (Db.Scalar<long>(cn, "SELECT last_insert_rowid()"), codigo, nombre);
    }

    /// Cliente de la casa matriz (enrollada) para el RUT del cliente, reusando el que ya exista.
    public static long Cliente(string rut, string razon, string giro, string direccion, string comuna,
        string contacto, string telefono, string email)
    {
        using var cn = Db.Open();
        // Comparado limpio: un RUT que el comerciante tecleó con punto o espacio no debe crear un
        // cliente duplicado de uno que ya está. Las facturas anteriores siguen a nombre del que había.
        var rutLimpio = RutLimpio(rut);
        // El cliente sin RUT (genérico de la nube, 66666666-6) se reusa/alta por NOMBRE, uno por cliente:
        // si se buscara por RUT, todos los que vengan sin RUT colapsarían a un mismo cliente.
        if (rutLimpio == RutSinFactura) return ClienteSinFactura(razon, contacto, telefono, email);
        var id = Db.Scalar<long>(cn, "SELECT IFNULL(MIN(id), 0) FROM clientes WHERE REPLACE(REPLACE(UPPER(rut),'.',''),' ','') = $r AND IFNULL(borrado,0) = 0",
            ("$r", rutLimpio));
        if (id > 0) return id;
        // The RUT is stored cleaned, the same form the lookup compares against.
        Db.Execute(cn, @"INSERT INTO clientes (rut, razon_social, giro, direccion, comuna, contacto, telefono, email, estado)
                         VALUES ($r, $n, $g, $d, $c, $k, $t, $e, 'Activo')",
            ("$r", rutLimpio), ("$n", razon), ("$g", giro), ("$d", direccion), ("$c", comuna), ("$k", contacto), ("$t", telefono), ("$e", email));
        return Db.Scalar<long>(cn, "SELECT last_insert_rowid()");
    }

    /// Caso por (código, mes). `Codigo` y `Nombre` identifican el caso: el SAC siempre los devolvió,
    /// y un valor vacío ahí era tan de dato como de presentación. Nunca van en blanco.
    /// Los Pago* son lo que la plataforma tiene anotado del cobro de ese mes.
    public sealed record Cobro(string Codigo, string Nombre, string Rut, string Servicio, string Etiqueta, int Meses, string Periodo, double Total,
                        string Estado, string Documento, bool Pagado, string Contacto, string Telefono, string Email,
                        double PagoMonto = 0, string PagoMetodo = "", string PagoFecha = "", string PagoNota = "",
                        string Plan = "");
    public sealed record Revision(string Rut, string Etiqueta, string Detalle, double Total, bool Aprobada, string Folio, long VentaId);
}
