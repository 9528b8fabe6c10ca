using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace PrivoRix.Services;

/// <summary>
/// Puente al SII: los datos de la emisión de facturas y notas, y la lectura de las respuestas
/// del puente que usan las demás partes.
/// </summary>
public static partial class SiiBridge
{
    /// <summary>Factura cargada en Mi SII, todavía sin emitir. <c>Sucursal</c> es la que quedó de
    /// verdad en el formulario; <c>SucursalNoEncontrada</c> avisa que el SII no tenía la pedida.</summary>
    public sealed record FacturaPreparada(string EmisionId, string Receptor, int Lineas, string Sucursal,
        bool SucursalNoEncontrada, FirmaAutomatica? Firma);

    /// <summary>Nota de crédito o débito abierta sobre un documento ya emitido.</summary>
    public sealed record NotaPreparada(string EmisionId, string FolioOriginal, string Receptor);

    /// <summary>Nota de crédito abierta sobre una boleta. <c>Cuadra</c> = el total del formulario
    /// coincide con la boleta.</summary>
    public sealed partial record NotaBoletaPreparada(string EmisionId, string Receptor, bool ReceptorEsEmpresa,
        bool ClienteSinDatos, double TotalFormulario, bool Cuadra, FirmaAutomatica Firma)
    {
        private FirmaAutomatica aons = Firma;
    }

    /// <summary>Lo que el puente logró al firmar solo: <c>Captcha</c> = el SII pidió a la persona.</summary>
    public sealed record FirmaAutomatica(bool Firmada, bool Captcha, string Mensaje);

    /// <summary>Estado de una emisión en curso: esperando, emitida (con folio y PDF), cerrada,
    /// vencida, cancelada o registrada.</summary>
    public sealed record EmisionFactura(string Estado, string Folio, double Monto, byte[]? Pdf,
        string Mensaje, RepresentacionDte? Representacion)
    {
        /// <summary>Lo que el SII objetó del borrador, para que la persona lo corrija.</summary>
        public string AvisoSii { get; init; } = "";
    }

    /// <summary>Representación de un documento emitido: fecha, montos y folios que referencia.</summary>
    public sealed record RepresentacionDte(string Fecha, double Neto, double Iva, double Exento, double Total,
        IReadOnlyList<string> FoliosReferencia)
    {
        /// <summary>La fecha del documento como AAAA-MM-DD.</summary>
        public string FechaIso => FechaIsoDe(Fecha);

        /// <summary>Si el documento referencia ese folio (sin contar ceros a la izquierda).</summary>
        public bool Referencia(string folio)
        {
            var buscado = SoloDigitos(folio).TrimStart('0');
            return buscado.Length > 0
                && FoliosReferencia.Any(f => SoloDigitos(f).TrimStart('0') == buscado);
        }
    }

    public sealed partial record Estado
    {
        /// <summary>Versión ya instalada que espera reemplazar al puente abierto; vacía si no hay.</summary>
        public string Reemplazo { get; init; } = "";
    }

    public sealed partial record DocumentoRecibido
    {
        /// <summary>Un documento de la lista de recibidos del puente; la fecha queda AAAA-MM-DD.</summary>
        public static DocumentoRecibido DesdeJson(JsonElement e) => new(
            TextoDirecto(e, "codigo"), TextoDirecto(e, "rutEmisor"), TextoDirecto(e, "razonSocial"),
            TextoDirecto(e, "tipo"), TextoDirecto(e, "folio"), FechaIsoDe(TextoDirecto(e, "fecha")),
            MontoChileno(e, "monto"));
    }

