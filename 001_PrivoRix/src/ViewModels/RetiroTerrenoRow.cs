using System.Linq;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public class RetiroTerrenoRow
{
    /// <summary>
    /// Must be set before any property is read. Every property reads through it.
    /// </summary>
    public TerrenoService.Retiro R { get; init; } = null!;

    /// <summary>Sin esto no se muestran costos.</summary>
    public bool VerCostos { get; init; }

    /// <summary>Si se puede editar y anular el vale.</summary>
    public bool PuedeEditar { get; init; }
    public System.DateTime Fecha => R.Fecha;
    public string FechaTxt => R.Fecha.ToString("dd-MM-yyyy");
    public string Obra => R.Obra;
    public string Trabajador => R.Trabajador;
    public string Codigo => R.Codigo;
    public string Producto => R.Producto;
    public double Cantidad => R.Cantidad;
    /// <summary>
    /// The unit is appended only when it is not empty.
    /// </summary>
    public string CantidadTxt => TerrenoComun.Cant(R.Cantidad) + (R.Unidad.Length > 0 ? " " + R.Unidad : "");
    public double Costo => R.Costo;
    /// <summary>
    /// Stays blank without VerCostos, even though Costo still holds the value.
    /// </summary>
    public string CostoTxt => VerCostos ? TerrenoComun.Pesos(R.Costo) : "";

    /// <summary>
    /// Empty parts are dropped. For example, Item "Losa", no tower and Piso 3 give "Losa · Zona 3".
    /// </summary>
    public string Destino
        => string.Join(" · ", new[] { R.Item, R.Torre.Length > 0 ? "Torre " + R.Torre : "", R.Piso > 0 ? "Zona " + R.Piso : "" }
            .Where(x => x.Length > 0));

    /// <summary>No hay nada que corregir ni deshacer en un vale ya anulado.</summary>
    public bool PuedeAnular => PuedeEditar && !R.Anulado;
}
