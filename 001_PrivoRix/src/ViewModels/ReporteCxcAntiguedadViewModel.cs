using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

/// <summary>Un tramo de la antigüedad de saldos: cuántas facturas y cuánto suma.</summary>
public class TramoAntiguedad
{
    public string Nombre { get; init; } = "";
    public string ColorHex { get; init; } = "#28a745";
    public int Cantidad { get; set; }
    public double Total { get; set; }

    /// <summary>
    /// A new brush is parsed on every read. An invalid ColorHex throws from Color.Parse.
    /// </summary>
    public Avalonia.Media.IBrush Pincel => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(ColorHex));
    public string Titulo => "Días " + Nombre;
    public string TotalTexto => "$" + InvComun.N0(Total);
    public string CantidadTexto => $"{Cantidad} facturas";
}

/// <summary>Una fila de la tabla: un cliente con su deuda repartida en tramos.</summary>
public class ClienteDeudaRow
{
    public string Rut { get; init; } = "";
    public string Cliente { get; set; } = "";
    public int Facturas { get; set; }
    public double Saldo { get; set; }
    public int DiasMax { get; set; }

    /// <summary>Tramo de su factura más vencida; pinta el badge de la fila.</summary>
    public string TramoMax { get; set; } = "0-30";

    public string ClienteTexto => Cliente.Length > 0 ? Cliente : "-";
    public string DiasTexto => DiasMax.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string FacturasTexto => Facturas.ToString(System.Globalization.CultureInfo.InvariantCulture);
    public string SaldoTexto => "$" + InvComun.N0(Saldo);

    // Fondo y texto del badge según el tramo de la factura más vencida.
    private static readonly Dictionary<string, (Avalonia.Media.IBrush, Avalonia.Media.IBrush)> Badges = new()
    {
        ["0-30"] = (Brocha("#D4EDDA"), Brocha("#155724")),
        ["31-60"] = (Brocha("#FFF3CD"), Brocha("#856404")),
        ["61-90"] = (Brocha("#FFE0CC"), Brocha("#C04400")),
        ["90+"] = (Brocha("#F8D7DA"), Brocha("#721C24")),
    };

    private static Avalonia.Media.IBrush Brocha(string hex)
        => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(hex));

    /// <summary>
    /// The indexer throws if TramoMax is not one of the four keys. TramoDe only produces those
    /// four.
    /// </summary>
    public Avalonia.Media.IBrush BadgeFondo => Badges[TramoMax].Item1;
    public Avalonia.Media.IBrush BadgeTexto => Badges[TramoMax].Item2;
}

