using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

/// <summary>
/// Reportes de Compras: Egresos Diarios y Egresos Mensuales. Consultan
/// compras_factura y compras_boleta (vigentes: no borradas y no anuladas),
/// sin Notas de Crédito Electrónicas.
/// </summary>
public partial class ReporteComprasDiariasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Flag = "rep_compras_d";
    /// <summary>
    /// Automatic refresh is held back while a dialog is open, so the data under it does not change.
    /// </summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto;
    public IReadOnlyList<string> Meses => ReportesComprasComun.MesesNombres;

    private static readonly string[] DiasSemana = { "Dom", "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb" };

    /// <summary>
    /// Both fields start at the current month. MesIndice is 0-based for the combo, while
    /// _mesConsultado is 1-based.
    /// </summary>
    [ObservableProperty] private int _mesIndice = DateTime.Today.Month - 1;
    [ObservableProperty] private int _anio;
    [ObservableProperty] private string _periodo = "";
    [ObservableProperty] private IReadOnlyList<FilaCompraDiaria> _filas = Array.Empty<FilaCompraDiaria>();
    [ObservableProperty] private string _total = "$0";
    [ObservableProperty] private bool _hayDatos;
    [ObservableProperty] private Grafico _grafico = null!;

    /// <summary>
    /// Año y mes de la ultima consulta hecha con "Consultar", separados de los que
    /// el usuario deja armar en el combo mientras no consulta de nuevo.
    /// </summary>
    private int _anioConsultado;
    private int _mesConsultado = DateTime.Today.Month;

    public DialogoInv Dialogo { get; } = new DialogoInv();

    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "compras_factura", "compras_boleta" };
    public ObservableCollection<int> Anios { get; } = new();

    public ReporteComprasDiariasViewModel()
    {
        Cargar();
    }

    public void Refrescar() => Cargar();

    [RelayCommand]
    private void Consultar()
    {
        // Al botón, cambie o no el año, consultar siempre refleja lo que se
        // eligió: MesIndice es 0-based (Enero = 0).
        _mesConsultado = MesIndice + 1;
        // Setting _anioConsultado does not check the value here. Cargar replaces it when the year
        // is zero or has no movement.
        _anioConsultado = Anio;
        Cargar();
    }

    private void Cargar()
    {
        try
        {
            using var con = Db.Open();

            // Años en que hay movimiento en compras_factura o compras_boleta.
            // Si no hay ninguno, el actual.
            var anios = ReportesComprasComun.AniosCon(con, "compras_factura", "compras_boleta");
            if (anios.Count == 0) anios.Add(DateTime.Today.Year);
            ReportesComprasComun.Sincronizar(Anios, anios);

            // Keeps the queried year only while it still has movement; otherwise it falls back to
            // the newest year in the list, so a refresh after the data changes never shows a year
            // that has vanished from the combo.
            if (_anioConsultado <= 0 || !anios.Contains(_anioConsultado))
                _anioConsultado = anios.Max();
            if (_mesConsultado is < 1 or > 12) _mesConsultado = DateTime.Today.Month;

            var anio = _anioConsultado;
            var mes = _mesConsultado;
            Anio = anio;
            MesIndice = mes - 1;
            // Raised again after the assignment because, when Anio already held this value, the
            // generated setter sends no notification, and the combo could keep showing a year the
            // user picked but never queried.
            OnPropertyChanged(nameof(Anio));

            // The bounds are ISO date text so they compare with date(fecha) as strings; for
            // February 2024, fi is "2024-02-01" and ff is "2024-02-29", and BETWEEN includes both
            // ends.
            var fi = $"{anio:0000}-{mes:00}-01";
            var ff = $"{anio:0000}-{mes:00}-{DateTime.DaysInMonth(anio, mes):00}";

            // Each table is summed per day first, then UNION ALL keeps a day that appears in both
            // tables as two rows, and the outer GROUP BY adds them together. UNION without ALL
            // would merge two equal subtotals into one.
            var rows = Db.Query(con, @"
                SELECT dd.fch AS fch, SUM(dd.sum_total) AS total_dia
                  FROM (
                    SELECT date(fecha) AS fch, SUM(total) AS sum_total
                      FROM compras_factura
                     WHERE date(fecha) BETWEEN $fi AND $ff AND IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO' AND tipo_doc <> 'Nota de Crédito Electrónica'
                     GROUP BY date(fecha)
                    UNION ALL
                    SELECT date(fecha) AS fch, SUM(total) AS sum_total
                      FROM compras_boleta
                     WHERE date(fecha) BETWEEN $fi AND $ff AND IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO'
                     GROUP BY date(fecha)
                  ) AS dd
                 WHERE dd.fch IS NOT NULL
                 GROUP BY dd.fch
                 ORDER BY dd.fch", ("$fi", fi), ("$ff", ff));

            var filas = new List<FilaCompraDiaria>();
            var labels = new List<string>();
            var datos = new List<double>();
            double sumaTotal = 0;

            foreach (var r in rows)
            {
                // Rows whose day text does not parse are skipped, so they count neither in the
                // table nor in the grand total.
                if (!DateTime.TryParseExact(
                        Convert.ToString(r["fch"]), "yyyy-MM-dd",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var d))
                    continue;

                var total = Convert.ToDouble(r["total_dia"] ?? 0);
                sumaTotal += total;

                filas.Add(new FilaCompraDiaria
                {
                    Fecha = d.ToString("dd-MM-yyyy") + " " + DiasSemana[(int)d.DayOfWeek],
                    Compras = ReportesComprasComun.Plata(total),
                });
                labels.Add(d.ToString("dd-MM"));
                datos.Add(total);
            }

            Periodo = ReportesComprasComun.MesesNombres[mes - 1] + " " + anio;
            Filas = filas;
            HayDatos = filas.Count > 0;
            Total = ReportesComprasComun.Plata(sumaTotal);
            Grafico = new Grafico
            {
                Tipo = TipoGrafico.Barras, EsMoneda = true, Leyenda = true,
                SinValoresEnBarras = true,  // Sin etiquetas: con el mouse encima se lee el total
                Etiquetas = labels,
                Series =
                {
                    new SerieGrafico { Nombre = "Egresos Diarios", Color = "#9936A2EB", Valores = datos }
                }
            };
        }
        catch (Exception ex)
        {
            // Any failure leaves the properties as they were from the last successful load and
            // only shows the message.
            Dialogo.Avisar("Error de BD: " + ex.Message);
        }
    }
}

