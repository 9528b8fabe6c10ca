using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Un pin sobre el mapa, con su posición, su color y los datos que representa.
/// </summary>
public partial class PinMapa : ObservableObject
{
    public TipoPin Tipo { get; init; }
    public object? Datos { get; init; }
    [ObservableProperty] private double _lat;
    [ObservableProperty] private double _lng;
    [ObservableProperty] private string _color = "#1e90ff";
    public string Texto { get; init; } = "";
    public string Titulo { get; set; } = "";
    /// <summary>
    /// A new GeoPunto is built on every read from the current Lat/Lng, so it follows the pin when
    /// it moves.
    /// </summary>
    public GeoPunto Punto => new(Lat, Lng);
}

/// <summary>Un territorio: el polígono guardado, con su color y el vendedor que lo lleva.</summary>
public class TerritorioMapa
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    /// <summary>
    /// An empty string, not null, means no salesperson; Etiqueta tests Length.
    /// </summary>
    public string Vendedor { get; init; } = "";     // vacío = no lo lleva nadie
    public string Color { get; init; } = "#0a84ff";
    public List<GeoPunto> Puntos { get; init; } = new();
    public bool Resaltado { get; set; }
    /// <summary>
    /// With a salesperson: "Norte · Ana"; with none, just the name.
    /// </summary>
    public string Etiqueta => Vendedor.Length > 0 ? Nombre + " · " + Vendedor : Nombre;
}

/// <summary>
/// Encuadre pedido al mapa: qué caja y con cuánto zoom como máximo.
/// </summary>
public record EncuadreMapa(GeoCaja Caja, int ZoomMaximo, double Relleno = 0.20);

/// <summary>
/// Un punto del mapa de clientes: una dirección con los datos de contacto del cliente.
/// </summary>
public class UbicacionGeo
{
    /// <summary>
    /// Null when the point has no location record of its own.
    /// </summary>
    public long? LocId { get; set; }
    public long ClienteId { get; set; }
    public double Lat { get; set; }
    public double Lng { get; set; }
    public long CategoriaId { get; set; }
    public long ComunaId { get; set; }
    public string Alias { get; set; } = "";
    public string Color { get; set; } = "";
    public string Nombre { get; set; } = "";
    public string Contacto { get; set; } = "";
    public string Telefono { get; set; } = "";
    public string Email { get; set; } = "";
    public string Categoria { get; set; } = "";
    public string Ciudad { get; set; } = "";
    public string Nota { get; set; } = "";
}

public class CategoriaGeo
{
    /// <summary>
    /// "all" is the key that stands for every category.
    /// </summary>
    public string Clave { get; init; } = "all";
    public string Nombre { get; init; } = "";
    public string Color { get; init; } = "#0a84ff";
    public int Conteo { get; init; }
    public bool Activa { get; init; }
}

/// <summary>Un filtro guardado del mapa.</summary>
public class FiltroGeo
{
    public string Nombre { get; init; } = "";
    /// <summary>
    /// Defaults to "all", the same key CategoriaGeo uses.
    /// </summary>
    public string Categoria { get; init; } = "all";
    public string NombreFiltro { get; init; } = "";
    public string Comuna { get; init; } = "";
    public int Indice { get; set; }
    public string Chips { get; set; } = "";
}
