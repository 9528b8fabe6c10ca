using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Boleta electrónica del SII emitida por el propio Gescom a través del puente
/// de e-Boleta.
///
/// <para>Gescom arma la solicitud (uuid de la venta, RUT de la empresa, total,
/// tipo de DTE, medio de pago, sucursal SII y ubicación) y el puente la emite.
/// Al salir, el folio queda en la venta y el PDF se guarda como boleta adjunta.</para>
///
/// <para>Solo se emite si la venta es de tipo BOLETA (no anulada) y aún no
/// tiene un PDF del SII adjunto. La parte pagada con un medio cuyo voucher vale
/// como boleta no se boletea.</para>
/// </summary>
public static class BoletaSii
{
    // Preferencias del local. Viven en la tabla prefs.
    public const string PrefActiva = "eboleta_activa";
    public const string PrefSucursal = "eboleta_sucursal";      // por sucursal: '…_' + id
    public const string PrefUbicacion = "eboleta_ubicacion";    // "lat,lon" para el timbre del SII
    /// <summary>Con esto, si la boleta no sale, se imprime igual una muestra con
    /// el mensaje de por qué no salió.</summary>
    public const string PrefBorrador = "eboleta_borrador";
    /// <summary>Con esto la boleta del SII lleva como detalle el número de la venta.</summary>
    public const string PrefDetalle = "eboleta_detalle";
    /// <summary>Con esto el voucher de la tarjeta vale como boleta, y la parte de
    /// la venta pagada con tarjeta no se emite en e-Boleta.</summary>
    public const string PrefTarjeta = "eboleta_tarjeta_es_voucher";

    public const string MensajeTarjeta =
        "Pagada con una forma de pago cuyo voucher de la máquina vale como boleta: no se emitió en e-Boleta (así el IVA no queda doble).";
    /// <summary>Se le pega al <b>mensaje</b> del resultado, para que la razón de no
    /// haber emitido quede igual en el historial.</summary>
    private const string CambiarloEn = " Si en este local esa forma de pago necesita boleta del SII, cámbialo en Impuestos → Configuración SII → «Boleta según la forma de pago».";
    /// <summary>Uno por medio (<c>eboleta_voucher_medio_</c> + id): "1" o "0" deciden
    /// por ese medio; si no hay nada guardado, manda <see cref="PrefTarjeta"/>.</summary>
    public const string PrefVoucherMedio = "eboleta_voucher_medio_";

    /// <summary>Caché de la ubicación geocodificada, junto con la dirección a la
    /// que se le pidió. Formato: <c>"direccion · comuna|lat,lon"</c>.</summary>
    public const string PrefUbicacionAuto = "eboleta_ubicacion_auto";

    public static bool DetalleEnBoleta
    {
        // A read failure turns the option off.
        get { try { return Prefs.GetTexto(PrefDetalle, "") == "1"; } catch { return false; } }
    }

    public static bool BorradorSiNoEmite
    {
        get { try { return Prefs.GetTexto(PrefBorrador, "") == "1"; } catch { return false; } }
    }

    /// <summary>¿El voucher de tarjeta vale como boleta? Encendido por defecto.</summary>
    public static bool TarjetaValeComoBoleta
    {
        // Any stored value other than "0", including an empty one, keeps the switch on.
        get { try { return Prefs.GetTexto(PrefTarjeta, "1") != "0"; } catch { return true; } }
    }

    /// <summary>¿Este voucher vale como boleta, en este equipo? Primero el criterio
    /// explícito del medio (<c>prefs</c>); si nadie lo decidió, la heurística por
    /// nombre del medio junto con <see cref="TarjetaValeComoBoleta"/>.</summary>
    public static bool VoucherEsBoleta(long medioId, string tipo)
    {
        try
        {
            // Ids of 0 or less come from the IFNULL fallbacks in the queries, and they skip the
            // per-method lookup.
            string b = medioId > 0
                ? Prefs.GetTexto(PrefVoucherMedio + medioId, "") : "";
            if (b == "1") return true;
            if (b == "0") return false;
        }
        catch { }
        // An explicit "1" or "0" stored for the payment method always wins. Without one, only a
        // name classified as card (code 2) counts, and only while the global switch is on.
        return MedioPagoSii(tipo) == 2 && TarjetaValeComoBoleta;
    }

