/*
 * Builds the node models of a three-level seller ranking tree: each seller holds its clients, each
 * client its documents, and each document its product lines. Client and seller totals and counts
 * are summed from their children on every read, with no stored copy. A document's product lines
 * come from the ventas_detalles query only once, either on the first toggle or through
 * AsegurarLineas, and later calls reuse them. Money and count text is formatted by
 * ReporteRankingVendedorViewModel.Clp and Num.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

/// <summary>Línea del documento abierto: el producto vendido en esa factura.</summary>
public class LineaDocumentoVendedor
{
    public string Codigo { get; init; } = "";
    public string Producto { get; init; } = "";
    public double Cantidad { get; init; }
    public double Precio { get; init; }
    public double Descuento { get; init; }
    public double Subtotal { get; init; }
    /// <summary>
    /// Uses Chilean grouping with up to three decimals, so 1234.5 shows as "1.234,5" and 2 shows as
    /// "2".
    /// </summary>
    public string CantidadTexto => Cantidad.ToString("#,##0.###", System.Globalization.CultureInfo.GetCultureInfo("es-CL"));
    public string PrecioTexto => ReporteRankingVendedorViewModel.Clp(Precio);
    /// <summary>
    /// A zero discount shows a dash instead of a currency amount.
    /// </summary>
    public string DescuentoTexto => Descuento == 0 ? "—"
        : ReporteRankingVendedorViewModel.Clp(Descuento);
    public string SubtotalTexto => ReporteRankingVendedorViewModel.Clp(Subtotal);
}

/// <summary>
/// Un documento del vendedor, con sus productos expandibles.
/// </summary>
public partial class NodoDocumentoVendedor : ObservableObject
{
    [ObservableProperty] private bool _abierto;
    [ObservableProperty] private IReadOnlyList<LineaDocumentoVendedor> _lineas
        = Array.Empty<LineaDocumentoVendedor>();
    [ObservableProperty] private bool _sinLineas;
    /// <summary>
    /// Marks that Cargar has run, so the query runs at most once for each node.
    /// </summary>
    private bool _cargado;

    /// <summary>Se cargan por demanda y se recuerdan (el árbol puede tener cientos).</summary>
    [RelayCommand]
    private void Alternar()
    {
        // Loads before flipping Abierto, so Lineas is already filled when the expanded view reads
        // it.
        if (!_cargado) Cargar();
        Abierto = !Abierto;
    }

    /// <summary>
    /// Carga los productos del documento SIN abrirlo.
    /// </summary>
    public void AsegurarLineas()
    {
        // Lets callers fill Lineas and LineasResumen without changing Abierto.
        if (!_cargado) Cargar();
    }

    private void Cargar()
    {
        // Set before the query, so a failed query is not retried on later toggles and the node
        // keeps whatever lines were read.
        _cargado = true;
        var lineas = new List<LineaDocumentoVendedor>();
        try
        {
            using var c = Db.Open();
            // The product name falls back from the trimmed description, if not blank, to the
            // joined product name, then to "Producto " plus the id. The LEFT JOIN keeps lines
            // whose product row is missing, with an empty code.
            foreach (var r in Db.Query(c, @"
                SELECT COALESCE(p.codigo,'') AS codigo,
                       COALESCE(NULLIF(TRIM(d.descripcion),''), p.nombre, 'Producto ' || d.producto_id) AS producto,
                       d.cantidad, d.precio_unitario, d.descuento, d.subtotal
                  FROM ventas_detalles d
                  LEFT JOIN productos p ON p.id = d.producto_id
                 WHERE d.venta_id = $v
                 ORDER BY d.id",
                ("$v", VentaId)))
                lineas.Add(new LineaDocumentoVendedor
                {
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Producto = Convert.ToString(r["producto"]) ?? "",
                    Cantidad = Convert.ToDouble(r["cantidad"] ?? 0),
                    Precio = Convert.ToDouble(r["precio_unitario"] ?? 0),
                    Descuento = Convert.ToDouble(r["descuento"] ?? 0),
                    Subtotal = Convert.ToDouble(r["subtotal"] ?? 0),
                });
        }
        catch (Exception ex) { Services.Bitacora.Escribir($"Ranking vendedor: detalle de la venta {VentaId}", ex); }
        // Runs after an exception too, publishing any rows read before the failure. SinLineas then
        // flags an empty result.
        Lineas = lineas;
        SinLineas = lineas.Count == 0;
        // LineasResumen is derived from Lineas, so its change notification has to be raised by
        // hand.
        OnPropertyChanged(nameof(LineasResumen));
    }

    public long VentaId { get; init; }
    public string Tipo { get; init; } = "";
    public string Numero { get; init; } = "";
    public DateTime Fecha { get; init; }
    public double Total { get; init; }
    public double Neto { get; init; }
    public double NotasCredito { get; init; }
    public string EstadoPago { get; init; } = "";
    public string Cliente { get; init; } = "";
    public bool TieneArchivo { get; init; }

    public string FechaTexto => Fecha.ToString("dd-MM-yyyy");
    // Si el documento no trae número, el título cae a la venta_id.
    public string Titulo => Numero.Length > 0
        ? $"{Tipo} N° {Numero}"
        : $"{Tipo} · venta {VentaId}";
    public string TotalTexto => ReporteRankingVendedorViewModel.Clp(Total);
    public string NetoTexto => ReporteRankingVendedorViewModel.Clp(Neto);
    /// <summary>
    /// Surrounding spaces and letter case are ignored, so " debe " counts as owing.
    /// </summary>
    public bool Debe => EstadoPago.Trim().Equals("DEBE", StringComparison.OrdinalIgnoreCase);
    public bool HayNotas => NotasCredito != 0;
    /// <summary>
    /// Shows the credit-note amount with its sign flipped, so NotasCredito 5000 becomes "NC " plus
    /// Clp(-5000).
    /// </summary>
    public string NotasTexto => "NC " + ReporteRankingVendedorViewModel.Clp(-NotasCredito);
    public string LineasResumen => Lineas.Count == 1 ? "1 producto" : $"{Lineas.Count} productos";

    [RelayCommand]
    private void AbrirArchivo()
    {
        // The label is trimmed so an empty number or client leaves no spaces at the ends. When
        // both the file and the error come back null, nothing happens.
        var (archivo, error) = Services.FacturaAdjunta.Descargar(VentaId, $"{Tipo} {Numero} {Cliente}".Trim(), true);
        if (archivo != null) Services.Plataforma.AbrirEnSistema(archivo);
        else if (error != null) Services.Bitacora.Escribir($"Ranking vendedor: abrir documento {VentaId}", new Exception(error));
    }
}

/// <summary>Cliente al que se le fió dentro del ranking del vendedor: sus documentos, expandibles.</summary>
public partial class NodoClienteVendedor : ObservableObject
{
    [ObservableProperty] private bool _abierto;

    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Rut { get; init; } = "";
    public List<NodoDocumentoVendedor> Documentos { get; init; } = new();

    /// <summary>
    /// Recomputed on each read from the current documents.
    /// </summary>
    public double Total => Documentos.Sum(d => d.Total);
    public bool ConRut => Rut.Length > 0;
    public string TotalTexto => ReporteRankingVendedorViewModel.Clp(Total);
    public string NDocsTexto => Documentos.Count == 1 ? "1 documento"
        : ReporteRankingVendedorViewModel.Num(Documentos.Count) + " documentos";
    /// <summary>
    /// Returns an empty string when there are no documents, which avoids calling Max on an empty
    /// sequence.
    /// </summary>
    public string UltimaTexto => Documentos.Count == 0 ? ""
        : "Última: " + Documentos.Max(d => d.Fecha).ToString("dd-MM-yyyy");
    public bool HayDeuda => Documentos.Any(d => d.Debe);

    [RelayCommand]
    private void Alternar() => Abierto = !Abierto;
}

/// <summary>Vendedor con el desglose de sus documentos por cliente.</summary>
public partial class NodoVendedorClientes : ObservableObject
{
    [ObservableProperty] private bool _abierto;

    public long Id { get; init; }
    public string Vendedor { get; init; } = "";
    /// <summary>
    /// Sellers without a color get this blue.
    /// </summary>
    public string ColorHex { get; init; } = "#2563eb";
    public double PctDelTotal { get; init; }
    public List<NodoClienteVendedor> Clientes { get; init; } = new();

    public double Total => Clientes.Sum(c => c.Total);
    public int NDocs => Clientes.Sum(c => c.Documentos.Count);
    /// <summary>
    /// Creates a new brush on each read. ColorHex must be a string that Color.Parse accepts.
    /// </summary>
    public Avalonia.Media.IBrush Pincel => new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse(ColorHex));
    public string TotalTexto => ReporteRankingVendedorViewModel.Clp(Total);
    /// <summary>
    /// Singular wording is used only for a count of exactly one. Larger counts go through Num, for
    /// example "3 clientes · 12 documentos".
    /// </summary>
    public string ResumenTexto =>
        (Clientes.Count == 1 ? "1 cliente" : ReporteRankingVendedorViewModel.Num(Clientes.Count) + " clientes")
        + " · " +
        (NDocs == 1 ? "1 documento" : ReporteRankingVendedorViewModel.Num(NDocs) + " documentos");
    /// <summary>
    /// Uses the invariant culture so the decimal mark is a point, for example 12.34 shows as
    /// "12.3%".
    /// </summary>
    public string PctTexto => PctDelTotal.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    [RelayCommand]
    private void Alternar() => Abierto = !Abierto;
}
