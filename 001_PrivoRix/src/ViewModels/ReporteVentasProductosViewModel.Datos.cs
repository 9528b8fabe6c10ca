using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Reporte de ventas por producto (unificado: general + detallado), con filtros en cascada
/// y el margen por fila (VentaNeta / Costo / Margen $ / Margen % / Recargo) de FilaVentaProducto.
/// </summary>
public partial class ReporteVentasProductosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // --- Estado unificado ---------------------------------------------------------------

    private readonly List<SubcategoriaItem> _todasSubcategorias;

    [ObservableProperty] private ComboItem? _sucursal;
    [ObservableProperty] private ComboItem? _categoria;
    [ObservableProperty] private SubcategoriaItem? _subcategoria;
    [ObservableProperty] private ComboItem? _medioPago;
    [ObservableProperty] private bool _conIva;
    [ObservableProperty] private bool _mensajeEsError;

    private bool _cargando;
    /// <summary>Se activa tras una consulta exitosa: permite repintar al cambiar la base (IVA) sin releer.</summary>
    private bool _consultado;

    // --- Salida ordenada (el código-behind pinta cada bloque) ----------------------------

    /// <summary>La hoja se refresca sola al cambiar un filtro.</summary>
    public bool PuedeRefrescarSolo => true;

    public List<ComboItem> Sucursales { get; }
    public List<ComboItem> Categorias { get; }
    public IReadOnlyList<ComboItem> MediosPago => ReporteVentasProductosService.MediosPago;

    /// <summary>Filtra las subcategorías según la categoría elegida (como el web).</summary>
    public ObservableCollection<SubcategoriaItem> Subcategorias { get; } = new();

    [ObservableProperty] private DateTime? _desde = DateTime.Today;
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private bool _vistaDetallado = true;

    /// <summary>Par de botones tipo pestaña; la vista General se deriva de la Detallada.</summary>
    public bool VistaGeneral
    {
        get => !VistaDetallado;
        // Only setting true does anything; false is ignored so the tab pair never ends up with
        // both off.
        set { if (value) VistaDetallado = false; }
    }

    [ObservableProperty] private string _mensaje = "";

    public string ConIvaTxt => ConIva ? "con IVA" : "netos (sin IVA)";

    /// <summary>Etiqueta corta de la base monetaria activa, para títulos y notas.</summary>
    private string Base => ConIva ? "C/IVA" : "Neto";

    private List<FilaVentaProducto> _datos = new();
    private string _tipoConsultado = "detallado";

    /// <summary>Bloques a pintar: el informe completo y uno por sucursal en el detallado, o uno solo
    /// con una tabla por categoría en el general.</summary>
    public ObservableCollection<RvpBloqueVm> Bloques { get; } = new();

    /// <summary>Tablas cuyos cambios disparan el refresco en vivo.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
    {
        "ventas", "ventas_detalles", "productos", "categorias", "subcategorias", "unidades", "sucursales"
    };

    /// <summary>Refresco explícito: relee forzando la consulta.</summary>
    public void Refrescar() => Consultar(forzar: true);

    // --- Indicadores (tarjetas en la fila superior, nunca sticky) -----------------------

    [ObservableProperty] private string _kTituloVendido = "";
    [ObservableProperty] private string _kTituloCosto = "";
    [ObservableProperty] private string _kVendido = "$0";
    [ObservableProperty] private string _kCosto = "$0";
    [ObservableProperty] private string _kGanancia = "$0";
    [ObservableProperty] private string _kPorcentajes = "";
    [ObservableProperty] private bool _kNegativo;
    [ObservableProperty] private string _kSinCosto = "";
    public bool HayKSinCosto => KSinCosto.Length > 0;

    // --- Totales del pie -------------------------------------------------------------------

    [ObservableProperty] private string _gTotal = "";
    [ObservableProperty] private string _gCantidad = "";
    [ObservableProperty] private string _gCosto = "";
    [ObservableProperty] private string _gMargen = "";
    /// <summary>Pie detallado: "MARGEN: $X (Y% s/venta · Z% s/costo)".</summary>
    [ObservableProperty] private string _gMargenLinea = "";
    [ObservableProperty] private string _gPct = "";
    [ObservableProperty] private string _gRecargo = "";
    [ObservableProperty] private bool _gNegativo;
    [ObservableProperty] private string _notaBase = "";
    [ObservableProperty] private string _notaSinCosto = "";
    public bool HayNotaSinCosto => NotaSinCosto.Length > 0;

    // --- Ciclo visual de la hoja ----------------------------------------------------------

    [ObservableProperty] private bool _hayReporte;
    [ObservableProperty] private bool _pieDetallado;
    [ObservableProperty] private bool _pieGeneral;

    // --- Construcción ------------------------------------------------------------------

    public ReporteVentasProductosViewModel()
    {
        // Blocks queries while the initial filters are assigned; each assignment fires its Changed
        // handler, which would query once per filter.
        _cargando = true;
        Sucursales = ReporteVentasProductosService.Sucursales();
        Categorias = ReporteVentasProductosService.Categorias();
        _todasSubcategorias = ReporteVentasProductosService.Subcategorias();

        // Prefers the session's branch and falls back to the first entry; Sucursales[0],
        // Categorias[0] and MediosPago[0] assume non-empty lists.
        Sucursal = Sucursales.FirstOrDefault(s => s.Id == Session.SucursalId) ?? Sucursales[0];
        Categoria = Categorias[0];
        MedioPago = MediosPago[0];

        FiltrarSubcategorias();
        _cargando = false;
    }

    // --- Reacción a los filtros ------------------------------------------------------------

    partial void OnDesdeChanged(DateTime? value) => Consultar();
    partial void OnHastaChanged(DateTime? value) => Consultar();
    partial void OnSucursalChanged(ComboItem? value) => Consultar();

    partial void OnCategoriaChanged(ComboItem? value)
    {
        // Restores the previous flag instead of setting false, so a call during construction keeps
        // suppressing queries; the subcategory change triggered by the cascade does not query on
        // its own, leaving a single query below.
        var previo = _cargando;
        _cargando = true;
        FiltrarSubcategorias();
        _cargando = previo;
        // Queries after the cascade so the subcategory already reflects the new category.
        Consultar();
    }

    partial void OnSubcategoriaChanged(SubcategoriaItem? value) => Consultar();
    partial void OnMedioPagoChanged(ComboItem? value) => Consultar();

    partial void OnVistaDetalladoChanged(bool value)
    {
        // VistaGeneral is derived and not generated, so its change must be notified by hand for
        // the tab pair to stay in sync.
        OnPropertyChanged(nameof(VistaGeneral));
        Consultar();
    }

    partial void OnConIvaChanged(bool value)
    {
        OnPropertyChanged(nameof(ConIvaTxt));
        // VAT only changes the monetary base of data already read, so it repaints without
        // querying; before a successful query there is nothing to repaint.
        if (_consultado) Pintar();
    }

    partial void OnKSinCostoChanged(string value) => OnPropertyChanged(nameof(HayKSinCosto));
    partial void OnNotaSinCostoChanged(string value) => OnPropertyChanged(nameof(HayNotaSinCosto));

    /// <summary>Cascada Categoría → Subcategoría, conservando la elegida si el nuevo filtro la contempla.</summary>
    private void FiltrarSubcategorias()
    {
        // Id 0 acts as "all": with no category every subcategory passes, and entries with Id 0 or
        // no category always stay listed.
        var idCat = Categoria?.Id ?? 0;
        var actual = Subcategoria?.Id ?? 0;
        Subcategorias.Clear();
        foreach (var s in _todasSubcategorias)
            if (s.Id == 0 || idCat == 0 || s.CategoriaId == 0 || s.CategoriaId == idCat)
                Subcategorias.Add(s);
        // Keeps the current subcategory if it survives the filter; otherwise falls back to the
        // first one, or null if the list ends up empty.
        Subcategoria = Subcategorias.FirstOrDefault(s => s.Id == actual) ?? Subcategorias.FirstOrDefault();
    }

    /// <summary>Consulta con los filtros actuales y repinta; sin forzar, se omite mientras se cargan los filtros.</summary>
    private void Consultar(bool forzar = false)
    {
        if (_cargando && !forzar) return;
        try
        {
            _datos = ReporteVentasProductosService.Consultar(Desde ?? DateTime.Today, Hasta ?? DateTime.Today,
                Sucursal?.Id ?? 0, MedioPago?.Id ?? 0, Categoria?.Id ?? 0, Subcategoria?.Id ?? 0);
            // Records the mode the data was read with, so Exportar uses that format even if the
            // view changes later.
            _tipoConsultado = VistaDetallado ? "detallado" : "general";
            _consultado = true;
            Mensaje = "";
            Pintar();
        }
        catch (Exception ex)
        {
            // On error the data is emptied and _consultado cleared, so neither a VAT change
            // repaints nor Exportar exports stale results.
            _datos = new();
            _consultado = false;
            Bloques.Clear();
            HayReporte = false;
            MensajeEsError = true;
            Mensaje = "No se pudo generar el reporte. " + ex.Message;
        }
    }

    /// <summary>Pinta indicadores y tabla según el modo activo (general o detallado por sucursal) a partir de
    /// <c>_datos</c>.</summary>
    private void Pintar()
    {
        var conIva = ConIva;
        Bloques.Clear();
        var tGen = ReporteVentasProductosService.Totales(_datos, conIva);
        // The sold total adds every line, including those without cost, while the service totals
        // leave them out of the margin; hence the separate note about lines without cost.
        double totalGeneral = _datos.Sum(r => r.Venta(conIva));

        KTituloVendido = "Total vendido (" + Base + ")";
        KTituloCosto = "Costo (" + Base + ")";
        KVendido = "$" + RvpFmt.Money(totalGeneral);
        KCosto = "$" + RvpFmt.Money(tGen.Costo);
        KGanancia = "$" + RvpFmt.Money(tGen.Margen);
        KPorcentajes = RvpFmt.Pct(tGen.Pct) + " · " + RvpFmt.Pct(tGen.Recargo);
        KNegativo = tGen.Margen < 0;
        KSinCosto = tGen.SinCosto > 0
            ? $"{tGen.SinCosto} línea(s) sin costo cargado no suman a la ganancia." : "";
        NotaBase = conIva ? "con IVA" : "netas (sin IVA)";

        if (VistaDetallado)
            PintarDetallado(tGen, totalGeneral, conIva);
        else
            PintarGeneral(conIva);

        PieDetallado = VistaDetallado;
        PieGeneral = !VistaDetallado;
        HayReporte = true;
    }

    /// <summary>Detallado: el informe completo más un bloque por sucursal, o sólo el de la sucursal elegida.</summary>
    private void PintarDetallado(TotalesMargen tGen, double totalGeneral, bool conIva)
    {
        // With all branches (Id 0) it adds the full report plus one block per distinct branch in
        // order of appearance; with one branch the data is already filtered and gets a single
        // block.
        if ((Sucursal?.Id ?? 0) == 0)
        {
            Agregar("Informe completo", _datos);
            foreach (var nombre in _datos.Select(r => r.Sucursal).Distinct())
                Agregar("Sucursal: " + nombre, _datos.Where(r => r.Sucursal == nombre).ToList());
        }
        else
        {
            Agregar("Sucursal: " + Sucursal!.Nombre, _datos);
        }

        GTotal = RvpFmt.Money(totalGeneral);
        GCosto = RvpFmt.Money(tGen.Costo);
        GMargen = RvpFmt.Money(tGen.Margen);
        GMargenLinea = "MARGEN: " + RvpFmt.Money(tGen.Margen)
            + " (" + RvpFmt.Pct(tGen.Pct) + " s/venta · " + RvpFmt.Pct(tGen.Recargo) + " s/costo)";
        GNegativo = tGen.Margen < 0;
        NotaSinCosto = tGen.SinCosto > 0
            ? $"{tGen.SinCosto} línea(s) sin costo cargado quedaron fuera del margen." : "";

        void Agregar(string titulo, List<FilaVentaProducto> filas)
        {
            // Captures the value in a local so the rows keep the base in effect when painted.
            var conIvaLocal = conIva;
            var vm = new RvpBloqueVm();
            vm.Tablas.Add(new RvpTablaVm
            {
                Titulo = titulo,
                EsGeneral = false,
                Base = Base,
                FilasD = filas.Select(r => new RvpFilaDetalleVm { F = r, ConIva = conIvaLocal }).ToList()
            });
            Bloques.Add(vm);
        }
    }

    /// <summary>General: un único bloque con una tabla por categoría y su subtotal. Los márgenes
    /// porcentuales se recalculan sobre los totales, no se suman.</summary>
    private void PintarGeneral(bool conIva)
    {
        var vm = new RvpBloqueVm { Titulo = "" };
        double tCant = 0, tVenta = 0, tVentaNeta = 0, tCosto = 0;
        int sinCosto = 0;

        foreach (var (categoria, prods) in ReporteVentasProductosService.AgruparGeneral(_datos, conIva))
        {
            var filas = prods.Select(p => new RvpFilaGeneralVm { P = p }).ToList();
            double sCant = prods.Sum(p => p.Cantidad), sSub = prods.Sum(p => p.Subtotal),
                   sVenta = prods.Sum(p => p.VentaNeta), sCosto = prods.Sum(p => p.Costo);
            sinCosto += prods.Count(p => p.SinCosto);
            tCant += sCant; tVenta += sSub; tVentaNeta += sVenta; tCosto += sCosto;

            // Margin uses VentaNeta, not Subtotal, so lines without cost stay out of the margin
            // even though they count toward the shown subtotal.
            double sMargen = sVenta - sCosto;
            var tabla = new RvpTablaVm
            {
                Categoria = categoria,
                EsGeneral = true,
                Base = Base,
                TCantidad = RvpFmt.Cant(sCant),
                TSubtotal = RvpFmt.Money(sSub),
                TCosto = RvpFmt.Money(sCosto),
                TMargen = RvpFmt.Money(sMargen),
                TPct = RvpFmt.Pct(ReporteVentasProductosService.Pct(sMargen, sVenta)),
                TRecargo = RvpFmt.Pct(ReporteVentasProductosService.Recargo(sMargen, sCosto)),
                TNegativo = sMargen < 0
            };
            tabla.CargarGeneral(filas);
            vm.Tablas.Add(tabla);
        }

        Bloques.Add(vm);
        // Totals use the same rule as each category: margin from summed bases, and percentages
        // recomputed over those sums instead of averaging subtotals.
        double tMargen = tVentaNeta - tCosto;
        GCantidad = RvpFmt.Cant(tCant);
        GTotal = RvpFmt.Money(tVenta);
        GCosto = RvpFmt.Money(tCosto);
        GMargen = RvpFmt.Money(tMargen);
        GPct = RvpFmt.Pct(ReporteVentasProductosService.Pct(tMargen, tVentaNeta));
        GRecargo = RvpFmt.Pct(ReporteVentasProductosService.Recargo(tMargen, tCosto));
        GNegativo = tMargen < 0;
        NotaSinCosto = sinCosto > 0
            ? $"{sinCosto} línea(s) sin costo cargado quedaron fuera del margen." : "";
    }

    /// <summary>Exporta lo ya consultado, sin volver a consultar, con el formato del modo consultado.</summary>
    [RelayCommand]
    private void Exportar()
    {
        // Exports only what is already read; if the last query failed or returned nothing, it asks
        // to generate the report first.
        if (_datos.Count == 0)
        {
            MensajeEsError = true;
            Mensaje = "No hay datos para exportar. Genera el reporte primero.";
            return;
        }

        var (headers, rows, etiqueta, archivoTipo) = _tipoConsultado == "detallado"
            ? ConstruirDetallado(_datos, ConIva)
            : ConstruirGeneral(_datos, ConIva);

        // Spaces in the branch name become underscores in the file name; without a branch it uses
        // "Todas".
        var sucursal = (Sucursal?.Nombre ?? "Todas").Trim().Replace(' ', '_');
        // Missing dates fall back to today, the same as in the query, so the name matches the
        // range queried.
        var archivo = $"{archivoTipo}_{Desde ?? DateTime.Today:dd-MM-yyyy}_{Hasta ?? DateTime.Today:dd-MM-yyyy}_{sucursal}";
        var (ok, msg) = InvComun.Exportar(archivo, etiqueta, headers, rows, null);
        MensajeEsError = !ok;
        Mensaje = msg;
    }

    // Detallado = una fila por ITEM de venta, con su categoría y su venta/costo/margen.
    // General = la MISMA query agrupada en memoria por categoría+producto (AgruparGeneral), sumando
    // cantidad y subtotal y re-derivando costo/margen con las mismas VentaNeta/Costo que el reporte.
    // Los porcentajes de margen quedan nulos si la base es 0.
    private static object? Frac(bool hay, double num, double den) => hay && den > 0 ? new Porcentaje(num / den) : null;

    /// <summary>Una fila por producto, subtotal por categoría y total general, con valores crudos.</summary>
    public static (string[] headers, List<IReadOnlyList<object?>> rows, string etiqueta, string archivoTipo) ConstruirGeneral(List<FilaVentaProducto> datos, bool conIva)
    {
        var a = conIva ? "C/IVA" : "Neto";
        var headers = new[] { "Categoría", "Producto", "Cantidad", "Unidad",
            "Venta unit. (" + a + ")", "Subtotal (" + a + ")", "Costo unit. (" + a + ")", "Costo total (" + a + ")",
            "Margen $", "Ganancia unit.", "Margen % (s/venta)", "Recargo % (s/costo)" };
        var rows = new List<IReadOnlyList<object?>>();
        double tCantidad = 0, tVenta = 0, tVentaNeta = 0, tCosto = 0;
        foreach (var (categoria, prods) in ReporteVentasProductosService.AgruparGeneral(datos, conIva))
        {
            double sCantidad = 0, sVenta = 0, sVentaNeta = 0, sCosto = 0;
            foreach (var p in prods)
            {
                sCantidad += p.Cantidad; sVenta += p.Subtotal; sVentaNeta += p.VentaNeta; sCosto += p.Costo;
                var margen = p.VentaNeta - p.Costo;
                // A product with neither sale nor cost gets empty cost and margin cells instead of
                // zeros; percentages also need a positive denominator via Frac.
                var hay = p.VentaNeta > 0 || p.Costo > 0;
                rows.Add(new object?[] {
                    categoria, p.Producto, p.Cantidad, p.Unidad,
                    p.Cantidad > 0 ? p.Subtotal / p.Cantidad : null, p.Subtotal,
                    hay ? p.CostoUnit : null, hay ? p.Costo : null,
                    hay ? margen : null,
                    hay && p.Cantidad > 0 ? margen / p.Cantidad : null,
                    Frac(hay, margen, p.VentaNeta), Frac(hay, margen, p.Costo) });
            }
            // Subtotal margin is recomputed from the summed bases, not by adding row percentages:
            // sales 100+300 with cost 80+150 gives 170/400 = 42.5% over sale.
            var sMargen = sVentaNeta - sCosto;
            rows.Add(new object?[] {
                categoria + " — Subtotal", null, sCantidad, null, null, sVenta, null, sCosto, sMargen, null,
                Frac(true, sMargen, sVentaNeta), Frac(true, sMargen, sCosto) });
            tCantidad += sCantidad; tVenta += sVenta; tVentaNeta += sVentaNeta; tCosto += sCosto;
        }
        var tMargen = tVentaNeta - tCosto;
        rows.Add(new object?[] {
            "TOTAL GENERAL", null, tCantidad, null, null, tVenta, null, tCosto, tMargen, null,
            Frac(true, tMargen, tVentaNeta), Frac(true, tMargen, tCosto) });
        return (headers, rows, "General", "informe_productos_vendidos");
    }

    /// <summary>Una fila por ítem de venta: fecha, sucursal, categoría, venta, producto, estado de pago
    /// y su margen, más el total general.</summary>
    public static (string[] headers, List<IReadOnlyList<object?>> rows, string etiqueta, string archivoTipo) ConstruirDetallado(List<FilaVentaProducto> datos, bool conIva)
    {
        var a = conIva ? "C/IVA" : "Neto";
        var headers = new[] { "Fecha", "Sucursal", "Categoría", "N° Venta", "Producto", "Estado de Pago", "Cantidad", "Unidad",
            "Subtotal (" + a + ")", "Costo unit. (" + a + ")", "Costo total (" + a + ")",
            "Margen $", "Margen % (s/venta)", "Recargo % (s/costo)" };
        var rows = new List<IReadOnlyList<object?>>();
        double tCantidad = 0, tVenta = 0, tVentaNeta = 0, tCosto = 0;
        foreach (var r in datos)
        {
            var qty = r.TotalCantidad; var venta = r.Venta(conIva);
            tCantidad += qty; tVenta += venta;
            var sinCosto = r.SinCosto;
            // Lines without cost count toward the sold total but contribute 0 to both bases, so
            // they never inflate or reduce the margin; their cost, margin and percentage cells
            // stay empty.
            var vn = sinCosto ? 0 : r.Venta(conIva); var cs = sinCosto ? 0 : r.Costo(conIva);
            if (!sinCosto) { tVentaNeta += vn; tCosto += cs; }
            var margen = vn - cs;
            var fecha = r.Fecha.Length == 10 ? $"{r.Fecha.Substring(8, 2)}/{r.Fecha.Substring(5, 2)}/{r.Fecha.Substring(0, 4)}" : r.Fecha;
            // Fecha arrives as text; only a 10-char value is reordered by fixed positions into
            // day/month/year (e.g. "2024-03-15" becomes "15/03/2024"), any other length is
            // exported as is. VentaId is cast to double so the sheet stores it as a number.
            rows.Add(new object?[] {
                fecha, r.Sucursal, string.IsNullOrEmpty(r.Categoria) ? "Sin categoría" : r.Categoria, (double)r.VentaId, r.Producto, r.EstadoPago, qty, r.Unidad,
                venta,
                sinCosto ? null : r.CostoUnit(conIva), sinCosto ? null : cs,
                sinCosto ? null : margen,
                Frac(!sinCosto, margen, vn), Frac(!sinCosto, margen, cs) });
        }
        var tMargen = tVentaNeta - tCosto;
        rows.Add(new object?[] {
            null, null, null, null, null, "TOTAL GENERAL", tCantidad, null, tVenta, null, tCosto,
            tMargen, Frac(true, tMargen, tVentaNeta), Frac(true, tMargen, tCosto) });
        return (headers, rows, "Detallado", "reporte_detallado");
    }

}
