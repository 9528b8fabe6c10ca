using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using UglyToad.PdfPig;

namespace PrivoRix.Services;

public static partial class Etiquetador
{
    /// <summary>
    /// Plantillas-carpeta: se guardan como plantilla vacía para que las carpetas existan
    /// aunque no tengan etiquetas, pero NO son etiquetas: el listado, la búsqueda y el
    /// selector de las etiquetas no las muestran.
    /// </summary>
    private const string UsoCarpeta = "carpeta";

    public const string UsoProducto = "producto";
    public const string UsoCilindro = "cilindro";
    public const string UsoLibre = "libre";
    public const string UsoUniversal = "universal";
    public const double RadioPorDefecto = 2;

    public const double Ppp = 203;
    public const double PtAMm = 25.4 / 72;
    const double SeparaNumero = 0.8;
    static Bitmap? _logo;
    public const string ExtensionDatos = ".etqdatos";
    public const string MarcaZpl = "GESCOM-ETIQUETA-1:";

    #region Tipos y asistente

    /// <summary>
    /// Unknown types show their raw code as the name.
    /// </summary>
    public static string NombreTipo(string tipo) =>
        TiposPieza.FirstOrDefault(t => t.tipo == tipo).nombre ?? tipo;

    #endregion
    #region Persistencia y proveedor

    /// <summary>
    /// Si está puesto, las etiquetas y las carpetas se leen y se guardan en archivos
    /// en vez de en la base de datos.
    /// </summary>
    public static EtiquetasEnArchivos? Archivos { get; set; }

    static string FormatoAJson(Plantilla p) => JsonSerializer.Serialize(new FormatoJson(
        Math.Round(p.Radio, 2),
        p.Redonda,
        p.Modelo.Length > 0 ? p.Modelo : null,
        p.Hoja));

