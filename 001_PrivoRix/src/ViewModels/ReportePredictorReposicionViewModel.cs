/*
 * Finds tracked client-product pairs that are overdue for a repeat purchase. One SQL aggregate
 * over the chosen year window keeps pairs with enough distinct receipts and a positive date span.
 * Code then drops pairs still inside their average buying interval, widened by the tolerance. Two
 * IN queries fetch client and product details to build the rows. The full result lives in _todas,
 * and Pintar filters it by the search text, sorts it by the chosen column and publishes Filas and
 * the counters. Consultar, Refrescar, search edits and DejarDeSugerir all end in Cargar or Pintar.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

// Proyección por cliente × producto: compras habituales (≥ N boletas) y cuántos días sin comprar.
public partial class ReportePredictorReposicionViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Assigned after the constructor's own Cargar, and read by Refrescar to skip refreshes in the
    /// first two seconds.
    /// </summary>
    private readonly System.DateTime _abiertaEn;
    public const string Flag = "rep_predictor_reposicion";
    public DialogoInv Dialogo { get; } = new();

    /// <summary>
    /// Reports false while Dialogo is open, so an automatic refresh does not happen under a pending
    /// confirmation or notice.
    /// </summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto;
    // Tablas cuyos cambios hacen que la grilla se recalcule sola.
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "ventas", "clientes", "productos", "inventarios" };

    /// <summary>
    /// Each Id is the minimum number of distinct receipts a pair needs; the constructor selects
    /// index 1, the "≥ 3" entry.
    /// </summary>
    public List<ComboItem> MinCompras { get; } = new()
    {
        new(2, "≥ 2"), new(3, "≥ 3 (recomendado)"), new(5, "≥ 5"), new(10, "≥ 10 (muy sólido)"),
    };
    public List<ComboItem> Anios { get; } = new()
    {
        new(1, "1 año"), new(2, "2 años"), new(3, "3 años"), new(5, "5 años"),
    };
    // Tolerancia: extiende el intervalo promedio antes de que aparezca la alerta.
    public List<ComboItem> Tolerancias { get; } = new()
    {
        new(0, "Sin tolerancia (vencido hoy)"), new(10, "10% extra"), new(20, "20% extra"), new(50, "50% extra"),
    };

    [ObservableProperty] private ComboItem _minComprasSel;
    [ObservableProperty] private ComboItem _aniosSel;
    [ObservableProperty] private ComboItem _toleranciaSel;
    [ObservableProperty] private string _busqueda = "";
    [ObservableProperty] private string _totalAlertas = "0";
    [ObservableProperty] private IReadOnlyList<AlertaReposicionRow> _filas = System.Array.Empty<AlertaReposicionRow>();
    [ObservableProperty] private string _conteo = "";
    [ObservableProperty] private string _mensaje = "Cargando...";

    /// <summary>
    /// Unfiltered result of the last successful Cargar; Pintar derives the visible rows from it
    /// without touching the database.
    /// </summary>
    private List<AlertaReposicionRow> _todas = new();
    /// <summary>
    /// "atraso" matches no named case in Pintar, so it lands in the default branch that sorts by
    /// DiasAtraso, descending while _ordenAsc is false.
    /// </summary>
    private string _orden = "atraso";
    private bool _ordenAsc = false;

    public ReportePredictorReposicionViewModel()
    {
        // Defaults are set before Cargar because Cargar reads these selections.
        MinComprasSel = MinCompras[1];
        AniosSel = Anios[1];
        ToleranciaSel = Tolerancias[0];
        Cargar();
        _abiertaEn = System.DateTime.Now;
    }

    [RelayCommand]
    private void Consultar() => Cargar();

    // Ignora el refresco que llega apenas abierta la solapa; después reconsulta con los
    // parámetros que haya en pantalla.
    public void Refrescar()
    {
        if ((System.DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        Cargar();
    }

    private void Cargar()
    {
        // If a selection is null, the fallbacks match the constructor defaults: 3 receipts, 2
        // years, 0% tolerance.
        int minCompras = (int)(MinComprasSel?.Id ?? 3);
        int anios = (int)(AniosSel?.Id ?? 2);
        // Only the offered year options are accepted; any other Id resets to 2 years.
        if (anios is not (1 or 2 or 3 or 5)) anios = 2;
        int tolerancia = (int)(ToleranciaSel?.Id ?? 0);

        // Dates use yyyy-MM-dd so they compare as text against v.fecha and parse in SQLite's date
        // and julianday.
        string hoy = System.DateTime.Today.ToString("yyyy-MM-dd");
        string desde = System.DateTime.Today.AddYears(-anios).ToString("yyyy-MM-dd");

        var todas = new List<AlertaReposicionRow>();

        try
        {
            using var conn = Db.Open();
            // La consulta trae las combinaciones cliente-producto habituales y después aplicamos el
            // umbral de tolerancia en código (más legible y el número de filas es bajo).
            var candidatos = new List<System.Collections.Generic.Dictionary<string, object?>>();
            // COUNT(DISTINCT v.id) counts receipts, so several detail lines of one product on the
            // same receipt count once. rango_dias > 0 drops pairs whose purchases all fall on one
            // day, so the average interval below is never zero.
            foreach (var r in Db.Query(conn, @"
                SELECT vd.producto_id,
                       v.id_cliente,
                       COUNT(DISTINCT v.id) AS veces,
                       MIN(date(v.fecha)) AS primera,
                       MAX(date(v.fecha)) AS ultima,
                       CAST(julianday(MAX(date(v.fecha))) - julianday(MIN(date(v.fecha))) AS INTEGER) AS rango_dias,
                       CAST(julianday($hoy) - julianday(MAX(date(v.fecha))) AS INTEGER) AS dias_sin_comprar,
                       SUM(vd.cantidad) AS total_unidades
                  FROM ventas v
                  JOIN ventas_detalles vd ON vd.venta_id = v.id
                  JOIN clientes c ON c.id = v.id_cliente AND c.seguimiento = 1
                                 AND COALESCE(c.borrado, 0) = 0
                 WHERE v.es_venta = 1
                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                   AND v.fecha >= $desde
                   AND v.id_cliente IS NOT NULL
                   AND v.id_cliente > 0
                 GROUP BY vd.producto_id, v.id_cliente
                HAVING veces >= $min AND rango_dias > 0",
                ("$hoy", hoy), ("$desde", desde), ("$min", minCompras)))
            {
                int veces = Convert.ToInt32(r["veces"]);
                int rango = Convert.ToInt32(r["rango_dias"]);
                // The average gap uses veces - 1 intervals. For example, 4 receipts spread over 90
                // days give 90 / 3 = 30 days. Max guards against dividing by zero if veces were 1.
                double intervalo = (double)rango / System.Math.Max(1, veces - 1);
                // With a 20% tolerance, a 30-day interval becomes a 36-day threshold: 35 days
                // without buying is skipped, and 36 or more raises an alert.
                double umbral = intervalo * (1 + tolerancia / 100.0);
                int sin = Convert.ToInt32(r["dias_sin_comprar"]);
                if (sin < umbral) continue; // todavía dentro del ciclo esperado
                // The computed interval is stored on the row so the second loop can reuse it
                // without recomputing.
                r["_intervalo"] = intervalo;
                candidatos.Add(r);
            }

            // With no candidates, the detail queries are skipped, which avoids an empty IN ()
            // list.
            if (candidatos.Count > 0)
            {
                // Traer clientes y productos relacionados en una sola consulta cada uno.
                var clienteIds = string.Join(",", candidatos.Select(c => Convert.ToInt64(c["id_cliente"])).Distinct());
                var productoIds = string.Join(",", candidatos.Select(c => Convert.ToInt64(c["producto_id"])).Distinct());

                var clientes = Db.Query(conn,
                    @"SELECT c.id, c.rut, c.razon_social, c.contacto, c.telefono, c.email, c.comuna
                      FROM clientes c WHERE c.id IN (" + clienteIds + ")")
                    .ToDictionary(x => Convert.ToInt64(x["id"]));
                // Stock is the sum over all inventory rows of the product, or 0 when it has none.
                var productos = Db.Query(conn,
                    @"SELECT p.id, p.codigo, p.nombre, p.precio_venta,
                           COALESCE((SELECT SUM(i.stock) FROM inventarios i WHERE i.producto_id = p.id), 0) AS stock
                      FROM productos p WHERE p.id IN (" + productoIds + ")")
                    .ToDictionary(x => Convert.ToInt64(x["id"]));

                foreach (var r in candidatos)
                {
                    long clienteId = Convert.ToInt64(r["id_cliente"]);
                    long productoId = Convert.ToInt64(r["producto_id"]);
                    // A missing client or product leaves c or p null, and the row then shows "-",
                    // "(producto)" or zero values instead.
                    clientes.TryGetValue(clienteId, out var c);
                    productos.TryGetValue(productoId, out var p);

                    double intervalo = (double)r["_intervalo"]!;
                    int sin = Convert.ToInt32(r["dias_sin_comprar"]);
                    todas.Add(new AlertaReposicionRow
                    {
                        ProductoId = productoId,
                        ClienteId = clienteId,
                        Veces = Convert.ToInt32(r["veces"]),
                        IntervaloPromedio = System.Math.Round(intervalo, 1, System.MidpointRounding.AwayFromZero),
                        UltimaCompra = Convert.ToString(r["ultima"]) ?? "",
                        PrimeraCompra = Convert.ToString(r["primera"]) ?? "",
                        DiasSinComprar = sin,
                        DiasAtraso = System.Math.Round(sin - intervalo, 0, System.MidpointRounding.AwayFromZero),
                        TotalUnidades = Convert.ToDouble(r["total_unidades"] ?? 0),
                        Cliente = c is null ? "-" : ReporteClientesInactivosViewModel.Limpio(c["razon_social"]),
                        Rut = ReporteClientesInactivosViewModel.Limpio(c?["rut"]),
                        Contacto = ReporteClientesInactivosViewModel.Limpio(c?["contacto"]),
                        Telefono = ReporteClientesInactivosViewModel.Limpio(c?["telefono"]),
                        Email = ReporteClientesInactivosViewModel.Limpio(c?["email"]),
                        Comuna = ReporteClientesInactivosViewModel.Limpio(c?["comuna"]),
                        ProductoCodigo = ReporteClientesInactivosViewModel.Limpio(p?["codigo"]),
                        ProductoNombre = p is null ? "(producto)" : ReporteClientesInactivosViewModel.Limpio(p["nombre"]),
                        ProductoStock = System.Convert.ToDouble(p?["stock"] ?? 0),
                        ProductoPrecio = System.Convert.ToDouble(p?["precio_venta"] ?? 0),
                    });
                }
            }
        }
        catch (System.Exception ex)
        {
            // On failure the method returns before replacing _todas, so the previous rows stay on
            // screen.
            Dialogo.Avisar("Error SQL: " + ex.Message);
            return;
        }

        // The rows are presorted by delay, but Pintar reorders them by the current column anyway.
        _todas = todas.OrderByDescending(a => a.DiasAtraso).ToList();
        Pintar();
    }

    public void Ordenar(string columna)
    {
        // Choosing the same column flips the direction; a new column always starts descending.
        if (_orden == columna) _ordenAsc = !_ordenAsc;
        else { _orden = columna; _ordenAsc = false; }
        Pintar();
    }

    public string Orden => _orden;
    public bool OrdenAsc => _ordenAsc;

    partial void OnBusquedaChanged(string value) => Pintar();

    private void Pintar()
    {
        // The search is case-insensitive and matches client name, RUT, product name or product
        // code; an empty search shows everything.
        string q = Busqueda.ToLowerInvariant();
        IEnumerable<AlertaReposicionRow> f = _todas;
        if (q.Length > 0)
            f = f.Where(a =>
                a.Cliente.ToLowerInvariant().Contains(q) ||
                a.Rut.ToLowerInvariant().Contains(q) ||
                a.ProductoNombre.ToLowerInvariant().Contains(q) ||
                a.ProductoCodigo.ToLowerInvariant().Contains(q));

        // Name columns compare with InvComun.Cl ignoring case and accents. The last-purchase
        // column sorts ordinally, which is chronological because of the yyyy-MM-dd format.
        var cmp = System.StringComparer.Create(InvComun.Cl, CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace);
        var lista = (_orden switch
        {
            "cliente" => _ordenAsc ? f.OrderBy(a => a.Cliente, cmp) : f.OrderByDescending(a => a.Cliente, cmp),
            "producto" => _ordenAsc ? f.OrderBy(a => a.ProductoNombre, cmp) : f.OrderByDescending(a => a.ProductoNombre, cmp),
            "ultima" => _ordenAsc ? f.OrderBy(a => a.UltimaCompra, System.StringComparer.Ordinal) : f.OrderByDescending(a => a.UltimaCompra, System.StringComparer.Ordinal),
            _ => _orden switch
            {
                "veces" => _ordenAsc ? f.OrderBy(a => a.Veces) : f.OrderByDescending(a => a.Veces),
                "intervalo" => _ordenAsc ? f.OrderBy(a => a.IntervaloPromedio) : f.OrderByDescending(a => a.IntervaloPromedio),
                _ => _ordenAsc ? f.OrderBy(a => a.DiasAtraso) : f.OrderByDescending(a => a.DiasAtraso),
            },
        }).ToList();

        Filas = lista;
        // Total is formatted with InvComun.Cl group separators, e.g. 1234 as "1.234" in a culture
        // that uses dots.
        TotalAlertas = lista.Count.ToString("N0", InvComun.Cl);
        Conteo = $"({lista.Count})";
        Mensaje = lista.Count == 0 ? "Sin alertas — todos tus clientes están al día 🎉" : "";
    }

    // El usuario consideró al cliente inactivo y no quiere que vuelva a aparecer en el
    // predictor. Se desactiva el seguimiento y se quita de la lista en memoria (sin re-consultar).
    public void DejarDeSugerir(AlertaReposicionRow fila)
    {
        Dialogo.Confirmar("", $"¿Dejar de sugerir a {fila.Cliente}?\n\n" +
            "Esto desactiva el seguimiento del cliente y no volverá a aparecer en este predictor. " +
            "Podrás reactivarlo desde su ficha (toggle \"Seguimiento\").",
            () =>
            {
                try
                {
                    using var conn = Db.Open();
                    // Cargar's SQL requires seguimiento = 1, so this client is excluded from every
                    // later load as well.
                    Db.Execute(conn, "UPDATE clientes SET seguimiento = 0 WHERE id = $cid", ("$cid", fila.ClienteId));
                }
                catch (System.Exception ex) { Dialogo.Avisar("Error SQL: " + ex.Message); return; }
                // Removes every row of the client across all products, not only the clicked one. A
                // database error returns first and leaves the list untouched.
                _todas = _todas.Where(a => a.ClienteId != fila.ClienteId).ToList();
                Pintar();
            });
    }
}
