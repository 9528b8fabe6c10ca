using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels;

/// <summary>Reporte "Informe de ventas mensuales": los 12 meses de un año, con ventas, y gráfico.</summary>
public partial class ReporteVentasMensualesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Flag = "rep_ventas_m";

    /// <summary>Momento en que esta pestaña se abrió, para no volver a consultar apenas abierta.</summary>
    private readonly DateTime _abiertaEn = DateTime.Now;

    private readonly int _min = RepVentasComun.MinAnio, _max = RepVentasComun.MaxAnio;
    [ObservableProperty] private int _anioSel;
    [ObservableProperty] private IReadOnlyList<VentaMensualRow> _filas;
    [ObservableProperty] private string _totalVentas;
    [ObservableProperty] private string _tituloGrafico;
    [ObservableProperty] private Grafico _grafico;
    private int _anio;

    public bool PuedeRefrescarSolo => true;
    public IReadOnlyCollection<string> TablasQueMira { get; } = ["ventas"];
    /// <summary>
    /// Skips a refresh that arrives within two seconds of opening, so the initial load is not
    /// repeated at once.
    /// </summary>
    public void Refrescar() { if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return; Cargar(); }
    public List<int> Anios { get; } = Enumerable.Range(RepVentasComun.MinAnio, RepVentasComun.MaxAnio - RepVentasComun.MinAnio + 1).ToList();

    public ReporteVentasMensualesViewModel()
    {
        // Abre en el año actual (o el borde más cercano del rango).
        AnioSel = DateTime.Today.Year;
        Consultar();
    }

    [RelayCommand]
    private void Consultar()
    {
        // The queried year is always within the years offered in Anios; the selection is written
        // back so the combo shows the year actually used.
        _anio = Math.Clamp(AnioSel, _min, _max);          // fuera de rango, queda en el borde
        if (AnioSel != _anio) AnioSel = _anio;
        Cargar();
    }

    /// <summary>Ventas de cada uno de los 12 meses del año elegido. Meses sin ventas = $0.</summary>
    /// <remarks>Sin documentos anulados.</remarks>
    private void Cargar()
    {
        // Index 0 is January; a month with no matching row keeps 0, so all twelve rows always
        // exist.
        var ventas = new double[12];

        using (var c = Db.Open())
        {
            var qry = @"
                SELECT CAST(strftime('%m', fecha) AS INTEGER) AS mes_nro,
                       SUM(total) AS sum_ventas
                  FROM ventas
                 WHERE strftime('%Y', fecha) = $anio
                   AND es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'
                 GROUP BY mes_nro
                 ORDER BY mes_nro";
            // The year is passed as four digits because strftime('%Y') yields text like "0999"; a
            // plain ToString would never match years below 1000.
            foreach (var r in Db.Query(c, qry, ("$anio", _anio.ToString("0000"))))
            {
                var m = Convert.ToInt32(r["mes_nro"] ?? 0);                  // 1..12 = Enero..Diciembre
                // Month numbers outside 1..12 (including 0 from a null or unparsable date) are
                // dropped rather than indexing out of range.
                if (m >= 1 && m <= 12) ventas[m - 1] = Convert.ToDouble(r["sum_ventas"] ?? 0);
            }
        }

        Filas = Enumerable.Range(0, 12)
            .Select(i => new VentaMensualRow { Mes = RepVentasComun.MesesCortos[i], Venta = RepVentasComun.N0(ventas[i]) })
            .ToList();

        TotalVentas = RepVentasComun.N0(ventas.Sum());

        // Gráfico de barras: título "Informe de Ventas Mensuales {Año}", una sola serie.
        TituloGrafico = $"Informe de Ventas Mensuales {_anio}";
        // The bars use the raw doubles, while the table and total show rounded text from N0.
        Grafico = new Grafico
        {
            Tipo = TipoGrafico.Barras,
            Titulo = "Ventas",
            EsMoneda = false,                            // sin formato de moneda
            Etiquetas = RepVentasComun.MesesCortos.ToList(),
            Series = { new SerieGrafico { Nombre = "Ventas", Color = "#36A2EB", Valores = ventas.ToList() } },
        };
    }
}
