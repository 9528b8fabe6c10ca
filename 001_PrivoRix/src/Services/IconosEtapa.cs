/*
 * Suggests an icon key for a product stage from the stage's free-text name, or keeps a valid key
 * the user picked. Catalogo lists every selectable key with a readable label. Reglas is an ordered
 * table of keyword patterns, each paired with one key. Sugerir normalizes the name with
 * Normalizar, splits it into words and returns the key of the first rule that matches, falling
 * back to PorOmision. De puts the user's choice first, checked against Catalogo, and only asks
 * Sugerir when that choice is empty or unknown.
 */
using System.Text;

namespace PrivoRix.Services;

/// <summary>
/// Catálogo curado de iconos para las etapas de un producto. La app es para múltiples rubros
/// (carpintería, panadería, ferretería, fotocopiado, tienda), así que el conjunto es amplio
/// y agrupado por oficio.
/// </summary>
public static class IconosEtapa
{
    /// <summary>Clave de respaldo (engranaje) para etapas sin icono.</summary>
    public const string PorOmision = "EtapaEngranaje";

    /// <summary>
    /// Clave is the value that De compares against and returns, and the value that rules and
    /// PorOmision point to. Nombre is a readable label stored alongside it; no method in this class
    /// reads it.
    /// </summary>
    public sealed record Icono(string Clave, string Nombre);

    /// <summary>Catálogo completo de iconos disponibles para las etapas.</summary>
    public static readonly IReadOnlyList<Icono> Catalogo = new[]
    {
        // ── Madera / construcción / corte
        new Icono("EtapaCorte",       "Corte"),
        new Icono("EtapaFuego",       "Soldadura / fuego"),
        new Icono("EtapaPintura",     "Pintura"),
        new Icono("EtapaBalde",       "Baño / esmaltado"),
        new Icono("EtapaLlave",       "Armado / ajuste"),
        new Icono("EtapaEnsamble",    "Ensamble"),
        new Icono("EtapaEngranaje",   "Fabricación / maquinado"),
        new Icono("EtapaHerramientas","Mantención"),
        new Icono("EtapaPieza",       "Pieza / moldeado"),
        new Icono("EtapaRegla",       "Medición / trazado"),
        new Icono("EtapaLaminas",     "Canteado / capas"),
        new Icono("EtapaCapas",       "Laminado / apilado"),
        new Icono("EtapaBrillo",      "Terminación / pulido"),
        new Icono("EtapaDibujo",      "Dibujo / grabado"),
        new Icono("EtapaIdea",        "Diseño"),

        // ── Panadería / pastelería / alimentos
        new Icono("EtapaMezcla",      "Mezcla / laboratorio"),
        new Icono("EtapaIngredientes","Ingredientes"),
        new Icono("EtapaGranos",      "Molienda / granos"),
        new Icono("EtapaMasa",        "Masa / formado"),
        new Icono("EtapaMano",        "Hecho a mano"),
        new Icono("EtapaReposo",      "Reposo / fermentación"),
        new Icono("EtapaHorno",       "Horneado / cocción"),
        new Icono("EtapaTemperatura", "Pasteurizado / temperatura"),
        new Icono("EtapaFrio",        "Enfriado / congelado"),
        new Icono("EtapaPasteleria",  "Decoración / pastelería"),
        new Icono("EtapaGalletas",    "Galletería"),
        new Icono("EtapaAlimento",    "Alimentos"),
        new Icono("EtapaBebida",      "Bebidas / tostado"),
        new Icono("EtapaFluido",      "Llenado / líquidos"),
        new Icono("EtapaGota",        "Lavado"),
        new Icono("EtapaTiempo",      "Secado / tiempo"),
        new Icono("EtapaSol",         "Secado al sol"),

        // ── Comunes: envasado y embalaje
        new Icono("EtapaPesaje",      "Pesaje"),
        new Icono("EtapaCaja",        "Envasado"),
        new Icono("EtapaEmbalaje",    "Embalaje"),
        new Icono("EtapaEtiqueta",    "Etiquetado"),
        new Icono("EtapaRegalo",      "Presentación"),
        new Icono("EtapaImpresion",   "Impresión"),
        new Icono("EtapaCostura",     "Costura / confección"),
        new Icono("EtapaElectrico",   "Eléctrico"),
        new Icono("EtapaLimpieza",    "Limpieza"),

        // ── Calidad, documentación, despacho
        new Icono("EtapaCalidad",     "Control de calidad"),
        new Icono("EtapaInspeccion",  "Inspección"),
        new Icono("EtapaRevision",    "Revisión"),
        new Icono("EtapaSeguridad",   "Certificación"),
        new Icono("EtapaDocumento",   "Documentación"),
        new Icono("EtapaTarea",       "Preparación"),
        new Icono("EtapaEquipo",      "Equipo"),
        new Icono("EtapaPlanta",      "Planta"),
        new Icono("EtapaDespacho",    "Despacho"),
        new Icono("EtapaEstrella",    "Especial"),

        // ── Rubros específicos: panadería, carne, verdura, vino, trazabilidad
        new Icono("EtapaPan",         "Pan / tostado"),
        new Icono("EtapaManzana",     "Frutas"),
        new Icono("EtapaZanahoria",   "Verduras"),
        new Icono("EtapaHuevo",       "Huevos"),
        new Icono("EtapaCarne",       "Carnes y cecinas"),
        new Icono("EtapaPescado",     "Pescados y mariscos"),
        new Icono("EtapaCocina",      "Cocina / comida preparada"),
        new Icono("EtapaCerveza",     "Cervecería"),
        new Icono("EtapaVino",        "Vinos y licores"),
        new Icono("EtapaCafe",        "Café / para llevar"),
        new Icono("EtapaHoja",        "Hierbas / natural"),
        new Icono("EtapaCosecha",     "Cosecha / agrícola"),
        new Icono("EtapaVivero",      "Vivero / plantas"),
        new Icono("EtapaAgua",        "Agua / hidratación"),
        new Icono("EtapaGas",         "Gas / combustión"),
        new Icono("EtapaIluminacion", "Iluminación"),
        new Icono("EtapaEnchufe",     "Prueba eléctrica"),
        new Icono("EtapaBateria",     "Carga / baterías"),
        new Icono("EtapaCodigoBarras","Código de barras"),
        new Icono("EtapaQR",          "Trazabilidad / QR"),
        new Icono("EtapaEscaneo",     "Escaneo"),
        new Icono("EtapaBoleta",      "Facturación"),
        new Icono("EtapaChecklist",   "Checklist"),
        new Icono("EtapaAprobado",    "Aprobación"),
        new Icono("EtapaCajaOk",      "Listo para despacho"),
        new Icono("EtapaBodega",      "Bodega / almacenaje"),
        new Icono("EtapaReparto",     "Reparto local"),
        new Icono("EtapaTienda",      "Venta en tienda"),
        new Icono("EtapaEntregaCliente","Entrega al cliente"),
        new Icono("EtapaCapacitacion","Capacitación"),
        new Icono("EtapaReparacion",  "Reparación"),
        new Icono("EtapaGrabado",     "Grabado láser"),
        new Icono("EtapaRetoque",     "Retoque / detalle"),
        new Icono("EtapaColor",       "Teñido / color"),
        new Icono("EtapaCorreccion",  "Corrección"),
        new Icono("EtapaPremium",     "Premium"),
        new Icono("EtapaTrofeo",      "Calidad superior"),
        new Icono("EtapaCorazon",     "Hecho a mano con cariño"),
        new Icono("EtapaUrgente",     "Urgente / exprés"),
        new Icono("EtapaEspera",      "Espera"),
        new Icono("EtapaProgramado",  "Programado"),
        new Icono("EtapaMicroscopio", "Análisis de laboratorio"),
        new Icono("EtapaFarmacia",    "Farmacéutico"),
        new Icono("EtapaSalud",       "Salud / revisión"),
        new Icono("EtapaCalibracion", "Calibración"),
        new Icono("EtapaJoyeria",     "Joyería / pulido fino"),
        new Icono("EtapaEncaje",      "Encaje de piezas"),
        new Icono("EtapaEstructura",  "Estructura"),
    };

