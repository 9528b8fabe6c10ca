using System.Text.RegularExpressions;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>
/// 10.3.23 - factura de compra «ronda 2». De un vistazo, cuando la factura trae solo
/// el código del proveedor y un nombre cualquiera: por el código que ES el producto,
/// por otro código del mismo producto, por la descripción que ya enseñaste, porque el
/// proveedor tenía el mismo producto con otro código, porque el código del proveedor
/// termina igual al nuestro, por el modelo entre corchetes... y SIEMPRE con lo que sale,
/// para que nada se invente. Si nada calza, es NUEVO y queda pendiente, como hasta hoy.
/// </summary>
public static partial class PrototipoCompras
{
    static Reconocimiento ReconocerBase(
        SqliteConnection cn, string proveedorRut, string codigoProveedor, string descripcion,
        IReadOnlyList<Candidato>? maestro = null, IndiceCodigos? indice = null,
        string detalle = "", double costo = 0, IReadOnlyDictionary<long, double>? costos = null,
        Abreviaturas? abreviaturas = null, ListasProveedor.Indice? listaProveedor = null)
    {
        // The RUT is cleaned once here. Every key that includes the supplier, rut + "|" + code,
        // depends on this same form.
        var rut = RutLimpio(proveedorRut);
        // Un índice de TODA la corrida: recorrer la base entera por cada línea
        // se nota apenas la factura trae algunas decenas de líneas.
        var ix = indice ?? IndiceCodigos.Armar(cn);
        var codigos = CodigosDeLinea(codigoProveedor);

        // 1) El código es de este proveedor y apunta a un producto: es ESE, sin dudar.
        foreach (var cod in codigos)
        {
            // The supplier's own code wins over everything else, even over a barcode that is ours
            // for another product.
            var por = ProductoConCodigoProveedor(cn, rut, cod);
            if (por != null)
                return new(new(por.Value.id, 0, por.Value.codigo, por.Value.nombre),
                    Calce.CodigoProveedor);
        }

        // 2) Nuestro propio código de barras / PLU / interno.
        foreach (var cod in codigos)
        {
            var filas = Db.Query(cn,
                "SELECT id, codigo, nombre FROM productos WHERE codigo = $c AND activo = 1 AND es_pack = 0 AND manejainventario = 1 LIMIT 2",
                ("$c", cod));
            // The query uses LIMIT 2, so a code shared by two products is not taken as a match and
            // the search moves on.
            if (filas.Count == 1)
                return new(new(Convert.ToInt64(filas[0]["id"]), 0,
                    Convert.ToString(filas[0]["codigo"]) ?? "", Convert.ToString(filas[0]["nombre"]) ?? ""),
                    Calce.CodigoPropio);
        }

        // 3) No calzó el código completo: uno que va CONTENIDO en él (10.3.16).
        //    Distingue los códigos que se VEN PARECIDO sin serlo - 20103 / 20104 -
        //    donde lo seguro era darle un código nuevo.
        Candidato? parecido = null;
        // Empty normalised codes are skipped. Without this, every line with a blank code would
        // look up the "" key.
        foreach (var cod in codigos.Select(CodigoNormal).Where(k => k.Length > 0))
            foreach (var lst in new[]
            {
                ix.DeProveedor.GetValueOrDefault(rut + "|" + cod),
                ix.Propios.GetValueOrDefault(cod),
            })
            {
                if (lst == null || lst.Count == 0) continue;
                // A single owner returns at once. With several owners only the first is kept, and
                // it is offered only after steps 4 and 5 fail.
                if (lst.Count == 1)
                    return new(lst[0], Calce.CodigoParecido);
                // ??= keeps the first ambiguous list found, in the order of the codes and then
                // supplier before own.
                parecido ??= lst[0];
            }

        // 3b) Código de BARRAS en la factura, buscado en CUALQUIER lado (10.3.20):
        //     el EAN que el proveedor te manda YA es el tuyo de otro producto,
        //     así que revisar solo el suyo no alcanzaba.
        foreach (var cod in codigos.Where(EsCodigoBarras).Select(CodigoNormal))
            if (ix.CualquierProveedor.GetValueOrDefault(cod) is { Count: 1 } xs)
                return new(xs[0], Calce.CodigoBarras, "", codigos.First(EsCodigoBarras));

        // 4) La descripción IDÉNTICA a una que ya enseñaste.
        var n = DescripcionNormal(descripcion);
        // The learned description has to point to exactly one product. If two products were taught
        // the same text, the step is skipped.
        if (n.Length > 0 && ix.Descripciones.GetValueOrDefault(rut + "|" + n) is { Count: 1 } d1)
            return new(d1[0], Calce.DescripcionAprendida);

        // 4b) La LISTA DE PRECIOS del proveedor (10.3.21): la más segura después del
        //     código que nos dio él, y habla en SU lenguaje.
        var conLista = listaProveedor?.Buscar(codigos, descripcion);
        if (conLista != null)
        {
            // A price-list entry counts only if its product is still in the index; otherwise the
            // search falls through to 4c.
            var sugerida = ix.PorProductoId(conLista);
            if (sugerida != null)
                return new(sugerida, Calce.ListaProveedor,
                    "En la lista del proveedor: " + conLista.Codigo);
        }

        // 4c) Un código CONTENIDO en la descripción o el detalle (10.3.21):
        //     «TALADRO CANON 80130151 MTA», «... EAN: 8595523019513».
        var enTexto = CodigosEnTexto(descripcion + " " + detalle)
            .Where(c => !codigos.Contains(c.codigo)).ToList();
        // The first barcode found in the text is remembered even if it matches nothing. It travels
        // as the EAN of later results so it can be saved.
        var barrasTxt = enTexto.Find(c => c.barras).codigo ?? "";
        foreach (var (codTxt, esBarras) in enTexto.Where(c => c.barras))
            foreach (var lst in new[] { ix.Propios.GetValueOrDefault(CodigoNormal(codTxt)),
                                        ix.CualquierProveedor.GetValueOrDefault(CodigoNormal(codTxt)) })
                if (lst is { Count: 1 })
                    return new(lst[0], Calce.CodigoBarras,
                        "Código de barras en el texto: " + codTxt, codTxt);

        // 5) Un código del PROVEEDOR que ya apareció en otra descripción tuya.
        foreach (var cod in codigos)
        {
            var row = Db.Query(cn,
                @"SELECT p.id, p.codigo, p.nombre FROM proto_codigos_proveedor c JOIN proto_productos p ON p.id = c.proto_id
                                        WHERE p.producto_id IS NULL AND c.codigo = $c AND c.proveedor_rut = $r LIMIT 1",
                ("$c", cod), ("$r", rut)).FirstOrDefault();
            // The product id stays 0 and the proto id is filled in, so this result points to a
            // pending new product, not the catalogue.
            if (row != null)
                return new(new(0, Convert.ToInt64(row["id"]), Convert.ToString(row["codigo"]) ?? "", Convert.ToString(row["nombre"]) ?? ""),
                    Calce.NuevoAnterior);
        }

        // Un código que lo tienen varios productos: se propone el primero, para revisar.
        if (parecido != null)
            return new(parecido, Calce.Sugerido,
                "Ese código lo tienen varios productos: revisa");

        // 6) El MODELO, que es mucho más específico que la palabra de género.
        //    Si UN producto tiene estas mismas letras y números, no es «algo de
        //    disco»: es el mismo. Debe calzar en AMBOS sentidos (contenga o no la
        //    otra, con o sin guión): sobre la palabra de género no.
        foreach (var (mod, barras) in enTexto.Where(c => !c.barras))
        {
            var k = mod.ToUpperInvariant();
            // Take(2) is enough to tell whether a model is unique. A model shared by two names is
            // not accepted.
            var hit = ix.Nombres.Where(x => x.Tokens.Contains(k)).Take(2).ToList();
            if (hit.Count == 1
                && NumerosCompatibles(descripcion, hit[0].Nombre.Nombre))
                return new(hit[0].Nombre, Calce.Modelo,
                    $"Mismo modelo ({mod}): revisa", barrasTxt);
        }

        var extra = barrasTxt.Length > 0 ? "Código de barras en el texto: " + barrasTxt
            : enTexto.Count > 0 ? "Modelo en el texto: " + enTexto[0].codigo : "";
        var ean = barrasTxt;
        // Oye el nombre EN VIVO (10.3.23 03-3): si ya lo escribiste y coincide, sale al
        // tiro, en Nuevo Anterior: se busca SIEMPRE, no solo cuando el nombre llegó vacío.
        var n2 = Norm(descripcion);
        // This reads every pending proto product for each line and takes the first whose
        // normalised name contains the whole description.
        if (n2.Length > 0
            && Db.Query(cn, "SELECT id, codigo, nombre FROM proto_productos WHERE producto_id IS NULL")
                 .FirstOrDefault(r => Norm(Convert.ToString(r["nombre"])).Contains(n2)) is { } proto)
            return new(new(0, Convert.ToInt64(proto["id"]), Convert.ToString(proto["codigo"]) ?? "", Convert.ToString(proto["nombre"]) ?? ""),
                Calce.NuevoAnterior, extra, ean);

        // Se lee el maestro UNA vez por corrida: la exigencia era apretarse por
        // cada línea, y una droguería da unas decenas por factura.
        var lista = maestro ?? ProductosMaestro(cn);
        // The description must be contained in exactly one master name. Two hits mean it is
        // ambiguous and fall through to ranking.
        if (n2.Length > 0 && lista.Where(c => Norm(c.Nombre).Contains(n2)).Take(2).ToList() is { Count: 1 } porMaestro)
            return new(porMaestro[0], Calce.NombreExacto, extra, ean);

        // Lo que tipeaste como la FACTURA lo viene (10.3.25): antes se calzaba
        // contra lo mal escrito.
        var calzada = (abreviaturas ?? Abreviaturas.Cargar(cn)).Expandir(descripcion);
        Reconocimiento? aliasCand = null;
        var aliasKey = 0.0;
        if (ix.Alias.Count > 0)
        {
            foreach (var (prod, key) in FacturaSiiParser.Rankear(calzada,
                ix.Alias.Select((a, i) => new ProductoSii { Id = i, Codigo = a.c.Codigo, Nombre = a.texto }), 8))
            {
                // The ranking is taken in descending score, so the first score under the threshold
                // ends the loop.
                if (key < UmbralSugerencia) break;
                // Id was set to the alias's position in ix.Alias, so it indexes back into that
                // list.
                var a = ix.Alias[(int)prod.Id];
                // «HARO3T60B» y «HARO3T71B» no son el mismo aunque compartan formato
                if (!NumerosCompatibles(calzada, a.texto) || VariantesDistintas(calzada, a.texto)) continue;
                var quien = a.rut == rut ? "este proveedor" : a.etiqueta.Length > 0 ? a.etiqueta : "otro proveedor";
                aliasCand = new(a.c, Calce.Sugerido,
                    $"Así lo factura {quien}: «{a.texto}»", ean);
                aliasKey = key;
                break;
            }
        }

        // La propuesta se apenda y rankea UNA sola vez (10.3.23), calculando el
        // costo SOLO del ganador - antes se apendaba de nuevo por cada empate.
        var pool = lista.Select(c => new ProductoSii { Id = c.MaestroId, Codigo = c.Codigo, Nombre = c.Nombre });
        foreach (var (prod, key) in FacturaSiiParser.Rankear(calzada, pool, 8))
        {
            // An alias with a strictly higher score beats the best master candidate. On a tie, the
            // master candidate is kept.
            if (aliasCand != null && aliasKey > key) return aliasCand;
            // Below 0.5 nothing is proposed. Between 0.5 and UmbralSugerencia a candidate is
            // accepted only when its cost is Parecido.
            if (key < 0.5) break;
            if (!NumerosCompatibles(calzada, prod.Nombre) || VariantesDistintas(calzada, prod.Nombre))
                continue;
            // Dos artículos del mismo nombre (10.3.16): el de un COSTO muy parecido
            // al anterior gana, y si no, se avisa que es PROPUESTA, nunca algo cerrado.
            var antes = costos?.GetValueOrDefault(prod.Id, 0) ?? 0;
            var comp = ComparaCosto(costo, antes);
            // A weak name match can only be saved by a similar cost. With no cost on record,
            // SinDato, it is skipped.
            if (key < UmbralSugerencia && comp != ComparacionCosto.Parecido) continue;
            var nota = comp == ComparacionCosto.Parecido
                ? "Costo parecido al anterior ($" + antes.ToString("#,##0", Cl) + ")"
                : comp is ComparacionCosto.Distinto or ComparacionCosto.MuyDistinto
                    ? "Ojo: el costo anterior era $" + antes.ToString("#,##0", Cl)
                    : extra;
            // Elegirlo tal cual: el nombre y los precios quedan con los de la
            // FACTURA (l.Nombre), que es lo que estás comprando hoy.
            return new(new(prod.Id, 0, prod.Codigo, prod.Nombre), Calce.Sugerido, nota, ean);
        }

        // Si nada calzó mejor, la sugerencia del alias (son iguales tipo a tipo)
        if (aliasCand != null) return aliasCand;

        // Lo que el proveedor DIJO de este artículo (10.3.39): no lo resuelve, pero
        // orienta; y si no calza a nadie, queda nuestra propia descripción.
        var enLista = listaProveedor?.Parecido(descripcion);
        if (enLista != null)
            return ix.PorProductoId(enLista) is { } deLista
                ? new(deLista, Calce.Sugerido, "Parecido en la lista del proveedor: " + enLista.Descripcion, ean)
                : new(null!, Calce.Ninguno, $"Parecido en la lista del proveedor: {enLista.Descripcion} ({enLista.Codigo})", ean);

        // Producto is left null on purpose for Ninguno; callers check r.Producto == null to treat
        // the line as new.
        return new(null!, Calce.Ninguno, extra, ean);
    }

