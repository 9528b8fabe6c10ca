using System.Text.Json;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// El SII detrás de la cuenta del SII de otro computador: el equipo donde esa cuenta está
/// conectada, y que tiene el puente abierto, hace la consulta. La orden viaja por la nube y el
/// equipo que la pide espera la respuesta.
///
/// Las reglas —quién hace qué, qué se guarda y por cuánto tiempo— están en
/// <see cref="SiiEncargos"/>. Aquí queda el trámite de siempre: pedir, esperar, caducar, y leer
/// lo que cada respuesta deja guardado.
/// </summary>
public static class SiiRemoto
{
    /// <summary>
    /// Lo que ocurre alrededor de un encargo que este proceso no puede ver: los relojes, si esta
    /// empresa usa la nube, cómo se empuja un cambio, y lo que identifica a este equipo.
    ///
    /// Producción le pone lo verdadero (la nube de la empresa, el empuje a la nube, el reloj
    /// del computador, la sesión actual, la espera real); una prueba pone los suyos y deja correr el mismo
    /// trámite de pedir, vigilar y caducar.
    /// </summary>
    public sealed class Ambiente
    {
        /// <summary>
        /// ¿Esta empresa está conectada a la nube? Sin ella no hay con qué pedir nada:
        /// la nube es el único camino entre dos computadores. Tampoco sirve si la nube está
        /// en pausa (<see cref="NubeService.Pausado"/>).
        /// </summary>
        public Func<bool> Conectada { get; set; } = () => NubeService.Conectada && !NubeService.Pausado;

        /// <summary>Empuja el encargo de inmediato a la nube.</summary>
        public Action Empujar { get; set; } = SiiRemoto.EmpujarNube;

        /// <summary>La espera entre miradas. Lo único que una prueba reemplaza para no quedarse dormida.</summary>
        public Func<TimeSpan, CancellationToken, Task> Esperar { get; set; } = Task.Delay;

        /// <summary>El reloj. El caduco, el tiempo «en curso» y la espera necesitan el mismo criterio.</summary>
        public Func<DateTime> AhoraUtc { get; set; } = () => DateTime.UtcNow;

        /// <summary>Quién pide: el usuario de la sesión y este equipo.</summary>
        public Func<SiiEncargos.Quien> Quien { get; set; } = SiiRemoto.QuienPide;

        /// <summary>El permiso del usuario de la sesión.</summary>
        public Func<string, bool> TienePermiso { get; set; } = Session.HasPerm;

        /// <summary>Cuánto se espera a que un computador tome el encargo.</summary>
        public TimeSpan EsperaToma { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>Cuánto se espera a que el encargo termine, una vez que un computador lo tomó.</summary>
        public TimeSpan EsperaEjecucion { get; set; } = TimeSpan.FromMinutes(6);

        /// <summary>Con qué frecuencia se mira cómo va el encargo.</summary>
        public TimeSpan Sondeo { get; set; } = TimeSpan.FromMilliseconds(500);

        /// <summary>Qué tan seguido se manda un empuje a la nube mientras se espera.</summary>
        public TimeSpan CadaEmpuje { get; set; } = TimeSpan.FromSeconds(2);
    }

    /// <summary>El ambiente que usa Gescom. Lo único que las pruebas cambian antes de pedir algo.</summary>
    public static Ambiente Actual { get; set; } = new();

    private static int _empujando;

    private static void EmpujarNube()
    {
        // Un empuje a la vez: si ya hay uno en curso, no se lanza otro.
        if (Interlocked.Exchange(ref _empujando, 1) == 1) return;
        Task.Run(() =>
        {
            try { NubeService.SincronizarAhora(); }
            catch { /* lo devuelve el ciclo periódico */ }
            finally { Interlocked.Exchange(ref _empujando, 0); }
        });
    }

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    public static string AJson(object valor) =>
        JsonSerializer.Serialize(valor, Json);

    public static T? DeJson<T>(string json) =>
        JsonSerializer.Deserialize<T>(json, Json);

