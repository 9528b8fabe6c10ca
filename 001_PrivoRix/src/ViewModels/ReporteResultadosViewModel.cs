/*
 * Builds a yearly report of per-month income, expenses and their difference from three SQLite
 * tables, shown as three table rows and a two-series bar chart. Cargar does all the work. It opens
 * a connection, refreshes the list of available years, settles which year to show, and runs two
 * grouped queries into twelve-slot month arrays. It then turns those arrays into FilaResultado
 * rows through Armar. The constructor and Refrescar reload the year last queried, while Consultar
 * first adopts the year currently picked in Anio.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public class FilaResultado
{
    public string Concepto { get; init; } = "";
    public string M1 { get; init; } = "";
    public string M2 { get; init; } = "";
    public string M3 { get; init; } = "";
    public string M4 { get; init; } = "";
    public string M5 { get; init; } = "";
    public string M6 { get; init; } = "";
    public string M7 { get; init; } = "";
    public string M8 { get; init; } = "";
    public string M9 { get; init; } = "";
    public string M10 { get; init; } = "";
    public string M11 { get; init; } = "";
    public string M12 { get; init; } = "";
    public string Suma { get; init; } = "";

    /// <summary>
    /// Reads indexes 0 to 11, so m needs at least twelve entries; the total is passed in rather
    /// than summed here, and every cell is formatted through Plata.
    /// </summary>
    public static FilaResultado Armar(string concepto, IReadOnlyList<double> m, double suma) => new()
    {
        Concepto = concepto,
        M1 = ReportesComprasComun.Plata(m[0]), M2 = ReportesComprasComun.Plata(m[1]), M3 = ReportesComprasComun.Plata(m[2]), M4 = ReportesComprasComun.Plata(m[3]),
        M5 = ReportesComprasComun.Plata(m[4]), M6 = ReportesComprasComun.Plata(m[5]), M7 = ReportesComprasComun.Plata(m[6]), M8 = ReportesComprasComun.Plata(m[7]),
        M9 = ReportesComprasComun.Plata(m[8]), M10 = ReportesComprasComun.Plata(m[9]), M11 = ReportesComprasComun.Plata(m[10]), M12 = ReportesComprasComun.Plata(m[11]),
        Suma = ReportesComprasComun.Plata(suma),
    };
}

/// <summary>
/// Resultado mensual: Ingresos = ventas, Egresos = compras (facturas y boletas, sin las notas de crédito electrónicas),
/// Utilidad = Ingresos - Egresos, por mes del año + total. Tres filas y un gráfico que compara ingresos y egresos.
/// </summary>
public partial class ReporteResultadosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Flag = "rep_resultados";

    public bool PuedeRefrescarSolo => !Dialogo.Abierto;

    public IReadOnlyList<string> MesesCortos => ReportesComprasComun.MesesAbr;

    public DialogoInv Dialogo { get; } = new();

    /// <summary>
    /// Names the same three tables that Cargar reads.
    /// </summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "compras_factura", "compras_boleta" };

    public System.Collections.ObjectModel.ObservableCollection<int> Anios { get; } = new();
    [ObservableProperty] private int _anio;
    [ObservableProperty] private IReadOnlyList<FilaResultado> _filas = Array.Empty<FilaResultado>();
    [ObservableProperty] private Grafico _grafico = null!;

    // El año que quedó consultado: el combo se mueve solo, pero los datos no.
    private int _anioConsultado;

    public ReporteResultadosViewModel()
    {
        Cargar();
    }

    public void Refrescar() => Cargar();

    [RelayCommand]
    private void Consultar()
    {
        // Only this path moves the queried year to the combo's value; Refrescar keeps
        // _anioConsultado, so a background refresh does not jump to a year the user picked but has
        // not yet consulted.
        _anioConsultado = Anio;
        Cargar();
    }

    private void Cargar()
    {
        // Any failure, including opening the connection, ends in the dialog message; Filas and
        // Grafico keep their previous values because they are assigned only after both queries
        // finish.
        try
        {
            using var cn = Db.Open();
            var anios = ReportesComprasComun.AniosCon(cn, "ventas", "compras_factura", "compras_boleta");
            // An empty database still gets the current year, so the combo has an entry and Max
            // below does not throw on an empty list.
            if (anios.Count == 0) anios.Add(DateTime.Today.Year);
            ReportesComprasComun.Sincronizar(Anios, anios);
            // Falls back to the latest year at start (field is 0) or when the queried year no
            // longer has data; for example, years {2022, 2023} with 2021 queried give 2023.
            if (_anioConsultado <= 0 || !anios.Contains(_anioConsultado)) _anioConsultado = anios.Max();
            var año = _anioConsultado;
            Anio = año;
            // The generated Anio setter skips equal values, so this call notifies the view even
            // when the year did not change.
            OnPropertyChanged(nameof(Anio));
            // Four-digit text is compared against strftime('%Y'); for example, 2024 becomes
            // "2024".
            var ay = año.ToString("0000");

            // Ingresos: las ventas vigentes del mes.
            var ventas = new double[12];
            // One row per month. A NULL borrado counts as not deleted, and estado_documento is
            // trimmed and upper-cased before excluding voided sales.
            foreach (var f in Db.Query(cn, """
                SELECT CAST(strftime('%m', fecha) AS INTEGER) AS mes, SUM(total) AS suma
                  FROM ventas WHERE strftime('%Y', fecha) = $a AND IFNULL(borrado,0) = 0 AND es_venta = 1 AND UPPER(TRIM(estado_documento)) <> 'ANULADO'
                 GROUP BY mes
                """, ("$a", ay)))
            {
                int mes = Convert.ToInt32(f["mes"] ?? 0);
                // Month 3 lands in index 2; values outside 1..12 are dropped. Plain assignment
                // works because the query groups each month once.
                if (mes is >= 1 and <= 12) ventas[mes - 1] = Convert.ToDouble(f["suma"] ?? 0);
            }

            // Egresos: las compras del mes, sin notas de crédito electrónicas.
            var compras = new double[12];
            // UNION ALL can return two rows for the same month, one per table; only the invoice
            // table filters out the credit-note document type.
            foreach (var f in Db.Query(cn, """
                SELECT CAST(strftime('%m', fecha) AS INTEGER) AS mes, SUM(total) AS suma
                  FROM compras_factura WHERE strftime('%Y', fecha) = $a AND IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO' AND tipo_doc <> 'Nota de Crédito Electrónica'
                 GROUP BY mes
                UNION ALL
                SELECT CAST(strftime('%m', fecha) AS INTEGER) AS mes, SUM(total) AS suma
                  FROM compras_boleta WHERE strftime('%Y', fecha) = $a AND IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO'
                 GROUP BY mes
                """, ("$a", ay)))
            {
                int mes = Convert.ToInt32(f["mes"] ?? 0);
                // Adds rather than assigns so both tables count; invoices 100 and receipts 50 in
                // May give compras[4] = 150.
                if (mes is >= 1 and <= 12) compras[mes - 1] += Convert.ToDouble(f["suma"] ?? 0);
            }

            // Monthly difference, negative when expenses exceed income.
            var utilidad = Enumerable.Range(0, 12).Select(i => ventas[i] - compras[i]).ToArray();
            var totV = ventas.Sum();
            var totC = compras.Sum();
            Filas = new List<FilaResultado>
            {
                FilaResultado.Armar("Ingresos", ventas, totV),
                FilaResultado.Armar("Egresos", compras, totC),
                FilaResultado.Armar("Utilidad", utilidad, totV - totC),
            };
            // The chart shows only income and expenses, labelled with the same month abbreviations
            // exposed as MesesCortos.
            Grafico = new Grafico
            {
                Tipo = TipoGrafico.BarrasApiladas,
                EsMoneda = false,
                Etiquetas = ReportesComprasComun.MesesAbr.ToList(),
                Series =
                {
                    new SerieGrafico { Nombre = "Ingresos", Color = "#B336A2EB", Valores = ventas.ToList() },
                    new SerieGrafico { Nombre = "Egresos", Color = "#B3FFA200", Valores = compras.ToList() },
                },
            };
        }
        catch (Exception ex) { Dialogo.Avisar("Error de BD: " + ex.Message); }
    }
}