    /// <summary>
    /// Dos variantes nombradas: la misma palabra de color o de acabado en los dos
    /// lados, pero una que el producto no tiene - «ADHESIVO TIRA PELO CLARO/OSCURO».
    /// </summary>
    public static bool VariantesDistintas(string a, string b)
    {
        // Only words made of letters with at least 3 characters take part, so numbers, sizes and
        // short abbreviations never count as variants.
        var la = FacturaSiiParser.Tokenizar(a).Where(x => x.Length >= 3 && x.All(char.IsLetter)).ToHashSet();
        var lb = FacturaSiiParser.Tokenizar(b).Where(x => x.Length >= 3 && x.All(char.IsLetter)).ToHashSet();
        // A difference has to exist in both directions. A name that only adds words, such as a
        // brand, still passes; two different colours do not.
        return la.Except(lb).Any() && lb.Except(la).Any();
    }

    public static ComparacionCosto ComparaCosto(double ahora, double antes)
    {
        // A missing or zero cost on either side gives SinDato, never a comparison. This also keeps
        // the division from using zero.
        if (ahora <= 0 || antes <= 0) return ComparacionCosto.SinDato;
        var r = ahora / antes;
        // The ratio is now/before. Example: 1200 against 1000 gives 1.2, which counts as Parecido
        // if it is at or above UmbralSugerencia. 2500 against 1000 gives 2.5, which is Distinto.
        // 5000 against 1000 gives 5, which is MuyDistinto.
        return r is >= UmbralSugerencia and <= 1.6 ? ComparacionCosto.Parecido
            : r is >= 1.0 / 3 and <= 3 ? ComparacionCosto.Distinto
            : ComparacionCosto.MuyDistinto;
    }