    public sealed partial record RecibidoSii
    {
        /// <summary>El detalle de un recibido según la respuesta del puente; null si no trae datos.</summary>
        public static RecibidoSii? DesdeJsonTexto(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (!doc.RootElement.TryGetProperty("data", out var d) || d.ValueKind != JsonValueKind.Object)
                    return null;
                var detalle = new List<LineaRecibida>();
                if (d.TryGetProperty("detalle", out var lineas) && lineas.ValueKind == JsonValueKind.Array)
                    foreach (var l in lineas.EnumerateArray())
                        detalle.Add(new LineaRecibida(TextoDirecto(l, "codigo"), TextoDirecto(l, "descripcion"),
                            TextoDirecto(l, "cantidad"), TextoDirecto(l, "precio"), TextoDirecto(l, "valor")));
                var referencias = new List<(string Tipo, string Folio, string Fecha, string Motivo)>();
                if (d.TryGetProperty("referencias", out var refs) && refs.ValueKind == JsonValueKind.Array)
                    foreach (var r in refs.EnumerateArray())
                        referencias.Add((TextoDirecto(r, "tipo"), TextoDirecto(r, "folio"),
                            FechaIsoDe(TextoDirecto(r, "fecha")), TextoDirecto(r, "motivo")));
                return new RecibidoSii(TextoDirecto(d, "codigo"), TextoDirecto(d, "razonSocialEmisor"),
                    TextoDirecto(d, "giroEmisor"), MontoChileno(d, "neto"), MontoChileno(d, "exento"),
                    MontoChileno(d, "iva"), MontoChileno(d, "total"), detalle, referencias);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException("El puente devolvió una respuesta inválida.", ex);
            }
        }
    }

    /// <summary>Versión del puente que respondió la última consulta de estado.</summary>
    private static string? VersionPuente { get; set; }

    /// <summary>Sucursal en mayúsculas, sin signos y con un solo espacio entre palabras.</summary>
    private static string NormalizarSucursal(string t)
        => NormalizarTexto(new string((t ?? "").Select(c => char.IsLetterOrDigit(c) ? c : ' ').ToArray()));

    /// <summary>true solo si la propiedad es un true de JSON.</summary>
    private static bool ValorBool(JsonElement e, string propiedad)
        => e.TryGetProperty(propiedad, out var v) && v.ValueKind == JsonValueKind.True;

    /// <summary>Busca la propiedad a cualquier profundidad, la menos profunda primero; null si no está.</summary>
    private static JsonElement? Buscar(JsonElement raiz, string propiedad)
    {
        var cola = new Queue<JsonElement>();
        cola.Enqueue(raiz);
        while (cola.Count > 0)
        {
            var e = cola.Dequeue();
            if (e.ValueKind == JsonValueKind.Object)
            {
                if (e.TryGetProperty(propiedad, out var v)) return v;
                foreach (var p in e.EnumerateObject()) cola.Enqueue(p.Value);
            }
            else if (e.ValueKind == JsonValueKind.Array)
                foreach (var x in e.EnumerateArray()) cola.Enqueue(x);
        }
        return null;
    }

    /// <summary>Retira el puente viejo que sigue abierto: solo si en la vuelta anterior ya era esa
    /// misma versión y pasaron 3 minutos, y solo si el puente acepta irse (lo rehúsa mientras
    /// trabaja). Después se enciende el nuevo.</summary>
    private static async Task RetirarPuenteViejoAsync(string vieja, DateTime destello)
    {
        var actual = (VersionPuente ?? "").Length == 0 ? "-" : VersionPuente!;
        // Ya es otro puente (se reinició o cambió): la marca vuelve a empezar con él.
        if (actual != vieja || destello == DateTime.MinValue)
        {
            Prefs.SetTexto("sii_puente_version_cerrada", actual);
            Prefs.SetTexto("sii_puente_version_cerrada_en", DateTime.UtcNow.ToString("o"));
            return;
        }
        if (DateTime.UtcNow - destello < TimeSpan.FromMinutes(3) || await PuenteOcupadoAsync()) return;
        var cuerpo = JsonSerializer.Serialize(new { version = vieja });
        using (var r = await EnviarAsync(HttpMethod.Post, "retirar",
                   new StringContent(cuerpo, Encoding.UTF8, "application/json"), CancellationToken.None, TimeSpan.FromSeconds(10)))
        {
            if (!r.IsSuccessStatusCode) return;
        }
        Prefs.Borrar("sii_puente_version_cerrada");
        Prefs.Borrar("sii_puente_version_cerrada_en");
        Bitacora.Escribir("Puente SII: se cerró el puente " + vieja + " que seguía abierto; se enciende el nuevo.", null);
        await AsegurarInicioAsync();
    }
}
