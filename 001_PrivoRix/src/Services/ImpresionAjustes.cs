namespace PrivoRix.Services;

/// Ajustes de impresión de vouchers (panel Administración → Impresión).
///   · Papel — tamaño de papel en mm y márgenes. Definen el ancho (en columnas)
///     del recibo, tanto en fuente del sistema como en Bixolon.
///   · Escala — tamaño del texto del sistema, en porciento (100% = tamaño de
///     fábrica, 9 pt).
///   · Negrita — texto del sistema y del recibo Bixolon.
///   · Logo     — logo de la empresa en la cabecera de los documentos impresos;
///     el alto máximo se ajusta en mm (se escala manteniendo su proporción).
///   · Vista previa — al imprimir, abrir primero la ventana de previsualización
///     en vez de imprimir directo.
public static class ImpresionAjustes
{
    /// <summary>Estado temporal para recalcular (no se guarda).</summary>
    private static Borrador? _borrador;

    /// <summary>Borrador de ajustes, para previsualizar el cálculo sin guardar.
    /// Sin activo, manda lo guardado en preferencias.</summary>
    public sealed record Borrador(
        int PapelMm, double MargenIzqMm, double MargenDerMm,
        double MargenSupMm, double MargenInfMm,
        int EscalaPct, bool MostrarLogo, double LogoAltoMm, bool Negrita);

    /// <summary>Ejecuta <paramref name="f"/> con el borrador activo.</summary>
    public static T ConBorrador<T>(Borrador b, Func<T> f)
    {
        // Saving and restoring the previous draft lets calls nest; the finally puts it back even
        // when f throws, so a failed preview never leaves a draft active.
        var prev = _borrador;
        _borrador = b;
        try { return f(); }
        finally { _borrador = prev; }
    }

    /// <summary>Fuente base del recibo en pt a escala 100% (tamaño de fábrica).</summary>
    private const double BasePt = 9;

    /// <summary>Ancho en mm de una columna por cada pt de fuente.</summary>
    private const double MmPorPunto = 0.21168;

