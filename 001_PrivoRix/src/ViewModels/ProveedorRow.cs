namespace PrivoRix.ViewModels;

/// <summary>Fila de la tabla de proveedores (vista desde BD).</summary>
public class ProveedorRow
{
    public long Id { get; set; }
    public string Rut { get; set; } = "";
    public string RazonSocial { get; set; } = "";
    public string Direccion { get; set; } = "";
    public string Giro { get; set; } = "";
    public string UbicacionMapas { get; set; } = "";
    public string Contacto { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Email { get; set; } = "";
    public string CorreoFacturacion { get; set; } = "";
    public string CorreoFacturacionOrigen { get; set; } = "";
    public bool Activo { get; set; } = true;
}
