// ═══════════════════════════════════════════════════════════════════════════
// Models/Producto.cs — fila de la grilla del catálogo, con aplanados
// que la vista lee directo (categoria, subcategoria, unidad, textos).
// ═══════════════════════════════════════════════════════════════════════════

using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.Models;

public partial class Producto : ObservableObject
{
    /// <summary>
    /// Plain properties raise no change notice; only Marcado refreshes the grid by itself.
    /// </summary>
    public long Id { get; set; }
    public long? PluBalanza { get; set; }
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public long? CategoriaId { get; set; }
    public string Categoria { get; set; } = "";
    public long? SubcategoriaId { get; set; }
    public string Subcategoria { get; set; } = "";
    public long? UnidadId { get; set; }
    public string Unidad { get; set; } = "";
    public double PrecioVenta { get; set; }
    public double PrecioOferta { get; set; }
    public double Costo { get; set; }
    public double? Margen { get; set; }
    public double StockMinimo { get; set; }
    public double StockCritico { get; set; }
    public double StockMaximo { get; set; }
    public double Stock { get; set; }
    public bool IvaExento { get; set; }
    public bool ManejaInventario { get; set; }
    public bool EsPack { get; set; }
    public bool VentaOnline { get; set; }
    public bool ModoCatalogo { get; set; }
    public bool EsDelivery { get; set; }
    public bool OcultoVentas { get; set; }
    public string Descripcion { get; set; } = "";

    /// <summary>Estado del producto en la tienda: la etiqueta, su tono (verde/ambar/gris, para el chip)
    /// y el motivo.</summary>
    public string TiendaTexto { get; set; } = "";
    public string TiendaTono { get; set; } = "";
    public string TiendaMotivo { get; set; } = "";
    /// <summary>
    /// The store chip is shown only when a label is set; an empty label means no store status.
    /// </summary>
    public bool TieneTienda => TiendaTexto.Length > 0;
    /// <summary>
    /// Tones are compared exactly: any value other than "verde", "ambar" or "gris" lights none of
    /// the three.
    /// </summary>
    public bool TiendaVerde => TiendaTono == "verde";
    public bool TiendaAmbar => TiendaTono == "ambar";
    public bool TiendaGris => TiendaTono == "gris";

    public bool TieneImagenes { get; set; }
    public bool Activo { get; set; }

    /// <summary>Checkbox de la grilla. ObservableProperty para que la grilla se redibuje al marcar.</summary>
    [ObservableProperty]
    private bool _marcado;

    /// <summary>Acción que avisa a la vista que cambió la selección (para el banner de acciones).</summary>
    public Action? AlMarcar { get; set; }

    /// <summary>
    /// Fires only on a real change of Marcado, because the generated setter skips equal values.
    /// </summary>
    partial void OnMarcadoChanged(bool value) => AlMarcar?.Invoke();

    // ─── Aplanados que la vista lee directo ─────────────────────────────────
    public string PluTexto => PluBalanza?.ToString() ?? "";
    public string ActivoTexto => Activo ? "Sí" : "No";
    public string EsPackTexto => EsPack ? "Sí" : "No";

    // Formateados CL SIEMPRE (CultureInfo fija es-CL), independiente de la
    // cultura del proceso.
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// Fixed es-CL culture: 1234.5 shows as "1.234,50" whatever the machine culture is.
    /// </summary>
    public string CostoTexto => Costo.ToString("N2", Cl);
    public string PrecioTexto => PrecioVenta.ToString("N2", Cl);
    /// <summary>
    /// Stock keeps up to two decimals with no trailing zeros: 3 shows "3", 2.5 shows "2,5".
    /// </summary>
    public string StockTexto => Stock.ToString("0.##", Cl);
    public string ImagenTexto => TieneImagenes ? "✓" : "✗";
    public bool SinImagenes => !TieneImagenes;
    public bool Inactivo => !Activo;
}