    // Reglas de sugerencia, evaluadas en orden. Primera que coincida gana, así que los rubros
    // más específicos (carne, pescado, vino) van antes que los genéricos (cocina, corte).
    private static readonly (string[] Palabras, string Clave)[] Reglas =
    {
        // Laboratorio — analisis de muestras
        (new[] { "analisis", "muestre" },                   "EtapaMicroscopio"),
        (new[] { "calibr" },                                "EtapaCalibracion"),
        // Aprobación y trazabilidad
        (new[] { "aprob", "visto bueno" },                  "EtapaAprobado"),
        (new[] { "checklist" },                             "EtapaChecklist"),
        (new[] { "trazab", "qr$" },                         "EtapaQR"),
        (new[] { "escane", "lectura" },                     "EtapaEscaneo"),
        (new[] { "factur", "boleta" },                      "EtapaBoleta"),
        // Servicios al cliente
        (new[] { "laser" },                                 "EtapaGrabado"),
        (new[] { "retoq", "detalle" },                      "EtapaRetoque"),
        (new[] { "tenid", "tinte", "tintor" },              "EtapaColor"),
        (new[] { "urgen", "expres" },                       "EtapaUrgente"),
        (new[] { "capacit" },                               "EtapaCapacitacion"),
        (new[] { "repar" },                                 "EtapaReparacion"),
        // Logística y retail
        (new[] { "bodega", "almacen", "guardad", "stock" }, "EtapaBodega"),
        (new[] { "venta$", "ventas$", "vitrina", "tienda" }, "EtapaTienda"),
        // Panadería y pastelería
        (new[] { "pan$", "panes$", "panader", "tostad", "hallull", "marraquet", "coliza", "dobladit" }, "EtapaPan"),
        // Carne, pescado
        (new[] { "carne", "cecina", "embutid", "desposte", "faena" }, "EtapaCarne"),
        (new[] { "pescad", "marisc", "filete" },            "EtapaPescado"),
        // Plantas y huerto
        (new[] { "fruta" },                                 "EtapaManzana"),
        (new[] { "verdura", "hortaliz" },                   "EtapaZanahoria"),
        (new[] { "huevo" },                                 "EtapaHuevo"),
        (new[] { "cervez" },                                "EtapaCerveza"),
        (new[] { "vino", "licor", "destil" },               "EtapaVino"),
        (new[] { "cafe" },                                  "EtapaCafe"),
        (new[] { "cosech", "siembra", "riego" },            "EtapaCosecha"),
        (new[] { "vivero", "plantin" },                     "EtapaVivero"),
        // Revisión y control
        (new[] { "calidad", "control" },                    "EtapaCalidad"),
        (new[] { "inspec" },                                "EtapaInspeccion"),
        (new[] { "revis", "verific" },                      "EtapaRevision"),
        (new[] { "certific" },                              "EtapaSeguridad"),
        // Madera, metalmecánica
        (new[] { "sold" },                                  "EtapaFuego"),
        (new[] { "pint", "lacad", "barniz" },               "EtapaPintura"),
        (new[] { "esmalt", "galvan", "bano", "inmers" },    "EtapaBalde"),
        (new[] { "corte", "cortar", "seccion", "sierra", "trozad", "despiece", "desposte" }, "EtapaCorte"),
        (new[] { "perfor", "taladr", "fresad", "torne", "maquin", "cnc", "fabricac", "mecaniz" }, "EtapaEngranaje"),
        (new[] { "ensambl" },                               "EtapaEnsamble"),
        (new[] { "armad", "ajust", "montaj", "instal" },    "EtapaLlave"),
        (new[] { "mantenc", "repar" },                      "EtapaHerramientas"),
        (new[] { "cantead", "enchap" },                     "EtapaLaminas"),
        (new[] { "lamin", "apil", "capa" },                 "EtapaCapas"),
        (new[] { "termin", "pulid", "lij", "acabad", "brill" }, "EtapaBrillo"),
        (new[] { "medic", "traz", "marcad" },               "EtapaRegla"),
        (new[] { "grabad", "dibuj", "rotulad" },            "EtapaDibujo"),
        (new[] { "disen", "boceto", "prototip" },           "EtapaIdea"),
        // Administrativas y gráficas
        (new[] { "impres", "serigraf", "estampad" },        "EtapaImpresion"),
        (new[] { "costur", "confecc", "bordad", "tejid" },  "EtapaCostura"),
        (new[] { "electr", "cablead" },                     "EtapaElectrico"),
        // Alimentación en general
        (new[] { "molien", "molid", "trill" },              "EtapaGranos"),
        (new[] { "ingredient", "dosific", "receta" },       "EtapaIngredientes"),
        (new[] { "mezcl", "amasad", "batid", "emulsion", "laborator" }, "EtapaMezcla"),
        (new[] { "masa", "divis", "bolead", "ovillad" },    "EtapaMasa"),
        (new[] { "formad", "model", "moldea", "molde" },    "EtapaMano"),
        (new[] { "repos", "ferment", "madur", "leud", "curad" }, "EtapaReposo"),
        (new[] { "pasteur", "esteril", "temperat" },        "EtapaTemperatura"),
        (new[] { "horne", "hornea", "cocc", "coci", "frit", "ahum", "asad", "tostad" }, "EtapaHorno"),
        (new[] { "enfri", "congel", "refrig", "frio", "templad" }, "EtapaFrio"),
        (new[] { "decor", "relleno", "cobertur", "glase" }, "EtapaPasteleria"),
        // Líquidos
        (new[] { "llenad", "embotell", "envasado de liq" }, "EtapaFluido"),
        (new[] { "lavad", "enjuag", "desinf" },             "EtapaGota"),
        (new[] { "limpi" },                                 "EtapaLimpieza"),
        (new[] { "secad", "deshidrat" },                    "EtapaTiempo"),
        (new[] { "pesaj", "pesad" },                        "EtapaPesaje"),
        // Acondicionamiento y logística
        (new[] { "envas", "empaq", "envuelt" },             "EtapaCaja"),
        (new[] { "embal", "paletiz", "encaj" },             "EtapaEmbalaje"),
        (new[] { "etiquet" },                               "EtapaEtiqueta"),
        (new[] { "despach", "entreg", "reparto", "carga" }, "EtapaDespacho"),
        (new[] { "prepar", "planific", "orden de" },        "EtapaTarea"),
    };

