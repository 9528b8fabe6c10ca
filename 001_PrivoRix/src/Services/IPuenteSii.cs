using System;
using System.Threading;
using System.Threading.Tasks;

namespace PrivoRix.Services;

// Puente con el motor SiiBridge, local o a distancia.
public interface IPuenteSii
{
    /// <summary>
    /// True when the engine runs remotely rather than in this process.
    /// </summary>
    bool ADistancia { get; }

    // Inicio del motor.
    Task<SiiBridge.Inicio> AsegurarInicioAsync(CancellationToken ct = default);
    /// <summary>
    /// Reads the current state; ComprobarSesionRealAsync is the call that checks the session
    /// against the SII.
    /// </summary>
    Task<SiiBridge.Estado> ConsultarEstadoAsync(CancellationToken ct = default);
    // Verificacion explicita de la sesion contra el SII.
    Task<SiiBridge.Estado> ComprobarSesionRealAsync(CancellationToken ct = default);
    /// <summary>
    /// Returns no state, so a caller that needs the session details should follow up with
    /// ConsultarEstadoAsync or ComprobarSesionRealAsync.
    /// </summary>
    Task AsegurarSesionAsync(CancellationToken ct = default);

    // Valida si un RUT puede facturar.
    Task<SiiBridge.EmpresaFacturable> ValidarEmpresaFacturableAsync(string rutEmpresa, CancellationToken ct = default);
    /// <summary>
    /// periodo and rutEmpresa are passed through as text; venta selects the sales register when
    /// true and the purchase register when false.
    /// </summary>
    Task<SiiBridge.RegistroRcv> ConsultarRegistroAsync(string periodo, bool venta, string rutEmpresa,
        CancellationToken ct = default, IProgress<string>? avance = null);
    // Copia del documento de un DTE emitido.
    Task<SiiBridge.DocumentoEmitido> ObtenerDocumentoEmitidoAsync(string empresa, string folio, int tipoDte,
        CancellationToken ct = default, IProgress<string>? avance = null);
    // Abre una nota de crédito/débito desde un DTE emitido. modo: "corrige" por defecto.
    Task<SiiBridge.NotaPreparada> AbrirNotaDesdeDocumentoAsync(string empresa, string folio, int tipoNota,
        CancellationToken ct = default, string ventaUuid = "", string modo = "corrige", IProgress<string>? avance = null);
    // Carga la solicitud de factura en el SII.
    Task<SiiBridge.FacturaPreparada> LlenarFacturaAsync(SiiBridge.SolicitudFactura solicitud,
        CancellationToken ct = default, string referencia = "", IProgress<string>? avance = null);
    // Consulta el estado de una emision.
    Task<SiiBridge.EmisionFactura> ConsultarEmisionAsync(string emisionId, CancellationToken ct = default);
    // Cancela una emision.
    Task CancelarEmisionAsync(string emisionId, CancellationToken ct = default);
}