    /// <summary>
    /// Quién pide: el usuario de la sesión, con su uuid si se puede leer de la base, y este equipo.
    /// </summary>
    private static SiiEncargos.Quien QuienPide()
    {
        var uuid = "";
        try
        {
            // With no logged-in user id (zero or less), no database query is made and the request
            // goes without a uuid.
            if (Session.UserId > 0)
            {
                using var cn = Db.Open();
                uuid = Db.Scalar<string>(cn, "SELECT uuid FROM usuarios WHERE id = $i",
                                         ("$i", Session.UserId)) ?? "";
            }
        }
        catch { /* sin base no hay con qué saberlo: se pide sin uuid */ }
        // The uuid is empty whenever it could not be read. The equipment id and name are always
        // taken from SiiEquipo.
        return new SiiEncargos.Quien(Session.Usuario, uuid, SiiEquipo.Id, SiiEquipo.Nombre);
    }

    /// <summary>Los computadores con puente registrados en la empresa; ninguno si la base no responde.</summary>
    public static List<SiiEncargos.Puente> Puentes()
    {
        try
        {
            using var cn = Db.Open();
            return SiiEncargos.Puentes(cn);
        }
        catch { return new(); }
    }

    /// <summary>Si hay quién pueda tomar una emisión ahora: un puente disponible que acepte emitir.</summary>
    public static bool HayQuienEmita()
    {
        var ahora = Actual.AhoraUtc();
        // The clock comes from the environment, so a test's clock also decides which bridges count
        // as available.
        return Puentes().Any(p => p.Disponible(ahora) && p.AceptaEmision);
    }

    /// <summary>
    /// Por qué nadie tomó el encargo, concreto: la siguiente acción de la operaria, no un código.
    /// Sólo cuentan los puentes encendidos con un latido reciente.
    /// </summary>
    public static string PorQueNadie(IReadOnlyList<SiiEncargos.Puente> puentes, DateTime ahoraUtc, bool emision = false)
    {
        // Only bridges that are both recent and switched on count. The first of them names the
        // computer in every message below, even when a different one is the cause.
        var latidos = puentes.Where(p => p.Reciente(ahoraUtc) && p.Encendido).ToList();
        if (latidos.Count == 0)
            return "No hay ningún computador con el puente SII encendido. Abre Gescom en el computador donde está configurado el SII y vuelve a intentar.";
        var cual = $"«{latidos[0].Nombre}»";
        // The checks run in order: attending at all, then accepting emissions (only for an
        // emission), then an active session. The first condition that fails decides the message.
        if (!latidos.Any(p => p.Atiende))
            return $"{cual} tiene el puente SII encendido, pero no está atendiendo a los demás equipos. Actívalo en ese computador: Impuestos → Configuración SII.";
        if (emision && !latidos.Any(p => p.Atiende && p.AceptaEmision))
            return "Ningún computador de la empresa acepta preparar facturas o notas pedidas desde otro equipo. Eso se hace en el computador, donde se revisa y se emite en la ventana oficial del SII.";
        if (!latidos.Any(p => p.Atiende && p.Sesion))
            return $"{cual} tiene el puente SII encendido, pero su sesión del SII no está vigente. Inicia la sesión en ese computador (Impuestos → Configuración SII) y vuelve a intentar.";
        return $"{cual} aparece con el puente SII encendido, pero no tomó el encargo a tiempo. Revisa que Gescom siga abierto y con internet en ese computador, y vuelve a intentar.";
    }

