/*
 * Plain data holders for work orders: a line and the data to save, a loaded order, a query row and
 * its filters, paragraph, client and product suggestions, a line seen by its cost, and
 * profitability group totals. Of these, only OtCostoLinea computes anything, namely cost, margin
 * and an unreviewed flag derived from its stored values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Una linea de una OT.</summary>
public class OtLineaDatos
{
    public long? ProductoId { get; set; }
    public string Codigo { get; set; } = "";
    public string Descripcion { get; set; } = "";
    public string Unidad { get; set; } = "";
    /// <summary>
    /// The quantity defaults to 1, so a new line counts as one unit until changed.
    /// </summary>
    public double Cantidad { get; set; } = 1;
    public double Precio { get; set; }
    public double Descuento { get; set; }
    /// <summary>
    /// Subtotal is stored as given. This class does not derive it from Cantidad, Precio and
    /// Descuento.
    /// </summary>
    public double Subtotal { get; set; }
    public double CostoPieza { get; set; }
    public double CostoFlete { get; set; }
    public bool CostoOk { get; set; }
}

/// <summary>Los datos de una OT a guardar.</summary>
public class OtDatos
{
    public long? EditId { get; set; }
    public long ClienteId { get; set; }
    public string ClienteNombre { get; set; } = "";
    public string ClienteRut { get; set; } = "";
    public string ClienteFono { get; set; } = "";
    public string Observaciones { get; set; } = "";
    public string FormaPago { get; set; } = "EFECTIVO";
    public string PagoEstado { get; set; } = "DEBE";
    public List<OtLineaDatos> Items { get; set; } = new();
    public List<long> Parrafos { get; set; } = new();
    public string? Firma1 { get; set; }
    public string? Firma2 { get; set; }
}

public class OtCargada
{
    /// <summary>
    /// The properties are init-only, so a loaded order's values are fixed once it is constructed.
    /// </summary>
    public long Id { get; init; }
    public long ClienteId { get; init; }
    public string Cliente { get; init; } = "";
    public string Rut { get; init; } = "";
    public string Telefono { get; init; } = "";
    public string DocTipo { get; init; } = "BOLETA";
    public string FormaPago { get; init; } = "EFECTIVO";
    public string PagoEstado { get; init; } = "DEBE";
    public string Observaciones { get; init; } = "";
    public string? Firma1 { get; init; }
    public string? Firma2 { get; init; }
    public string Estado { get; init; } = "";
    public long? VentaId { get; init; }
    public List<OtLineaDatos> Items { get; init; } = new();
    public List<long> Parrafos { get; init; } = new();
}

// Una fila de la consulta de OT
public class OtConsultaFila
{
    public long Id { get; init; }
    public string Fecha { get; init; } = "";
    public string Rut { get; init; } = "";
    public string Cliente { get; init; } = "";
    public double Total { get; init; }
    public string Estado { get; init; } = "";
    public string PagoEstado { get; init; } = "DEBE";
    public long? VentaId { get; init; }
}

// Los filtros de la consulta
public class OtFiltroConsulta
{
    public string Orden { get; set; } = "";
    public DateTime? Desde { get; set; }
    public DateTime? Hasta { get; set; }
    public string Estado { get; set; } = "";
    public string Rut { get; set; } = "";
    public string Cliente { get; set; } = "";
    public string Observaciones { get; set; } = "";
}

public class OtParrafo
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public string Tipo { get; init; } = "";
    public string Texto { get; init; } = "";
}

public class OtClienteSug
{
    public long Id { get; init; }
    public string Rut { get; init; } = "";
    public string RazonSocial { get; init; } = "";
    public string Direccion { get; init; } = "";
    public string Telefono { get; init; } = "";
}

public class OtProductoSug
{
    public long Id { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double PrecioVenta { get; init; }
}

// Una linea de una OT vista por su costo (para el calculo del margen)
public class OtCostoLinea
{
    public long Id { get; init; }
    public long OtId { get; init; }
    public string Fecha { get; init; } = "";
    public string Codigo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Cliente { get; init; } = "";
    public string Estado { get; init; } = "";
    public double Cantidad { get; init; }
    public double Subtotal { get; init; }
    public double CostoPieza { get; init; }
    public double CostoFlete { get; init; }
    /// <summary>
    /// Costo: with a piece cost of 1000, freight of 200 and a quantity of 3, Costo is 3600. With a
    /// Subtotal of 5000, Margen is 1400.
    /// </summary>
    public bool CostoOk { get; init; }        // revisada: si costo y flete son 0 es real, no "sin revisar"
    public double Costo => (CostoPieza + CostoFlete) * Cantidad;
    public double Margen => Subtotal - Costo;
    /// <summary>
    /// This is true only when the line is not marked reviewed and its total cost is 0. A line with
    /// nonzero costs but quantity 0 also has Costo 0, so it shows as unreviewed unless CostoOk is
    /// set.
    /// </summary>
    public bool SinRevisar => !CostoOk && Costo == 0;
    public string Observaciones { get; init; } = "";
}

// Los totales de un grupo de lineas para el resumen de rentabilidad
public class OtRentGrupo
{
    /// <summary>
    /// The totals have setters so that they can be accumulated line by line. Margen is stored
    /// separately and is not derived from Venta and Costo here.
    /// </summary>
    public double Venta { get; set; }
    public double Costo { get; set; }
    public double Margen { get; set; }
    public double Cantidad { get; set; }
    public int Lineas { get; set; }
    /// <summary>
    /// SinCosto is a separate count from Lineas, so the lines lacking a cost can be shown next to
    /// the total line count.
    /// </summary>
    public int SinCosto { get; set; }
    /// <summary>
    /// Servicio is init-only, unlike the totals, so a group keeps its label while its sums change.
    /// </summary>
    public string Servicio { get; init; } = "";
}
