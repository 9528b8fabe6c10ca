/*
 * Drives the Mi SII web service through a bridge on this machine, reached with EnviarAsync. It
 * stores the Clave Tributaria and opens a session, checks that a company may issue invoices, and
 * loads invoice 33 forms. It lists and matches branches, opens credit and debit notes on invoices
 * and boletas, and reads back emissions and issued documents. Most calls serialize an anonymous
 * object to JSON and send it with a per-call time limit, then read the body before checking the
 * status so MensajeRespuesta can turn an error body into a message with a fallback. On success
 * they read the "data" element. The emisionId returned by LlenarFacturaAsync or by the
 * note-opening methods is what ConsultarEmisionAsync later polls.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
namespace PrivoRix.Services;
public static partial class SiiBridge
{
    /// <summary>Guarda la Clave Tributaria en el llavero de Windows e inicia sesión SII con ella.</summary>
    public static async Task<Acceso> GuardarEIniciarSesionAsync(string rut, string clave, CancellationToken ct = default)
    {
        // Blank RUT or key returns a failed Acceso at once, with a local "missing data" Estado and
        // no request to the bridge.
        if (string.IsNullOrWhiteSpace(rut) || string.IsNullOrWhiteSpace(clave))
            return new Acceso(false, "Indica el RUT y la Clave Tributaria de la persona autorizada.", new Estado(false, false, "", "Faltan datos.", ""));
        // Saving and logging in are two separate bridge calls, and the login is only attempted
        // after the save succeeded.
        try
        {
            // The RUT is trimmed but the key is sent exactly as typed, so surrounding spaces in
            // the key are kept.
            var guardarJson = JsonSerializer.Serialize(new { emisor = rut.Trim(), claveSii = clave });
            // Saving is a local operation and gets only 15 seconds.
            using var guardada = await EnviarAsync(
                HttpMethod.Post,
                "auth/guardar-llavero",
                new StringContent(guardarJson, Encoding.UTF8, "application/json"),
                ct,
                TimeSpan.FromSeconds(15));
            // On a failed save, the bridge's own message is used when one can be extracted, and
            // the current bridge state is fetched so the caller still gets an accurate Estado.
            if (!guardada.IsSuccessStatusCode)
            {
                var cuerpoGuardar = await guardada.Content.ReadAsStringAsync(ct);
                var motivo = MensajeRespuesta(cuerpoGuardar, "No se pudo guardar la Clave en el llavero.");
                var estado = await ConsultarEstadoAsync(ct);
                return new Acceso(false, motivo, estado);
            }

            // The login request carries only the RUT, so it depends on the key saved by the
            // previous step.
            var loginJson = JsonSerializer.Serialize(new { emisor = rut.Trim() });
            // Logging in waits on the SII itself, hence the much longer limit of two and a half
            // minutes.
            using var iniciada = await EnviarAsync(
                HttpMethod.Post,
                "auth/login-llavero",
                new StringContent(loginJson, Encoding.UTF8, "application/json"),
                ct,
                TimeSpan.FromMinutes(2.5));
            // The body is read before the status check so that an error message can be taken from
            // it.
            var cuerpo = await iniciada.Content.ReadAsStringAsync(ct);
            // Verificación liviana de la sesión. Si el bridge respondió 200 pero la sesión no
            // quedó confirmada, avisar con estado accionable en vez de declarar éxito falso.
            var estadoPost = await ComprobarSesionSinReabrirAsync(ct);
            // Even a failed login returns the session state checked just above, so the UI can show
            // what the bridge sees.
            if (!iniciada.IsSuccessStatusCode)
                return new Acceso(false, MensajeRespuesta(cuerpo, "El SII no pudo iniciar la sesión."), estadoPost);
            // A 200 alone is not success: only a confirmed active session yields true, otherwise
            // the user is asked to check again later.
            return estadoPost.SesionActiva
                ? new Acceso(true, "Sesión SII activa en este equipo.", estadoPost)
                : new Acceso(false, "El SII aceptó el inicio, pero aún no confirmó la sesión. Pulsa «Comprobar puente» en unos segundos.", estadoPost);
        }
        catch (OperationCanceledException)
        {
            // Cancellation or timeout is not rethrown. The state is re-queried with
            // CancellationToken.None because the original token may already be cancelled, and an
            // active session is still reported as success.
            var estado = await ConsultarEstadoAsync(CancellationToken.None);
            return estado.SesionActiva
                ? new Acceso(true, "Sesión SII activa en este equipo.", estado)
                : new Acceso(false, "El SII tardó demasiado en responder. La Clave quedó guardada; espera un momento y pulsa «Comprobar puente» antes de volver a intentar.", estado);
        }
        catch (Exception ex) when (EsErrorDeConexion(ex))
        {
            // Connection failures, as classified by EsErrorDeConexion, produce a fixed "bridge
            // unavailable" state without a second call, since the bridge could not be reached.
            return new Acceso(false, "No se pudo contactar el puente SII de este equipo.", new Estado(false, false, "", "El puente no está disponible.", ""));
        }
    }

    /// <summary>
    /// Checks the company against the list the bridge returns for document type 33. It returns
    /// false for an unknown company and throws when the list cannot be obtained, so callers can
    /// tell "not authorized" apart from "could not check".
    /// </summary>
    public static async Task<EmpresaFacturable> ValidarEmpresaFacturableAsync(string rutEmpresa, CancellationToken ct = default)
    {
        // Both sides are compared after NormalizarRut, and an input that normalizes to empty is
        // rejected without a request.
        var buscado = NormalizarRut(rutEmpresa);
        if (string.IsNullOrWhiteSpace(buscado))
            return new EmpresaFacturable(false, "", "", "Falta el RUT de empresa en la pestaña Empresa.");

        using var respuesta = await EnviarAsync(HttpMethod.Get, "dte/empresas?tipoDte=33", null, ct, TimeSpan.FromSeconds(25));
        var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
        if (!respuesta.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(cuerpo, "El SII no pudo comprobar las empresas autorizadas."));

        try
        {
            using var documento = JsonDocument.Parse(cuerpo);
            // A response without an array under "data" is treated as an error rather than as "no
            // companies".
            if (!documento.RootElement.TryGetProperty("data", out var empresas) || empresas.ValueKind != JsonValueKind.Array)
                throw new InvalidOperationException("El SII devolvió una lista de empresas inválida.");
            foreach (var empresa in empresas.EnumerateArray())
            {
                var candidata = TextoDirecto(empresa, "rut");
                // The comparison ignores letter case on top of normalization. The first matching
                // entry wins.
                if (!string.Equals(NormalizarRut(candidata), buscado, StringComparison.OrdinalIgnoreCase)) continue;
                var nombre = TextoDirecto(empresa, "razonSocial");
                // The name falls back to "nombre" when "razonSocial" is blank, and may end up
                // empty if both are missing.
                if (string.IsNullOrWhiteSpace(nombre)) nombre = TextoDirecto(empresa, "nombre");
                // The RUT returned is the one written by the SII, not the normalized form or the
                // user's input.
                return new EmpresaFacturable(true, candidata, nombre, "Empresa autorizada por el SII.");
            }
            // No match returns the trimmed input together with the text from NoAutorizada.
            return new EmpresaFacturable(false, rutEmpresa.Trim(), "", NoAutorizada(rutEmpresa.Trim()));
        }
        catch (JsonException ex)
        {
            // Only JSON parse errors are wrapped here; the InvalidOperationException thrown inside
            // the try passes through unchanged.
            throw new InvalidOperationException("El SII devolvió una respuesta inválida al validar la empresa.", ex);
        }
    }

    /// <summary>Carga una Factura 33 en Mi SII. No firma ni emite.</summary>
    public static async Task<FacturaPreparada> LlenarFacturaAsync(SolicitudFactura solicitud, CancellationToken ct = default, bool autoFirmar = false)
    {
        // A sale without items is rejected before anything is sent.
        if (solicitud.Items.Count == 0)
            throw new InvalidOperationException("La venta no tiene productos.");
        // A blank branch falls back to the one mapped from Session.SucursalId by
        // BoletaSii.SucursalSii. Sucursal itself must not be null, because Trim is called on it.
        var sucursal = solicitud.Sucursal.Trim().Length > 0 ? solicitud.Sucursal.Trim() : BoletaSii.SucursalSii(Session.SucursalId);
        // "confirmar" is always true and "cerrar" follows autoFirmar. receptorNuevo is null when
        // there are no receptor data, and referencias and pagos become empty arrays when
        // Opcionales or their lists are null. Payment amounts go through Math.Round, which rounds
        // halves to even by default: 1000.5 becomes 1000 and 1001.5 becomes 1002.
        var jsonBody = JsonSerializer.Serialize(new
        {
            emisor = solicitud.Empresa,
            comuna = solicitud.CiudadEmisor,
            receptor = solicitud.ReceptorRut,
            tipoDte = 33,
            fecha = solicitud.FechaEmision.ToString("yyyy-MM-dd"),
            formaPago = solicitud.FormaPago,
            sucursal,
            confirmar = true,
            cerrar = autoFirmar,
            ciudadReceptor = solicitud.Receptor?.Ciudad ?? "",
            receptorNuevo = solicitud.Receptor == null ? null : new
            {
                razonSocial    = solicitud.Receptor.RazonSocial,
                giro           = solicitud.Receptor.Giro,
                direccion      = solicitud.Receptor.Direccion,
                comuna         = solicitud.Receptor.Comuna,
                ciudad         = solicitud.Receptor.Ciudad,
                contacto       = solicitud.Receptor.Contacto
            },
            referencias = (solicitud.Opcionales?.Referencias ?? Array.Empty<ReferenciaFactura>()).Select(r => new
            {
                tipo = r.Tipo,
                folio = r.Folio,
                fecha = r.Fecha?.ToString("yyyy-MM-dd") ?? "",
                razon = r.Razon
            }),
            pagos = (solicitud.Opcionales?.Pagos ?? Array.Empty<PagoFactura>()).Select(g => new
            {
                fecha = g.Fecha.ToString("yyyy-MM-dd"),
                monto = Math.Round(g.Monto),
                glosa = g.Glosa
            }),
            tipoCompra = solicitud.Opcionales?.TipoCompra ?? "",
            tipoVenta  = solicitud.Opcionales?.TipoVenta ?? "",
            transporte = solicitud.Opcionales?.Transporte == null ? null : new
            {
                rutSolicita = solicitud.Opcionales.Transporte.RutSolicita,
                rutTransporte = solicitud.Opcionales.Transporte.RutTransporte,
                patente = solicitud.Opcionales.Transporte.Patente,
                rutChofer = solicitud.Opcionales.Transporte.RutChofer,
                nombreChofer = solicitud.Opcionales.Transporte.NombreChofer
            },
            items = solicitud.Items.Select(i => new
            {
                codigo = i.Codigo,
                nombre = i.Nombre,
                descripcion = i.Descripcion,
                cantidad = i.Cantidad,
                unidad = i.Unidad,
                precioUnitario = i.PrecioUnitario,
                descuentoPct = i.DescuentoPct
            })
        });

        // Closing the form as well (autoFirmar) gets 5 minutes instead of 2.
        using var respuesta = await EnviarAsync(HttpMethod.Post, "dte/llenar-factura", new StringContent(jsonBody, Encoding.UTF8, "application/json"), ct, TimeSpan.FromMinutes(autoFirmar ? 5 : 2));
        var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
        if (!respuesta.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(cuerpo, "El SII no pudo abrir la factura."));

        try
        {
            using var documento = JsonDocument.Parse(cuerpo);
            // emisionId is mandatory because it is the only handle for following the emission
            // later with ConsultarEmisionAsync.
            var datos = documento.RootElement.GetProperty("data");
            var emisionId = TextoDirecto(datos, "emisionId");
            if (string.IsNullOrWhiteSpace(emisionId))
                throw new InvalidOperationException("El bridge no devolvió el identificador de emisión.");

            // The receptor name stays empty unless the bridge returns a "receptor" element.
            var receptor = "";
            if (datos.TryGetProperty("receptor", out var resultadoReceptor))
                receptor = TextoDirecto(resultadoReceptor, "razonSocial");

            // The line count defaults to the number of items sent and is replaced by the bridge's
            // integer count when one is present. For example, 3 items sent with "lineas": 2
            // returned gives 2.
            var lineas = solicitud.Items.Count;
            if (datos.TryGetProperty("lineas", out var cantidadLineas) && cantidadLineas.ValueKind == System.Text.Json.JsonValueKind.Number
                && cantidadLineas.TryGetInt32(out var lineasConfirmadas))
                lineas = lineasConfirmadas;

            // Without a "sucursal" object, the confirmed branch stays empty and no correction is
            // flagged.
            var sucursalConfirmada = "";
            var requiereCorreccion = false;
            if (datos.TryGetProperty("sucursal", out var resultadoSucursal) && resultadoSucursal.ValueKind == JsonValueKind.Object)
            {
                // El SII es la fuente de verdad de la sucursal: se guarda la que de verdad quedó en el formulario.
                sucursalConfirmada = TextoDirecto(resultadoSucursal, "elegida").Trim();
                // A correction is required only when "encontrada" is literally false; a missing or
                // true value leaves it false.
                requiereCorreccion = resultadoSucursal.TryGetProperty("encontrada", out var encontrada) && encontrada.ValueKind == JsonValueKind.False;
            }
            // The signature information is read by LeerFirma from the same "data" element.
            return new FacturaPreparada(emisionId, receptor, lineas, sucursalConfirmada, requiereCorreccion, LeerFirma(datos));
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("El bridge devolvió una respuesta inválida.", ex);
        }
    }

    /// <summary>Lista las sucursales dadas de alta en el SII para la empresa.</summary>
    public static async Task<List<string>> SucursalesSiiAsync(string rutEmpresa, CancellationToken ct = default)
    {
        // A blank RUT, an HTTP failure or a missing "data" array all yield an empty list instead
        // of an exception, so an empty result does not prove the company has no branches.
        var vacia = new List<string>();
        if (string.IsNullOrWhiteSpace(rutEmpresa)) return vacia;
        // The RUT is escaped into the query string. The call gets 60 seconds.
        using var r = await EnviarAsync(HttpMethod.Get, "dte/sucursales?empresa=" + Uri.EscapeDataString(rutEmpresa.Trim()),
                                                           null, ct, TimeSpan.FromSeconds(60));
        if (!r.IsSuccessStatusCode) return vacia;
        using var doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync(ct));
        if (!doc.RootElement.TryGetProperty("data", out var datos) || datos.ValueKind != JsonValueKind.Array)
            return vacia;
        var lista = new List<string>();
        // Only non-empty string entries are kept, trimmed; numbers, objects and nulls in the array
        // are skipped.
        foreach (var s in datos.EnumerateArray())
            if (s.ValueKind == JsonValueKind.String && s.GetString() is { Length: > 0 } texto)
                lista.Add(texto.Trim());
        return lista;
    }

    /// <summary>Misma sucursal aunque el SII la describa con calle, comuna u horario.
    /// Coincide si un texto contiene al otro, o si ambos tienen el mismo número y comparten
    /// al menos una palabra de cuatro letras o más.</summary>
    public static bool MismaSucursal(string guardada, string delSii)
    {
        // Tokens replaces every character outside A–Z, the accented vowels, Ñ, digits and space
        // with a space, then keeps words of four or more characters with no digit. Lowercase
        // letters would be stripped too, so it expects uppercase text.
        string[] Tokens(string txt) { var limpio = System.Text.RegularExpressions.Regex.Replace(txt, @"[^A-ZÁÉÍÓÚÑ0-9 ]", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries); return limpio.Where(t => t.Length >= 4 && !t.Any(char.IsDigit)).ToArray(); }
        // Num returns the first run of digits only, or an empty string when there is none.
        static string Num(string t) => System.Text.RegularExpressions.Regex.Match(t, @"\d+").Value;
        var g = NormalizarSucursal(guardada);
        var s = NormalizarSucursal(delSii);
        // An empty name on either side never matches, even when both are empty.
        if (g.Length == 0 || s.Length == 0) return false;
        if (g == s) return true;
        // Containment in either direction matches: for texts normalized as "CENTRO" and "CENTRO AV
        // PRAT 123", the first is contained in the second.
        if (s.StartsWith(g) || s.Contains(g) || g.Contains(s)) return true;
        var tokens = Tokens(s);
        // For "LOCAL 45 PLAZA" against "AV PRINCIPAL 45 PLAZA", both numbers are "45". The SII
        // tokens are PRINCIPAL and PLAZA, and PLAZA appears in the saved name, so they match. With
        // no number in the SII text, this rule never matches.
        return Num(s).Length > 0 && Num(g) == Num(s) && tokens.Any(t => g.Contains(t));
    }

    public static async Task<EmisionFactura> ConsultarEmisionAsync(string emisionId, CancellationToken ct = default)
    {
        // A blank id throws before any request, since there is nothing to look up.
        if (string.IsNullOrWhiteSpace(emisionId))
            throw new InvalidOperationException("No hay una emisión SII pendiente.");

        // The id is escaped into the URL path, and polling gets a short 25-second limit.
        using var respuesta = await EnviarAsync(HttpMethod.Get, "dte/emision/" + Uri.EscapeDataString(emisionId), null, ct, TimeSpan.FromSeconds(25));
        var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
        if (!respuesta.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(cuerpo, "No se pudo consultar la emisión en el SII."));

        try
        {
            using var documento = JsonDocument.Parse(cuerpo);
            var datos = documento.RootElement.GetProperty("data");
            var estado = TextoDirecto(datos, "estado");
            var folio = TextoDirecto(datos, "folio");
            var monto = NumeroDirecto(datos, "monto");
            byte[]? archivo = null;
            var valorPdf = TextoDirecto(datos, "pdfBase64");
            // The PDF is optional. Invalid base64 becomes a user-facing InvalidOperationException
            // without the inner exception.
            if (!string.IsNullOrWhiteSpace(valorPdf))
            {
                try { archivo = Convert.FromBase64String(valorPdf); }
                catch (FormatException) { throw new InvalidOperationException("El SII entregó un PDF inválido."); }
            }
            RepresentacionDte? representacion = null;
            // A representation is read only when the bridge sends it as an object; otherwise it
            // stays null.
            if (datos.TryGetProperty("representacion", out var repEl)
                && repEl.ValueKind == JsonValueKind.Object)
                representacion = LeerRepresentacion(repEl);
            // ultimoError is passed through as is, while the SII notice is trimmed.
            return new EmisionFactura(estado, folio, monto, archivo,
                TextoDirecto(datos, "ultimoError"), representacion)
                   { AvisoSii = TextoDirecto(datos, "avisoSii").Trim() };
        }
        catch (JsonException ex)
        {
            throw new InvalidOperationException("El bridge devolvió una respuesta inválida.", ex);
        }
    }

    /// <summary>Busca en Mi SII la nota de crédito (61) que ya emitieron sobre una boleta.
    /// Devuelve null cuando el SII no la encuentra.</summary>
    public static async Task<EmisionFactura?> BuscarNotaDeBoletaAsync(string empresa,
        string folioBoleta, DateTime fechaBoleta, IEnumerable<string> excluir,
        CancellationToken ct = default)
    {
        // The exclusion values are materialized into an array so the sequence is enumerated once
        // for serialization.
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            empresa = empresa.Trim(),
            boleta  = folioBoleta.Trim(),
            fecha   = fechaBoleta.ToString("yyyy-MM-dd"),
            excluir = excluir.ToArray()
        });
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        // Searching Mi SII can be slow, so this call gets 3 minutes.
        using var respuesta = await EnviarAsync(HttpMethod.Post, "dte/nota-de-boleta", content, ct, TimeSpan.FromMinutes(3));
        var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
        // 404 = puente viejo que no tiene el endpoint:
        // mensaje directo para el usuario, no como “respuesta inválida”.
        if (respuesta.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException("El puente SII de este equipo todavía no sabe buscar la nota de una boleta: se actualiza solo al abrir Gescom (o desde Impuestos → Configuración SII).");
        // Any other non-success status throws with the bridge's message or the fallback text.
        if (!respuesta.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(cuerpo, "No se pudo buscar la nota de crédito en el SII."));
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(cuerpo);
            var data = doc.RootElement.GetProperty("data");
            // Anything but an explicit true for "encontrada", including a missing property, means
            // not found and returns null.
            if (!data.TryGetProperty("encontrada", out var e) || e.ValueKind != System.Text.Json.JsonValueKind.True)
                return null;
            byte[]? archivo = null;
            var valorPdf = TextoDirecto(data, "pdfBase64");
            if (!string.IsNullOrWhiteSpace(valorPdf))
            {
                try { archivo = Convert.FromBase64String(valorPdf); }
                catch (FormatException) { throw new InvalidOperationException("El SII entregó un PDF inválido."); }
            }
            RepresentacionDte? representNota = null;
            if (data.TryGetProperty("representacion", out var repNota)
                && repNota.ValueKind == System.Text.Json.JsonValueKind.Object)
                representNota = LeerRepresentacion(repNota);
            // The state is fixed as "emitida" and the error as empty, so the result has the same
            // shape as one from ConsultarEmisionAsync.
            return new EmisionFactura("emitida", TextoDirecto(data, "folio"),
                NumeroDirecto(data, "monto"), archivo, "", representNota);
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new InvalidOperationException("El bridge devolvió una respuesta inválida.", ex);
        }
    }

    /// <summary>Abre la Nota de Crédito o Débito sobre una factura original ya existente.</summary>
    public static async Task<NotaPreparada> AbrirNotaDesdeDocumentoAsync(string empresa, string folio,
        int tipoNota, CancellationToken ct = default)
    {
        // Only 56 and 61 are accepted, and the check runs before any request.
        if (tipoNota is not 56 and not 61) throw new InvalidOperationException("Tipo de nota SII inválido.");
        // The original document is always type 33, and "anularTodo" always requests the note for
        // the whole document.
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            empresa = empresa.Trim(),
            folio = folio.Trim(),
            tipoOriginal = 33,
            tipoNota,
            anularTodo = true
        });
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var respuesta = await EnviarAsync(HttpMethod.Post, "dte/nota-desde-documento", content, ct, TimeSpan.FromMinutes(2));
        var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
        if (!respuesta.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(cuerpo, "El SII no pudo abrir la factura original."));
        try
        {
            using var documento = System.Text.Json.JsonDocument.Parse(cuerpo);
            var data = documento.RootElement.GetProperty("data");
            var id = TextoDirecto(data, "emisionId");
            // Without an emisionId the note cannot be followed, so the call fails even on HTTP
            // success.
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("El bridge no devolvió el seguimiento de la nota.");
            // Folio and receptor are passed along as returned and may be empty.
            return new NotaPreparada(id, TextoDirecto(data, "folio"), TextoDirecto(data, "receptor"));
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new InvalidOperationException("El bridge devolvió una respuesta inválida.", ex);
        }
    }

    /// <summary>Abre la NOTA DE CRÉDITO sobre una BOLETA emitida. Un puente viejo que no
    /// tiene el endpoint responde 404 y se avisa de forma legible.</summary>
    public static async Task<NotaBoletaPreparada> AbrirNotaBoletaAsync(string empresa, string folioBoleta,
        int tipoBoleta, double monto, DateTime fechaBoleta, string motivo,
        string receptorRut, string ciudadEmisor, string sucursal, CancellationToken ct = default,
        bool autoFirmar = false)
    {
        // Any boleta type other than 41 is sent as 39, so 0 or 40 becomes 39. The amount is
        // rounded half to even, so 1990.5 is sent as 1990. The issuer city is uppercased
        // invariantly, and "cerrar" is always true.
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            empresa = empresa.Trim(),
            boleta  = folioBoleta.Trim(),
            tipoBoleta = tipoBoleta == 41 ? 41 : 39,   // 39 y 41 igual dan 61
            monto   = Math.Round(monto),
            fecha   = fechaBoleta.ToString("yyyy-MM-dd"),
            motivo,
            receptorRut = receptorRut.Trim(),
            ciudadEmisor = ciudadEmisor.Trim().ToUpperInvariant(),
            sucursal = sucursal.Trim(),
            cerrar = true,
            autoFirmar
        });
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        // Signing as well as closing gets 5 minutes instead of 3.
        var limite = TimeSpan.FromMinutes(autoFirmar ? 5 : 3);
        using var respuesta = await EnviarAsync(HttpMethod.Post, "dte/nota-boleta", content, ct, limite);
        var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
        // 404 = bridge viejo que todavía no sabe anular boletas:
        // mensaje legible en vez de “respuesta inválida”.
        if (respuesta.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new InvalidOperationException("El puente SII de este equipo todavía no sabe anular boletas: actualízalo en Impuestos → Configuración SII.");
        // Statuses other than 404 and success throw with the bridge's message or the fallback
        // text.
        if (!respuesta.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(cuerpo, "El SII no pudo abrir la nota de crédito de la boleta."));
        try
        {
            using var documento = System.Text.Json.JsonDocument.Parse(cuerpo);
            var data = documento.RootElement.GetProperty("data");
            var id = TextoDirecto(data, "emisionId");
            // The emisionId is required for the same reason as in AbrirNotaDesdeDocumentoAsync.
            if (string.IsNullOrWhiteSpace(id)) throw new InvalidOperationException("El bridge no devolvió el seguimiento de la nota.");
            // totalFormulario = total (neto+IVA) que describe la nota; cuadra=false avisa de una diferencia.
            double totalFormulario = data.TryGetProperty("totalFormulario", out var tot) && tot.ValueKind == System.Text.Json.JsonValueKind.Number ? tot.GetDouble() : 0;
            // Only an explicit false marks a mismatch, so a missing or non-boolean "cuadra" counts
            // as matching. A missing or non-numeric total reads as 0.
            bool cuadra = !data.TryGetProperty("cuadra", out var cu) || cu.ValueKind != System.Text.Json.JsonValueKind.False;
            // The company and missing-data flags are read with ValorBool, and the signature
            // information with LeerFirma.
            return new NotaBoletaPreparada(id, TextoDirecto(data, "receptor"),
                ValorBool(data, "receptorEsEmpresa"), ValorBool(data, "clienteSinDatos"),
                totalFormulario, cuadra, LeerFirma(data));
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new InvalidOperationException("El bridge devolvió una respuesta inválida.", ex);
        }
    }

    /// <summary>Obtiene del SII la representación estructurada de un documento emitido,
    /// buscado por empresa, folio y, si se indica, tipo de documento.</summary>
    public static async Task<RepresentacionDte?> ConsultarRepresentacionAsync(string empresa, string folio, int tipoDte,
        CancellationToken ct = default) => (await ObtenerDocumentoEmitidoAsync(empresa, folio, tipoDte, ct)).Representacion;

    /// <summary>
    /// Reads an issued document by company and folio. The representation and the PDF come from the
    /// same response, and ConsultarRepresentacionAsync returns only the representation.
    /// </summary>
    public static async Task<DocumentoEmitido> ObtenerDocumentoEmitidoAsync(string empresa, string folio, int tipoDte,
        CancellationToken ct = default)
    {
        // The folio is reduced to its digits, and a folio with no digits throws before any
        // request.
        var display = SoloDigitos(folio);
        if (display.Length == 0) throw new InvalidOperationException("Falta el N° de documento.");
        // tipoDte is added only when positive, so 0 leaves the type choice to the bridge;
        // invariant culture keeps the number free of separators.
        var url = "dte/representacion?empresa=" + Uri.EscapeDataString(empresa.Trim())
                + "&folio=" + Uri.EscapeDataString(display)
                + (tipoDte > 0 ? "&tipoDte=" + tipoDte.ToString(System.Globalization.CultureInfo.InvariantCulture) : "");
        using var respuesta = await EnviarAsync(HttpMethod.Get, url, null, ct, TimeSpan.FromMinutes(2));
        var cuerpo = await respuesta.Content.ReadAsStringAsync(ct);
        // A 404 whose body has no "message" key is read as a bridge that lacks this endpoint. A
        // 404 that carries a message falls through to the generic handling. The check is a plain
        // substring test, not a JSON parse.
        if (respuesta.StatusCode == HttpStatusCode.NotFound && !cuerpo.Contains("\"message\"", StringComparison.Ordinal))
            throw new InvalidOperationException("El puente SII de este equipo requiere reinicio para habilitar Notas de crédito y débito.");
        if (!respuesta.IsSuccessStatusCode)
            throw new InvalidOperationException(MensajeRespuesta(cuerpo, "No se pudo leer el documento en el SII."));
        try
        {
            using var documento = System.Text.Json.JsonDocument.Parse(cuerpo);
            var data = documento.RootElement.GetProperty("data");
            // A missing or non-object "documento" or "receptor" becomes a default JsonElement,
            // whose kind is Undefined, so the checks below yield empty strings.
            var documentoSii = data.TryGetProperty("documento", out var docEl)
                && docEl.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? docEl : default;
            var receptorSii = data.TryGetProperty("receptor", out var receptorEl)
                && receptorEl.ValueKind == System.Text.Json.JsonValueKind.Object
                    ? receptorEl : default;
            byte[]? archivo = null;
            var pdf = TextoDirecto(data, "pdfBase64");
            if (!string.IsNullOrWhiteSpace(pdf))
            {
                try { archivo = Convert.FromBase64String(pdf); }
                catch (FormatException) { throw new InvalidOperationException("El SII entregó un PDF inválido."); }
            }
            // Unlike the other methods, the representation is read from "data" itself and not from
            // a nested property.
            return new DocumentoEmitido(
                documentoSii.ValueKind == System.Text.Json.JsonValueKind.Object ? TextoDirecto(documentoSii, "tipo").Trim() : "",
                documentoSii.ValueKind == System.Text.Json.JsonValueKind.Object ? TextoDirecto(documentoSii, "folio").Trim() : "",
                receptorSii.ValueKind == System.Text.Json.JsonValueKind.Object ? TextoDirecto(receptorSii, "rut").Trim() : "",
                LeerRepresentacion(data), archivo);
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or KeyNotFoundException)
        {
            // KeyNotFoundException is caught too because JsonElement.GetProperty throws it when
            // "data" is missing.
            throw new InvalidOperationException("El bridge devolvió una respuesta inválida.", ex);
        }
    }
}
