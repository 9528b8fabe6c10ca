using System;
using System.IO;
using PrivoRix.Data;

namespace PrivoRix.Services
{
    public static class Carpetas
    {
        // Se resuelve la primera vez que se usa, no al inicio.
        private static string? _descargas;
        /// <summary>
        /// The result is cached after the first call, so later changes to the folders or to
        /// XDG_DOWNLOAD_DIR are not picked up until the process restarts.
        /// </summary>
        public static string Descargas => _descargas ??= Resolver();

        /// <summary>Cómo se nombra ante el usuario la carpeta de descargas en cada plataforma.</summary>
        public static string DescargasNombre =>
            OperatingSystem.IsIOS()                       ? "Archivos › Gescom › Documentos" :
            OperatingSystem.IsAndroidVersionAtLeast(29)   ? "Descargas › Gescom" :
            OperatingSystem.IsAndroid()                   ? "los documentos de la app" :
                                                            "la carpeta Descargas";

        /// <summary>Subcarpeta de los documentos de la app donde se guardan los archivos en iOS.</summary>
        public const string SubcarpetaMovil = "Documentos";

        /// <summary>
        /// Prepara un fichero para mostrarlo en un aviso. En escritorio se muestra la ruta completa;
        /// en el teléfono, el nombre del destino y el del archivo, sin la ruta interna de la app.
        /// </summary>
        public static string ParaMostrar(string ruta) =>
            ParaMostrar(ruta, OperatingSystem.IsIOS() || OperatingSystem.IsAndroid(), DescargasNombre);

        /// <summary>Como <see cref="ParaMostrar(string)"/> pero con la plataforma y el nombre del destino
        /// como argumentos.</summary>
        public static string ParaMostrar(string ruta, bool movil, string lugar) =>
            movil ? $"{lugar}: {Path.GetFileName(ruta)}" : ruta;

        /// <summary>
        /// La ruta libre del <paramref name="nombreArchivo"/> dentro de una carpeta elegida por el
        /// usuario, añadiendo <c>" (n)"</c> si en esa carpeta ya hay un archivo con ese nombre. Distinta
        /// de <see cref="RutaLibre"/>, que trabaja siempre en la carpeta de descargas.
        /// </summary>
        public static string RutaLibreEn(string carpeta, string nombreArchivo)
        {
            // This name is not passed through Limpiar, so the caller must supply a valid file
            // name.
            string ext = Path.GetExtension(nombreArchivo);
            string baseNombre = Path.GetFileNameWithoutExtension(nombreArchivo);

            // Con una doble extensión terminada en ".cif" ("venta.xml.cif") el número se pone
            // delante de las dos: "venta (2).xml.cif".
            if (ext.Equals(".cif", StringComparison.OrdinalIgnoreCase) && Path.GetExtension(baseNombre).Length > 0)
            {
                // For example, "venta.xml.cif" becomes ext ".xml.cif" and base "venta". Only
                // ".cif" triggers this, so "venta.xml.zip" is numbered as "venta.xml (2).zip".
                ext = Path.GetExtension(baseNombre) + ext;
                baseNombre = Path.GetFileNameWithoutExtension(baseNombre);
            }

            var destino = Path.Combine(carpeta, baseNombre + ext);
            // Numbering starts at 2 because the unnumbered name counts as the first copy.
            int n = 2;
            // Between this check and the write, another process could create the same name; the
            // loop only guarantees the path was free when checked.
            while (File.Exists(destino))
            {
                destino = Path.Combine(carpeta, $"{baseNombre} ({n}){ext}");
                n++;
            }
            return destino;
        }

        /// <summary>
        /// La carpeta de descargas según la plataforma: en iOS, la subcarpeta de los documentos de la
        /// app; en Android, los documentos de la app; en escritorio, la de descargas del usuario.
        /// Se crea si no existe.
        /// </summary>
        private static string Resolver()
        {
            try
            {
                string carpeta;
                if (OperatingSystem.IsIOS())
                {
                    carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), SubcarpetaMovil);
                }
                else if (OperatingSystem.IsAndroid())
                {
                    carpeta = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
                else
                {
                    var usuario = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    // XDG_DOWNLOAD_DIR si existe; si no, Downloads en la carpeta del usuario y,
                    // si tampoco existe, Descargas.
                    var descargas = Environment.GetEnvironmentVariable("XDG_DOWNLOAD_DIR");
                    // The variable is used only if it is non-blank and names a folder that already
                    // exists; otherwise the fallback is Downloads under the user profile.
                    carpeta = !string.IsNullOrWhiteSpace(descargas) && Directory.Exists(descargas)
                        ? descargas
                        : Path.Combine(usuario, "Downloads");
                    // Descargas is chosen only when Downloads is missing and Descargas exists. If
                    // neither exists, Downloads is created below.
                    if (!Directory.Exists(carpeta))
                    {
                        var castellano = Path.Combine(usuario, "Descargas");
                        if (Directory.Exists(castellano)) carpeta = castellano;
                    }
                }

                // This does nothing if the folder exists. Any failure here or above ends in the
                // catch, which falls back to the database folder.
                Directory.CreateDirectory(carpeta);
                return carpeta;
            }
            catch
            {
                // Sin acceso a la carpeta: se usa la de la base de datos.
                return Path.GetDirectoryName(Db.DbPath)!;
            }
        }

        /// <summary>
        /// Ruta que no pisa nada en Descargas: si ya hay un archivo con ese nombre, se añade
        /// " (2)", " (3)"... antes de la extensión, igual que hace el propio sistema.
        /// </summary>
        public static string RutaLibre(string nombreBase, string extension)
        {
            // Only the base name is cleaned. The extension is appended exactly as received.
            var nombre = Limpiar(nombreBase);
            var destino = Path.Combine(Descargas, nombre + extension);
            int n = 2;
            while (File.Exists(destino))
            {
                destino = Path.Combine(Descargas, $"{nombre} ({n}){extension}");
                n++;
            }
            return destino;
        }

        /// <summary>
        /// Nombre seguro para el sistema de archivos: se conservan letras, dígitos, espacios,
        /// guiones, puntos y guiones bajos; el resto pasa a guion.
        /// </summary>
        public static string Limpiar(string nombre)
        {
            var sb = new System.Text.StringBuilder();
            foreach (var c in nombre)
                sb.Append(char.IsLetterOrDigit(c) || c is ' ' or '-' or '.' or '_' ? c : '-');
            // Spaces are trimmed before dots, so " .informe. " becomes "informe". A name left
            // empty, such as "..." or "", becomes "documento".
            var limpio = sb.ToString().Trim().Trim('.');
            return limpio.Length > 0 ? limpio : "documento";
        }
    }
}
