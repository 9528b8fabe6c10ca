using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace PrivoRix.Services;

/// <summary>
/// Taller de compras basado en archivos de prueba.
/// Todo queda aislado en tablas proto_*, sin tocar productos ni stock.
/// </summary>
public static partial class PrototipoCompras
{
    public sealed partial record Documento(
        string Codigo, string ProveedorRut, string ProveedorNombre,
        string Tipo, string Folio, string Fecha, double Monto,
        string Giro = "", double Neto = 0, double Iva = 0,
        string FolioRef = "");

    public sealed record Resultado(long ImportacionId, int Lineas, int Existentes, int Nuevos, int Pendientes,
        IReadOnlyList<string> Detalle);

    public sealed record Reconocimiento(Candidato Producto, Calce Calce, string Nota = "", string CodigoBarras = "", double Unidades = 1, string NombreUnidad = "");

    /// <summary>Tabla de abreviaturas que este negocio ya aprendió.</summary>
    public sealed class Abreviaturas
    {
        /// <summary>
        /// Case-insensitive keys, so "bat", "Bat" and "BAT" all hit one entry.
        /// </summary>
        private readonly Dictionary<string, string> _d = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Abreviaturas obvias que conviene saber sin haberlas visto nunca.</summary>
        private static readonly (string a, string p)[] DePartida =
        {
            ("BAT", "BATERIA"),   ("BATT", "BATERIA"),
            ("CARG", "CARGADOR"), ("PANT", "PANTALLA"),
            ("AUD", "AUDIFONOS"), ("PROT", "PROTECTOR"),
            ("SM", "SAMSUNG"), ("SAMS", "SAMSUNG"),
            ("ORIG", "ORIGINAL"), ("NEG", "NEGRO"), ("BCO", "BLANCO"), ("BLAN", "BLANCO"),
            ("CAB", "CABLE"), ("ADAP", "ADAPTADOR"),
        };

        public static Abreviaturas Cargar(SqliteConnection cn)
        {
            var ab = new Abreviaturas();
            // Built-in pairs load first so they work even before the table exists; learned rows
            // may replace them.
            foreach (var (a, p) in DePartida) ab._d[a] = p;
            try
            {
                // Rows come out lowest count first and overwrite the built-in pairs, so for an
                // abbreviation stored with several words the most-seen one is written last and
                // kept.
                foreach (var r in Db.Query(cn, "SELECT abrev, palabra FROM compras_abreviaturas ORDER BY veces"))
                    ab._d[Convert.ToString(r["abrev"]) ?? ""] = Convert.ToString(r["palabra"]) ?? "";
            }
            catch { /* tabla aún no creada */ }
            return ab;
        }

        /// <summary>Desarma las abreviaturas de una descripción para comparar.</summary>
        public string Expandir(string texto) =>
            string.Join(" ", System.Text.RegularExpressions.Regex.Split(texto ?? "", @"\s+")
                .Select(t => _d.TryGetValue(Norm(t).Trim('.'), out var p) ? p : t));

        /// <summary>Memoriza qué abrevia este producto. Solo cuando el vínculo
        /// es claro: una palabra corta de la factura que adentro del nombre
        /// del producto calza con una larga (BAT = BATERIA, no BATERIA = BATERIA).
        /// Así cada documento enseña un poco más y el programa aprende solo.</summary>
        public static void Aprender(SqliteConnection cn, string descripcion, string nombreProducto)
        {
            var doc = FacturaSiiParser.Tokenizar(descripcion).Select(x => x.ToUpperInvariant()).Distinct().ToList();
            var prod = FacturaSiiParser.Tokenizar(nombreProducto).Select(x => x.ToUpperInvariant()).Distinct().ToList();
            // Only all-letter product words the invoice did not already spell out can be the long
            // form, so a word present on both sides never teaches anything.
            var largas = prod.Where(t => !doc.Contains(t) && t.All(char.IsLetter)).ToList();   // las que la factura no decía igual
            foreach (var ab in doc.Where(t => !prod.Contains(t) && t.Length >= 2 && t.All(char.IsLetter)))
            {
                // la palabra del producto de que sería abreviatura
                var pal = largas.Where(w => w.Length > ab.Length && w[0] == ab[0] && EnOrden(ab, w)).ToList();
                // Zero or several matches are both skipped: "BAT" against a product holding
                // "BATERIA" and "BATIDORA" stays unlearned rather than guessing.
                if (pal.Count != 1) continue;            // sin vínculo claro: no se adivina
                // Update first, insert only when no row changed, so a repeated pair raises its
                // count instead of adding a duplicate row.
                if (Db.Execute(cn, "UPDATE compras_abreviaturas SET veces = veces + 1 WHERE abrev = $a AND palabra = $p",
                               ("$a", ab), ("$p", pal[0])) == 0)
                    Db.Execute(cn, "INSERT INTO compras_abreviaturas (abrev, palabra) VALUES ($a, $p)",
                               ("$a", ab), ("$p", pal[0]));
            }
        }

