using System;
using System.Threading;
using System.Threading.Tasks;
using static PrivoRix.Services.SiiBridge;

namespace PrivoRix.Services
{
    /// <summary>
    /// Prioridad de reabastecimiento de un proveedor, la misma escala de
    /// urgencia funcional que el semáforo de los visores geográficos: los que
    /// necesitan atención se listan primero.
    /// </summary>
    public enum PrioridadCompra
    {
        /// <summary>Sin stock disponible (disponible &lt;= 0).
        /// Requiere pedido de inmediato.</summary>
        Urgente = 0,

        /// <summary>Stock disponible &lt;= mínimo — hay que pedir ya.</summary>
        Pronto = 1,

        /// <summary>Disponible por encima del mínimo pero por debajo de un
        /// periodo de consumo (~un mes) — controlado pero conviene reponer.</summary>
        Reponer = 2,

        /// <summary>Stock holgado, no requiere pedido.</summary>
        Ok = 3
    }

    /// <summary>
    /// Puente con SII Chile (SiiBridge): consultas automáticas en sesión única.
    /// </summary>
    public interface IPuenteSii
    {
        /// <summary>true si necesita la red del SII (consola) — la GUI lo advierte.</summary>
        bool ADistancia { get; }

        /// <summary>Esqueleto por HTTP del SiiBridge.Web ya levantado, o arranca
        /// uno local (--guiado). Tolerante a que el servidor web no esté.</summary>
        Task<Inicio> AsegurarInicioAsync(CancellationToken ct = default);

        /// <summary>Lectura barata y 1:1. conectado SOLO si ya hay sesión
        /// (no abre navegador) — para refrescos periódicos.</summary>
        Task<Estado> ConsultarEstadoAsync(CancellationToken ct = default);

        /// <summary>Comprueba un conectado persistido en el navegador del
        /// puente (navega a un portal de EMPRESA al azar) para afirmarlo al
        /// arrancar. No abre el selector de certificados.
        /// SiiBridge.Web responde enseguida y revisa por debajo: no espera la
        /// recarga real, y el estado llega por SSE (estado_empresa_cambio) o
        /// siguiente AsegurarInicioAsync. En local (--guiado) la respuesta ya
        /// trae el resultado.</summary>
        Task<Estado> ComprobarSesionRealAsync(CancellationToken ct = default);

        /// <summary>Pregunta dura: abre el login interactivo (Tomar Control).</summary>
        Task AsegurarSesionAsync(CancellationToken ct = default);

        /// <summary>Abre/valida la empresa (RUT) en el portal. Solo la base para
        /// consultar un documento: no inventa datos de la empresa ni devuelve
        /// información del Libro de Compras.</summary>
        Task<EmpresaFacturable> ValidarEmpresaFacturableAsync(
            string rutEmpresa, CancellationToken ct = default);

        /// <summary>Etapa 1: pide el LibroCV en la web (modo remoto) o
        /// programa la pasada en consola; el último estado persistido del
        /// RCVManager para este par (empresa, periodo, lado). El SII suele
        /// tardar ~1 min: «listo: false» con encolado.
        /// El progreso se notifica vía <paramref name="avance"/>.</summary>
        Task<RegistroRcv> ConsultarRegistroAsync(
            string periodo, bool venta, string rutEmpresa,
            CancellationToken ct = default, IProgress<string>? avance = null);

        /// <summary>Consulta al SII un documento EMITIDO (Mis DTE) por
        /// empresa, Nro. Folio y Tipo de DTE. 1 consulta = 1 doc.</summary>
        Task<DocumentoEmitido> ObtenerDocumentoEmitidoAsync(
            string empresa, string folio, int tipoDte,
            CancellationToken ct = default, IProgress<string>? avance = null);

        /// <summary>Abre en el navegador del SII la Nota de Crédito (61) o
        /// Nota de Débito (56) para un documento original: la pone en
        /// «Ingreso», rellena TODOS los ítems (POST
        /// <c>/DocumentosEmitidos/SeleccionarDocumentoEmitidoCorregido</c>)
        /// y te deja el formulario con su «Crear». Historial «Creada» → se
        /// usa esa nota.
        ///
        /// <paramref name="modo"/> = "corrige" (todo el documento, el caso
        /// habitual) o "anula" (la nota sale en 0 y REBAJA las cuentas — para
        /// anular un documento ya enviado).
        ///
        /// El formulario puede pedir registrar una referencia (si el original
        /// no la tiene, gap IT1 → REF-ON-DEMAND): la hoja bloquea con
        /// GESTION_REFERENCIA la primera vez y la llamada se repite con la
        /// respuesta, sin abrir otra hoja.
        ///
        /// La nota se emite siempre con la empresa titular
        /// de la conexión. <paramref name="ventaUuid"/> es SOLO el uuid en
        /// log.txt; el resultado no trae cuerpo SII ni se registra aquí.</summary>
        Task<NotaPreparada> AbrirNotaDesdeDocumentoAsync(
            string empresa, string folio, int tipoNota,
            CancellationToken ct = default, string ventaUuid = "",
            string modo = "corrige", IProgress<string>? avance = null);

        /// <summary>Factura asistida (Ley 18.845): rellena el formulario de
        /// "Nueva Factura Electrónica" del SII con los datos del receptor y
        /// las líneas que ya calcula el cliente, y emite el borrador
        /// (CrearFacturaAsistidaDesdeRazon). SIEMPRE con la empresa titular
        /// de esta conexión (Conexao.Rut) — nunca otra. POST /emitir al puente
        /// con sn={telefono}.{uuid} (log.txt lleva el uuid entero; SimpleIni solo
        /// «.»). El cuerpo SII no cruza el polling ni se registra aquí
        /// (dbo.Log) — solo el uuid en log.txt.
        /// Devuelve de inmediato; el progreso llega por consulta al puente
        /// (EsperarAsync / GET /emitir/estado) y termina done/error.</summary>
        Task<FacturaPreparada> LlenarFacturaAsync(
            SolicitudFactura solicitud, CancellationToken ct = default,
            string referencia = "",
            IProgress<string>? avance = null);

        /// <summary>Estado barato y el cuerpo SII 1:1 de una emisión.
        /// PreguntarSii devuelve la decisión en «certificacion» (JSON).</summary>
        Task<EmisionFactura> ConsultarEmisionAsync(
            string emisionId, CancellationToken ct = default);

        /// <summary>Descarta una emisión a mitad: libera la sesión del SII para
        /// la siguiente. Idempotente y best-effort — nunca lanza (cancelar
        /// desde un catch o un segundo plano no debe ensuciar nada).</summary>
        Task CancelarEmisionAsync(
            string emisionId, CancellationToken ct = default);
    }
}
