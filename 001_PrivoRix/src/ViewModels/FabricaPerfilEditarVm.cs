using System;
using System.Collections.Generic;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Un paso del camino de un perfil, ya con su aspecto (color, icono).</summary>
public class PasoCaminoRow
{
    public string Nombre { get; init; } = "";
    public string Color { get; init; } = "#2E86C1";
    public string IconoClave { get; init; } = "EtapaEngranaje";
    public long EtapaId { get; init; }
    public bool EsPrimero { get; init; }
    /// <summary>
    /// Inverse of EsPrimero, for bindings that show an element only from the second step on.
    /// </summary>
    public bool NoEsPrimero => !EsPrimero;
    /// <summary>
    /// Each read builds the brush anew from Color at full opacity; Fondo uses the same colour at
    /// 0.16, so both rows and chips stay in step with one colour string.
    /// </summary>
    public IBrush Pincel => IconoEtapaGeo.Pincel(Color, 1);
    public IBrush Fondo => IconoEtapaGeo.Pincel(Color, 0.16);
    public StreamGeometry? Icono => IconoEtapaGeo.De(IconoClave);
}

/// <summary>Perfil de fabricación en la lista, con su camino por etapas.</summary>
public class PerfilRow
{
    public PrivoRix.Services.PerfilesFabricaService.Perfil P { get; init; } = null!;
    public string Nombre => P.Nombre;
    public IReadOnlyList<PasoCaminoRow> Camino { get; init; } = Array.Empty<PasoCaminoRow>();
    public IBrush Pincel => IconoEtapaGeo.Pincel(P.Color, 1);
    /// <summary>
    /// Stage count comes from Camino, not from P, so a profile with no steps reads "0 etapa(s)"; "
    /// · inactivo" is appended only when P.Activo is false.
    /// </summary>
    public string Detalle => $"{Camino.Count} etapa(s) · {P.Productos} producto(s)" + (P.Activo ? "" : " · inactivo");
    /// <summary>
    /// Inactive profiles are drawn at 0.55 opacity to stay visible but dimmed.
    /// </summary>
    public double Opacidad => P.Activo ? 1 : 0.55;
}

/// <summary>Una etapa del camino de un perfil, con su posición y aspecto.</summary>
public class EtapaCaminoEdicion
{
    public PrivoRix.Services.FabricaService.Etapa E { get; init; } = null!;
    public int Posicion { get; init; }
    /// <summary>
    /// Posicion is shown as given, e.g. 3 and "Corte" give "3. Corte".
    /// </summary>
    public string Nombre => $"{Posicion}. {E.Nombre}";
    public IBrush Pincel => IconoEtapaGeo.Pincel(E.Color, 1);
    public IBrush Fondo => IconoEtapaGeo.Pincel(E.Color, 0.16);
    public StreamGeometry? Icono => IconoEtapaGeo.De(E.Icono);
}

/// <summary>Producto del catálogo ligado a un perfil.</summary>
public class ProductoFabPerfilRow
{
    public PrivoRix.Services.PerfilesFabricaService.ProductoDePerfil P { get; init; } = null!;
    public string Nombre => P.Producto;
}