    /// <summary>¿La venta se cobró con tarjeta? Mira el medio de la venta y los
    /// abonos (que son la verdad del medio cobrado).</summary>
    public static bool PagadaConTarjeta(long ventaId)
    {
        try
        {
            using var cn = Db.Open();
            var venta = Db.Query(cn,
                @"SELECT IFNULL(v.medio_pago_id, 0) AS mid, IFNULL(m.tipo, '') AS medio FROM ventas v
                                     LEFT JOIN medios_de_pago m ON m.id = v.medio_pago_id
                                    WHERE v.id = $id",
                ("$id", ventaId)).FirstOrDefault();
            double total = Db.Scalar<double>(cn,
                "SELECT IFNULL(total, 0) FROM ventas WHERE id = $id", ("$id", ventaId));

            // Una venta con documento pendiente se decide por lo que la tarjeta cubre,
            // incluido lo que aún queda por cobrar.
            if (DocumentoPendiente.Esta(cn, ventaId))
            {
                if (total <= 0) return false;
                // Amounts are whole pesos stored as doubles, so half a peso of slack absorbs
                // rounding. For example, a total of 10000 with 9999.6 covered by card still counts
                // as fully paid by card.
                return TarjetaPorEmitir(cn, ventaId, total) >= total - 0.5;   // ≥ $1
            }

            if (venta is not null &&
                VoucherEsBoleta(Convert.ToInt64(venta["mid"] ?? 0L), venta["medio"] as string))
                return true;                                                 // el medio dijo tarjeta
            // Si no, mira los abonos (el medio REAL de cada cobro): vale si lo cobrado con
            // tarjeta cubre el total.
            return total > 0 && MontoTarjeta(cn, ventaId) >= total - 0.5;    // ≥ $1
        }
        catch { return false; }
    }

    /// <summary>Lo que de verdad se cobró con tarjeta en los abonos de la venta.</summary>
    public static double MontoTarjeta(Microsoft.Data.Sqlite.SqliteConnection cn, long ventaId)
    {
        // Cuentan los abonos hechos hasta 5 minutos después de la venta; en una
        // "POR EMITIR" cuentan todos.
        double total = 0;
        // Payments made more than 5 minutes after the sale are ignored for a closed sale. In a
        // "POR EMITIR" sale, every payment counts.
        foreach (var abono in Db.Query(cn,
            @"SELECT a.monto, IFNULL(a.medio_pago_id, 0) AS mid, IFNULL(m.tipo, '') AS medio
                                           FROM ventas_abonos a
                                           JOIN ventas v ON v.id = a.venta_id
                                           LEFT JOIN medios_de_pago m ON m.id = a.medio_pago_id
                                          WHERE a.venta_id = $v
                                            AND (datetime(a.fecha) <= datetime(v.fecha, '+5 minutes') OR v.estado_documento = 'POR EMITIR')",
            ("$v", ventaId)))
        {
            if (VoucherEsBoleta(Convert.ToInt64(abono["mid"] ?? 0L), abono["medio"] as string))
                total += Convert.ToDouble(abono["monto"] ?? 0.0);
        }
        return total;
    }

    /// <summary>Lo cobrado con tarjeta más, si el medio de la venta es tarjeta,
    /// lo que aún queda por cobrar (<c>total − abonado</c>).</summary>
    public static double TarjetaPorEmitir(Microsoft.Data.Sqlite.SqliteConnection cn, long ventaId, double total)
    {
        double t = MontoTarjeta(cn, ventaId);
        double abonado = Db.Scalar<double>(cn,
            "SELECT IFNULL(SUM(monto), 0) FROM ventas_abonos WHERE venta_id = $v",
            ("$v", ventaId));
        double pendiente = total - abonado;
        // Here too, an unpaid remainder of half a peso or less is treated as zero.
        if (pendiente > 0.5)
        {
            var medio = Db.Query(cn,
                @"SELECT IFNULL(v.medio_pago_id, 0) AS mid, IFNULL(m.tipo, '') AS medio FROM ventas v
                                     LEFT JOIN medios_de_pago m ON m.id = v.medio_pago_id WHERE v.id = $id",
                ("$id", ventaId)).FirstOrDefault();
            if (medio is not null &&
                VoucherEsBoleta(Convert.ToInt64(medio["mid"] ?? 0L), medio["medio"] as string))
                t += pendiente;
        }
        return t;
    }

