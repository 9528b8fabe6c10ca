using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Lo que completa el taller de compras: los tipos que usan las demás partes (calce, grupo,
/// etapa de la bandeja, bitácora), las normalizaciones de RUT, códigos y textos, el
/// reconocimiento con packs, el interruptor del ingreso real, las categorías del maestro y la
/// bandeja de facturas pendientes.
/// </summary>
public static partial class PrototipoCompras
{
    // ═════════════════════════════════════════════════════════════ tipos

    /// <summary>Contra qué calzó una línea de la factura (o si no calzó).</summary>
    public enum Calce
    {
        Ninguno, CodigoProveedor, CodigoPropio, CodigoParecido, CodigoBarras, DescripcionAprendida,
        ListaProveedor, NuevoAnterior, NombreExacto, Modelo, Sugerido, Pack, Ia, Elegido,
    }

    /// <summary>El género de lo que vende un proveedor.</summary>
    public enum Grupo { Inventario, Servicios, PorDecidir, Indeterminado }

    /// <summary>Cómo se compara el costo de hoy con el anterior del mismo producto.</summary>
    public enum ComparacionCosto { SinDato, Parecido, Distinto, MuyDistinto }

    /// <summary>En qué columna de la bandeja va una factura: por revisar, recién llegada sin
    /// detalle, o lista para entrar sola.</summary>
    public enum EtapaBandeja { Revisar, Llego, Lista }

    /// <summary>Una factura leída de un archivo (XML o PDF): su documento y sus líneas
    /// (código, descripción, cantidad, precio neto y detalle).</summary>
    public sealed record FacturaArchivo(Documento Doc,
        List<(string codigo, string desc, double qty, double precio, string dsc)> Lineas, string Archivo);

    /// <summary>Una fila de la bitácora de importación: qué pasó con cada producto, y su stock y
    /// costo antes y después.</summary>
    public sealed record LineaBitacora(
        string Fecha, string Accion, string Usuario, string Archivo, string Descripcion, string CodigoProveedor,
        string Producto, string Calce, double Cantidad, double Costo,
        double StockAntes, double StockDespues, double CostoAntes, double CostoDespues)
    {
        public string FechaTexto =>
            DateTime.TryParse(Fecha, out var d) ? d.ToString("dd-MM-yyyy HH:mm") : Fecha;

        public string AccionTexto => Accion switch
        {
            "INGRESO" => "Sumó stock",
            "NUEVO" => "Producto nuevo",
            "NOTA_CREDITO" => "Nota de crédito: restó stock",
            "YA_EN_COMPRAS" => "Ya estaba conciliada en Compras",
            "SERVICIO" => "Servicio o cargo",
            "DESHECHA" => "Deshecha",
            _ => Accion,
        };
    }

    public sealed partial class IndiceCodigos
    {
        /// <summary>
        /// El producto del maestro al que apunta un producto de la lista del proveedor: por su
        /// código de barras (nuestro o de algún proveedor) o por su código; null si no hay uno solo.
        /// </summary>
        public Candidato? PorProductoId(ListasProveedor.Item item)
        {
            foreach (var lst in new[]
            {
                item.Ean.Length > 0 ? Propios.GetValueOrDefault(CodigoNormal(item.Ean)) : null,
                item.Ean.Length > 0 ? CualquierProveedor.GetValueOrDefault(CodigoNormal(item.Ean)) : null,
                item.Codigo.Length > 0 ? CualquierProveedor.GetValueOrDefault(CodigoNormal(item.Codigo)) : null,
            })
                if (lst is { Count: 1 }) return lst[0];
            return null;
        }
    }

    // ═════════════════════════════════════════════════════════════ normalizaciones

    /// <summary>Puntaje de nombre (y razón de costos) desde el que una sugerencia se acepta: el
    /// costo es «parecido» entre 0,625 y 1,6 veces el anterior.</summary>
    public const double UmbralSugerencia = 0.625;

    /// <summary>Entre dos códigos de la misma línea (el SII puede mandar varios).</summary>
    public const string SeparadorCodigos = " / ";

    /// <summary>Clave de config con el margen de venta por defecto.</summary>
    private const string ClaveMargen = "compras_margen_venta";

    /// <summary>En mayúsculas y sin tildes: lo que se compara en nombres, tipos y categorías.</summary>
    public static string Norm(string? t) => BusquedaTexto.SinTildes(t).ToUpperInvariant().Trim();

    /// <summary>El RUT sin puntos ni espacios, en mayúscula: la forma con que se guarda y se compara.</summary>
    public static string RutLimpio(string? rut) => FacturaSiiParser.RutLimpio(rut ?? "");

    /// <summary>Un código para comparar: solo letras y dígitos, en mayúscula y sin ceros a la
    /// izquierda («00-123» = «123»).</summary>
    public static string CodigoNormal(string? codigo)
        => new string(Norm(codigo).Where(char.IsLetterOrDigit).ToArray()).TrimStart('0');

    /// <summary>Los códigos que trae el campo código de una línea, sin repetir.</summary>
    public static List<string> CodigosDeLinea(string? codigo)
        => (codigo ?? "").Split(new[] { SeparadorCodigos.Trim(), ";", ",", "\n", "\r", "\t" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(c => Regex.Replace(c, @"\s+", " ").Trim())
            .Where(c => c.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>El campo código ya ordenado: sus códigos unidos por <see cref="SeparadorCodigos"/>.</summary>
    public static string CodigoLimpio(string? codigo) => string.Join(SeparadorCodigos, CodigosDeLinea(codigo));

    /// <summary>El nombre que toma un producto nuevo: el de la factura, en mayúsculas y sin espacios de más.</summary>
    public static string NombreLimpio(string? nombre)
        => Regex.Replace(nombre ?? "", @"\s+", " ").Trim().ToUpper(Cl);

    internal static XElement? El(XElement? e, params string[] camino)
    {
        foreach (var nombre in camino)
        {
            if (e == null) return null;
            e = e.Elements().FirstOrDefault(x => x.Name.LocalName == nombre);
        }
        return e;
    }

    // ═════════════════════════════════════════════════════════════ reconocimiento

    /// <summary>El producto del maestro que tiene ese código de este proveedor, si lo hay.</summary>
    public static (long id, string codigo, string nombre)? ProductoConCodigoProveedor(SqliteConnection cn, string rut, string codigo)
    {
        var c = (codigo ?? "").Trim();
        if (c.Length == 0) return null;
        var r = Db.Query(cn, @"SELECT p.id, IFNULL(p.codigo,'') AS codigo, IFNULL(p.nombre,'') AS nombre
                                 FROM productos_codigos_proveedor x JOIN productos p ON p.id = x.producto_id
                                WHERE REPLACE(REPLACE(UPPER(x.proveedor_rut), '.', ''), ' ', '') = $r AND x.codigo = $c
                                  AND IFNULL(x.borrado, 0) = 0 AND p.activo = 1 ORDER BY x.id LIMIT 1",
            ("$r", RutLimpio(rut)), ("$c", c)).FirstOrDefault();
        return r == null ? null
            : (Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "");
    }

    /// <summary>Los productos del maestro con los que puede calzar una línea (activos, con stock, no packs).</summary>
    public static List<Candidato> ProductosMaestro(SqliteConnection cn)
        => Db.Query(cn, "SELECT id, IFNULL(codigo,'') AS codigo, IFNULL(nombre,'') AS nombre FROM productos WHERE activo = 1 AND es_pack = 0 AND manejainventario = 1 ORDER BY nombre")
            .Select(r => new Candidato(Convert.ToInt64(r["id"]), 0, Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? ""))
            .ToList();

    /// <summary>Para vincular a mano: los productos del maestro y, en la prueba, los nuevos pendientes.</summary>
    public static List<Candidato> ParaElegir()
    {
        using var cn = Db.Open();
        var lista = ProductosMaestro(cn);
        if (!ModoDirecto())
            lista.AddRange(Db.Query(cn, "SELECT id, IFNULL(codigo,'') AS codigo, IFNULL(nombre,'') AS nombre FROM proto_productos WHERE producto_id IS NULL ORDER BY nombre")
                .Select(r => new Candidato(0, Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "")));
        return lista;
    }

    /// <summary>Un pack escrito en la descripción: cuántas unidades trae, la descripción de la
    /// unidad (sin el pack) y el trozo que decía el pack.</summary>
    public sealed record PackEnTexto(double Unidades, string Abrev, string Texto);

    /// <summary>
    /// Busca en la descripción un pack de compra («PACK 6», «6 X 350 ML», «X 24 1,5 LTS»,
    /// «12 LATAS», «DOCENA»). Solo cuenta de 2 a 500 unidades; si no hay, son 1.
    /// </summary>
    public static PackEnTexto DetectarPack(string? descripcion)
    {
        var d = descripcion ?? "";
        PackEnTexto Con(Match m, double n, string resto)
        {
            var abrev = Regex.Replace(d.Remove(m.Index, m.Length).Insert(m.Index, " " + resto + " "), @"\s+", " ").Trim();
            return new PackEnTexto(n, abrev.Length > 0 ? abrev : d.Trim(), m.Value.Trim());
        }
        static bool Valido(double n) => n is >= 2 and <= 500;

        // 6 x 350 ML: el tamaño queda en la unidad.
        var m = RxNxTamano.Match(d);
        if (m.Success && double.TryParse(m.Groups[1].Value, out var n1) && Valido(n1))
            return Con(m, n1, m.Groups[2].Value + " " + m.Groups[3].Value);
        m = RxPackN.Match(d);
        if (m.Success && double.TryParse(m.Groups[1].Value, out var n2) && Valido(n2)) return Con(m, n2, "");
        m = RxPackPalabra.Match(d);
        if (m.Success)
        {
            var p = Norm(m.Value).Replace(" ", "");
            return Con(m, p is "DOCENA" ? 12 : 6, "");
        }
        m = RxXN.Match(d);
        if (m.Success && double.TryParse(m.Groups[1].Value, out var n3) && Valido(n3)) return Con(m, n3, "");
        m = RxNPack.Match(d);
        if (m.Success && double.TryParse(m.Groups[1].Value, out var n4) && Valido(n4)) return Con(m, n4, "");
        return new PackEnTexto(1, d.Trim(), "");
    }

    /// <summary>
    /// El reconocimiento completo de una línea: el de <see cref="ReconocerBase"/> más el pack.
    /// Con el código del proveedor manda lo que ese código ya tiene anotado por compra; si la
    /// descripción trae un pack y la línea entera no calzó bien, se busca la unidad sola.
    /// </summary>
    static Reconocimiento Reconocer(
        SqliteConnection cn, string? proveedorRut, string codigoProveedor, string descripcion,
        IReadOnlyList<Candidato>? maestro = null, IndiceCodigos? indice = null,
        string detalle = "", double costo = 0, IReadOnlyDictionary<long, double>? costos = null,
        Abreviaturas? abreviaturas = null, ListasProveedor.Indice? listaProveedor = null)
    {
        var r = ReconocerBase(cn, proveedorRut ?? "", codigoProveedor, descripcion, maestro, indice, detalle, costo, costos, abreviaturas, listaProveedor);
        if (r.Calce == Calce.CodigoProveedor)
        {
            var u = CodigosDeLinea(codigoProveedor).Select(c => Db.Scalar<double>(cn,
                    @"SELECT IFNULL(MAX(unidades), 1) FROM productos_codigos_proveedor
                       WHERE REPLACE(REPLACE(UPPER(proveedor_rut), '.', ''), ' ', '') = $r AND codigo = $c AND IFNULL(borrado, 0) = 0",
                    ("$r", RutLimpio(proveedorRut)), ("$c", c))).DefaultIfEmpty(1).Max();
            return u >= 2 ? r with { Unidades = u } : r;
        }
        var pack = DetectarPack(descripcion);
        if (pack.Unidades < 2) return r;
        // Lo que calzó por sus códigos o por lo aprendido es la unidad: solo falta cuántas trae.
        if (r.Calce is Calce.CodigoPropio or Calce.CodigoParecido or Calce.CodigoBarras or Calce.DescripcionAprendida or Calce.ListaProveedor)
            return r with { Unidades = pack.Unidades, NombreUnidad = pack.Abrev };
        var unidad = ReconocerBase(cn, proveedorRut ?? "", "", pack.Abrev, maestro, indice, detalle, costo / pack.Unidades, costos, abreviaturas, listaProveedor);
        if (unidad.Producto != null && unidad.Calce != Calce.Ninguno)
            return unidad with { Calce = Calce.Pack, Unidades = pack.Unidades, NombreUnidad = pack.Abrev,
                                 Nota = $"Pack de {pack.Unidades:0} ({pack.Texto})" + (unidad.Nota.Length > 0 ? ": " + unidad.Nota : "") };
        return r with { Unidades = pack.Unidades, NombreUnidad = pack.Abrev };
    }

    // ═════════════════════════════════════════════════════════════ ingreso real

    /// <summary>Modo directo: la factura entra derecho al maestro (productos, stock y costo de
    /// verdad) en vez de a las tablas de prueba.</summary>
    public static bool ModoDirecto() => Bandera("compras_modo_directo") || IngresoReal();

    /// <summary>El ingreso real quedó activado: es el inventario de verdad y ya no se limpia.</summary>
    public static bool IngresoReal() => Bandera("compras_ingreso_real");

    /// <summary>Deja las compras en ingreso real (y con eso en modo directo), de una vez.</summary>
    public static void ActivarIngresoReal()
    {
        using var cn = Db.Open();
        Db.Execute(cn, "INSERT OR REPLACE INTO config (clave, valor) VALUES ($c, '1')", ("$c", "compras_ingreso_real"));
    }

    /// <summary>Mientras no hay ingreso real la empresa está probando: acepta facturas de otros
    /// receptores y «Limpiar» deshace lo ingresado.</summary>
    public static bool EmpresaDePruebas() => !IngresoReal();

    private static bool Bandera(string clave)
    {
        try
        {
            using var cn = Db.Open();
            return Db.Scalar<string>(cn, "SELECT valor FROM config WHERE clave = $c", ("$c", clave))?.Trim() is "1" or "true";
        }
        catch { return false; }
    }

    // ═════════════════════════════════════════════════════════════ proveedores y categorías

    /// <summary>Los proveedores conocidos (fichas y facturas de compra), por RUT limpio.</summary>
    public static List<Proveedor> Proveedores() => ListasProveedor.ProveedoresConocidos();

    /// <summary>Lo que muestra el selector de «categoría para todas» antes de elegir una.</summary>
    public const string SinCategoria = "Sin categoría";

    public static List<Opcion> Categorias()
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT id, nombre FROM categorias WHERE activo = 1 ORDER BY nombre COLLATE NOCASE")
            .Select(r => new Opcion(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
    }

    public static List<Opcion> Subcategorias(long categoriaId)
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT id, nombre FROM subcategorias WHERE categoria_id = $c AND activo = 1 ORDER BY nombre COLLATE NOCASE", ("$c", categoriaId))
            .Select(r => new Opcion(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
    }

    public static List<string> NombresCategorias() => Categorias().Select(c => c.Nombre).ToList();

    /// <summary>Los nombres de las subcategorías de la categoría nombrada (sin mirar tildes ni mayúsculas).</summary>
    public static List<string> SubcategoriasDe(string? categoria)
    {
        if (string.IsNullOrWhiteSpace(categoria)) return new List<string>();
        using var cn = Db.Open();
        var id = IdCategoria(cn, categoria, false);
        return id is null ? new List<string>()
            : Db.Query(cn, "SELECT nombre FROM subcategorias WHERE categoria_id = $c AND activo = 1 ORDER BY nombre COLLATE NOCASE", ("$c", id))
                .Select(r => Convert.ToString(r["nombre"]) ?? "").Where(n => n.Length > 0).ToList();
    }

    /// <summary>
    /// El árbol de categorías de un minimarket y las palabras que llevan a cada subcategoría.
    /// Solo se usa si el maestro tiene ese árbol: sugiere la categoría de un producto nuevo por
    /// su nombre.
    /// </summary>
    public static class ClasificadorMinimarket
    {
        private static readonly (string Categoria, (string Sub, string[] Palabras)[] Subs)[] Arbol =
        {
            ("Bebidas", new[]
            {
                ("Gaseosas", new[] { "BEBIDA", "GASEOSA", "COCA", "PEPSI", "SPRITE", "FANTA", "SEVEN UP", "7UP", "BILZ", "PAP", "KEM", "CRUSH", "LIMON SODA", "GINGER" }),
                ("Aguas", new[] { "AGUA", "MINERAL", "CACHANTUN", "VITAL", "BENEDICTINO" }),
                ("Jugos", new[] { "JUGO", "NECTAR", "ANDINA", "WATTS", "ZUKO", "RESPIRO" }),
                ("Energéticas", new[] { "ENERGETIC", "RED BULL", "MONSTER", "SCORE", "ADRENALINE" }),
            }),
            ("Lácteos", new[]
            {
                ("Leches", new[] { "LECHE", "SOPROLE LECHE", "COLUN LECHE" }),
                ("Yogures", new[] { "YOGUR", "YOGHURT", "BATIDO", "LECHE CULTIVADA" }),
                ("Quesos", new[] { "QUESO", "QUESILLO", "MANTECOSO", "GAUDA", "PARMESANO" }),
                ("Mantequillas y margarinas", new[] { "MANTEQUILLA", "MARGARINA" }),
                ("Postres", new[] { "POSTRE", "FLAN", "LECHE ASADA", "SEMOLA", "MANJAR" }),
            }),
            ("Abarrotes", new[]
            {
                ("Arroz y legumbres", new[] { "ARROZ", "POROTO", "LENTEJA", "GARBANZO", "ARVEJA" }),
                ("Fideos y pastas", new[] { "FIDEO", "SPAGHETTI", "TALLARIN", "PASTA", "CORBATA", "ESPIRAL", "LASANA" }),
                ("Aceites", new[] { "ACEITE" }),
                ("Azúcar y endulzantes", new[] { "AZUCAR", "ENDULZANTE", "STEVIA", "SUCRALOSA" }),
                ("Harinas", new[] { "HARINA", "CHUCHOCA", "MAICENA", "POLENTA" }),
                ("Conservas", new[] { "CONSERVA", "ATUN", "JUREL", "SARDINA", "DURAZNO", "CHAMPINON", "CHOCLO", "PALMITO" }),
                ("Salsas y condimentos", new[] { "SALSA", "KETCHUP", "MAYONESA", "MOSTAZA", "SAL ", "PIMIENTA", "OREGANO", "COMINO", "CALDO", "VINAGRE", "MERKEN" }),
                ("Té, café e infusiones", new[] { "CAFE", "NESCAFE", "TE ", "INFUSION", "HIERBA", "MATE" }),
            }),
            ("Snacks y dulces", new[]
            {
                ("Galletas", new[] { "GALLETA", "OBLEA", "COOKIE", "TRITON", "MCKAY", "COSTA" }),
                ("Chocolates", new[] { "CHOCOLATE", "SUPER 8", "SAHNE", "TRENCITO", "CHOCMAN" }),
                ("Dulces y caramelos", new[] { "CARAMELO", "CHICLE", "GOMITA", "DULCE", "MASTICABLE", "CHUPETE" }),
                ("Papas fritas y snacks", new[] { "PAPAS FRITAS", "PAPA FRITA", "RAMITA", "SUFLE", "NACHO", "MANI", "SNACK", "CHEETOS", "DORITOS", "LAYS" }),
            }),
            ("Panadería", new[]
            {
                ("Pan", new[] { "PAN ", "HALLULLA", "MARRAQUETA", "PAN DE MOLDE", "IDEAL" }),
                ("Queques y pasteles", new[] { "QUEQUE", "PASTEL", "TORTA", "KUCHEN", "BROWNIE", "ALFAJOR" }),
            }),
            ("Carnes y fiambres", new[]
            {
                ("Fiambres", new[] { "JAMON", "SALAME", "MORTADELA", "PATE", "ARROLLADO" }),
                ("Cecinas", new[] { "VIENESA", "LONGANIZA", "CHORIZO", "SALCHICHA", "PRIETAS" }),
                ("Carnes", new[] { "CARNE", "POLLO", "CERDO", "VACUNO", "HAMBURGUESA", "TRUTRO", "PECHUGA" }),
            }),
            ("Congelados", new[]
            {
                ("Helados", new[] { "HELADO", "PALETA", "CASATA" }),
                ("Comidas congeladas", new[] { "CONGELAD", "PIZZA", "EMPANADA", "NUGGET", "PAPAS PRE FRITAS" }),
            }),
            ("Licores", new[]
            {
                ("Cervezas", new[] { "CERVEZA", "ESCUDO", "CRISTAL", "BECKER", "HEINEKEN", "CORONA", "KUNSTMANN", "AUSTRAL" }),
                ("Vinos", new[] { "VINO", "CABERNET", "CARMENERE", "MERLOT", "SAUVIGNON", "CHARDONNAY", "ESPUMANTE" }),
                ("Destilados", new[] { "PISCO", "RON", "WHISKY", "VODKA", "TEQUILA", "GIN ", "LICOR", "FERNET" }),
            }),
            ("Limpieza", new[]
            {
                ("Detergentes", new[] { "DETERGENTE", "SUAVIZANTE", "OMO", "ACE ", "DREFT" }),
                ("Lavalozas", new[] { "LAVALOZA", "QUIX", "MAGISTRAL" }),
                ("Cloro y desinfectantes", new[] { "CLORO", "DESINFECTANTE", "LYSOFORM", "LIMPIADOR", "CIF", "POETT" }),
                ("Papeles", new[] { "PAPEL HIGIENICO", "CONFORT", "TOALLA DE PAPEL", "NOVA", "SERVILLETA", "PANUELO" }),
                ("Bolsas", new[] { "BOLSA DE BASURA", "BOLSAS BASURA" }),
            }),
            ("Cuidado personal", new[]
            {
                ("Higiene bucal", new[] { "PASTA DENTAL", "CEPILLO DENTAL", "ENJUAGUE", "COLGATE", "ODONTINE" }),
                ("Cuidado del cabello", new[] { "SHAMPOO", "ACONDICIONADOR", "BALSAMO", "TINTURA" }),
                ("Jabones", new[] { "JABON", "GEL DE DUCHA" }),
                ("Desodorantes", new[] { "DESODORANTE", "ANTITRANSPIRANTE", "REXONA", "AXE", "DOVE" }),
                ("Higiene femenina y pañales", new[] { "TOALLA HIGIENICA", "TAMPON", "PROTECTOR DIARIO", "PANAL", "BABYSEC", "HUGGIES" }),
            }),
            ("Cigarrillos", new[]
            {
                ("Cigarrillos", new[] { "CIGARRILLO", "MARLBORO", "LUCKY", "BELMONT", "PALL MALL", "KENT", "TABACO" }),
            }),
            ("Mascotas", new[]
            {
                ("Alimento para mascotas", new[] { "PERRO", "GATO", "DOG CHOW", "CAT CHOW", "PEDIGREE", "WHISKAS", "MASCOTA" }),
            }),
        };

        /// <summary>El maestro tiene el árbol del minimarket: al menos la mitad de sus categorías.</summary>
        public static bool ArbolPresente(IEnumerable<string> categoriasMaestro)
        {
            var hay = categoriasMaestro.Select(Norm).ToHashSet();
            return Arbol.Count(a => hay.Contains(Norm(a.Categoria))) * 2 >= Arbol.Length;
        }

        /// <summary>La categoría y subcategoría que sugiere el nombre; vacías si ninguna palabra calza.
        /// Gana la palabra más larga que aparece en el nombre.</summary>
        public static (string Categoria, string Subcategoria) Clasificar(string? nombre)
        {
            var n = " " + Regex.Replace(Norm(nombre), @"[^A-Z0-9]+", " ").Trim() + " ";
            (string, string) mejor = ("", "");
            int largo = 0;
            foreach (var (cat, subs) in Arbol)
                foreach (var (sub, palabras) in subs)
                    foreach (var p in palabras)
                    {
                        var clave = " " + p.Trim() + (p.EndsWith(' ') ? " " : "");
                        if (clave.Length > largo && n.Contains(clave))
                        { mejor = (cat, sub); largo = clave.Length; }
                    }
            return mejor;
        }
    }

    // ═════════════════════════════════════════════════════════════ bandeja

    /// <summary>
    /// Mira las facturas de Compras que faltan por ingresar al inventario y las reparte en la
    /// bandeja: las que solo están en el registro del SII (sin detalle), las que entrarían solas y
    /// las que hay que revisar. Las de proveedores de servicios no se muestran: se cuentan en
    /// <see cref="OcultasPorServicios"/>.
    /// </summary>
    public static List<FichaBandeja> AnalizarPendientes()
    {
        var fichas = new List<FichaBandeja>();
        var importadas = ClavesImportadas();
        var descartadas = ClavesDescartadas();
        int ocultas = 0;

        using (var cn = Db.Open())
            foreach (var c in Db.Query(cn, @"SELECT f.id, f.fecha, f.rut_proveedor, IFNULL(f.razon_social_prov, '') AS razon, f.tipo_doc, f.folio,
                                                    IFNULL(f.monto_neto, 0) AS neto, IFNULL(f.iva, 0) AS iva, IFNULL(f.total, 0) AS total, IFNULL(f.giro_prov, '') AS giro
                                               FROM compras_factura f
                                              WHERE COALESCE(f.borrado, 0) = 0 AND f.pago <> 'ANULADO' AND f.tipo_doc <> $nc AND IFNULL(f.por_completar, 0) = 1
                                                AND NOT EXISTS (SELECT 1 FROM compras_factura_detalle d WHERE d.compra_id = f.id)
                                              ORDER BY f.fecha DESC, f.id DESC", ("$nc", "Nota de Crédito Electrónica")))
            {
                var doc = new Documento("compras:" + Convert.ToInt64(c["id"]), Convert.ToString(c["rut_proveedor"]) ?? "",
                    Convert.ToString(c["razon"]) ?? "", Convert.ToString(c["tipo_doc"]) ?? "", Convert.ToString(c["folio"]) ?? "",
                    Dia(Convert.ToString(c["fecha"])),
                    Convert.ToDouble(c["total"]), Convert.ToString(c["giro"]) ?? "", Convert.ToDouble(c["neto"]), Convert.ToDouble(c["iva"]), "");
                if (descartadas.Contains(ClaveDescarte(doc))) continue;
                fichas.Add(new FichaBandeja(doc, Convert.ToInt64(c["id"]), EtapaBandeja.Llego,
                    "Solo está en el registro del SII: falta su detalle", 0, 0, 0));
            }

        var clasificador = Clasificador.Armar();
        var hayArbol = ClasificadorMinimarket.ArbolPresente(NombresCategorias());
        foreach (var (doc, lineasDoc) in PendientesEnCompras())
        {
            if (importadas.Contains(Clave(doc.ProveedorRut, doc.Tipo, doc.Folio)) || descartadas.Contains(ClaveDescarte(doc)))
                continue;
            var compraId = doc.Codigo.StartsWith("compras:", StringComparison.Ordinal)
                && long.TryParse(doc.Codigo[8..], out var id) ? id : 0L;
            if (clasificador.ServiciosDecidido(doc.ProveedorRut)
                || clasificador.Clasificar(doc.ProveedorRut, doc.Giro, lineasDoc.Select(l => l.Descripcion)).Grupo == Grupo.Servicios)
            {
                ocultas++;
                continue;
            }

            List<LineaPrototipo> plan;
            try { plan = Planificar(doc.ProveedorRut, lineasDoc); }
            catch (Exception ex)
            {
                fichas.Add(new FichaBandeja(doc, compraId, EtapaBandeja.Revisar, ex.Message, lineasDoc.Count, 0, 0));
                continue;
            }
            AplicarElecciones(compraId, plan);
            try
            {
                if (hayArbol) SugerirCategorias(plan);
                SugerirPrecios(plan);
            }
            catch { /* sin sugerencias la factura igual se muestra */ }

            int nuevos = plan.Count(l => l.EsNuevo && !l.EsServicio);
            int dudosas = plan.Count(l => !l.EsServicio && (l.Pendiente || l.EsSugerido));
            bool lista = dudosas == 0 && ModoDirecto();
            var motivo = dudosas > 0 ? (dudosas == 1 ? "1 línea por decidir" : $"{dudosas} líneas por decidir")
                : !lista ? "Revisa y confirma la factura"
                : nuevos > 0 ? (nuevos == 1 ? "Todo reconocido; 1 producto nuevo con su categoría" : $"Todo reconocido; {nuevos} productos nuevos con su categoría")
                : "Todo reconocido";
            fichas.Add(new FichaBandeja(doc, compraId, lista ? EtapaBandeja.Lista : EtapaBandeja.Revisar, motivo, plan.Count, nuevos, dudosas)
            {
                Detalle = DetalleDe(plan),
            });
        }
        OcultasPorServicios = ocultas;
        return fichas;
    }

    private static string Dia(string? fecha) => (fecha ?? "").Length > 10 ? fecha![..10] : fecha ?? "";
}
