using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Reporte de Ventas por lista de precios. Contesta qué listas vende la empresa y cuánto pesa
/// cada una sobre el total vendido en un rango — la pregunta de los gestores mayoristas
/// ("¿cuánto facturamos al mayorista, cuánto al detallista?").
///
/// La lista sale del cliente al momento de facturar (<c>lista_precio_id</c> en la venta), no de la
/// lista que tenga el cliente hoy — cambiarle la lista a un cliente no reescribe sus ventas viejas.
/// Las ventas sin lista asignada cuentan como Detallista: la lista base no lleva recargo y es la
/// que toma todo cliente sin lista propia, así que agruparlas por separado sería fingir una
/// precisión que el dato no tiene.
///
/// El cálculo vive aparte (<see cref="Calcular"/>, sin UI) para poder probarlo en batería contra
/// una base de datos armada a mano.
/// </summary>
public partial class ReporteVentasListaPrecioViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Window title, exposed as a constant so it can be read without building the view model.
    /// </summary>
    public const string Titulo = "Ventas por lista de precios";

    /// <summary>
    /// Tables this report draws on: sales rows and the price lists that give them their names.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "listas_precio" };
    public List<ComboItem> Sucursales { get; }

    private readonly DateTime _abiertaEn;

    public ReporteVentasListaPrecioViewModel()
    {
        // Default range runs from the first day of the current month to today.
        var hoy = DateTime.Today;
        Desde = new DateTime(hoy.Year, hoy.Month, 1);
        Hasta = hoy;
        Sucursales = InvComun.Sucursales("Todas");
        SucursalSel = Sucursales[0];
        Consultar();
        // Stamped after the first query so the two-second window in Refrescar counts from when the
        // initial load finished.
        _abiertaEn = DateTime.Now;
    }

    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private ComboItem? _sucursalSel;

    // KPIs arriba del todo — lo que un gerente mira antes que la tabla.
    [ObservableProperty] private string _kpiTotal = "$0";
    [ObservableProperty] private string _kpiDocumentos = "0";
    [ObservableProperty] private string _kpiMayorista = "$0";
    [ObservableProperty] private string _kpiMayoristaSub = "";
    [ObservableProperty] private string _kpiDetallista = "$0";
    [ObservableProperty] private string _kpiDetallistaSub = "";

    [ObservableProperty] private IReadOnlyList<VentaListaFila> _filas = Array.Empty<VentaListaFila>();

    /// <summary>Composición de cada lista por cliente, mayor a menor. Un resumen por lista sin el
    /// detalle por cliente esconde cuánto se concentra la venta de una lista en pocos clientes.</summary>
    [ObservableProperty] private IReadOnlyList<VentaListaClienteFila> _clientes = Array.Empty<VentaListaClienteFila>();
    [ObservableProperty] private Grafico? _grafico;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HayFilas))] private bool _sinDatos;
    [ObservableProperty] private string _rangoTexto = "";

    public bool HayFilas => !SinDatos;

    /// <summary>Refresca solo mientras no haya un diálogo abierto.</summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto;

    public void Refrescar()
    {
        // Recién abierta ya consultó en el constructor: no repetir la consulta enseguida.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2)
            return;
        Consultar();
    }

    public DialogoInv Dialogo { get; } = new();

    private static readonly string[] Paleta = { "#2563eb", "#16a34a", "#f59e0b", "#7c3aed", "#0891b2", "#db2777", "#65a30d", "#ea580c" };

    [RelayCommand]
    private void Consultar()
    {
        // Both ends are widened to whole days, so a range of a single day covers that full day.
        var desde = Desde.InicioDeDia();
        var hasta = Hasta.FinDeDia();
        if (hasta < desde)
        {
            Dialogo.Falla("La fecha 'Hasta' es anterior a 'Desde'.");
            return;
        }

        try
        {
            // Zero means every branch: the SQL's "$s = 0 OR" clause skips the branch filter.
            long sucursalId = SucursalSel?.Id ?? 0;
            (Filas, Clientes) = Calcular(desde, hasta, sucursalId);
            RangoTexto = $"Desde {desde:dd/MM/yyyy} hasta {hasta:dd/MM/yyyy}";

            decimal total = (decimal)Filas.Sum(f => f.Total);
            SinDatos = Filas.Count == 0;
            KpiTotal = ReporteIngresosMedioPagoViewModel.Clp((double)total);
            KpiDocumentos = $"{Filas.Sum(f => f.Documentos)}";

            // Every row with a non-zero list counts as wholesale; only ListaId 0 is retail.
            var mayo = Filas.Where(f => f.ListaId != 0).ToList();
            var detal = Filas.Where(f => f.ListaId == 0).ToList();
            decimal totalMayo = (decimal)mayo.Sum(f => f.Total);
            decimal totalDetal = (decimal)detal.Sum(f => f.Total);
            KpiMayorista = ReporteIngresosMedioPagoViewModel.Clp((double)totalMayo);
            // Shares are guarded against a zero total. With a total of 1000 and wholesale at 250,
            // this shows "25.0 %".
            KpiMayoristaSub = mayo.Count == 0
                ? "Sin listas mayoristas con ventas"
                : $"{(total > 0 ? totalMayo / total : 0):P1} del total — {mayo.Sum(f => f.Documentos)} documentos";
            KpiDetallista = ReporteIngresosMedioPagoViewModel.Clp((double)totalDetal);
            KpiDetallistaSub = $"{(total > 0 ? totalDetal / total : 0):P1} del total — {detal.Sum(f => f.Documentos)} documentos";

            // Serie por documentos, no por pesos: es lo que se puede comparar entre listas
            // cuyos recargos distan tanto (ver el porqué en el título del gráfico).
            var conDocs = Filas.Where(f => f.Documentos > 0).ToList();
            Grafico = Grafico.Composicion(TipoGrafico.Torta, "Documentos por lista (los recargos no se comparan en pesos)",
                conDocs.Select(f => f.Lista), conDocs.Select(f => (double)f.Documentos), moneda: false,
                colores: conDocs.Select(f => f.Color).ToList());
            Dialogo.Ok("");
        }
        catch (Exception e)
        {
            Dialogo.Falla("Error al consultar las ventas por lista.", e);
        }
    }

    /// <summary>
    /// Agrupa las ventas del rango por lista de precios. Solo documentos de venta (<c>es_venta = 1</c>)
    /// y nunca anulados. El "Neto" (venta real, sin recargo comercial) se acumula por separado porque
    /// el recargo de cada lista no es comparable.
    /// Sin UI: es la parte que se prueba contra una base armada a mano.
    /// </summary>
    public static (List<VentaListaFila> filas, List<VentaListaClienteFila> clientes) Calcular(DateTime desde, DateTime hasta, long sucursalId)
    {
        using var c = Db.Open();
        // Only lists that are not deleted are included, so a sale on a deleted list has no name
        // here.
        var nombres = ListasPrecioService.Listas(c, soloActivas: false).ToDictionary(l => l.Id, l => l.Nombre);
        var ids = ListasPrecioService.Listas(c, soloActivas: false).Select(l => l.Id).ToList();

        // lista_precio_id NULL = la venta se hizo sin lista asignada: se agrupa aparte como
        // "Detallista" antes que sumarla al mayorista, que sobreestimaría el negocio mayorista.
        var pars = new[] { ("$d", desde.ToString("yyyy-MM-dd")), ("$h", hasta.ToString("yyyy-MM-dd")), ("$s", (object)sucursalId) };
        // Dates go in as yyyy-MM-dd strings and are compared against date(v.fecha). BETWEEN is
        // inclusive, so both boundary days count.
        var filas = Db.Query(c,
            @"SELECT IFNULL(v.lista_precio_id, 0) AS lista, COUNT(*) AS docs,
                     COUNT(DISTINCT CASE WHEN IFNULL(v.id_cliente,0) > 0 THEN v.id_cliente END) AS clientes,
                     SUM(v.total) AS total, SUM(v.neto) AS neto
                FROM ventas v WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO' AND COALESCE(v.borrado, 0) = 0
               AND date(v.fecha) BETWEEN $d AND $h AND ($s = 0 OR v.sucursal_id = $s) GROUP BY IFNULL(v.lista_precio_id, 0)", pars);

        // Rows are accumulated rather than assigned because several list ids can fold into 0.
        // Customer counts are added together, so a customer appearing under both a deleted list
        // and no list is counted twice.
        var acum = new Dictionary<long, (long docs, long clientes, double total, double neto)>();
        foreach (var r in filas)
        {
            long id = Convert.ToInt64(r["lista"]);
            // Una venta puede apuntar a una lista ya borrada (borrado lógico): se trata como Detallista
            // antes que aparezca como un nombre inexistente.
            if (id != 0 && !nombres.ContainsKey(id))
                id = 0;
            var a = acum.GetValueOrDefault(id);
            acum[id] = (a.docs + Convert.ToInt64(r["docs"]), a.clientes + Convert.ToInt64(r["clientes"]),
                        a.total + Convert.ToDouble(r["total"] ?? 0.0, CultureInfo.InvariantCulture),
                        a.neto + Convert.ToDouble(r["neto"] ?? 0.0, CultureInfo.InvariantCulture));
        }

        double totalGeneral = acum.Values.Sum(x => x.total);
        // Colour comes from a list's position in this full order, not from the filtered rows, so
        // each list keeps the same colour whether or not the others have sales. Position 9 takes
        // Paleta[1].
        var orden = new List<long> { 0 };   // Detallista primero, el resto por orden de la lista
        orden.AddRange(ids);
        var lista = orden.Where(acum.ContainsKey).Select((id, i) => new VentaListaFila
        {
            ListaId = id,
            Lista = id == 0 ? "Detallista" : nombres[id],
            Documentos = acum[id].docs,
            Clientes = acum[id].clientes,
            Total = acum[id].total,
            Neto = acum[id].neto,
            Pct = totalGeneral > 0 ? Math.Round(acum[id].total / totalGeneral * 100.0, 1) : 0.0,
            Color = Paleta[orden.IndexOf(id) % Paleta.Length],
        }).ToList();

        // Detalle por cliente: solo los que tienen lista asignada, agrupados por lista y nombre.
        // Si dos clientes comparten razón social los sumo — es la misma identidad para el reporte.
        var clientes = Db.Query(c,
            @"SELECT IFNULL(v.lista_precio_id, 0) AS lista, COALESCE(NULLIF(c.razon_social,''), NULLIF(v.razon_social,''), 'Sin cliente') AS cliente,
                     COUNT(*) AS docs, SUM(v.total) AS total
                FROM ventas v LEFT JOIN clientes c ON c.id = v.id_cliente
               WHERE v.es_venta = 1 AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO' AND COALESCE(v.borrado, 0) = 0
               AND date(v.fecha) BETWEEN $d AND $h AND ($s = 0 OR v.sucursal_id = $s) AND IFNULL(v.lista_precio_id, 0) > 0
                                   GROUP BY IFNULL(v.lista_precio_id, 0), cliente ORDER BY total DESC LIMIT 200", pars)
            .Where(r => nombres.ContainsKey(Convert.ToInt64(r["lista"])))
            .Select(r => new VentaListaClienteFila
            {
                Lista = nombres[Convert.ToInt64(r["lista"])],
                Cliente = Convert.ToString(r["cliente"]) ?? "",
                Documentos = Convert.ToInt64(r["docs"]),
                Total = Convert.ToDouble(r["total"] ?? 0.0, CultureInfo.InvariantCulture),
            }).ToList();
        // The customer query returns at most 200 rows in total across all lists, largest first.
        // Rows for deleted lists are dropped after that limit, so the result can hold fewer than
        // 200 rows.
        return (lista, clientes);
    }
}