    /// <summary>
    /// Values that fail invariant parsing, or are negative, fall back to the default, so a stored
    /// "-1" or "2,5" reads as the default rather than as that value.
    /// </summary>
    private static double Num(string clave, double porDefecto)
    {
        return double.TryParse(Prefs.GetTexto(clave), System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0
            ? v : porDefecto;
    }

    /// <summary>
    /// Stored with invariant culture and at most two decimals, so Num can read it back on any
    /// machine locale; 2.345 is stored as "2.35".
    /// </summary>
    private static void Guardar(string clave, double valor) =>
        Prefs.SetTexto(clave, valor.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>Ancho del papel en mm (papel de 80 mm de fábrica).</summary>
    public static int PapelMm
    {
        // While a draft is active every getter answers from it and ignores the stored preferences;
        // the setter always writes to preferences regardless of the draft.
        get => _borrador?.PapelMm ?? (int)Prefs.GetDouble("imp_papel_mm", 80);
        set => Prefs.Set("imp_papel_mm", value);
    }

    /// <summary>Margen izquierdo / derecho en mm (2 / 2 de fábrica). Se puede escribir con
    /// coma o punto decimal. Si solo se guarda el total (clave antigua), vale como fallback.</summary>
    public static double MargenIzqMm
    {
        // The per-side key wins; without it the older shared key is used, and without both the
        // value is 2 mm.
        get => _borrador?.MargenIzqMm ?? Num("imp_margen_izq_mm", Num("imp_margen_mm", 2));
        set => Guardar("imp_margen_izq_mm", value);
    }

    public static double MargenDerMm
    {
        get => _borrador?.MargenDerMm ?? Num("imp_margen_der_mm", Num("imp_margen_mm", 2));
        set => Guardar("imp_margen_der_mm", value);
    }

    /// <summary>Escala del texto del sistema, en porciento (100 = tamaño de fábrica).</summary>
    public static int EscalaPct
    {
        get => _borrador?.EscalaPct ?? (int)Prefs.GetDouble("imp_escala_pct", 100);
        set => Prefs.Set("imp_escala_pct", value);
    }

    /// <summary>Márgenes superior / inferior en mm (2 / 8 de fábrica).</summary>
    public static double MargenSupMm
    {
        get => _borrador?.MargenSupMm ?? Num("imp_margen_sup_mm", 2);
        set => Guardar("imp_margen_sup_mm", value);
    }

    public static double MargenInfMm
    {
        get => _borrador?.MargenInfMm ?? Num("imp_margen_inf_mm", 8);
        set => Guardar("imp_margen_inf_mm", value);
    }

    /// <summary>Impresora elegida en la ventana de impresión (vacío = la del sistema). Se
    /// guarda tal cual, sin espacios a los lados.</summary>
    public static string Impresora
    {
        get => Prefs.GetTexto("imp_impresora").Trim();
        set => Prefs.SetTexto("imp_impresora", (value ?? "").Trim());
    }

    /// <summary>Mostrar el logo de la empresa en la cabecera de los documentos impresos
    /// (impresoras de tinta/láser). Fábrica: activo.</summary>
    public static bool MostrarLogo
    {
        // Booleans are stored as 1 or 0 and read as "at least 1", so any stored value of 1 or more
        // counts as on.
        get => _borrador?.MostrarLogo ?? Num("imp_logo", 1) >= 1;
        set => Guardar("imp_logo", value ? 1 : 0);
    }

    /// <summary>Alto máximo del logo en mm (se escala manteniendo su proporción). Fábrica: 20 mm.</summary>
    public static double LogoAltoMm
    {
        get => _borrador?.LogoAltoMm ?? Num("imp_logo_alto_mm", 20);
        set => Guardar("imp_logo_alto_mm", value);
    }

    /// <summary>Imprimir en negrita el texto de los documentos (vouchers del sistema y recibo
    /// por Bixolon). Fábrica: apagado.</summary>
    public static bool Negrita
    {
        get => _borrador?.Negrita ?? Num("imp_negrita", 0) >= 1;
        set => Guardar("imp_negrita", value ? 1 : 0);
    }

    /// <summary>Abrir la ventana de vista previa al imprimir en vez de imprimir directo.
    /// Fábrica: activo.</summary>
    public static bool VistaPrevia
    {
        // Not part of the draft, so a preview with ConBorrador still reads the stored value.
        get => Num("imp_vista_previa", 1) >= 1;
        set => Guardar("imp_vista_previa", value ? 1 : 0);
    }

    /// <summary>
    /// Rounded to one decimal: 110% gives 9.9 pt and 115% gives 10.35, which becomes 10.4 (or 10.3,
    /// depending on how the double rounds).
    /// </summary>
    public static double FuentePt => Math.Round(BasePt * EscalaPct / 100.0, 1);

    /// <summary>Columnas del recibo con los ajustes actuales.</summary>
    public static int Columnas =>
        Math.Clamp((int)Math.Floor(Math.Max(10.0, PapelMm - MargenIzqMm - MargenDerMm) / (FuentePt * MmPorPunto)), 20, 64);

    /// <summary>Columnas para un escenario dado: el diálogo las calcula con los valores que
    /// el operador acaba de tocar, sin leer Prefs, así el recuadro se recalcula en vivo.</summary>
    public static int ColumnasPara(int papelMm, double margIzq, double margDer, int escalaPct)
    {
        // Unlike FuentePt this is not rounded, so at scales where rounding matters the live count
        // can differ slightly from Columnas.
        double pt = BasePt * escalaPct / 100.0;
        // The printable width never drops below 10 mm, so margins wider than the paper still give
        // a positive width; the clamp below then keeps the count between 20 and 64. Example: 80 −
        // 2 − 2 = 76 mm at 9 pt is 76 / (9 × 0.21168) ≈ 39.9, which gives 39 columns.
        double util = Math.Max(10.0, papelMm - margIzq - margDer);
        return Math.Clamp((int)Math.Floor(util / (pt * MmPorPunto)), 20, 64);
    }

    /// <summary>Pt de fuente para un escenario dado — ver <see cref="ColumnasPara"/>.</summary>
    public static double FuentePtPara(int escalaPct) => Math.Round(BasePt * escalaPct / 100.0, 1);

    // ── Medio de salida por documento ───────────────────────────────────────
    // Cada documento puede salir en térmica o en papel común (carta); en factura
    // además se puede elegir «preguntar» cada vez. Fallback = el medio por defecto
    // del documento (pedidos a carta, factura a «preguntar», lo demás a térmica).
    public const string Termica = "termica";
    public const string Carta = "carta";
    public const string Preguntar = "preguntar";   // solo factura
    public const string PreguntarTexto = "Preguntar cada vez";
    // Nombres para la interfaz.
    // Clave interna → texto: "termica" → "Térmica (80mm)", "carta" → "Tinta o láser (Carta)".
    public static readonly string[] MediosTexto = { "Térmica (80mm)", "Tinta o láser (Carta)" };

    /// <summary>Opciones de medio que muestra el administrador para un documento: los dos
    /// de siempre, más «preguntar cada vez» en factura.</summary>
    public static string[] MediosTextoPara(string clave)
        => AdmitePreguntar(clave)
            ? new[] { PreguntarTexto, MediosTexto[0], MediosTexto[1] }
            : MediosTexto;

    /// <summary>Medio en que sale cada documento cuando no hay opción guardada:
    /// pedidos a papel común; factura pregunta cada vez; lo demás a térmica.</summary>
    public static string MedioPorDefecto(string clave) =>
        clave == "pedidos" ? Carta : AdmitePreguntar(clave) ? Preguntar : Termica;

    /// <summary>Sólo la factura admite «preguntar cada vez» (qué papel usar al imprimir).</summary>
    public static bool AdmitePreguntar(string clave) => clave == "factura";

    public static string MedioDe(string clave)
    {
        var m = Prefs.GetTexto("imp_medio_" + clave);
        // «Preguntar» is kept only for documents that allow it; stored on any other document it
        // falls through to the default.
        if (m == Preguntar && AdmitePreguntar(clave)) return m;          // guardado a propósito
        // Empty or unknown stored values give the document's default medium.
        return (m == Carta || m == Termica) ? m : MedioPorDefecto(clave);
    }

    /// <summary>
    /// Anything that is not Carta, or an allowed Preguntar, is saved as Termica, so only the three
    /// known keys are ever stored.
    /// </summary>
    public static void FijarMedio(string clave, string medio) =>
        Prefs.SetTexto("imp_medio_" + clave, medio == Carta ? Carta
            : (medio == Preguntar && AdmitePreguntar(clave)) ? Preguntar : Termica);

    /// <summary>
    /// Unknown media show as the thermal label, matching how FijarMedio stores them.
    /// </summary>
    public static string MedioTexto(string medio) =>
        medio == Carta ? MediosTexto[1] : medio == Preguntar ? PreguntarTexto : MediosTexto[0];

    /// <summary>
    /// Any text that is not the letter label or the ask-each-time label maps to Termica, including
    /// null.
    /// </summary>
    public static string MedioDesdeTexto(string? texto) =>
        texto == MediosTexto[1] ? Carta
        : texto == PreguntarTexto ? Preguntar
        : Termica;
}
