using System.Text;
using System.Text.Json;

namespace PrivoRix.Services;

/// <summary>
/// Lee <c>preconfiguracion.json</c> (si existe, junto a la base de datos) y
/// aplica sus partes al primer arranque: activa la licencia y encarga la
/// conexión a la nube, que <see cref="NubePendiente"/> lleva en segundo plano.
/// </summary>
public static class Preconfiguracion
{
    /// <summary>
    /// Empty strings, not null, mark a missing value: every string field comes from S, which turns
    /// an absent or non-string key into an empty string.
    /// </summary>
    public sealed record Datos(string LicenciaCodigo, string LicenciaSerial,
                               string EmpresaNube, bool InstalarPuenteSii);

    public static string Ruta => Path.Combine(
        Path.GetDirectoryName(Data.Db.DbPath), "preconfiguracion.json");

    public static Datos? Leer()
    {
        try
        {
            if (!File.Exists(Ruta)) return null;
            var j = JsonSerializer.Deserialize<JsonElement>(File.ReadAllText(Ruta));
            // A key holding a number, boolean or null reads as empty, so only JSON strings count
            // as values.
            string S(string k) => j.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String
                                  ? e.GetString() ?? "" : "";
            // El código de instalación tiene prioridad sobre la clave de empresa.
            string nube = S("codigo_instalacion").Length > 0 ? S("codigo_instalacion")
                          : S("empresa_nube");
            // Only a literal JSON true requests the bridge; the string "true" or the number 1
            // leaves it off.
            var d = new Datos(
                S("licencia_codigo"), S("licencia_serial"), nube,
                j.TryGetProperty("instalar_puente_sii", out var p) && p.ValueKind == JsonValueKind.True);
            // A file that asks for nothing is treated as absent, so AplicarAsync then returns null
            // and leaves the file where it is.
            return d.LicenciaCodigo.Length == 0 && d.EmpresaNube.Length == 0 && !d.InstalarPuenteSii
                ? null : d;
        }
        catch (Exception ex) { Bitacora.Escribir("Preconfiguracion.Leer", ex); return null; }
    }

    /// <summary>Aplica lo pedido. Devuelve el mensaje de fallo de la licencia
    /// (en ese caso no se sigue y el archivo se conserva), o null si todo fue
    /// bien.</summary>
    public static async Task<string?> AplicarAsync(Action<string>? avance = null)
    {
        var d = Leer();
        if (d == null) return null;

        // An already valid licence is left alone and the file's code is ignored; activation runs
        // only when the licence is not valid and a code was given.
        if (!Licencia.Verificar().Valida && d.LicenciaCodigo.Length > 0)
        {
            avance?.Invoke("Activando la licencia de Torrenex en este equipo…");
            var error = await Licencia.Activar(d.LicenciaCodigo, d.LicenciaSerial);
            // Returning before the cloud hand-off and the delete keeps the file, so the next start
            // can try activation again.
            if (error != null) return "No se pudo activar la licencia: " + error;
        }

        // The cloud connection is handed off rather than awaited, so a slow or failing connection
        // never blocks the licence step or the deletion of the file.
        NubePendiente.Encargar(d.EmpresaNube, d.InstalarPuenteSii);
        // A failed delete is only logged; the file then stays and is read again on the next start.
        try { File.Delete(Ruta); } catch (Exception ex) { Bitacora.Escribir("Preconfiguracion.Borrar", ex); }
        return null;
    }

    /// <summary>Conecta este equipo a la nube de la empresa si aún no lo está:
    /// si la nube ya quedó sembrada al enrolar, el equipo parte al día; si la
    /// empresa no tenía datos, prepara la primera carga; si este equipo no
    /// tiene nada local, recibe los datos de la nube. Devuelve el mensaje de
    /// error, o null.</summary>
    public static async Task<string?> ConectarEmpresaAsync(string empresaNube,
        bool instalarPuenteSii, Action<string>? avance = null)
    {
        // Enrolment happens only when this machine is not connected yet and a company key was
        // given.
        if (!NubeService.Conectada && empresaNube.Length > 0)
        {
            avance?.Invoke("Conectando este equipo a la nube de la empresa…");
            var (existente, _, e) = await Task.Run(() =>
                NubeService.Enrolar(empresaNube, Plataforma.NombreEquipo()));
            if (e != null) return "La licencia quedó activa, pero no se pudo conectar a la nube: " + e;

            var lo = NubeService.LoQueTieneEsteEquipo();
            // The order of these checks matters: a cloud already seeded during enrolment wins even
            // over an existing company or local data.
            if (NubeService.SembradaAlEnrolar)
            {
                avance?.Invoke("La nube ya tiene los datos de esta empresa: este equipo parte al día.");
            }
            else if (!existente)
            {
                await Task.Run(() => NubeService.PrepararPrimeraCarga());
            }
            else if (!lo.HayAlgo)
            {
                avance?.Invoke("Recibiendo los datos de la empresa…");
                var err = await Task.Run(() => NubeService.Adoptar(false));
                if (err != null) return "El equipo se conectó a la nube, pero no pudo recibir los datos: " + err;
                // A failed first download is only logged, because the data was already adopted and
                // the machine counts as connected.
                var r = await Task.Run(NubeService.Sincronizar);
                if (r.Error != null) Bitacora.Escribir("Preparar equipo: primera bajada: " + r.Error, null);
            }
            else
            {
                await Task.Run(() => NubeService.PrepararPrimeraCarga());
            }
            // Start only if enrolment actually left the machine connected.
            if (NubeService.Conectada) NubeService.Arrancar(5);
        }
        // El puente se marca siempre que se pidió, hubiera ya nube conectada
        // o no.
        if (instalarPuenteSii) Prefs.SetTexto("sii_puente_auto", "1");
        return null;
    }

    /// <summary>Si se pidió instalar el puente SII y aún no hay una
    /// distribución completa, lo instala. El indicador se borra cuando el
    /// puente queda disponible; si falla, queda para un próximo intento.</summary>
    public static async Task InstalarPuenteSiFaltaAsync()
    {
        // The marker is kept on other platforms, so the same preferences moved to Windows would
        // still trigger the install.
        if (!OperatingSystem.IsWindows() || Prefs.GetTexto("sii_puente_auto", "") != "1") return;
        if (SiiBridge.CandidatasRaiz().Any(SiiBridge.EsDistribucionCompleta))
        {
            Prefs.Borrar("sii_puente_auto");
            return;
        }
        var inicio = await SiiBridge.InstalarAsync();
        // The install result alone is not trusted; a complete distribution found on disk
        // afterwards also clears the marker.
        if (inicio.Disponible || SiiBridge.CandidatasRaiz().Any(SiiBridge.EsDistribucionCompleta))
        {
            Prefs.Borrar("sii_puente_auto");
        }
        else
        {
            Bitacora.Escribir("Puente SII automático: " + inicio.Mensaje, null);
        }
    }
}
