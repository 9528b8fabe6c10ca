/*
 * Backs a nutrition-label screen. It loads product rows from RotuladoService, filters them into
 * Filas, and for the selected row asks the service for per-100 and per-serving values, seals,
 * missing data and warnings, which it turns into display rows. Selecting a row runs Calcular
 * through OnElegidaChanged. Filtrar rebuilds the rows and keeps the selection by product id
 * without recalculating. The edit modal loads stored values as text in Abrir, then Guardar parses
 * them, saves them through the service, reloads the list and recalculates. Service failures go to
 * Estado with EstadoEsError set and are logged to Bitacora.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// ROTULADO: calcular la ETIQUETA de un producto a partir de su receta y sus ingredientes. Dos partes:
///  • Panel principal: los productos, con sus sellos y la tabla nutricional por 100 g.
///  • Modal: para cada producto se anota su información nutricional (por 100 g o por 100 ml),
///    su porción y su rendimiento.
/// </summary>
public partial class RotuladoViewModel : ViewModelBase
{
    /// <summary>
    /// These collections have no setter, so Filtrar and Calcular clear and refill them in place;
    /// the Hay/Sin flags below are computed from their counts.
    /// </summary>
    public ObservableCollection<RotuladoFilaRow> Filas { get; } = [];
    public ObservableCollection<string> Sellos { get; } = [];
    public ObservableCollection<TablaNutricionalRow> Tabla { get; } = [];
    public ObservableCollection<FaltaRotuladoRow> Faltan { get; } = [];
    public ObservableCollection<string> Avisos { get; } = [];

    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private string _filtro = "todos";   // todos | etiqueta | faltan
    [ObservableProperty]
    private RotuladoFilaRow? _elegida;

    [ObservableProperty] private string _titulo = "";
    [ObservableProperty] private string _base = "100 g";
    [ObservableProperty] private string _porcionTxt = "";
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private string _contador = "";

    /// <summary>
    /// _todas is the unfiltered list from the last Cargar, and Filas is derived from it. _r is the
    /// last calculation, which Etiqueta checks; it is null when nothing is selected or the
    /// calculation threw.
    /// </summary>
    private List<RotuladoService.Fila> _todas = [];
    private RotuladoService.Resultado? _r;

    /// <summary>
    /// None of these computed flags notify by themselves: SinFilas is raised in Filtrar, HayElegida
    /// and SinElegida in OnElegidaChanged, and the rest in Avisar.
    /// </summary>
    public bool HayElegida => Elegida != null;
    public bool SinElegida => Elegida == null;
    public bool HaySellos => Sellos.Count > 0;
    public bool SinSellosConDatos => Sellos.Count == 0 && Tabla.Count > 0;
    public bool HayFaltan => Faltan.Count > 0;
    public bool HayAvisos => Avisos.Count > 0;
    public bool HayPorcion => PorcionTxt.Length > 0;
    public bool SinFilas => Filas.Count == 0;

    partial void OnBuscarChanged(string value) => Filtrar();
    partial void OnFiltroChanged(string value) => Filtrar();
    partial void OnElegidaChanged(RotuladoFilaRow? value)
    {
        OnPropertyChanged(nameof(HayElegida));
        OnPropertyChanged(nameof(SinElegida));
        Calcular();
    }

    [RelayCommand] private void Filtrar(string? cual) => Filtro = cual ?? "todos";

    /// <summary>
    /// Loading happens at construction; a read failure does not throw out of here but ends up in
    /// Estado.
    /// </summary>
    public RotuladoViewModel() => Cargar();

    // ---------------------------------------------------------------- listado

    private void Cargar()
    {
        try { _todas = RotuladoService.Lista(); }
        catch (Exception ex)
        {
            // With an empty list the counter becomes "" and the panel shows no rows.
            _todas = [];
            Estado = "No se pudo leer: " + ex.Message;
            EstadoEsError = true;
            Bitacora.Escribir("Rotulado", ex);
        }
        // Rows with data but no recipe are counted in neither figure. For example, 3 rows with a
        // recipe and 2 with neither give "3 producto(s) con receta · 2 ingrediente(s) sin su
        // información".
        var sinReceta = _todas.Count(f => !f.TieneReceta && !f.TieneDatos);
        Contador = _todas.Count == 0 ? ""
            : $"{_todas.Count(f => f.TieneReceta)} producto(s) con receta · {sinReceta} " +
              "ingrediente(s) sin su información";
        Filtrar();
    }

    private void Filtrar()
    {
        // The id is taken before Filas is rebuilt, because each rebuild creates new row objects
        // and the old reference would no longer be in the list.
        var id = Elegida?.F.ProductoId;
        // Every word must appear, accent-stripped and case-insensitive, in name plus code. A blank
        // search yields no words, so All is true and every row passes.
        var palabras = BusquedaTexto.Palabras(Buscar).Select(BusquedaTexto.SinTildes).ToList();
        var lista = _todas
            .Where(f => Filtro switch
            {
                "etiqueta" => f.TieneReceta,
                "faltan"   => !f.TieneReceta && !f.TieneDatos,
                _          => true,
            })
            .Where(f =>
            {
                var texto = BusquedaTexto.SinTildes(f.Nombre + " " + f.Codigo);
                return palabras.All(w => texto.Contains(w, StringComparison.OrdinalIgnoreCase));
            })
            .ToList();

        Filas.Clear();
        foreach (var f in lista) Filas.Add(new RotuladoFilaRow { F = f });
        OnPropertyChanged(nameof(SinFilas));

        // Assigning the backing field skips OnElegidaChanged, so refiltering does not recalculate.
        // If the product is no longer listed, the previous row object is kept.
        if (id is long i)
            _elegida = Filas.FirstOrDefault(f => f.F.ProductoId == i) ?? _elegida;
        OnPropertyChanged(nameof(Elegida));
    }

    // ---------------------------------------------------------------- la tabla de nutrición

    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// es-CL groups with '.' and uses ',' for decimals, so 1234.56 prints as "1.234,6", or as
    /// "1.235" with dec 0.
    /// </summary>
    private static string N(double v, int dec = 1) => v.ToString(dec == 0 ? "#,##0" : "#,##0.0", Cl);

    private void Calcular()
    {
        // Everything derived from the previous result is reset first, so an empty selection or a
        // failed calculation leaves none of its rows behind.
        Sellos.Clear();
        Tabla.Clear();
        Faltan.Clear();
        Avisos.Clear();
        _r = null;
        Resumen = "";
        PorcionTxt = "";

        var f = Elegida;
        // With nothing selected, only the flags are refreshed.
        if (f == null) { Avisar(); return; }
        Titulo = f.Nombre;
        try
        {
            // The result is also kept in _r so that Etiqueta can refuse to export when data is
            // missing.
            var r = _r = RotuladoService.Calcular(f.F.ProductoId);
            Base = r.Base;
            foreach (var s in r.Sellos) Sellos.Add(s);

            var porP = r.PorPorcion;
            // A nutrient the service leaves null is still printed as zero, as on the label PDF;
            // the per-serving cell is left empty only when there is no per-serving value at all.
            void Fila(string nombre, double? v100, double? vP, string uni, int dec, bool baja)
                => Tabla.Add(new TablaNutricionalRow { Nombre = nombre,
                    Por100 = N(v100 ?? 0, dec) + " " + uni,
                    PorPorcion = vP == null ? "" : N(vP ?? 0, dec) + " " + uni,
                    Sangria = baja });
            // Energy and sodium print as whole numbers and the rest with one decimal; saturated
            // fat, trans fat and sugars are marked with Sangria.
            Fila("Energía", r.Por100.Energia, porP?.Energia, "kcal", 0, false);
            Fila("Proteínas", r.Por100.Proteinas, porP?.Proteinas, "g", 1, false);
            Fila("Grasas totales", r.Por100.Grasas, porP?.Grasas, "g", 1, false);
            Fila("Grasas saturadas", r.Por100.Saturadas, porP?.Saturadas, "g", 1, true);
            Fila("Grasas trans", r.Por100.Trans, porP?.Trans, "g", 1, true);
            Fila("Hidratos de carbono disponibles", r.Por100.Hc, porP?.Hc, "g", 1, false);
            Fila("Azúcares totales", r.Por100.Azucares, porP?.Azucares, "g", 1, true);
            Fila("Sodio", r.Por100.Sodio, porP?.Sodio, "mg", 0, false);

            // For example, 30 with unit "g" gives "1 porción (30 g)", which makes HayPorcion true
            // once Avisar runs.
            if (r.PorcionG is double gp)
                PorcionTxt = $"1 porción ({N(gp, 0)} {r.UnidadPorcion})";
            foreach (var fa in r.Faltan) Faltan.Add(new FaltaRotuladoRow { F = fa });
            foreach (var a in r.Avisos) Avisos.Add(a);
            // For a recipe product weighing 250 g with missing ingredients, this reads "Calculado
            // desde su receta · 1 unidad pesa 250 g · INCOMPLETO: …".
            Resumen = !r.DesdeReceta
                ? "Ingrediente: estos son sus valores anotados (no se calcula desde una receta)."
                : $"Calculado desde su receta · 1 unidad pesa {N(r.PesoUnidadG, 0)} g" +
                  (r.Faltan.Count > 0 ? " · INCOMPLETO: faltan datos de algunos ingredientes" : "");
        }
        catch (Exception ex)
        {
            // Rows added before the exception stay in the collections.
            Estado = "No se pudo calcular: " + ex.Message;
            EstadoEsError = true;
            Bitacora.Escribir("Rotulado", ex);
        }
        // Runs on both the success and error paths, so the flags match whatever the collections
        // now hold.
        Avisar();
    }

    private void Avisar()
    {
        foreach (var p in new[] { nameof(HaySellos), nameof(SinSellosConDatos), nameof(HayFaltan), nameof(HayAvisos), nameof(HayPorcion) })
            OnPropertyChanged(p);
    }

    /// <summary>Exporta la etiqueta (PDF) a la carpeta de descargas y la abre.</summary>
    [RelayCommand]
    private void Etiqueta()
    {
        var f = Elegida;
        if (f == null) return;
        // Only a computed result listing missing ingredients blocks the export; a null _r does
        // not.
        if (_r?.Faltan is { Count: > 0 })
        {
            Estado = "Primero completa la información de los ingredientes que faltan (si no, la etiqueta " +
                     "sale con valores menores a los reales).";
            EstadoEsError = true;
            return;
        }
        try
        {
            // Estado then shows only the file name, next to the downloads folder's display name,
            // and the file is opened with the production-orders helper.
            var ruta = RotuladoService.EtiquetaPdf(f.F.ProductoId, Carpetas.Descargas);
            Estado = "Etiqueta en " + Carpetas.DescargasNombre + ": " + System.IO.Path.GetFileName(ruta);
            EstadoEsError = false;
            OrdenesProduccionViewModel.AbrirArchivo(ruta);
        }
        catch (Exception ex)
        {
            Estado = "No se pudo hacer la etiqueta: " + ex.Message;
            EstadoEsError = true;
            Bitacora.Escribir("Rotulado", ex);
        }
    }

    // =============================================================== el modal

    [ObservableProperty] private bool _modalAbierto;
    /// <summary>
    /// Selects the modal tab; the code here opens tab 0 or 2.
    /// </summary>
    [ObservableProperty] private int _pestania;
    [ObservableProperty] private bool _liquido;
    [ObservableProperty] private bool _azucarAnadida, _sodioAnadido, _grasaAnadida;
    [ObservableProperty]
    private bool _modalConReceta;
    [ObservableProperty] private string _tituloModal = "";
    [ObservableProperty] private string _errorModal = "";
    /// <summary>
    /// Each value is edited as text, where empty means unknown, and is parsed back only in Guardar.
    /// </summary>
    [ObservableProperty] private string _energiaTxt = "";
    [ObservableProperty] private string _proteinasTxt = "";
    [ObservableProperty] private string _grasasTxt = "";
    [ObservableProperty] private string _saturadasTxt = "";
    [ObservableProperty] private string _transTxt = "";
    [ObservableProperty] private string _hcTxt = "";
    [ObservableProperty] private string _azucaresTxt = "";
    [ObservableProperty] private string _sodioTxt = "";
    [ObservableProperty] private string _densidadTxt = "1";
    [ObservableProperty] private string _pesoTxt = "";
    [ObservableProperty] private string _porcionModalTxt = "";
    [ObservableProperty] private string _porcionesTxt = "";
    [ObservableProperty] private string _fuente = "";
    [ObservableProperty] private string _unidadModal = "";

    partial void OnLiquidoChanged(bool value) => OnPropertyChanged(nameof(BaseModal));
    partial void OnModalConRecetaChanged(bool value) => OnPropertyChanged(nameof(AyudaValores));

    public string BaseModal => Liquido ? "100 ml" : "100 g";
    public string AyudaValores => ModalConReceta
        ? "Este producto tiene receta: su tabla se calcula sola desde sus ingredientes. Aquí anota " +
          "solo si lo tiene medido en laboratorio (no se usa para el cálculo)."
        : "Cópialos de la etiqueta del proveedor o de una tabla de composición de alimentos. " +
          "Lo que no sepas, déjalo vacío.";

    /// <summary>
    /// The product being edited, set by Abrir and used by Guardar. It can differ from Elegida,
    /// because Completar opens the modal without changing the selection.
    /// </summary>
    private long _modalId;

    /// <summary>
    /// Formats with up to three decimals and no grouping: 12.5 becomes "12,5", 0.1234 becomes
    /// "0,123", and null becomes "".
    /// </summary>
    private static string T(double? v) => v.HasValue ? v.Value.ToString("0.###", Cl) : "";

    /// <summary>Abre la edición en la pestaña indicada.</summary>
    public void Abrir(long productoId, string nombre, bool conReceta, int pestania = 0)
    {
        _modalId = productoId;
        TituloModal = nombre;
        ModalConReceta = conReceta;
        ErrorModal = "";
        using (var c = Db.Open())
        {
            // The abbreviation is used unless it is empty, then the unit name, then ''. Because of
            // the LEFT JOIN, a product without a unit still gives a row, and only a missing
            // product gives null, which becomes "".
            UnidadModal = Db.Scalar<string>(c,
                "SELECT COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') FROM productos p " +
                "LEFT JOIN unidades u ON u.id = p.unidad_id WHERE p.id = $p", ("$p", productoId)) ?? "";
        }

        // If nothing is stored, every field is blank, Liquido is false and density shows "1".
        var n = RotuladoService.Leer(productoId);
        EnergiaTxt = T(n?.Energia);
        ProteinasTxt = T(n?.Proteinas);
        GrasasTxt = T(n?.Grasas);
        SaturadasTxt = T(n?.Saturadas);
        TransTxt = T(n?.Trans);
        HcTxt = T(n?.Hc);
        AzucaresTxt = T(n?.Azucares);
        SodioTxt = T(n?.Sodio);
        Liquido = n?.Liquido ?? false;
        DensidadTxt = T(n?.Densidad ?? 1);
        PesoTxt = T(n?.PesoUnidadG);
        PorcionModalTxt = T(n?.PorcionG);
        PorcionesTxt = T(n?.Porciones);
        AzucarAnadida = n?.AzucarAnadida ?? false;
        SodioAnadido = n?.SodioAnadido ?? false;
        GrasaAnadida = n?.GrasaAnadida ?? false;
        Fuente = n?.Fuente ?? "";
        Pestania = pestania;
        ModalAbierto = true;
    }

    /// <summary>Abre la edición desde el panel principal.</summary>
    public void Abrir(RotuladoFilaRow f)
    {
        // Setting the selection first recalculates the panel; products with a recipe open on tab
        // 2.
        Elegida = f;
        Abrir(f.F.ProductoId, f.F.Nombre, f.F.TieneReceta, f.F.TieneReceta ? 2 : 0);
    }

    /// <summary>Lo que falta para hacer una etiqueta: abre en la pestaña que lo corrige.</summary>
    public void Completar(FaltaRotuladoRow f)
        => Abrir(f.F.ProductoId, _todas.FirstOrDefault(x => x.ProductoId == f.F.ProductoId)?.Nombre
                                 ?? f.F.Texto, false,
                 f.F.Texto.Contains("cuánto pesa") ? 2 : 0);

    /// <summary>
    /// Same as Abrir(RotuladoFilaRow) but for the current selection, which it leaves unchanged.
    /// </summary>
    [RelayCommand]
    private void AbrirFicha()
    {
        if (Elegida is { } f) Abrir(f.F.ProductoId, f.F.Nombre, f.F.TieneReceta, f.F.TieneReceta ? 2 : 0);
    }
    /// <summary>
    /// Unsaved text stays in the fields, but the next Abrir overwrites it from storage.
    /// </summary>
    [RelayCommand] private void Cerrar() => ModalAbierto = false;

    /// <summary>
    /// Blank input returns null, meaning unknown. Unparsable input also returns null, but records a
    /// message only if none is set yet, so "abc" in energy gives «abc» no es un número (energía).
    /// </summary>
    private static double? N(string t, string nombre, ref string? error)
    {
        if (string.IsNullOrWhiteSpace(t)) return null;
        var v = XlsxLector.Numero(t);
        if (v == null && error == null) error = $"«{t}» no es un número ({nombre}).";
        return v;
    }

    [RelayCommand]
    private void Guardar()
    {
        // Every field is parsed before the check, so the reported error belongs to the first bad
        // field in argument order.
        string? error = null;
        // A blank density is stored as 1.
        var n = new RotuladoService.Nutricion(_modalId,
            N(EnergiaTxt, "energía", ref error), N(ProteinasTxt, "proteínas", ref error),
            N(GrasasTxt, "grasas", ref error), N(SaturadasTxt, "grasas saturadas", ref error),
            N(TransTxt, "grasas trans", ref error), N(HcTxt, "hidratos de carbono", ref error),
            N(AzucaresTxt, "azúcares", ref error), N(SodioTxt, "sodio", ref error),
            Liquido, N(DensidadTxt, "densidad", ref error) ?? 1, N(PesoTxt, "peso", ref error),
            N(PorcionModalTxt, "porción", ref error), N(PorcionesTxt, "porciones", ref error),
            AzucarAnadida, SodioAnadido, GrasaAnadida, Fuente);
        if (error != null) { ErrorModal = error; return; }

        // The service returns an error text, which keeps the modal open, or null on success.
        var e = RotuladoService.Guardar(n);
        if (e != null) { ErrorModal = e; return; }

        ModalAbierto = false;
        Estado = "Guardada la información de " + TituloModal + ".";
        EstadoEsError = false;
        // Cargar refilters and keeps the selection without recalculating, so Calcular is called
        // explicitly to show the saved values.
        Cargar();
        Calcular();
    }
}