/// <summary>Mensuales: por mes del año elegido.</summary>
public partial class ReporteComprasMensualesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Flag = "rep_compras_m";
    public bool PuedeRefrescarSolo => !Dialogo.Abierto;

    /// <summary>Encabezados y gráfico llevan el año, p.ej. "Detalle por Mes (Año 2026)".</summary>
    [ObservableProperty] private string _tituloTabla = "";
    [ObservableProperty] private string _tituloGrafico = "";
    [ObservableProperty] private int _anio;
    [ObservableProperty] private IReadOnlyList<FilaCompraMensual> _filas = Array.Empty<FilaCompraMensual>();
    [ObservableProperty] private string _total = "0";
    [ObservableProperty] private Grafico _grafico = null!;

    /// <summary>
    /// Año de la ultima consulta hecha con "Consultar", separado del que el
    /// usuario deja en el combo mientras no consulta de nuevo.
    /// </summary>
    private int _anioConsultado = DateTime.Today.Year;

    public DialogoInv Dialogo { get; } = new DialogoInv();

    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "compras_factura", "compras_boleta" };
    public ObservableCollection<int> Anios { get; } = new();

    public ReporteComprasMensualesViewModel()
    {
        Cargar();
    }

    public void Refrescar() => Cargar();

    [RelayCommand]
    private void Consultar()
    {
        // Cambie o no el año, consultar siempre usa lo que se eligió en el combo.
        _anioConsultado = Anio;
        Cargar();
    }

    private void Cargar()
    {
        try
        {
            using var con = Db.Open();

            var actual = DateTime.Today.Year;
            var años = ReportesComprasComun.AniosCon(con, "compras_factura", "compras_boleta");
            // With no movement at all, the range shrinks to the current year alone.
            var min = años.Count > 0 ? años.Min() : actual;
            var max = años.Count > 0 ? años.Max() : actual;

            // Mensual: combo de años.
            _anioConsultado = Math.Clamp(_anioConsultado, min, max);
            // Count is max - min + 1 so that both ends are included; for 2022 to 2024 that gives
            // 2022, 2023, 2024.
            ReportesComprasComun.Sincronizar(Anios, Enumerable.Range(min, max - min + 1).ToList());
            var anio = _anioConsultado;
            Anio = anio;
            // Raised again for the same reason as in the daily report: the setter is silent when
            // the value does not change.
            OnPropertyChanged(nameof(Anio));

            // Always twelve slots, so months without purchases show as zero and are not left out.
            var porMes = new double[12];

            // The year is matched as four-digit text, because strftime('%Y') returns text and an
            // integer parameter would never be equal to it.
            foreach (var r in Db.Query(con, @"
                SELECT CAST(strftime('%m', fecha) AS INTEGER) AS mes_nro, SUM(total) AS sum_compras
                  FROM (
                    SELECT fecha, total FROM compras_factura
                     WHERE strftime('%Y', fecha) = $a AND IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO' AND tipo_doc <> 'Nota de Crédito Electrónica'
                    UNION ALL
                    SELECT fecha, total FROM compras_boleta
                     WHERE strftime('%Y', fecha) = $a AND IFNULL(borrado,0) = 0 AND UPPER(TRIM(pago)) <> 'ANULADO'
                  ) AS unionCompras
                 GROUP BY mes_nro ORDER BY mes_nro", ("$a", anio.ToString("0000"))))
            {
                var m = Convert.ToInt32(r["mes_nro"] ?? 0);
                // A row whose fecha strftime cannot read has a NULL month. It arrives as 0 or
                // throws in the conversion, and a month outside 1 to 12 is not added.
                if (m >= 1 && m <= 12) porMes[m - 1] = Convert.ToDouble(r["sum_compras"] ?? 0);
            }

            TituloTabla = $"Detalle por Mes (Año {anio})";
            TituloGrafico = $"Informe de Egresos Mensuales {anio}";
            Filas = Enumerable.Range(0, 12)
                .Select(i => new FilaCompraMensual
                {
                    Mes = ReportesComprasComun.MesesAbr[i],
                    Egresos = ReportesComprasComun.NumberFormat(porMes[i]),
                }).ToList();
            // The total is the sum of the twelve slots, so it always matches the sum of the table.
            Total = ReportesComprasComun.NumberFormat(porMes.Sum());
            Grafico = new Grafico
            {
                Tipo = TipoGrafico.Barras, EsMoneda = false, Leyenda = true,
                SinValoresEnBarras = true,  // Sin etiquetas: con el mouse encima se lee el total
                Etiquetas = ReportesComprasComun.MesesAbr.ToList(),
                Series =
                {
                    new SerieGrafico { Nombre = "Egresos", Color = "#990073FF", ColorBorde = "#006AFF", Valores = porMes.ToList() }
                }
            };
        }
        catch (Exception ex)
        {
            Dialogo.Avisar("Error de BD: " + ex.Message);
        }
    }
}

/// <summary>Fila de Egresos Diarios: Fecha, Compras.</summary>
public class FilaCompraDiaria
{
    public string Fecha { get; init; } = "";
    public string Compras { get; init; } = "";
}

/// <summary>Fila de Egresos Mensuales: Mes, Egresos.</summary>
public class FilaCompraMensual
{
    public string Mes { get; init; } = "";
    public string Egresos { get; init; } = "";
}

/// <summary>
/// Opción de un combo de filtro: Nombre es lo que se muestra; Clave es el
/// valor por el que se filtra, aunque no coincida con Nombre.
/// </summary>
public sealed record OpcionFiltroCompra(string Clave, string Nombre, string Codigo = "")
{
    public override string ToString() => Nombre;
}

/// <summary>
/// Una línea del reporte de Compras por Proveedor y Producto: puede ser el total
/// general, un proveedor o un producto (sangrado).
/// </summary>
public sealed class FilaCompraProvProd
{
    /// <summary>
    /// One fixed culture for every number, so the thousands and decimal separators do not depend on
    /// the machine's settings.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");

    /// <summary>0 = total general, 1 = proveedor, 2 = producto.</summary>
    public int Nivel { get; init; }
    public bool EsTotal => Nivel == 0;
    public bool EsProveedor => Nivel == 1;
    public bool EsProducto => Nivel == 2;

    /// <summary>Total general y proveedor se resaltan en color suave.</summary>
    public bool Resaltada => Nivel < 2;

    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Rut { get; init; } = "";
    public string Codigo { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double? Cantidad { get; init; }
    public double Neto { get; init; }
    public double? Total { get; init; }
    public int Documentos { get; init; }
    public DateTime? Ultima { get; init; }
    public double Pct { get; init; }

    /// <summary>
    /// SinDetalle is only stored here. Nothing in this class reads it.
    /// </summary>
    public bool SinDetalle { get; init; }

    /// <summary>Sin cantidad: no se muestran cantidad ni precio.</summary>
    public bool SinCantidad { get; init; }

    public string NombreTxt => (EsProducto ? "      " : "") + Nombre;
    public string CantidadTxt => (Cantidad is double c && !SinCantidad)
        ? c.ToString("#,##0.###", Cl) + (Unidad.Length > 0 ? " " + Unidad : "")
        : "";
    /// <summary>
    /// A quantity of about zero gives no price, which avoids dividing by zero. The unit price is
    /// the net divided by the quantity; for example, 10,000 over 4 gives $2.500 in es-CL.
    /// </summary>
    public string PrecioTxt => (Cantidad is double cq && Math.Abs(cq) > 0.000001 && !SinCantidad)
        ? "$" + (Neto / cq).ToString("#,##0.##", Cl)
        : "";
    public string NetoTxt => "$" + Neto.ToString("#,##0", Cl);
    public string TotalTxt => Total is double t ? "$" + t.ToString("#,##0", Cl) : "";
    /// <summary>
    /// Zero documents shows blank and not "0".
    /// </summary>
    public string DocumentosTxt => Documentos > 0 ? Documentos.ToString(Cl) : "";
    public string UltimaTxt => Ultima is DateTime d ? d.ToString("dd-MM-yyyy") : "";
    public string PctTxt => Pct.ToString("0.0", Cl) + " %";

    /// <summary>
    /// Pista de la acción al clic de la fila: un proveedor ofrece verlo solo a él;
    /// un producto con cantidad, ver quién lo vende. Total General no tiene clic.
    /// </summary>
    public string Accion => EsProveedor ? "Ver solo este proveedor"
        : (EsProducto && !SinCantidad) ? "Ver quién vende este producto"
        : "";
    /// <summary>
    /// A row only counts as clickable when Accion has text, so total rows and products without
    /// quantity have no action.
    /// </summary>
    public bool TieneAccion => Accion.Length > 0;
}
