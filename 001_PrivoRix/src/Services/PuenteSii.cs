/*
 * Adapts the IPuenteSii contract to remote bridges. Status checks pick, from SiiRemoto.Puentes(),
 * the first bridge that is ready or available at the current UTC time, while registers, documents
 * and emissions are delegated to SiiRemoto. Invoice and note preparation are submitted as jobs
 * through PedirAsync. Each job's Resultado JSON is parsed into an EmisionAbierta, and its Uuid,
 * prefixed with "encargo:", becomes the emission id that ConsultarEmisionAsync and
 * CancelarEmisionAsync later receive. Some methods read the local database for the company RUT or
 * to check whether a reference is an existing sale.
 */
namespace PrivoRix.Services;

/// <summary>
/// Forwards each progress string synchronously to the delegate on the reporting thread, unlike
/// Progress&lt;T&gt;, which posts to a captured synchronization context.
/// </summary>
public sealed class AvanceDirecto : IProgress<string>
{
    private readonly Action<string> _alAvanzar;
    public AvanceDirecto(Action<string> alAvanzar) { _alAvanzar = alAvanzar; }
    public void Report(string value) { _alAvanzar(value); }
}

public sealed class PuenteSiiADistancia : IPuenteSii
{
    public bool ADistancia => true;

    public Task<SiiBridge.Inicio> AsegurarInicioAsync(CancellationToken ct = default)
    {
        var ahora = SiiRemoto.Actual.AhoraUtc();
        var puentes = SiiRemoto.Puentes();
        // Only availability is tested here, not an active session, so a reachable bridge without a
        // session still counts as started.
        var p = puentes.FirstOrDefault(x => x.Disponible(ahora));
        return Task.FromResult(p != null
            ? new SiiBridge.Inicio(true, false, "Puente SII disponible en «" + p.Nombre + "».")
            : new SiiBridge.Inicio(false, false, SiiRemoto.PorQueNadie(puentes, ahora, false)));
    }

    public Task<SiiBridge.Estado> ConsultarEstadoAsync(CancellationToken ct = default)
    {
        var ahora = SiiRemoto.Actual.AhoraUtc();
        var puentes = SiiRemoto.Puentes();
        // A ready bridge takes priority. If none is ready, the first available one still supplies
        // the availability flag and version, while PorQueNadie explains why no session is active.
        var listo = puentes.FirstOrDefault(x => x.Listo(ahora));
        if (listo != null)
            return Task.FromResult(new SiiBridge.Estado(true, true, "", "Sesión SII activa en «" + listo.Nombre + "».", listo.VersionPuente));
        var disponible = puentes.FirstOrDefault(x => x.Disponible(ahora));
        return Task.FromResult(new SiiBridge.Estado(disponible != null, false, "", SiiRemoto.PorQueNadie(puentes, ahora, false), disponible?.VersionPuente ?? ""));
    }

    /// <summary>
    /// Comprueba la sesión real en la máquina del puente para la empresa configurada.
    /// </summary>
    public async Task<SiiBridge.Estado> ComprobarSesionRealAsync(CancellationToken ct = default)
    {
        var estado = await SiiRemoto.ComprobarAsync(RutEmpresa(), ct);
        return new SiiBridge.Estado(estado.Disponible, estado.SesionActiva, "", estado.Mensaje, estado.Version);
    }

    public Task AsegurarSesionAsync(CancellationToken ct = default) => Task.CompletedTask;

    public async Task<SiiBridge.EmpresaFacturable> ValidarEmpresaFacturableAsync(string rutEmpresa, CancellationToken ct = default)
    {
        var estado = await SiiRemoto.ComprobarAsync(rutEmpresa, ct);
        return new SiiBridge.EmpresaFacturable(estado.EmpresaHabilitada, estado.EmpresaRut, estado.EmpresaNombre, estado.EmpresaMensaje);
    }

    public Task<SiiBridge.RegistroRcv> ConsultarRegistroAsync(string periodo, bool venta, string rutEmpresa, CancellationToken ct = default, IProgress<string>? avance = null)
        => SiiRemoto.PedirRcvAsync(periodo, venta, rutEmpresa, ct, avance);

    public Task<SiiBridge.DocumentoEmitido> ObtenerDocumentoEmitidoAsync(string empresa, string folio, int tipoDte, CancellationToken ct = default, IProgress<string>? avance = null)
        => SiiRemoto.PedirDocumentoAsync(empresa, folio, tipoDte, ct, avance);

