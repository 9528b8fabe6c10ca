using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.Data;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PrivoRix.Services
{
    /// <summary>
    /// Editor de etiquetas universal. Diseñás una etiqueta de cualquier tamaño
    /// con textos, códigos de barras y QR; el mismo diseño sirve para productos,
    /// precios, anaqueles y habilitaciones, y se amarra al origen (producto,
    /// cilindro, lista, archivo) según para qué sirva.
    /// </summary>
    public static partial class Etiquetador
    {
        public static (Plantilla, string) Recuperar(long id)
        {
            var repo = Archivos;
            // When a file repository is set, it does the restore and the database is not touched.
            if (repo != null) return repo.Recuperar(id);
            List<Dictionary<string, object>> filas;
            string nombre, nuevo;
            try
            {
                using var cn = Db.Open();
                // Only templates in the bin can be restored, and folders are never restored this
                // way.
                filas = Db.Query(cn, "SELECT nombre FROM etq_plantillas WHERE id = $id AND borrado = 1 AND uso <> 'carpeta'", ("$id", id));
                if (filas.Count == 0) return (null, "Esa etiqueta ya no está en la papelera.");
                nombre = Convert.ToString(filas[0]["nombre"]) ?? "";
                nuevo = nombre;
                // A restored template must not share a name with a live one, compared without
                // case, so the name gets a suffix until it is free. The first try adds "
                // (recuperada)", the next ones " (recuperada 2)", " (recuperada 3)" and so on.
                for (int i = 1; Db.Scalar<long>(cn, "SELECT COUNT(*) FROM etq_plantillas WHERE lower(nombre) = lower($n) AND borrado = 0", ("$n", nuevo)) > 0; i++)
                    nuevo = nombre + (i == 1 ? " (recuperada)" : $" (recuperada {i})");
                Db.Execute(cn, "UPDATE etq_plantillas SET borrado = 0, nombre = $n WHERE id = $id", ("$n", nuevo), ("$id", id));
            }
            catch (Exception ex) { Bitacora.Escribir("Etiquetador: recuperar", ex); return (null, "No se pudo recuperar la etiqueta: " + ex.Message); }
            // The template is reloaded from the list so the caller gets the name the loop may have
            // changed.
            return (Plantillas().FirstOrDefault(p => p.Id == id), null);
        }

        public static Plantilla Nueva(string modelo, double ancho, double alto, string nombre)
        {
            // The margin is 6% of the shorter side, kept between MargenGuia and 4 mm. For example,
            // a 100×80 label gives 4.8 mm, which is clamped to 4.
            double m = Math.Clamp(Math.Min(ancho, alto) * 0.06, MargenGuia, 4);
            double util = ancho - 2 * m;
            var p = new Plantilla { Nombre = nombre, Uso = UsoUniversal, Ancho = ancho, Alto = alto };
            var datos = Muestra();
            // The main font size grows with the label height. For example, a height of 30 mm gives
            // 7.8 pt, and the result is kept between 7 and 16 pt.
            double basePt = Math.Clamp(alto * 0.26, 7, 16);
            // The line height is the point size converted to mm, times 1.25 for leading.
            double saltoMm = basePt * PtAMm * 1.25;
            double ptN = Math.Clamp(alto * 0.19, 6, 10);
            switch (modelo)
            {
                case "codigo":
                    p.Piezas.Add(Barras(alto - 2 * m)); break;
                case "precio":
                    p.Piezas.Add(Texto("{nombre}", Math.Clamp(alto * 0.2, 6, 12), true, 0));
                    // The price goes just below the name line, that is the margin plus the name's
                    // line height plus a 0.6 mm gap.
                    p.Piezas.Add(Texto("{precio}", basePt, true, 2, m + Math.Clamp(alto * 0.2, 6, 12) * PtAMm * 1.25 + 0.6));
                    p.Piezas.Add(Barras(alto * 0.4)); break;
                case "qr":
                    // The QR code is square and limited by both the usable height and 45% of the
                    // usable width. The text sits to its right with a 2 mm gap.
                    double q = Math.Min(alto - 2 * m, util * 0.45);
                    p.Piezas.Add(new Pieza { Tipo = "qr", X = m, Y = (alto - q) / 2, W = q, H = q, Texto = "{codigo}" });
                    p.Piezas.Add(new Pieza { Tipo = "texto", X = m + q + 2, Y = m, W = util - q - 2, H = saltoMm * 2, Texto = "{nombre}", Pt = Math.Clamp(alto * 0.2, 6, 12), Negrita = true });
                    p.Piezas.Add(new Pieza { Tipo = "texto", X = m + q + 2, Y = alto - m - ptN * PtAMm * 1.25, W = util - q - 2, H = ptN * PtAMm * 1.25, Texto = "{codigo}", Pt = ptN }); break;
                case "texto":
                    // A plain text template centres its single line vertically.
                    p.Piezas.Add(Texto("Texto", basePt, true, 1, (alto - saltoMm) / 2)); break;
                case "blanco": break;
                default:
                    p.Piezas.Add(Texto("{nombre}", basePt, true, 0));
                    p.Piezas.Add(Barras(alto * 0.5)); break;
            }
            return p;

            Pieza Barras(double h2) => new Pieza { Tipo = "barras", X = m, Y = alto - m - h2, W = util, H = h2, Texto = "{codigo}", Pt = ptN };
            Pieza Texto(string t, double pt, bool neg, int orden, double yMm = -1)
            {
                double alt = pt * PtAMm * 1.25;
                double yy = yMm < 0 ? m : yMm;
                Pieza pz = new Pieza { Tipo = "texto", X = m, Y = yy, W = util, H = alt, Texto = t, Pt = pt, Negrita = neg };
                // Each text piece is adjusted against the sample data and the label width before
                // it is added.
                AjustarTexto(pz, datos, ancho);
                return pz;
            }
        }

        // ---- los campos de las plantillas: {gas} y {texto} se leen como {nombre} ----
        private static string Alias(string campo) => campo is "gas" or "texto" ? "nombre" : campo;

        /// <summary>El campo de una pieza: si el texto es solo una llave, ese campo;
        /// si no, el campo del rótulo que arma Partes.</summary>
        public static string CampoDe(Pieza p)
        {
            // A text that is just one placeholder uses that field directly. Anything else goes
            // through Partes.
            var sola = SoloLlave.Match((p.Texto ?? "").Trim());
            if (sola.Success) return Alias(sola.Groups[1].Value);
            return Partes(p).campo;
        }

        /// <summary>Los tres pedazos de un texto con exactamente una llave:
        /// Antes + {llave} + Después (p. ej. Antes = "Vencimiento: ", campo = fecha_venc).
        /// Sin llaves o con más de una, salen tres vacíos.</summary>
        public static (string antes, string campo, string despues) Partes(Pieza p)
        {
            string txt = p.Texto ?? "";
            var hs = Llave.Matches(txt);
            // With zero or several placeholders no single field can be named, so all three parts
            // come back empty.
            if (hs.Count != 1) return ("", "", "");
            var m = hs[0];
            // For example, "Vencimiento: {fecha_venc} hrs" splits into "Vencimiento: ", fecha_venc
            // and " hrs".
            return (txt[..m.Index], Alias(m.Groups[1].Value), txt[(m.Index + m.Length)..]);
        }

        /// <summary>
        /// An unknown field falls back to its own key as the display name.
        /// </summary>
        public static string NombreCampo(string campo)
            => Campos.FirstOrDefault(c => c.campo == campo).nombre ?? campo;

        /// <summary>Lee el archivo que trae los códigos y los precios — un JSON de filas
        /// guardado por el programa, un Excel o un CSV. De la planilla quedan solo las
        /// filas que traen algo.</summary>
        public static (List<List<string>> filas, string error) LeerArchivo(string ruta)
        {
            try
            {
                string ext = Path.GetExtension(ruta).ToLowerInvariant();
                List<List<string>> filas;
                if (ext == ExtensionDatos)
                    return (JsonSerializer.Deserialize<List<List<string>>>(File.ReadAllText(ruta)) ?? new List<List<string>>(), null);
                else if (ext is not (".xlsx" or ".csv" or ".txt"))
                    return (new List<List<string>>(), "Ese archivo no se puede leer: guarda la planilla como Excel (.xlsx) o como CSV.");
                else if (ext == ".xlsx")
                {
                    // la primera hoja
                    var hojas = XlsxLector.Leer(ruta);
                    // Only the first sheet is used, and an empty workbook gives no rows.
                    filas = hojas != null && hojas.Count > 0 ? hojas[0].Filas : new List<List<string>>();
                }
                else filas = LeerCsv(File.ReadAllBytes(ruta));
                // Rows whose cells are all blank are dropped. If nothing is left, the caller gets
                // the rows plus an error message.
                filas = filas.Where(f => f.Any(c => (c ?? "").Trim().Length > 0)).ToList();
                return filas.Count == 0
                    ? (filas, "El archivo no tiene filas con datos en su primera hoja.")
                    : (filas, null);
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("Etiquetador: leer archivo", ex);
                return (new List<List<string>>(), "No se pudo leer el archivo: " + ex.Message);
            }
        }

        /// <summary>Lee un archivo separado por ;, , o tabulador (el que se saca de cualquier planilla),
        /// con las comillas que manda la norma y UTF-8 antes que Latin-1.</summary>
        public static List<List<string>> LeerCsv(byte[] datos)
        {
            string texto;
            // The strict UTF-8 decoder throws on invalid bytes. That failure is the signal to read
            // the file as Latin-1 instead.
            try { texto = new UTF8Encoding(false, true).GetString(datos); }
            catch { texto = Encoding.Latin1.GetString(datos); }
            texto = texto.TrimStart('\uFEFF');
            string primera = texto.Split('\n')[0];
            // The separator is whichever of ';', ',' or tab shows up most in the first line. On a
            // tie the earlier one in the array wins, because the sort is stable, so a line with no
            // separators uses ';'.
            char sep = new[] { ';', ',', '\t' }.OrderByDescending(c => primera.Count(x => x == c)).First();
            var filas = new List<List<string>>();
            var fila = new List<string>();
            var campo = new StringBuilder();
            bool citado = false, inicio = true;
            for (int i = 0; i < texto.Length; i++)
            {
                char c = texto[i];
                if (citado)
                {
                    // Inside quotes, a doubled quote stands for one '"'. A single quote closes the
                    // field.
                    if (c == '"') { if (i + 1 < texto.Length && texto[i + 1] == '"') { campo.Append('"'); i++; } else citado = false; }
                    else campo.Append(c);
                    continue;
                }
                // A quote opens a quoted field only as the field's first character. A quote in the
                // middle of a field is kept as a literal character.
                if (c == '"' && inicio) { citado = true; inicio = false; continue; }
                if (c == sep) { fila.Add(campo.ToString()); campo.Clear(); inicio = true; continue; }
                // A '\r' outside quotes is dropped so CRLF files split like LF files. Inside
                // quotes it is kept.
                if (c == '\r') continue;
                if (c == '\n') { fila.Add(campo.ToString()); campo.Clear(); filas.Add(fila); fila = new List<string>(); inicio = true; continue; }
                campo.Append(c); inicio = false;
            }
            // This flushes a last line that has no newline. A trailing newline leaves both empty,
            // so it adds no empty row.
            if (campo.Length > 0 || fila.Count > 0) { fila.Add(campo.ToString()); filas.Add(fila); }
            return filas;
        }

        /// <summary>El campo que calza con el título de una columna del archivo: código,
        /// nombre, precio, lo que el título diga, sin tildes ni mayúsculas.</summary>
        public static string CampoParecido(string titulo)
        {
            string t = BusquedaTexto.SinTildes(titulo);
            // The order of the checks decides ties. A title with both "cod" and "precio" maps to
            // codigo, and one with "nombre" and "valor" maps to nombre.
            if (t.Contains("cod") || t.Contains("sku") || t.Contains("barra") || t.Contains("ean")) return "codigo";
            if (t.Contains("nombre") || t.Contains("descrip") || t.Contains("producto") || t.Contains("articulo") || t.Contains("detalle")) return "nombre";
            if (t.Contains("precio") || t.Contains("valor")) return "precio";
            return "";
        }

        /// <summary>Los datos de una fila del archivo: cada columna con su título como
        /// llave, más los campos de la etiqueta (codigo, nombre, precio) que calzan con
        /// algún título, la empresa y la fecha. Si dos o más columnas calzan con un mismo
        /// campo, queda la primera; la columna elegida como código siempre gana.</summary>
        public static Dictionary<string, string> DeFila(IReadOnlyList<string> titulos, IReadOnlyList<string> fila, string columnaCodigo = null)
        {
            // The fixed keys are always present, so {codigo}, {nombre} and {precio} resolve to an
            // empty string instead of being left out.
            var datos = new Dictionary<string, string>
            {
                ["codigo"] = "", ["nombre"] = "", ["precio"] = "", ["empresa"] = EmpresaSegura(), ["fecha"] = DateTime.Today.ToString("dd-MM-yyyy"),
            };
            var visto = new HashSet<string>();
            for (int c = 0; c < titulos.Count; c++)
            {
                string v = c < fila.Count ? (fila[c] ?? "").Trim() : "";
                // Every column is stored under its own title first. A matched field then
                // overwrites its key, even when a column is titled exactly "precio".
                datos[titulos[c]] = v;
                string toca = titulos[c] == columnaCodigo ? "codigo" : CampoParecido(titulos[c]);
                if (toca.Length == 0) continue;
                // The chosen code column always writes codigo. Any other matched field is written
                // only the first time it is seen.
                if (visto.Add(toca) || titulos[c] == columnaCodigo)
                    datos[toca] = v;
            }
            return datos;
        }

        /// <summary>Una etiqueta armada de una sola vez desde los títulos de una planilla:
        /// cada columna pasa a ser una línea de texto con su {título}, y —si se nombró la
        /// columna del código— un código de barras al pie. Todo con los tamaños que caben.</summary>
        public static Plantilla NuevaDesdeColumnas(double ancho, double alto, string nombre,
            IReadOnlyList<string> columnas, string columnaBarras, IReadOnlyDictionary<string, string> muestra)
        {
            var p = new Plantilla { Nombre = nombre, Uso = UsoUniversal, Ancho = ancho, Alto = alto };
            double m = Math.Clamp(Math.Min(ancho, alto) * 0.06, MargenGuia, 4);
            double ancho2 = ancho - 2 * m;
            bool conBarras = !string.IsNullOrEmpty(columnaBarras);
            double altoBarras = conBarras ? Math.Clamp(alto * 0.4, 8, 30) : 0;
            // The extra 1 mm is the gap between the text block and the barcode.
            double area = alto - 2 * m - altoBarras - (conBarras ? 1 : 0);
            int n = Math.Max(1, columnas.Count);
            // The font size is chosen so that n lines at 1.3 times their point height fill the
            // free area, kept between 5 and 14 pt.
            double ptFila = Math.Clamp(area / n / (PtAMm * 1.3), 5, 14);
            double y = m;
            for (int i = 0; i < columnas.Count; i++)
            {
                double h = ptFila * PtAMm * 1.25;
                // Lines that would run into the barcode band are dropped rather than shrunk
                // further.
                if (y + h > alto - m - altoBarras) break;
                p.Piezas.Add(new Pieza { Tipo = "texto", X = m, Y = Math.Round(y, 2), W = ancho2, H = Math.Round(h, 2),
                    Texto = "{" + columnas[i] + "}", Pt = Math.Round(ptFila, 1), Negrita = i == 0 });
                // The 0.3 mm is the spacing between consecutive lines.
                y += h + 0.3;
            }
            if (conBarras)
            {
                var b = new Pieza { Tipo = "barras", X = m, Y = alto - m - altoBarras, W = ancho2, H = altoBarras,
                    Texto = "{" + columnaBarras + "}", Pt = Math.Clamp(alto * 0.19, 6, 10) };
                AjustarBarras(b, muestra, ancho, true);
                p.Piezas.Add(b);
            }
            return p;
        }

        // ---- reparto: ponerle a cada una su dato -------------------------------------

        /// <summary>Lo que hay en un campo de datos para una muestra. {gas} y {texto}
        /// se leen como {nombre}, así un archivo que ya tenía el texto con los nombres
        /// viejos se sigue pintando. Una llave sin dato queda vacía.</summary>
        public static string Resolver(string texto, IReadOnlyDictionary<string, string> datos)
            => Llave.Replace(texto ?? "", m =>
                datos.TryGetValue(m.Groups[1].Value, out var v) ? v
                : datos.TryGetValue(Alias(m.Groups[1].Value), out var u) ? u : "");

        /// <summary>Datos de muestra para diseñar: con cilindros activos, el primer
        /// cilindro; si no, el primer producto con precio (los de código de 13 primero)
        /// o, si no hay, uno de mentira.</summary>
        public static Dictionary<string, string> Muestra()
        {
            try
            {
                using var cn = Db.Open();
                // el cilindro queda arriba solo cuando el comercio usa cilindros
                if (Session.ModulosActivos().Contains("cilindros"))
                {
                    var c = Db.Query(cn, "SELECT cc.codigo, IFNULL(p.nombre,'') AS gas FROM cil_cilindros cc LEFT JOIN productos p ON p.id = cc.producto_id WHERE cc.borrado = 0 ORDER BY cc.codigo LIMIT 1");
                    if (c.Count > 0)
                    {
                        var d = DeCilindro(Convert.ToString(c[0]["codigo"]) ?? "", Convert.ToString(c[0]["gas"]) ?? "");
                        // A sample cylinder gets a made-up price so that {precio} shows something
                        // while designing.
                        d["precio"] = "$12.990"; // los cilindros no tienen precio, pero sí el {precio} del reparto
                        return d;
                    }
                }
                var r = Db.Query(cn, @"SELECT p.codigo, p.nombre, p.precio_venta, IFNULL(p.precio_oferta,0) AS oferta, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                     FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.activo = 1 AND p.borrado = 0 AND IFNULL(p.rama,'') = '' AND p.precio_venta > 0
                                    ORDER BY length(p.codigo) = 13 DESC, p.id LIMIT 1");
                if (r.Count > 0)
                    return DeProducto(new EtiquetasService.ProductoEtq(0, Convert.ToString(r[0]["codigo"]) ?? "", Convert.ToString(r[0]["nombre"]) ?? "",
                        Convert.ToDouble(r[0]["precio_venta"] ?? 0), Convert.ToDouble(r[0]["oferta"] ?? 0), Convert.ToString(r[0]["unidad"]) ?? ""));
            }
            catch (Exception ex) { Bitacora.Escribir("Etiquetador: muestra", ex); }
            var m = Libre("ABC-000123", "Nombre");
            m["precio"] = "$12.990"; // no hay productos: muestra de mentira con precio
            return m;
        }

        /// <summary>
        /// If the company name cannot be read, it becomes empty so that building the data does not
        /// fail.
        /// </summary>
        private static string EmpresaSegura() { try { return EtiquetasService.Empresa(); } catch { return ""; } }

        public static Dictionary<string, string> DeProducto(EtiquetasService.ProductoEtq p) => new()
        {
            ["codigo"] = p.Codigo, ["nombre"] = p.Nombre,
            ["precio"] = p.Precio > 0 ? EtiquetasService.Plata(p.Precio) : "",
            ["oferta"] = p.Oferta > 0 && p.Oferta < p.Precio ? EtiquetasService.Plata(p.Oferta) : "",
            ["unidad"] = p.Unidad, ["empresa"] = EmpresaSegura(), ["fecha"] = DateTime.Today.ToString("dd-MM-yyyy"),
        };

        public static Dictionary<string, string> DeCilindro(string codigo, string gas) => new()
        {
            ["codigo"] = codigo, ["nombre"] = gas, ["gas"] = gas, ["precio"] = "",
            ["empresa"] = EmpresaSegura(), ["fecha"] = DateTime.Today.ToString("dd-MM-yyyy"),
        };

        public static Dictionary<string, string> Libre(string codigo, string nombre) => new()
        {
            ["codigo"] = codigo, ["nombre"] = nombre, ["texto"] = nombre, ["precio"] = "",
            ["empresa"] = EmpresaSegura(), ["fecha"] = DateTime.Today.ToString("dd-MM-yyyy"),
        };

        /// <summary>Rubros disponibles para filtrar la lista.</summary>
        public static List<(long id, string nombre)> Categorias()
        {
            using var cn = Db.Open();
            return Db.Query(cn, "SELECT c.id, c.nombre FROM categorias c WHERE c.borrado = 0 AND EXISTS (SELECT 1 FROM productos p WHERE p.categoria_id = c.id AND p.borrado = 0 AND p.activo = 1) ORDER BY c.nombre")
                .Select(r => (Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
        }

        public static List<(long id, string nombre)> Subcategorias(long categoriaId)
        {
            using var cn = Db.Open();
            return Db.Query(cn, @"SELECT s.id, s.nombre FROM subcategorias s WHERE s.borrado = 0 AND s.categoria_id = $c
                               AND EXISTS (SELECT 1 FROM productos p WHERE p.subcategoria_id = s.id AND p.borrado = 0 AND p.activo = 1) ORDER BY s.nombre",
                ("$c", categoriaId)).Select(r => (Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
        }

        public static List<Item> Items(long categoriaId, long subcategoriaId, string buscar, int max = 1500)
        {
            using var cn = Db.Open();
            // An empty search becomes '%%', which the query treats as "no filter".
            string b = "%" + (buscar ?? "").Trim().ToLowerInvariant() + "%";
            var rs = Db.Query(cn, $@"SELECT p.id, p.codigo, p.nombre, p.precio_venta, IFNULL(p.precio_oferta,0) AS oferta, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
                                      FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
                                     WHERE p.activo = 1 AND p.borrado = 0 AND ($c = 0 OR p.categoria_id = $c) AND ($s = 0 OR p.subcategoria_id = $s)
                                       AND ($b = '%%' OR lower(p.nombre) LIKE $b OR lower(p.codigo) LIKE $b
                                            OR EXISTS (SELECT 1 FROM cil_cilindros cc WHERE cc.producto_id = p.id AND cc.borrado = 0 AND lower(cc.codigo) LIKE $b))
                                     ORDER BY p.nombre LIMIT {max}",
                ("$c", categoriaId), ("$s", subcategoriaId), ("$b", b));
            // los códigos de los cilindros: cada uno da su etiqueta del producto
            var cils = Db.Query(cn, "SELECT producto_id, codigo FROM cil_cilindros WHERE borrado = 0 AND estado <> 'eliminado' ORDER BY codigo")
                .GroupBy(r => Convert.ToInt64(r["producto_id"] ?? 0)).ToDictionary(g => g.Key, g => g.Select(r => Convert.ToString(r["codigo"]) ?? "").ToList());
            var lista = new List<Item>();
            string palabra = (buscar ?? "").Trim();
            foreach (var r in rs)
            {
                string nombre = Convert.ToString(r["nombre"]) ?? "", unidad = Convert.ToString(r["unidad"]) ?? "";
                double precio = Convert.ToDouble(r["precio_venta"] ?? 0, CultureInfo.InvariantCulture), oferta = Convert.ToDouble(r["oferta"] ?? 0, CultureInfo.InvariantCulture);
                // A product with cylinders gives one item per cylinder code, with no price,
                // instead of one product item.
                if (cils.TryGetValue(Convert.ToInt64(r["id"]), out var códigos) && códigos.Count > 0)
                {
                    // si la búsqueda calza con un pedazo de código y no con el nombre,
                    // salen solo las etiquetas de los cilindros que calzan
                    var mis = palabra.Length > 0 && códigos.Any(c => c.Contains(palabra, StringComparison.OrdinalIgnoreCase))
                              && !nombre.Contains(palabra, StringComparison.OrdinalIgnoreCase)
                              ? códigos.Where(c => c.Contains(palabra, StringComparison.OrdinalIgnoreCase)) : códigos;
                    lista.AddRange(mis.Select(c => new Item(c, nombre, 0, 0, unidad)));
                }
                else lista.Add(new Item(Convert.ToString(r["codigo"]) ?? "", nombre, precio, oferta, unidad));
                // The limit counts items after the cylinder expansion.
                if (lista.Count >= max) break;
            }
            return lista;
        }

        /// <summary>El logo de la empresa (el de Config), guardado: se vuelve a leer
        /// recién cuando el logo cambia.</summary>
        private static Avalonia.Media.Imaging.Bitmap Logo()
        {
            try
            {
                var d = ImpresionDialogo.LogoEmpresa();
                if (d == null) return null;
                // The bitmap is cached against the Base64 text of the logo and decoded again only
                // when that text changes. Any error means no logo.
                if (_logo != null && _logoDe == d.Value.Base64) return _logo;
                using var ms = new System.IO.MemoryStream(Convert.FromBase64String(d.Value.Base64));
                _logo = new Avalonia.Media.Imaging.Bitmap(ms);
                _logoDe = d.Value.Base64;
                return _logo;
            }
            catch { return null; }
        }

        // ---- color y degradé: lo que se ve en la cara de la etiqueta ----
        // Ambos se guardan como #AARRGGBB (o #RRGGBB, que se toma como opaco); el
        // degradé va del color inicial al final con el ángulo dado.
        public static Color? ColorDe(string hex)
        {
            string h = (hex ?? "").Trim();
            if (h.Length == 0) return null;
            if (!h.StartsWith('#')) h = "#" + h;
            // Only #RRGGBB and #AARRGGBB are accepted. Short forms and names give null.
            return h.Length is 7 or 9 && Color.TryParse(h, out var c) ? c : null;
        }
        /// <summary>
        /// A missing or bad ink colour falls back to black.
        /// </summary>
        private static IBrush TintaDe(Pieza p) => ColorDe(p.Tinta) is { } c ? new ImmutableSolidColorBrush(c) : Brushes.Black;
        private static IBrush RellenoDe(Pieza p)
        {
            // Without a first fill colour there is no fill at all. Without a second one the fill
            // is solid.
            if (ColorDe(p.Relleno) is not { } a) return null;
            if (ColorDe(p.Relleno2) is not { } b) return new ImmutableSolidColorBrush(a);
            var (ax, ay, bx, by) = p.GradPuntos();
            // The start is kept in [0, 0.99] and the end at least 0.01 past it. An end at or
            // before the start means 1. For example, start 0.5 and end 0.2 give 0.5 and 1.
            double g0 = Math.Clamp(p.GradInicio, 0, 0.99), g1 = Math.Clamp(p.GradFin <= g0 ? 1 : p.GradFin, g0 + 0.01, 1);
            var g = new LinearGradientBrush { StartPoint = new RelativePoint(ax, ay, RelativeUnit.Relative), EndPoint = new RelativePoint(bx, by, RelativeUnit.Relative) };
            // Repeating each colour at the edges leaves solid bands before the start and after the
            // end, with the blend only in between.
            g.GradientStops.Add(new GradientStop(a, 0)); g.GradientStops.Add(new GradientStop(a, g0));
            g.GradientStops.Add(new GradientStop(b, g1)); g.GradientStops.Add(new GradientStop(b, 1));
            return g;
        }
    }
}
