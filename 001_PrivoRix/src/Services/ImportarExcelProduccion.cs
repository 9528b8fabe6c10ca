using System.Globalization;
using System.Text;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

// Trae al programa, desde una planilla de Excel (o OpenOffice), las rutas de fabricación y las listas de materiales.
//
// Cada sistema (SAP, ERPNext, Odoo...) escribe las columnas con otros nombres ("Puesto de trabajo" / "Workcenter",
// "Etapa" / "Operation short text", "Minutos" / "Machine time"). Por eso aquí no se fija un formato: se reconoce la
// fila de encabezado, y cada columna se asigna por su NOMBRE (un acento, una mayúscula o una palabra de más no
// impiden nada).
//
// Una planilla puede traer las dos cosas: las operaciones (caminos) y los componentes (la lista de materiales).
//
//  · Operaciones: uno de estos nombres, en cualquier fila del encabezado (no tienen que estar pegados):
//      Camino / Ruta / Hoja de ruta / Grupo hoja de ruta / Grupo HR (y su inglés Group/Routing);
//      Operación / Número de operación / Paso / Actividad (y su inglés Operation/Activity);
//      Puesto de trabajo / Máquina / Centro de trabajo / Workcenter / Work center / Pt.trbjo / Ptotrbjo;
//      Etapa / Texto breve / Texto breve operación / Descripción (y Operation short text);
//      Preparación / Tiempo de preparación / Setup / Prep (en minutos); Tiempo de máquina / Machine time;
//      Mano de obra / Tiempo personal / Tiempo mano de obra / Minutos por unidad / Tiempo unitario / Tiempo estándar;
//      Cantidad base / Lote / Rinde (la cantidad sobre la que se mide el tiempo); Unidad de tiempo (horas, minutos o segundos);
//      Externo / Se hace afuera;
//      Tareas / Pasos / Instrucciones (separadas por punto y coma; las plantillas de SAP y Odoo las traen así);
//      Controles / Control de calidad (separados por punto y coma, cada uno «nombre (mín a máx unidad)»).
//    Los tiempos se guardan POR UNIDAD terminada: si vienen por una cantidad base, se reparten entre ella.
//    Cada fila de operación lleva su Camino y el artículo que se fabrica por él (Producto / Material / SKU).
//
//  · Lista de materiales: Componente (o Ingrediente / Insumo / Component) + Cantidad; el producto terminado va en la
//    misma fila o en una fila anterior, en Producto / Material / SKU.
//
// Los productos e insumos que no existen en el maestro se crean (con su código, unidad y costo).
public static class ImportarExcelProduccion
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Accents, case, spaces and punctuation are removed: "Pt. trbjo" and "PT TRBJO" both become
    /// "pttrbjo".
    /// </summary>
    private static string Norm(string? s)
    {
        var n = BusquedaTexto.SinTildes(s ?? "").ToLowerInvariant();
        var sb = new StringBuilder();
        foreach (var c in n) if (char.IsLetterOrDigit(c)) sb.Append(c);
        return sb.ToString();
    }

    private enum Campo
    {
        Material, MaterialDesc, Grupo, Operacion, Puesto, TextoOp, Preparacion, TiempoMaquina, TiempoPersonal,
        CantidadBase, UnidadTiempo, Externo, Tareas, Controles, Componente, ComponenteDesc, Cantidad, Unidad, Costo
    }

    // Los sinónimos en orden de preferencia: va primero el que Gescom escribió, y el resto son lo que traen los
    // sistemas que hacen esas tablas (SAP, ERPNext, Odoo...). El orden marca la prioridad cuando una misma
    // columna calza con dos campos.
    private static readonly (Campo, string[])[] Sinonimos =
    {
        // LdM
        (Campo.Componente,     ["componente", "ingrediente", "insumo", "component", "materialcomponente", "componentmaterial",
                                "codigocomponente", "codigoingrediente", "codigoinsumo"]),
        (Campo.ComponenteDesc, ["descripcioncomponente", "textocomponente", "nombreingrediente", "nombreinsumo",
                                "componentdescription", "nombrecomponente", "textobrevecomponente"]),
        (Campo.Cantidad,       ["cantidad", "cant", "quantity", "cantidadcomponente", "componentquantity", "cantidadporunidad", "cantidadnecesaria"]),
        (Campo.Unidad,         ["unidad", "um", "un", "unit", "uom", "unidadmedida", "unidaddemedida", "umc", "umb"]),
        (Campo.Costo,          ["costo", "costoneto", "precio", "cost", "costounitario", "preciounitario"]),
        // Hojas de ruta (los nombres en inglés son los de SAP y Odoo)
        (Campo.Grupo,          ["camino", "ruta", "grupohojaderuta", "grupohr", "grupo", "group", "routing", "routinggroup",
                                "hojaderuta", "perfil", "grupohojaruta", "taskgroup"]),
        (Campo.Operacion,      ["operacion", "op", "nrooperacion", "numerooperacion", "paso", "secuencia", "operation",
                                "operationnumber", "activity", "actividad", "orden", "n"]),
        (Campo.Puesto,         ["puestodetrabajo", "pttrbjo", "ptotrbjo", "puestotrabajo", "maquina", "maquinaopuesto",
                                "centrodetrabajo", "centrotrabajo", "workcenter", "workcentre", "recurso", "puesto", "resource"]),
        (Campo.TextoOp,        ["etapa", "textobreveoperacion", "textobreve", "descripcionoperacion", "operationshorttext",
                                "shorttext", "operationdescription", "nombreetapa", "descripcion"]),
        (Campo.Preparacion,    ["preparacion", "tiempopreparacion", "tiempodepreparacion", "setup", "setuptime", "prep", "minpreparacion",
                                "preparacionmin", "preparacionminutos"]),
        (Campo.TiempoMaquina,  ["tiempodemaquina", "tiempomaquina", "machine", "machinetime", "maq", "tiempomaq"]),
        (Campo.TiempoPersonal, ["manodeobra", "tiempopersonal", "labor", "labortime", "tiempomanodeobra", "minutosporunidad",
                                "minporunidad", "minutos", "tiempo", "tiempounitario", "tiempoestandar", "personal"]),
        (Campo.CantidadBase,   ["cantidadbase", "cantbase", "basequantity", "base", "lote", "paracantidad", "rinde"]),
        (Campo.UnidadTiempo,   ["unidadtiempo", "unidaddetiempo", "ut", "timeunit", "unidadtiempos"]),
        (Campo.Externo,        ["externo", "sehaceafuera", "subcontratado", "externalprocessing", "procesoexterno", "afuera"]),
        (Campo.Tareas,         ["tareas", "pasos", "instrucciones", "pasoapaso"]),
        (Campo.Controles,      ["controles", "control", "controldecalidad", "inspeccion", "controlescalidad"]),
        // Comunes
        (Campo.Material,       ["material", "producto", "articulo", "codigomaterial", "nromaterial", "materialnumber",
                                "product", "item", "codigo", "codigoproducto", "sku", "productoterminado",
                                "padre", "parent", "assembly"]),
        (Campo.MaterialDesc,   ["descripcionmaterial", "textobrevematerial", "materialdescription", "nombre",
                                "nombreproducto", "descripcionproducto", "descripcion"]),
    };

    private static Dictionary<Campo, int> Mapear(IReadOnlyList<string> encabezado, out List<string> sinUso)
    {
        var mapa = new Dictionary<Campo, int>();
        sinUso = new();
        var normas = encabezado.Select(Norm).ToList();
        // Primero las coincidencias exactas de todos los campos (la más confiable).
        foreach (var (campo, sins) in Sinonimos)
        {
            // Pass one takes exact matches only. A column already claimed by an earlier field in
            // Sinonimos cannot be claimed again, which is why "descripcion" goes to TextoOp before
            // MaterialDesc.
            if (mapa.ContainsKey(campo)) continue;
            foreach (var sin in sins)
            {
                if (mapa.ContainsKey(campo)) break;
                var i = normas.FindIndex(n => n == sin);
                if (i >= 0 && !mapa.ContainsValue(i)) mapa[campo] = i;
            }
        }
        // En una lista de materiales, la «Descripción» es la del material, no la de una operación.
        if (mapa.ContainsKey(Campo.Componente) && mapa.TryGetValue(Campo.TextoOp, out var ti) && !mapa.ContainsKey(Campo.MaterialDesc)) {
            mapa.Remove(Campo.TextoOp); mapa[Campo.MaterialDesc] = ti;
        }
        // Si no, se busca por prefijo (encabezados truncados, como suele verse en exportaciones de SAP).
        foreach (var (campo, sins) in Sinonimos)
        {
            for (var i = 0; i < normas.Count; i++)
            {
                // Normalised headers of three characters or fewer are skipped here so short names
                // like "op", "un" or "n" match only exactly.
                if (mapa.ContainsKey(campo) || mapa.ContainsValue(i) || normas[i].Length <= 3) continue;
                // Only synonyms of five characters or more are used as prefixes, so "Preparación
                // (min)" normalises to "preparacionmin" and matches "preparacion".
                if (sins.Any(x => x.Length >= 5 && normas[i].StartsWith(x))) { mapa[campo] = i; break; }
            }
        }
        // Lo que no se usa, para avisar.
        for (var i = 0; i < encabezado.Count; i++)
            if (!mapa.ContainsValue(i) && encabezado[i].Trim().Length > 0) sinUso.Add(encabezado[i].Trim());
        return mapa;
    }

    // ---------------------------------------------------------------- lectura

    public static BorradorExcel Leer(string ruta)
    {
        return Leer(XlsxLector.Leer(ruta), Path.GetFileNameWithoutExtension(ruta));
    }

    public static BorradorExcel Leer(List<XlsxLector.Hoja> hojas, string nombreArchivo = "")
    {
        var b = new BorradorExcel();
        foreach (var hoja in hojas)
        {
            // Se busca la fila de encabezado: la primera (dentro de las 10) con al menos dos columnas reconocidas.
            var filas = hoja.Filas;
            Dictionary<Campo, int>? mapa = null;
            var enc = new List<string>(); var filaEnc = -1;
            // Only the first ten rows are tried; a header further down leaves the sheet
            // unrecognised.
            for (var i = 0; i < Math.Min(10, filas.Count); i++)
            {
                var m = Mapear(filas[i], out var su);
                // Two recognised columns are required so a title row with one matching word is not
                // taken as the header.
                if (m.Count >= 2) { filaEnc = i; mapa = m; enc = su; break; }
            }

            if (mapa == null)
            {
                if (filas.Any(f => f.Any(c => c.Length > 0))) b.NoSeUsan.Add($"La hoja «{hoja.Nombre}» (no se reconocieron sus columnas)");
                continue;
            }

            // Las filas con datos bajo el encabezado.
            var datos = filas.Skip(filaEnc + 1).Where(f => f.Any(c => c.Length > 0)).ToList();

            string V(List<string> f, Campo c) => mapa.TryGetValue(c, out var i) && i < f.Count ? f[i].Trim() : "";

            // A sheet with both Componente and Cantidad is read as a bill of materials even if it
            // also has operation columns.
            if (mapa.ContainsKey(Campo.Componente) && mapa.ContainsKey(Campo.Cantidad))
            {
                b.Hojas.Add($"«{hoja.Nombre}»: lista de materiales (recetas), {datos.Count} fila(s)");
                LeerRecetas(b, datos, V, mapa.ContainsKey(Campo.Material));
            }
            else if (mapa.ContainsKey(Campo.Operacion) || mapa.ContainsKey(Campo.TextoOp) || mapa.ContainsKey(Campo.Puesto))
            {
                b.Hojas.Add($"«{hoja.Nombre}»: hoja de ruta (caminos), {datos.Count} fila(s)");
                LeerRutas(b, datos, V, mapa, hoja.Filas[filaEnc], nombreArchivo);
            }
            else if (mapa.ContainsKey(Campo.Material) && mapa.ContainsKey(Campo.Grupo))
            {
                // Una hoja que solo dice QUÉ PRODUCTO SALE por cada camino: se la toma para ligar el camino con el
                // producto que se hace por él.
                b.Hojas.Add($"«{hoja.Nombre}»: productos de cada camino, {datos.Count} fila(s)");
                foreach (var f in datos)
                {
                    var camino = b.Caminos.FirstOrDefault(c => c.Nombre.Equals(V(f, Campo.Grupo), StringComparison.OrdinalIgnoreCase)
                        || (V(f, Campo.Grupo).Length > 0 && c.Nombre.StartsWith(V(f, Campo.Grupo) + " · ", StringComparison.OrdinalIgnoreCase)));
                    if (camino == null) { b.Avisos.Add($"El camino «{V(f, Campo.Grupo)}» de la hoja «{hoja.Nombre}» no está en ninguna hoja de ruta: se omitió."); continue; }
                    camino.Productos.Add((V(f, Campo.Material), V(f, Campo.MaterialDesc)));
                }
                continue;
            }
            else { b.NoSeUsan.Add($"La hoja «{hoja.Nombre}» (no tiene operaciones ni componentes)"); continue; }

            // Unused columns are reported only for bill and route sheets; the other branches end
            // with continue.
            foreach (var c in enc) b.NoSeUsan.Add($"La columna «{c}» de «{hoja.Nombre}»");
        }

        // An empty result is an error rather than an empty draft, so the caller always gets at
        // least one route or recipe.
        if (b.Caminos.Count == 0 && b.Recetas.Count == 0)
            throw new FormatException("No se encontró ninguna hoja de ruta ni lista de materiales. Gescom busca columnas como «Operación», " +
                "«Puesto de trabajo», «Etapa» (rutas) o «Componente» y «Cantidad» (recetas). Baja la plantilla para ver el formato.");
        return b;
    }

    // Minutos a partir del texto de la columna. Si el encabezado o la «Unidad de tiempo» dicen que está en horas o en
    // segundos, se pasa a minutos. Cuando no dice nada se asume que ya son minutos (es lo que esperan las plantillas).
    private static double MinutosDe(string valor, string unidad, string encabezado)
    {
        // An empty or non-numeric cell counts as 0 minutes.
        var n = XlsxLector.Numero(valor) ?? 0;
        var u = Norm(unidad.Length > 0 ? unidad : encabezado);
        // Any normalised unit ending in "h" counts as hours, so a header like "Tiempo (h)"
        // normalises to "tiempoh" and is multiplied by 60. The unit column wins over the header
        // when it has text.
        if (u == "h" || u == "hr" || u == "hrs" || u == "hora" || u == "horas" || u == "std" || u.EndsWith("horas") || u.EndsWith("h")) return n * 60;
        // Seconds are divided by 60: 90 s becomes 1.5 minutes.
        if (u == "s" || u == "seg" || u == "segundos" || u == "sec" || u.EndsWith("seg") || u.EndsWith("segundos")) return n / 60.0;
        return n;
    }

    private static void LeerRutas(BorradorExcel b, List<List<string>> datos,
                                  Func<List<string>, Campo, string> V, Dictionary<Campo, int> mapa,
                                  List<string> enc, string archivo)
    {
        string Enc(Campo c) => mapa.TryGetValue(c, out var i) && i < enc.Count ? enc[i] : "";

        var caminos = new List<(string Clave, string Nombre, List<(string M, string D)> Prod, List<(double Op, IntercambioProcesos.PasoImp Paso)> Pasos)>();
        foreach (var f in datos)
        {
            var material = V(f, Campo.Material);
            var matDesc = V(f, Campo.MaterialDesc);
            var grupoImp = V(f, Campo.Grupo);
            // La clave del camino: el grupo; si se deja vacío, el material; si tampoco lo hay, el archivo.
            var clave = grupoImp.Length > 0 ? "G:" + grupoImp : (material.Length > 0 ? "M:" + material : "A:" + archivo);
            var camino = caminos.FirstOrDefault(x => x.Clave == clave);
            // Tuples default to null fields, so a null Nombre means no route with this key was
            // found.
            if (camino.Nombre == null)
            {
                // A purely numeric group code, such as an SAP routing group, gets the material
                // description appended so the route has a readable name; a group with letters is
                // used as is.
                var nombre = grupoImp.Length > 0 ? (grupoImp.Any(char.IsLetter) || matDesc.Length == 0 ? grupoImp : grupoImp + " · " + matDesc)
                             : matDesc.Length > 0 ? matDesc
                             : (material.Length > 0 ? material : archivo);
                camino = (clave, nombre, new(), new());
                caminos.Add(camino);
            }
            // El producto que se fabrica por el camino: material + descripción (viene en la misma fila de la operación).
            if (material.Length > 0 && !camino.Prod.Any(p => p.M == material)) camino.Prod.Add((material, matDesc));

            var opTxt = V(f, Campo.Operacion);
            var puesto = V(f, Campo.Puesto);
            var textoOp = V(f, Campo.TextoOp);                  // la «Etapa»: corte, soldadura, pintura…
            // When the operation number is missing or not numeric, the next position in this route
            // is used, so rows keep their sheet order after the later sort by number.
            var numero = XlsxLector.Numero(opTxt) ?? camino.Pasos.Count + 1;
            // A repeated row with the same operation number and the same name (stage, or work
            // centre when the stage is empty) is skipped, so an operation listed once per product
            // under one route is kept only once.
            if (camino.Pasos.Any(o => Math.Abs(o.Op - numero) < 1e-9 && o.Paso.Nombre == (textoOp.Length > 0 ? textoOp : puesto))) continue;

            var paso = new IntercambioProcesos.PasoImp
            {
                // El nombre de la operación es la etapa; si no la hay, el puesto de trabajo.
                Nombre = textoOp.Length > 0 ? textoOp : (puesto.Length > 0 ? puesto : $"Operación {opTxt}"),
                Maquina = puesto,
            };
            var qBase = XlsxLector.Numero(V(f, Campo.CantidadBase));
            var l = qBase is > 0 ? qBase.Value : 1.0;           // en qué cantidad vienen los tiempos
            var unidadT = V(f, Campo.UnidadTiempo);
            // The personal-labour column feeds "prep" here despite its name; setup time is read
            // separately further down from Preparacion. Example: 90 min of labour on a base
            // quantity of 30 gives 3 minutes per unit.
            var prep = mapa.ContainsKey(Campo.TiempoPersonal) ? MinutosDe(V(f, Campo.TiempoPersonal), unidadT, Enc(Campo.TiempoPersonal)) : 0;
            var maq = mapa.ContainsKey(Campo.TiempoMaquina) ? MinutosDe(V(f, Campo.TiempoMaquina), unidadT, Enc(Campo.TiempoMaquina)) : 0;
            // Labour time wins whenever it is above zero; machine time is only used when labour is
            // empty or zero. Dividing by the base quantity stores the time per finished unit.
            var porUnidad = (prep > 0 ? prep : maq) / l;        // Gescom programa y costea con mano de obra
            // A zero result leaves Minutos unset rather than writing 0, so an operation with no
            // time keeps whatever default PasoImp has.
            if (porUnidad > 0) paso.Minutos = Math.Round(porUnidad, 4);
            if (mapa.ContainsKey(Campo.Preparacion))
            {
                var minP = MinutosDe(V(f, Campo.Preparacion), unidadT, Enc(Campo.Preparacion));
                if (minP > 0) paso.Preparacion = Math.Round(minP, 2);
            }
            var ext = Norm(V(f, Campo.Externo));
            paso.Externo = ext is "si" or "yes" or "verdadero" or "true" or "externo" or "1" or "s" or "x" or "y";
            // Tareas y controles de calidad: las plantillas tipo SAP y Odoo los traen en una celda, separados por ;.
            foreach (var t in V(f, Campo.Tareas).Split(new[] { ';', '|', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length >= 2))
                paso.Tareas.Add(new IntercambioProcesos.TareaImp(t, null));
            foreach (var t in V(f, Campo.Controles).Split(new[] { ';', '|', '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length >= 3))
                paso.Controles.Add(LeerControl(t));
            camino.Pasos.Add((numero, paso));
        }
        // Con ambos tiempos, Gescom usa la mano de obra: es el minuto que se paga y el que hay que cumplir.
        if (mapa.ContainsKey(Campo.TiempoPersonal) && mapa.ContainsKey(Campo.TiempoMaquina))
            b.Avisos.Add("Las rutas traen tiempo de máquina y de mano de obra: Gescom usa el de mano de obra (minutos-hombre) para el costo y la programación.");

        foreach (var c in caminos)
        {
            var pasosDePuesto = c.Pasos.OrderBy(o => o.Op).Select(o => o.Paso).ToList();
            // The signature is the ordered list of "name@machine", lower-cased. It ignores times,
            // setup and tasks, so two routes that differ only in minutes count as the same.
            var firma = string.Join("|", pasosDePuesto.Select(p => p.Nombre.ToLowerInvariant() + "@" + p.Maquina.ToLowerInvariant()));
            // Dos caminos con las mismas operaciones en las mismas máquinas son uno solo: se juntan sus productos.
            var dup = b.Caminos.FirstOrDefault(x => string.Join("|", x.Pasos.Select(p => p.Nombre.ToLowerInvariant() + "@" + p.Maquina.ToLowerInvariant())) == firma);
            if (dup != null) { foreach (var p in c.Prod) if (!dup.Productos.Contains(p)) dup.Productos.Add(p); continue; }
            var camino = new CaminoExcel { Nombre = c.Nombre };
            camino.Pasos.AddRange(pasosDePuesto);
            camino.Productos.AddRange(c.Prod);
            // Un proceso no puede repetir el nombre de una operación: se desambigua.
            var usados = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in camino.Pasos) {
                if (usados.TryGetValue(p.Nombre, out var k)) { usados[p.Nombre] = k + 1; p.Nombre = $"{p.Nombre} ({k + 1})"; }
                else usados[p.Nombre] = 1;
            }
            b.Caminos.Add(camino);
        }
    }

    private static IntercambioProcesos.ControlImp LeerControl(string texto)
    {
        // «¿Pulido correcto? (4 a 7 bar)», «Dimensión [60 - 62 mm]», «Temperatura 180 a 196 °C», «Color RAL 7016»
        var m = System.Text.RegularExpressions.Regex.Match(texto, @"^(?<n>.+?)\s*\(?\s*(?<a>-?[\d.,]+)\s*(a|-|–)\s*(?<b>-?[\d.,]+)\s*(?<u>[^)]*)\)?\s*$");
        if (m.Success && XlsxLector.Numero(m.Groups["a"].Value) is double a && XlsxLector.Numero(m.Groups["b"].Value) is double b)
            return new IntercambioProcesos.ControlImp(m.Groups["n"].Value.Trim(), true, m.Groups["u"].Value.Trim(), a, b);
        // Text without a readable range becomes a pass/fail check with no unit or limits, stripped
        // of question marks.
        return new IntercambioProcesos.ControlImp(texto.Trim(' ', '?', '¿'), false, "", null, null);
    }

    private static void LeerRecetas(BorradorExcel b, List<List<string>> datos,
                                    Func<List<string>, Campo, string> V, bool conPadre)
    {
        RecetaExcel? actual = null;
        foreach (var f in datos)
        {
            var mat = V(f, Campo.Material);
            var deta = V(f, Campo.MaterialDesc);
            // Si la fila trae la cabecera del material terminado, cambia de receta.
            if (mat.Length > 0 || deta.Length > 0)
            {
                // A row with a product code switches recipes by code; with only a description it
                // matches by name, ignoring case. Repeated products across rows add to the same
                // recipe.
                actual = b.Recetas.FirstOrDefault(r => mat.Length > 0 ? r.Codigo == mat : r.Nombre.Equals(deta, StringComparison.OrdinalIgnoreCase));
                if (actual == null)
                {
                    actual = new RecetaExcel { Codigo = mat, Nombre = deta.Length > 0 ? deta : mat };
                    b.Recetas.Add(actual);
                }
            }
            // Component rows before any product row are skipped one by one with a warning; when the
            // Material column is missing entirely the whole sheet stops.
            if (actual == null)
            {
                if (!conPadre) { b.Avisos.Add("La lista de materiales no dice de qué producto es (falta la columna «Producto» o «Material»)."); return; }
                b.Avisos.Add("Una fila de la lista de materiales no dice de qué producto es: se omitió.");
                continue;
            }

            var codC = V(f, Campo.Componente);
            var descC = V(f, Campo.ComponenteDesc);
            if (codC.Length == 0 && descC.Length == 0) continue;
            var cant = XlsxLector.Numero(V(f, Campo.Cantidad)) ?? 0;
            // En muchos sistemas (SAP, por ejemplo) el consumo del componente va por cada «cantidad base» del padre, no por
            // unidad: se reparte para guardar por 1 y no se multiplique de más al fabricar.
            var qBase = XlsxLector.Numero(V(f, Campo.CantidadBase));
            // Example: 2 kg per base quantity of 10 stores 0.2 kg per unit.
            var baseP = qBase is > 0 ? qBase.Value : 1.0;
            if (cant <= 0) { b.Avisos.Add($"«{(descC.Length > 0 ? descC : codC)}» en la receta de «{actual.Nombre}» no trae cantidad: se omitió."); continue; }
            var unidad = V(f, Campo.Unidad);
            // The unit is lower-cased and defaults to "un"; the cost stays null when the cell is
            // empty or not numeric.
            actual.Ingredientes.Add(new IngredienteExcel(codC, descC.Length > 0 ? descC : codC, Math.Round(cant / baseP, 6),
                                    unidad.Length > 0 ? unidad.ToLowerInvariant() : "un", XlsxLector.Numero(V(f, Campo.Costo))));
        }
        // Las recetas sin un solo componente se descartan.
        b.Recetas.RemoveAll(r => r.Ingredientes.Count == 0);
    }

    // ---------------------------------------------------------------- a la base de datos

    // Busca el producto del maestro por código, y si no por descripción.
    private static long? ProductoExistente(SqliteConnection cn, string codigo, string nombre)
    {
        // Lookup order: exact code, then name ignoring case, then the code compared as a name.
        // Only active products count.
        if (codigo.Length > 0)
            if (Db.Scalar<long?>(cn, "SELECT id FROM productos WHERE codigo = $c AND activo = 1", ("$c", codigo)) is long a) return a;
        if (nombre.Length > 0)
            if (Db.Scalar<long?>(cn, "SELECT id FROM productos WHERE lower(nombre) = lower($n) AND activo = 1", ("$n", nombre)) is long a) return a;
        if (codigo.Length > 0)
            if (Db.Scalar<long?>(cn, "SELECT id FROM productos WHERE lower(nombre) = lower($n) AND activo = 1", ("$n", codigo)) is long a) return a;
        return null;
    }

    // Cuenta lo que la importación va a traer y crear, para mostrarlo antes de aplicarla.
    public static Resumen Contar(BorradorExcel b)
    {
        using var cn = Db.Open();
        // Distinct works on the (code, name) pair, so one code with two descriptions is looked up
        // twice and may be counted twice.
        var nuevosProd = b.Caminos.SelectMany(c => c.Productos)
            .Concat(b.Recetas.Select(r => (r.Codigo, r.Nombre)))
            .Distinct()
            .Count(p => ProductoExistente(cn, p.Item1, p.Item2) == null);
        var nuevosIns = b.Recetas.SelectMany(r => r.Ingredientes.Select(i => (i.Codigo, i.Nombre)))
            .Distinct()
            .Count(i => ProductoExistente(cn, i.Item1, i.Item2) == null);
        // Counts recipes whose product already has an active recipe with inputs; Aplicar skips
        // those.
        var existentes = b.Recetas.Count(r =>
             ProductoExistente(cn, r.Codigo, r.Nombre) is long id &&
             ProduccionService.RecetaActiva(cn, id) is long ver && ProduccionService.Insumos(cn, ver).Count > 0);
        return new Resumen(b.Caminos.Count, b.Caminos.Sum(c => c.Pasos.Count), b.Recetas.Count,
                           b.Recetas.Sum(r => r.Ingredientes.Count), nuevosProd, nuevosIns, existentes);
    }

    public static (List<long> Ids, List<string> Hecho) Aplicar(BorradorExcel b)
    {
        var hecho = new List<string>();
        // Un producto del Excel que no está en el maestro, se crea aquí.
        long Producto(string codigo, string n, string unidad, double costo, bool esInsumo)
        {
            // A fresh connection per lookup so a product created just before is found on the next
            // call and not created twice.
            using (var cn = Db.Open())
                if (ProductoExistente(cn, codigo, n) is long id) return id;
            var (pid, err) = EditorProcesoService.CrearInsumo(n.Length >= 2 ? n : codigo, unidad, costo, codigo);
            // Zero marks failure; callers skip anything with id 0.
            if (err != null) { hecho.Add($"«{n}» no se pudo crear: {err}"); return 0; }
            hecho.Add((esInsumo ? "Insumo nuevo: «" : "Producto nuevo: «") + (n.Length > 0 ? n : codigo) + "»" + (codigo.Length > 0 ? " (" + codigo + ")" : "") + ".");
            return pid;
        }

        var ids = new List<long>();
        foreach (var camino in b.Caminos)
        {
            var nombre = camino.Nombre;
            // A clashing name gets " (Excel)" once; if that also exists the route is skipped, so
            // importing the same file twice adds nothing the second time.
            if (PerfilesFabricaService.Perfiles().Any(p => p.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase))) nombre += " (Excel)";
            if (PerfilesFabricaService.Perfiles().Any(p => p.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
            { hecho.Add($"El camino «{camino.Nombre}» ya existe: no se volvió a crear."); continue; }

            var borrador = new IntercambioProcesos.Borrador { Nombre = nombre, Formato = "Excel" };
            borrador.Pasos.AddRange(camino.Pasos);
            var (id, err, h) = IntercambioProcesos.Aplicar(borrador, nombre);
            hecho.AddRange(h);
            // A route with an error but a nonzero id was still created, so its products are
            // assigned anyway.
            if (err != null) { hecho.Add(err); if (id == 0) continue; }
            ids.Add(id);
            foreach (var (m, d) in camino.Productos)
            {
                var pid = Producto(m, d, "un", 0, false);
                if (pid > 0) PerfilesFabricaService.AsignarProducto(id, pid);
            }
            if (camino.Productos.Count > 0) hecho.Add($"«{nombre}»: {camino.Productos.Count} producto(s) se fabrican por este camino.");
        }

        foreach (var r in b.Recetas)
        {
            var pid = Producto(r.Codigo, r.Nombre, "un", 0, false);
            if (pid == 0) continue;
            // Si ya tiene receta, no se le sobreescribe.
            using (var cn = Db.Open())
                if (ProduccionService.RecetaActiva(cn, pid) is long ver && ProduccionService.Insumos(cn, ver).Count > 0)
                { hecho.Add($"«{r.Nombre}» ya tiene receta: no se cambió (edítala en el árbol de la receta si quieres reemplazarla)."); continue; }
            var agregados = 0;
            foreach (var ing in r.Ingredientes)
            {
                var iid = Producto(ing.Codigo, ing.Nombre, ing.Unidad, ing.Costo ?? 0, true);
                // A component equal to its own product is skipped so a recipe never contains
                // itself.
                if (iid == 0 || iid == pid) continue;
                var err = EditorProcesoService.AgregarIngrediente(pid, iid, ing.Cantidad, ing.Unidad);
                if (err != null) hecho.Add($"«{ing.Nombre}» en «{r.Nombre}»: {err}"); else agregados++;
            }
            hecho.Add($"Receta de «{r.Nombre}»: {agregados} ingrediente(s).");
        }
        // Logged even when nothing was created; the recipe count is of recipes read, not recipes
        // stored.
        Services.BitacoraPlanta.Anotar("Importó desde Excel", "Proceso", "", $"{ids.Count} camino(s) y {b.Recetas.Count} receta(s)");
        return (ids, hecho);
    }

    // ---------------------------------------------------------------- plantillas

    /// <summary>La planilla de ejemplo, que calza tal cual con lo que reconoce la importación: esto es lo que el
    /// usuario baja, la llena con sus datos y la vuelve a subir.</summary>
    public static void GuardarPlantilla(string ruta)
    {
        // Headers here must keep matching Sinonimos, or the template stops importing as it is.
        var hojaRuta = new HojaXlsx("Rutas",
            new[] { "Camino", "Producto", "Descripción", "Operación", "Etapa", "Puesto de trabajo", "Minutos por unidad", "Preparación (min)", "Externo", "Tareas", "Controles" },
            new IReadOnlyList<object>[]
            {
                new object[] { "Rejas de fierro", "REJ-100", "Reja de ventana 1x1 m", 10, "Corte", "Sierra huincha", 6, 10, "", "Medir; Cortar a medida", "" },
                new object[] { "Rejas de fierro", "REJ-100", "Reja de ventana 1x1 m", 20, "Soldadura", "Soldadora MIG", 25, 5, "", "Puntear; Soldar", "Cordón sin poros" },
                new object[] { "Rejas de fierro", "REJ-100", "Reja de ventana 1x1 m", 30, "Galvanizado", "Galvanizadora (servicio externo)", 0, 0, "sí", "", "" },
                new object[] { "Rejas de fierro", "REJ-100", "Reja de ventana 1x1 m", 40, "Pintura", "Cabina de pintura", 12, 15, "", "Limpiar; Pintar", "Espesor de pintura (60 a 90 µm)" },
            });

        var hojaRec = new HojaXlsx("Recetas",
            new[] { "Producto", "Descripción", "Componente", "Descripción componente", "Cantidad", "Unidad", "Costo neto" },
            new IReadOnlyList<object>[]
            {
                new object[] { "REJ-100", "Reja de ventana 1x1 m", "FE-20", "Perfil cuadrado 20 mm", 6.5, "m", 1200 },
                new object[] { "REJ-100", "Reja de ventana 1x1 m", "SOL-08", "Alambre soldadura 0,8 mm", 0.15, "kg", 4500 },
                new object[] { "REJ-100", "Reja de ventana 1x1 m", "PIN-AN", "Anticorrosivo gris", 0.25, "lt", 6800 },
            });

        Xlsx.GuardarLibro(ruta, hojaRuta, hojaRec);
    }

    // ---------------------------------------------------------------- lo leído

    public sealed class CaminoExcel
    {
        public string Nombre { get; set; } = "";
        public List<IntercambioProcesos.PasoImp> Pasos { get; } = new();
        public List<(string, string)> Productos { get; } = new();
    }

    public sealed record IngredienteExcel(string Codigo, string Nombre, double Cantidad, string Unidad, double? Costo);

    public sealed class RecetaExcel
    {
        public string Codigo { get; set; } = "";
        public string Nombre { get; set; } = "";
        public List<IngredienteExcel> Ingredientes { get; } = new();
    }

    public sealed class BorradorExcel
    {
        public List<CaminoExcel> Caminos { get; } = new();
        public List<RecetaExcel> Recetas { get; } = new();
        public List<string> Avisos { get; } = new();
        public List<string> NoSeUsan { get; } = new();
        public List<string> Hojas { get; } = new();
    }

    public sealed record Resumen(int Caminos, int Etapas, int Recetas, int Ingredientes, int ProductosNuevos,
                                 int InsumosNuevos, int RecetasQueYaExisten);
}
