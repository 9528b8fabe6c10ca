using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using static PrivoRix.Data.Db;

namespace PrivoRix.ViewModels;

/// <summary>
/// Ventana "Rep. de Compras Anuales". Año de CONSULTA independiente del
/// ComboBox: el ComboBox no afecta al pulsar; al Consultar se recargan las
/// pestañas con ese año.
///  · Pestaña 0 Gráfico Comparativo Multianual: totales mensuales de los 3 años
///    ventana [Año-1, Año, Año+1] en la tabla, con una línea por año
///    (redibujo completo con los datos actuales en cada recarga).
///  · Pestaña 1 Histórico Total de Compras: barras del total de compras por año
///    de TODA la serie (sin filtrar) + tabla con total acumulado por año.
///  · Top 40 Proveedores del año consultado (factura + boleta).
/// </summary>
public partial class ReporteComprasAnualesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Flag = "rep_compras_a";

    /// <summary>No se refresca solo mientras hay un diálogo abierto.</summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto;

    // Tablas cuyos cambios disparan la recarga.
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "compras_factura", "compras_boleta" };

    public ObservableCollection<int> Anios { get; } = new();
    [ObservableProperty] private int _anio;

    [ObservableProperty] private int _pestana;

    // ── Gráfico Comparativo Multianual (pestaña 0) ────────────────────
    [ObservableProperty] private string _tituloComparativo = "";
    [ObservableProperty] private string _encabezado1 = "";
    [ObservableProperty] private string _encabezado2 = "";
    [ObservableProperty] private string _encabezado3 = "";
    [ObservableProperty] private IReadOnlyList<FilaComparativoCompras> _filasComparativo
                                                            = Array.Empty<FilaComparativoCompras>();
    [ObservableProperty] private Grafico _graficoComparativo;

    // ── Histórico Total de Compras (pestaña 1) ────────────────────────
    [ObservableProperty] private IReadOnlyList<FilaDosColumnas> _filasHistorico
                                                          = Array.Empty<FilaDosColumnas>();
    [ObservableProperty] private Grafico _graficoHistorico;

    // ── Top 40 Proveedores ────────────────────────────────────────────
    [ObservableProperty] private string _tituloRanking = "";
    [ObservableProperty] private IReadOnlyList<FilaDosColumnas> _filasRanking
                                                        = Array.Empty<FilaDosColumnas>();

    public DialogoInv Dialogo { get; } = new();

    /// <summary>Año con el que se consultó por última vez (Refrescar repite
    /// exactamente la consulta hecha).</summary>
    private int _anioConsultado;

    public ReporteComprasAnualesViewModel() => Cargar();

    public void Refrescar() => Cargar();

    [RelayCommand]
    private void Consultar()
    {
        // Refrescar reuses _anioConsultado, so only this command picks up a new value from the
        // ComboBox.
        _anioConsultado = Anio;
        Pestana = 0;   // El botón lleva a "Gráfico Comparativo"
        Cargar();
    }

    private void Cargar()
    {
        try
        {
            using var cn = Db.Open();
            var agregID = new[] { "compras_factura", "compras_boleta" };
            var aniosDb = ReportesComprasComun.AniosCon(cn, agregID);
            // With no purchases at all the list still gets the current year, so Max() below never
            // runs on an empty set and the combo is never empty.
            if (aniosDb.Count == 0) aniosDb.Add(DateTime.Today.Year);

            ReportesComprasComun.Sincronizar(Anios, aniosDb);
            // If the remembered year is unset or no longer has any purchases, fall back to the
            // latest year with data; so after deleting every document of a year, Refrescar moves
            // to the newest remaining year.
            if (_anioConsultado <= 0 || !aniosDb.Contains(_anioConsultado))
                _anioConsultado = aniosDb.Max();
            var anio = _anioConsultado;
            // Se notifica Anio aunque no cambie: al repintar la lista con el
            // mismo año el setter no avisa y el ComboBox quedaría sin selección.
            Anio = anio;
            OnPropertyChanged(nameof(Anio));

            // All three loads share one open connection; an exception in any of them stops the
            // later ones and the tabs keep their previous data.
            CargarComparativo(cn, anio);
            CargarHistorico(cn);
            CargarRanking(cn, anio);
        }
        catch (Exception ex)
        {
            Dialogo.Avisar("Error de BD: " + ex.Message);
        }
    }

    private void CargarComparativo(SqliteConnection cn, int anio)
    {
        // Ventana fija de 3 años alrededor del consultado.
        int[] anioComp = { anio - 1, anio, anio + 1 };
        var datos = new Dictionary<int, double[]>();
        foreach (var a in anioComp)
        {
            var meses = new double[12];
            // The year is compared as text, so $y must be four digits: 2024 becomes "2024", and
            // year 987 becomes "0987" to match strftime('%Y').
            foreach (var r in Query(cn, @"
                SELECT CAST(strftime('%m', fecha) AS INTEGER) AS mes, SUM(total) AS total_compras
                  FROM compras_factura WHERE strftime('%Y', fecha) = $y AND IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO' AND tipo_doc <> 'Nota de Crédito Electrónica'
                 GROUP BY mes
                UNION ALL
                SELECT CAST(strftime('%m', fecha) AS INTEGER) AS mes, SUM(total) AS total_compras
                  FROM compras_boleta WHERE strftime('%Y', fecha) = $y AND IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO'
                 GROUP BY mes",
                ("$y", a.ToString("0000"))))
            {
                // Each month can arrive twice (once from facturas, once from boletas) because of
                // UNION ALL, hence the += instead of plain assignment; a null or out-of-range
                // month is dropped.
                int mes = Convert.ToInt32(r["mes"] ?? 0);
                if (mes >= 1 && mes <= 12) meses[mes - 1] += Convert.ToDouble(r["total_compras"] ?? 0);
            }
            // Years with no rows keep all twelve months at zero, so the window Año-1..Año+1 always
            // has three full series even at the edges of the data.
            datos[a] = meses;   // el índice del arreglo = mes-1
        }

        TituloComparativo = "Comparativo multianual: " + string.Join(", ", anioComp);
        Encabezado1 = anioComp[0].ToString();
        Encabezado2 = anioComp[1].ToString();
        Encabezado3 = anioComp[2].ToString();

        var filas = Enumerable.Range(0, 12).Select(m => new FilaComparativoCompras
        {
            Mes = ReportesComprasComun.MesesAbr[m],
            Anio1 = ReportesComprasComun.Plata(datos[anioComp[0]][m]),
            Anio2 = ReportesComprasComun.Plata(datos[anioComp[1]][m]),
            Anio3 = ReportesComprasComun.Plata(datos[anioComp[2]][m]),
        }).ToList();
        // The TOTAL row sums the unrounded monthly values, so it may differ from adding the twelve
        // formatted cells.
        filas.Add(new FilaComparativoCompras
        {
            Mes = "TOTAL", EsTotal = true,
            Anio1 = ReportesComprasComun.Plata(datos[anioComp[0]].Sum()),
            Anio2 = ReportesComprasComun.Plata(datos[anioComp[1]].Sum()),
            Anio3 = ReportesComprasComun.Plata(datos[anioComp[2]].Sum()),
        });
        FilasComparativo = filas;

        // Redibujo completo con los datos actuales.
        // #D92626 / #D9D926 / #26D926, marcadores de 3 px.
        var colores = new[] { "#D92626", "#D9D926", "#26D926" };
        var g = new Grafico
        {
            Tipo = TipoGrafico.Linea,
            EsMoneda = false,
            Leyenda = true,   // Cada año su color
            Etiquetas = ReportesComprasComun.MesesAbr.ToList(),
        };
        // colores has exactly three entries, one per year of anioComp; widening the window needs
        // more colors.
        for (int i = 0; i < anioComp.Length; i++)
            g.Series.Add(new SerieGrafico
            {
                Nombre = "Año " + anioComp[i], Color = colores[i], RadioPunto = 3.0,
                Valores = datos[anioComp[i]].ToList(),
            });
        GraficoComparativo = g;
    }

    private void CargarHistorico(SqliteConnection cn)
    {
        var totalAnioReferencia = new SortedDictionary<int, double>();
        foreach (var r in Query(cn, @"
            SELECT CAST(strftime('%Y', fecha) AS INTEGER) AS anio, SUM(total) AS total_anual
              FROM compras_factura WHERE IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO' AND tipo_doc <> 'Nota de Crédito Electrónica' GROUP BY anio
            UNION ALL
            SELECT CAST(strftime('%Y', fecha) AS INTEGER) AS anio, SUM(total) AS total_anual
              FROM compras_boleta WHERE IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO' GROUP BY anio"))
        {
            // Rows whose fecha cannot be parsed give a null year and are left out of both the
            // per-year rows and the TOTAL.
            if (r["anio"] != null)
            {
                int a = Convert.ToInt32(r["anio"]);
                // Both tables return a row per year, so the two partial sums are added; the
                // SortedDictionary keeps years ascending for the table and the bar labels.
                totalAnioReferencia[a] = (totalAnioReferencia.GetValueOrDefault(a))
                                        + Convert.ToDouble(r["total_anual"] ?? 0);
            }
        }
        var filas = totalAnioReferencia
            .Select(kv => new FilaDosColumnas { Nombre = kv.Key.ToString(),
                                                Monto = ReportesComprasComun.Plata(kv.Value) })
            .ToList();
        filas.Add(new FilaDosColumnas { Nombre = "TOTAL",
                                        Monto = ReportesComprasComun.Plata(totalAnioReferencia.Values.Sum()),
                                        EsTotal = true });
        FilasHistorico = filas;
        GraficoHistorico = new Grafico
        {
            Tipo = TipoGrafico.Barras,
            EsMoneda = false,
            Leyenda = true,
            SinValoresEnBarras = true,
            Etiquetas = totalAnioReferencia.Keys.Select(k => k.ToString()).ToList(),
            Series = { new SerieGrafico
            {
                Nombre = "Egresos/Año", Color = "#999966FF",
                Valores = totalAnioReferencia.Values.ToList(),
            } },
        };
    }

    private void CargarRanking(SqliteConnection cn, int anio)
    {
        var proveedorMonto = new Dictionary<string, double>();
        // 'Nota de Crédito Electrónica' nunca se cuenta.
        foreach (var r in Query(cn, @"
            SELECT razon_social_prov AS nombre, SUM(total) AS total_compras
              FROM compras_factura WHERE strftime('%Y', fecha) = $y AND IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO' AND tipo_doc <> 'Nota de Crédito Electrónica'
             GROUP BY razon_social_prov COLLATE NOCASE
            UNION ALL
            SELECT producto_comprado AS nombre, SUM(total) AS total_compras
              FROM compras_boleta WHERE strftime('%Y', fecha) = $y AND IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO'
             GROUP BY producto_comprado COLLATE NOCASE",
            ("$y", anio.ToString("0000"))))
        {
            // A null name becomes the empty string, so all unnamed rows add up under one blank
            // entry.
            string nombre = Convert.ToString(r["nombre"]) ?? "";
            // A supplier present in both facturas and boletas is merged here by exact text; the
            // SQL grouping is case-insensitive only within each table, so "ACME" and "Acme" from
            // different tables stay as two entries.
            proveedorMonto[nombre] = (proveedorMonto.GetValueOrDefault(nombre))
                                    + Convert.ToDouble(r["total_compras"] ?? 0);
        }
        // Ties in amount keep no defined order beyond the dictionary's; with fewer than 40
        // suppliers all are listed.
        var top = proveedorMonto.OrderByDescending(kv => kv.Value).Take(40).ToList();
        var filas = top.Select(kv => new FilaDosColumnas
        {
            Nombre = kv.Key, Monto = ReportesComprasComun.Plata(kv.Value),
        }).ToList();
        filas.Add(new FilaDosColumnas
        {
            Nombre = "TOTAL (Top 40)", EsTotal = true,
            Monto = ReportesComprasComun.Plata(top.Sum(kv => kv.Value)),
        });
        TituloRanking = $"Top 40 de Proveedores (Año {anio})";
        FilasRanking = filas;
    }
}