    /// <summary>
    /// Pide una consulta, espera la respuesta y devuelve el encargo.
    ///
    /// Se REUSA un encargo vivo con la misma clave: dos personas mirando el mismo RCV o el mismo
    /// monto valen un solo pedido.
    /// </summary>
    /// <param name="avance">Qué se está haciendo ahora, para no tenerle la pantalla muerta a quien espera.</param>
    public static async Task<SiiEncargos.Encargo> PedirAsync(
        string tipo, string clave, object parametros, string ventaUuid = "",
        CancellationToken ct = default, IProgress<string>? avance = null,
        bool hastaEnCurso = false)
    {
        // The environment is read once, so a test that swaps Actual partway through cannot mix two
        // clocks or two pushes within one request.
        var amb = Actual;
        if (!amb.TienePermiso("sii_consultar"))
            throw new SiiRemotoException("No tienes permiso para consultar el SII.", false, false);
        if (!amb.Conectada())
            throw new SiiRemotoException(
                "Este equipo no está conectado a la nube de la empresa, y sin ella no puede pedirle " +
                "nada a un computador. Conéctalo y vuelve a intentar.", false, false);

        // Una emisión sin ningún puente disponible que acepte emitir se rechaza antes de crear el encargo.
        var emision = SiiEncargos.EsEmision(tipo);
        string uuid;
        using (var cn = Db.Open())
        {
            var ahora = amb.AhoraUtc();
            var quien = amb.Quien();
            SiiEncargos.Ordenar(cn, quien.Equipo, ahora);
            // Emissions are checked against the registered bridges before anything is written, so
            // an impossible emission leaves no pending row that would only expire later.
            if (emision)
            {
                var puentes = SiiEncargos.Puentes(cn);
                if (!puentes.Any(p => p.Disponible(ahora) && p.AceptaEmision))
                    throw new SiiRemotoException(PorQueNadie(puentes, ahora, emision: true), true, false);
            }
            // A live encargo with the same key is reused instead of creating a second one. When
            // none is live, a new one is created with this request's parameters and requester.
            uuid = SiiEncargos.Vivo(cn, clave, ahora, null)?.Uuid
                ?? SiiEncargos.Crear(cn, tipo, clave, parametros, ventaUuid, quien, ahora);
        }

        // Si el encargo no llegó a ejecutarse, una consulta se repite con un encargo nuevo, hasta dos veces.
        var intento = 0;
        // Each pass either returns the finished encargo or leaves through an exception. The filter
        // lets only "never ran" failures of a non-emission come back here, so one call can create
        // at most two fresh encargos after the first. An emission is never retried.
        while (true)
        {
            try
            {
                return await EsperarAsync(uuid, ct, avance, hastaEnCurso, emision);
            }
            catch (SiiRemotoException ex) when (ex.NoSeEjecuto && !emision && intento < 2)
            {
                using var cn = Db.Open();
                uuid = SiiEncargos.Crear(cn, tipo, clave, parametros, ventaUuid,
                                         amb.Quien(), amb.AhoraUtc());
            }
            // Reached only after a caught retry. Once intento reaches 2, the next "never ran"
            // failure fails the filter and goes to the caller.
            intento++;
        }
    }

