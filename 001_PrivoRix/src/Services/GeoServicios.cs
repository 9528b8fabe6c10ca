namespace PrivoRix.Services;

using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>
/// Búsqueda geo de leads y geocodificación (Mapa Comercial).
/// Llamadas HTTP a Overpass + Nominatim, tolerantes a cualquier fallo.
/// </summary>
public static class GeoServicios
{
    // OSM exige un User-Agent identificable; un cliente estático reutilizable.
    private static readonly HttpClient Http = CrearHttp();

    private static HttpClient CrearHttp()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(50) };
        // OSM services require an identifying User-Agent. One shared client is kept so connections
        // are reused.
        c.DefaultRequestHeaders.UserAgent.ParseAdd(
            $"PrivoRix/{Licencia.VersionApp()} (+https://soporte.example)");
        c.DefaultRequestHeaders.AcceptLanguage.ParseAdd("es");
        return c;
    }

    /// <summary>
    /// Invariant culture keeps '.' as the decimal point in URLs and queries even under a Spanish
    /// locale. Up to six decimals are kept, about 0.1 m.
    /// </summary>
    private static string F(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

    // ─── 1. NORMALIZACIÓN DE LA BÚSQUEDA → ETIQUETAS OSM ───
    // La búsqueda la da el usuario como texto y la normalizamos a etiquetas
    // OSM. Si reconocemos la categoría, consultamos por etiqueta exacta.
    // Además se busca por nombre. Mapa de rubros reconocidos.
    private static readonly (Regex Re, string[] Tags)[] MapaRubros =
    {
        (new Regex("ferret|hardware"),                    new[] { "shop=hardware", "shop=doityourself", "shop=trade" }),
        (new Regex("constr|obra|materi"),                 new[] { "shop=doityourself", "shop=trade", "craft=carpenter", "craft=builder", "craft=electrician", "craft=plumber" }),
        (new Regex("pintur|paint"),                       new[] { "shop=paint" }),
        (new Regex("super|super\\s*merc"),                new[] { "shop=supermarket" }),
        (new Regex("minimar|almac[eé]n|kiosko|kiosco"),   new[] { "shop=convenience", "shop=kiosk" }),
        (new Regex("farmac|pharm"),                       new[] { "amenity=pharmacy" }),
        (new Regex("restau|restaurant"),                  new[] { "amenity=restaurant", "amenity=fast_food" }),
        (new Regex("caf[eé]|coffee"),                     new[] { "amenity=cafe" }),
        (new Regex("bar\\b|pub\\b"),                      new[] { "amenity=bar", "amenity=pub" }),
        (new Regex("hotel|motel|hostal|hosp[eé]daj"),     new[] { "tourism=hotel", "tourism=motel", "tourism=guest_house", "tourism=hostel" }),
        (new Regex("taller|mec[aá]n|automot"),            new[] { "shop=car_repair", "craft=car", "shop=tyres" }),
        (new Regex("panader|bakery"),                     new[] { "shop=bakery" }),
        (new Regex("carnicer|butcher"),                   new[] { "shop=butcher" }),
        (new Regex("botiller|botill|licor|alcohol"),      new[] { "shop=alcohol" }),
        (new Regex("peluqu|barber|hair"),                 new[] { "shop=hairdresser", "shop=beauty" }),
        (new Regex("[oó]ptica|optic"),                    new[] { "shop=optician" }),
        (new Regex("librer|books|paper"),                 new[] { "shop=books", "shop=stationery" }),
        (new Regex("veterinar|vet\\b"),                   new[] { "amenity=veterinary", "shop=pet" }),
        (new Regex("dentist|odontolog"),                  new[] { "amenity=dentist" }),
        (new Regex("hospit|clinica|cl[ií]nica"),          new[] { "amenity=hospital", "amenity=clinic", "amenity=doctors" }),
        (new Regex("escuela|colegio|school"),             new[] { "amenity=school", "amenity=kindergarten" }),
        (new Regex("banco|bank"),                         new[] { "amenity=bank", "amenity=atm" }),
        (new Regex("iglesia|church|parroquia"),           new[] { "amenity=place_of_worship" }),
        (new Regex("gym|gimnas|fitness"),                 new[] { "leisure=fitness_centre", "leisure=sports_centre" }),
        (new Regex("bencin|gasolin|combustib|estaci[oó]n de servic|fuel"), new[] { "amenity=fuel" }),
        (new Regex("ropa|boutique|clothes"),              new[] { "shop=clothes", "shop=fashion" }),
        (new Regex("zapater|shoes"),                      new[] { "shop=shoes" }),
        (new Regex("juguet|toy"),                         new[] { "shop=toys" }),
        (new Regex("frutera|verdul|frut|greengr"),        new[] { "shop=greengrocer" }),
        (new Regex("pescader|fish"),                      new[] { "shop=seafood" }),
        (new Regex("cellular|celular|tel[eé]fon|phone"),  new[] { "shop=mobile_phone", "shop=electronics" }),
        (new Regex("comput|inform[aá]tic|electr[oó]nic"), new[] { "shop=computer", "shop=electronics" }),
        (new Regex("muebl|furniture"),                    new[] { "shop=furniture" }),
        (new Regex("deport|sport"),                       new[] { "shop=sports" }),
        (new Regex("floreria|florist|flor"),              new[] { "shop=florist" }),
        (new Regex("carniceria|meat"),                    new[] { "shop=butcher" }),
    };

    /// <summary>Devuelve las etiquetas OSM (k=v) que corresponden a la búsqueda
    /// <paramref name="q"/>. Lista vacía si no se reconoce categoría.</summary>
    public static List<string> EtiquetasPara(string q)
    {
        // Several categories can match the same text; for example "construcción" and "ferretería"
        // both add shop=doityourself. Distinct keeps each tag once. Empty text matches no
        // category.
        return MapaRubros
            .Where(r => r.Re.IsMatch(q.ToLowerInvariant()))
            .SelectMany(r => r.Tags)
            .Distinct()
            .ToList();
    }

    /// <summary>Expande las cajas chicas antes de consultar: diagonal menor a
    /// 0.05° se amplía ×2.5; menor a 0.15° se amplía ×1. El resto pasa intacto.</summary>
    public static GeoCaja ExpandirSiChica(GeoCaja b)
    {
        if (b.Diagonal < 0.05) return b.Ampliar(2.5);
        if (b.Diagonal < 0.15) return b.Ampliar(1.0);
        return b;
    }

    /// <summary>Si la caja es enorme (diagonal mayor a 3°), la restringe a una
    /// ventana de ±1° alrededor del centro indicado y marca <c>Ventana=true</c>.
    /// Las demás cajas pasan intactas.</summary>
    public static (GeoCaja Caja, bool Ventana) RestringirSiEnorme(GeoCaja b, GeoPunto centro)
    {
        // At or below 3° the box is left as is. Above it, a 2°×2° window around the given center
        // replaces the box, whatever the original bounds were.
        if (b.Diagonal <= 3.0) return (b, false);
        return (new GeoCaja(
            centro.Lat - 1.0, centro.Lng - 1.0,
            centro.Lat + 1.0, centro.Lng + 1.0), true);
    }

    /// <summary>
    /// Construye la consulta Overpass. Comportamiento según tamaño:
    ///   · Caja de hasta 1.2° de diagonal: etiquetas de categoría (node/way/relation)
    ///     + búsqueda por nombre, marca, operador y descripción; timeout 25s.
    ///   · Caja mayor a 1.2°: sólo las etiquetas de categoría (node/way); si no se
    ///     reconoce categoría, búsqueda sólo por name; timeout 40s.
    /// </summary>
    public static string ConsultaOverpass(string q, GeoCaja caja)
    {
        var b = $"{F(caja.Sur)},{F(caja.Oeste)},{F(caja.Norte)},{F(caja.Este)}";
        // The 1.2° diagonal threshold must match the one in Overpass so that the client timeout
        // follows the same size class as the query.
        var amplia = caja.Diagonal > 1.2;
        var tags = EtiquetasPara(q);

        // Escapamos comillas y barras invertidas de la búsqueda antes de
        // insertarla en las regex name~"…".
        var rx = Regex.Replace(q, "[\"\\\\]", m => "\\" + m.Value);

        var sb = new StringBuilder();
        // Búsquedas que reconocemos como CATEGORÍA: relation sólo en cajas no amplias.
        foreach (var t in tags)
        {
            // Every entry in MapaRubros is written as "key=value" with a single '='. kv[1] relies
            // on that.
            var kv = t.Split('=');
            sb.Append($"node[\"{kv[0]}\"=\"{kv[1]}\"]({b});");
            sb.Append($"way[\"{kv[0]}\"=\"{kv[1]}\"]({b});");
            // Relations are skipped in wide boxes because they are costly for the server; nodes
            // and ways are still queried.
            if (!amplia) sb.Append($"relation[\"{kv[0]}\"=\"{kv[1]}\"]({b});");
        }
        // Caja de tamaño razonable → sumamos name~ + brand~ + operator~ + description~ OR'eados.
        if (!amplia)
        {
            foreach (var tag in new[] { "name", "name:es", "alt_name", "brand", "operator", "description", "official_name" })
            {
                sb.Append($"node[\"{tag}\"~\"{rx}\",i]({b});");
                sb.Append($"way[\"{tag}\"~\"{rx}\",i]({b});");
            }
        }
        else if (tags.Count == 0)
        {
            // Caja grande y categoría desconocida: name~ directo.
            sb.Append($"node[\"name\"~\"{rx}\",i]({b});");
            sb.Append($"way[\"name\"~\"{rx}\",i]({b});");
        }
        // The [timeout:N] value is the server-side limit. The client waits a few seconds longer
        // than this (45 vs 40 and 30 vs 25 in Overpass) before giving up on an endpoint. "out
        // center 300" caps the answer at 300 elements.
        return $"[out:json][timeout:{(amplia ? 40 : 25)}];({sb});out center 300;";
    }

    // ─── 2. OVERPASS (datos enriquecidos) ───
    public record ResultadoFuente(List<LeadGeo> Items, string? Error, string? Servidor = null);

    public static async Task<ResultadoFuente> Overpass(string q, GeoCaja caja)
    {
        var cuerpo = ConsultaOverpass(q, caja);
        // 45s en cajas amplias, 30s en las demás.
        var espera = TimeSpan.FromSeconds(caja.Diagonal > 1.2 ? 45 : 30);
        var errores = new List<string>();

        foreach (var ep in new[] {
            "https://overpass-api.de/api/interpreter",
            "https://overpass.kumi.systems/api/interpreter",
        })
        {
            try
            {
                // Each endpoint gets its own wait budget; a slow first mirror does not use up the
                // second one's time.
                using var cts = new CancellationTokenSource(espera);
                // The first endpoint that answers successfully wins. A failure on one endpoint,
                // whether timeout, non-2xx status or bad JSON, is recorded and the next one is
                // tried.
                using var resp = await Http.PostAsync(ep,
                    new StringContent(cuerpo, Encoding.UTF8, "text/plain"), cts.Token);
                // A non-success status is turned into an exception so it is handled the same way
                // as a network error.
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
                var json = await resp.Content.ReadAsStringAsync(cts.Token);
                return new ResultadoFuente(LeerOverpass(json), null, ep);
            }
            catch (Exception ex) { errores.Add($"{ep}: {ex.Message}"); }
        }
        // The message lists each endpoint's error so the caller can report why nothing was found.
        return new ResultadoFuente(new List<LeadGeo>(), "all-endpoints-failed: " + string.Join(" | ", errores));
    }

    public static List<LeadGeo> LeerOverpass(string json)
    {
        var r = new List<LeadGeo>();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("elements", out var els)) return r;
        foreach (var e in els.EnumerateArray())
        {
            // Nodes carry lat/lon directly, while ways and relations only carry them under
            // "center" because the query ends with "out center". A zero means the value was
            // missing, so center fills it in.
            double lat = Num(e, "lat"), lng = Num(e, "lon");
            if (e.TryGetProperty("center", out var center))
            {
                if (lat == 0) lat = Num(center, "lat");
                if (lng == 0) lng = Num(center, "lon");
            }
            // Elements with no usable position are dropped. Num returns 0 when a value is missing,
            // so a real coordinate of exactly 0 is dropped as well.
            if (lat == 0 || lng == 0) continue;

            JsonElement tg = e.TryGetProperty("tags", out var t) ? t : default;
            // A missing "tags" object leaves tg at default, which is Undefined and not an Object.
            // T then returns "" for every key.
            string T(string k) => tg.ValueKind == JsonValueKind.Object && tg.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";
            string Pick(string[] ks) => ks.Select(T).FirstOrDefault(s => s.Length > 0) ?? "";

            r.Add(new LeadGeo
            {
                Lat = lat, Lng = lng,
                Nombre = (Pick(new[] { "name", "name:es", "brand", "operator" }) is { Length: > 0 } nm) ? nm : "Sin nombre",
                Direccion = string.Join(" ", new[] { T("addr:street"), T("addr:housenumber"), T("addr:city") }.Where(s => s.Length > 0)),
                Telefono = Pick(new[] { "phone", "contact:phone" }),
                Email = Pick(new[] { "email", "contact:email" }),
                Website = Pick(new[] { "website", "contact:website" }),
                Categoria = Pick(new[] { "shop", "amenity", "tourism", "craft", "leisure" }),
                Fuente = "overpass",
            });
        }
        return r;
    }

    private static double Num(JsonElement e, string k)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(k, out var v)) return 0;
        // Overpass sends numbers, while Nominatim sends lat/lon as strings. Both are read here,
        // using invariant culture so that '.' is the decimal separator.
        return v.ValueKind == JsonValueKind.Number ? v.GetDouble() : double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    // ─── 3. NOMINATIM (complemento con nombre y dirección) ───
    public static async Task<ResultadoFuente> NominatimArea(string q, GeoCaja caja)
    {
        // Nominatim's viewbox takes longitude,latitude pairs, so this is west,north then
        // east,south. The Overpass bbox uses south,west,north,east instead; swapping the two
        // orders silently searches the wrong area.
        var vb = $"{F(caja.Oeste)},{F(caja.Norte)},{F(caja.Este)},{F(caja.Sur)}";
        var url = "https://nominatim.openstreetmap.org/search?q=" + Uri.EscapeDataString(q)
                + "&format=json&bounded=1&viewbox=" + vb
                + "&limit=50&addressdetails=1&namedetails=1&extratags=1&countrycodes=cl";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var json = await Http.GetStringAsync(url, cts.Token);
            return new ResultadoFuente(LeerNominatim(json), null);
        }
        catch (Exception ex) { return new ResultadoFuente(new List<LeadGeo>(), ex.Message); }
    }

    public static List<LeadGeo> LeerNominatim(string json)
    {
        var r = new List<LeadGeo>();
        using var doc = JsonDocument.Parse(json);
        // Anything but a JSON array, such as an error object, yields an empty list.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return r;
        string S(JsonElement t, string k) =>
            t.ValueKind == JsonValueKind.Object && t.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : "";
        foreach (var h in doc.RootElement.EnumerateArray())
        {
            double lat = Num(h, "lat"), lng = Num(h, "lon");
            if (lat == 0 || lng == 0) continue;
            var addr = h.TryGetProperty("address", out var a) ? a : default;
            var ext = h.TryGetProperty("extratags", out var ex) ? ex : default;
            var nd = h.TryGetProperty("namedetails", out var nd_x) ? nd_x : default;
            var displayName = S(nd, "name");
            if (displayName.Length == 0) displayName = S(h, "display_name");
            var comuna = new[] { S(addr, "city"), S(addr, "town"), S(addr, "village") }.FirstOrDefault(s => s.Length > 0) ?? "";
            var tipo = S(h, "type");
            r.Add(new LeadGeo
            {
                Lat = lat, Lng = lng,
                Nombre = displayName.Split(',')[0],
                Direccion = string.Join(" ", new[] { S(addr, "road"), S(addr, "house_number"), comuna }.Where(s => s.Length > 0)),
                Telefono = S(ext, "phone").Length > 0 ? S(ext, "phone") : S(ext, "contact:phone"),
                Email = S(ext, "email"),
                Website = S(ext, "website"),
                Categoria = tipo.Length > 0 ? tipo : S(h, "category"),
                Fuente = "nominatim",
            });
        }
        return r;
    }

    // ─── DEDUP ───
    // Normaliza "Clínico  del  Pieee  " → "clinico del pieee".
    public static string NormNombre(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // FormD splits accented letters into a base letter plus a combining mark. Dropping the
        // marks turns "Clínico" into "clinico" before non-alphanumerics collapse to spaces.
        var t = s.ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder();
        foreach (var c in t)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark) sb.Append(c);
        return Regex.Replace(sb.ToString(), "[^a-z0-9]+", " ").Trim();
    }

    /// <summary>Fusiona duplicados: mismo nombre normalizado + a ~30 m. Gana el que
    /// trae teléfono (info más útil para lead).</summary>
    public static List<LeadGeo> Deduplicar(IEnumerable<LeadGeo> lista)
    {
        var res = new List<LeadGeo>();
        foreach (var l in lista)
        {
            var n = NormNombre(l.Nombre);
            // Two leads count as duplicates when their normalized names match and both coordinates
            // differ by less than 0.0003°. That is about 33 m in latitude. The first one seen is
            // kept unless a later match brings a phone number and the kept one has none.
            var dupI = res.FindIndex(x => NormNombre(x.Nombre) == n && Math.Abs(x.Lat - l.Lat) < 0.0003 && Math.Abs(x.Lng - l.Lng) < 0.0003);
            if (dupI < 0) res.Add(l);
            else if (res[dupI].Telefono.Length == 0 && l.Telefono.Length > 0) res[dupI] = l;
        }
        return res;
    }

    // ─── GEOCODIFICACIÓN ───
    public static async Task<(GeoPunto? Punto, string Nombre, string? Error)> BuscarDireccion(string q)
    {
        var url = "https://nominatim.openstreetmap.org/search?q=" + Uri.EscapeDataString(q)
                + "&format=json&limit=1&addressdetails=0";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var json = await Http.GetStringAsync(url, cts.Token);
            using var doc = JsonDocument.Parse(json);
            foreach (var h in doc.RootElement.EnumerateArray())
            {
                double lat = Num(h, "lat"), lng = Num(h, "lon");
                // This check needs only one non-zero coordinate, unlike the readers above, which
                // require both. The first hit with a position wins, since limit=1.
                if (lat != 0 || lng != 0)
                    return (new GeoPunto(lat, lng), h.TryGetProperty("display_name", out var d) ? d.GetString() ?? q : q, null);
            }
            return (null, "", null);
        }
        catch (Exception ex) { return (null, "", ex.Message); }
    }

    // ─── RUTA DE COBRANZA ───
    // OSRM público (demo): geometría de la ruta sobre calles reales. Sin red
    // devuelve (null, false); si la respuesta no se puede leer, (null, true).
    public static async Task<(List<GeoPunto>? Geom, bool Online)> RutaOsrm(IReadOnlyList<GeoPunto> paradas)
    {
        // With fewer than two stops there is no route to ask for. It is reported as online with no
        // geometry.
        if (paradas.Count < 2) return (null, true);
        // OSRM expects each stop as "lng,lat" separated by ';'. For example, two stops give
        // "-70.65,-33.45;-70.6,-33.42". Reversing the pair order routes to points in another
        // hemisphere.
        var seq = string.Join(";", paradas.Select(p => F(p.Lng) + "," + F(p.Lat)));
        var url = "https://router.project-osrm.org/route/v1/driving/" + seq + "?overview=full&geometries=geojson";
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            using var resp = await Http.GetAsync(url, cts.Token);
            // The body is read even on a non-success status, since OSRM returns JSON there too.
            // Any parse failure then yields (null, true): the network worked but no route came
            // back.
            var json = await resp.Content.ReadAsStringAsync(cts.Token);
            try
            {
                return (LeerOsrm(json), true);
            }
            catch { return (null, true); }
        }
        catch { return (null, false); }
    }

    public static List<GeoPunto>? LeerOsrm(string json)
    {
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("routes", out var routes) || routes.GetArrayLength() == 0) return null;
        var geom = routes[0].GetProperty("geometry").GetProperty("coordinates");
        var pts = new List<GeoPunto>();
        // GeoJSON coordinates come as [lon, lat], so index 1 is the latitude and index 0 the
        // longitude.
        foreach (var c in geom.EnumerateArray()) pts.Add(new GeoPunto(c[1].GetDouble(), c[0].GetDouble()));
        // A geometry with fewer than two points cannot be drawn as a line, so it is treated as no
        // route.
        return pts.Count >= 2 ? pts : null;
    }
}