    /// <summary>Icono sugerido para una etapa según su nombre. Devuelve siempre algo.</summary>
    public static string Sugerir(string nombreEtapa)
    {
        // Compara por palabras completas, no por subcadena, salvo en las frases con espacio.
        string n = Normalizar(nombreEtapa);
        // Splitting only on these separators means other punctuation stays attached to a word. For
        // example, "Pan:" normalizes to "pan:", which fails the exact pattern "pan$", while
        // "Corte:" still passes the prefix test for "corte". RemoveEmptyEntries drops the empty
        // pieces that repeated separators such as "a - b" would leave.
        string[] palabras = n.Split(new[] { ' ', '-', '/', ',', '.', '(', ')' },
                                    StringSplitOptions.RemoveEmptyEntries);
        // Rules are tried strictly in array order, and the first hit returns. "Horneado del pan"
        // gives the words [horneado, del, pan]. The bread rule with "pan$" comes before the oven
        // rule, so the result is EtapaPan, not EtapaHorno. Likewise "Tostado" hits "tostad" in the
        // bread rule before the oven rule ever sees it.
        foreach (var regla in Reglas)
        {
            // One matching pattern is enough to select a rule. "Código QR" becomes the words
            // [codigo, qr], which misses "trazab" but matches "qr$" exactly, so it gives EtapaQR.
            bool coincide = regla.Palabras.Any(r =>
            {
                // Patterns without a space are tested word by word, so they cannot match in the
                // middle of a word. For example, "tenid" matches "tenido" (from "Teñido") but not
                // a word that only contains it later on.
                if (!r.Contains(' '))
                {
                    // Termina en '$' → exacta ("pan$" NO coincide con "pantalla").
                    // Si no, vale como prefijo de palabra: "cort" cubre cortar/corte/cortado.
                    return r.EndsWith('$')
                        ? palabras.Contains(r.TrimEnd('$'))
                        : palabras.Any(w => w.StartsWith(r, StringComparison.Ordinal));
                }
                // Phrase patterns such as "visto bueno" or "orden de" are searched in the whole
                // normalized string, separators included. The spacing must therefore match
                // exactly: "visto-bueno" or a double space will not hit this check.
                return n.Contains(r);      // las frases siguen siendo subcadena
            });
            // The returned key is always one of the keys written in Reglas. Every one of them also
            // appears in Catalogo.
            if (coincide) return regla.Clave;
        }
        // This fallback is reached when no rule matches. That includes a null or empty name,
        // because Normalizar turns it into an empty string with no words and no phrase inside it.
        // The gear key returned here is also the key the machining rule gives.
        return PorOmision;
    }

