using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Linq;

namespace PrivoRix.Services;

/// <summary>
/// Las etiquetas guardadas como archivos sueltos en alguna carpeta, cada una con su
/// carpeta. El programa no tiene dentro qué etiquetas hay: las encuentra buscando archivos
/// ".etiqueta" dentro de la carpeta elegida para guardarlas.
/// </summary>
public sealed class EtiquetasEnArchivos
{
    public const string Extension = ".etiqueta";
    private const string Papelera = ".papelera";
    private const string Indice = "indice.json";

    /// <summary>Archivo oculto que marca una carpeta de Etiquetas. Así, cuando se eliminan los
    /// ficheros de una carpeta, el programa sabe que esa carpeta era suya y la borra; una que no
    /// lleve este archivo no se toca.</summary>
    public const string Marca = ".gescomlabel";

    public string Raiz { get; }

    // El id de una etiqueta es un número que apunta a su dirección en disco. Así, mover o cambiar
    // el nombre solo cambia la dirección; no hay que buscar qué etiqueta era.
    private readonly Dictionary<string, long> _idDe = new(Cmp);
    private readonly Dictionary<long, string> _rutaDe = new();
    private long _siguiente = 1;

    public EtiquetasEnArchivos(string raiz)
    {
        // The trailing separator is removed so that Raiz plus separator builds the same prefixes
        // used by the comparisons, and GetRelativePath returns "." for the root.
        Raiz = Path.GetFullPath(raiz).TrimEnd(Path.DirectorySeparatorChar);
        Directory.CreateDirectory(Raiz);
    }

    // Si golpea el tope del recorrido, lo avisa: en voz baja, pero no lo calla.
    public bool Recortada { get; private set; }

    // Comparar nombres distinguiendo mayúsculas en Linux. macOS y Windows no hacen esa distinción
    // y comparan ignorando mayúsculas. En Linux dos nombres que solo se distinguen por mayúsculas
    // pueden ser dos carpetas a la vez.
    private static readonly StringComparison Comp =
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
    private static readonly StringComparer Cmp =
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

    private long IdDe(string ruta)
    {
        if (_idDe.TryGetValue(ruta, out var id)) return id;

        // Ids start at 1 and only grow within one instance. A path keeps its id until it is moved
        // or its id is released, and ids are not saved between sessions.
        id = _siguiente++;
        _idDe[ruta] = id;
        _rutaDe[id] = ruta;
        return id;
    }

    // Si la ruta a la que se mueve ya tenía otro número, ese número se suelta, para que una ruta
    // no quede con dos ids y los dos diccionarios sigan coherentes.
    private void Reubicar(long id, string nueva)
    {
        if (_rutaDe.TryGetValue(id, out var vieja)) _idDe.Remove(vieja);
        // If the target path already had another id, that id loses its path and RutaDe for it
        // returns null from then on. This keeps each path with exactly one id.
        if (_idDe.TryGetValue(nueva, out var otro) && otro != id) _rutaDe.Remove(otro);
        _rutaDe[id] = nueva;
        _idDe[nueva] = id;
    }

    /// <summary>Actualiza la dirección de las etiquetas cuya carpeta acaba de moverse o cambiar
    /// de nombre.</summary>
    private void ReubicarCarpeta(string vieja, string nueva)
    {
        // The trailing separator makes only paths inside the folder match. Renaming "A" must not
        // move labels that live in "AB".
        var prefijo = vieja + Path.DirectorySeparatorChar;
        foreach (var (id, r) in _rutaDe.Where(kv => kv.Value.StartsWith(prefijo, Comp)).ToList())
            Reubicar(id, Path.Combine(nueva, r[prefijo.Length..]));
    }

    private string? RutaDe(long id)
        => _rutaDe.TryGetValue(id, out var r) ? r : null;

    // --- Carpetas ------------------------------------------------------------

    // "A/B/" en el programa es el directorio Raiz/A/B en disco; "" es la raíz misma. Los nombres
    // salen de LimpiarRuta, que ya impide que la ruta salga de ahí.
    private string RutaCarpeta(string carpeta)
    {
        carpeta = Etiquetador.LimpiarRuta(carpeta);
        return carpeta.Length == 0
            ? Raiz
            : Path.Combine(Raiz, carpeta.Replace('/', Path.DirectorySeparatorChar));
    }

