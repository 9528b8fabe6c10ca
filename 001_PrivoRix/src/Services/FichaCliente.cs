namespace PrivoRix.Services;

/// <summary>
/// Ficha de un cliente tal como se arma en ventas: al crearlo o completarlo (con el SII) y al
/// usarlo como receptor de un documento.
/// </summary>
public class FichaCliente
{
    public long Id { get; set; }
    public string Rut { get; set; } = "";
    public string RazonSocial { get; set; } = "";
    public string Direccion { get; set; } = "";
    public string Comuna { get; set; } = "";
    public string Giro { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Email { get; set; } = "";
    public string Contacto { get; set; } = "";

    /// <summary>La dirección con su comuna: «Av. Uno 123, Maipú» (sin comuna, solo la dirección).</summary>
    public string DireccionCompleta => Direccion + (Comuna.Length > 0 ? ", " + Comuna : "");
}
