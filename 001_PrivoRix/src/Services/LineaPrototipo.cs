using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace PrivoRix.Services;

/// <summary>Una línea de factura de proveedor en el prototipo de ingreso de
/// compras: lo que dice la factura, su calce con el inventario y la ficha que
/// el dueño completa antes de registrar la compra.</summary>
public partial class LineaPrototipo : ObservableObject
{
    public const string NuevaCategoria = "+ Nueva categoría…";
    public const string NuevaSubcategoria = "+ Nueva subcategoría…";
    public const int MaxSugerencias = 8;

    public string CodigoProveedorSolo => PrototipoCompras.CodigosDeLinea(CodigoProveedor).FirstOrDefault() ?? "";
    /// <summary>
    /// The first code that looks like a barcode, first or not; empty if none does.
    /// </summary>
    public string CodigoBarrasFactura => PrototipoCompras.CodigosDeLinea(CodigoProveedor).FirstOrDefault(PrototipoCompras.EsCodigoBarras) ?? "";
    /// <summary>
    /// These three states cover every line with no overlap: omitted for a service, needing
    /// attention if pending or suggested, ready otherwise.
    /// </summary>
    public bool EstadoListo => !EsServicio && !Pendiente && !EsSugerido;
    public bool EstadoAtencion => !EsServicio && (Pendiente || EsSugerido);
    public bool EstadoOmitido => EsServicio;
    /// <summary>
    /// Checked in order: a pending line is reported as missing its category even when a match was
    /// proposed.
    /// </summary>
    public string EstadoCorto => EsServicio ? "Servicio"
        : Pendiente ? "Falta categoría"
        : PropuestoPorIa ? "IA · revisa"
        : EsSugerido ? "Revisa"
        : EsNuevo ? "Listo · nuevo" : "Listo";

    /// <summary>El código del proveedor de la línea, en el texto que lo muestra.
    /// Lo que parece un código de barras se etiqueta como tal: si la línea
    /// trae dos, el que sigue es lo que el proveedor importa como código.</summary>
    public string CodigoProveedorTexto
    {
        get
        {
            var cods = PrototipoCompras.CodigosDeLinea(CodigoProveedor);
            return cods.Count == 0 ? "  ·  sin código del proveedor"
                : "  ·  " + string.Join("  ·  ", cods.Select((c, i) =>
                    (PrototipoCompras.EsCodigoBarras(c) && (i > 0 || cods.Count == 1) ? "Cód. de barras: "
                     : i == 0 ? "Cód. proveedor: " : "Otro código: ") + c));
        }
    }

    public string CodigoProveedor { get; init; } = "";
    public string Descripcion { get; init; } = "";
    /// <summary>El detalle y la nota de la línea, si la factura los trae.</summary>
    public string Detalle { get; init; } = "";
    public string Nota { get; init; } = "";
    public bool HayDetalle => Detalle.Length > 0;
    public bool HayNota => Nota.Length > 0;

    /// <summary>Lo que dice la factura: nunca cambia.</summary>
    public double Cantidad { get; init; }
    public double Costo { get; init; }

    [ObservableProperty] private bool _marcada;

    /// <summary>Al confirmar, tambien se crea el pack de venta — con el codigo de
    /// barras de la factura si trae uno (ese es su codigo), o con uno propio.</summary>
    [ObservableProperty] private bool _crearPackVenta;

    /// <summary>Lo que trae cada unidad de la factura: 1 cuando se compra suelto,
    /// 12 cuando el pack de la factura es una caja entera y lo que se revende es
    /// la unidad.</summary>
    [ObservableProperty] private double _unidadesPorPack = 1;

    public bool EsPackCompra => UnidadesPorPack >= 2;
    public string PackTexto => EsPackCompra ? $"×{UnidadesPorPack:0}" : "";