        /// <summary>
        /// True when every letter of the abbreviation appears in the word in the same order, gaps
        /// allowed: "BCO" fits "BLANCO", "BOC" does not.
        /// </summary>
        private static bool EnOrden(string ab, string palabra)
        { int i = 0; foreach (var c in palabra) if (i < ab.Length && c == ab[i]) i++; return i == ab.Length; }
    }


    /// <summary>El <b>género</b> de lo que el taller compró y el motivo por el
    /// que se le asignó.</summary>
    public sealed record Clasificacion(Grupo Grupo, string Motivo);

    /// <summary>Para no hacer una consulta por producto, el clasificador se
    /// arma <b>una sola vez</b> por confirmación: todas las inferencias juntas,
    /// y cada pregunta es una consulta a memoria.</summary>
    public sealed partial class Clasificador
    {
        private readonly Dictionary<string, bool> _marcas;
        private readonly Dictionary<string, int> _compras;
        private readonly HashSet<string> _prueba;
        private Clasificador(Dictionary<string, bool> marcas, Dictionary<string, int> compras, HashSet<string> prueba)
        { _marcas = marcas; _compras = compras; _prueba = prueba; }

        /// <summary>
        /// Opens its own connection and reads everything once, so later questions need no database
        /// access.
        /// </summary>
        public static Clasificador Armar()
        {
            using var cn = Db.Open();
            // Compra de repuestos por proveedor, para desempatar el caso volátil.
            var compras = new Dictionary<string, int>();
            // Counts only lines whose product keeps inventory, using the reconciled product when
            // present, and skips deleted invoices.
            foreach (var r in Db.Query(cn, @"SELECT f.rut_proveedor AS rut, COUNT(*) AS n FROM compras_factura f
                                              JOIN compras_factura_detalle d ON d.compra_id = f.id
                                              JOIN productos p ON p.id = IFNULL(d.producto_id_conciliado, d.producto_id)
                                             WHERE IFNULL(f.borrado, 0) = 0 AND p.manejainventario = 1 GROUP BY f.rut_proveedor"))
            {
                // Several raw RUT spellings can normalize to one key, so counts are added up
                // instead of overwritten.
                var rk = EmparejadorCompras.NormRut(Convert.ToString(r["rut"]));
                compras[rk] = compras.GetValueOrDefault(rk) + Convert.ToInt32(r["n"]);
            }
            // Proveedores cuyas importaciones de prueba ya calzaron con productos existentes.
            var prueba = new HashSet<string>(
                Db.Query(cn, "SELECT DISTINCT proveedor_rut FROM proto_importaciones WHERE existentes > 0")
                  .Select(r => EmparejadorCompras.NormRut(Convert.ToString(r["proveedor_rut"]))));
            return new Clasificador(EmparejadorCompras.TiposProveedor(cn), compras, prueba);
        }

        /// <summary>Vende servicios y nunca entró a ninguna factura.</summary>
        public bool ServiciosDecidido(string rut)
        {
            var rk = EmparejadorCompras.NormRut(rut);
            // Marked as services-only and with no parts purchase on record; a supplier missing
            // from the marks is never decided.
            return _marcas.TryGetValue(rk, out var m) && !m && !_compras.ContainsKey(rk);
        }

        /// <summary>Vende servicios y tiene compra registrada: le compramos de
        /// los dos. Colegio y bodega al mismo tiempo.</summary>
        public bool ServiciosDudoso(string rut)
        {
            var rk = EmparejadorCompras.NormRut(rut);
            // Same services mark, but parts purchases exist, so the supplier sells both and stays
            // ambiguous.
            return _marcas.TryGetValue(rk, out var m) && !m && _compras.ContainsKey(rk);
        }

    }
}