    /// <summary>Sin acentos y con los separadores corridos a espacio: lo que se guarda por descripción.</summary>
    public static string DescripcionNormal(string? t) => Regex.Replace(Norm(t), @"\s+", " ");

    /// <summary>El modelo de la descripción: para mostrarlo.</summary>
    public static HashSet<string> PalabrasModelo(string? texto) =>
        Palabras(texto).Where(EsModelo).ToHashSet();

    static IEnumerable<string> Palabras(string? texto) =>
        Regex.Split(Norm(texto), @"[\s,;()\[\]/:]+").Select(t => t.Trim('.', '-', '*', '#')).Where(t => t.Length > 0);

    /// <summary>
    /// A model needs 5 to 20 characters, both letters and digits, and must not be a size. It needs
    /// at least 2 digits if it has a hyphen and at least 3 if it does not.
    /// </summary>
    public static bool EsModelo(string t) =>
        t.Length is >= 5 and <= 20 && FormaModelo.IsMatch(t) && !Medida.IsMatch(t)
        && t.Count(char.IsLetter) > 0 && t.Count(char.IsDigit) > 0
        && (t.Contains('-') ? t.Count(char.IsDigit) >= 2 : t.Count(char.IsDigit) >= 3);

    /// <summary>EAN-8 / UPC-A / EAN-13 / ITF-14 con su dígito de control verificado.</summary>
    public static bool EsCodigoBarras(string t)
    {
        // Accepts only the lengths of EAN-8, UPC-A, EAN-13 and ITF-14 and only digits; a string of
        // one repeated digit is rejected even if its check digit would pass.
        if (t.Length is not (8 or 12 or 13 or 14) || !t.All(char.IsDigit)
            || t.Distinct().Count() == 1) return false;       // 88888888 no es un código
        int suma = 0;
        // Walks from the digit before the check digit towards the left, weighting 3, 1, 3, ...
        // Example for 4006381333931: the weighted sum of the first twelve digits is 89, and (10 -
        // 89 % 10) % 10 = 1, which equals the last digit.
        for (int i = t.Length - 2; i >= 0; i--)
            suma += (t[i] - '0') * ((t.Length - 2 - i) % 2 == 0 ? 3 : 1);
        // The outer % 10 turns a remainder of 0 into check digit 0 instead of 10.
        return (10 - suma % 10) % 10 == t[^1] - '0';
    }

