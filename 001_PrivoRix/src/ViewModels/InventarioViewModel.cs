/*
 * Lists active, stock-tracked products with their stock at the session's branch, classifies each
 * row and totals their value into a summary line. Changing the search text or the below-minimum
 * toggle reloads the list. Selecting a row opens the adjustment panel, clears its inputs and, with
 * permission, loads that product's recent movements. An adjustment checks the inputs, then writes
 * the new stock and a movement together, reloads and reselects the same product.
 * PuedeRefrescarSolo is false while the panel is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Read-only display row whose colours come from EstadoStock, which must exactly match one of the
/// three strings set in Cargar; any other value falls back to grey.
/// </summary>
public class InventarioRow
{
    public long ProductoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Categoria { get; init; } = "";
    public double Stock { get; init; }
    public double StockMinimo { get; init; }
    public double CostoPromedio { get; init; }
    public string EstadoStock { get; init; } = ""; // OK | BAJO MÍNIMO | SIN STOCK

    /// <summary>Letra y fondo del estado del stock: verde, ámbar, rojo; cualquier otro, gris.</summary>
    public Avalonia.Media.IBrush StockFg => EstadoStock switch
    {
        "OK" => Paleta.Verde,
        "BAJO MÍNIMO" => Paleta.Ambar,
        "SIN STOCK" => Paleta.Rojo,
        _ => Paleta.Gris,
    };
    /// <summary>
    /// Uses the same three cases as StockFg, so a new state must be added to both switches.
    /// </summary>
    public Avalonia.Media.IBrush StockBg => EstadoStock switch
    {
        "OK" => Paleta.FondoVerde,
        "BAJO MÍNIMO" => Paleta.FondoAmbar,
        "SIN STOCK" => Paleta.FondoRojo,
        _ => Paleta.FondoGris,
    };

    /// <summary>
    /// Formats with the es-CL comma decimal separator, so 2.5 shows as "2,5".
    /// </summary>
    public string StockTexto => Stock.ToString("0.##", CultureInfo.GetCultureInfo("es-CL"));
    /// <summary>
    /// A minimum of zero or less means no minimum and shows a dash.
    /// </summary>
    public string MinimoTexto => StockMinimo > 0 ? StockMinimo.ToString("0.##") : "—";
    /// <summary>
    /// Multiplies stock by average cost and rounds to whole pesos with es-CL grouping: 12 × 1250.4
    /// = 15004.8, shown as "$15.005". A negative stock gives a negative value here, while the
    /// summary counts it as zero.
    /// </summary>
    public string ValorTexto => "$" + Math.Round(Stock * CostoPromedio).ToString("N0", CultureInfo.GetCultureInfo("es-CL"));
}

/// <summary>
/// One movement line for the kardex grid; Entrada and Salida are already formatted and left empty
/// when zero.
/// </summary>
public class KardexRow
{
    public string Fecha { get; init; } = "";
    public string Tipo { get; init; } = "";
    public string Entrada { get; init; } = "";
    public string Salida { get; init; } = "";
    public string Usuario { get; init; } = "";
}

/// <summary>Vista de inventario en vivo: stock por producto, resumen, kardex al seleccionar y ajuste de stock.</summary>
public partial class InventarioViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");

    // ---- Contrato del panel (Ayuda / En vivo): qué mira y qué hay que saber antes de tocarlo ----
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "inventarios", "inventario_movimientos", "productos", "traslados_detalle" };
    /// <summary>No refrescar mientras hay una fila abierta: el panel de ajuste no se cierra solo.</summary>
    public bool PuedeRefrescarSolo => !PanelAbierto;
    /// <summary>Ajustar el stock a mano.</summary>
    public bool PuedeAjustar => Session.HasPerm("inv_cambiar_stock");
    /// <summary>Kardex de un producto: el permiso de movimientos, o el rol admin.</summary>
    public bool VeKardex => Session.RoleId == 1 || Session.HasPerm("inv_movimientos");

    /// <summary>
    /// Rebuilt from scratch on every Cargar.
    /// </summary>
    public ObservableCollection<InventarioRow> Items { get; } = new();
    public ObservableCollection<KardexRow> Kardex { get; } = new();

    /// <summary>
    /// Every change re-runs the query through OnBuscarChanged.
    /// </summary>
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private bool _soloBajoMinimo;
    [ObservableProperty] private string _resumen = "";
    /// <summary>
    /// Setting this opens or closes the panel through OnSeleccionadoChanged; null closes it.
    /// </summary>
    [ObservableProperty] private InventarioRow? _seleccionado;

    // ---- Ajuste de stock (panel al lado del detalle) ----
    [ObservableProperty] private string _nuevoStockTxt = "";
    [ObservableProperty] private string _motivoAjuste = "";
    [ObservableProperty] private bool _panelAbierto;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>
    /// Loads on construction, so the database must already be reachable.
    /// </summary>
    public InventarioViewModel() => Refrescar();

    public void Refrescar() => Cargar();

    private void Cargar()
    {
        using var con = Db.Open();
        Items.Clear();
        double valorTotal = 0;
        int alertas = 0;
        // The branch condition sits in the join, so a product with no stock row at this branch
        // still appears with stock 0. An empty $f turns off the substring match on code or name.
        var filas = Db.Query(con, @"
            SELECT p.id, p.codigo, p.nombre, p.stock_minimo, p.costo_promedio,
                   IFNULL(c.nombre,'') AS categoria,
                   IFNULL(i.stock, 0) AS stock
              FROM productos p
              LEFT JOIN categorias c ON c.id = p.categoria_id
              LEFT JOIN inventarios i ON i.producto_id = p.id AND i.sucursal_id = $s
             WHERE p.activo = 1 AND p.manejainventario = 1
               AND ($f = '' OR p.codigo LIKE '%' || $f || '%' OR p.nombre LIKE '%' || $f || '%')
             ORDER BY p.nombre",
            ("$f", Buscar.Trim()), ("$s", Session.SucursalId));
        foreach (var r in filas)
        {
            double stock = Convert.ToDouble(r["stock"]);
            double minimo = Convert.ToDouble(r["stock_minimo"]);
            // Stock at or below 0 is SIN STOCK whatever the minimum. With stock 3 and minimum 5
            // the row is BAJO MÍNIMO. A minimum of 0 never triggers an alert.
            string estado = stock <= 0 ? "SIN STOCK" : (minimo > 0 && stock < minimo ? "BAJO MÍNIMO" : "OK");
            // Filtering happens before counting, so the alert count and total value cover only the
            // rows shown.
            if (SoloBajoMinimo && estado == "OK") continue;
            if (estado != "OK") alertas++;
            double costo = Convert.ToDouble(r["costo_promedio"]);
            // A negative stock adds nothing to the total.
            valorTotal += stock > 0 ? stock * costo : 0;
            Items.Add(new InventarioRow
            {
                ProductoId = (long)r["id"],
                Codigo = (string)r["codigo"],
                Nombre = (string)r["nombre"],
                Categoria = (string)r["categoria"],
                Stock = stock,
                StockMinimo = minimo,
                CostoPromedio = costo,
                EstadoStock = estado
            });
        }
        Resumen = $"{Items.Count} producto(s) · {alertas} con alerta · valorizado $" + Math.Round(valorTotal).ToString("N0", Clp);
    }

    /// <summary>
    /// Clearing the selection closes the panel and wipes its inputs through OnSeleccionadoChanged.
    /// </summary>
    [RelayCommand] private void CerrarPanel() => Seleccionado = null;

    [RelayCommand]
    private void Ajustar()
    {
        if (Seleccionado is null) return;
        // Set first so that every early return below shows its message as an error; it is cleared
        // only on success.
        EstadoEsError = true;

        // Accepts a comma or a period as the decimal mark ("7,5" becomes 7.5) and rejects
        // negatives. A grouped value such as "1.250,5" becomes "1.250.5" and fails to parse.
        if (!double.TryParse(NuevoStockTxt.Trim().Replace(',', '.'), NumberStyles.Float,
                             CultureInfo.InvariantCulture, out double nuevo) || nuevo < 0)
        { Estado = "Stock nuevo no válido."; return; }
        if (MotivoAjuste.Trim().Length == 0)
        { Estado = "Indica el motivo del ajuste (queda en el kardex)."; return; }

        long id = Seleccionado.ProductoId;
        // The difference is taken against a fresh read of the stock, not the one loaded in the
        // row, and rounded to three decimals. Example: 10 to 7.5 gives -2.5, logged as salida 2.5.
        double diferencia;
        using (var cn = Db.Open()) diferencia = Math.Round(nuevo - InvComun.StockEn(cn, id, Session.SucursalId), 3);
        // A change smaller than 0.0001 after rounding counts as no change.
        if (Math.Abs(diferencia) < 0.0001)
        { Estado = "El stock nuevo es igual al actual."; return; }

        using (var con = Db.Open())
        using (var tx = con.BeginTransaction())
        {
            // Writes the absolute new stock, inserting the row if the branch had none. It does not
            // add the difference.
            Db.Execute(con, @"
                INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, $n)
                ON CONFLICT(producto_id, sucursal_id)
                DO UPDATE SET stock = $n, updated_at = datetime('now','localtime')",
                ("$p", id), ("$s", Session.SucursalId), ("$n", nuevo));
            // Exactly one of entrada or salida is positive and the other is 0; the typed reason
            // travels in tipo.
            Db.Execute(con, @"
                INSERT INTO inventario_movimientos (producto_id, sucursal_id, tipo, doc_ref_tipo,
                    entrada, salida, usuario_id)
                VALUES ($p, $s, $t, 'AJUSTE MANUAL', $e, $sal, $u)",
                ("$p", id), ("$s", Session.SucursalId),
                ("$t", "AJUSTE: " + MotivoAjuste.Trim()),
                ("$e", diferencia > 0 ? diferencia : 0.0), ("$sal", diferencia < 0 ? -diferencia : 0.0),
                ("$u", Session.UserId));
            tx.Commit();
        }
        // Built before reloading and formatted in the current culture: 10 to 7.5 reads "Stock
        // ajustado a 7.5 (-2.5)."
        string msg = $"Stock ajustado a {nuevo:0.##} ({(diferencia > 0 ? "+" : "")}{diferencia:0.##}).";
        Cargar();
        // If the reload no longer lists the product, for example an OK row while only
        // below-minimum rows are shown, the selection becomes null and the panel closes.
        Seleccionado = Items.FirstOrDefault(x => x.ProductoId == id);
        EstadoEsError = false;
        // Set last because reselecting clears Estado.
        Estado = msg;
    }

    // Cambió el filtro: recargar
    partial void OnBuscarChanged(string value) => Cargar();
    partial void OnSoloBajoMinimoChanged(bool value) => Cargar();

    // Seleccionó una fila: abre el panel, carga el kardex y limpia el ajuste
    partial void OnSeleccionadoChanged(InventarioRow? value)
    {
        // These resets also run when the selection is cleared.
        Kardex.Clear();
        Estado = "";
        NuevoStockTxt = "";
        MotivoAjuste = "";
        if (value is null) { PanelAbierto = false; return; }
        PanelAbierto = true;
        // The panel still opens so the stock can be adjusted; only the movement list stays empty.
        if (!VeKardex) return; // sin el permiso no se carga el kardex de nadie
        using var con = Db.Open();
        // Newest first, capped at 40, limited to this branch; a movement with no matching user
        // shows a dash.
        var movs = Db.Query(con, @"
            SELECT m.fecha, m.tipo, m.entrada, m.salida, IFNULL(u.usuario, '—') AS usuario
              FROM inventario_movimientos m
              LEFT JOIN usuarios u ON u.id = m.usuario_id
             WHERE m.producto_id = $p AND m.sucursal_id = $s
             ORDER BY m.fecha DESC, m.id DESC LIMIT 40",
            ("$p", value.ProductoId), ("$s", Session.SucursalId));
        // fecha is parsed with the current culture and shown as dd-MM-yy HH:mm; zero quantities
        // are left blank.
        foreach (var m in movs)
            Kardex.Add(new KardexRow
            {
                Fecha = DateTime.Parse((string)m["fecha"]).ToString("dd-MM-yy HH:mm"),
                Tipo = (string)m["tipo"],
                Entrada = Convert.ToDouble(m["entrada"]) > 0 ? Convert.ToDouble(m["entrada"]).ToString("0.##") : "",
                Salida = Convert.ToDouble(m["salida"]) > 0 ? Convert.ToDouble(m["salida"]).ToString("0.##") : "",
                Usuario = (string)m["usuario"]
            });
    }
}