    /// <summary>Lee el formato guardado de una plantilla; si no se entiende, se queda el que traía.
    /// Una hoja que no encaja con el tamaño de la etiqueta se descarta.</summary>
    static void FormatoDeJson(Plantilla p, string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            // A JSON literal null yields no object, and the current format is kept.
            if (JsonSerializer.Deserialize<FormatoJson>(json) is not { } formato) return;
            // The radius is limited to between 0 and 150.
            p.Radio = Math.Clamp(formato.Radio, 0, 150);
            p.Redonda = formato.Redonda;
            p.Modelo = formato.Modelo ?? "";
            // A sheet that Revisar objects to for this width and height is dropped instead of
            // kept.
            p.Hoja = formato.Hoja is { } hoja && EtiquetaModelos.Revisar(hoja, p.Ancho, p.Alto) == null ? hoja : null;
        }
        catch { }
    }

    static string AJson(IEnumerable<Pieza> piezas) => JsonSerializer.Serialize(
        piezas.Select(p => new PiezaJson(p.Tipo, Math.Round(p.X, 2), Math.Round(p.Y, 2), Math.Round(p.W, 3),
            Math.Round(p.H, 2), p.Texto, Math.Round(p.Pt, 2), p.Negrita, p.Alinear, p.Simbologia, p.ConNumero, p.Fuente, p.Nombre, p.Oculta,
            Math.Round(p.Grosor, 2), p.Cursiva, p.Subrayado, p.Tinta, p.Relleno, p.Relleno2, p.Degradado, Math.Round(p.Radio, 2),
            Math.Round(p.GradX1, 4), Math.Round(p.GradY1, 4), Math.Round(p.GradX2, 4), Math.Round(p.GradY2, 4),
            Math.Round(p.GradInicio, 3), Math.Round(p.GradFin, 3), p.Imagen.Length > 0 ? p.Imagen : null,
            Math.Round(p.Angulo, 1), p.AnchoFijo,
            p.Formato.Length > 0 ? p.Formato : null,
            p.Formato.Length > 0 ? p.Decimales : null)));

    static ObservableCollection<Pieza> DeJson(string? json)
    {
        try
        {
            // A null column is read as an empty list.
            var piezas = JsonSerializer.Deserialize<List<PiezaJson>>(json ?? "[]") ?? [];
            return new ObservableCollection<Pieza>(piezas.Select(j => new Pieza
            {
                Tipo = j.Tipo!, X = j.X, Y = j.Y, W = j.W, H = j.H, Texto = j.Texto ?? "", Pt = j.Pt <= 0 ? 9 : j.Pt,
                Negrita = j.Negrita, Alinear = j.Alinear, Simbologia = j.Simbologia ?? "auto", ConNumero = j.ConNumero, Fuente = j.Fuente ?? "", Nombre = j.Nombre ?? "", Oculta = j.Oculta,
                Grosor = j.Grosor <= 0 ? .3 : j.Grosor, Cursiva = j.Cursiva, Subrayado = j.Subrayado, Tinta = string.IsNullOrWhiteSpace(j.Tinta) ? "#000000" : j.Tinta!, Relleno = j.Relleno ?? "", Relleno2 = j.Relleno2 ?? "", Degradado = j.Degradado, Radio = j.Radio,
                GradX1 = j.GradX1, GradY1 = j.GradY1, GradX2 = j.GradX2, GradY2 = j.GradY2,
                GradInicio = Math.Clamp(j.GradInicio, 0, 1), GradFin = j.GradFin <= j.GradInicio ? 1 : Math.Min(1, j.GradFin),
                Imagen = j.Imagen ?? "",
                Angulo = j.Angulo, AnchoFijo = j.AnchoFijo,
                Formato = FormatosNumero.Any(f => f.formato == j.Formato) ? j.Formato! : "",
                Decimales = Math.Clamp(j.Decimales ?? -1, -1, 4),
            }));
        }
        catch { return new ObservableCollection<Pieza>(); }
    }

    /// <summary>Todas las plantillas de etiqueta; opcionalmente sólo las de un uso.</summary>
    public static List<Plantilla> Plantillas(string? uso = null)
    {
        if (Archivos is { } archivos) return archivos.Plantillas().Where(p => uso is null || p.Uso == uso).ToList();
        using var cn = Db.Open();
        // Only the uso filter is a parameter; the rest of the query is fixed text.
        return Db.Query(cn, "SELECT * FROM etq_plantillas WHERE borrado = 0 AND uso <> 'carpeta'" + (uso is { } ? " AND uso = $u" : "")
            + " ORDER BY nombre", ("$u", uso))
            .Select(r => new Plantilla
            {
                Id = Convert.ToInt64(r["id"]), Nombre = Convert.ToString(r["nombre"]) ?? "",
                Uso = Convert.ToString(r["uso"]) ?? UsoUniversal,
                Ancho = Convert.ToDouble(r["ancho_mm"], CultureInfo.InvariantCulture), Alto = Convert.ToDouble(r["alto_mm"], CultureInfo.InvariantCulture),
                Piezas = DeJson(Convert.ToString(r["piezas"])),
                Carpeta = LimpiarRuta(Convert.ToString(r.GetValueOrDefault(UsoCarpeta))),
                Creado = Convert.ToString(r.GetValueOrDefault("creado")) ?? "",
            }.Con(p => FormatoDeJson(p, Convert.ToString(r.GetValueOrDefault("formato")))))
            .ToList();
    }

    /// <summary>
    /// Lets a setup step run inside the object-initializer expression and returns the same
    /// instance.
    /// </summary>
    static Plantilla Con(this Plantilla p, Action<Plantilla> hacer) { hacer(p); return p; }

    /// <summary>Ruta normal y sin basura: «/Clientes//Ab0000020181/» → «Clientes/Ab0000020181».</summary>
    public static string LimpiarRuta(string? ruta) =>
        string.Join("/", (ruta ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim())
            .Where(x => x.Length > 0));

    /// <summary>«Clientes/Placas/16-08-2024» → «Clientes/Placas»; sin padre, vacío.</summary>
    public static string PadreDe(string ruta) => ruta.Contains('/') ? ruta[..ruta.LastIndexOf('/')] : "";

    /// <summary>
    /// Gives the last segment, or the whole path if it has no "/".
    /// </summary>
    public static string NombreDe(string ruta) => ruta.Contains('/') ? ruta[(ruta.LastIndexOf('/') + 1)..] : ruta;

    /// <summary>
    /// Todas las carpetas (la ruta entera de cada una, con «/»), ordenadas, sin repetidos.
    /// Cada ruta trae también las de encima: una etiqueta en «a/b/c» hace aparecer «a» y «a/b».
    /// </summary>
    public static List<string> Carpetas()
    {
        if (Archivos is { } archivos) return archivos.Carpetas();
        using var cn = Db.Open();
        // The set sorts and removes duplicates without regard to case, so "Clientes" and
        // "clientes" appear once.
        var todas = new SortedSet<string>(StringComparer.CurrentCultureIgnoreCase);
        // Walks up through the parents so every level of a nested path is listed: "a/b/c" adds
        // "a/b/c", "a/b" and "a".
        void Con(string ruta) { for (var r = LimpiarRuta(ruta); r.Length > 0; r = PadreDe(r)) todas.Add(r); }
        foreach (var r in Db.Query(cn, "SELECT DISTINCT carpeta FROM etq_plantillas WHERE borrado = 0 AND uso <> 'carpeta' AND IFNULL(carpeta,'') <> ''"))
            Con(Convert.ToString(r[UsoCarpeta]) ?? "");
        foreach (var r in Db.Query(cn, "SELECT nombre FROM etq_plantillas WHERE borrado = 0 AND uso = 'carpeta'"))
            Con((Convert.ToString(r["nombre"]) ?? "").TrimStart('/'));
        return [.. todas];
    }

    /// <summary>
    /// Ruta de la carpeta → fecha de alta de la plantilla-carpeta que la define («0000» si no la tiene)
    /// + «#» + el id de esa plantilla, para poder ordenar las carpetas por antigüedad.
    /// </summary>
    public static Dictionary<string, string> FechasDeCarpetas()
    {
        if (Archivos is { } archivos) return archivos.FechasDeCarpetas();
        using var cn = Db.Open();
        var fechas = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        // Rows come in id order and later ones overwrite, so when two folder-templates share a
        // path the highest id wins.
        foreach (var r in Db.Query(cn, "SELECT nombre, creado, id FROM etq_plantillas WHERE borrado = 0 AND uso = 'carpeta' ORDER BY id"))
            fechas[(Convert.ToString(r["nombre"]) ?? "").TrimStart('/')]
                = (Convert.ToString(r["creado"]) is { Length: > 0 } f ? f : "0000") + "#" + Convert.ToInt64(r["id"]).ToString("D9");
        return fechas;
    }

    /// <summary>
    /// Crea una carpeta. Una carpeta es una etiqueta de uso «carpeta» con el nombre la ruta,
    /// así que existe aunque todavía no tenga etiquetas dentro.
    /// </summary>
    public static string? CrearCarpeta(string ruta)
    {
        if (Archivos is { } archivos) return archivos.CrearCarpeta(ruta);
        ruta = LimpiarRuta(ruta);
        if (ruta.Length == 0) return "Ponle un nombre a la carpeta.";
        try
        {
            using var cn = Db.Open();
            // Creating a folder that already exists, in any case, is not an error and inserts
            // nothing.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM etq_plantillas WHERE borrado = 0 AND uso = 'carpeta' AND lower(nombre) = lower($n)",
                    ("$n", "/" + ruta)) == 0)
                Db.Execute(cn, "INSERT INTO etq_plantillas (nombre, uso, piezas, creado) VALUES ($n, 'carpeta', '[]', $f)",
                    ("$n", "/" + ruta), ("$f", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            return null;
        }
        catch (Exception e) { Bitacora.Escribir("Etiquetador: crear carpeta", e); return "No se pudo crear la carpeta: " + e.Message; }
    }

    /// <summary>Pone la etiqueta en una carpeta («» si la saca de la suya).</summary>
    public static string? MoverACarpeta(long id, string ruta)
    {
        if (Archivos is { } archivos) return archivos.MoverACarpeta(id, ruta);
        try
        {
            using var cn = Db.Open();
            // Folder-templates are excluded so a folder's own row cannot be moved with this call.
            Db.Execute(cn, "UPDATE etq_plantillas SET carpeta = $c WHERE id = $id AND uso <> 'carpeta'",
                ("$c", LimpiarRuta(ruta)), ("$id", id));
            return null;
        }
        catch (Exception e) { Bitacora.Escribir("Etiquetador: mover a carpeta", e); return "No se pudo mover la etiqueta: " + e.Message; }
    }

    /// <summary>
    /// Renombra una carpeta y todo lo que cuelga de ella (subcarpetas y etiquetas).
    /// </summary>
    public static string? RenombrarCarpeta(string vieja, string nueva)
    {
        if (Archivos is { } archivos) return archivos.RenombrarCarpeta(vieja, nueva);
        vieja = LimpiarRuta(vieja); nueva = LimpiarRuta(nueva);
        if (nueva.Length == 0) return "Ponle un nombre a la carpeta.";
        // Renaming to the same exact path does nothing and counts as success.
        if (string.Equals(vieja, nueva, StringComparison.Ordinal)) return null;
        // Cambiar de mayúsculas o minúsculas la misma carpeta vale: «clientes» → «Clientes».
        if (!string.Equals(vieja, nueva, StringComparison.CurrentCultureIgnoreCase)
            && Carpetas().Contains(nueva, StringComparer.CurrentCultureIgnoreCase))
            return "Ya hay una carpeta con ese nombre ahí.";
        try
        {
            using var cn = Db.Open();
            foreach (var r in Db.Query(cn, "SELECT id, uso, nombre, carpeta FROM etq_plantillas WHERE borrado = 0"))
            {
                var esCarpeta = Convert.ToString(r["uso"]) == UsoCarpeta;
                var ruta = esCarpeta ? (Convert.ToString(r["nombre"]) ?? "").TrimStart('/') : Convert.ToString(r[UsoCarpeta]) ?? "";
                // The match is ordinal, so rows whose stored path differs from the old one only in
                // letter case are left where they are.
                if (ruta != vieja && !ruta.StartsWith(vieja + "/", StringComparison.Ordinal)) continue;
                // The prefix check uses "vieja/" so a sibling like "Clientes2" is not caught by
                // "Clientes"; the suffix keeps the subpath, so "a/b/c" renamed from "a" to "x"
                // becomes "x/b/c".
                var nuevaRuta = nueva + ruta[vieja.Length..];
                if (esCarpeta)
                    Db.Execute(cn, "UPDATE etq_plantillas SET nombre = $n WHERE id = $id", ("$n", "/" + nuevaRuta), ("$id", r["id"]));
                else
                    Db.Execute(cn, "UPDATE etq_plantillas SET carpeta = $c WHERE id = $id", ("$c", nuevaRuta), ("$id", r["id"]));
            }
            // Si la carpeta sólo existía por sus etiquetas (no había plantilla de carpeta), aparece con una.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM etq_plantillas WHERE borrado = 0 AND uso = 'carpeta' AND nombre = $n",
                    ("$n", "/" + nueva)) == 0)
                Db.Execute(cn, "INSERT INTO etq_plantillas (nombre, uso, piezas) VALUES ($n, 'carpeta', '[]')", ("$n", "/" + nueva));
            return null;
        }
        catch (Exception e) { Bitacora.Escribir("Etiquetador: renombrar carpeta", e); return "No se pudo cambiar el nombre de la carpeta: " + e.Message; }
    }

    /// <summary>
    /// Borra la carpeta: las etiquetas y las subcarpetas pasan
    /// a la carpeta de encima (si están en la raíz, a la raíz de «Etiquetas»).
    /// </summary>
    public static string? EliminarCarpeta(string ruta)
    {
        if (Archivos is { } archivos) return archivos.EliminarCarpeta(ruta);
        ruta = LimpiarRuta(ruta);
        if (ruta.Length == 0) return null;
        var padre = PadreDe(ruta);
        try
        {
            using var cn = Db.Open();
            foreach (var r in Db.Query(cn, "SELECT id, uso, nombre, carpeta FROM etq_plantillas WHERE borrado = 0"))
            {
                var esCarpeta = Convert.ToString(r["uso"]) == UsoCarpeta;
                var actual = esCarpeta ? (Convert.ToString(r["nombre"]) ?? "").TrimStart('/') : Convert.ToString(r[UsoCarpeta]) ?? "";
                // Only the exact folder's own folder-template is marked deleted; subfolder
                // templates are renamed, never deleted.
                if (actual == ruta)
                {
                    // La plantilla-carpeta de esta carpeta se marca borrada; la etiqueta vuelve al padre.
                    if (esCarpeta) Db.Execute(cn, "UPDATE etq_plantillas SET borrado = 1 WHERE id = $id", ("$id", r["id"]));
                    else Db.Execute(cn, "UPDATE etq_plantillas SET carpeta = $c WHERE id = $id", ("$c", padre), ("$id", r["id"]));
                }
                else if (actual.StartsWith(ruta + "/", StringComparison.Ordinal))
                {
                    // Descendants lose the deleted level: deleting "a/b" turns "a/b/c" into "a/c".
                    // LimpiarRuta drops the leading "/" when the parent is empty.
                    var nuevaRuta = LimpiarRuta(padre + "/" + actual[(ruta.Length + 1)..]);
                    if (esCarpeta) Db.Execute(cn, "UPDATE etq_plantillas SET nombre = $n WHERE id = $id", ("$n", "/" + nuevaRuta), ("$id", r["id"]));
                    else Db.Execute(cn, "UPDATE etq_plantillas SET carpeta = $c WHERE id = $id", ("$c", nuevaRuta), ("$id", r["id"]));
                }
            }
            return null;
        }
        catch (Exception e) { Bitacora.Escribir("Etiquetador: eliminar carpeta", e); return "No se pudo eliminar la carpeta: " + e.Message; }
    }

    /// <summary>
    /// Qué tan bien encaja una etiqueta con lo que se busca: 1 si todas sus palabras se
    /// encuentran, menos cuanto más disten (por el principio, por un trozo, o con una letra
    /// cambiada). 0 si al menos una palabra no se encuentra.
    /// </summary>
    public static double Coincidencia(string busqueda, string texto)
    {
        var palabras = BusquedaTexto.Palabras(busqueda);
        // An empty search matches everything with the full score.
        if (palabras.Count == 0) return 1;
        var objetivo = BusquedaTexto.SinTildes(texto);
        var trozos = objetivo.Split([' ', '/', '-', '_', '×', '.', ',', '(', ')'], StringSplitOptions.RemoveEmptyEntries);
        var total = 0.0;
        foreach (var palabra in palabras)
        {
            var p = 0.0;
            if (trozos.Any(t => t == palabra)) p = 1;
            else if (trozos.Any(t => t.StartsWith(palabra, StringComparison.Ordinal))) p = 0.9;
            else if (objetivo.Contains(palabra, StringComparison.Ordinal)) p = 0.75;
            else if (palabra.Length >= 4 && trozos.Any(t => UnaLetraDeDiferencia(palabra, t.Length > palabra.Length + 1 ? t[..(palabra.Length + 1)] : t)
                || (t.Length > palabra.Length && UnaLetraDeDiferencia(palabra, t[..palabra.Length])))) p = .5;
            // One word not found at all rejects the whole text, whatever the other words scored.
            if (p == 0) return 0;
            total += p;
        }
        // The score is the mean over the words: two words found exactly and by prefix give (1 +
        // 0.9) / 2 = 0.95.
        return total / palabras.Count;
    }

    /// <summary>¿Se llega de <paramref name="a"/> a <paramref name="b"/> con una sola letra de por medio
    /// (cambiada, añadida o quitada)? Basta con una letra.</summary>
    static bool UnaLetraDeDiferencia(string a, string b)
    {
        if (Math.Abs(a.Length - b.Length) > 1) return false;
        var i = 0; var j = 0; var cambios = 0;
        while (i < a.Length && j < b.Length)
        {
            if (a[i] == b[j]) { i++; j++; continue; }
            // A second mismatch ends the walk at once; lengths already differ by at most one here.
            if (++cambios > 1) return false;
            // When the lengths differ, the mismatch is taken as an extra letter in the longer
            // string; with equal lengths it is a changed letter.
            if (a.Length > b.Length) i++;
            else if (b.Length > a.Length) j++;
            else { i++; j++; }
        }
        // Letters left over at the end of either string count as changes: "casa" against "casas"
        // leaves one, so it passes.
        return cambios + (a.Length - i) + (b.Length - j) <= 1;
    }

    public static string? Guardar(Plantilla p)
    {
        if (Archivos is { } archivos) return archivos.Guardar(p);
        if (string.IsNullOrWhiteSpace(p.Nombre)) return "Ponle un nombre a la etiqueta.";
        if (p.Ancho < 10 || p.Ancho > 300 || p.Alto < 10 || p.Alto > 300) return "El tamaño va de 10 a 300 mm por lado.";
        try
        {
            using var cn = Db.Open();
            // The name check ignores case and excludes the template's own id, so saving an
            // existing template under its own name passes.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM etq_plantillas WHERE lower(nombre) = lower($n) AND id <> $id AND borrado = 0",
                    ("$n", p.Nombre.Trim()), ("$id", p.Id)) > 0)
                return "Ya hay una etiqueta con ese nombre.";
            // Las plantillas-carpeta llevan la ruta por nombre, empezando por «/».
            if (p.Nombre.Trim().StartsWith('/')) return "El nombre no puede empezar con «/».";
            // Saving never stores the folder use, so a normal label cannot turn into a
            // folder-template.
            ValueTuple<string, object?>[] datos = [("$n", p.Nombre.Trim()), ("$u", p.Uso == UsoCarpeta ? UsoUniversal : p.Uso), ("$a", p.Ancho),
                ("$h", p.Alto), ("$p", AJson(p.Piezas)), ("$c", LimpiarRuta(p.Carpeta)), ("$fo", FormatoAJson(p))];
            if (p.Id > 0)
                Db.Execute(cn, "UPDATE etq_plantillas SET nombre=$n, uso=$u, ancho_mm=$a, alto_mm=$h, piezas=$p, carpeta=$c, formato=$fo WHERE id=$id", [.. datos, ("$id", p.Id)]);
            else
            {
                // Only new templates get a creation time; updates keep the one already stored.
                p.Creado = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                Db.Execute(cn, "INSERT INTO etq_plantillas (nombre, uso, ancho_mm, alto_mm, piezas, carpeta, creado, formato) VALUES ($n,$u,$a,$h,$p,$c,$f,$fo)", [.. datos, ("$f", p.Creado)]);
                // The new id is written back so the next save updates this row instead of
                // inserting again.
                p.Id = Db.LastInsertId(cn);
            }
            return null;
        }
        catch (Exception e) { Bitacora.Escribir("Etiquetador: guardar", e); return $"No se pudo guardar la etiqueta: " + e.Message; }
    }

    public static void Eliminar(long id)
    {
        if (Archivos is { } archivos) { archivos.Eliminar(id); return; }
        using var cn = Db.Open();
        // A soft delete: the row stays so it can be listed by Eliminadas and recovered.
        Db.Execute(cn, "UPDATE etq_plantillas SET borrado = 1 WHERE id = $id", ("$id", id));
    }

    public static List<Eliminada> Eliminadas()
    {
        if (Archivos is { } archivos) return archivos.Eliminadas();
        using var cn = Db.Open();
        // Only the 200 most recent deletions are listed, and folder-templates are left out.
        return Db.Query(cn, "SELECT id, nombre, IFNULL(carpeta,'') AS carpeta, ancho_mm, alto_mm, IFNULL(actualizado_en,'') AS cuando " +
            "FROM etq_plantillas WHERE borrado = 1 AND uso <> 'carpeta' ORDER BY actualizado_en DESC, id DESC LIMIT 200")
            .Select(r => new Eliminada(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "", LimpiarRuta(Convert.ToString(r[UsoCarpeta])),
                Convert.ToDouble(r["ancho_mm"], CultureInfo.InvariantCulture), Convert.ToDouble(r["alto_mm"], CultureInfo.InvariantCulture),
                Convert.ToString(r["cuando"]) ?? "")).ToList();
    }

    #endregion
    #region Medidas y símbolos

    const double EscalaMedir = 20;
    public const double MargenGuia = 1.5;
    #endregion
}