    /// <summary>
    /// Espera a que el encargo tenga quién lo ejecute y devuelve el encargo terminado. Si nadie lo toma
    /// a tiempo, lo caduca con el motivo.
    /// </summary>
    /// <param name="hastaEnCurso">Devolver el encargo en cuanto un computador empieza a ejecutarlo.</param>
    public static async Task<SiiEncargos.Encargo> EsperarAsync(
        string uuid, CancellationToken ct = default, IProgress<string>? avance = null,
        bool hastaEnCurso = false, bool emision = false)
    {
        var amb = Actual;
        var inicio = amb.AhoraUtc();
        DateTime? tomadoDesde = null;
        DateTime? empuje = null;
        DateTime? ultimaMirada = null;
        var ultimo = "";

        void Avisar(string texto)
        {
            // Repeated texts are dropped, so a 500 ms poll does not flood the progress with the
            // same line.
            if (texto == ultimo) return;
            ultimo = texto;
            avance?.Report(texto);
        }

        while (true)
        {
            // Cancellation is checked before each read, so a cancelled wait also marks the encargo
            // cancelled and does not leave it pending for another computer to run.
            if (ct.IsCancellationRequested)
            {
                Cancelar(uuid);
                throw new OperationCanceledException(ct);
            }

            SiiEncargos.Encargo? e;
            List<SiiEncargos.Puente> puentes;
            using (var cn = Db.Open())
            {
                e = SiiEncargos.Leer(cn, uuid);
                // The bridges are only needed to explain an expiry, so they are read only while
                // the encargo is still pending.
                puentes = e?.Estado == "pendiente" ? SiiEncargos.Puentes(cn) : new();
            }
            // A missing row is reported without the "never ran" flag, so it is never retried.
            if (e is null)
                throw new SiiRemotoException("El encargo ya no existe. Vuelve a intentar.", false, false);
            var ahora = amb.AhoraUtc();

            switch (e.Estado)
            {
                case "listo":
                    Avisar("Listo");
                    return e;
                // An encargo that is "en_curso" has no time limit here. Only cancellation or a
                // later state ends the wait.
                case "en_curso":
                    if (hastaEnCurso) return e;
                    Avisar($"Esperando la emisión en «{e.EjecutorNombre}»…");
                    break;
                case "error":
                    throw new SiiRemotoException(
                        e.Mensaje.Length > 0 ? e.Mensaje : "El computador no pudo completar el encargo.", false,
                        e.Mensaje.Contains("no alcanzó a tomar el encargo a tiempo", StringComparison.Ordinal));
                case "cancelado":
                    throw new OperationCanceledException("El encargo se canceló.");
                case "caducado":
                    throw new SiiRemotoException(
                        e.Mensaje.Length > 0 ? e.Mensaje : PorQueNadie(puentes, ahora, emision), true, false);
                case "pendiente":
                    Avisar("Esperando a un computador con el puente SII encendido…");
                    // The deadline counts from when this wait started, or from the encargo's own
                    // expiry, whichever comes first. It does not count from when the encargo was
                    // created.
                    if (ahora - inicio > amb.EsperaToma || e.Vencido(ahora))
                    {
                        // The first time past the deadline, the encargo is not expired. It gets
                        // one more push and at least 3 seconds of further looks, so a computer
                        // that picked it up late can still show up as tomado.
                        if (ultimaMirada is null)
                        {
                            // Antes de caducar, un último empuje y unos segundos más de espera.
                            ultimaMirada = ahora;
                            amb.Empujar();
                            empuje = ahora;
                        }
                        else if (ahora - ultimaMirada.Value >= TimeSpan.FromSeconds(3))
                        {
                            var motivo = PorQueNadie(puentes, ahora, emision);
                            // The update is conditional on estado = 'pendiente', so a row another
                            // computer has already moved on is not overwritten to caducado.
                            using (var cn = Db.Open())
                                SiiEncargos.Cambiar(cn, uuid, "estado = 'pendiente'",
                                    ("estado", "caducado"),
                                    ("terminado_utc", SiiEncargos.Utc(ahora)),
                                    ("mensaje", motivo));
                            // This push carries the expiry to the cloud so the other computers
                            // stop considering the encargo.
                            amb.Empujar();
                            throw new SiiRemotoException(motivo, true, false);
                        }
                    }
                    break;
                case "tomado":
                    // The execution timer starts the first time this process sees "tomado", not
                    // when the executor took it. With a 500 ms poll, the real limit can run a
                    // little past EsperaEjecucion.
                    tomadoDesde ??= ahora;
                    Avisar($"En ejecución en «{e.EjecutorNombre}»…");
                    if (ahora - tomadoDesde.Value > amb.EsperaEjecucion)
                        throw new SiiRemotoException(
                            $"«{e.EjecutorNombre}» tomó el encargo pero no respondió a tiempo. Si Gescom sigue abierto en ese computador, vuelve a intentar en un momento.",
                            false, false);
                    break;
            }

            // Pushes are throttled separately from polling. With a 500 ms poll and a 2 s push
            // interval, roughly every fourth look sends a push. The first pass always pushes
            // because empuje starts null.
            if (empuje is null || ahora - empuje.Value >= amb.CadaEmpuje)
            {
                amb.Empujar();
                empuje = ahora;
            }

            try
            {
                await amb.Esperar(amb.Sondeo, ct);
            }
            catch (OperationCanceledException)
            {
                Cancelar(uuid);
                throw;
            }
        }
    }

