/*
 * Static helpers for Web Mercator map math, great-circle distances, ordering visit routes, parsing
 * coordinates and reading or writing GeoJSON polygons. APixel and APunto convert between
 * latitude/longitude and world pixels at a zoom, sized by Mundo, and ZoomParaEncuadrar uses APixel
 * to fit a box into a viewport. Haversine gives kilometres and underlies VecinoMasCercano, DosOpt
 * and Largo. A route is meant to be built with VecinoMasCercano and then shortened with DosOpt.
 * Nothing is kept between calls.
 */
using System.Globalization;
using System.Text.Json;

namespace PrivoRix.Services;

public static class GeoMat
{
    public const int TamTesela = 256;
    public const double LatMax = 85.05112878; // límite de Web Mercator
    /// <summary>
    /// World width in pixels, doubling per zoom level: zoom 0 gives 256 and zoom 3 gives 2048.
    /// Fractional zooms are accepted.
    /// </summary>
    public static double Mundo(double zoom) => TamTesela * Math.Pow(2, zoom);

    public static (double X, double Y) APixel(double lat, double lng, double zoom)
    {
        lat = Math.Clamp(lat, -LatMax, LatMax); // en los polos la proyección
        var tam = Mundo(zoom);                  // tiende a infinito
        var x = (lng + 180) / 360 * tam;
        var sin = Math.Sin(lat * Math.PI / 180);
        // Mercator y grows southward: latitude 0 gives sin 0 and log 1 = 0, so y = tam/2. At zoom
        // 0 with longitude 0, x = 128.
        var y = (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * tam;
        return (x, y);
    }

    public static GeoPunto APunto(double x, double y, double zoom)
    {
        var tam = Mundo(zoom);
        var lng = x / tam * 360 - 180;
        // Inverse of APixel: y = 0 gives n = π, which maps back to about 85.05°, the clamp limit.
        var n = Math.PI - 2 * Math.PI * y / tam;
        var lat = 180 / Math.PI * Math.Atan(Math.Sinh(n));
        return new GeoPunto(lat, lng);
    }

    public static double MetrosPorPixel(double lat, double zoom) =>
        40075016.686 * Math.Cos(lat * Math.PI / 180) / Mundo(zoom);

    public static int ZoomParaEncuadrar(GeoCaja caja, double ancho, double alto,
                                        int minZoom = 2, int maxZoom = 18)
    {
        if (ancho <= 0 || alto <= 0) return minZoom;
        // Zooms are tried from deepest down, so the first fit is the closest view. minZoom itself
        // is never tested; it is returned even when the box doesn't fit.
        for (var z = maxZoom; z > minZoom; z--)
        {
            var (x1, y1) = APixel(caja.Norte, caja.Oeste, z);
            var (x2, y2) = APixel(caja.Sur, caja.Este, z);
            if (Math.Abs(x2 - x1) <= ancho && Math.Abs(y2 - y1) <= alto) return z;
        }
        return minZoom;
    }

    public static double Haversine(GeoPunto a, GeoPunto b)
    {
        // Mean Earth radius in km, so every distance here is in kilometres.
        const double r = 6371.0;
        double Rad(double x) => x * Math.PI / 180;
        var dLat = Rad(b.Lat - a.Lat);
        var dLon = Rad(b.Lng - a.Lng);
        var h = Math.Pow(Math.Sin(dLat / 2), 2) +
                Math.Cos(Rad(a.Lat)) * Math.Cos(Rad(b.Lat)) * Math.Pow(Math.Sin(dLon / 2), 2);
        return r * 2 * Math.Asin(Math.Sqrt(h));
    }

    public static List<T> VecinoMasCercano<T>(IReadOnlyList<T> puntos, Func<T, GeoPunto> pos)
    {
        // With two or fewer items there is nothing to reorder. The first item always stays as the
        // route's origin.
        if (puntos.Count <= 2) return puntos.ToList();
        var pendientes = puntos.Skip(1).ToList();  // el primero (origen) fijo
        var ruta = new List<T> { puntos[0] };
        while (pendientes.Count > 0)
        {
            var actual = pos(ruta[^1]);
            // The strict < keeps the earliest pending item on ties. Each step scans all pending
            // items, so the cost is quadratic.
            var mejor = 0; var mejorDist = double.MaxValue;
            for (var i = 0; i < pendientes.Count; i++)
            {
                var d = Haversine(actual, pos(pendientes[i]));
                if (d < mejorDist) { mejorDist = d; mejor = i; }
            }
            ruta.Add(pendientes[mejor]);
            pendientes.RemoveAt(mejor);
        }
        return ruta;
    }

    public static List<T> DosOpt<T>(IReadOnlyList<T> ruta, Func<T, GeoPunto> pos)
    {
        var mejor = ruta.ToList();
        var mejora = true;
        while (mejora)
        {
            mejora = false;
            // The bounds keep the first and last items fixed. A list of fewer than 4 items comes
            // back as an unchanged copy.
            for (var i = 1; i < mejor.Count - 2; i++)
                for (var j = i + 1; j < mejor.Count - 1; j++)
                {
                    var p0 = pos(mejor[i - 1]);
                    var p1 = pos(mejor[i]);
                    var p2 = pos(mejor[j]);
                    var p3 = pos(mejor[j + 1]);
                    var actual = Haversine(p0, p1) + Haversine(p2, p3);
                    var nueva = Haversine(p0, p2) + Haversine(p1, p3);
                    // The 1e-6 km margin stops rounding noise from triggering endless reversals.
                    if (nueva + 0.000001 < actual)
                    {
                        // Reversing items i..j swaps edges (i-1,i) and (j,j+1) for (i-1,j) and
                        // (i,j+1). Passes repeat until one makes no change.
                        mejor.Reverse(i, j - i + 1);
                        mejora = true;
                    }
                }
        }
        return mejor;
    }

    public static double Largo(IReadOnlyList<GeoPunto> puntos)
    {
        double s = 0;
        // Returns 0 for fewer than two points.
        for (var i = 1; i < puntos.Count; i++) s += Haversine(puntos[i - 1], puntos[i]);
        return s;
    }

    public static GeoPunto? LeerCoordenadas(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return null;
        var partes = texto.Split(',');
        if (partes.Length != 2) return null;
        if (!double.TryParse(partes[0].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var lat)) return null;
        if (!double.TryParse(partes[1].Trim(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var lng)) return null;
        // Both parts need a decimal point, so "40.4, -3.7" passes but "40, -3" is rejected.
        if (!partes[0].Contains('.') || !partes[1].Contains('.'))
            return null;
        // Besides range checks, exactly (0,0) is treated as no position.
        if (lat < -90 || lat > 90 || lng < -180 || lng > 180 || (lat == 0 && lng == 0))
            return null;
        return new GeoPunto(lat, lng);
    }

    /// <summary>Ray casting: ¿está el punto dentro del polígono?</summary>
    public static bool DentroDe(IReadOnlyList<GeoPunto> poligono, GeoPunto p)
    {
        var dentro = false;
        for (int i = 0, j = poligono.Count - 1; i < poligono.Count; j = i++)
        {
            var a = poligono[i];
            var b = poligono[j];
            // The first test ensures a.Lat != b.Lat, so the division never divides by zero.
            // Longitude is used as planar x and latitude as y.
            if ((a.Lat > p.Lat) != (b.Lat > p.Lat) &&
                p.Lng < (b.Lng - a.Lng) * (p.Lat - a.Lat) / (b.Lat - a.Lat) + a.Lng)
                dentro = !dentro;
        }
        return dentro;
    }

    /// <summary>GeoJSON Polygon (lng,lat, cerrado). Null si no es un polígono.</summary>
    public static List<GeoPunto>? LeerPoligono(string? geojson)
    {
        if (string.IsNullOrWhiteSpace(geojson)) return null;
        try
        {
            using var doc = JsonDocument.Parse(geojson);
            var root = doc.RootElement;
            if (!root.TryGetProperty("coordinates", out var coords) || coords.GetArrayLength() == 0)
                return null;
            // Only the first (outer) ring is read. GeoJSON stores [lng, lat], hence the swapped
            // indexes below.
            var anillo = coords[0];
            var lista = new List<GeoPunto>();
            foreach (var c in anillo.EnumerateArray())
                if (c.GetArrayLength() >= 2) lista.Add(new GeoPunto(c[1].GetDouble(), c[0].GetDouble()));
            // Malformed JSON or non-numeric values throw and end up as null.
            return lista.Count >= 3 ? lista : null;
        }
        catch { return null; }
    }

    /// <summary>Serializa un polígono a GeoJSON: {"type":"Polygon","coordinates":[[[lng,lat],...]]}.</summary>
    public static string PoligonoGeoJson(IReadOnlyList<GeoPunto> puntos)
    {
        var anillo = puntos.ToList();
        // Appends the first point when the last differs by !=, so the written ring is closed.
        if (anillo.Count > 0 && anillo[0] != anillo[^1]) anillo.Add(anillo[0]); // cerrado
        // Round-trip "R" with invariant culture writes '.' decimals, which LeerPoligono can read
        // back exactly.
        var coords = string.Join(",", anillo.Select(p =>
            "[" + p.Lng.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "," +
            p.Lat.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + "]"));
        return "{\"type\":\"Polygon\",\"coordinates\":[[" + coords + "]]}";
    }
}