    /// <summary>El medio de los abonos sin tarjeta con el mayor monto, o "" si no hay.</summary>
    private static string MedioSinTarjeta(Microsoft.Data.Sqlite.SqliteConnection cn, long ventaId)
        => Db.Query(cn,
               @"SELECT IFNULL(m.tipo, '') AS medio, IFNULL(a.medio_pago_id, 0) AS mid, SUM(a.monto) AS monto
                                FROM ventas_abonos a
                                JOIN ventas v ON v.id = a.venta_id
                                LEFT JOIN medios_de_pago m ON m.id = a.medio_pago_id
                               WHERE a.venta_id = $v
                                 AND (datetime(a.fecha) <= datetime(v.fecha, '+5 minutes') OR v.estado_documento = 'POR EMITIR')
                               GROUP BY a.medio_pago_id ORDER BY monto DESC", ("$v", ventaId))
               .Where(r => !VoucherEsBoleta(Convert.ToInt64(r["mid"] ?? 0L), r["medio"] as string))
               .Select(r => r["medio"] as string ?? "").FirstOrDefault() ?? "";

    /// <summary>La boleta está prendida en este equipo (y no estamos en modo pruebas
    /// ni a distancia del puente).</summary>
    public static bool Activa
    {
        get
        {
            try
            {
                return !ModoPruebas && Prefs.GetTexto(PrefActiva, "") == "1"
                       && !SiiPuente.EsADistancia;
            }
            catch { return false; }
        }
    }

    /// <summary>El código SII de la sucursal (<c>eboleta_sucursal_&lt;id&gt;</c>).</summary>
    public static string SucursalSii(long sucursalId)
    {
        // The key is the prefix, an underscore, and the branch id. For example, id 3 gives
        // "eboleta_sucursal_3".
        try { return Prefs.GetTexto($"{PrefSucursal}_{sucursalId}", "").Trim(); }
        catch { return ""; }
    }

    /// <summary>La Ubicación guardada <c>"lat,lon"</c>, o <c>null</c> con
    /// vacío/roto. <c>texto</c> deja leer el texto de la pantalla antes de guardarlo.</summary>
    public static (double Lat, double Lon)? Ubicacion(string texto = null)
    {
        string b;
        try { b = texto ?? Prefs.GetTexto(PrefUbicacion, ""); }
        catch { return null; }
        var p = (b ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries);
        if (p.Length != 2 || !double.TryParse(p[0], NumberStyles.Float, Inv, out double la)
            || !double.TryParse(p[1], NumberStyles.Float, Inv, out double lo)
            || !(la >= -90 && la <= 90) || !(lo >= -180 && lo <= 180) || (la == 0 && lo == 0)) return null;
        return (la, lo);
    }

    /// <summary>La dirección + comuna del punto de venta → coordenadas, cacheadas
    /// en <see cref="PrefUbicacionAuto"/> junto con la dirección a la que se le
    /// pidieron: si la dirección cambia, se vuelve a geocodificar.
    /// Primero calle + comuna, luego la calle sola (lo que va antes de la primera
    /// coma) y al final solo la comuna.</summary>
    public static async System.Threading.Tasks.Task<(double Lat, double Lon)?> UbicacionEfectivaAsync(
        long sucursalId, System.Threading.CancellationToken ct = default)
    {
        var (direccion, comuna) = DireccionDe(sucursalId);
        // With no address and no commune, nothing is sent to the geocoding service.
        if (direccion.Length == 0 && comuna.Length == 0) return null;

        string clave = direccion + " · " + comuna;
        string guardado = Prefs.GetTexto(PrefUbicacionAuto, "");
        // The cache matches only when the stored key is exactly the current address and commune
        // followed by "|". Any change to the address forces a new geocoding request.
        if (guardado.StartsWith(clave + "|", StringComparison.Ordinal))
        {
            var c = Ubicacion(guardado[(clave.Length + 1)..]);
            if (c is not null) return c;
        }

        // Calle + comuna.
        (double Lat, double Lon)? r = direccion.Length > 0
            ? await Geocodificar($"{direccion}, {comuna}, Chile", ct) : null;

        // El comercio suele escribir una referencia después de la altura; cortar
        // por la coma da la calle sola.
        string parteCalle = direccion.Split(',')[0].Trim();
        // The street-only query runs only when cutting at the comma actually changed the text;
        // otherwise it would repeat the first query.
        if (r is null && parteCalle.Length > 0 && parteCalle != direccion)
            r = await Geocodificar($"{parteCalle}, {comuna}, Chile", ct);

        // Solo comuna: el único camino cuando no hay dirección o no aparece en el mapa.
        r ??= comuna.Length > 0 ? await Geocodificar($"{comuna}, Chile", ct) : null;
        if (r is not null)
            Prefs.SetTexto(PrefUbicacionAuto,
                $"{clave}|{r.Value.Lat.ToString("0.######", Inv)},{r.Value.Lon.ToString("0.######", Inv)}");
        return r;
    }

    /// <summary>La dirección y la comuna del local: la de la sucursal cuando la
    /// tiene, y si no la de la ficha de la empresa.</summary>
    private static (string, string) DireccionDe(long sucursalId)
    {
        try
        {
            using var cn = Db.Open();
            var s = Db.Query(cn, "SELECT IFNULL(direccion,'') AS d, IFNULL(comuna,'') AS c FROM sucursales WHERE id = $id", ("$id", sucursalId)).FirstOrDefault();
            var e = Db.Query(cn, "SELECT IFNULL(direccion,'') AS d, IFNULL(ciudad_sii,'') AS c FROM config_empresa WHERE id = 1").FirstOrDefault();
            // Each field falls back on its own. The street can come from the branch while the
            // commune comes from the company record.
            string d = Campo(s, "d").Length > 0 ? Campo(s, "d") : Campo(e, "d");
            string c = Campo(s, "c").Length > 0 ? Campo(s, "c") : Campo(e, "c");
            return (d, c);
        }
        catch { return ("", ""); }
    }

    private static HttpClient CrearGeo()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // Nominatim pide un User-Agent que identifique a la app y un contacto.
        c.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"Gescom/{Licencia.VersionApp()} (soporte soporte-pos.example)");
        return c;
    }
    /// <summary>
    /// A single shared client with an 8-second timeout. Any failure to geocode only leaves the
    /// location empty.
    /// </summary>
    private static readonly HttpClient Geo = CrearGeo();