    /// <summary>Cancela el encargo si aún no terminó. Un fallo sólo queda en la bitácora.</summary>
    public static void Cancelar(string uuid)
    {
        // The update only touches live states, so cancelling an encargo that is already finished
        // changes nothing.
        try
        {
            using (var cn = Db.Open())
                SiiEncargos.Cambiar(cn, uuid, "estado IN ('pendiente','tomado','en_curso')",
                    ("estado", "cancelado"),
                    ("terminado_utc", SiiEncargos.Utc(Actual.AhoraUtc())),
                    ("mensaje", "Cancelado por quien lo pidió."));
            // The cancellation is pushed at once so the executing computer can see it without
            // waiting for the periodic sync.
            Actual.Empujar();
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("SII a distancia: no se pudo cancelar un encargo", ex);
        }
    }

    /// <summary>El resultado del último encargo listo con esa clave, con cuándo y dónde se obtuvo.</summary>
    private static Guardado<T>? LeerGuardado<T>(string clave) where T : class
    {
        try
        {
            SiiEncargos.Encargo? ultimo;
            using (var cn = Db.Open())
                ultimo = SiiEncargos.UltimoListo(cn, clave);
            if (ultimo is null) return null;
            // A result that deserializes to null is treated the same as no saved result.
            var valor = DeJson<T>(ultimo.Resultado);
            return valor is null ? null
                                 : new Guardado<T>(valor,
                                       ultimo.TerminadoUtc ?? ultimo.CreadoUtc ?? DateTime.UtcNow, ultimo.EjecutorNombre);
        }
        catch (Exception ex) when (ex is JsonException or SqliteException) { return null; }
    }

    // Cada periodo tiene su propia clave, y venta y compra se guardan por separado.
    public static string ClaveRcv(string periodo, bool venta) => $"rcv|{periodo}|{(venta ? "V" : "C")}";

    /// <summary>El RCV guardado, si lo hay, con cuándo se guardó.</summary>
    public static Guardado<SiiBridge.RegistroRcv>? RcvGuardado(string periodo, bool venta) =>
        LeerGuardado<SiiBridge.RegistroRcv>(ClaveRcv(periodo, venta));

    /// <summary>Pide el Registro de Compras y Ventas de un periodo; ver <see cref="PedirAsync"/>.</summary>
    public static async Task<SiiBridge.RegistroRcv> PedirRcvAsync(
        string periodo, bool venta, string rutEmpresa,
        CancellationToken ct = default, IProgress<string>? avance = null)
    {
        var r = await PedirAsync("rcv", SiiRemoto.ClaveRcv(periodo, venta), new { periodo, venta, rutEmpresa },
                                 ct: ct, avance: avance, hastaEnCurso: false);
        return SiiRemoto.DeJson<SiiBridge.RegistroRcv>(r.Resultado)
            ?? throw new SiiRemotoException("El computador devolvió un Registro de Compras y Ventas que no se entiende.", false, false);
    }

    /// <summary>Lo mismo que SiiRemoto.PedirRcvAsync, pero para comprobar la sesión del SII; ver <see cref="PedirAsync"/>.</summary>
    public static async Task<EstadoComprobado> ComprobarAsync(
        string rutEmpresa, CancellationToken ct = default, IProgress<string>? avance = null)
    {
        // Every status check uses the empty key, so concurrent checks from any user share one live
        // encargo.
        var r = await PedirAsync("estado", "", new { rutEmpresa },
                                 ct: ct, avance: avance, hastaEnCurso: false);
        var e = DeJson<EstadoComprobado>(r.Resultado)
            ?? throw new SiiRemotoException("El computador devolvió un estado que no se entiende.", false, false);
        // El mensaje y la alerta de la empresa se limpian de datos ajenos.
        return e with {
            Mensaje        = SiiBridge.SinDatosAjenos(e.Mensaje ?? ""),
            EmpresaMensaje = SiiBridge.SinDatosAjenos(e.EmpresaMensaje ?? ""),
        };
    }

