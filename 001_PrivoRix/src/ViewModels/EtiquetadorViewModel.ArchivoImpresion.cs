/*
 * Connects the label editor to its print data and runs the print dialog. A connection saved under
 * the template's name chooses the source: Gescom products filtered by category, subcategory and
 * search, a data file, or the example data. AplicarConexion restores that connection into the same
 * fields the user edits by hand. File rows go from _archivoCrudo through ArmarArchivo into unique
 * column titles, data rows, barcode choices and a preview, while _filasFuera holds the 1-based
 * numbers of rows left out of printing. Flags such as _sincColumnas, _marcandoFilas and
 * _marcandoItems are raised around bulk updates so the per-item callbacks skip their work, and
 * printing gathers one dictionary per label from the chosen source for Etiquetador.Imprimir.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class EtiquetadorViewModel : ViewModelBase
{
    /// <summary>Aplica a la plantilla abierta la conexión de datos que tiene
    /// guardada: productos de Gescom, un archivo o los datos de ejemplo.</summary>
    private void AplicarConexion()
    {
        // Raised for the whole method so that CargarItems, reached below, neither resets the
        // record nor saves the connection while it is being restored; the finally block lowers it
        // even when a step throws.
        _aplicandoConexion = true;
        try
        {
            // Sin conexión o sin ruta propia, la plantilla va a sus datos de
            // ejemplo, como hasta ahora.
            Conexion? conx = null;
            // A template with no name, or with no entry saved under its name, leaves conx null and
            // falls back to the example data (Origen -1).
            if (Actual is { Nombre.Length: > 0 })
                Conexiones().TryGetValue(Actual.Nombre, out conx);
            if (conx is null)
            {
                Origen = -1;
            }
            else if (conx.Tipo == 0)
            {
                PrepararGescom();
                // _cargandoImp stays raised while category, subcategory and search are set from
                // the saved connection, and is lowered before CargarItems loads the items once
                // with all three in place.
                _cargandoImp = true;
                // A saved category key that no longer exists falls back to Todas, and the
                // subcategory falls back to TodasSub in the same way.
                ImpCategoria = ImpCategorias.FirstOrDefault(x => x.Clave == conx.Categoria) ?? Todas;
                ImpSubcategorias.Clear();
                ImpSubcategorias.Add(TodasSub);
                try
                {
                    // Subcategories are listed only for a category id above zero; a key that does
                    // not parse throws and is logged, which leaves just TodasSub.
                    long idc = long.Parse(ImpCategoria.Clave);
                    if (idc > 0)
                        foreach (var (id, path) in Etiquetador.Subcategorias(idc))
                            ImpSubcategorias.Add(new EtqOpcion(id.ToString(), path));
                }
                catch (Exception ex) { Bitacora.Escribir("Etiquetador: subcategorías", ex); }
                ImpSubcategoria = ImpSubcategorias.FirstOrDefault(x => x.Clave == conx.Subcategoria) ?? TodasSub;
                ImpBuscar = conx.Buscar;
                _cargandoImp = false;
                // Remembered marks and copy counts belong to the previous selection, so they are
                // cleared before the items are reloaded.
                _marcasImp.Clear();
                _copiasImp.Clear();
                CargarItems();
                _registroN = 1;
                // When Origen is already 0, the first record is shown directly; otherwise Origen
                // is changed to 0.
                if (Origen == 0) MostrarRegistro();
                else Origen = 0;
            }
            else if (conx.Tipo == 2)
            {
                // The file is not read again when the same path is already loaded; ok then starts
                // true, and only the record is reset.
                var ok = HayArchivo && _archivoRuta == conx.Ruta;
                if (!ok && conx.Ruta.Length > 0 && File.Exists(conx.Ruta))
                {
                    // A missing file or a read error leaves ok false, so the template falls back
                    // to the example data below.
                    var (filas, err) = Etiquetador.LeerArchivo(conx.Ruta);
                    if (err is null)
                    {
                        _archivoCrudo = filas;
                        _archivoRuta = conx.Ruta;
                        ArchivoNombre = Path.GetFileName(conx.Ruta);
                        // The titles flag is written to the field and announced by hand, then
                        // ArmarArchivo uses it to decide whether row 1 holds titles.
                        _archivoConTitulos = conx.ConTitulos;
                        OnPropertyChanged(nameof(ArchivoConTitulos));
                        // Arriba del todo: la fila 1 puede ser datos y no títulos.
                        _desdeFila = 1; OnPropertyChanged(nameof(DesdeFila));
                        ArmarArchivo();
                        // The saved barcode column is applied only when a column with that key
                        // exists; otherwise the choice made in ArmarArchivo stays.
                        var b = ArchivoParaBarras.FirstOrDefault(x => x.Clave == conx.Barras);
                        if (b != null) ColumnaBarras = b;
                        ok = true;
                    }
                }
                _registroN = 1;
                if (!ok) Origen = -1;
                else if (Origen == 2) MostrarRegistro();
                else Origen = 2;
            }
            else
            {
                // Any other connection type is copied to Origen as it is.
                Origen = conx.Tipo;
            }
        }
        catch (Exception ex) { Bitacora.Escribir("Etiquetador: datos de la etiqueta", ex); }
        finally { _aplicandoConexion = false; }
        // Runs after the flag is lowered, on every path including a caught exception, so the
        // column checkboxes match the pieces of the template just applied.
        SincronizarColumnas();
    }

    // ----- Archivo -------------------------------------

    public List<string>? ArchivoTitulos { get; private set; } = new();

    /// <summary>
    /// A file counts as loaded when it produced at least one raw row, with the title row counted.
    /// </summary>
    public bool HayArchivo => _archivoCrudo.Count > 0;
    public bool SinArchivo => !HayArchivo;
    public ObservableCollection<EtqColumna> ArchivoColumnas { get; } = new();
    public ObservableCollection<EtqOpcion> ArchivoParaBarras { get; } = new();
    public ObservableCollection<EtqFilaArchivo> ArchivoVista { get; } = new();
    /// <summary>
    /// Example: lista.csv with 120 data rows and 5 titles reads "lista.csv · 120 filas · 5
    /// columnas".
    /// </summary>
    public string ArchivoResumen => HayArchivo
        ? $"{ArchivoNombre} · {_archivoFilas.Count:N0} filas · {ArchivoTitulos?.Count ?? 0} columnas" : "";

    /// <summary>Lee un archivo Excel o CSV y deja sus columnas para ponerlas en
    /// la etiqueta.</summary>
    public void CargarArchivo(string ruta)
    {
        var (filas, error) = Etiquetador.LeerArchivo(ruta);
        // On a read error only the warning is shown, and any previous file stays loaded.
        if (error is not null) { Aviso(error, true); return; }
        _archivoCrudo = filas;
        _archivoRuta = ruta;
        ArchivoNombre = Path.GetFileName(ruta);
        // Pasa a imprimir desde aquí, que es lo que se acaba de pedir.
        ImpModo = 2;
        // Los títulos salen de la primera fila, que puede estar llena de datos.
        _desdeFila = 1; OnPropertyChanged(nameof(DesdeFila));
        // Record 1 is set before ArmarArchivo, so the preview it triggers starts at the first data
        // row.
        _registroN = 1;
        ArmarArchivo();
        // Entrar al editor con el archivo ya cargado lo muestra con sus datos.
        if (Actual is not null)
        {
            // The file becomes the saved data source only when a template is open; without one,
            // the rows are just kept.
            if (Origen == 2) MostrarRegistro(); else Origen = 2;
            GuardarConexion();
        }
        Aviso($"{ArchivoNombre}: {_archivoFilas.Count:N0} filas.", false);
    }

    /// <summary>Arma los títulos de columna (con los huecos llenos) y rellena
    /// las tres listas desde los datos sacados del archivo.</summary>
    private void ArmarArchivo()
    {
        // Width is taken from the longest row, so short rows still get every column title; an
        // empty file gives no titles.
        int ancho = _archivoCrudo.Count == 0 ? 0 : _archivoCrudo.Max(f => f.Count);
        var titulos = new List<string>();
        for (int i = 0; i < ancho; i++)
        {
            // Braces in titles read from the file become parentheses. Example: titles Precio,
            // Precio and an empty cell become Precio, Precio 2 and Columna 3.
            string t = ArchivoConTitulos && _archivoCrudo.Count > 0 && i < _archivoCrudo[0].Count
                ? (_archivoCrudo[0][i] ?? "").Trim().Replace("{", "(").Replace("}", ")") : "";
            if (t.Length == 0) t = $"Columna {i + 1}";
            // A duplicate title gets a counter starting at 2, and the counter rises until the name
            // is free, so every title in the list is unique.
            string bueno = t; int n = 2;
            while (titulos.Contains(bueno)) bueno = $"{t} {n++}";
            titulos.Add(bueno);
        }
        ArchivoTitulos = titulos;
        // With titles on, the first raw row is dropped from the data rows; otherwise every raw row
        // is data.
        _archivoFilas = _archivoCrudo.Skip(ArchivoConTitulos ? 1 : 0).ToList();

        // The flag blocks SincronizarColumnas and AlMarcarColumna while the list is rebuilt; the
        // explicit call right after sets the checkboxes once.
        _sincColumnas = true;
        ArchivoColumnas.Clear();
        foreach (var t in titulos)
            ArchivoColumnas.Add(new EtqColumna { Nombre = t, AlCambiar = AlMarcarColumna });
        _sincColumnas = false;
        SincronizarColumnas();

        // Las barras se leen de una columna: hay que decir cuál, porque no todas
        // las columnas son información de producto. Se recuerda la elección de
        // antes.
        string? antes = ColumnaBarras?.Clave;
        ArchivoParaBarras.Clear();
        // Entry 0 is always there with an empty key, meaning no barcode, so the last fallback
        // below always finds an option.
        ArchivoParaBarras.Add(new EtqOpcion("", "Sin código de barras"));
        foreach (var t in titulos)
            ArchivoParaBarras.Add(new EtqOpcion(t, t));
        // Order of choice: first the previous column, if its non-empty key is still a title; then
        // the first title that CampoParecido maps to "codigo"; then no barcode.
        ColumnaBarras = ArchivoParaBarras.FirstOrDefault(c => c.Clave == antes && antes?.Length > 0)
                        ?? ArchivoParaBarras.FirstOrDefault(c => Etiquetador.CampoParecido(c.Clave) == "codigo")
                        ?? ArchivoParaBarras[0];

        // A starting row beyond the new row count goes back to 1; with no rows, the limit is 1.
        if (DesdeFila > Math.Max(1, _archivoFilas.Count)) { _desdeFila = 1; OnPropertyChanged(nameof(DesdeFila)); }
        _filasFuera.Clear();
        // Rows before DesdeFila are excluded. Example: DesdeFila 4 puts rows 1, 2 and 3 in
        // _filasFuera.
        for (int i = 1; i < DesdeFila; i++) _filasFuera.Add(i);
        VerFilas();
        ArmarContenidos(PiezaSel);
        LeerPieza();
        if (Origen == 2) MostrarRegistro();
        ArchivoVersion++;
        foreach (var p in new[] { nameof(HayArchivo), nameof(SinArchivo), nameof(ArchivoResumen),
                                  nameof(ArchivoTitulos), nameof(ImpTotal), nameof(ArchivoTodas) })
            OnPropertyChanged(p);
        ArmarCampos();
        AvisarRegistros();
    }

    /// <summary>Marca en la lista de columnas las que ya están puestas como
    /// texto en la plantilla.</summary>
    private void SincronizarColumnas()
    {
        // Does nothing while another sync or toggle is running, or before a file has columns.
        if (_sincColumnas || ArchivoColumnas.Count == 0) return;
        // Setting Marcada below fires each column's AlCambiar; the raised flag makes
        // AlMarcarColumna return early, so the template is not changed.
        _sincColumnas = true; // marcar a la vista no tiene que volver a tocar la plantilla
        // A column is marked when some text piece is bound to its name; without an open template
        // the set is empty and every column is unmarked.
        var puestas = Actual?.Piezas.Where(p => p.Tipo == "texto").Select(Etiquetador.CampoDe).ToHashSet() ?? new();
        foreach (var c in ArchivoColumnas) c.Marcada = puestas.Contains(c.Nombre);
        _sincColumnas = false;
    }

    /// <summary>Llama <see cref="EtqColumna"/> al darle a la casilla: pone la
    /// columna en la etiqueta o la quita.</summary>
    private void AlMarcarColumna(EtqColumna c)
    {
        if (_sincColumnas || Actual is null) return;
        _sincColumnas = true;
        try
        {
            var puestos = Actual.Piezas.Where(p => p.Tipo == "texto" && Etiquetador.CampoDe(p) == c.Nombre).ToList();
            // Marking adds a piece only if none is bound yet, so marking again adds no duplicate;
            // unmarking removes every text piece bound to that column.
            if (c.Marcada && puestos.Count == 0) AgregarDatoEn(c.Nombre, null, null);
            else if (!c.Marcada) foreach (var p in puestos) Quitar(p);
        }
        finally { _sincColumnas = false; }
    }

    // Las filas tal como vienen, con su número y si van a imprimirse.
    private void VerFilas()
    {
        ArchivoVista.Clear();
        // The preview shows at most 500 rows, but DatosDelArchivo reads _archivoFilas, so rows
        // past that still print unless their numbers are in _filasFuera.
        for (int i = 0; i < _archivoFilas.Count && i < 500; i++)
            ArchivoVista.Add(new EtqFilaArchivo
            {
                Numero = i + 1, Celdas = _archivoFilas[i], Marcada = !_filasFuera.Contains(i + 1),
                AlCambiar = f => { if (_marcandoFilas) return;
                                   // Row numbers are 1-based to match _filasFuera; the callback is
                                   // skipped while ArchivoTodas sets the marks in bulk.
                                   if (f.Marcada) _filasFuera.Remove(f.Numero); else _filasFuera.Add(f.Numero);
                                   OnPropertyChanged(nameof(ImpTotal)); OnPropertyChanged(nameof(ArchivoTodas)); }
            });
    }

    /// <summary>La casilla de arriba de la lista de filas: marca o desmarca todas.</summary>
    public bool? ArchivoTodas
    {
        // True when nothing is excluded, false when the excluded count reaches the row count, and
        // null for a mix; with no rows and nothing excluded, it is true.
        get => _filasFuera.Count == 0 ? true : _filasFuera.Count >= _archivoFilas.Count ? false : null;
        set
        {
            _filasFuera.Clear();
            // Null is treated as false: every row from 1 to N is excluded.
            if (!(value ?? false))
                for (int i = 1; i <= _archivoFilas.Count; i++) _filasFuera.Add(i);
            // Per-row callbacks are silenced during the loop, and the two notifications at the end
            // replace them.
            _marcandoFilas = true;
            foreach (var f in ArchivoVista) f.Marcada = value ?? false;
            _marcandoFilas = false;
            // DesdeFila goes back to 1, because a bulk mark or unmark replaces the exclusions it
            // had set up.
            if (DesdeFila != 1) { _desdeFila = 1; OnPropertyChanged(nameof(DesdeFila)); }
            OnPropertyChanged(nameof(ImpTotal));
            OnPropertyChanged(nameof(ArchivoTodas));
        }
    }

    public string ArchivoPista => ModalDatos ? "Haz clic en una fila para ver la etiqueta con ella."
                                              : "Marca las filas que quieres imprimir.";

    public void EmpezarEn(EtqFilaArchivo fila) => DesdeFila = fila.Numero;

    // ----- Imprimir: qué hay que marcar y para cuántos -------------------------

    [RelayCommand]
    private void QuitarArchivo()
    {
        _archivoCrudo = new(); _archivoFilas = new(); ArchivoTitulos = new();
        ArchivoNombre = ""; _archivoRuta = "";
        ArchivoColumnas.Clear(); ArchivoParaBarras.Clear(); ArchivoVista.Clear();
        _filasFuera.Clear();
        // If the file was the data source, the template drops back to the example data and saves
        // that; otherwise only the record is shown again.
        if (Origen == 2) { Origen = -1; GuardarConexion(); } else MostrarRegistro();
        ArmarContenidos(PiezaSel);
        LeerPieza();
        Revisar();
        ArchivoVersion++;
        foreach (var p in new[] { nameof(HayArchivo), nameof(SinArchivo), nameof(ArchivoResumen),
                                  nameof(ArchivoTitulos), nameof(ImpTotal), nameof(ArchivoTodas) })
            OnPropertyChanged(p);
        ArmarCampos();
    }

    /// <summary>Las filas marcadas del archivo, cada una como los datos de una
    /// etiqueta.</summary>
    public List<IReadOnlyDictionary<string, string>> DatosDelArchivo()
    {
        var titulos = ArchivoTitulos!;
        // The empty barcode key, the "no barcode" option, is passed as null.
        string? barras = ColumnaBarras?.Clave is { Length: > 0 } ch ? ch : null;
        // Index i is 0-based, so i + 1 is the row number kept in _filasFuera.
        return _archivoFilas
            .Where((_, i) => !_filasFuera.Contains(i + 1))
            .Select(f => (IReadOnlyDictionary<string, string>)Etiquetador.DeFila(titulos, f, barras))
            .ToList();
    }

    // ----- Imprimir: pregunta del modo (datos) y ventana de imprimir (hoja) -----

    [RelayCommand]
    private void ModoImprimir(string m)
    {
        // A non-numeric argument leaves the mode unchanged.
        if (int.TryParse(m, out int v)) ImpModo = v;
    }

    // Si el modelo lleva cada dato, para enseñar el código, el nombre y el precio en
    // la ventana de imprimir.
    private bool Usa(string campo)
    {
        var p = Actual;
        // Hidden pieces do not count.
        return p is not null && p.Piezas.Any(x => !x.Oculta && Etiquetador.CampoDe(x) == campo);
    }
    public bool UsaCodigo => Usa("codigo");
    public bool UsaNombre => Usa("nombre");
    public bool UsaPrecio => Usa("precio");

    // De dónde se imprime: categorías y los productos que hay en ellas.
    public ObservableCollection<EtqOpcion> ImpCategorias { get; } = new();
    public ObservableCollection<EtqOpcion> ImpSubcategorias { get; } = new();
    public ObservableCollection<EtqItemFila> ImpItems { get; } = new();
    public bool ImpSinItems => ImpItems.Count == 0;
    public string ImpTotal
    {
        get
        {
            // Gescom adds up the copies of each item, the file counts the data rows not excluded,
            // and written data uses Copias clamped to 1..500. Example: 120 rows with 20 excluded
            // give "100 etiquetas".
            int n = ImpDesdeGescom ? ImpItems.Sum(i => i.Cuantas)
                  : ImpArchivo ? Math.Max(0, _archivoFilas.Count - _filasFuera.Count)
                  : Math.Clamp(Copias, 1, 500);
            return n == 1 ? "1 etiqueta" : $"{n:N0} etiquetas";
        }
    }

    /// <summary>«Todas / ninguna» en la lista: marca o desmarca todos los
    /// productos.</summary>
    public bool? ImpTodas
    {
        // Gives true only when every item is marked; otherwise null if some are marked, and false
        // if none are or the list is empty.
        get => ImpItems.Count == 0 || !ImpItems.All(i => i.Marcada) ? ImpItems.Any(i => i.Marcada) ? null : false : true;
        set
        {
            _marcandoItems = true;
            // Null unmarks all. Each mark is also stored under code, newline and name, so it
            // survives a reload of the list.
            foreach (var i in ImpItems) { i.Marcada = value ?? false; _marcasImp[i.Codigo + "\n" + i.Nombre] = i.Marcada; }
            _marcandoItems = false;
            OnPropertyChanged(nameof(ImpTotal));
            OnPropertyChanged(nameof(ImpTodas));
        }
    }

    /// <summary>Lo que hay en la categoría y subcategoría elegidas y lo que se pidió
    /// buscar.</summary>
    private void CargarItems()
    {
        ImpItems.Clear();
        try
        {
            // A missing key counts as 0, meaning no filter; a key that does not parse throws and
            // is logged, which leaves the list empty or partial.
            long idc = long.Parse(ImpCategoria?.Clave ?? "0");
            long ids = long.Parse(ImpSubcategoria?.Clave ?? "0");
            // Items start marked only when a category or a search narrows the list, unless a
            // remembered mark for the same code and name says otherwise.
            bool algo = idc > 0 || ImpBuscar.Trim().Length > 0;
            foreach (var it in Etiquetador.Items(idc, ids, ImpBuscar, 1500))
            {
                string k = it.Codigo + "\n" + it.Nombre;
                var f = new EtqItemFila
                {
                    I = it,
                    Marcada = _marcasImp.TryGetValue(k, out var m) ? m : algo
                };
                if (_copiasImp.TryGetValue(k, out var c)) f.CopiasTxt = c;
                // Every change stores the copies text and the mark under the item's key; the
                // totals are announced only outside bulk marking.
                f.AlCambiar = f => { _copiasImp[f.Codigo + "\n" + f.Nombre] = f.CopiasTxt;
                                     _marcasImp[f.Codigo + "\n" + f.Nombre] = f.Marcada;
                                     if (!_marcandoItems) { OnPropertyChanged(nameof(ImpTotal)); OnPropertyChanged(nameof(ImpTodas)); } };
                ImpItems.Add(f);
            }
        }
        catch (Exception ex) { Bitacora.Escribir("Etiquetador: lo que hay para etiquetar", ex); }
        OnPropertyChanged(nameof(ImpSinItems));
        OnPropertyChanged(nameof(ImpTotal));
        OnPropertyChanged(nameof(ImpTodas));
        // A new selection while products are the source restarts at record 1 and saves the filter;
        // during AplicarConexion this step is skipped.
        if (Origen == 0 && !_aplicandoConexion)
        {
            if (RegistroN == 1) MostrarRegistro(); else RegistroN = 1;
            GuardarConexion();
        }
    }
    [RelayCommand] private void UnaDeCada() => ImpTodas = true;
    [RelayCommand] private void NingunaCopia() => ImpTodas = false;

    /// <summary>Carga las categorías la primera vez que hacen falta y deja la
    /// lista en «Todas».</summary>
    private void PrepararGescom()
    {
        // Categories load only once; later calls return without touching the current selection.
        if (ImpCategorias.Count > 0) return;
        _cargandoImp = true;
        ImpCategorias.Add(Todas);
        // A failure is logged and leaves only Todas in the list.
        try { foreach (var (id, name) in Etiquetador.Categorias()) ImpCategorias.Add(new EtqOpcion(id.ToString(), name)); }
        catch (Exception ex) { Bitacora.Escribir("Etiquetador: categorías", ex); }
        ImpSubcategorias.Clear();
        ImpSubcategorias.Add(TodasSub);
        ImpCategoria = Todas;
        ImpSubcategoria = TodasSub;
        _cargandoImp = false;
        CargarItems();
    }
    [RelayCommand]
    private void Imprimir()
    {
        var p = Actual;
        if (p is null) return;
        // A template with no pieces, or with every piece hidden, also counts as empty.
        if (p.Piezas.All(x => x.Oculta)) { Aviso("La etiqueta está vacía: agrega al menos una pieza.", true); return; }
        // Lo que había en el editor como datos de ejemplo se propone, y se puede
        // cambiar antes de imprimir.
        if (ImpCodigo.Length == 0) ImpCodigo = Datos.GetValueOrDefault("codigo") ?? "";
        if (ImpNombre.Length == 0) ImpNombre = Datos.GetValueOrDefault("nombre") ?? "";
        OnPropertyChanged(nameof(UsaCodigo));
        OnPropertyChanged(nameof(UsaNombre));
        OnPropertyChanged(nameof(UsaPrecio));
        PrepararGescom();
        // With no saved source, Gescom products (mode 0) are proposed only when they are available
        // and some visible piece is bound to a field; otherwise written data (mode 1) is proposed.
        // A file mode without a loaded file also falls back to 1.
        ImpModo = Origen < 0
            ? (ConProductosGescom && p.Piezas.Any(x => !x.Oculta && Etiquetador.CampoDe(x).Length > 0) ? 0 : 1)
            : Origen;
        if (ImpModo == 2 && !HayArchivo) ImpModo = 1;
        ModalDatos = false;
        foreach (var n in new[] { nameof(ImpEnHoja), nameof(ImpPorHoja), nameof(ImpHojaTexto) })
            OnPropertyChanged(n);
        decimal? primera = ImpPrimera;
        // A first position that is unset or past the labels per sheet goes back to 1.
        if (primera is null || primera > ImpPorHoja) ImpPrimera = 1;
        RefrescarVistaImp();
        ImprimirAbierto = true;
    }
    [RelayCommand]
    private void CancelarImprimir() { ImprimirAbierto = false; if (ModalDatos && Origen >= 0) ImpModo = Origen; }

    [RelayCommand]
    private void ConfirmarImprimir()
    {
        var p = Actual;
        if (p is null) return;
        List<IReadOnlyDictionary<string, string>> qué;
        if (ImpDesdeGescom)
        {
            // Each item's data is repeated by its copy count. Example: 3 products with 2 copies
            // each give 6 dictionaries.
            qué = ImpItems.Where(i => i.Cuantas > 0).SelectMany(i => Enumerable.Repeat((IReadOnlyDictionary<string, string>)i.I.Datos(), i.Cuantas)).ToList();
            if (qué.Count == 0) { Aviso("Marca con su casilla lo que quieres imprimir.", true); return; }
            // More than 2000 labels in one job are refused with a warning, the same limit the file
            // branch applies.
            if (qué.Count > 2000) { Aviso($"Son {qué.Count:N0} etiquetas: imprime de a 2.000 como máximo (elige una categoría o menos copias).", true); return; }
        }
        else if (ImpArchivo)
        {
            if (!HayArchivo) { Aviso("Elige primero el archivo Excel o CSV.", true); return; }
            qué = DatosDelArchivo();
            if (qué.Count == 0) { Aviso("Marca con su casilla las filas que quieres imprimir.", true); return; }
            if (qué.Count > 2000) { Aviso($"Son {qué.Count:N0} etiquetas: imprime de a 2.000 como máximo (marca menos filas o divide el archivo).", true); return; }
        }
        else
            qué = Enumerable.Repeat(ImpDatosEscritos, Math.Clamp(Copias, 1, 500)).ToList();
        // The dialog closes before printing, and the result message is shown afterwards.
        ImprimirAbierto = false;
        // A template without a name prints under "Etiquetas".
        var (msg, ok) = Etiquetador.Imprimir(p, qué, string.IsNullOrEmpty(p.Nombre) ? "Etiquetas" : p.Nombre, ImpSaltar);
        Aviso(msg, ok);
    }

    // ----- Los modelos: portada, variantes, catálogo y a medida -----------------

    public string ModelosTitulo => ModelosParaNueva ? "Nueva etiqueta" : "Modelo de etiqueta";
    public string ModelosAceptar => ModelosParaNueva ? "Crear etiqueta" : "Usar este modelo";
    public bool HayModeloBuscar => ModeloBuscar.Trim().Length > 0;
    [RelayCommand]private void LimpiarModeloBuscar() => ModeloBuscar = "";
    public ObservableCollection<EtqModeloFila> ModeloFilas { get; } = new();
    public bool SinModelos => ModeloFilas.Count == 0;
    public bool ModeloAMedida => _modeloElegido?.AMedida == true;
    public bool ModeloDeCatalogo => _modeloElegido?.Modelo is not null;
    public List<EtqOpcion> Modelos { get; }
    public List<EtqOpcion> Papeles { get; }
    /// <summary>
    /// Sizes default to 60 by 40 when unset, and the maximum radius never goes below 0.5.
    /// </summary>
    public double MRadioMax => Math.Max(0.5, EtiquetaModelos.RadioMaximo(
        (double)(MAncho ?? 60), (double)(MAlto ?? 40)));
    /// <summary>
    /// Radii under 0.05 mm read as straight corners.
    /// </summary>
    public string MRadioTexto => MRedonda ? "Redonda" : MRadio >= 0.05 ? $"{MRadio:0.#} mm" : "Rectas";
    public bool MEsquinasVisible => !MRedonda;
    public bool MHojaVisible => ModeloAMedida && MEnHoja;
    private void AlCambiarPapel()
    {
        if (_leyendoModelo) return;
        // A radius over the new maximum is clamped with _leyendoModelo raised, so any call back
        // into this method returns at the first check.
        if (MRadio > MRadioMax) { _leyendoModelo = true; MRadio = MRadioMax; _leyendoModelo = false; }
        foreach (var p in new[] { nameof(MRadioMax), nameof(MRadioTexto), nameof(MEsquinasVisible), nameof(MHojaVisible) }) OnPropertyChanged(p);
        ArmarMuestra();
    }
    public System.Collections.Generic.IReadOnlyDictionary<string, string> DatosModelo { get; }

    public bool HayModeloError => ModeloError.Length > 0;
}
