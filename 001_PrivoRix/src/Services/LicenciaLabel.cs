/*
 * Keeps a per-machine license file next to the database: it checks a signed JSON file offline,
 * activates by sending a serial and customer data to a server, and later asks the server whether
 * the license was revoked or renewed. VerificarTexto is the single gate: it reads the {licencia,
 * firma} pair, checks the signature through Licencia.FirmaValida, then decodes the payload and
 * checks product, machine fingerprint and expiry. Activar and Revisar run every downloaded license
 * through VerificarTexto before writing RutaArchivo, so only content that passed is saved. Server
 * calls go through Llamar, with Ok and Texto reading replies and SinRed turning exceptions into
 * messages for the user.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using PrivoRix.Data;

namespace PrivoRix.Services;

public static class LicenciaLabel
{
    public const string Producto = "gescomlabel";
    public const string Tipo = "pc";

    /// <summary>
    /// The file lives in the same folder as Db.DbPath; the ! assumes that path has a directory
    /// part.
    /// </summary>
    public static string RutaArchivo =>
        Path.Combine(Path.GetDirectoryName(Db.DbPath)!, "gescomlabel.lic");

    /// <summary>
    /// Motivo is empty only when Valida is true; otherwise it holds a short reason code. Serial,
    /// Cliente and Rut are filled only for valid or expired licenses.
    /// </summary>
    public sealed record Estado(bool Valida, string Serial, string Cliente, string Rut, string Motivo,
        string Modalidad = "", DateTime? Vence = null)
    {
        public bool EsEvaluacion => Modalidad == "evaluacion" && Vence != null;
        /// <summary>
        /// No expiry gives int.MaxValue; past dates clamp to 0, so a license expiring three days
        /// from today gives 3, and today gives 0.
        /// </summary>
        public int DiasRestantes => Vence == null ? int.MaxValue : Math.Max(0, (Vence.Value.Date - DateTime.Today).Days);
    }

    /// <summary>
    /// A missing or unreadable file becomes null, which VerificarTexto reports as "sin-licencia".
    /// </summary>
    public static Estado Verificar() => VerificarTexto(File.Exists(RutaArchivo) ? LeerSeguro(RutaArchivo) : null, Licencia.Huella());

    private static string? LeerSeguro(string ruta) { try { return File.ReadAllText(ruta); } catch { return null; } }

    public static Estado VerificarTexto(string? archivo, string huellaDeEsteEquipo) =>
        VerificarTexto(archivo, huellaDeEsteEquipo, DateTime.Today);

    /// <summary>
    /// Checks run in a fixed order and the first failure decides the result. Any exception, such as
    /// bad JSON, a missing licencia or firma property or bad base64, ends as "ilegible".
    /// </summary>
    public static Estado VerificarTexto(string? archivo, string huellaDeEsteEquipo, DateTime hoy)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(archivo))
                return new Estado(false, "", "", "", "sin-licencia");

            var raiz = JsonSerializer.Deserialize<JsonElement>(archivo);
            var licencia = raiz.GetProperty("licencia").GetString() ?? "";
            var firma = Convert.FromBase64String(raiz.GetProperty("firma").GetString() ?? "");
            // The signature covers the licencia text exactly as stored, still in base64, so it is
            // checked before anything is decoded.
            if (!Licencia.FirmaValida(licencia, firma))
                return new Estado(false, "", "", "", "firma-invalida");

            var datos = JsonSerializer.Deserialize<JsonElement>(
                Encoding.UTF8.GetString(Convert.FromBase64String(licencia)));
            // Missing or non-string fields read as "", so the comparisons below never see null.
            string Dato(string n) => datos.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";

            // A constant pattern, so the product must match exactly, including case.
            if (Dato("producto") is not Producto)
                return new Estado(false, "", "", "", "otro-producto");
            // The fingerprint comparison ignores case.
            if (!string.Equals(Dato("huella"), huellaDeEsteEquipo, StringComparison.OrdinalIgnoreCase))
                return new Estado(false, "", "", "", "otro-equipo");

            // vence must be exactly yyyy-MM-dd; a missing or differently formatted value leaves
            // the license without expiry.
            DateTime? vence = DateTime.TryParseExact(Dato("vence"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var v2) ? v2 : null;
            // The comparison is strict, so a license is still valid on its expiry day and expires
            // the day after. Expired results keep their data so callers can show whose license
            // lapsed and when.
            if (vence != null && hoy.Date > vence.Value.Date)
                return new Estado(false, Dato("serial"), Dato("cliente"), Dato("rut"), "vencida", Dato("modalidad"), vence);

            return new Estado(true, Dato("serial"), Dato("cliente"), Dato("rut"), "", Dato("modalidad"), vence);
        }
        catch { return new Estado(false, "", "", "", "ilegible"); }
    }

    // ===================================================================
    // Servidor
    // ===================================================================

    private static async Task<JsonElement> Llamar(object cuerpo, int segundos = 15)
    {
        // A timeout surfaces as TaskCanceledException, which SinRed maps to its own message.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(segundos) };
        // An environment variable can replace the endpoint. The body is parsed whatever the HTTP
        // status; a non-JSON body throws JsonException.
        var r = await http.PostAsync(Environment.GetEnvironmentVariable("GESCOM_URL_LICENCIA_LABEL") ?? "https://pdv.example/puntodeventas/pdv_label_api.php",
            new StringContent(JsonSerializer.Serialize(cuerpo), Encoding.UTF8, "application/json"));
        return JsonSerializer.Deserialize<JsonElement>(await r.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Only a JSON object with ok set to the literal true counts; a string "true" or 1 does not.
    /// </summary>
    private static bool Ok(JsonElement j)
        => j.ValueKind == JsonValueKind.Object
           && j.TryGetProperty("ok", out var v) && v.ValueKind == JsonValueKind.True;

    private static string Texto(JsonElement j, string n)
        => j.ValueKind == JsonValueKind.Object
           && j.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

    /// <summary>
    /// When Red.Explicar returns its generic no-connection text, it is replaced with one that says
    /// activation needs internet only once.
    /// </summary>
    private static string SinRed(Exception ex) => ex switch
    {
        TaskCanceledException => "No se pudo llegar al servidor (tiempo agotado). Revisa tu conexión.",
        HttpRequestException h => Red.Explicar(h) is var e && e != "Sin conexión con el servidor."
            ? e : "Sin conexión a internet. La activación necesita internet una sola vez.",
        JsonException => "El servidor respondió algo que no se entiende. Intenta de nuevo en un momento.",
        _ => $"No se pudo completar: {ex.Message}"
    };

    public sealed record Politica(string Version, string Titulo, string Texto, string Url);

    // El aviso de privacidad sale del servidor, no de aquí. Si no se puede
    // traer, no se inventa uno.
    public static async Task<(Politica? Pol, string? Error)> LeerPolitica()
    {
        try
        {
            var j = await Llamar(new { accion = "politica" }, 12);
            if (!Ok(j))
            {
                var pe = Texto(j, "error");
                return (null, pe.Length > 0 ? pe : "El servidor no entregó el aviso de privacidad.");
            }
            var pol = new Politica(Texto(j, "version"), Texto(j, "titulo"), Texto(j, "texto"), Texto(j, "url"));
            return pol.Version.Length == 0 || pol.Texto.Trim().Length == 0
                ? (null, "El servidor no entregó el aviso de privacidad.") : (pol, null);
        }
        catch (Exception ex) { return (null, SinRed(ex)); }
    }

    // El serial lleva guiones y el cliente escribe en mayúsculas o espacios;
    // el servidor trabaja con el normalizado.
    public static string SerialLimpio(string serial)
    {
        // After uppercasing, everything but letters and digits is dropped, so spaces, dashes and
        // lowercase input are accepted. Anything that is not 24 characters starting with GLBL
        // returns "".
        var s = new string((serial ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (s.Length != 24 || !s.StartsWith("GLBL", StringComparison.Ordinal)) return "";
        // 24 characters regroup as 4+5+5+5+5, giving GLBL followed by four dashed groups of five.
        return $"{s[..4]}-{s[4..9]}-{s[9..14]}-{s[14..19]}-{s[19..24]}";
    }

    /// <summary>
    /// Returns null on success, otherwise a message. The local checks run before any network call,
    /// and only the first one that fails is reported.
    /// </summary>
    public static async Task<string?> Activar(string serial, string nombre, string rut,
        string correo, string telefono, bool acepta, string politicaVer)
    {
        var s = SerialLimpio(serial);
        if (s.Length == 0) return "Escribe el serial completo: GLBL y cuatro grupos de cinco letras o números.";
        if (nombre.Trim().Length < 3) return "Escribe tu nombre o la razón social.";
        if (!ClienteSii.RutValido(rut)) return "Ese RUT no es válido: revisa el número y el dígito verificador.";
        if (!CorreoValido(correo)) return "Escribe un correo válido: ahí queda el respaldo de tu compra.";
        if (!acepta) return "Para activar tienes que aceptar el aviso de privacidad.";

        try
        {
            // The same fingerprint goes into the request and into the verification below, so only
            // a license issued for this machine gets saved.
            var huella = Licencia.Huella();
            var j = await Llamar(new
            {
                accion = "activar",
                serial = s,
                huella,
                tipo = Tipo,
                nombre_equipo = Licencia.NombreEquipo(),
                sistema = Licencia.SistemaOperativo(),
                version = "1.0.3",
                datos = new
                {
                    cliente = nombre.Trim(), rut = rut.Trim(),
                    correo = correo.Trim(), telefono = telefono.Trim()
                },
                acepta_termino = true,
                termino_version = politicaVer
            });
            if (!Ok(j))
            {
                var e = Texto(j, "error");
                return e.Length > 0 ? e : "El servidor no aceptó la activación.";
            }
            // The file is rebuilt in the {licencia, firma} shape that VerificarTexto reads;
            // missing fields become "" and fail verification.
            var arch = JsonSerializer.Serialize(new
            {
                licencia = Texto(j, "licencia"),
                firma = Texto(j, "firma")
            });
            // Se verifica ANTES de guardar: una licencia rara no debe quedar
            // escrita ni aunque luego se borre.
            var v = VerificarTexto(arch, huella);
            if (!v.Valida) return "La licencia recibida no pasó la verificación (" + v.Motivo + "). Intenta de nuevo.";
            File.WriteAllText(RutaArchivo, arch);
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("GescomLabel: activar", ex); return SinRed(ex); }
    }

    // Validador simple de correo: el servidor revalida.
    public static bool CorreoValido(string correo)
    {
        var c = (correo ?? "").Trim();
        var arroba = c.IndexOf('@');
        var punto = c.LastIndexOf('.');
        var largo = c.Length;
        return largo >= 6 && largo <= 120 && arroba > 0 && arroba == c.LastIndexOf('@') &&
               punto > arroba + 1 && punto < c.Length - 2 && !c.Contains(' ');
    }

    public enum Revision { SinCambios, Renovada, Perdida, Vencida }

    /// <summary>
    /// Never throws: network errors, failed replies and unknown states all give SinCambios and
    /// leave the local file alone. Only revocada or liberado deletes it.
    /// </summary>
    public static async Task<Revision> Revisar()
    {
        try
        {
            var actual = Verificar();
            // Only valid or expired licenses carry a serial, so with no serial there is nothing to
            // ask the server.
            if (actual.Serial.Length == 0) return Revision.SinCambios;
            var huella = Licencia.Huella();

            var j = await Llamar(new { accion = "estado", serial = actual.Serial, huella, version = "1.0.3" }, 10);
            if (!Ok(j)) return Revision.SinCambios;   // sin respuesta válida: lo que hay sigue valiendo

            var estado = Texto(j, "estado");
            if (estado is "revocada" or "liberado")
            {
                try { File.Delete(RutaArchivo); } catch { }
                return Revision.Perdida;
            }
            // The file is not touched here; its own vence still decides whether it is valid
            // locally.
            if (estado == "vencida") return Revision.Vencida;
            if (estado != "activa") return Revision.SinCambios;

            // The download is skipped when the server's expiry and modality match the local ones
            // and the local license is valid. An empty modality from the server counts as a match,
            // and a local license without expiry compares as "".
            if (Texto(j, "vence") == (actual.Vence?.ToString("yyyy-MM-dd") ?? "")
                && (Texto(j, "modalidad").Length == 0 || Texto(j, "modalidad") == actual.Modalidad)
                && actual.Valida)
                return Revision.SinCambios;

            // Hay algo nuevo (o la licencia local ya no vale y el servidor la
            // da por activa): se baja y se verifica antes de usar.
            var j2 = await Llamar(new { accion = "licencia", serial = actual.Serial, huella, version = "1.0.3" }, 12);
            if (!Ok(j2)) return Revision.SinCambios;
            var arch = JsonSerializer.Serialize(new
            {
                licencia = Texto(j2, "licencia"),
                firma = Texto(j2, "firma")
            });
            // A download that fails verification is thrown away and the old file stays in place.
            if (!VerificarTexto(arch, huella).Valida) return Revision.SinCambios;

            File.WriteAllText(RutaArchivo, arch);
            return Revision.Renovada;
        }
        catch { return Revision.SinCambios; }
    }
}
