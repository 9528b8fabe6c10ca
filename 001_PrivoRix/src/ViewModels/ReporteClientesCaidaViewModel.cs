/*
 * Builds a report of customers whose purchases dropped. ClienteCaidaRow holds one customer's
 * figures and derives display texts, contact links and tiered brushes from them, while the view
 * model loads and presents the rows. Cargar reads two back-to-back windows of equal length from
 * the local database and keeps customers whose earlier-window invoice count and amount pass the
 * minimum and whose drop reaches the threshold, storing them in _todas. Pintar then filters _todas
 * by the search text, sorts it by the column chosen through Ordenar, and publishes Filas, Conteo
 * and Mensaje. Cargar runs from the constructor, Consultar and Refrescar; a search change only
 * repaints.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.ViewModels;

/// <summary>
/// Clientes que han bajado su frecuencia de compra: compraban seguido y
/// ahora casi no. Compara el monto comprado en el período reciente
/// (N meses) contra el historial anterior (otros N meses antes).
/// El delta se muestra como % de caída.
///
/// JOIN en C#: clientes (rut, nombre, contacto, teléfono, email, comuna)
/// + ventas (es_venta=1, ANULADO excluido, facturas distintas / monto).
/// Sin columnas JSON-filter ni GROUP_CONCAT de productos.
///
/// Vigilable: "ventas"/"clientes".
///
/// Base de datos local consultada directamente.
/// </summary>
public class ClienteCaidaRow
{
    /// <summary>
    /// Brushes are static and immutable, so every row shares the same instances instead of
    /// allocating its own.
    /// </summary>
    private static readonly IBrush FilaCritica =
        new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#1FDC3545"));
    private static readonly IBrush FilaAviso =
        new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#1FFFC107"));
    private static readonly IBrush BadgeRojo =
        new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#DC3545"));
    private static readonly IBrush BadgeAmbar =
        new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#FFC107"));
    private static readonly IBrush BadgeGris =
        new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#6C757D"));
    private static readonly IBrush Blanco =
        new ImmutableSolidColorBrush(Avalonia.Media.Colors.White);
    private static readonly IBrush Oscuro =
        new ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#212529"));

    public long Id { get; init; }
    public string Rut { get; init; } = "";
    public string Cliente { get; init; } = "";
    public string Contacto { get; init; } = "";
    public string Telefono { get; init; } = "";
    public string Email { get; init; } = "";
    public string Comuna { get; init; } = "";
    public int FacturasHist { get; init; }
    public int FacturasRec { get; init; }
    public double MontoHist { get; init; }
    public double MontoRec { get; init; }
    public double CaidaPct { get; init; }
    public double CaidaMonto { get; init; }
    public string? UltimaRec { get; init; }

    public string ClienteTexto => Cliente.Length > 0 ? Cliente : "-";
    public string RutComuna => (Rut.Length > 0 ? Rut : "-")
        + (Comuna.Length > 0 ? " · " + Comuna : "");
    public bool TieneContacto => Contacto.Length > 0;
    /// <summary>
    /// A phone counts as usable only if it still has digits after normalisation, so text like "n/a"
    /// is treated as no phone.
    /// </summary>
    public bool TieneTelefono =>
        ReporteClientesCaidaViewModel.NormalizarTelefono(Telefono).Length > 0;
    /// <summary>
    /// True when something was typed in the phone field but it holds no digits, which separates a
    /// malformed phone from a missing one.
    /// </summary>
    public bool TelefonoSinDigitos => Telefono.Length > 0 && !TieneTelefono;
    public bool TieneEmail => Email.Length > 0;
    public bool SinMedios => Telefono.Length == 0 && Email.Length == 0;
    /// <summary>
    /// Both links use the normalised digits, so a local mobile like "9 1234 5678" becomes
    /// tel:+56912345678 and the same number after wa.me/.
    /// </summary>
    public string UrlLlamar => "tel:+"
        + ReporteClientesCaidaViewModel.NormalizarTelefono(Telefono);
    public string UrlWhatsApp => "https://wa.me/"
        + ReporteClientesCaidaViewModel.NormalizarTelefono(Telefono);
    /// <summary>
    /// Subject and body are escaped separately so spaces, accents, line breaks and the customer
    /// name stay valid inside the mailto query string.
    /// </summary>
    public string UrlEmail => $"mailto:{Email}"
        + $"?subject={System.Uri.EscapeDataString("¿Te podemos ayudar? — Nordavan")}"
        + $"&body={System.Uri.EscapeDataString("Hola " + Cliente + ",\n\n"
        + "Notamos que has reducido tus compras. Nos gustaría saber "
        + "si podemos ayudarte con algo.\n\nSaludos,")}";
    public string HistTexto => "$" + InvComun.N0(MontoHist);
    public string RecTexto => "$" + InvComun.N0(MontoRec);
    public string FactHistTexto => $"{FacturasHist} fact.";
    public string FactRecTexto => $"{FacturasRec} fact.";
    public string PerdidaTexto => "$" + InvComun.N0(CaidaMonto);
    public string PctTexto => "-"
        + CaidaPct.ToString("0.#", InvComun.Cl) + "%";

    /// <summary>
    /// Tiers are checked from the top down: 85 gives the red badge, 62.3 the amber one, and
    /// anything below 50 the grey one.
    /// </summary>
    public IBrush BadgeFondo => CaidaPct switch
    {
        >= 80 => BadgeRojo,
        >= 50 => BadgeAmbar,
        _ => BadgeGris,
    };
    /// <summary>
    /// Dark text is used only on the amber middle tier; the red and grey badges carry white text.
    /// </summary>
    public IBrush BadgeTexto => CaidaPct switch
    {
        >= 80 => Blanco,
        >= 50 => Oscuro,
        _ => Blanco,
    };
    /// <summary>
    /// Below 50% the row returns UnsetValue, so the binding falls back to the row's default
    /// background instead of a tinted one.
    /// </summary>
    public object FondoFila => CaidaPct switch
    {
        >= 80 => FilaCritica,
        >= 50 => FilaAviso,
        _ => AvaloniaProperty.UnsetValue,
    };
}

public partial class ReporteClientesCaidaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Flag = "rep_clientes_caida";
    public DialogoInv Dialogo { get; } = new DialogoInv();

    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "ventas", "clientes" };

    /// <summary>
    /// Automatic refresh is held back while the dialog is open, so a reload does not run under an
    /// open message.
    /// </summary>
    public bool PuedeRefrescarSolo => !Dialogo.Abierto;

    private readonly System.DateTime _abiertaEn;

    public List<ComboItem> Meses { get; } = new()
    {
        new(3, "3 meses"), new(6, "6 meses"), new(12, "12 meses"),
    };

    public List<ComboItem> Umbrales { get; } = new()
    {
        new(10, "≥ 10%"), new(20, "≥ 20%"), new(30, "≥ 30%"),
        new(50, "≥ 50%"), new(80, "≥ 80%"),
    };

    public List<ComboItem> MinCompras { get; } = new()
    {
        new(2, "≥ 2"), new(3, "≥ 3 (recurrentes)"), new(5, "≥ 5"),
    };

    [ObservableProperty] private ComboItem? _mesesSel;
    [ObservableProperty] private ComboItem? _umbralSel;
    [ObservableProperty] private ComboItem? _minComprasSel;

    [ObservableProperty] private string _busqueda = "";
    [ObservableProperty] private string _totalCaida = "$0";
    [ObservableProperty] private string _periodoReciente = "";
    [ObservableProperty] private string _periodoHistorico = "";
    [ObservableProperty] private IReadOnlyList<ClienteCaidaRow> _filas
        = System.Array.Empty<ClienteCaidaRow>();
    [ObservableProperty] private string _conteo = "";
    [ObservableProperty] private string _mensaje = "Cargando...";

    private List<ClienteCaidaRow> _todas = new();
    private string _orden = "caida_monto";
    private bool _ordenAsc;

    public string Orden => _orden;
    public bool OrdenAsc => _ordenAsc;

    /// <summary>
    /// Defaults are 3 months, a 30% threshold and at least 3 earlier invoices, and the data is
    /// loaded right away.
    /// </summary>
    public ReporteClientesCaidaViewModel()
    {
        MesesSel = Meses[0];
        UmbralSel = Umbrales[2];
        MinComprasSel = MinCompras[1];
        Cargar();
        // The timestamp is taken after the first load, so the two-second guard in Refrescar counts
        // from when loading finished.
        _abiertaEn = System.DateTime.Now;
    }

    public void Refrescar()
    {
        // A refresh within two seconds of construction is dropped, since the constructor has just
        // loaded the same data.
        if ((System.DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
        Cargar();
    }

    [RelayCommand]
    private void Consultar() => Cargar();

    partial void OnBusquedaChanged(string value) => Pintar();

    // Normaliza teléfono chileno sacando no-dígitos y agregando "56" si
    // parece móvil local (9 dígitos empezando con "9").
    public static string NormalizarTelefono(string raw)
    {
        // Every non-digit is removed, so "+56 (9) 1234-5678" becomes "56912345678"; a null input
        // becomes empty.
        var d = System.Text.RegularExpressions.Regex.Replace(raw ?? "", @"\D", "");
        if (d.Length == 0) return "";
        // Only a bare 9-digit number starting with 9 gets the prefix; longer numbers that already
        // carry it are returned as they are.
        if (d.Length == 9 && d.StartsWith('9')) return "56" + d;
        return d;
    }

    private static string Limpio(object? v)
    {
        // Database nulls and literal "null" or "<null>" text in any case all become an empty
        // string, so the row's Length checks treat them as missing.
        var s = (System.Convert.ToString(v) ?? "").Trim();
        var bajo = s.ToLowerInvariant();
        return bajo is "null" or "<null>" ? "" : s;
    }

    private void Cargar()
    {
        var meses = (int)(MesesSel?.Id ?? 3);
        // Any period other than 3, 6 or 12 falls back to 3 months.
        if (meses != 3 && meses != 6 && meses != 12) meses = 3;
        var umbral = UmbralSel?.Id ?? 30;
        var minC = MinComprasSel?.Id ?? 3;
        var hoy = System.DateTime.Today;
        // With 3 months, the recent window runs from three months ago to today and the earlier one
        // from six months ago up to that same start.
        var desde = hoy.AddMonths(-meses).ToString("yyyy-MM-dd");
        var hace = hoy.AddMonths(-meses * 2).ToString("yyyy-MM-dd");
        var desdePrev = desde;

        var lista = new List<ClienteCaidaRow>();
        try
        {
            using var conn = Db.Open();

            // Historial reciente: facturas distintas y monto de cada cliente.
            var recientes = new Dictionary<long, Dictionary<string, object?>>();
            // Customers and their details are indexed by id, so the later loop can reuse these
            // columns without another query; only sales not voided count, with the state compared
            // after trimming and uppercasing.
            foreach (var r in Db.Query(conn, @"
                SELECT c.id, c.rut, c.razon_social AS cliente, c.contacto, c.telefono, c.email, c.comuna,
                       COUNT(DISTINCT v.id) AS facturas_rec,
                       COALESCE(SUM(v.total), 0) AS monto_rec,
                       MAX(date(v.fecha)) AS ultima_rec
                  FROM clientes c
                  JOIN ventas v ON v.id_cliente = c.id
                 WHERE v.es_venta = 1
                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                   AND v.fecha >= $desde AND v.fecha <= $hasta
                 GROUP BY c.id",
                ("$desde", desde), ("$hasta", hoy.ToString("yyyy-MM-dd") + " 23:59:59")))
            {
                recientes[System.Convert.ToInt64(r["id"])] = r;
            }

            // Historial anterior: facturas distintas y monto por cliente.
            foreach (var r in Db.Query(conn, @"
                SELECT c.id,
                       COUNT(DISTINCT v.id) AS facturas_hist,
                       COALESCE(SUM(v.total), 0) AS monto_hist
                  FROM clientes c
                  JOIN ventas v ON v.id_cliente = c.id
                 WHERE v.es_venta = 1
                   AND UPPER(TRIM(v.estado_documento)) <> 'ANULADO'
                   AND v.fecha >= $desde AND v.fecha < $hasta
                 GROUP BY c.id",
                ("$desde", hace), ("$hasta", desdePrev)))
            {
                var cid = System.Convert.ToInt64(r["id"]);
                var montoHist = System.Convert.ToDouble(r["monto_hist"]);
                var factHist = System.Convert.ToInt32(r["facturas_hist"]);
                // Skipping customers with no positive earlier amount also keeps the percentage
                // below from dividing by zero.
                if (factHist < minC || montoHist <= 0) continue;

                var rec = recientes.GetValueOrDefault(cid);
                var montoRec = rec != null
                    ? System.Convert.ToDouble(rec["monto_rec"]) : 0;
                var factRec = rec != null
                    ? System.Convert.ToInt32(rec["facturas_rec"]) : 0;
                // Example: 1,000,000 earlier and 250,000 recent gives (1,000,000 − 250,000) /
                // 1,000,000 × 100 = 75%; no recent sales gives 100%, and growth gives a negative
                // value that the threshold removes.
                var caida = (montoHist - montoRec) / montoHist * 100;
                if (caida < umbral) continue;

                // Customers with no recent sales are missing from the dictionary, so their details
                // are fetched one by one; if none comes back, d is null and every text field ends
                // up empty.
                var d = rec ?? Db.Query(conn, @"
                    SELECT c.id, c.rut, c.razon_social AS cliente, c.contacto, c.telefono, c.email, c.comuna
                      FROM clientes c WHERE c.id = $id LIMIT 1",
                    ("$id", cid)).FirstOrDefault();

                lista.Add(new ClienteCaidaRow
                {
                    Id = cid,
                    Rut = Limpio(d?["rut"]),
                    Cliente = Limpio(d?["cliente"]),
                    Contacto = Limpio(d?["contacto"]),
                    Telefono = Limpio(d?["telefono"]),
                    Email = Limpio(d?["email"]),
                    Comuna = Limpio(d?["comuna"]),
                    FacturasHist = factHist,
                    FacturasRec = factRec,
                    MontoHist = montoHist,
                    MontoRec = montoRec,
                    CaidaPct = System.Math.Round(caida, 1,
                        System.MidpointRounding.AwayFromZero),
                    CaidaMonto = montoHist - montoRec,
                    UltimaRec = rec != null
                        ? System.Convert.ToString(rec["ultima_rec"]) : null,
                });
            }
        }
        catch (System.Exception ex)
        {
            // On a database error the method returns early, leaving _todas, the totals and the
            // shown rows as they were.
            Dialogo.Avisar("Error SQL: " + ex.Message, null, "");
            return;
        }

        _todas = lista.OrderByDescending(c => c.CaidaMonto).ToList();
        // The total covers every loaded row, not only the ones the search text lets through.
        TotalCaida = "$" + InvComun.N0(lista.Sum(c => c.CaidaMonto));
        PeriodoReciente = InvComun.Fecha(desde) + " → hoy";
        PeriodoHistorico = InvComun.Fecha(hace) + " → " + InvComun.Fecha(desdePrev);
        Pintar();
    }

    public void Ordenar(string columna)
    {
        // Clicking the same column flips the direction; a new column starts ascending only for the
        // name and descending for the amounts.
        if (_orden == columna) _ordenAsc = !_ordenAsc;
        else
        {
            _orden = columna;
            _ordenAsc = columna == "cliente";
        }
        Pintar();
    }

    private void Pintar()
    {
        // The search matches a case-insensitive substring of name, RUT or comuna; an empty or
        // blank search keeps every row.
        var q = Busqueda.Trim().ToLowerInvariant();
        IEnumerable<ClienteCaidaRow> filtradas = _todas;
        if (q.Length > 0)
        {
            filtradas = filtradas.Where(c =>
                c.Cliente.ToLowerInvariant().Contains(q)
                || c.Rut.ToLowerInvariant().Contains(q)
                || c.Comuna.ToLowerInvariant().Contains(q));
        }

        List<ClienteCaidaRow> lista;
        if (_orden == "cliente")
        {
            // Names are compared under the culture in InvComun.Cl, ignoring case and accents, so
            // "Álvarez" sorts with "alvarez".
            var comparadorPt = System.StringComparer.Create(
                InvComun.Cl,
                System.Globalization.CompareOptions.IgnoreCase
                | System.Globalization.CompareOptions.IgnoreNonSpace);
            lista = (_ordenAsc
                ? filtradas.OrderBy(c => c.Cliente, comparadorPt)
                : filtradas.OrderByDescending(c => c.Cliente, comparadorPt))
                .ToList();
        }
        else
        {
            // Unknown sort keys fall back to the lost amount, which is also the initial order.
            System.Func<ClienteCaidaRow, double> criterio = _orden switch
            {
                "hist" => c => c.MontoHist,
                "rec" => c => c.MontoRec,
                "caida_pct" => c => c.CaidaPct,
                _ => c => c.CaidaMonto,
            };
            lista = (_ordenAsc
                ? filtradas.OrderBy(criterio)
                : filtradas.OrderByDescending(criterio)).ToList();
        }

        Filas = lista;
        Conteo = $"({lista.Count})";
        // The empty-state message is shown when the search or the thresholds leave no rows.
        Mensaje = lista.Count == 0 ? "Sin caídas detectadas 🎉" : "";
    }
}