    /// <summary>Los códigos que vienen DENTRO de la descripción o el detalle (rescate).</summary>
    public static List<(string codigo, bool barras)> CodigosEnTexto(string? texto)
    {
        var outv = new List<(string, bool)>();
        foreach (var t in Palabras(texto))
        {
            // A barcode is checked first, so a valid EAN is never listed a second time as a model.
            // Duplicates are dropped, and the order of first appearance is kept.
            if (EsCodigoBarras(t)) { if (!outv.Contains((t, true))) outv.Add((t, true)); continue; }
            if (EsModelo(t) && !outv.Contains((t, false))) outv.Add((t, false));
        }
        return outv;
    }

    /// <summary>Si ninguno trae números las dos no se contradicen.</summary>
    public static bool NumerosCompatibles(string? a, string? b)
    {
        HashSet<string> Nums(string? t) => FacturaSiiParser.Tokenizar(t).Where(x => x.Any(char.IsDigit)).ToHashSet();
        var na = Nums(a); var nb = Nums(b);
        // When either text has no tokens with digits the two texts pass. Otherwise they must share
        // at least one such token exactly, so "60B" against "71B" fails.
        return na.Count == 0 || nb.Count == 0 || na.Overlaps(nb);
    }

    /// <summary>
    /// Una línea de la factura ya reconocida, con TODO lo que el formulario necesita
    /// para mostrarla: el qué, contra qué calzó, por cuánto y con qué costo.
    /// Así las dos puertas (la rápida por XML y la paso a paso) hacen EXACTAMENTE lo mismo.
    /// </summary>
    public static List<LineaPrototipo> Planificar(
        string? proveedorRut, IEnumerable<(string codigo, string descripcion, double cantidad, double costo)> lineas) =>
        Planificar(proveedorRut, lineas.Select(l => (l.codigo, l.descripcion, l.cantidad, l.costo, "")));