    /// <summary>(lat, lon) por nominatim.openstreetmap.org; null si no lo encuentra
    /// o no contesta.</summary>
    private static async System.Threading.Tasks.Task<(double Lat, double Lon)?> Geocodificar(
        string consulta, System.Threading.CancellationToken ct)
    {
        try
        {
            string url = "https://nominatim.openstreetmap.org/search?format=json&limit=1&countrycodes=cl&q="
                         + Uri.EscapeDataString(consulta);
            string cuerpo = await Geo.GetStringAsync(url, ct);
            using var doc = JsonDocument.Parse(cuerpo);
            if (doc.RootElement.ValueKind != JsonValueKind.Array || doc.RootElement.GetArrayLength() == 0)
                return null;
            var primero = doc.RootElement[0];
            return double.TryParse(primero.GetProperty("lat").GetString(), NumberStyles.Float, Inv, out double la)
                && double.TryParse(primero.GetProperty("lon").GetString(), NumberStyles.Float, Inv, out double lo)
                ? (la, lo) : null;
        }
        catch (Exception ex)
        {
            // Network errors and timeouts are expected and are not logged. Only unexpected errors,
            // such as a malformed response, are logged.
            if (ex is not HttpRequestException and not System.Threading.Tasks.TaskCanceledException)
                Bitacora.Escribir("BoletaSii.Geocodificar", ex);
            return null;
        }
    }
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary><c>true</c> cuando la variable de entorno <c>GESCOM_SIN_BOLETA</c>
    /// vale "1": no se emite ninguna boleta.</summary>
    public static bool ModoPruebas { get; set; } = Environment.GetEnvironmentVariable("GESCOM_SIN_BOLETA") == "1";

    /// <summary>Texto recortado de una columna de la fila, o "" si no hay fila.</summary>
    internal static string Campo(System.Collections.Generic.Dictionary<string, object> r, string k)
        => (r?[k] as string ?? "").Trim();

    /// <summary>Código SII del medio de pago de Gescom: 1 efectivo, 2 tarjeta,
    /// 3 transferencia, 4 cheque, 5 otro. Se decide por el NOMBRE del medio, que lo
    /// escribe el negocio: débito, crédito y webpay también cuentan como tarjeta.</summary>
    public static int MedioPagoSii(string medioGescom)
    {
        string m = (medioGescom ?? "").Trim().ToUpperInvariant();
        // The checks run in order. A name containing "EFECTIVO" is cash even if it also mentions a
        // card. The accented and unaccented spellings are both checked, since names are free text.
        if (m.Contains("EFECTIVO")) return 1;
        if (m.Contains("TARJETA") || m.Contains("DEBITO") || m.Contains("DÉBITO")
            || m.Contains("CREDITO") || m.Contains("CRÉDITO") || m.Contains("WEBPAY")) return 2;
        if (m.Contains("TRANSFER")) return 3;
        if (m.Contains("CHEQUE")) return 4;
        return 5;
    }