    public async Task<SiiBridge.NotaPreparada> AbrirNotaDesdeDocumentoAsync(
        string empresa,
        string folio,
        int tipoNota,
        CancellationToken ct = default,
        string ventaUuid = "",
        string modo = "corrige",
        IProgress<string>? avance = null)
    {
        // The sale uuid is mandatory because it keys the job through ClaveNota and travels with
        // the request.
        if (string.IsNullOrWhiteSpace(ventaUuid))
            throw new SiiRemotoException("Falta la venta a la que pertenece la nota.");
        // Any modo other than "anula" is sent as "corrige", so unknown values fall back to
        // correction.
        var anular = modo == "anula";

        var enc = await SiiRemoto.PedirAsync("nota_preparar", SiiRemoto.ClaveNota(ventaUuid, tipoNota),
            new { empresa, folio, tipoNota, modo = anular ? "anula" : "corrige" },
            ventaUuid, ct, avance);
        var abierta = Abierta(enc);
        // El «uuid» es la llave (encargo:…) por la que esa emisión se consulta y se cancela.
        return new SiiBridge.NotaPreparada("encargo:" + enc.Uuid, abierta.FolioOriginal, abierta.Receptor);
    }

    public async Task<SiiBridge.FacturaPreparada> LlenarFacturaAsync(
        SiiBridge.SolicitudFactura solicitud,
        CancellationToken ct = default,
        string referencia = "",
        IProgress<string>? avance = null)
    {
        // La referencia es la venta (o la llave del intento).
        if (string.IsNullOrWhiteSpace(referencia))
            throw new SiiRemotoException("Falta la venta (o la llave del intento) a la que pertenece la factura.");

        // El pedido viaja junto al uuid de la venta solo si la referencia es una venta existente.
        var ventaUuid = "";
        // Any failure to open or query the database is swallowed. ventaUuid then stays empty and
        // the job is still requested, keyed only by the reference.
        try
        {
            using var d = PrivoRix.Data.Db.Open();
            if (PrivoRix.Data.Db.Scalar<long>(d, "SELECT COUNT(*) FROM ventas WHERE uuid = $u",
                    ("$u", referencia)) > 0)
                ventaUuid = referencia;
        }
        catch { }
        var enc = await SiiRemoto.PedirAsync("factura_llenar",
            SiiRemoto.ClaveFactura(referencia), new { solicitud }, ventaUuid, ct, avance);
        var abierta = Abierta(enc);
        // A result with no line count, including an unparseable one, falls back to the requested
        // item count. For example, Lineas 0 with 3 items gives 3.
        var lineas = abierta.Lineas > 0 ? abierta.Lineas : solicitud.Items.Count;
        return new SiiBridge.FacturaPreparada(
            "encargo:" + enc.Uuid, abierta.Receptor, lineas, "", false, null);
    }

    /// <summary>
    /// Malformed JSON or a null deserialization yields an empty EmisionAbierta, so callers get
    /// empty strings and zero lines instead of an exception.
    /// </summary>
    private static SiiRemoto.EmisionAbierta Abierta(SiiEncargos.Encargo e)
    {
        try { return SiiRemoto.DeJson<SiiRemoto.EmisionAbierta>(e.Resultado) ?? new SiiRemoto.EmisionAbierta("", "", 0); }
        catch (System.Text.Json.JsonException) { return new SiiRemoto.EmisionAbierta("", "", 0); }
    }

    public Task<SiiBridge.EmisionFactura> ConsultarEmisionAsync(string emisionId, CancellationToken ct = default)
    {
        // Empujar is called before the state is read. The state is read synchronously, so the
        // token is not used.
        SiiRemoto.Actual.Empujar();
        return Task.FromResult(SiiRemoto.EstadoDeEmision(emisionId));
    }

    public Task CancelarEmisionAsync(string emisionId, CancellationToken ct = default)
    {
        // Only ids carrying the "encargo:" prefix produced above are cancelled, and others are
        // ignored. For example, "encargo:abc" cancels job "abc".
        if (emisionId.StartsWith("encargo:", StringComparison.Ordinal))
            SiiRemoto.Cancelar(emisionId["encargo:".Length..]);
        return Task.CompletedTask;
    }

    private static string RutEmpresa()
    {
        using var d = PrivoRix.Data.Db.Open();
        // Reads the config row with id 1. A missing row or a null rut yields an empty string after
        // trimming.
        return (PrivoRix.Data.Db.Scalar<string>(d, "SELECT rut FROM config_empresa WHERE id = 1") ?? "").Trim();
    }
}
