using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace PrivoRix.Services;

/// <summary>Un lead: un negocio candidato a cliente, con su posición en el mapa.</summary>
public class LeadGeo
{
    public string Nombre { get; set; } = "";
    public string Direccion { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Email { get; set; } = "";
    public string Website { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Fuente { get; set; } = "";
    /// <summary>
    /// Lat and Lng default to 0. LeerCoordenadas treats the 0,0 pair as no position at all.
    /// </summary>
    public double Lat { get; set; }
    public double Lng { get; set; }
    /// <summary>
    /// YaEsCliente marks a lead that already matches an existing customer.
    /// </summary>
    public bool YaEsCliente { get; set; }
}
