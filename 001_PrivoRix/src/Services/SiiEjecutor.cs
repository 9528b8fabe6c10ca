using System.Diagnostics;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// Atiende en este equipo los encargos del SII pedidos desde otros equipos:
/// los toma, espera a que la nube confirme que la toma es suya, los ejecuta
/// con el puente local y deja el resultado en el encargo.
/// </summary>
public sealed class SiiEjecutor
{
    /// <summary>
    /// Claves de preferencia con que el equipo declara si atiende consultas
    /// y emisiones del SII pedidas desde otro equipo.
    /// </summary>
    public const string PrefAtender = "sii_distancia_atender";
    public const string PrefEmision = "sii_distancia_emision";

    private readonly IPuenteSii _puente;
    private readonly INube _nube;
    private readonly Ajustes _a;

    private SiiBridge.Estado? _estadoPuente;

    // ---------- El que ejecuta por dentro de la app ----------
    //
    // Un reloj que hace una pasada cada dos segundos, una pasada a la vez.

    private static SiiEjecutor? _instancia;
    private static System.Threading.Timer? _reloj;
    private static int _ocupado;

    /// <summary>Reloj monótono con que se miden las esperas del ejecutor.</summary>
    private static readonly Stopwatch Cronometro = Stopwatch.StartNew();

    private static TimeSpan RelojPropio() => Cronometro.Elapsed;

    /// <summary>Para que las pruebas sepan cuántas veces se invocó la emisión.</summary>
    public int Ejecuciones { get; private set; }

    // un resultado que la nube no confirmó: se reintenta sobre el local ya escrito
    private readonly Dictionary<string, (
        (string col, object? val)[] cambios, int intentos)> _porAsentar
        = new();

    // ---------- Lo que queda colgado ----------
    //
    // Las emisiones abiertas en el SII que esperan a que alguien las emita
    // en este equipo, y las tomas que hay que soltar con un aviso.
    private readonly List<Vigilancia> _vigilancias = new();
    private TimeSpan _estadoDesde = TimeSpan.MinValue;
    private TimeSpan _ultimoArranque = TimeSpan.MinValue;

    private readonly List<Toma> _porRendir = new();

    public SiiEjecutor(IPuenteSii puente, INube nube, Ajustes? ajustes = null)
    {
        _puente = puente;
        _nube = nube;
        _a = ajustes ?? new Ajustes();
    }

    /// <summary>
    /// Una pasada: asienta y rinde lo que quedó pendiente, vigila las
    /// emisiones abiertas, toma un lote y lo ejecuta.
    /// </summary>
    public async Task<Informe> VueltaAsync(CancellationToken ct = default)
    {
        var informe = new Informe();
        if (!_nube.Conectada)
        {
            informe.Nota = "sin nube";
            return informe;
        }
        // Pending results are settled and pending releases are sent before new tasks are taken.
        AsentarPendientes();
        if (_porRendir.Count > 0) Rendir([.. _porRendir]);

        await VigilarAsync(ct);
        await EstadoPuenteAsync(ct, forzar: false);

        var intento = await TomarAsync(ct);
        if (intento is null) return informe;

        Subir(intento);
        // Takes accepted outside the window are released with a notice right away, because another
        // computer may have taken them meanwhile.
        Rendir(intento.Tomas.Where(t => t.Tarde).ToList());
        var decididos = await ConfirmarAsync(intento, ct);
        foreach (var e in decididos)
        {
            if (await EjecutarAsync(e, ct)) informe.Ejecutados.Add(e.Uuid);
            else informe.Perdidos.Add(e.Uuid);
        }
        foreach (var tomado in intento.Tomas)
        {
            // Tarde is tested before Perdida, so a take that was released is reported as
            // abandoned.
            if (tomado.Abandonada || tomado.Tarde) informe.Abandonados.Add(tomado.Antes.Uuid);
            else if (tomado.Perdida) informe.Perdidos.Add(tomado.Antes.Uuid);
        }
        return informe;
    }

    private async Task<SiiBridge.Estado> EstadoPuenteAsync(CancellationToken ct, bool forzar)
    {
        var ahora = _a.Reloj();
        // The cached state is reused for RevisarPuenteCada unless forzar is set; TomarAsync always
        // forces a fresh check before taking tasks.
        if (!forzar && _estadoPuente is not null && ahora - _estadoDesde < _a.RevisarPuenteCada)
            return _estadoPuente;
        SiiBridge.Estado estado;
        try { estado = await _puente.ConsultarEstadoAsync(ct); }
        catch { estado = new SiiBridge.Estado(false, false, "", "El puente SII no respondió.", ""); }
        _estadoPuente = estado;
        _estadoDesde = ahora;
        Publicar(estado);
        return estado;
    }

    /// <summary>
    /// Publica la señal del puente de este equipo para que los demás sepan
    /// si puede atender.
    /// </summary>
    private void Publicar(SiiBridge.Estado estado)
    {
        try
        {
            using var cn = Db.Open();
            var equipo = _a.Equipo();
            // Un equipo sin puente y sin señal previa no necesita crear
            // una fila: el que pregunte verá que no está en la lista.
            if (!estado.Disponible
                && Db.Scalar<long>(cn, "SELECT COUNT(*) FROM sii_puentes WHERE equipo = $e AND borrado = 0",
                    ("$e", equipo)) == 0)
                return;
            string motivo;
            if (!estado.Disponible) motivo = "El puente SII no está encendido en este computador.";
            else if (!estado.SesionActiva) motivo = "Puente encendido; falta iniciar sesión en el SII.";
            else motivo = "Sesión del SII activa.";
            SiiEncargos.PublicarPuente(cn, new SiiEncargos.Puente(
                equipo, _a.Nombre(), _a.Sistema(),
                estado.Disponible,
                estado.Disponible && estado.SesionActiva,
                _a.Atiende(), _a.AceptaEmision(),
                estado.Version ?? "", _a.VersionApp(), motivo, null), _a.AhoraUtc());
        }
        catch (Exception e)
        {
            Anotar("no se pudo publicar la señal del puente", e);
        }
    }

