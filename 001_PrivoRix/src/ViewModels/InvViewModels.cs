using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

// ViewModels compartidos por varias pantallas. Cada pantalla arma su propia
// lista generica con estos tipos (mismo nombre de propiedad en cada una,
// para que el DataGrid las use sin cambios).

/// <summary>Proveedor para el buscador y el ComboBox de compras.</summary>
public class ProveedorItem
{
    /// <summary>RUT limpio (sin puntos ni guion).</summary>
    public string Rut { get; init; } = "";
    public string RazonSocial { get; init; } = "";
    /// <summary>
    /// Without a RUT only the name is shown, with no empty parentheses; the ComboBox shows this
    /// text.
    /// </summary>
    public override string ToString() => RazonSocial + (Rut.Length > 0 ? $" ({Rut})" : "");
}

/// <summary>Fila del buscador de comunas.</summary>
public class ComunaFila
{
    /// <summary>
    /// Settable, unlike the other rows, so the row can be edited in place.
    /// </summary>
    public long Id { get; set; }
    public string Comuna { get; set; } = "";
    /// <summary>
    /// Derived from Activo but not notified, so a change to Activo made after the row is shown does
    /// not refresh this text.
    /// </summary>
    public string EstadoTexto => Activo ? "ACTIVADO" : "DESACTIVADO";
    public bool Activo { get; set; } = true;
}

/// <summary>Fila del buscador de compras (Inventario clasico).</summary>
public class CompraRow
{
    /// <summary>
    /// Every shown value arrives as finished text; sorting by these columns compares text, not
    /// amounts.
    /// </summary>
    public long Id { get; init; }
    public string Fecha { get; init; } = "";
    public string Proveedor { get; init; } = "";
    public string TipoDoc { get; init; } = "";
    public string Folio { get; init; } = "";
    public string Total { get; init; } = "";
    public string Pago { get; init; } = "";
    public string Medio { get; init; } = "";
    public string Rut { get; init; } = "";
    public string Nota { get; init; } = "";
    public string Neto { get; init; } = "";
    public string Iva { get; init; } = "";
    public string Adeudado { get; init; } = "";
}

/// <summary>Una linea del documento, tal como se guardo.</summary>
public class LineaCompraDetalle
{
    public string Codigo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    /// <summary>Formateada para mostrar ("2" o "1,53").</summary>
    public string Cantidad { get; init; } = "";
    public string NetoUnitario { get; init; } = "";
    public string Subtotal { get; init; } = "";
    // El numero exacto de lo guardado: solo se ve al pasar el mouse.
    public string CantidadExacta { get; init; } = "";
    /// <summary>
    /// Filled with the unrounded value for the tooltip, while NetoUnitario holds the formatted one.
    /// </summary>
    public string NetoExacto { get; init; } = "";
}
