/*
 * Plain data classes for client purchase predictions: a client's buying rhythm, the products that
 * client buys, a product's operating detail, sales documents, contact log entries and lost
 * clients. PredCliente holds its PredProducto entries in Pedir, and PredPerdido holds its
 * PredGestion entries in Gestiones; the other classes stand alone.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;

namespace PrivoRix.Services;

/// <summary>
/// One product in a client's buying pattern. Ciclo and Dias are whole days, so comparing them shows
/// whether the usual gap since the last purchase has passed.
/// </summary>
public class PredProducto
{
    /// <summary>
    /// The three ids (product, subcategory, category) go with the display names Nombre, Sub and
    /// Cat, so a product can be grouped by id and still shown by name.
    /// </summary>
    public long Pid { get; init; }
    public long SubId { get; init; }
    public long CatId { get; init; }
    public string Nombre { get; init; } = "";
    public string Sub { get; init; } = "";     // nombre de la subcategoría
    public string Cat { get; init; } = "";     // nombre de la categoría
    public int Ciclo { get; init; }            // días entre compras
    public int Dias { get; init; }             // días desde la última compra
    public double Razon { get; init; }
    public int Veces { get; init; }
}

/// <summary>
/// Contact fields and Pedir use set, so they can be filled in after the object is built. The
/// purchase series and projection fields are init-only and fixed once created.
/// </summary>
public class PredCliente
{
    public long ClienteId { get; init; }
    public string Cliente { get; set; } = "";
    public string Rut { get; set; } = "";
    public string Contacto { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Email { get; set; } = "";
    public string Comuna { get; set; } = "";
    public bool TieneFicha { get; set; }

    // serie
    public int Visitas { get; init; }
    public double Ciclo { get; init; }         // días entre compras
    public double Variacion { get; init; }     // variación relativa
    /// <summary>
    /// Unlike Proxima, Ultima is a past date, and Dias counts the days from it.
    /// </summary>
    public DateTime Ultima { get; init; }
    public int Dias { get; init; }             // días desde la última
    public double Razon { get; init; }
    public string Estado { get; init; } = "";
    public string Confianza { get; init; } = "";
    public double MontoEsp { get; init; }      // gasto esperado en la ventana
    public double TotalPeriodo { get; init; }  // monto histórico

    // clasificación y proyección
    public string Tendencia { get; init; } = "";
    public DateTime Proxima { get; init; }        // próxima compra proyectada
    public int DiasRest { get; init; }            // días hasta la proyección (negativo si pasó)
    public long Score { get; init; }              // prioridad (mayor = más conviene)

    // la portada
    public List<PredProducto> Pedir { get; set; } = new();
}

// detalle operativo de un producto
public class PredProductoDetalle
{
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public int Veces { get; init; }
    public double Ciclo { get; init; }
    public DateTime Ultima { get; init; }
    public int Dias { get; init; }
    public double Razon { get; init; }
    public double CantProm { get; init; }
    public bool LeToca { get; init; }
}

// documento de venta para la bitácora
public class PredDocumento
{
    public long Id { get; init; }
    public DateTime Fecha { get; init; }
    public string Tipo { get; init; } = "";     // Factura / Boleta / N.Credito…
    public string Numero { get; init; } = "";
    public double Total { get; init; }
    public string EstadoPago { get; init; } = "";
}

// gestión de la bitácora
public class PredGestion
{
    /// <summary>
    /// Fecha is kept as text, unlike PredDocumento.Fecha, so it is shown as stored without date
    /// parsing.
    /// </summary>
    public string Fecha { get; init; } = "";
    public string Usuario { get; init; } = "";
    public string Canal { get; init; } = "";
    public string Resultado { get; init; } = "";
    public string Nota { get; init; } = "";
}

/// <summary>
/// A client marked as lost, with a Motivo and a Desde. Ultima and Dias are nullable so a client
/// with no recorded purchase can be stored. Visitas, Total and the lists are settable, so they can
/// be filled after the fixed identity fields.
/// </summary>
public class PredPerdido
{
    public long ClienteId { get; init; }
    public string Motivo { get; init; } = "";
    public string Desde { get; init; } = "";
    public DateTime? Ultima { get; set; }
    public int Visitas { get; set; }
    public double Total { get; set; }
    public int? Dias { get; set; }
    public string Rut { get; init; } = "";
    public string RazonSocial { get; init; } = "";
    public string Contacto { get; init; } = "";
    public string Telefono { get; init; } = "";
    public string Email { get; init; } = "";
    public string Direccion { get; init; } = "";
    public string Comuna { get; init; } = "";
    /// <summary>
    /// Each tuple sums one product name over the client's history: how many times it was bought and
    /// the total amount.
    /// </summary>
    public List<(string Nombre, int Veces, double Total)> Productos { get; set; } = new();
    public List<PredGestion> Gestiones { get; set; } = new();
}