    /// <summary>Pide un documento ya emitido, por tipo y folio; ver <see cref="PedirAsync"/>.</summary>
    public static async Task<SiiBridge.DocumentoEmitido> PedirDocumentoAsync(
        string empresa, string folio, int tipoDte,
        CancellationToken ct = default, IProgress<string>? avance = null)
    {
        // Example: tipoDte 33 and folio 120 give the key "documento|33|120".
        var r = await PedirAsync("documento", $"documento|{tipoDte}|{folio}", new { empresa, folio, tipoDte },
                                 ct: ct, avance: avance);
        return DeJson<SiiBridge.DocumentoEmitido>(r.Resultado)
            ?? throw new SiiRemotoException("El computador devolvió un documento que no se entiende.", false, false);
    }

    public static string ClaveNota(string ventaUuid, int tipoNota) => $"nota|{ventaUuid}|{tipoNota}";

    public static string ClaveFactura(string referencia) => "factura|" + referencia;

    /// <summary>
    /// El nombre del equipo que ejecuta una emisión pedida a otro computador ("encargo:{uuid}");
    /// vacío si el id no es de un encargo o no se puede leer.
    /// </summary>
    public static string EquipoDeEmision(string emisionId)
    {
        // An id without the prefix belongs to a local emission, so no equipment name is looked up.
        if (!emisionId.StartsWith(PrefijoEmision, StringComparison.Ordinal)) return "";
        try
        {
            using var cn = Db.Open();
            return SiiEncargos.Leer(cn, emisionId[PrefijoEmision.Length..])?.EjecutorNombre ?? "";
        }
        catch { return ""; }
    }

    /// <summary>El prefijo del id de una emisión pedida a otro computador.</summary>
    public const string PrefijoEmision = "encargo:";

    /// <summary>El estado de una emisión pedida a otro computador, según su encargo.</summary>
    public static SiiBridge.EmisionFactura EstadoDeEmision(string emisionId)
    {
        // Both "encargo:{uuid}" and a bare uuid are accepted here.
        var uuid = emisionId.StartsWith(PrefijoEmision, StringComparison.Ordinal)
            ? emisionId[PrefijoEmision.Length..] : emisionId;
        SiiEncargos.Encargo? e;
        using (var cn = Db.Open()) e = SiiEncargos.Leer(cn, uuid);
        if (e is null)
            return new("cerrada", "", 0, null!, "El encargo ya no existe.", null!);

        switch (e.Estado)
        {
            case "listo":
                try
                {
                    return DeJson<SiiBridge.EmisionFactura>(e.Resultado)
                        ?? new("cerrada", "", 0, null!, "El computador devolvió una emisión que no se entiende.", null!);
                }
                catch (JsonException)
                {
                    return new("cerrada", "", 0, null!, "El computador devolvió una emisión que no se entiende.", null!);
                }
            case "error":
                // An error and a cancellation keep the executor's or canceller's message as the
                // reason.
                return new("cerrada", "", 0, null!, e.Mensaje, null!);
            case "cancelado":
            case "caducado":
                return new("cancelada", "", 0, null!, e.Mensaje, null!);
            // Any state not listed above, including the live ones, is reported as still waiting.
            default: // pendiente, tomado, en_curso
                return new("esperando", "", 0, null!, e.Mensaje, null!);
        }
    }
    /// <summary>El resultado que deja un encargo listo, junto a cuándo y dónde se obtuvo.</summary>
    public sealed record Guardado<T>(T Valor, DateTime CuandoUtc, string Equipo)
    {
        /// <summary>En la hora local, para mostrarlo tal cual.</summary>
        public string Texto => "Consultado el "
            + CuandoUtc.ToLocalTime().ToString("dd-MM-yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            + (Equipo.Length > 0 ? $" en «{Equipo}»" : "");
    }

    /// <summary>El estado de la sesión del SII y de la empresa en el computador que la tiene.</summary>
    public sealed record EstadoComprobado(
        bool Disponible, bool SesionActiva, string Mensaje, string Version,
        bool EmpresaHabilitada, string EmpresaRut, string EmpresaNombre, string EmpresaMensaje, string Equipo);

    /// <summary>Una emisión ya tomada, mientras el otro equipo la termina.</summary>
    public sealed record EmisionAbierta(string Receptor, string FolioOriginal, int Lineas);
}