    private string CarpetaDe(string rutaArchivoOCarpeta, bool esCarpeta = false)
    {
        var dir = esCarpeta ? rutaArchivoOCarpeta : Path.GetDirectoryName(rutaArchivoOCarpeta) ?? Raiz;
        var rel = Path.GetRelativePath(Raiz, dir);
        // The root itself comes back as "." and maps to the empty folder "".
        return rel is "." or ""
            ? ""
            : rel.Replace(Path.DirectorySeparatorChar, '/');
    }

    // No puede llevar nada que no deban llevar los nombres de archivo y carpeta. Tampoco acabar en
    // punto (en Windows se calla y el nombre queda distinto) ni empezar por él.
    public static bool NombreValido(string nombre)
        => nombre.Trim().Length > 0
           && nombre.IndexOfAny(Prohibidos) < 0
           && !nombre.Any(char.IsControl)
           && !nombre.StartsWith('.')
           && !nombre.TrimEnd().EndsWith('.');

    private static readonly char[] Prohibidos = { '/', '\\', ':', '*', '?', '"', '<', '>', '|' };

    /// <summary>Carpetas de programa y de paquetes que no son biblioteca de etiquetas. Se saltan:
    /// bajar a ellas lleva minutos y está lleno de cosas que no son de la persona.</summary>
    private static readonly string[] Paquetes =
    {
        ".app", ".photoslibrary", ".framework", ".bundle", ".xcodeproj", ".xcworkspace",
        ".xcassets", ".musiclibrary", ".tvlibrary", ".imovielibrary", ".fcpbundle", ".logicx", ".band",
        ".pkg", ".plugin", ".kext", ".lproj", ".rtfd", ".key", ".pages", ".numbers",
    };