    /// <summary>Resuelve el icono a guardar: el elegido si existe, si no la sugerencia.</summary>
    public static string De(string? elegido, string nombreEtapa)
    {
        // The choice is kept only if it equals a catalog key exactly, using ordinal,
        // case-sensitive string equality. "etapacorte" in lowercase is rejected and falls through
        // to the suggestion. Each call scans the catalog linearly.
        if (!string.IsNullOrEmpty(elegido) && Catalogo.Any(i => i.Clave == elegido))
            return elegido;
        // An empty, null or unknown choice is replaced by the suggestion from the name. Since the
        // rule keys and PorOmision are all present in Catalogo, De always returns a key that
        // exists in the catalog.
        return Sugerir(nombreEtapa);
    }

    /// <summary>
    /// Puts the name into the form the rule patterns are written in: lowercase, with accents
    /// removed. This is why patterns use spellings such as "disen" for diseño and "bano" for baño.
    /// </summary>
    private static string Normalizar(string s)
    {
        // Null becomes an empty string, so callers may pass null without an exception. Lowercasing
        // uses the invariant culture, so the result does not depend on the machine's language
        // settings. FormD decomposition splits an accented letter into its base letter followed by
        // a separate combining mark, which the loop below can then drop.
        string f = (s ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD);
        // The output can only be as long as the decomposed text or shorter, because characters are
        // only removed, never added. Sizing the builder to f.Length avoids regrowing it.
        var sb = new StringBuilder(f.Length);
        // Only characters in the NonSpacingMark category are skipped, which covers combining
        // accents. "Análisis" decomposes to "ana" + mark + "lisis" and comes out as "analisis",
        // which matches the first rule. Letters, digits, spaces and punctuation pass through
        // unchanged.
        foreach (char c in f)
            if (char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        // The returned string is used twice in Sugerir: once split into words for the single-word
        // patterns, and once whole for the phrase substring test.
        return sb.ToString().Replace('ñ', 'n');
    }
}
