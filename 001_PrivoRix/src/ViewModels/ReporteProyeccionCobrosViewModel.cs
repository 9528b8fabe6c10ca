/*
 * Builds a collections projection from unpaid sales of the last two years. It estimates each
 * invoice's collection date as its issue date plus a chosen term, then sorts invoices into five
 * time buckets relative to today. Cargar runs the query and fills the TramoCobro counters while it
 * builds the ProyeccionCobroRow list. It then publishes the grand total, the buckets, a bar chart
 * and the rows through observable properties. Reloads happen on a term change, on Recalcular and
 * on Refrescar. OrdenNatural is a standalone comparer for strings with embedded numbers.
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

/// <summary>Ordenamiento natural (sin ceros a la izquierda).</summary>
public sealed class OrdenNatural : IComparer<string>
{
    public static readonly OrdenNatural Instancia = new();

    /// <summary>
    /// Walks both strings together. When both positions hold digits, it consumes each whole digit
    /// run and compares the runs numerically; otherwise it compares single characters
    /// case-insensitively. Null counts as empty.
    /// </summary>
    public int Compare(string? a, string? b)
    {
        a ??= ""; b ??= "";
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int ia = i, ib = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;
                string na = a[ia..i].TrimStart('0'), nb = b[ib..j].TrimStart('0');
                // After leading zeros are trimmed, the shorter run is the smaller number: "9" vs
                // "10" compares lengths 1 and 2, so "a9" sorts before "a10". All-zero runs trim to
                // empty, so "0" and "00" compare equal.
                if (na.Length != nb.Length) return na.Length.CompareTo(nb.Length);
                int c = string.CompareOrdinal(na, nb);
                if (c != 0) return c;
            }
            else
            {
                int c = char.ToLowerInvariant(a[i]).CompareTo(char.ToLowerInvariant(b[j]));
                if (c != 0) return c;
                i++; j++;
            }
        }
        // When one string runs out, the one with characters left sorts later ("ab" before "abc").
        // Equal leftovers give 0, so "a01" and "a1" compare equal.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}

public class TramoCobro
{
    public string Nombre { get; init; } = "";
    public string ColorHex { get; init; } = "#0d6efd";
    public int Cantidad { get; set; }
    public double Total { get; set; }

    /// <summary>
    /// A new brush is built on each read. Color.Parse throws if ColorHex is not a valid color
    /// string.
    /// </summary>
    public Avalonia.Media.IBrush Pincel => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(ColorHex));

    public Avalonia.Media.IBrush PincelTexto
    {
        get
        {
            var c = Avalonia.Media.Color.Parse(ColorHex);
            // Weighted luminance on 0–255 channels decides the text colour. "#ffc107" gives about
            // 190, above 140, so it gets dark text. "#dc3545" gives about 105, so it gets white.
            double lum = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
            return lum > 140 ? TextoSobreClaro : Avalonia.Media.Brushes.White;
        }
    }

    private static readonly Avalonia.Media.IBrush TextoSobreClaro =
        new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#212529"));

    public string TotalTexto => ReporteProyeccionCobrosViewModel.Clp(Total);
    public string CantidadTexto => $"{Cantidad} facturas";
}

public class ProyeccionCobroRow
{
    public long Id { get; init; }
    public string DocNumero { get; init; } = "";
    public string Cliente { get; init; } = "";
    public string Rut { get; init; } = "";
    public DateTime FechaEmision { get; init; }
    public DateTime FechaCobro { get; init; }
    public double Saldo { get; init; }
    public double Total { get; init; }
    public TramoCobro Tramo { get; init; } = new();

    /// <summary>
    /// A client name that is blank or only whitespace displays as "-".
    /// </summary>
    public string ClienteTexto => Cliente.Trim().Length == 0 ? "-" : Cliente;
    public string EmitidaTexto => FechaEmision.ToString("dd-MM-yyyy");
    public string CobroTexto => FechaCobro.ToString("dd-MM-yyyy");
    public string SaldoTexto => ReporteProyeccionCobrosViewModel.Clp(Saldo);
}

public partial class ReporteProyeccionCobrosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Flag = "rep_proyeccion_cobros";
    public DialogoInv Dialogo { get; } = new();

    public IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "clientes" };

    public List<ComboItem> Plazos { get; } = new()
    {
        new ComboItem(7, "7 días"),
        new ComboItem(15, "15 días"),
        new ComboItem(30, "30 días"),
        new ComboItem(45, "45 días"),
        new ComboItem(60, "60 días"),
    };

    [ObservableProperty]
    private ComboItem plazoSel;

    [ObservableProperty]
    private string totalCobrar = "$0";

    [ObservableProperty]
    private IReadOnlyList<TramoCobro> tramos = Array.Empty<TramoCobro>();

    [ObservableProperty]
    private Grafico? grafico;

    [ObservableProperty]
    private IReadOnlyList<ProyeccionCobroRow> filas = Array.Empty<ProyeccionCobroRow>();

    [ObservableProperty]
    private string mensaje = "Cargando...";

    /// <summary>
    /// _cargando is raised while the default 30-day term is assigned, so OnPlazoSelChanged skips
    /// its own Cargar. The data then loads exactly once here.
    /// </summary>
    public ReporteProyeccionCobrosViewModel()
    {
        _cargando = true;
        PlazoSel = Plazos[2];
        _cargando = false;
        Cargar();
        _abiertaEn = DateTime.Now;
    }

    internal static string Clp(double v) => "$" + InvComun.N0(v);

    // --- En vivo ---
    private readonly DateTime _abiertaEn;
    /// <summary>
    /// Automatic refresh is refused while the dialog is open.
    /// </summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto;

    public void Refrescar()
    {
        // Calls within two seconds of construction are ignored, because the constructor has just
        // loaded the data.
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        Cargar();
    }

    private bool _cargando;
    partial void OnPlazoSelChanged(ComboItem? value) { if (!_cargando) Cargar(); }

    [RelayCommand]
    private void Recalcular() => Cargar();

    private void Cargar()
    {
        // A null selection or any Id outside the five offered terms falls back to 30. This keeps
        // $plazo to a known day count inside the SQLite date modifier.
        int plazo = (int)(PlazoSel?.Id ?? 30);
        if (plazo is not (7 or 15 or 30 or 45 or 60)) plazo = 30;
        var hoy = DateTime.Today;
        // The cutoff is formatted yyyy-MM-dd and compared against v.fecha in the query.
        var desde = hoy.AddYears(-2).ToString("yyyy-MM-dd");

        // The buckets are recreated on every load, so their counts and totals start at zero each
        // time.
        var t0 = new TramoCobro { Nombre = "Vencidas", ColorHex = "#dc3545" };
        var t1 = new TramoCobro { Nombre = "Esta semana", ColorHex = "#fd7e14" };
        var t2 = new TramoCobro { Nombre = "Próxima semana", ColorHex = "#ffc107" };
        var t3 = new TramoCobro { Nombre = "Resto del mes", ColorHex = "#28a745" };
        var t4 = new TramoCobro { Nombre = "Después", ColorHex = "#0d6efd" };
        var todos = new List<TramoCobro> { t0, t1, t2, t3, t4 };
        var filas = new List<ProyeccionCobroRow>();

        try
        {
            using var conn = Db.Open();
            // The query keeps sales that are not ANULADO, are in DEBE or ABONADO state, and have a
            // positive adeudado. It computes fecha_cobro_estimada as date(fecha, '+N days') and
            // returns rows oldest first.
            var rows = Db.Query(conn, @"
                SELECT v.id,
                       v.doc_numero,
                       date(v.fecha) AS fecha_emision,
                       date(v.fecha, '+' || $plazo || ' days') AS fecha_cobro_estimada,
                       IFNULL(c.razon_social, v.razon_social) AS cliente,
                       IFNULL(c.rut, v.rut_cliente) AS rut,
                       v.adeudado AS saldo,
                       v.total
                  FROM ventas v
                  LEFT JOIN clientes c ON c.id = v.id_cliente
                 WHERE v.es_venta = 1
                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                   AND v.estado_pago IN ('DEBE','ABONADO')
                   AND v.adeudado > 0
                   AND v.fecha >= $desde
                 ORDER BY v.fecha ASC",
                ("$plazo", plazo),
                ("$desde", desde));

            var hoyD = hoy;
            var hoy7 = hoy.AddDays(7);
            var hoy14 = hoy.AddDays(14);
            var hoy30 = hoy.AddDays(30);

            foreach (var r in rows)
            {
                var fechaEmision = Fecha(r["fecha_emision"]);
                var fechaCobro = Fecha(r["fecha_cobro_estimada"]);

                TramoCobro tramo;
                // The boundaries are inclusive and roll forward from today; they do not follow
                // calendar weeks. An estimated date of yesterday is Vencidas, 7 days ahead is Esta
                // semana, 8 to 14 is Próxima semana, 21 is Resto del mes, and 31 or more is
                // Después.
                if (fechaCobro < hoyD) tramo = t0;
                else if (fechaCobro <= hoy7) tramo = t1;
                else if (fechaCobro <= hoy14) tramo = t2;
                else if (fechaCobro <= hoy30) tramo = t3;
                else tramo = t4;

                // Bucket totals accumulate the outstanding balance, not the invoice total. The
                // total is only carried on the row.
                double saldo = Convert.ToDouble(r["saldo"]);
                tramo.Cantidad++;
                tramo.Total += saldo;

                filas.Add(new ProyeccionCobroRow
                {
                    Id = Convert.ToInt64(r["id"]),
                    DocNumero = Convert.ToString(r["doc_numero"]) ?? "",
                    Cliente = Convert.ToString(r["cliente"]) ?? "",
                    Rut = Convert.ToString(r["rut"]) ?? "",
                    FechaEmision = fechaEmision,
                    FechaCobro = fechaCobro,
                    Saldo = saldo,
                    Total = Convert.ToDouble(r["total"] ?? 0),
                    Tramo = tramo
                });
            }
        }
        catch (Exception ex)
        {
            // On failure the method returns before publishing anything, so every bound property
            // keeps its previous value. On the first load, Mensaje stays "Cargando...".
            Dialogo.Avisar("Error SQL: " + ex.Message);
            return;
        }

        // Summing the buckets equals the sum of every row's saldo, because each row lands in
        // exactly one bucket.
        TotalCobrar = Clp(todos.Sum(t => t.Total));
        Tramos = todos;
        Grafico = new Grafico
        {
            Tipo = TipoGrafico.Barras,
            Titulo = "Línea temporal de cobros",
            EsMoneda = true,
            SinLeyenda = true,
            Etiquetas = todos.Select(t => t.Nombre).ToList(),
            Series =
            {
                new SerieGrafico
                {
                    // Labels, values and colours are all projected from the same list, so bar i
                    // always matches bucket i.
                    Valores = todos.Select(t => t.Total).ToList(),
                    Colores = todos.Select(t => t.ColorHex).ToList(),
                }
            }
        };

        Filas = filas;
        // An empty string clears the placeholder once there are rows to show.
        Mensaje = filas.Count == 0 ? "Sin facturas pendientes" : "";
    }

    private static DateTime Fecha(object? v)
    {
        // Null or unparseable values become today. Such an invoice is therefore counted in Esta
        // semana, since today is not before today and is within seven days.
        return DateTime.TryParse(Convert.ToString(v), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.Date
            : DateTime.Today;
    }
}
