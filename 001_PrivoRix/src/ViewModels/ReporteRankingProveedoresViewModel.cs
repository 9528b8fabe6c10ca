/*
 * Ranks suppliers by the summed total of their purchase invoices and shows them as one table block
 * with a pie chart. A date range, defaulting to the current month, and a top count of 5, 10, 30 or
 * 50 drive each load. Changing either date reloads automatically. Choosing a top count reloads
 * through its command. An external refresh reloads, except within two seconds of opening or while
 * a dialog or a row selection is active.
 */
using System.Globalization;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>Ranking de proveedores — un bloque único con tabla + torta.</summary>
public partial class ReporteRankingProveedoresViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public DialogoInv Dialogo { get; } = new();
    private readonly DateTime _abiertaEn;
    public IReadOnlyCollection<string> TablasQueMira { get; } = ["compras_factura"];

    [ObservableProperty] private RankingBloque _bloque;

    /// <summary>5 / 10 / 30 / 50 arriba de la tabla.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Top5), nameof(Top10),
        nameof(Top30), nameof(Top50))]
    private int _top = 5;
    /// <summary>
    /// The four flags let the view mark which top button is active. Setting `Top` raises change
    /// events for all of them.
    /// </summary>
    public bool Top5 => Top == 5;
    public bool Top10 => Top == 10;
    public bool Top30 => Top == 30;
    public bool Top50 => Top == 50;

    /// <summary>Default: mes en curso.</summary>
    [ObservableProperty]
    private DateTime? _desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty]
    private DateTime? _hasta = DateTime.Today;
    /// <summary>
    /// Date changes reload only after the constructor sets this flag.
    /// </summary>
    private readonly bool _listo;

    public ReporteRankingProveedoresViewModel()
    {
        _listo = true;
        Cargar();
        _abiertaEn = DateTime.Now;
    }

    partial void OnDesdeChanged(DateTime? value)
    {
        if (_listo) Cargar();
    }

    partial void OnHastaChanged(DateTime? value)
    {
        if (_listo) Cargar();
    }

    [RelayCommand]
    private void ElegirTop(string n) { Top = int.TryParse(n, out int v) && v is 5 or 10 or 30 or 50 ? v : 5; Cargar(); }

    public bool PuedeRefrescarSolo => !Dialogo.Abierto &&
        (Bloque?.SinSeleccionPropia ?? true);
    public void Refrescar()
    {
        // Calls in the first two seconds after opening are ignored, since the constructor has just
        // loaded.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        Cargar();
    }

    public static List<FilaProveedor> Consultar(DateTime desde, DateTime hasta, int top)
    {
        using var con = Data.Db.Open();
        // Credit notes and dispatch guides are excluded. The match on 'ANULADO' is exact, and a
        // NULL `pago` also drops the row because the comparison yields NULL. Rows are grouped by
        // tax id and name, so one tax id with two spellings gives two rows.
        return Data.Db.Query(con, @"
            SELECT COALESCE(cf.rut_proveedor, '') AS rut,
                   COALESCE(cf.razon_social_prov, '(sin nombre)') AS proveedor,
                   SUM(cf.total) AS total
              FROM compras_factura cf
             WHERE date(cf.fecha) BETWEEN $desde AND $hasta
               AND cf.tipo_doc NOT IN ('Nota de Crédito Electrónica', 'Guía de Despacho Electrónica')
               AND cf.pago <> 'ANULADO'
               AND COALESCE(cf.borrado, 0) = 0
             GROUP BY rut, proveedor
             ORDER BY total DESC",
            ("$desde", desde.ToString("yyyy-MM-dd")),
            ("$hasta", hasta.ToString("yyyy-MM-dd")))
            .Select(r => new FilaProveedor(Convert.ToString(r["rut"]) ?? "",
                Convert.ToString(r["proveedor"]) ?? "",
                r["total"] is null or DBNull ? 0d : Convert.ToDouble(r["total"],
                    CultureInfo.InvariantCulture)))
            .OrderByDescending(f => f.Total).Take(top).ToList();
    }

    private void Cargar()
    {
        var hoy = DateTime.Today;
        List<FilaProveedor> filas;
        try { filas = Consultar(Desde ?? new DateTime(hoy.Year, hoy.Month, 1), Hasta ?? hoy, Top); }
        catch (Exception e) { Dialogo.Avisar("SQL ERROR: " + e.Message); return; }
        // A new block replaces the old one on each load, which clears any marked rows.
        Bloque = new RankingBloque("", "Proveedor", "TOTAL", true,
            filas.Select(f => new RankingFila { Nombre = f.Proveedor, Total = f.Total }).ToList(),
            marcadas => RankingBloque.Torta(marcadas, pesosSalida: true))
        { AltoMaximo = 600 };
    }

    public record FilaProveedor(string Rut, string Proveedor, double Total);
}