    /// <summary>Las unidades del pack, editables como texto: si el dato no se lee,
    /// o está fuera de 2 a 500, el pack queda en 1 — comprar sin pack.</summary>
    public string UnidadesTexto
    {
        // Solo cuando es pack: un "1" daba a entender que la caja esperaba un numero mínimo.
        get => EsPackCompra ? UnidadesPorPack.ToString("0", PrototipoCompras.Cl) : "";
        set
        {
            // Only digits are kept, so "x12" or "12 un" read as 12, but "1,5" reads as 15.
            // Anything unreadable or outside 2 to 500 gives 1.
            _ = double.TryParse(new string((value ?? "").Where(char.IsDigit).ToArray()), out var u);
            UnidadesPorPack = u is >= 2 and <= 500 ? u : 1;
        }
    }

    /// <summary>Todo lo que entra a la tienda por la factura: cada pack trae
    /// varias unidades, y esas son las que se reciben.</summary>
    public double UnidadesQueEntran => Cantidad * UnidadesPorPack;
    /// <summary>Lo que cuesta cada unidad real.</summary>
    public double CostoUnidad => UnidadesPorPack >= 2 ? Costo / UnidadesPorPack : Costo;

    public string PackVentaTexto => EsPackCompra
        ? $"Crear también el pack de venta «Pack {UnidadesPorPack:0}»"
          + (CodigoBarrasFactura.Length > 0
                ? $" con el código de barras {CodigoBarrasFactura} (para venderlo escaneándolo)"
                : " (sin código de barras en la factura: se le pone uno propio)")
        : "";

    /// <summary>Cantidad en Cantidad/Packs, resaltando el pack cuando lo hay.</summary>
    public string CantidadTexto => Cantidad.ToString("#,##0.###", PrototipoCompras.Cl)
        + (EsPackCompra ? " (=" + UnidadesQueEntran.ToString("#,##0.###", PrototipoCompras.Cl) + " un)" : "");

    /// <summary>Costo en Precio/Unidad, resaltando el unitario cuando es pack.</summary>
    public string CostoTexto => EsPackCompra
        ? "$" + CostoUnidad.ToString("#,##0.##", PrototipoCompras.Cl) + "/un"
        : "$" + Costo.ToString("#,##0.##", PrototipoCompras.Cl);
    public string CostoTip => EsPackCompra
        ? $"Pack a ${Costo.ToString("#,##0.##", PrototipoCompras.Cl)} ÷ {UnidadesPorPack:0} unidades"
        : "Costo neto unitario de la factura";

    [ObservableProperty] private string _nombre = "";
    [ObservableProperty] private string _codigo = "";
    [ObservableProperty] private string _categoriaTexto = "";
    [ObservableProperty] private string _subcategoriaTexto = "";
    [ObservableProperty] private string _unidad = "UN";
    [ObservableProperty] private string _precioVentaTxt = "";