    /// <summary>Además de los precios TOMA el detalle (10.3.21): las medidas y el código están ahí.</summary>
    public static List<LineaPrototipo> Planificar(
        string? proveedorRut,
        IEnumerable<(string codigo, string descripcion, double cantidad, double costo, string detalle)> lineas)
    {
        using var cn = Db.Open();
        // The master, index, abbreviations, list and costs are all loaded once here and passed to
        // every line.
        var maestro = ProductosMaestro(cn);
        // Los índices se hacen UNA vez por corrida con TODA la factura, no por
        // línea: la exigencia de antes re-armaba la base entera por cada una.
        var idx = IndiceCodigos.Armar(cn);
        // Las conversiones y los alias de COMPRA, una sola vez (10.3.25)
        var abrev = Abreviaturas.Cargar(cn);
        // La lista del proveedor y sus propios apodos (10.3.39)
        var lista = ListasProveedor.Indice.Cargar(cn, proveedorRut);
        // Costo de cada producto, para decidir entre dos del mismo nombre
        var costos = Db.Query(cn,
            "SELECT id, IFNULL(NULLIF(costo, 0), costo_promedio) AS k FROM productos WHERE activo = 1")
            .ToDictionary(r => Convert.ToInt64(r["id"]),
                          r => r["k"] is null or DBNull ? 0.0 : Convert.ToDouble(r["k"]));
        // Trae al último costo ENTRADO de cada producto: el último gana (12.7.5).
        foreach (var f in Db.Query(cn,
            @"SELECT d.producto_id_conciliado AS pid, d.neto FROM compras_factura_detalle d JOIN compras_factura f ON f.id = d.compra_id
                                          WHERE d.conciliado = 1 AND d.neto > 0 AND COALESCE(f.borrado, 0) = 0 AND d.producto_id_conciliado IS NOT NULL
                                            AND REPLACE(REPLACE(UPPER(f.rut_proveedor), '.', ''), ' ', '') = $r ORDER BY f.fecha, d.id", ("$r", RutLimpio(proveedorRut))))
            costos[Convert.ToInt64(f["pid"])] = Convert.ToDouble(f["neto"]);
        // Modo directo (12.8.2): con banda, la línea se sugiere al tiro; si no, se deja elegido el camino más simple.
        var directo = ModoDirecto();
        HashSet<(string, string)> servicios;
        // If the list of marked services cannot be read, the plan still goes on with an empty set
        // instead of failing the whole invoice.
        try { servicios = EmparejadorCompras.ServiciosMarcados(cn); }
        catch { servicios = new(); }
        return lineas.Select(x => (codigo: CodigoLimpio(x.codigo), x.descripcion, x.cantidad, x.costo, x.detalle))
            .Select(l =>
        {
            var r = Reconocer(cn, proveedorRut, l.codigo, l.descripcion, maestro, idx, l.detalle, l.costo, costos, abrev, lista);
            // El código de la FACTURA: si falta, el de la lista del proveedor -
            // y le avisa, que tiene que enterarse él también (10.3.39).
            var enLista = lista.Buscar(CodigosDeLinea(l.codigo), l.descripcion);
            // A blank invoice code is filled from the supplier's price list; the note further down
            // tells about it.
            var codigoFactura = l.codigo.Trim().Length > 0 ? l.codigo.Trim() : enLista?.Codigo ?? "";
            var esServicio = EmparejadorCompras.EsServicio(servicios, proveedorRut, l.descripcion);
            // Ya sabe a qué producto va, por sus identificadores (código, EAN o plu):
            // marcarla como servicio ata UN producto a la descripción, SIN revisarlo.
            // Un revisor lo sugiere apenas la descripción parece de servicio, nunca lo aplica.
            var sugerirServicio = esServicio is false
                && r.Calce is not (Calce.CodigoProveedor or Calce.CodigoPropio or Calce.CodigoParecido
                    or Calce.DescripcionAprendida or Calce.CodigoBarras or Calce.ListaProveedor)
                && EmparejadorCompras.PareceLineaServicio(l.descripcion);
            var linea = new LineaPrototipo
            {
                ServicioRecordado = esServicio is true,
                ServicioSugerido = sugerirServicio,
                EsServicio = esServicio is true || sugerirServicio,
                Directo = directo,
                CodigoProveedor = codigoFactura,
                Descripcion = l.descripcion.Trim(),
                Cantidad = l.cantidad,
                Costo = l.costo,
                // el detalle solo va si TRAE algo que la descripción no dice
                Detalle = DescripcionNormal(l.detalle) == DescripcionNormal(l.descripcion) ? "" : l.detalle.Trim(),
                Nota = l.costo <= 0 ? "Sin costo en la factura (muestra o regalo): entra al stock con costo $0"
                    : r.Nota.Length > 0 ? r.Nota
                    : enLista != null && l.codigo.Trim().Length == 0 ? "Código de la lista del proveedor: " + enLista.Codigo : "",
                // Si no calzó con nada, queda su nombre, PASADO A MAYÚSCULAS: el SII
                // manda todo en mayúscula y es opuesto al resto de Torrenex (12.8.8).
                // Con producto calzado el nombre no se toca - el guardado ni lo usa.
                Nombre = NombreLimpio(r.Producto == null && r.NombreUnidad.Length > 0 ? r.NombreUnidad : l.descripcion),
                Producto = r.Producto,
                Calce = r.Calce,
                UnidadesPorPack = r.Unidades,
            };
            // Dos o más unidades y con código de barras: conviene GUARDARLO como pack de
            // venta (11.36.2). Se marca solo; y en modo automático el emparejador se
            // pregunta si lo crea y lo elige (jul 2026).
            linea.CrearPackVenta = linea.UnidadesPorPack >= 2 && linea.CodigoBarrasFactura.Length > 0;

            // El código de BARRAS de la factura: si el SII no lo mandó aparte va en
            // el código del proveedor, y se guarda como CÓDIGO ALTERNATIVO (o como
            // código propio si el producto es nuevo) - así la próxima vez entra escaneando.
            var ean = CodigosDeLinea(l.codigo).FirstOrDefault(EsCodigoBarras)
                      ?? (r.CodigoBarras.Length > 0 ? r.CodigoBarras : enLista?.Ean) ?? "";
            // Only a new product takes the EAN as its own code. A matched product keeps its code.
            if (linea.Producto == null && ean.Length > 0) linea.Codigo = ean;
            linea.Original = (linea.Nombre, linea.Codigo, linea.CategoriaTexto, linea.SubcategoriaTexto, linea.PrecioVentaTxt);
            return linea;
        }).ToList();
    }

    /// <summary>Proveedores sin movimiento de inventario: sus líneas no van a stock ni a costos (11.23.4).</summary>
    public static HashSet<string> ProveedoresSinInventario()
    {
        using var cn = Db.Open();
        return EmparejadorCompras.NoInventario(cn);
    }

    public static bool EsSinInventario(HashSet<string> sinInventario, string rut) =>
        sinInventario.Contains(EmparejadorCompras.NormRut(rut));
}