/// <summary>
/// Antigüedad de saldos: dónde está la plata por cobrar, repartida por días
/// desde la emisión de cada factura.
/// </summary>
public partial class ReporteCuentasCobrarAntiguedadViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Flag = "rep_cxc_antiguedad";

    public DialogoInv Dialogo { get; } = new();

    /// <summary>Las tablas de las que depende el reporte.</summary>
    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } = new[] { "ventas", "ventas_abonos", "clientes" };

    [ObservableProperty] private string _totalAdeudado = "$0";
    [ObservableProperty] private IReadOnlyList<TramoAntiguedad> _tramos = Array.Empty<TramoAntiguedad>();
    [ObservableProperty] private Grafico _grafico = null!;
    [ObservableProperty] private IReadOnlyList<ClienteDeudaRow> _filas = Array.Empty<ClienteDeudaRow>();
    [ObservableProperty] private string _busqueda = "";

    /// <summary>Texto del aviso de estado: cargando o sin resultados.</summary>
    [ObservableProperty] private string _mensaje = "Cargando...";

    private List<ClienteDeudaRow> _clientes = new();

    public ReporteCuentasCobrarAntiguedadViewModel()
    {
        Cargar();
        // This is set after Cargar, so the 2-second window in Refrescar starts once the first load
        // has finished.
        _abiertaEn = DateTime.Now;
    }

    private readonly DateTime _abiertaEn;

    /// <summary>
    /// Se refresca solo mientras no haya un diálogo abierto.
    /// </summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto;

    public void Refrescar()
    {
        // Guard defensivo: aunque el hub avise algo, no re-pintar en los primeros
        // 2s — evita el bucle "se actualiza apenas abro la ventana".
        if ((DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        Cargar();
    }

    /// <summary>Tramo al que corresponde una factura según sus días desde la emisión.</summary>
    public static string TramoDe(int dias)
        => dias <= 30 ? "0-30" : dias <= 60 ? "31-60" : dias <= 90 ? "61-90" : "90+";

    private void Cargar()
    {
        // Los tramos se definen aquí, no en la base: el nombre y el color de cada uno.
        var tramos = new List<TramoAntiguedad>
        {
            new() { Nombre = "0-30", ColorHex = "#28a745" },
            new() { Nombre = "31-60", ColorHex = "#ffc107" },
            new() { Nombre = "61-90", ColorHex = "#fd7e14" },
            new() { Nombre = "90+", ColorHex = "#dc3545" },
        };
        var porTramo = tramos.ToDictionary(t => t.Nombre);
        var porCliente = new Dictionary<string, ClienteDeudaRow>();
        // The date is formatted as yyyy-MM-dd to match SQLite date(), so the julianday difference
        // is a whole number of days.
        var hoy = DateTime.Today.ToString("yyyy-MM-dd");

        try
        {
            using var con = Db.Open();
            // La antigüedad es desde la EMISIÓN de cada factura, no desde
            // el vencimiento. Solo cuentan las que tienen saldo pendiente.
            foreach (var r in Db.Query(con, @"
                SELECT v.id,
                       v.doc_numero,
                       date(v.fecha) AS fecha_emision,
                       CAST(julianday($hoy) - julianday(date(v.fecha)) AS INTEGER) AS dias,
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
                 ORDER BY v.fecha ASC", ("$hoy", hoy)))
            {
                // A null day count is treated as 0, so the invoice still counts and lands in
                // "0-30" instead of failing the conversion.
                var dias = r["dias"] == null ? 0 : Convert.ToInt32(r["dias"]);
                var tramo = TramoDe(dias);
                var saldo = Convert.ToDouble(r["saldo"] ?? 0);

                // The porTramo keys must match exactly the strings that TramoDe returns. Renaming
                // a bucket in only one place throws KeyNotFoundException here.
                porTramo[tramo].Cantidad++;
                porTramo[tramo].Total += saldo;

                var rut = Convert.ToString(r["rut"]) ?? "";
                var nombre = Convert.ToString(r["cliente"]) ?? "";
                // Customers are grouped by RUT unless it is empty or "0". In that case the name is
                // used, so customers without a RUT and with the same name merge into one row. All
                // such rows with an empty name share the key "".
                var clave = rut.Length > 0 && rut != "0" ? rut : nombre;
                if (!porCliente.TryGetValue(clave, out var fila))
                    porCliente[clave] = fila = new ClienteDeudaRow
                    {
                        Rut = rut,
                        Cliente = nombre.Length > 0 && nombre != "0" ? nombre : "-",
                    };
                fila.Facturas++;
                fila.Saldo += saldo;
                // DiasMax starts at 0 and only a strictly larger value replaces it. If every
                // invoice has 0 or fewer days, TramoMax keeps its default of "0-30".
                if (dias > fila.DiasMax) { fila.DiasMax = dias; fila.TramoMax = tramo; }
            }
        }
        catch (Exception e)
        {
            // On failure the previous totals, chart and rows stay as they were. On the first load
            // Mensaje keeps showing "Cargando...".
            Dialogo.Avisar("Error SQL: " + e.Message);
            return;
        }

        Tramos = tramos;
        // Every row adds its saldo to one bucket and to one customer, so this total equals the sum
        // of Saldo across all table rows.
        TotalAdeudado = "$" + InvComun.N0(tramos.Sum(t => t.Total));
        Grafico = new Grafico
        {
            Tipo = TipoGrafico.Dona,
            Titulo = "Distribución",
            EsMoneda = true,
            LeyendaAbajo = true,
            SinRotulosTorta = true,
            Etiquetas = tramos.Select(t => t.Nombre).ToList(),
            Series = { new SerieGrafico { Valores = tramos.Select(t => t.Total).ToList(), Colores = tramos.Select(t => t.ColorHex).ToList() } },
        };
        // Una fila por cliente, con la factura más vencida y la deuda total.
        // Mayor deuda primero.
        _clientes = porCliente.Values.OrderByDescending(c => c.Saldo).ToList();
        Pintar();
    }

    private void Pintar()
    {
        // Matching is case-insensitive and matches any substring. An empty search reuses the same
        // _clientes list without copying it.
        var b = Busqueda.ToLowerInvariant();
        var filtradas = b.Length == 0
            ? _clientes
            : _clientes.Where(c => c.Cliente.ToLowerInvariant().Contains(b)
                                || c.Rut.ToLowerInvariant().Contains(b)).ToList();
        Filas = filtradas;
        Mensaje = filtradas.Count == 0 ? "Sin resultados" : "";
    }

    partial void OnBusquedaChanged(string value) => Pintar();
}