    public IReadOnlyList<string> Categorias { get; set; } = Array.Empty<string>();
    public ObservableCollection<string> CategoriasLista { get; set; } = new();
    public ObservableCollection<string> SubcategoriasLista { get; } = new();
    public ObservableCollection<string> Subcategorias { get; } = new();
    /// <summary>Las subcategorías creadas aquí y aún no guardadas, por categoría.</summary>
    public Dictionary<string, List<string>> SubcategoriasNuevas { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public IReadOnlyList<PrototipoCompras.Candidato> ParaVincular { get; set; } = Array.Empty<PrototipoCompras.Candidato>();

    [ObservableProperty] private string? _categoriaSel;
    [ObservableProperty] private string? _subcategoriaSel;
    [ObservableProperty] private bool _creandoCategoria;
    [ObservableProperty] private bool _creandoSubcategoria;
    private bool _pintandoSel;

    [ObservableProperty] private string _textoFila = "";
    public ObservableCollection<PrototipoCompras.Candidato> Sugerencias { get; } = new();
    [ObservableProperty] private bool _sugerenciasAbiertas;
    [ObservableProperty] private int _sugerenciaIndice = -1;
    private bool _pintandoTexto;
    private bool _escribiendo;
    [ObservableProperty] private PrototipoCompras.Candidato? _vincular;

    /// <summary>La ficha como estaba al abrir la revisión, para saber si el
    /// dueño la cambió.</summary>
    public (string Nombre, string Codigo, string Categoria, string Subcategoria, string Precio) Original { get; set; }

    /// <summary>
    /// Only digits count, so "$1.990" reads as 1990 in the shop's format; a text with no digits
    /// gives 0.
    /// </summary>
    public double PrecioVenta => double.TryParse(new string((PrecioVentaTxt ?? "").Where(char.IsDigit).ToArray()), out var p) ? p : 0;

    public bool CambioFicha
    {
        get
        {
            // Original is filled by Planificar when the revision opens.
            var (n, c, cat, sub, p) = Original;
            // Compared after trimming, so spaces added or removed alone do not count as a change.
            return Nombre.Trim() != n || Codigo.Trim() != c || CategoriaTexto.Trim() != cat
                || SubcategoriaTexto.Trim() != sub || PrecioVentaTxt.Trim() != p;
        }
    }

    /// <summary>Quien la muestra se entera de los cambios que repintan el
    /// renglon.</summary>
    public Action? AlCambiar { get; set; }

    /// <summary>Crear una categoría que aún no existe, escrita en la misma
    /// celda.</summary>
    public Action<string>? AlCrearCategoria { get; set; }

    /// <summary>Lo mismo con una subcategoría nueva, dentro de su categoría.</summary>
    public Action<string, string>? AlCrearSubcategoria { get; set; }

    [RelayCommand] private void ConfirmarCategoria()
    {
        var nueva = CategoriaTexto.Trim();
        // An empty name cancels instead of creating a blank category.
        if (nueva.Length == 0) { CancelarCategoria(); return; }
        CreandoCategoria = false;
        AlCrearCategoria?.Invoke(nueva);
        Pintar();
    }
    [RelayCommand] private void CancelarCategoria() { CreandoCategoria = false; CategoriaTexto = ""; Pintar(); }
    [RelayCommand] private void ConfirmarSubcategoria()
    {
        var nueva = SubcategoriaTexto.Trim();
        // A subcategory needs its category; without one the creation is cancelled like an empty
        // name.
        if (nueva.Length == 0 || CategoriaTexto.Trim().Length == 0) { CancelarSubcategoria(); return; }
        CreandoSubcategoria = false;
        AlCrearSubcategoria?.Invoke(CategoriaTexto.Trim(), nueva);
        Pintar();
    }
    [RelayCommand] private void CancelarSubcategoria() { CreandoSubcategoria = false; SubcategoriaTexto = ""; Pintar(); }

    /// <summary>Las subcategorías de la categoría, y en las listas lo que está
    /// escrito.</summary>
    public void Pintar()
    {
        // While this flag is set, the Sel change handlers return early, so choosing the matching
        // item in the lists doesn't write back into CategoriaTexto/SubcategoriaTexto and start
        // another Pintar.
        _pintandoSel = true;
        try
        {
            var subs = PrototipoCompras.SubcategoriasDe(CategoriaTexto).ToList();
            // Las subcategorías nuevas se guardan al confirmar: hasta entonces no están
            // en La Lista, pero tienen que verse como una opción más.
            if (SubcategoriasNuevas.TryGetValue(CategoriaTexto.Trim(), out var nuevas))
                foreach (var s in nuevas)
                    if (!subs.Contains(s, StringComparer.OrdinalIgnoreCase)) subs.Add(s);
            SubcategoriasLista.Clear();
            foreach (var s in subs) SubcategoriasLista.Add(s);
            // The "new subcategory" entry goes last and only for direct products with a category
            // written; it sits in the list like any other item and is recognised by its exact text
            // in OnSubcategoriaSelChanged.
            if (Directo && CategoriaTexto.Trim().Length > 0) SubcategoriasLista.Add(NuevaSubcategoria);
            // If nothing in the list matches the written text, the selection becomes null, which
            // the Sel handlers ignore, so the written text is kept as it is.
            CategoriaSel = CategoriasLista.FirstOrDefault(x => string.Equals(x, CategoriaTexto.Trim(), StringComparison.OrdinalIgnoreCase));
            SubcategoriaSel = SubcategoriasLista.FirstOrDefault(x => string.Equals(x, SubcategoriaTexto.Trim(), StringComparison.OrdinalIgnoreCase));
        }
        finally { _pintandoSel = false; }
    }

    /// <summary>Los productos que contienen todas las palabras escritas: primero
    /// los que empiezan por la primera palabra, hasta <see cref="MaxSugerencias"/>.</summary>
    public void Buscar(string texto)
    {
        Sugerencias.Clear();
        // -1 means no suggestion is highlighted.
        SugerenciaIndice = -1;
        var norm = BusquedaTexto.SinTildes(texto).Trim().ToUpperInvariant();
        // Fewer than two characters, or the text equal to the product already matched, opens no
        // list: leaving the cell repaints the matched product, which must not open suggestions for
        // itself.
        if (norm.Length < 2 || (!EsNuevo && norm == BusquedaTexto.SinTildes(ProductoTexto).ToUpperInvariant()))
        {
            SugerenciasAbiertas = false;
            return;
        }
        var palabras = norm.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var primeros = new List<PrototipoCompras.Candidato>();
        var resto = new List<PrototipoCompras.Candidato>();
        foreach (var c in ParaVincular)
        {
            var t = c.TextoNorm;
            // Every word must appear in the normalised text, in any order; e.g. "COCA 1.5" finds
            // "COCA COLA 1.5L".
            if (!palabras.All(p => t.Contains(p, StringComparison.Ordinal))) continue;
            if (t.StartsWith(palabras[0], StringComparison.Ordinal) || c.NombreNorm.StartsWith(palabras[0], StringComparison.Ordinal))
                primeros.Add(c);
            else
                resto.Add(c);
            // The scan stops once enough products start with the first word, since they always
            // come before the rest; the rest are kept only to fill up to MaxSugerencias.
            if (primeros.Count >= MaxSugerencias) break;
        }
        foreach (var c in primeros.Concat(resto).Take(MaxSugerencias)) Sugerencias.Add(c);
        SugerenciasAbiertas = Sugerencias.Count > 0;
    }

    [RelayCommand] private void SalirCelda()
    {
        SugerenciasAbiertas = false;
        // On a matched line, leaving the cell throws away the typed search text and shows the
        // product again.
        if (!EsNuevo && TextoFila != ProductoTexto) PintarTexto();
    }

    /// <summary>El texto de la fila: el nombre escrito si es nuevo, el producto
    /// calzado si no.</summary>
    public void PintarTexto()
    {
        _pintandoTexto = true;
        try { TextoFila = EsNuevo ? Nombre : ProductoTexto; }
        finally { _pintandoTexto = false; }
    }

    [ObservableProperty] private PrototipoCompras.Calce _calce;

    /// <summary>El producto del inventario que calza. null = producto nuevo:
    /// hay que definir categoría antes de registrar la compra.</summary>
    [ObservableProperty] private PrototipoCompras.Candidato? _producto;

    /// <summary>Lo que esta pasando en la línea, en palabras del dueño — distinto de
    /// Pendiente/EsSugerido, que son las decisiones de fondo.</summary>
    public string EstadoTexto
    {
        get
        {
            if (EsServicio) return ServicioRecordado ? "Servicio o cargo (recordado)" : "Servicio o cargo · no entra";
            if (EsNuevo) return Pendiente ? "Nuevo · falta categoría" : "Nuevo";
            return Calce switch
            {
                PrototipoCompras.Calce.CodigoProveedor => "Calza por código del proveedor",
                PrototipoCompras.Calce.CodigoPropio => "Calza por código",
                PrototipoCompras.Calce.CodigoParecido => "Calza por código (escrito distinto)",
                PrototipoCompras.Calce.NombreExacto => "Calza por nombre",
                PrototipoCompras.Calce.NuevoAnterior => "Nuevo de una factura anterior",
                PrototipoCompras.Calce.Sugerido => "Sugerido: revisa",
                PrototipoCompras.Calce.Modelo => "Mismo modelo: revisa",
                PrototipoCompras.Calce.DescripcionAprendida => "Calza por descripción aprendida",
                PrototipoCompras.Calce.CodigoBarras => "Calza por código de barras",
                PrototipoCompras.Calce.ListaProveedor => "Calza por la lista del proveedor",
                PrototipoCompras.Calce.Ia => "Propuesto por la IA: revísalo" + (EsPackCompra ? $" (pack de {UnidadesPorPack:0})" : ""),
                PrototipoCompras.Calce.Pack => $"Pack de {UnidadesPorPack:0} unidades de este producto: revisa",
                _ => "Elegido",
            };
        }
    }

    /// <summary>El producto calzado, como se muestra; vacío si es nuevo.</summary>
    public string ProductoTexto => Producto?.ToString() ?? "";
    /// <summary>Sin producto calzado: la línea crea uno nuevo.</summary>
    public bool EsNuevo => Producto is null;
    /// <summary>Un producto nuevo sin categoría o subcategoría no puede
    /// registrarse. Un servicio no cuenta: no entra al inventario.</summary>
    public bool Pendiente => !EsServicio && EsNuevo
        && (CategoriaTexto.Trim().Length == 0 || SubcategoriaTexto.Trim().Length == 0);
    /// <summary>Todo lo que no sea un servicio entra al inventario.</summary>
    public bool EntraAlInventario => !EsServicio;
    /// <summary>Calza con uno que el dueño ya tenía, pero hay que revisarlo.</summary>
    public bool EsSugerido => (Calce == PrototipoCompras.Calce.Sugerido || Calce == PrototipoCompras.Calce.Modelo
        || Calce == PrototipoCompras.Calce.Ia || Calce == PrototipoCompras.Calce.Pack) && !EsNuevo;
    /// <summary>El calce lo propuso la IA y el dueño no lo ha revisado.</summary>
    public bool PropuestoPorIa => Calce == PrototipoCompras.Calce.Ia && !EsNuevo;
    public string CategoriaTip => CategoriaPorIa
        ? "Categoría propuesta por la IA: cámbiala si no corresponde"
        : "Categoría";
    [ObservableProperty] private bool _categoriaPorIa;

    /// <summary>Un servicio o cargo que la tienda ya había marcado antes.</summary>
    public bool ServicioRecordado { get; init; }

    /// <summary>La lectura de la factura lo marcó como servicio o cargo, sin que
    /// el dueño lo declarara.</summary>
    public bool ServicioSugerido { get; init; }

    /// <summary>Producto directo: la ficha de un producto del maestro se puede
    /// completar aquí, incluso con subcategorías nuevas.</summary>
    public bool Directo { get; set; }

    /// <summary>La ficha se completa aquí si el producto es nuevo, o directo del
    /// maestro; a un servicio no le cabe nada.</summary>
    public bool FichaEditable => !EsServicio && (EsNuevo || (Directo && Producto?.EsDelMaestro == true));
    public bool MostrarBarrasFactura => !FichaEditable && !EsServicio;

    /// <summary>No entra al inventario (servicio o cargo).</summary>
    [ObservableProperty] private bool _esServicio;
    /// <summary>
    /// Clears what a service does not need, so it does not count as pending or carry a code, price
    /// or AI category. The fields are not restored if the line is later marked as stock again.
    /// </summary>
    public void MarcarNoInventario()
    {
        EsServicio = true;          // no entra al inventario
        CategoriaTexto = "";        // y no se le pregunta la categoría
        SubcategoriaTexto = "";
        Codigo = "";                // no tiene código propio
        PrecioVentaTxt = "";
        CategoriaPorIa = false;
    }

    /// <summary>Avisa los derivados del estado y repinta el texto de la fila.</summary>
    private void Avisar()
    {
        foreach (var p in new[] { nameof(EsNuevo), nameof(Pendiente), nameof(EsSugerido), nameof(EstadoTexto),
                     nameof(ProductoTexto), nameof(FichaEditable), nameof(EntraAlInventario), nameof(EstadoListo),
                     nameof(EstadoAtencion), nameof(EstadoOmitido), nameof(EstadoCorto), nameof(PropuestoPorIa),
                     nameof(MostrarBarrasFactura) })
            OnPropertyChanged(p);
        // Only repaints when the row text drifts from what it should show (the name if new, the
        // matched product otherwise); skipped while PintarTexto is writing, so TextoFila changes
        // don't loop back into Nombre or a search.
        if (!_pintandoTexto && TextoFila != (EsNuevo ? Nombre : ProductoTexto)) PintarTexto();
        AlCambiar?.Invoke();
    }

    partial void OnMarcadaChanged(bool value) => AlCambiar?.Invoke();

    partial void OnUnidadesPorPackChanged(double value)
    {
        // A pack for sale only makes sense with a purchase pack; going back to 1 unit turns it
        // off.
        if (value < 2) CrearPackVenta = false;
        foreach (var p in new[] { nameof(EsPackCompra), nameof(PackTexto), nameof(UnidadesTexto), nameof(UnidadesQueEntran),
                     nameof(CostoUnidad), nameof(CantidadTexto), nameof(CostoTexto), nameof(PackVentaTexto), nameof(EstadoTexto) })
            OnPropertyChanged(p);
        AlCambiar?.Invoke();
    }

    partial void OnCalceChanged(PrototipoCompras.Calce value) => Avisar();

    partial void OnNombreChanged(string value)
    {
        if (!_pintandoTexto && FichaEditable && TextoFila != value) PintarTexto();
    }

    partial void OnCategoriaTextoChanged(string value)
    {
        Subcategorias.Clear();
        foreach (var s in PrototipoCompras.SubcategoriasDe(value)) Subcategorias.Add(s);
        // While a new category is being typed, each keystroke must not clear the subcategory or
        // repaint the lists; that happens once on confirm or cancel, which set CreandoCategoria to
        // false and call Pintar.
        if (!CreandoCategoria)
        {
            // La subcategoría escrita se borra si no es de la nueva categoría.
            if (SubcategoriaTexto.Length > 0
                && !PrototipoCompras.SubcategoriasDe(value).Contains(SubcategoriaTexto, StringComparer.OrdinalIgnoreCase)
                && (!SubcategoriasNuevas.TryGetValue(value.Trim(), out var nuevas)
                    || !nuevas.Contains(SubcategoriaTexto, StringComparer.OrdinalIgnoreCase)))
                SubcategoriaTexto = "";
            Pintar();
        }
        Avisar();
    }

    partial void OnSubcategoriaTextoChanged(string value)
    {
        // Pintar itself can change the subcategory through the selection; the flag stops that from
        // calling Pintar again. Typing a new subcategory skips it like the category case.
        if (!CreandoSubcategoria && !_pintandoSel) Pintar();
        Avisar();
    }

    partial void OnCategoriaSelChanged(string? value)
    {
        if (_pintandoSel) return;
        // Picking "+ Nueva categoría…" empties the text so the owner types the name in the same
        // cell; CreandoCategoria is set first so OnCategoriaTextoChanged leaves the subcategory
        // and lists alone.
        if (value == NuevaCategoria) { CreandoCategoria = true; CategoriaTexto = ""; return; }
        // A null selection (a cleared list) leaves the written text untouched.
        if (value is not null) CategoriaTexto = value;
    }

    partial void OnSubcategoriaSelChanged(string? value)
    {
        if (_pintandoSel) return;
        if (value == NuevaSubcategoria) { CreandoSubcategoria = true; SubcategoriaTexto = ""; return; }
        if (value is not null) SubcategoriaTexto = value;
    }

    partial void OnTextoFilaChanged(string value)
    {
        if (_pintandoTexto) return;
        // Only a new line takes the typed text as its name; on a matched line the text is used
        // only to search.
        if (EsNuevo) Nombre = value;
        _escribiendo = true;
        try { Buscar(value); }
        finally { _escribiendo = false; }
    }

    partial void OnSugerenciasAbiertasChanged(bool value)
    {
        // Closing the list on a matched line, other than by the search while typing, brings back
        // the product text in place of what was typed.
        if (!value && !EsNuevo && !_escribiendo) PintarTexto();
    }

    /// <summary>
    /// Picking a suggestion marks the line as chosen by hand and sets the product; Vincular is then
    /// reset to null so the same candidate can be picked again, and that null returns at the top.
    /// </summary>
    partial void OnVincularChanged(PrototipoCompras.Candidato? value)
    {
        if (value is null) return;
        // Calce is set before Producto so that the state read by Avisar already shows "Elegido"
        // when the product changes.
        Calce = PrototipoCompras.Calce.Elegido;
        Producto = value;
        Vincular = null;
    }

    partial void OnEsServicioChanged(bool value) => Avisar();

    partial void OnCategoriaPorIaChanged(bool value) => OnPropertyChanged(nameof(CategoriaTip));
}
