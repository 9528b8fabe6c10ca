/*
 * Implements IPuenteSii for the in-process case by forwarding each member to the matching static
 * method on SiiBridge and returning that task directly. It holds no state of its own, so any
 * session state or call order lives in SiiBridge. Its ADistancia of false is what
 * SiiPuente.EsADistancia reports when this instance is selected.
 */
using SiiBridge = PrivoRix.Services.SiiBridge;

namespace PrivoRix.Services;

public sealed class PuenteSiiLocal : IPuenteSii
{
    public bool ADistancia => false;

    public Task<SiiBridge.Inicio> AsegurarInicioAsync(CancellationToken ct = default) => SiiBridge.AsegurarInicioAsync(ct);

    public Task<SiiBridge.Estado> ConsultarEstadoAsync(CancellationToken ct = default) => SiiBridge.ConsultarEstadoAsync(ct);

    public Task<SiiBridge.Estado> ComprobarSesionRealAsync(CancellationToken ct = default) => SiiBridge.ComprobarSesionRealAsync(ct);

    public Task AsegurarSesionAsync(CancellationToken ct = default) => SiiBridge.AsegurarSesionAsync(ct);

    public Task<SiiBridge.EmpresaFacturable> ValidarEmpresaFacturableAsync(string rutEmpresa, CancellationToken ct = default)
        => SiiBridge.ValidarEmpresaFacturableAsync(rutEmpresa, ct);

    /// <summary>
    /// periodo, venta and rutEmpresa reach SiiBridge in the same order. The task is returned
    /// without awaiting, so no extra async wrapper sits between the caller and SiiBridge.
    /// </summary>
    public Task<SiiBridge.RegistroRcv> ConsultarRegistroAsync(string periodo, bool venta, string rutEmpresa, CancellationToken ct = default, IProgress<string>? avance = null)
        => SiiBridge.ConsultarRegistroAsync(periodo, venta, rutEmpresa, ct);

    public Task<SiiBridge.DocumentoEmitido> ObtenerDocumentoEmitidoAsync(string empresa, string folio, int tipoDte, CancellationToken ct = default, IProgress<string>? avance = null)
        => SiiBridge.ObtenerDocumentoEmitidoAsync(empresa, folio, tipoDte, ct);

    public Task<SiiBridge.NotaPreparada> AbrirNotaDesdeDocumentoAsync(string empresa, string folio, int tipoNota, CancellationToken ct = default,
        string ventaUuid = "", string modo = "corrige", IProgress<string>? avance = null)
        => SiiBridge.AbrirNotaDesdeDocumentoAsync(empresa, folio, tipoNota, ct);

    /// <summary>
    /// The caller's solicitud and token pass straight through, while the third argument to
    /// SiiBridge is always false, whatever the caller supplies.
    /// </summary>
    public Task<SiiBridge.FacturaPreparada> LlenarFacturaAsync(SiiBridge.SolicitudFactura solicitud, CancellationToken ct = default,
        string referencia = "", IProgress<string>? avance = null)
        => SiiBridge.LlenarFacturaAsync(solicitud, ct, false);

    public Task<SiiBridge.EmisionFactura> ConsultarEmisionAsync(string emisionId, CancellationToken ct = default) => SiiBridge.ConsultarEmisionAsync(emisionId, ct);

    public Task CancelarEmisionAsync(string emisionId, CancellationToken ct = default) => SiiBridge.CancelarEmisionAsync(emisionId, ct);
}