    /// <summary>¿El DTE puede ir al SII? Revisión pura, sin BD ni SII: vale para
    /// probar la regla y para que Ventas sepa si ofrece el botón. Solo una BOLETA
    /// no anulada y sin adjunto, desde un equipo que no está a distancia del puente.</summary>
    public static bool SePuedeEmitir(string tipoDocumento, string estadoDocumento, bool tieneAdjunto)
    {
        // The comparisons trim and ignore case. A null type or state counts as empty.
        if (!string.Equals((tipoDocumento ?? "").Trim(), "BOLETA", StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals((estadoDocumento ?? "").Trim(), "ANULADO", StringComparison.OrdinalIgnoreCase)) return false;
        if (tieneAdjunto) return false;
        return !SiiPuente.EsADistancia;
    }

    /// <summary>Por qué no se puede emitir la boleta desde este equipo.
    /// <c>null</c> = se puede.</summary>
    public static string FaltaConfigurar(long sucursalId)
    {
        if (SiiPuente.EsADistancia) return "La boleta del SII se emite desde un computador con el puente SII.";
        return null;
    }

    /// <summary>¿Gescom se hace cargo de la boleta? Solo con documento BOLETA y la
    /// boleta activa en este equipo.</summary>
    public static bool SeHaceCargo(string tipoDocumento) =>
        string.Equals((tipoDocumento ?? "").Trim(), "BOLETA", StringComparison.OrdinalIgnoreCase) && Activa;

    /// <summary>Emite la boleta en segundo plano, sobre la venta ya guardada.
    /// Si no sale, queda en la cola (cuando es reintentable) o se avisa; el cajero
    /// retoma el control por Consulta de Ventas.</summary>
    public static bool EmitirEnSegundoPlano(long ventaId, string tipoDocumento,
        System.Action<Resultado> alTerminar = null, System.Action<Resultado> siNoSale = null)
    {
        // Returning false tells the caller that Gescom is not handling the receipt. The caller
        // keeps its own flow.
        if (!SeHaceCargo(tipoDocumento)) return false;

        // La venta pagada con tarjeta no se manda por el puente: la cubre el voucher.
        // Se decide ACÁ, antes de gastar el puente, y queda la razón.
        if (PagadaConTarjeta(ventaId))
        {
            // The card case counts as done, so the pending document is resolved here without going
            // through the bridge.
            DocumentoPendiente.Resolver(ventaId);
            var resultado = new Resultado(false, "", MensajeTarjeta, false, false, true);
            Avalonia.Threading.Dispatcher.UIThread.Post(() =>
            {
                try { siNoSale?.Invoke(resultado); alTerminar?.Invoke(resultado); }
                catch (Exception ex) { Bitacora.Escribir("BoletaSii.EmitirEnSegundoPlano (tarjeta)", ex); }
            });
            return true;
        }

        // El avance se muestra aquí, no en el POS o su pago.
        var ui = AvanceBoleta.Instancia;
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ui.Iniciar(ventaId));

        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            var relojTotal = System.Diagnostics.Stopwatch.StartNew();
            using var fin = new System.Threading.CancellationTokenSource();

            // El puente identifica la emisión por el uuid de la venta: sin él no se
            // puede mirar el avance, y la emisión sigue su curso en silencio.
            string referencia;
            try
            {
                using var cn0 = Db.Open();
                // An empty reference only disables progress matching; the emission still goes
                // ahead.
                referencia = Db.Scalar<string>(cn0, "SELECT uuid FROM ventas WHERE id = $id", ("$id", ventaId)) ?? "";
            }
            catch { referencia = ""; }

            // El puente avisa en vivo en qué paso va.
            var sondeo = System.Threading.Tasks.Task.Run(async () =>
            {
                while (!fin.IsCancellationRequested)
                {
                    var p = await SiiBridge.ProgresoBoletaAsync(fin.Token);
                    // Only steps 1 to 3 come from the bridge, and only for this sale's uuid, since
                    // the bridge may report another emission. Step 4 (printing) is set locally
                    // below.
                    if (p is not null && referencia.Length > 0
                        && p.Referencia == referencia && p.Paso is >= 1 and <= 3)
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => ui.Ir(p.Paso, ventaId));
                    try { await System.Threading.Tasks.Task.Delay(350, fin.Token); }
                    catch (OperationCanceledException) { break; }
                }
            });

            Resultado r;
            try { r = await EmitirDeVentaAsync(ventaId); }
            catch (Exception ex) { r = new Resultado(false, "", ex.Message, Reintentable: true); }
            // An uncertain emission is never queued, because a real receipt may already exist in
            // e-Boleta and a retry could issue a second one. Only retryable failures with a known
            // outcome go to the queue.
            if (!r.Ok && r.Reintentable && !r.Incierta) ColaBoletas.Agregar(ventaId, r.Mensaje);