    private static readonly HashSet<string> Ajenas = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "$RECYCLE.BIN", "System Volume Information",
    };

    private static bool SeSalta(DirectoryInfo d)
    {
        var n = d.Name;
        if (n.StartsWith('.') || Ajenas.Contains(n)) return true;
        // Un enlace a otra carpeta no se sigue: podría llevar fuera o dar vueltas sin fin.
        if ((d.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            // A reparse point that is not a link has a null LinkTarget and is still followed. If
            // the target cannot be read, the folder is skipped.
            try { if (d.LinkTarget != null) return true; }
            catch { return true; }
        }
        // Only on Windows do hidden or system folders get skipped. On other systems, only a
        // leading dot hides a folder.
        if (OperatingSystem.IsWindows() && (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != 0) return true;
        return Paquetes.Any(x => n.EndsWith(x, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Lo que deja un recorrido: las etiquetas encontradas, las carpetas de la biblioteca
    /// y si se cortó por algún tope.</summary>
    private sealed class Recorrido
    {
        public bool Cortado;
        public readonly List<string> Etiquetas = new();
        /// <summary>
        /// Sorted while ignoring case, so Carpetas() comes out in display order without a further
        /// sort.
        /// </summary>
        public readonly SortedSet<string> Carpetas = new(StringComparer.CurrentCultureIgnoreCase);
    }

    public const int TopeCarpetas = 3000;

    // Se deja de bajar por debajo de esta profundidad: una carpeta no necesita seis niveles para
    // guardar etiquetas.
    public const int TopeNiveles = 6;

    private Recorrido Recorrer(string? desde = null)
    {
        var res = new Recorrido();

        // Cada carpeta arrastra a sus madres consigo: el árbol tiene que quedar seguido aunque nadie
        // llegue a bajar por alguna de ellas. Se para al topar con una que ya estuviera (sus madres
        // también estarían), que es lo que deja la pasada lineal y no cuadrática.
        void ConMadres(string dir)
        {
            // Walks upward from the folder, for example "A/B/C", then "A/B", then "A", and stops
            // at "", the root, which is never added. It also stops at the first folder already in
            // the set, because that folder's ancestors were added with it.
            for (var c = CarpetaDe(dir, esCarpeta: true); c.Length > 0; c = Etiquetador.PadreDe(c))
                if (!res.Carpetas.Add(c)) break;
        }

        var inicio = desde ?? Raiz;
        if (!Directory.Exists(inicio)) return res;

        var opciones = new EnumerationOptions
        {
            RecurseSubdirectories = false, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None,
        };
        // Cola en vez de pila, para que se acabe de rodear un mismo abuelo antes de bajar a sus
        // primos y el tope no deje etiquetas cerca de la raíz sin mirar. Lo que se encola es
        // (ruta, profundidad).
        var pendientes = new Queue<(string Dir, int Niv)>();
        pendientes.Enqueue((inicio, 0));
        int carpetas = 0;

        while (pendientes.Count > 0)
        {
            var (dir, niv) = pendientes.Dequeue();
            carpetas++;
            bool aportaEtiqueta = false, esDeLibreria = false;
            try
            {
                foreach (var hijo in new DirectoryInfo(dir).EnumerateFileSystemInfos("*", opciones))
                {
                    if (hijo is DirectoryInfo d)
                    {
                        if (SeSalta(d)) continue;
                        // The cap counts folders already visited plus those still queued, so no
                        // more than 3000 are ever taken on. Past a cap, the child is skipped but
                        // the loop keeps reading this folder's files, so labels next to the cut
                        // are still found. Cortado is set so the caller can tell the list is
                        // incomplete.
                        if (niv + 1 > TopeNiveles || carpetas + pendientes.Count >= TopeCarpetas) { res.Cortado = true; continue; }
                        pendientes.Enqueue((d.FullName, niv + 1));
                    }
                    else if (string.Equals(hijo.Name, Marca, Comp)) { esDeLibreria = true; }
                    else if (!hijo.Name.StartsWith('.') && hijo.Name.EndsWith(Extension, StringComparison.OrdinalIgnoreCase))
                    {
                        res.Etiquetas.Add(hijo.FullName);
                        aportaEtiqueta = true;
                    }
                }
            }
            // Un permiso, un destino roto o una unidad que se desconecta a mitad no rompen la
            // consulta: se sigue con el resto.
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException) { continue; }

            // A folder counts as part of the library only if it holds a label or the mark file.
            // Visiting it, or holding subfolders, is not enough. Folders with neither stay out of
            // the tree unless a descendant pulls them in through ConMadres.
            if (aportaEtiqueta || esDeLibreria) ConMadres(dir);
        }

        // Only a walk from the root updates Recortada. A partial walk, such as the one
        // EliminarCarpeta runs on a single folder, leaves the flag set by the last full walk.
        if (desde == null) Recortada = res.Cortado;
        return res;
    }

    private List<string> Archivos() => Recorrer().Etiquetas;

    private static void Marcar(string dir)
    {
        try
        {
            var m = Path.Combine(dir, Marca);
            // The mark is an empty file. Only its name matters to the walk.
            if (!File.Exists(m)) File.WriteAllBytes(m, Array.Empty<byte>());
            if (OperatingSystem.IsWindows()) File.SetAttributes(m, File.GetAttributes(m) | FileAttributes.Hidden);
        }
        catch { /* que no se pueda dejar la marca no impide que la carpeta sea de la biblioteca */ }
    }

    // --- Lectura/escritura de una etiqueta -----------------------------------

    private Etiquetador.Plantilla? Leer(string ruta)
    {
        try
        {
            var p = Etiquetador.DeArchivoJson(File.ReadAllText(ruta));
            if (p is null) return null;
            p.Id = IdDe(ruta);
            p.Nombre = Path.GetFileNameWithoutExtension(ruta);
            p.Carpeta = CarpetaDe(ruta);
            p.Creado = File.GetCreationTime(ruta).ToString("yyyy-MM-dd HH:mm:ss");
            return p;
        }
        catch (Exception ex)
        {
            // Un archivo .etiqueta roto no tira abajo la lista completa: se salta ese y se sigue.
            Bitacora.Escribir("Etiquetas en archivos: leer " + Path.GetFileName(ruta), ex);
            return null;
        }
    }

    public List<Etiquetador.Plantilla> Plantillas()
        => Archivos().Select(Leer).Where(p => p is not null).Select(p => p!)
                     .OrderBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();

    /// <summary>Todas las carpetas de Etiquetas, incluidas las que todavía no traen ninguna
    /// etiqueta.</summary>
    public List<string> Carpetas() => Recorrer().Carpetas.ToList();

    /// <summary>Fecha de creación de cada carpeta del programa (directorios en disco), con un
    /// sufijo de orden, para ordenar las carpetas del árbol por cuándo se crearon.</summary>
    public Dictionary<string, string> FechasDeCarpetas()
    {
        var res = new Dictionary<string, string>(StringComparer.CurrentCultureIgnoreCase);
        int i = 0;
        foreach (var c in Carpetas())
        {
            // The "#000000001" counter keeps keys in the order Carpetas returned them when two
            // folders share the same second. The fixed-width format keeps string order the same as
            // time order.
            try { res[c] = Directory.GetCreationTime(RutaCarpeta(c)).ToString("yyyy-MM-dd HH:mm:ss") + "#" + (++i).ToString("D9"); }
            catch { /* una carpeta ilegible no impide ordenar el resto */ }
        }
        return res;
    }

    /// <summary>Crea todas las que falten de una ruta de carpetas, con nombres validados. Devuelve
    /// el motivo si alguno no vale.</summary>
    public string? CrearCarpeta(string ruta)
    {
        ruta = Etiquetador.LimpiarRuta(ruta);
        if (ruta.Length == 0) return "Ponle un nombre a la carpeta.";
        // Every segment of "A/B/C" must pass NombreValido. A single bad segment rejects the whole
        // path.
        if (ruta.Split('/').Any(t => !NombreValido(t))) return AvisoNombre;
        try
        {
            Directory.CreateDirectory(RutaCarpeta(ruta));
            // Every level of the path is marked, including folders that already existed, so each
            // one counts as a library folder even while it has no labels.
            for (var c = ruta; c.Length > 0; c = Etiquetador.PadreDe(c)) Marcar(RutaCarpeta(c));
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("Etiquetas en archivos: crear carpeta", ex); return "No se pudo crear la carpeta: " + ex.Message; }
    }

    public const string AvisoNombre =
        "El nombre no puede llevar estos signos: / \\ : * ? \" < > | ni empezar o terminar con un punto.";

    /// <summary>Toma la etiqueta de la Papelera de Etiquetas: vuelve con su plantilla exacta, a la
    /// carpeta donde estaba. Si ya hubiera una con el mismo nombre, va junto con un
    /// "(recuperada)" para no pisar ninguna; si su carpeta no existiera, se crea.</summary>
    public (Etiquetador.Plantilla? Plantilla, string? Error) Recuperar(long id)
    {
        try
        {
            // Solo una que de verdad esté en esta carpeta de Papelera, no un nombre cualquiera
            // que alguna llamada despistada mande a recuperar fuera de ella.
            var ruta = RutaDe(id);
            // The label's parent folder must be exactly the recycle bin folder. Any id whose path
            // lies elsewhere is rejected, even if the file exists.
            if (ruta is null || !File.Exists(ruta) || !string.Equals(Path.GetDirectoryName(ruta), DirPapelera, Comp))
                return (null, "Esa etiqueta ya no está en la papelera.");

            var ind = LeerIndice();
            // If the index has no entry for this file, the label goes back to the root folder.
            var carpeta = ind.GetValueOrDefault(Path.GetFileName(ruta))?.Carpeta ?? "";
            var dirDest = RutaCarpeta(carpeta);
            Directory.CreateDirectory(dirDest);

            // Se busca el primer nombre que de verdad esté libre.
            var baseNombre = Path.GetFileNameWithoutExtension(ruta);
            // Names are checked against every label in all folders, ignoring case, because Guardar
            // enforces one name across the whole library.
            var existentes = Archivos().Select(a => Path.GetFileNameWithoutExtension(a)).ToHashSet(StringComparer.CurrentCultureIgnoreCase);
            var nombre = baseNombre; int tanda = 1;
            // Candidate names run "X", "X (recuperada)", "X (recuperada 2)", "X (recuperada 3)"
            // and so on, until one is free.
            while (existentes.Contains(nombre)) { nombre = baseNombre + (tanda == 1 ? " (recuperada)" : $" (recuperada {tanda})"); tanda++; }

            var nuevaRuta = Path.Combine(dirDest, nombre + Extension);
            // The index entry is dropped in memory first but written only after the move. If
            // File.Move throws, the index on disk keeps the entry and the label can still be
            // recovered.
            ind.Remove(Path.GetFileName(ruta));
            File.Move(ruta, nuevaRuta);
            Reubicar(id, nuevaRuta);
            EscribirIndice(ind);
            return (Leer(nuevaRuta), null);
        }
        catch (Exception ex) { Bitacora.Escribir("Etiquetas en archivos: recuperar", ex); return (null, "No se pudo recuperar la etiqueta: " + ex.Message); }
    }

    public string? MoverACarpeta(long id, string ruta)
    {
        try
        {
            var origen = RutaDe(id);
            if (origen is null || !File.Exists(origen)) return "Esa etiqueta ya no está en la carpeta.";
            var destDir = RutaCarpeta(ruta);
            var destino = Path.Combine(destDir, Path.GetFileName(origen));
            // Moving a label to the folder it is already in does nothing and succeeds.
            if (string.Equals(origen, destino, Comp)) return null;
            if (File.Exists(destino)) return "En esa carpeta ya hay una etiqueta con ese nombre.";
            Directory.CreateDirectory(destDir);
            File.Move(origen, destino);
            Reubicar(id, destino);
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("Etiquetas en archivos: mover", ex); return "No se pudo mover la etiqueta: " + ex.Message; }
    }

    public string? RenombrarCarpeta(string vieja, string nueva)
    {
        vieja = Etiquetador.LimpiarRuta(vieja); nueva = Etiquetador.LimpiarRuta(nueva);
        if (nueva.Length == 0) return "Ponle un nombre a la carpeta.";
        if (nueva.Split('/').Any(t => !NombreValido(t))) return AvisoNombre;
        // This is an ordinal comparison, so "a" becoming "A" is not treated as no change and
        // reaches the case-only rename below.
        if (vieja == nueva) return null;
        try
        {
            var dirVieja = RutaCarpeta(vieja);
            var dirNueva = RutaCarpeta(nueva);
            if (!Directory.Exists(dirVieja)) return "Esa carpeta ya no existe.";
            // A true value means both paths differ only in letter case. In that case the existence
            // check and the nesting check are skipped, because on a case-insensitive system the
            // target "exists" only because it is the same folder.
            var soloCaja = string.Equals(dirVieja, dirNueva, Comp);   // mismo sitio, otras letras: Windows no lo ve aparte
            if (!soloCaja && Directory.Exists(dirNueva)) return "Ya hay una carpeta con ese nombre ahí.";
            // A separator is added to both sides so that a sibling with a longer name is not taken
            // for a child. Raiz/AB plus the separator does not start with Raiz/A plus the
            // separator, but Raiz/A/B does.
            if ((dirNueva + Path.DirectorySeparatorChar).StartsWith(dirVieja + Path.DirectorySeparatorChar, Comp) && !soloCaja)
                return "Una carpeta no puede quedar dentro de sí misma.";

            // Creates any missing parents of the new location, since a rename can also move the
            // folder deeper, for example from "A" to "X/Y/A".
            Directory.CreateDirectory(Path.GetDirectoryName(dirNueva)!);
            if (soloCaja)   // dos pasos, o Windows no se entera del cambio de letras
            {
                // The intermediate name sits next to the old folder, as the old name plus ".tmp"
                // plus six hex characters, so it never collides with the final name.
                var tmp = dirVieja + ".tmp" + Guid.NewGuid().ToString("N")[..6];
                Directory.Move(dirVieja, tmp);
                Directory.Move(tmp, dirNueva);
            }
            else Directory.Move(dirVieja, dirNueva);
            // Ids are updated only after the move succeeded. If Directory.Move throws, the maps
            // still point at the old paths, which still exist.
            ReubicarCarpeta(dirVieja, dirNueva);
            // Only the renamed folder gets the mark. New parents created above are not marked, and
            // enter the tree only through their marked child.
            Marcar(dirNueva);
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("Etiquetas en archivos: renombrar carpeta", ex); return "No se pudo cambiar el nombre de la carpeta: " + ex.Message; }
    }

    /// <summary>Archivos que el sistema mete en una carpeta por su cuenta, sin que nadie los haya
    /// puesto ahí: miniaturas, metadatos de carpeta. Si no queda nada más que esto, la carpeta
    /// cuenta como vacía.</summary>
    private static bool EsRelleno(string nombre) =>
        nombre is ".DS_Store" or ".localized" or "Icon\r"
        || string.Equals(nombre, "Thumbs.db", StringComparison.OrdinalIgnoreCase)
        || string.Equals(nombre, "desktop.ini", StringComparison.OrdinalIgnoreCase);

    public string? EliminarCarpeta(string ruta)
    {
        ruta = Etiquetador.LimpiarRuta(ruta);
        // An empty path is the root itself, which is never deleted.
        if (ruta.Length == 0) return null;
        try
        {
            var dir = RutaCarpeta(ruta);
            var padre = Path.GetDirectoryName(dir) ?? Raiz;
            if (!Directory.Exists(dir)) return null;

            // Las subcarpetas de la biblioteca no se borran con la carpeta: se suben un nivel.
            // Mejor moverlo arriba que borrar lo que no se ve en pantalla.
            var enArbol = Recorrer(dir).Carpetas;
            // The walk above uses paths relative to the root, so each entry is compared as ruta +
            // "/" + name.
            foreach (var d in Directory.GetDirectories(dir))
            {
                var n = Path.GetFileName(d);
                // Only subfolders that the walk counted as library folders move up. Other folders
                // stay, and then keep this folder from being deleted.
                if (n.StartsWith('.') || !enArbol.Contains(ruta + "/" + n)) continue;
                // If the parent already has a folder with that name, the moved one gets a name
                // like "Nombre (2)".
                var dest = Libre(Path.Combine(padre, n), esCarpeta: true);
                Directory.Move(d, dest);
                ReubicarCarpeta(d, dest);
            }

            // También las etiquetas sueltas de la carpeta se suben un nivel. Lo demás se queda
            // donde estaba.
            foreach (var f in Directory.GetFiles(dir))
            {
                var n = Path.GetFileName(f);
                if (n.StartsWith('.') || !n.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)) continue;
                var dest = Libre(Path.Combine(padre, n), esCarpeta: false);
                File.Move(f, dest);
                // Only files that already had an id have it moved. Other files get a fresh id when
                // they are next read.
                if (_idDe.TryGetValue(f, out var id)) Reubicar(id, dest);
            }

            // Sin etiquetas, la carpeta ya no es de la biblioteca: se quita la marca.
            try { File.Delete(Path.Combine(dir, Marca)); } catch { /* da igual que se quede o no */ }

            // Solo se borra la carpeta si no queda en ella nada más que archivos de relleno del
            // sistema; si queda algo de otra persona, la carpeta se deja.
            var restantes = Directory.EnumerateFileSystemEntries(dir)
                                     .Select(Path.GetFileName)
                                     .Where(n => n is not null && !EsRelleno(n!))
                                     .ToList();
            // Anything left besides system filler, including folders that were not moved, means
            // the folder stays on disk with its mark removed.
            if (restantes.Count == 0)
            {
                // Attributes are cleared first so that hidden or read-only filler files can still
                // be deleted. Directory.Delete fails if any of them remain.
                foreach (var f in Directory.GetFiles(dir))   // lo demás que vive ahí, ya da igual
                    try { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); } catch { }
                Directory.Delete(dir);
            }
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("Etiquetas en archivos: eliminar carpeta", ex); return "No se pudo eliminar la carpeta: " + ex.Message; }
    }

    private static string Libre(string ruta, bool esCarpeta)
    {
        bool Existe(string r) => esCarpeta ? Directory.Exists(r) : File.Exists(r);
        if (!Existe(ruta)) return ruta;
        var dir = Path.GetDirectoryName(ruta)!;
        var ext = esCarpeta ? "" : Path.GetExtension(ruta);
        var baseN = esCarpeta ? Path.GetFileName(ruta) : Path.GetFileNameWithoutExtension(ruta);
        // Numbering starts at 2, so the first copy of "X.etiqueta" is "X (2).etiqueta".
        for (int i = 2; ; i++)
        {
            var cand = Path.Combine(dir, $"{baseN} ({i}){ext}");
            if (!Existe(cand)) return cand;
        }
    }

    // --- La etiqueta escrita -------------------------------------------------

    /// <summary>Devuelve el motivo si el archivo no se pudo guardar.</summary>
    public string? Guardar(Etiquetador.Plantilla p)
    {
        if (string.IsNullOrWhiteSpace(p.Nombre)) return "Ponle un nombre a la etiqueta.";
        // Both width and height must be between 10 and 300 inclusive. A label of 10 × 300 passes,
        // and one of 9 × 50 fails.
        if (p.Ancho < 10 || p.Ancho > 300 || p.Alto < 10 || p.Alto > 300) return "El tamaño va de 10 a 300 mm por lado.";
        var nombre = p.Nombre.Trim();
        if (!NombreValido(nombre)) return AvisoNombre;
        try
        {
            var actual = p.Id > 0 ? RutaDe(p.Id) : null;
            var dir = RutaCarpeta(p.Carpeta);
            var ruta = Path.Combine(dir, nombre + Extension);

            // No se pisa la de otra en silencio: el nombre ha de ser único en todas las carpetas.
            if (Archivos().Any(a => (actual == null || !string.Equals(a, actual, Comp))
                                     && string.Equals(Path.GetFileNameWithoutExtension(a), nombre, StringComparison.CurrentCultureIgnoreCase)))
                return "Ya hay una etiqueta con ese nombre.";

            Directory.CreateDirectory(dir);

            // Lo que no se lleva en la pantalla también se conserva al volver a guardar: se toma
            // del archivo que ya había.
            Etiquetador.DatosEtiqueta? aparte = null;
            // Fields not kept on screen are read from the old file before it is overwritten or
            // deleted.
            if (actual != null && File.Exists(actual)) aparte = Etiquetador.DatosDeArchivo(actual);
            // A un archivo temporal y de ahí al sitio de verdad: si se va la luz a la mitad, la
            // etiqueta de antes queda entera en vez de a medias. El temporal no termina en
            // `.etiqueta`, para que la lista no lo lea si algún día llega a quedarse atrás.
            var aGuardar = ruta + ".guardando";
            // The temporary file sits in the destination folder, so the following File.Move stays
            // on the same volume.
            File.WriteAllText(aGuardar, Etiquetador.ArchivoJson(p, aparte));
            // The temporary file takes the creation date of the file it replaces, so the label
            // keeps its original creation date.
            if (actual != null && File.Exists(actual))
                try { File.SetCreationTime(aGuardar, File.GetCreationTime(actual)); } catch { /* la fecha no impide guardar */ }
            // When the label is saved in place, this overwrites its current file. When it has a
            // new name or folder, the uniqueness check above means nothing else is overwritten.
            File.Move(aGuardar, ruta, overwrite: true);

            // Si se renombra o se mueve una ya existente, el archivo de antes desaparece: sin esto
            // quedaría una copia en la carpeta o con el nombre de antes.
            if (actual != null && !string.Equals(actual, ruta, Comp) && File.Exists(actual)) File.Delete(actual);

            // A new id is given when the label has none, or when its id no longer maps to a path.
            // In both cases the file is treated as new.
            if (p.Id <= 0 || actual is null)
            {
                p.Id = IdDe(ruta);
                // An existing Creado value is kept. Only an empty one is filled with the current
                // time.
                if (p.Creado.Length == 0) p.Creado = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            else Reubicar(p.Id, ruta);   // un mismo id, aunque la etiqueta haya cambiado de carpeta o de nombre
            return null;
        }
        catch (Exception ex) { Bitacora.Escribir("Etiquetas en archivos: guardar", ex); return "No se pudo guardar la etiqueta: " + ex.Message; }
    }

    /// <summary>Papelera de Etiquetas: vive dentro de la misma carpeta de Etiquetas, en una
    /// subcarpeta oculta con punto, que el recorrido de la biblioteca salta.</summary>
    private string DirPapelera => Path.Combine(Raiz, Papelera);

    /// <summary>Diccionario nombre-de-archivo → { carpeta de origen, fecha/hora de la baja } que
    /// sobrevive entre sesiones. Así, reiniciar el programa no pierde la carpeta de procedencia.</summary>
    private Dictionary<string, Borrada> LeerIndice()
    {
        try
        {
            var ruta = Path.Combine(DirPapelera, Indice);
            if (File.Exists(ruta))
                return new(JsonSerializer.Deserialize<Dictionary<string, Borrada>>(File.ReadAllText(ruta)) ?? new(), Cmp);
        }
        catch { /* un índice que se echa a perder no tira abajo la consulta: se empieza sin él */ }
        return new(Cmp);
    }

    private void EscribirIndice(Dictionary<string, Borrada> ind)
    {
        // A write that fails is ignored. The moved file then has no index entry and later recovers
        // to the root.
        try { File.WriteAllText(Path.Combine(DirPapelera, Indice), JsonSerializer.Serialize(ind)); } catch { }
    }

    public void Eliminar(long id)
    {
        // An unknown id, or a file that is already gone, does nothing and reports no error.
        var ruta = RutaDe(id);
        if (ruta is null || !File.Exists(ruta)) return;

        Directory.CreateDirectory(DirPapelera);
        // Hiding the bin on Windows is best effort. On other systems the leading dot already hides
        // it.
        try { if (OperatingSystem.IsWindows()) File.SetAttributes(DirPapelera, File.GetAttributes(DirPapelera) | FileAttributes.Hidden); } catch { }

        var dest = Libre(Path.Combine(DirPapelera, Path.GetFileName(ruta)), esCarpeta: false);
        var ind = LeerIndice();
        // The index key is the final file name after Libre, for example "X (2).etiqueta", so two
        // deleted labels with the same name keep separate origin folders.
        ind[Path.GetFileName(dest)] = new(CarpetaDe(ruta), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        // The index entry is built before the move, but it is written only after the move
        // succeeds. A failed move leaves the index on disk unchanged.
        File.Move(ruta, dest);
        Reubicar(id, dest);
        EscribirIndice(ind);
    }

    public List<Etiquetador.Eliminada> Eliminadas()
    {
        var res = new List<Etiquetador.Eliminada>();
        if (!Directory.Exists(DirPapelera)) return res;

        var ind = LeerIndice();
        // The "*.etiqueta" filter leaves the index file, and anything else in the bin, out of the
        // list.
        foreach (var f in Directory.GetFiles(DirPapelera, "*" + Extension))
        {
            try
            {
                var p = Etiquetador.DeArchivoJson(File.ReadAllText(f));
                if (p is null) continue;
                ind.TryGetValue(Path.GetFileName(f), out var bo);
                // A file with no index entry shows the root as its origin and its last write time
                // as the deletion time.
                res.Add(new(IdDe(f), Path.GetFileNameWithoutExtension(f), bo?.Carpeta ?? "", p.Ancho, p.Alto, bo?.Cuando ?? File.GetLastWriteTime(f).ToString("yyyy-MM-dd HH:mm:ss")));
            }
            catch { }
        }
        // The ordinal sort works because Cuando always has the fixed "yyyy-MM-dd HH:mm:ss" format.
        // Only the 200 most recent deletions are returned.
        return res.OrderByDescending(e => e.Cuando, StringComparer.Ordinal).Take(200).ToList();
    }

    // Carpeta de origen y momento de la baja de una etiqueta que está en la papelera.
    private sealed record Borrada(string Carpeta, string Cuando);
}