    /// <summary>
    /// Lo que la nube había rechazado: se reescribe lo ya guardado
    /// localmente, sin volver a tocar el SII, hasta ocho veces.
    /// </summary>
    public void AsentarPendientes()
    {
        foreach (var (uuid, (cambios, intentos)) in _porAsentar.ToList())
        {
            // true removes the entry because the cloud accepted it; null keeps waiting for a
            // verdict; false rewrites the same local changes without touching the tax service
            // again.
            switch (_nube.Veredicto(uuid))
            {
                case true: _porAsentar.Remove(uuid); continue;
                case null: continue;
                case false: break;
            }
            // After eight rejected rewrites the result is given up and only logged.
            if (intentos >= 8)
            {
                _porAsentar.Remove(uuid);
                Anotar("la nube rechazó ocho veces el resultado de un encargo", null);
                continue;
            }

            try
            {
                using var cn = Db.Open();
                // The verdict is dropped before rewriting, so the next pass judges the new write
                // and not the old rejection.
                _nube.Olvidar(uuid);
                SiiEncargos.Cambiar(cn, uuid, null, cambios);
                _porAsentar[uuid] = (cambios, intentos + 1);
            }
            catch (Exception e)
            {
                Anotar("no se pudo reescribir el resultado de un encargo", e);
            }
        }
    }

    // ---------- Tomar lo disponible ----------

    public async Task<Intento?> TomarAsync(CancellationToken ct = default)
    {
        if (!_nube.Conectada || !_a.Atiende()) return null;
        var ahora = _a.AhoraUtc();
        List<SiiEncargos.Encargo> candidatos;
        using (var cn = Db.Open())
        {
            if (!SiiEncargos.HayPendientes(cn)) return null;
            candidatos = SiiEncargos.Pendientes(cn, ahora);
        }
        if (candidatos.Count == 0) return null;

        var estado = await EstadoPuenteAsync(ct, forzar: true);
        if (!estado.Disponible)
        {
            // Sin puente se intenta arrancarlo, como máximo una vez por minuto.
            if (_ultimoArranque != TimeSpan.MinValue
                && _a.Reloj() - _ultimoArranque < TimeSpan.FromMinutes(1)) return null;
            _ultimoArranque = _a.Reloj();
            try
            {
                var inicio = await _puente.AsegurarInicioAsync(ct);
                if (!inicio.Disponible) return null;
            }
            catch { return null; }
            estado = await EstadoPuenteAsync(ct, forzar: true);
            if (!estado.Disponible) return null;
        }

        // Las emisiones solo se toman si este equipo las acepta.
        var emite = _a.AceptaEmision();
        candidatos = candidatos
            .Where(e => SiiEncargos.Conocido(e.Tipo))
            .Where(e => emite || !SiiEncargos.EsEmision(e.Tipo))
            // Sin sesión del SII, los encargos recientes se dejan un rato
            // para un equipo que sí la tenga.
            .Where(e => estado.SesionActiva
                || e.CreadoUtc is not { } c || ahora - c >= _a.CortesiaSinSesion)
            .Take(Math.Max(1, _a.PorTanda))
            .ToList();
        if (candidatos.Count == 0) return null;

        // T0 is read before the sync and the writes, so the window also counts the time spent
        // taking the tasks.
        var t0 = _a.Reloj();
        var lista = _nube.Sincronizar();
        // Tasks are only taken on an up-to-date view, which lowers the chance of taking something
        // another computer already has.
        if (!lista.AlDia) return null;

        var intento = new Intento { T0 = t0 };
        using var cn2 = Db.Open();
        foreach (var arriba in candidatos)
        {
            // Relectura: otro equipo pudo tomarlo después de leer la lista.
            var viva = SiiEncargos.Leer(cn2, arriba.Uuid);
            // The task is reread just before taking it, because the list may be stale; a task that
            // is already taken, not pending, or expired is skipped.
            if (viva is null || viva.Estado != "pendiente" || viva.Vencido(ahora)) continue;
            // A new seal for each take tells this attempt apart from any earlier take of the same
            // task, even one made on this same computer.
            var sello = Guid.NewGuid().ToString("N");
            // The old verdict is dropped before writing, so that Subir sees the cloud's verdict on
            // this write and not on an earlier one.
            _nube.Olvidar(arriba.Uuid);
            // The update is conditional on the state still being 'pendiente'; a result of exactly
            // 1 row means this computer made the change.
            if (SiiEncargos.Cambiar(cn2, arriba.Uuid, "estado = 'pendiente'",
                ("estado", "tomado"),
                ("ejecutor_equipo", _a.Equipo()),
                ("ejecutor_nombre", _a.Nombre()),
                ("toma", sello),
                ("tomado_utc", SiiEncargos.Utc(ahora))) == 1)
            {
                intento.Tomas.Add(new Toma { Antes = viva, Sello = sello });
            }
        }
        return intento.Tomas.Count == 0 ? null : intento;
    }

    // ---------- Lo que se toma por muchos ----------