            // The polling loop is stopped and awaited before the final UI post. Otherwise a late
            // progress step could land after Terminar and overwrite the final state.
            fin.Cancel();
            try { await sondeo; } catch { }
            Avalonia.Threading.Dispatcher.UIThread.Post(async () =>
            {
                try
                {
                    // Borrador: no hubo boleta del SII, así que se imprime una muestra
                    // con el mensaje de por qué no salió.
                    if (r.Ok || (BorradorSiNoEmite && !r.Incierta))
                    {
                        ui.Ir(4, ventaId);
                        var relojImp = System.Diagnostics.Stopwatch.StartNew();
                        string errImp = r.Ok
                            ? await BoletaTermica.ImprimirAsync(ventaId, false, null)
                            : await BoletaTermica.ImprimirAsync(ventaId, false, r.Mensaje);
                        if (r.Ok)
                        {
                            Bitacora.Escribir(
                                $"Boleta SII N° {r.Folio} (venta {ventaId}): total {relojTotal.Elapsed.TotalSeconds:0.0} s"
                                + $" · puente {(r.Tiempos.Length > 0 ? r.Tiempos : "(sin detalle: puente anterior a 0.7.1)")} · impresión {relojImp.Elapsed.TotalSeconds:0.0} s", null);
                        }
                        if (r.Ok)
                            ui.Terminar(ventaId, errImp is null ? 1 : 3,
                                         errImp is null ? $"Boleta N° {r.Folio} emitida e impresa."
                                                        : $"Boleta N° {r.Folio} emitida, pero no se imprimió: {errImp}",
                                         false, false);
                        else
                            ui.Terminar(ventaId, errImp is null ? 2 : 3,
                                         (errImp is null ? "Salió la boleta de muestra. " : $"No se imprimió la muestra: {errImp} ") + r.Mensaje,
                                         false, false);
                    }
                    else
                    {
                        ui.Terminar(ventaId, 3, r.Mensaje, false, r.SinSesion);
                        // Si el llamador no maneja la falla, se muestra el aviso en pantalla.
                        if (siNoSale is not null) siNoSale(r);
                        else Plataforma.MostrarVoucherTexto(
                            $"BOLETA DEL SII PENDIENTE\n\nVenta N° {ventaId}\n\n{r.Mensaje}\n\n" +
                            (r.Incierta ? "Revisa en e-Boleta (menú → Reportes) antes de repetirla."
                             : r.Reintentable ? (r.Mensaje.Contains("cola") ? "" : "Quedó en cola: Gescom la emite sola cuando vuelva la conexión con el SII.")
                             : "Emítela desde Consulta de Ventas → «Emitir boleta SII»."));
                    }
                    alTerminar?.Invoke(r);
                }
                catch (Exception ex)
                {
                    Bitacora.Escribir("BoletaSii.EmitirEnSegundoPlano", ex);
                }
            });
        });
        return true;
    }

    /// <summary>
    /// Datos para la nota de crédito de una boleta: el total menos la parte pagada
    /// con tarjeta, el tipo de DTE (41 si todas las líneas son exentas, si no 39),
    /// la fecha de emisión de la boleta adjunta (o la de la venta), el RUT del
    /// cliente y el código SII de la sucursal.
    /// </summary>
    public static (long TotalSinTarjeta, int TipoDte, DateTime FechaEmision, string RutCliente, string Sucursal)
        DatosParaNota(long ventaId)
    {
        using var cn = Db.Open();
        var v = Db.Query(cn,
                "SELECT total, fecha, rut_cliente, sucursal_id FROM ventas WHERE id = $id",
                ("$id", ventaId)).FirstOrDefault()
            ?? throw new InvalidOperationException("La venta no existe.");
        long total = (long)Math.Round(Convert.ToDouble(v["total"] ?? 0.0));
        // La boleta sale por el TOTAL menos la parte tarjeta, y la nota se cuadra
        // contra eso mismo.
        long parteTarjeta = (long)Math.Round(MontoTarjeta(cn, ventaId));
        // The card share is subtracted only when it is partial. If the card covers the whole
        // total, the total stays unchanged.
        if (parteTarjeta > 0 && parteTarjeta < total) total -= parteTarjeta;
        // Lo gravado se calcula por las líneas, igual que la emisión: el 39 si
        // alguna afecta IVA y el 41 si todas son exentas.
        long lineasAfectas = Db.Scalar<long>(cn,
            @"SELECT COUNT(*) FROM ventas_detalles d JOIN productos p ON p.id = d.producto_id
                                             WHERE d.venta_id = $v AND p.iva_exento = 0", ("$v", ventaId));
        long lineasTotal = Db.Scalar<long>(cn,
            "SELECT COUNT(*) FROM ventas_detalles WHERE venta_id = $v", ("$v", ventaId));
        // La fecha es la de la emisión de la boleta adjunta, no la de la venta,
        // cuando la hay.
        string doc = Db.Scalar<string>(cn,
            @"SELECT created_at FROM ventas_documentos WHERE venta_id = $v AND borrado = 0
                                              AND contenido IS NOT NULL ORDER BY id DESC LIMIT 1", ("$v", ventaId));
        if (string.IsNullOrWhiteSpace(doc)) doc = v["fecha"] as string;
        // If neither date can be parsed, today's date is used.
        DateTime fecha = DateTime.TryParse(doc, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.Date : DateTime.Today;
        // Type 41 requires at least one line with none of them taxed. A sale with no lines gets
        // type 39, the same as in the emission.
        return (total, lineasAfectas == 0 && lineasTotal > 0 ? 41 : 39, fecha,
                v["rut_cliente"] as string ?? "", SucursalSii(Convert.ToInt64(v["sucursal_id"] ?? 0L)));
    }

    /// <summary>Emite la boleta SII de una venta de Gescom. Devuelve el resultado
    /// en vez de lanzar: cada llamador decide qué le dice al cliente.</summary>
    public static async System.Threading.Tasks.Task<Resultado> EmitirDeVentaAsync(long ventaId,
        System.Threading.CancellationToken ct = default, bool desdeCola = false)
    {
        if (ModoPruebas) return new Resultado(false, "", "Emisión deshabilitada en modo de pruebas.");

        // Una venta se boletea de a una: el cobro en segundo plano y el reintento
        // de la cola podían emitir dos boletas para la misma venta.
        lock (_emitiendo)
            if (!_emitiendo.Add(ventaId))
                return new Resultado(false, "", "La boleta de esta venta ya se está emitiendo.", Reintentable: true);
        try
        {
        // The queue and the pending document are only touched after the inner call returns. A
        // duplicate caller rejected above never reaches this point.
        var res = await EmitirDeVentaSinCandadoAsync(ventaId, ct, desdeCola);
        // Si salió, la cola ya no tiene que reintentarla.
        if (res.Ok) ColaBoletas.Quitar(ventaId);
        // El documento pendiente se resuelve cuando la boleta salió o cuando la
        // emisión se dejó por la tarjeta.
        if (res.Ok || res.PorTarjeta) DocumentoPendiente.Resolver(ventaId);
        return res;
        }
        finally
        {
            lock (_emitiendo) _emitiendo.Remove(ventaId);
        }
    }

    private static async System.Threading.Tasks.Task<Resultado> EmitirDeVentaSinCandadoAsync(long ventaId,
        System.Threading.CancellationToken ct, bool desdeCola = false)
    {
        // La parte de la venta que se pagó con tarjeta NO se boletea: la cubre el
        // voucher de la máquina. El DTE queda por el TOTAL menos ese monto.
        long parteTarjeta = 0;
        string uuid, empresaRut, medio, sucursalSii;
        long total, sucursalId;
        int tipoDte;
        try
        {
            using var cn = Db.Open();
            var v = Db.Query(cn,
                @"SELECT v.uuid, v.tipo_documento, v.estado_documento, v.total, v.sucursal_id, v.borrado,
                                          IFNULL(v.medio_pago_id, 0) AS mid, IFNULL(m.tipo, '') AS medio
                                     FROM ventas v LEFT JOIN medios_de_pago m ON m.id = v.medio_pago_id
                                    WHERE v.id = $id", ("$id", ventaId)).FirstOrDefault();
            if (v is null || Convert.ToInt64(v["borrado"] ?? 0L) == 1L)
                return new Resultado(false, "", "La venta no existe.");
            // The attached-document check runs before SePuedeEmitir so this case gets its own
            // message.
            bool yaPagada = FacturaAdjunta.Tiene(cn, ventaId);
            if (yaPagada) return new Resultado(false, "", "Esta venta ya tiene su boleta adjunta.");
            if (!SePuedeEmitir(v["tipo_documento"] as string, v["estado_documento"] as string, yaPagada))
                return new Resultado(false, "", "Solo se emite la boleta de una venta con documento BOLETA que no esté anulada.");

            uuid = v["uuid"] as string ?? "";
            total = (long)Math.Round(Convert.ToDouble(v["total"] ?? 0.0));
            // The branch id is needed later for the commune and the SII branch code.
            sucursalId = Convert.ToInt64(v["sucursal_id"] ?? 0);
            medio = v["medio"] as string ?? "";

            bool porEmitir = string.Equals((v["estado_documento"] as string ?? "").Trim(), "POR EMITIR", StringComparison.OrdinalIgnoreCase);

            // Una venta ya cerrada cuyo medio es tarjeta no se boletea: la cubre el voucher.
            if (!porEmitir && VoucherEsBoleta(Convert.ToInt64(v["mid"] ?? 0L), medio))
                return new Resultado(false, "", MensajeTarjeta + CambiarloEn, PorTarjeta: true);

            if (uuid.Length == 0)
                return new Resultado(false, "", "La venta todavía no tiene identidad para viajar. Vuelve a intentar en un momento.", false, false, false, true);
            if (total <= 0) return new Resultado(false, "", "La venta no tiene un total que boletear.");

            // Lo cobrado con tarjeta se le RESTA al DTE (el voucher lo respalda). En una
            // "POR EMITIR" cuenta además lo que aún queda por cobrar con tarjeta.
            long partePorEmitir = (long)Math.Round(porEmitir ? TarjetaPorEmitir(cn, ventaId, total) : MontoTarjeta(cn, ventaId));
            if (partePorEmitir > 0)
            {
                if (partePorEmitir >= total)
                    return new Resultado(false, "", MensajeTarjeta + CambiarloEn, false, false, true);
                parteTarjeta = partePorEmitir;
                total -= partePorEmitir;
                // El medio que paga este DTE es el de los abonos sin tarjeta.
                string mt = MedioSinTarjeta(cn, ventaId);
                // In a closed sale, the method always becomes the largest non-card one, even when
                // it is empty. MedioPagoSii("") then returns 5. In a "POR EMITIR" sale, an empty
                // result keeps the sale's own method.
                if (!porEmitir || mt.Length > 0) medio = mt;
            }
            else if (porEmitir)
            {
                var mt = MedioSinTarjeta(cn, ventaId);
                if (mt.Length > 0) medio = mt;
            }

            var falta = FaltaConfigurar(sucursalId);
            if (falta is not null) return new Resultado(false, "", falta);

            empresaRut = Db.Scalar<string>(cn, "SELECT rut FROM config_empresa WHERE id = 1") ?? "";
            sucursalSii = SucursalSii(sucursalId);
            long lineasAfectas = Db.Scalar<long>(cn,
                @"SELECT COUNT(*) FROM ventas_detalles d JOIN productos p ON p.id = d.producto_id
                                                 WHERE d.venta_id = $v AND p.iva_exento = 0", ("$v", ventaId));
            long lineasTotal = Db.Scalar<long>(cn,
                "SELECT COUNT(*) FROM ventas_detalles WHERE venta_id = $v", ("$v", ventaId));
            // This is the same rule as in DatosParaNota, so a credit note matches the receipt's
            // type.
            tipoDte = lineasTotal > 0 && lineasAfectas == 0 ? 41 : 39;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("BoletaSii.EmitirDeVenta (lectura)", ex);
            return new Resultado(false, "", "No se pudo leer la venta: " + ex.Message);
        }

        // La ubicación con caché (ver UbicacionEfectivaAsync).
        var ubi = await UbicacionEfectivaAsync(sucursalId, ct);
        SiiBridge.BoletaEmitida boleta;
        try
        {
            boleta = await SiiBridge.EmitirBoletaAsync(new SiiBridge.SolicitudBoleta(
                uuid, empresaRut, total, tipoDte, MedioPagoSii(medio), sucursalSii,
                // El número de la venta va como detalle solo si se prendió a propósito.
                DetalleEnBoleta ? $"Venta N° {ventaId}" : "",
                false, ubi?.Lat, ubi?.Lon, desdeCola), ct);
        }
        catch (SiiBridge.BoletaSinSesionException ex)
            { return new Resultado(false, "", ex.Message, SinSesion: true, Reintentable: true, Conexion: true); }
        catch (SiiBridge.BoletaRechazadaException ex)
        {
            return new Resultado(false, "", ex.Message);
        }
        catch (SiiBridge.BoletaInciertaException ex)
        {
            Bitacora.Escribir($"BoletaSii: emisión INCIERTA de la venta {ventaId}: {ex.Message}", null);
            return new Resultado(false, "", ex.Message, Incierta: true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
            { return new Resultado(false, "", "Se canceló antes de emitir la boleta."); }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
            // El puente se demoró: antes de mandarla a la cola se consulta si la boleta
            // ya salió (y trae su folio). El sondeo va SIN el ct del cobro.
            var sale = await SiiBridge.BoletaYaEmitidaAsync(uuid, System.Threading.CancellationToken.None);
            if (sale is null)
            {
                Bitacora.Escribir($"BoletaSii: la espera de la boleta de la venta {ventaId} venció sin respuesta del puente", null);
                return new Resultado(false, "",
                    "El puente SII tardó demasiado en contestar (no se emitió nada todavía). La boleta quedó en cola y sale sola.",
                    Reintentable: true, Conexion: true);
            }
            boleta = sale;
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("BoletaSii.EmitirDeVenta", ex);
            return new Resultado(false, "", ex.Message, Reintentable: true, Conexion: true);
        }

        // Anything other than the "emitida" state with a folio is treated as not issued and is not
        // retryable.
        if (boleta.Estado != "emitida" || boleta.Folio.Length == 0)
            return new Resultado(false, "", "e-Boleta no devolvió el folio de la boleta.");

        // El PDF viene dentro de la misma respuesta; si no, se baja de su URL.
        byte[] pdf = boleta.Pdf;
        // The PDF is downloaded only when the response carried no bytes. A missing PDF does not
        // undo the emission; it only adds a note to the message.
        if ((pdf is null || pdf.Length == 0) && boleta.PdfUrl.Length > 0)
            pdf = await SiiBridge.BajarPdfBoletaAsync(boleta.PdfUrl, ct);

        try
        {
            using var cn = Db.Open();
            Db.Execute(cn, "UPDATE ventas SET doc_numero = $f WHERE id = $id",
                ("$f", boleta.Folio), ("$id", ventaId));

            // This is only reached after a folio came back, so the bridge session worked.
            ColaBoletas.MarcarSesionLograda();

            string errPdf = "";
            if (pdf is not null && pdf.Length > 0)
            {
                string archivo = "Boleta " + boleta.Folio + ".pdf";
                string err = FacturaAdjunta.Guardar(ventaId, archivo, pdf, false);
                if (err is not null) errPdf = " (el PDF no se pudo adjuntar: " + err + ")";
            }
            else
                errPdf = " (sin PDF: descárgalo desde e-Boleta → Reportes)";

            var cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
            // Amounts are shown with Chilean grouping. For example, 6000 is shown as "6.000".
            var nota = parteTarjeta > 0 ? $" (los $ {parteTarjeta.ToString("N0", cl)} pagados con tarjeta los cubre el voucher)" : "";
            return new Resultado(true, boleta.Folio,
                $"Boleta SII N° {boleta.Folio} emitida por $ {total.ToString("N0", cl)}{nota}.{errPdf}", false, false, false, false, false, boleta.Tiempos);
        }
        catch (Exception ex)
        {
            Bitacora.Escribir($"BoletaSii: la boleta {boleta.Folio} se emitió pero no se pudo anotar en la venta {ventaId}", ex);
            // Ok stays true because the receipt exists at the tax authority. Reporting a failure
            // here would invite a second emission of the same sale.
            return new Resultado(true, boleta.Folio,
                $"Boleta SII N° {boleta.Folio} emitida, pero no se pudo anotar en la venta: {ex.Message}");
        }
        }

    // Ventas cuya boleta se está emitiendo ahora mismo: evita que la cola u otro
    // llamador manden una segunda boleta encima de la que está en curso.
    private static readonly System.Collections.Generic.HashSet<long> _emitiendo = new();

    /// <summary>Resultado de la emisión.</summary>
    public sealed record Resultado(
        bool Ok,
        string Folio,
        string Mensaje,
        bool SinSesion = false,
        // La emisión pudo salir pero no se sabe: puede haber una boleta real en
        // e-Boleta, así que no se vuelve a emitir sola.
        bool Incierta = false,
        bool PorTarjeta = false,
        bool Reintentable = false,
        bool Conexion = false,
        string Tiempos = "");
}
