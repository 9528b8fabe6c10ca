using System.Text;
using System.Text.RegularExpressions;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    /// <summary>
    /// El correo al que el proveedor manda sus facturas electrónicas: se guarda una sola vez por
    /// proveedor. Se aprende de las facturas recibidas sin pisar uno ya guardado, y lo escrito a
    /// mano por el usuario lo reemplaza.
    /// </summary>
    public static class CorreoFacturacion
    {
        public const string OrigenXml = "Del XML de su factura";
        public const string OrigenCasilla = "Envió una factura a la casilla";
        public const string OrigenManual = "Escrito por ti";

        /// <summary>Normaliza igual en todas partes, para que no haya dos correos que parezcan distintos.</summary>
        public static string Normal(string? correo)
            => (correo ?? "").Trim().Trim('<', '>', '"', '\'').ToLowerInvariant();

        public static bool Valido(string? correo) => Patron.IsMatch(Normal(correo));

        /// <summary>
        /// A null RUT is turned into "" here, so every caller can pass null.
        /// </summary>
        private static string RutNormal(string rut) => FacturaCompraService.NormalizarRut(rut ?? "");

        /// <summary>El correo de facturación guardado para este proveedor, "" si todavía no hay.</summary>
        public static string De(string rut)
        {
            using var cn = Db.Open();
            return De(cn, rut);
        }

        /// <summary>
        /// Returns "" both when no provider row exists and when its email is empty.
        /// </summary>
        public static string De(SqliteConnection cn, string rut)
            => (Db.Scalar<string?>(cn,
                    @"SELECT IFNULL(correo_facturacion,'') FROM proveedores
                                  WHERE REPLACE(REPLACE(UPPER(rut), '.', ''), ' ', '') = $r AND IFNULL(borrado,0) = 0
                                  ORDER BY (TRIM(IFNULL(correo_facturacion,'')) = '') LIMIT 1",
                    ("$r", RutNormal(rut))) ?? "").Trim();

        /// <summary>RUT normalizado → correo, para cruzarlo listas enteras sin ir una a una.</summary>
        public static Dictionary<string, string> Todos()
        {
            Dictionary<string, string> PorRut = new();
            using var cn = Db.Open();
            foreach (var r in Db.Query(cn,
                         "SELECT rut, correo_facturacion FROM proveedores WHERE IFNULL(borrado,0) = 0 AND TRIM(IFNULL(correo_facturacion,'')) <> ''"))
            {
                // If two active rows share a normalized RUT, the last one read overwrites the
                // earlier one in the dictionary.
                PorRut[RutNormal(Convert.ToString(r["rut"]) ?? "")] = Convert.ToString(r["correo_facturacion"]) ?? "";
            }

            return PorRut;
        }

        /// <summary>
        /// ¿Este correo NO sirve como correo de facturación de un proveedor? Tres clases:
        /// 1) correos de plataformas gestoras de DTE y del propio SII;
        /// 2) correos automáticos del tipo noreply@;
        /// 3) el correo del PROPIO taller, sea el de la empresa o de alguno de sus usuarios.
        /// </summary>
        public static bool EsPropioONoSirve(SqliteConnection cn, string? correo)
        {
            string corto = Normal(correo);
            if (!Valido(corto))
            {
                return true;
            }

            // Valido already guaranteed exactly one '@', so both IndexOf calls find it.
            string dominio = corto[(corto.IndexOf('@') + 1)..];
            if (dominio == "evrera.cl" || dominio == "dte.evrera.cl" || dominio == "nordavan.cl"
                || dominio == "sii.cl" || dominio.EndsWith(".sii.cl", StringComparison.Ordinal))
            {
                return true;
            }

            string local = corto[..corto.IndexOf('@')];
            if (local.Contains("noreply") || local.Contains("no-reply")
                || local.Contains("no_reply") || local.Contains("donotreply"))
            {
                return true;
            }

            // UNION removes repeats. Empty values are dropped, though an empty email could not
            // reach this point anyway after Valido.
            return Db.Query(cn, "SELECT IFNULL(email,'') AS e FROM config_empresa UNION SELECT IFNULL(recovery_email,'') FROM usuarios")
                     .Select(r => Normal(Convert.ToString(r["e"])))
                     .Where(x => x.Length > 0)
                     .Contains(corto);
        }

        /// <summary>
        /// Aprende el correo de facturación de una factura recibida. Nunca pisa un correo ya
        /// guardado. Devuelve <c>true</c> si lo guardó.
        /// </summary>
        public static bool Aprender(string rut, string nombre, string correo, string origen)
        {
            // Any failure is logged and reported as "not saved", so a database error never reaches
            // the caller.
            try
            {
                using var cn = Db.Open();
                return Aprender(cn, rut, nombre, correo, origen);
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("CorreoFacturacion.Aprender", ex);
                return false;
            }
        }

        private static bool Aprender(SqliteConnection cn, string rut, string nombre, string correo, string origen)
        {
            string normal = Normal(correo);
            string normalRut = RutNormal(rut);
            // A normalized RUT shorter than 3 characters is rejected as unusable. This also covers
            // an empty or null RUT.
            if (normalRut.Length < 3 || EsPropioONoSirve(cn, normal))
            {
                return false;
            }

            // Un correo de la casilla que ya está en otro RUT no es de un solo proveedor: se
            // descarta y se borra donde se había aprendido por la casilla.
            if (origen == OrigenCasilla && Db.Scalar<long>(cn,
                    @"SELECT COUNT(*) FROM proveedores WHERE LOWER(TRIM(correo_facturacion)) = $c
                                              AND REPLACE(REPLACE(UPPER(rut), '.', ''), ' ', '') <> $r AND IFNULL(borrado,0) = 0",
                    ("$c", normal), ("$r", normalRut)) > 0L)
            {
                Db.Execute(cn,
                    @"UPDATE proveedores SET correo_facturacion = '', correo_facturacion_origen = '', actualizado_en = datetime('now','localtime')
                                  WHERE LOWER(TRIM(correo_facturacion)) = $c AND correo_facturacion_origen = $o",
                    ("$c", normal), ("$o", OrigenCasilla));
                return false;
            }

            // With duplicate RUTs, the lowest id is the one that gets updated. The same rule
            // applies in Guardar.
            var fila = Db.Query(cn,
                    @"SELECT id, IFNULL(correo_facturacion,'') AS cf FROM proveedores
                                   WHERE REPLACE(REPLACE(UPPER(rut), '.', ''), ' ', '') = $r AND IFNULL(borrado,0) = 0 ORDER BY id LIMIT 1",
                    ("$r", normalRut))
                .FirstOrDefault();
            if (fila is null)
            {
                // The RUT is stored as the caller wrote it. Every lookup normalizes both sides by
                // removing dots and spaces and uppercasing.
                Db.Execute(cn,
                    @"INSERT INTO proveedores (rut, razon_social, activo, correo_facturacion, correo_facturacion_origen)
                             VALUES ($r, $n, 1, $c, $o)",
                    ("$r", (rut ?? "").Trim()), ("$n", (nombre ?? "").Trim()), ("$c", normal), ("$o", origen));
                return true;
            }

            // A stored email is never replaced here, whatever its origin. Only Guardar overwrites.
            if ((Convert.ToString(fila["cf"]) ?? "").Trim().Length > 0)
            {
                return false;
            }

            Db.Execute(cn,
                @"UPDATE proveedores SET correo_facturacion = $c, correo_facturacion_origen = $o, actualizado_en = datetime('now','localtime')
                          WHERE id = $id",
                ("$c", normal), ("$o", origen), ("$id", fila["id"]));
            return true;
        }

        /// <summary>
        /// Guarda el correo de facturación del proveedor. Devuelve la razón por la que NO lo guardó
        /// (la muestra la UI), o <c>null</c> si se guardó.
        /// Lo escrito a mano por el usuario (<see cref="OrigenManual"/>) reemplaza al correo guardado.
        /// </summary>
        public static string? Guardar(string rut, string nombre, string correo)
        {
            string normal = Normal(correo);
            if (!Valido(normal))
            {
                return "Escribe un correo válido (ej.: facturas@proveedor.cl).";
            }

            using var cn = Db.Open();
            // Unlike Aprender, this does not check EsPropioONoSirve, so a typed email is accepted
            // even if it belongs to the company or a platform.
            string normalRut = RutNormal(rut);
            long id = Db.Scalar<long>(cn,
                "SELECT id FROM proveedores WHERE REPLACE(REPLACE(UPPER(rut), '.', ''), ' ', '') = $r AND IFNULL(borrado,0) = 0 ORDER BY id LIMIT 1",
                ("$r", normalRut));
            // An id of 0 is taken to mean no active provider with this RUT exists, so a new row is
            // inserted.
            if (id == 0)
            {
                Db.Execute(cn,
                    @"INSERT INTO proveedores (rut, razon_social, activo, correo_facturacion, correo_facturacion_origen)
                             VALUES ($r, $n, 1, $c, $o)",
                    ("$r", (rut ?? "").Trim()), ("$n", (nombre ?? "").Trim()), ("$c", normal), ("$o", OrigenManual));
            }
            else
            {
                Db.Execute(cn,
                    "UPDATE proveedores SET correo_facturacion = $c, correo_facturacion_origen = $o, actualizado_en = datetime('now','localtime') WHERE id = $id",
                    ("$c", normal), ("$o", OrigenManual), ("$id", id));
            }

            return null;
        }

        /// <summary>El RUT del emisor leído del XML de la factura, "" si no aparece.</summary>
        public static string RutEmisorDeXml(byte[] contenido)
        {
            // Only the first 20000 bytes are read, so a RUTEmisor tag further in returns "".
            // Latin1 maps every byte to one char, so any input decodes without error.
            string texto = Encoding.Latin1.GetString(contenido, 0, Math.Min(contenido.Length, 20000));
            // The RUT is returned as written, for example "76.123.456-K" keeps its dots and case.
            // Callers must normalize it before comparing.
            Match m = Regex.Match(texto, @"<RUTEmisor>\s*([0-9.]+-[0-9kK])\s*</RUTEmisor>");
            return m.Success ? m.Groups[1].Value : "";
        }

        // Un solo correo: algún @ y algún punto después.
        private static readonly Regex Patron = new Regex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled);
    }
}
