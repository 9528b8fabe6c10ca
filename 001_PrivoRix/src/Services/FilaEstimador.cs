using System;

namespace PrivoRix.Services;

/// <summary>
/// Fila de la planilla del estimador: un producto con su stock, consumo del período,
/// cobertura y la reposición sugerida ya resuelta. La arma
/// <see cref="EstimadorComprasService"/> y la consume el PDF.
/// </summary>
public sealed class FilaEstimador
{
    public long ProductoId { get; init; }
    /// <summary>Id de la categoría del producto (0 = sin categoría).</summary>
    public long CategoriaId { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Familia { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double Stock { get; init; }
    public double Minimo { get; init; }
    public double Critico { get; init; }
    public double Maximo { get; init; }

    /// <summary>Consumo real del período por venta directa.</summary>
    public double ConsumoVentas { get; init; }
    /// <summary>Consumo real del período por producción asistida (componentes que se
    /// gastaron fabricando).</summary>
    public double ConsumoProduccion { get; init; }
    /// <summary>
    /// Total units consumed in the period; both parts are already non-negative as the service fills
    /// them.
    /// </summary>
    public double Consumo => ConsumoVentas + ConsumoProduccion;
    /// <summary>Días efectivos usados para el consumo diario: el período pedido acotado a la
    /// antigüedad real del historial. Igual al período cuando hay historia de sobra.</summary>
    public int DiasPeriodo { get; init; }
    /// <summary>
    /// Zero days yields zero daily use instead of a division by zero. Example: 90 units over 30
    /// days gives 3 per day.
    /// </summary>
    public double ConsumoDiario => DiasPeriodo > 0 ? Consumo / DiasPeriodo : 0;

    /// <summary>En cuántos días se agota el stock al ritmo actual; null sin consumo.</summary>
    public double? DiasCobertura => ConsumoDiario > 0 ? Math.Max(0, Stock) / ConsumoDiario : null;

    /// <summary>Cantidad sugerida a pedir (0 = no hay que reponer).</summary>
    public double Sugerido { get; init; }
    public PrioridadCompra Prioridad { get; init; }

    /// <summary>Proveedor que trajo el producto por última vez (desde las facturas de compra).</summary>
    public string ProveedorRut { get; init; } = "";
    public string ProveedorNombre { get; init; } = "";
    public string UltimaCompra { get; init; } = "";

    /// <summary>Costo neto unitario (el del precio: costo, o costo promedio sin IVA).</summary>
    public double CostoNeto { get; init; }
    public bool IvaExento { get; init; }
    /// <summary>IVA vigente de la empresa, como proporción (0,19).</summary>
    public double TasaIva { get; init; }

    /// <summary>Con IVA unitario; item exento queda igual que el neto.</summary>
    public double CostoConIva => IvaExento ? CostoNeto : CostoNeto * (1 + TasaIva);
    /// <summary>
    /// Totals use the suggested quantity, so a product with nothing to reorder adds 0 to its
    /// supplier's total.
    /// </summary>
    public double TotalNeto => Sugerido * CostoNeto;
    public double TotalConIva => Sugerido * CostoConIva;
}