    /// <summary>
    /// Sube las tomas y clasifica cada una según el veredicto de la nube:
    /// subida a tiempo, perdida, tarde o abandonada.
    /// </summary>
    public void Subir(Intento intento)
    {
        var lista = _nube.Sincronizar();
        intento.T1 = _a.Reloj();
        // A take only counts as uploaded on time if the sync had no error and the time from taking
        // (T0) to confirming the upload (T1) is below the window. Example: window 6 s, T0 at 2 s,
        // T1 at 9 s gives 7 s, so an accepted take becomes Tarde.
        var aDia = lista.Error is null
                   && intento.T1 - intento.T0 < _a.Ventana;

        foreach (var toma in intento.Tomas)
        {
            switch (_nube.Veredicto(toma.Antes.Uuid))
            {
                // Case order matters: "true when aDia" has to come before plain "true", otherwise
                // every accepted take would fall into Tarde.
                case true when aDia:
                    toma.Subida = true;
                    break;
                case false:
                    toma.Perdida = true;
                    break;
                case true:
                    toma.Tarde = true;
                    break;
                // A null verdict means the cloud gave no answer about this row: the take is marked
                // abandoned and the local change is rolled back.
                default:
                    toma.Abandonada = true;
                    // Solo si la nube no recibió el 'tomado'.
                    try
                    {
                        using var cn = Db.Open();
                        SiiEncargos.DeshacerSiNoSubio(cn, toma.Antes);
                    }
                    catch (Exception e)
                    {
                        Anotar("no se pudo deshacer una toma que no subió", e);
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Suelta las tomas que no se ejecutarán, avisándole a quien pidió el
    /// encargo. Si la nube no está al día, quedan para la vuelta siguiente.
    /// </summary>
    public void Rendir(IReadOnlyCollection<Toma> tomas)
    {
        if (tomas.Count == 0) return;
        // The takes are queued before the sync is checked, so they are not lost if this call
        // returns early or throws.
        foreach (var t in tomas)
            if (!_porRendir.Contains(t)) _porRendir.Add(t);

        // Nothing is written while the cloud is behind, because a notice written on a stale view
        // could overwrite another computer's take; the takes stay queued in _porRendir.
        if (!_nube.Sincronizar().AlDia) return;

        try
        {
            using (var cn = Db.Open())
            {
                foreach (var t in tomas)
                {
                    // The condition on the state and on our own seal makes sure the error is only
                    // written over a take that is still ours; the doubled quote escapes the seal
                    // inside the SQL literal.
                    SiiEncargos.Cambiar(cn, t.Antes.Uuid, "estado = 'tomado' AND toma = '" + t.Sello.Replace("'", "''") + "'",
                        ("estado", "error"),
                        ("terminado_utc", SiiEncargos.Utc(_a.AhoraUtc())),
                        ("mensaje", $"«{_a.Nombre()}» no alcanzó a tomar el encargo a tiempo (conexión lenta). Vuelve a intentar."));
                    t.Tarde = false;
                    t.Abandonada = true;
                    _porRendir.Remove(t);
                }
            }
            _nube.Sincronizar();
        }
        catch (Exception e)
        {
            Anotar("no se pudo avisar de una toma que no se ejecutará", e);
        }
    }

    // ---------- Confirmar lo que se tomó ----------

    /// <summary>
    /// Espera a que pase la ventana desde la subida y, con la nube al día,
    /// devuelve los encargos que siguen tomados con el sello propio.
    /// </summary>
    public async Task<List<SiiEncargos.Encargo>> ConfirmarAsync(Intento intento, CancellationToken ct = default)
    {
        var decididos = new List<SiiEncargos.Encargo>();
        var subidas = intento.Tomas.Where(t => t.Subida).ToList();
        if (subidas.Count == 0) return decididos;

        // Waits out the whole window measured from T1 (the moment of upload), not from T0, so
        // another computer that took the same task in the meantime has time to reach the cloud
        // before ours is checked. Example: window 6 s, T1 at 10.0 s, now 11.5 s, so it waits 4.5
        // s.
        while (_a.Reloj() - intento.T1 < _a.Ventana)
        {
            var falta = _a.Ventana - (_a.Reloj() - intento.T1);
            var minimo = TimeSpan.FromMilliseconds(50);
            // The 50 ms floor keeps the loop from spinning on a zero or negative remainder when
            // the clock is right at the edge of the window.
            await _a.Esperar(falta > minimo ? falta : minimo, ct);
        }

        var alDia = false;
        // Up to 12 syncs two seconds apart, about 24 s in all; without an up-to-date view it
        // cannot tell whether our seal won, so nothing is run.
        for (var i = 0; i < 12 && !alDia; i++)
        {
            alDia = _nube.Sincronizar().AlDia;
            if (!alDia) await _a.Esperar(TimeSpan.FromSeconds(2), ct);
        }
        if (!alDia)
        {
            // The takes go to _porRendir so that a later pass releases them with a notice once the
            // cloud is up to date again.
            foreach (var t in subidas)
            {
                t.Subida = false;
                t.Abandonada = true;
                _porRendir.Add(t);
            }
            return decididos;
        }

        using var cn = Db.Open();
        foreach (var t in subidas)
        {
            var viva = SiiEncargos.Leer(cn, t.Antes.Uuid);
            // Only a task that is still "tomado" and carries our own seal is run; any other seal
            // means another computer won the race.
            if (viva is not null && viva.Estado == "tomado" && viva.Toma == t.Sello) decididos.Add(viva);
            else t.Perdida = true;
        }
        return decididos;
    }

    private sealed record VentaLocal(long Id, string Folio, string RutCliente, bool Anulada);

    private VentaLocal? VentaDe(SiiEncargos.Encargo e, SqliteConnection? cn = null)
    {
        if (string.IsNullOrWhiteSpace(e.VentaUuid)) return null;
        var externa = cn is not null;
        cn ??= Db.Open();
        try
        {
            // Si la venta cambió de uuid, se busca por el alias.
            var uuid = e.VentaUuid;
            var filas = VentaPorUuid(cn, uuid);
            if (filas.Count == 0)
            {
                // If no sale matches the uuid, sync_alias is searched for the uuid the row was
                // renamed to.
                var original = Db.Scalar<string>(cn, @"
                    SELECT uuid_a FROM sync_alias WHERE uuid_de = $u", ("$u", uuid));
                if (!string.IsNullOrEmpty(original)) filas = VentaPorUuid(cn, original);
            }
            if (filas.Count == 0) return null;
            var r = filas[0];
            // Convert.ToString of a DBNull gives an empty string, so a null column reads as "".
            string T(string k) => Convert.ToString(r[k])?.Trim() ?? "";
            var anulada = T("estado_pago").Equals("ANULADO", StringComparison.OrdinalIgnoreCase)
                          || T("estado_documento").Equals("ANULADO", StringComparison.OrdinalIgnoreCase);
            return new VentaLocal(Convert.ToInt64(r["id"]), T("doc_numero"), T("rut_cliente"), anulada);
        }
        finally
        {
            // The connection is only closed if this method opened it; a connection passed in by
            // the caller stays open.
            if (!externa) cn.Dispose();
        }
    }

    internal static List<Dictionary<string, object>> VentaPorUuid(SqliteConnection cn, string uuid)
        => Db.Query(cn, @"
            SELECT id, doc_numero, rut_cliente, estado_pago, estado_documento
            FROM ventas WHERE uuid = $u AND borrado = 0", ("$u", uuid));

    // ---------- Ejecutar ----------

    /// <summary>Id del usuario que pidió el encargo y su rol.</summary>
    private static (long? usuarioId, long roleId) UsuarioDe(SiiEncargos.Encargo e)
    {
        using var cn = Db.Open();
        var filas = e.PedidoUsuarioUuid.Length > 0
            ? Db.Query(cn, @"
                SELECT id, role_id FROM usuarios
                WHERE uuid = $u AND borrado = 0 AND estado = 'Activo'
                LIMIT 1",
                ("$u", e.PedidoUsuarioUuid))
            : [];
        // Sin uuid, se busca por el nombre de usuario.
        if (filas.Count == 0 && e.PedidoUsuario.Length > 0)
            filas = Db.Query(cn, @"
                SELECT id, role_id FROM usuarios
                WHERE usuario = $n AND borrado = 0 AND estado = 'Activo'
                LIMIT 1",
                ("$n", e.PedidoUsuario));
        // With no active user, the id is null and the role 0, and UsuarioPuede then refuses.
        return filas.Count == 0
            ? (null, 0)
            : (Convert.ToInt64(filas[0]["id"]), Convert.ToInt64(filas[0]["role_id"]));
    }

    /// <summary>
    /// ¿Tiene el usuario que pidió el permiso <c>flag</c>? El rol 1 entra siempre.
    /// </summary>
    private static bool UsuarioPuede(SiiEncargos.Encargo e, string flag)
    {
        var (usuarioId, roleId) = UsuarioDe(e);
        if (usuarioId is null) return false;
        // Role 1 gets every permission without checking rol_permiso.
        if (roleId == 1) return true;
        using var cn = Db.Open();
        return Db.Scalar<long>(cn, @"
            SELECT COUNT(*) FROM rol_permiso rp
            JOIN permisos p ON p.id = rp.permiso_id
            WHERE rp.role_id = $r AND rp.acceso = 1 AND p.flag = $f",
            ("$r", roleId), ("$f", flag)) > 0;
    }

    /// <summary>Sin el permiso de consultar el SII el encargo no se ejecuta.</summary>
    private static void ExigirPermiso(SiiEncargos.Encargo e)
    {
        if (!UsuarioPuede(e, "sii_consultar"))
            throw new InvalidOperationException(e.PedidoUsuario.Length > 0
                ? "El usuario «" + e.PedidoUsuario + "» no tiene permiso para consultar el SII."
                : "El encargo no dice quién lo pide.");
    }

    /// <summary>
    /// La empresa declarada en este equipo es contra la que se pide: un
    /// encargo que traiga otro RUT se rechaza.
    /// </summary>
    private static string RutEmpresa(SiiEncargos.Encargo e)
    {
        string local;
        using (var cn = Db.Open())
            local = (Db.Scalar<string>(cn, "SELECT rut FROM config_empresa WHERE id = 1") ?? "").Trim();
        if (local.Length == 0)
            throw new InvalidOperationException("Falta el RUT de empresa en Parámetros → Empresa.");
        var pedido = e.ParamTexto("rut");
        // The RUT is compared only by digits and K, so dots, hyphens and case don't matter; a task
        // with no RUT uses the local one.
        if (pedido.Length > 0 && Rut(pedido) != Rut(local))
            throw new InvalidOperationException("El RUT de empresa de quien pide no es el de este computador.");
        return local;
    }

    /// <summary>
    /// Keeps only digits and an upper-case K. Example: "12.345.678-k" becomes "12345678K".
    /// </summary>
    private static string Rut(string? r) => new([.. (r ?? "").ToUpperInvariant().Where(c => char.IsDigit(c) || c == 'K')]);

    public async Task<bool> EjecutarAsync(SiiEncargos.Encargo decidido, CancellationToken ct = default)
    {
        // Se relee: otro equipo pudo haberse llevado la toma.
        SiiEncargos.Encargo? e;
        using (var cn = Db.Open()) e = SiiEncargos.Leer(cn, decidido.Uuid);
        // Reread before running, because another computer may have taken the task after
        // ConfirmarAsync; a changed seal means the task is not run and counts as lost.
        if (e is null || e.Estado != "tomado" || e.Toma != decidido.Toma) return false;
        Ejecuciones++;
        try
        {
            ExigirPermiso(e);
            if (SiiEncargos.EsEmision(e.Tipo))
            {
                // An issuance does not finish here: AbrirEmisionAsync leaves it "en_curso" and
                // VigilarAsync settles it later.
                await AbrirEmisionAsync(e, ct);
                return true;
            }
            var res = await HacerAsync(e, ct);
            Asentar(e, ("estado", "listo"), ("resultado", res), ("mensaje", ""),
                ("terminado_utc", SiiEncargos.Utc(_a.AhoraUtc())));
        }
        catch (Exception ex)
        {
            Anotar("falló un encargo de tipo «" + e.Tipo + "»", ex);
            Asentar(e, ("estado", "error"),
                ("mensaje", MensajeParaQuienPidio(ex)),
                ("terminado_utc", SiiEncargos.Utc(_a.AhoraUtc())));
        }
        return true;
    }

    /// <summary>
    /// Consultas de solo lectura: no tocan ningún documento.
    /// </summary>
    private async Task<string> HacerAsync(SiiEncargos.Encargo e, CancellationToken ct)
    {
        switch (e.Tipo)
        {
            case "estado":
            {
                var comprobado = await ComprobarAsync(e, ct);
                return SiiRemoto.AJson(comprobado);
            }

            case "rcv":
            {
                var rut = RutEmpresa(e);
                await AsegurarAsync(ct);
                var pedido = await _puente.ConsultarRegistroAsync(
                    e.ParamTexto("periodo"), e.ParamBool("venta"), rut, ct, null);
                return SiiRemoto.AJson(pedido);
            }

            case "documento":
            {
                var rut = RutEmpresa(e);
                await AsegurarAsync(ct);
                var doc = await _puente.ObtenerDocumentoEmitidoAsync(
                    rut, e.ParamTexto("folio"), e.ParamEntero("tipo_dte"), ct, null);
                // El PDF no viaja en el resultado.
                return SiiRemoto.AJson(doc with { Pdf = null });
            }

            case "factura_venta":
                return await TraerFacturaAsync(e, ct);

            default:
                throw new InvalidOperationException(
                    "Este computador no sabe ejecutar ese encargo; actualiza Gescom en él.");
        }
    }

    /// <summary>Arranca el puente y asegura la sesión del SII.</summary>
    private async Task AsegurarAsync(CancellationToken ct)
    {
        var estado = await _puente.AsegurarInicioAsync(ct);
        if (!estado.Disponible) throw new InvalidOperationException(estado.Mensaje);
        await _puente.AsegurarSesionAsync(ct);
    }

    /// <summary>
    /// La sesión y la empresa, comprobadas del lado del SII.
    /// </summary>
    private async Task<SiiRemoto.EstadoComprobado> ComprobarAsync(
        SiiEncargos.Encargo e, CancellationToken ct)
    {
        var inicio = await _puente.AsegurarInicioAsync(ct);
        var estado = await _puente.ComprobarSesionRealAsync(ct);
        // Sesión caída: se intenta renovarla y se vuelve a comprobar.
        if (inicio.Disponible && estado.Disponible && !estado.SesionActiva)
        {
            try
            {
                await _puente.AsegurarSesionAsync(ct);
                var refrescado = await _puente.ComprobarSesionRealAsync(ct);
                if (refrescado.SesionActiva) estado = refrescado;
            }
            catch (InvalidOperationException ex)
            {
                estado = estado with { Mensaje = ex.Message };
            }
        }
        // The real check also refreshes the cache and the published signal, so the next pass does
        // not report an older state.
        _estadoPuente = estado;
        _estadoDesde = _a.Reloj();
        Publicar(estado);
        var empresa = new SiiBridge.EmpresaFacturable(false, "", "", "");
        if (estado.Disponible && estado.SesionActiva)
        {
            try { empresa = await _puente.ValidarEmpresaFacturableAsync(RutEmpresa(e), ct); }
            catch (InvalidOperationException ex) { empresa = empresa with { Mensaje = ex.Message }; }
        }
        // Sin puente, el motivo del arranque explica más que el de la sesión.
        var mensaje = !estado.Disponible
            ? (inicio.Mensaje.Length > 0 ? inicio.Mensaje : estado.Mensaje)
            : estado.Mensaje;
        return new SiiRemoto.EstadoComprobado(
            estado.Disponible, estado.SesionActiva, mensaje, estado.Version ?? "",
            empresa.Habilitada, empresa.Rut, empresa.Nombre, empresa.Mensaje,
            _a.Nombre());
    }

    private async Task<string> TraerFacturaAsync(SiiEncargos.Encargo e, CancellationToken ct)
    {
        var venta = VentaDe(e) ?? throw new InvalidOperationException(
            "Esa venta todavía no llega a este computador. Espera unos segundos y vuelve a intentar.");
        // Si la venta ya tiene la factura, no se baja de nuevo.
        using (var cn = Db.Open())
        {
            if (FacturaAdjunta.Tiene(cn, venta.Id))
                return SiiRemoto.AJson(new FacturaDelSii.Traida(FacturaAdjunta.Nombre(cn, venta.Id), 0, true));
        }

        var rut = RutEmpresa(e);
        await AsegurarAsync(ct);
        var doc = await _puente.ObtenerDocumentoEmitidoAsync(rut, venta.Folio, 0, ct, null);
        var nombre = FacturaDelSii.Guardar(venta.Id, venta.Folio, venta.RutCliente, doc);

        ConsultaVentaService.AuditarComo(UsuarioDe(e).usuarioId, e.PedidoUsuario,
            "ventas", "adjuntar_factura", "venta", venta.Id,
            $"Factura N° {venta.Folio} traída del SII a distancia: pedida desde «{e.PedidoEquipoNombre}», ejecutada en «{_a.Nombre()}»",
            "info", new
            {
                venta = venta.Id, archivo = nombre, pdf = doc.Pdf?.Length ?? 0,
                adjunta = true, pidio = e.PedidoEquipoNombre, ejecuto = _a.Nombre(),
            });
        return SiiRemoto.AJson(new FacturaDelSii.Traida(nombre, doc.Pdf?.Length ?? 0, false));
    }

    /// <summary>
    /// Lo que impide abrir la emisión de este encargo; <c>null</c> si se puede.
    /// </summary>
    public string? MotivoParaNoEmitir(SiiEncargos.Encargo e)
    {
        if (!_a.AceptaEmision())
            return "Este computador no acepta preparar facturas o notas pedidas desde otro equipo.";
        using (var cn = Db.Open())
        {
            var ahora = _a.AhoraUtc();
            // Another live task with the same key that was created earlier blocks this one;
            // Anterior breaks ties so that only one of two twin tasks goes ahead.
            var brote = SiiEncargos.Vivo(cn, e.Clave, ahora, e.Uuid);
            if (brote is not null && Anterior(brote, e))
                return "Ya hay un pedido igual en curso para ese documento. Espera a que termine.";

            var venta = VentaDe(e, cn);
            if (e.Tipo == "factura_llenar")
            {
                // No se emite dos veces la misma factura.
                var listo = SiiEncargos.UltimoListo(cn, e.Clave);
                if (listo is not null && listo.Uuid != e.Uuid)
                    return "Esa factura ya se emitió en el SII" + FolioDe(listo) + ". No se prepara otra.";
                if (venta is not null)
                {
                    if (venta.Anulada) return "La venta está anulada: no se factura.";
                    if (venta.Folio.Length > 0)
                        return "La venta ya tiene la factura N° " + venta.Folio + ". No se prepara otra.";
                    if (FacturaAdjunta.Tiene(cn, venta.Id))
                        return "La venta ya tiene su factura guardada. No se prepara otra.";
                }
                return null;
            }

            if (venta is null)
                return "Esa factura todavía no llega a este computador. Espera unos segundos y vuelve a intentar.";
            if (venta.Folio.Length == 0)
                return "La factura no tiene folio: no se puede abrir en el SII.";
            if (venta.Anulada)
                return "La factura ya está anulada en Gescom. No se prepara otra nota.";
            // Una nota que bloquea la factura impide otra nota sobre ella.
            if (Db.Scalar<long>(cn, @"
                    SELECT COUNT(*) FROM ventas_notas_sii
                    WHERE venta_id = $v AND borrado = 0 AND bloquea_factura = 1",
                    ("$v", venta.Id)) > 0)
                return "La factura ya fue anulada por una nota de crédito. No se prepara otra nota.";
            return null;
        }
    }

    /// <summary>
    /// ¿Va primero el encargo <paramref name="a"/> que <paramref name="b"/>?
    /// A igual instante, gana el uuid menor.
    /// </summary>
    private static bool Anterior(SiiEncargos.Encargo a, SiiEncargos.Encargo b)
    {
        // A task with no creation time counts as the oldest.
        var ta = a.CreadoUtc ?? DateTime.MinValue;
        var tb = b.CreadoUtc ?? DateTime.MinValue;
        // Equal times are broken by ordinal uuid, so both computers agree on which task comes
        // first.
        return ta == tb ? string.CompareOrdinal(a.Uuid, b.Uuid) < 0 : ta < tb;
    }

    private static string FolioDe(SiiEncargos.Encargo listo)
    {
        try
        {
            var e = SiiRemoto.DeJson<SiiBridge.EmisionFactura>(listo.Resultado);
            return string.IsNullOrWhiteSpace(e?.Folio) ? "" : " (folio " + e.Folio + ")";
        }
        catch { return ""; }
    }

    // ---------- Emisión a distancia ----------

    /// <summary>
    /// Abre la emisión en el SII — factura o nota — y deja el encargo
    /// «en_curso» vigilado por <see cref="VigilarAsync"/>.
    /// </summary>
    private async Task AbrirEmisionAsync(SiiEncargos.Encargo e, CancellationToken ct)
    {
        try
        {
            if (e.Tipo == "factura_llenar"
                && !UsuarioPuede(e, "crear_venta"))
            {
                throw new InvalidOperationException(
                    "El usuario «" + e.PedidoUsuario + "» no tiene permiso para crear ventas.");
            }
            if (MotivoParaNoEmitir(e) is { } motivo)
                throw new InvalidOperationException(motivo);

            var rut = RutEmpresa(e);
            var venta = VentaDe(e);
            var (usuarioId, _) = UsuarioDe(e);
            await AsegurarAsync(ct);

            string idLocal;
            SiiRemoto.EmisionAbierta abierta;
            string donde;
            if (e.Tipo == "nota_preparar")
            {
                var tipoNota = e.ParamEntero("tipo_nota");
                var nota = await _puente.AbrirNotaDesdeDocumentoAsync(
                    rut, venta!.Folio, tipoNota, ct, "", "corrige", null);
                idLocal = nota.EmisionId;
                abierta = new SiiRemoto.EmisionAbierta(nota.Receptor, nota.FolioOriginal, 0);
                // 61 gives a credit note; any other value is described as a debit note.
                donde = (tipoNota == 61 ? "Nota de crédito" : "Nota de débito") + " sobre la factura N° " + venta.Folio;
            }
            else
            {
                var solicitud = SiiRemoto.DeJson<SiiBridge.SolicitudFactura>(e.ParamTexto("solicitud"))
                    ?? throw new InvalidOperationException("El encargo no trae los datos de la factura.");

                // La factura tiene que ser de la empresa de este equipo.
                if (Rut(solicitud.Empresa) != Rut(rut))
                    throw new InvalidOperationException("La factura viene a nombre de otra empresa que la de este computador.");

                var lista = await _puente.LlenarFacturaAsync(solicitud, ct, "", null);
                idLocal = lista.EmisionId;
                abierta = new SiiRemoto.EmisionAbierta(lista.Receptor, "", lista.Lineas);
                donde = "Factura" + (venta is not null ? $" de la venta N° {venta.Id}" : "");
            }

            ConsultaVentaService.AuditarComo(usuarioId, e.PedidoUsuario,
                "ventas", "preparar_dte_a_distancia", venta is not null ? "venta" : null, venta?.Id,
                $"{donde} abierta en el SII a distancia: pedida desde «{e.PedidoEquipoNombre}», ejecutada en «{_a.Nombre()}»",
                "warning", new
                {
                    tipo = e.Tipo, pidio = e.PedidoEquipoNombre,
                    ejecuto = _a.Nombre(), emision = e.Uuid,
                });

            Asentar(e,
                ("estado", "en_curso"),
                ("resultado", SiiRemoto.AJson(abierta)),
                ("mensaje", "Abierta en el SII en «" + _a.Nombre() + "». Revísala y emítela en ese computador."));

            // Without a local issuance id there is nothing to poll: the task stays "en_curso" with
            // no tracking.
            if (!string.IsNullOrWhiteSpace(idLocal))
            {
                _vigilancias.Add(new Vigilancia
                {
                    Encargo = e,
                    EmisionLocal = idLocal,
                    Desde = _a.Reloj(),
                    UltimoSondeo = _a.Reloj(),
                });
            }
        }
        catch (Exception ex)
        {
            Anotar("no se pudo abrir una emisión de tipo «" + e.Tipo + "»", ex);
            Asentar(e, ("estado", "error"),
                ("mensaje", MensajeParaQuienPidio(ex)),
                ("terminado_utc", SiiEncargos.Utc(_a.AhoraUtc())));
        }
    }

    /// <summary>
    /// Vigila las emisiones que siguen abiertas en el SII hasta que se
    /// emiten, se cierran, se cancelan o se agota la espera.
    /// </summary>
    private async Task VigilarAsync(CancellationToken ct)
    {
        foreach (var v in _vigilancias.ToList())
        {
            var ahora = _a.Reloj();
            // Each open issuance is polled at most once every SondeoEmision; passes run every two
            // seconds, so most passes skip it.
            if (ahora - v.UltimoSondeo < _a.SondeoEmision) continue;
            v.UltimoSondeo = ahora;
            // Releído: el encargo pudo cancelarse mientras se vigilaba.
            var uuid = v.Encargo.Uuid;
            try
            {
                SiiEncargos.Encargo? vivo;
                using (var cn = Db.Open()) vivo = SiiEncargos.Leer(cn, uuid);
                // A task that was cancelled or deleted is dropped and the issuance is cancelled on
                // the bridge; a failure to cancel is ignored.
                if (vivo is null || vivo.Estado == "cancelado")
                {
                    _vigilancias.Remove(v);
                    try { await _puente.CancelarEmisionAsync(v.EmisionLocal, ct); }
                    catch { }
                    continue;
                }

                var estado = await _puente.ConsultarEmisionAsync(v.EmisionLocal, ct);
                // It only counts as issued with a folio; "emitida" with no folio keeps being
                // watched.
                if (estado.Estado == "emitida" && !string.IsNullOrWhiteSpace(estado.Folio))
                {
                    _vigilancias.Remove(v);
                    Asentar(v.Encargo, RegistrarEmision(v.Encargo, estado));
                    continue;
                }

                if (estado.Estado is "cerrada" or "vencida" or "cancelada")
                {
                    _vigilancias.Remove(v);
                    Asentar(v.Encargo,
                        ("estado", "error"),
                        ("terminado_utc", SiiEncargos.Utc(_a.AhoraUtc())),
                        ("mensaje", "La ventana del SII en «" + _a.Nombre() + "» se cerró sin emitir el documento."));
                    continue;
                }

                // After MaxEmision (46 minutes by default) the issuance is cancelled and handed to
                // the operator, because it may have been issued anyway.
                if (ahora - v.Desde > _a.MaxEmision)
                {
                    _vigilancias.Remove(v);
                    try { await _puente.CancelarEmisionAsync(v.EmisionLocal, ct); }
                    catch { }
                    Asentar(v.Encargo,
                        ("estado", "error"),
                        ("terminado_utc", SiiEncargos.Utc(_a.AhoraUtc())),
                        ("mensaje", "Se agotó la espera de la emisión en «" + _a.Nombre() + "». Si se emitió igual, vincúlala a mano."));
                }
            }
            catch (Exception ex)
            {
                // Failures are counted per issuance; on the thirteenth in a row it stops being
                // watched and the task is left as an error.
                if (++v.Fallos > 12)
                {
                    _vigilancias.Remove(v);
                    Anotar("se dejó de vigilar una emisión", ex);
                    Asentar(v.Encargo,
                        ("estado", "error"),
                        ("terminado_utc", SiiEncargos.Utc(_a.AhoraUtc())),
                        ("mensaje", "«" + _a.Nombre() + "» perdió el seguimiento de la emisión. Si se emitió, vincúlala a mano."));
                }
            }
        }
    }

    private (string col, object? val)[] RegistrarEmision(SiiEncargos.Encargo e, SiiBridge.EmisionFactura st)
    {
        var riel = SiiEncargos.Utc(_a.AhoraUtc());
        var venta = VentaDe(e);
        var (usuarioId, _) = UsuarioDe(e);
        var rep = st.Representacion;
        try
        {
            if (e.Tipo == "nota_preparar")
            {
                if (venta is null) throw new InvalidOperationException("La factura ya no está en este computador.");
                var tipoNota = e.ParamEntero("tipo_nota");
                // "anula" only applies to type 61; any other combination is recorded as "corrige".
                var modo = e.ParamTexto("modo") == "anula" && tipoNota == 61 ? "anula" : "corrige";
                var resultado = NotasSii.Registrar(
                    venta.Id, tipoNota, st.Folio,
                    rep?.FechaIso ?? "", rep?.Neto ?? 0, rep?.Iva ?? 0,
                    rep is { Total: > 0 } ? rep.Total : st.Monto,
                    modo, st.Pdf, true,
                    new NotasSii.Autor(usuarioId, e.PedidoUsuario, _a.Nombre()), null);

                if (resultado.Error is not null) throw new InvalidOperationException(resultado.Error);
                return Fin(new SiiBridge.EmisionFactura("registrada", st.Folio, st.Monto, null,
                    (resultado.Bloqueada ? "Factura anulada y bloqueada. " : "Nota vinculada. ") + resultado.Mensaje, rep));
            }

            // With no local sale, the issuance is recorded as done without touching the sales
            // table.
            if (venta is null) return Fin(st with { Estado = "emitida" });

            // El folio queda en la venta solo si aún no tenía uno.
            using (var cn = Db.Open())
            {
                Db.Execute(cn,
                    "UPDATE ventas SET doc_numero = $f WHERE id = $v AND TRIM(COALESCE(doc_numero, '')) = ''",
                    ("$f", st.Folio), ("$v", venta.Id));
            }

            // El PDF emitido se guarda con la venta.
            string archivo = "";
            if (st.Pdf is not null)
            {
                archivo = "Factura_" + st.Folio + ".pdf";
                var err = FacturaAdjunta.Guardar(venta.Id, archivo, st.Pdf, false);
                if (err is not null)
                    throw new InvalidOperationException(err);
            }
            ConsultaVentaService.AuditarComo(usuarioId, e.PedidoUsuario,
                "ventas", "factura_emitida_a_distancia", "venta", venta.Id,
                $"Factura N° {st.Folio} emitida en el SII: pedida desde «{e.PedidoEquipoNombre}», emitida en «{_a.Nombre()}»",
                "warning", new
                {
                    folio = st.Folio, monto = st.Monto, adjunta = archivo,
                    pidio = e.PedidoEquipoNombre, emitio = _a.Nombre(),
                    emision = e.Uuid,
                });
            return Fin(new SiiBridge.EmisionFactura("registrada", st.Folio, st.Monto, null,
                "Factura N° " + st.Folio + " emitida y guardada en la venta.", rep));
        }
        catch (Exception ex)
        {
            Anotar("un documento se emitió pero no se pudo guardar en Gescom", ex);
            // The document is already issued at the tax service, so the message warns not to issue
            // it again and asks for it to be linked by hand.
            return
            [
                ("estado", "error"),
                ("terminado_utc", riel),
                ("mensaje", $"El documento N° {st.Folio} SÍ se emitió en el SII desde «{_a.Nombre()}», pero no se pudo guardar en Gescom: " + (ex is InvalidOperationException ? ex.Message : "error interno") + " Vincúlalo a mano; no lo emitas de nuevo."),
            ];
        }

        (string col, object? val)[] Fin(SiiBridge.EmisionFactura final)
            => [("estado", "listo"), ("resultado", SiiRemoto.AJson(final)),
                ("mensaje", final.Mensaje), ("terminado_utc", riel)];
    }

    /// <summary>
    /// Escribe el resultado del encargo junto con el equipo que lo ejecutó y
    /// su sello, y lo deja pendiente de confirmación de la nube.
    /// </summary>
    private void Asentar(SiiEncargos.Encargo e, params (string col, object? val)[] cambiosPropios)
    {
        var uuid = e.Uuid;
        var cambios = cambiosPropios
            .Concat([("ejecutor_equipo", _a.Equipo()), ("ejecutor_nombre", _a.Nombre()), ("toma", e.Toma)])
            .ToArray();

        try
        {
            using (var cn = Db.Open())
            {
                _nube.Olvidar(uuid);
                SiiEncargos.Cambiar(cn, uuid, null, cambios);
            }
            // Set after the local write; if Cambiar throws, nothing is queued for retry.
            _porAsentar[uuid] = (cambios, 0);
            _nube.Sincronizar();
            // Runs straight after the sync, so a verdict that is already there takes effect in the
            // same call.
            AsentarPendientes();
        }
        catch (Exception ex)
        {
            Anotar("no se pudo dejar el resultado de un encargo", ex);
        }
    }

    /// <summary>El mensaje que verá quien pidió el encargo.</summary>
    private string MensajeParaQuienPidio(Exception ex)
    {
        var detalle = ex switch
        {
            InvalidOperationException => ex.Message,
            OperationCanceledException => "El SII tardó demasiado en responder. Vuelve a intentar en un momento.",
            HttpRequestException => "El puente SII dejó de responder.",
            _ => "No se pudo completar el encargo por un error interno.",
        };
        return "«" + _a.Nombre() + "»: " + detalle;
    }

    private static void Anotar(string que, Exception? ex)
        => Bitacora.Escribir(
            "SII a distancia: " + que + (ex is not null ? " (" + ex.GetType().Name + ")" : ""), null);

    /// <summary>Arranca el reloj del ejecutor en este equipo.</summary>
    public static void Arrancar()
    {
        // The executor does not start on iOS or Android.
        if (OperatingSystem.IsIOS() || OperatingSystem.IsAndroid()) return;
        _instancia ??= new SiiEjecutor(SiiPuente.Local, new NubeReal());
        _reloj ??= new System.Threading.Timer(_ =>
        {
            // Interlocked.Exchange lets only one pass run at a time: if the previous pass still
            // holds the flag at 1, this tick is dropped rather than queued, so passes never
            // overlap on the shared lists.
            if (Interlocked.Exchange(ref _ocupado, 1) == 1) return;
            try
            {
                // The timer callback is synchronous, so the pass is awaited by blocking; the catch
                // keeps an exception from escaping into the timer thread, and the finally releases
                // the flag even when the pass fails.
                _instancia!.VueltaAsync().GetAwaiter().GetResult();
            }
            catch (Exception e)
            {
                Anotar("una pasada del ejecutor falló", e);
            }
            finally
            {
                Interlocked.Exchange(ref _ocupado, 0);
            }
        }, null, TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(2));
    }

    public static void Detener()
    {
        _reloj?.Dispose();
        _reloj = null;
    }

    public sealed record Vuelta(bool AlDia, string? Error);

    /// <summary>
    /// Lo que el ejecutor necesita de la nube.
    /// </summary>
    public interface INube
    {
        bool Conectada { get; }
        Vuelta Sincronizar();
        /// <summary>Veredicto de la nube sobre lo que escribió <paramref name="uuid"/>.</summary>
        bool? Veredicto(string uuid);
        void Olvidar(string uuid);
    }

    private sealed class NubeReal : INube
    {
        // Por uuid de la fila: si la nube aceptó o rechazó lo escrito.
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _veredictos
            = new(StringComparer.OrdinalIgnoreCase);

        public NubeReal() => NubeService.AlSincronizar += Anotar;

        private void Anotar(NubeService.Resultado r)
        {
            // Once there are more than 4000 verdicts the dictionary is emptied; a pending verdict
            // then reads as null and is waited for again.
            if (_veredictos.Count > 4000) _veredictos.Clear();
            foreach (var uuid in r.Aceptados) _veredictos[uuid] = true;
            // Rejections are recorded after acceptances, so a uuid in both lists ends up as
            // rejected.
            foreach (var uuid in r.Rechazados) _veredictos[uuid] = false;
        }

        /// <summary>
        /// While the cloud is paused, this computer counts as disconnected and VueltaAsync does
        /// nothing.
        /// </summary>
        public bool Conectada => NubeService.Conectada && !NubeService.Pausado;

        public Vuelta Sincronizar()
        {
            var r = NubeService.SincronizarAhora();
            Anotar(r);
            // Con avisos sobre los encargos, la sincronización no cuenta como al día.
            var sinAvisos = !r.Avisos.Any(a => a.Contains("sii_encargos", StringComparison.OrdinalIgnoreCase));
            // A warning that mentions sii_encargos makes the sync count as behind, even if it had
            // no error.
            return new Vuelta(r.Error is null && r.AlDia && sinAvisos, r.Error);
        }

        public bool? Veredicto(string uuid)
            => _veredictos.TryGetValue(uuid, out var v) ? v : null;

        public void Olvidar(string uuid) => _veredictos.TryRemove(uuid, out _);
    }

    // ---------- Ajustes ----------

    public sealed class Ajustes
    {
        public TimeSpan Ventana { get; set; } = TimeSpan.FromSeconds(6);
        public Func<DateTime> AhoraUtc { get; set; } = () => DateTime.UtcNow;
        public Func<TimeSpan> Reloj { get; set; } = RelojPropio;
        public Func<TimeSpan, CancellationToken, Task> Esperar { get; set; }
            = (t, ct) => Task.Delay(t, ct);
        public Func<string> Equipo { get; set; } = () => SiiEquipo.Id;
        public Func<string> Nombre { get; set; } = () => SiiEquipo.Nombre;

        public Func<string> Sistema { get; set; } = Licencia.SistemaOperativo;
        public Func<string> VersionApp { get; set; } = Licencia.VersionApp;
        // Si este equipo atiende encargos pedidos desde otros.
        public Func<bool> Atiende { get; set; } = () => true;

        // Si este equipo abre y emite facturas y notas cuando
        // le piden el encargo desde otro.
        public Func<bool> AceptaEmision { get; set; } = () => true;
        public int PorTanda { get; set; } = 5;

        /// <summary>Lo que se deja un encargo reciente para otro equipo cuando aquí no hay sesión del SII.</summary>
        public TimeSpan CortesiaSinSesion { get; set; } = TimeSpan.FromSeconds(12);

        /// <summary>Cada cuánto se consulta cada emisión abierta.</summary>
        public TimeSpan SondeoEmision { get; set; } = TimeSpan.FromSeconds(6);

        /// <summary>
        /// Hasta cuándo se espera una emisión abierta antes de cancelarla y
        /// dejarla en manos del operador.
        /// </summary>
        public TimeSpan MaxEmision { get; set; } = TimeSpan.FromMinutes(46);

        /// <summary>Cada cuánto se le pregunta su estado al puente.</summary>
        public TimeSpan RevisarPuenteCada { get; set; } = TimeSpan.FromSeconds(60);
    }

    /// <summary>
    /// Las tomas de una vuelta y cuándo se hicieron y subieron.
    /// </summary>
    public sealed class Intento
    {
        public TimeSpan T0 { get; init; }
        public TimeSpan T1 { get; set; }
        public List<Toma> Tomas { get; } = new();
    }

    public sealed class Toma
    {
        public required SiiEncargos.Encargo Antes { get; init; }
        /// <summary>Sello de este intento, también dentro de <c>toma</c>.</summary>
        public required string Sello { get; init; }

        /// <summary>Está en la nube a tiempo: se confirma.</summary>
        public bool Subida { get; set; }
        /// <summary>La nube la rechazó o otro equipo se la llevó.</summary>
        public bool Perdida { get; set; }
        /// <summary>La nube nunca la recibió: se suelta.</summary>
        public bool Abandonada { get; set; }
        /// <summary>La nube la aceptó fuera de la ventana: se rinde con aviso.</summary>
        public bool Tarde { get; set; }
    }

    private sealed class Vigilancia
    {
        public required SiiEncargos.Encargo Encargo { get; init; }
        public required string EmisionLocal { get; init; }
        public required TimeSpan Desde { get; init; }
        public TimeSpan UltimoSondeo { get; set; }
        public int Fallos { get; set; }
    }

    // ---------- Lo que queda abajo ----------

    public sealed class Informe
    {
        public List<string> Ejecutados { get; } = new();
        public List<string> Perdidos { get; } = new();
        public List<string> Abandonados { get; } = new();
        public string Nota { get; set; } = "";
    }
}
