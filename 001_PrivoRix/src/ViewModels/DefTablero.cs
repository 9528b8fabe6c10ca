using System;
using Avalonia;
using Avalonia.Media;

namespace PrivoRix.ViewModels;

/// <summary>La definición de un tablero: clave, nombre, si deja mover tarjetas, si filtra por obra.</summary>
public sealed record DefTablero(string Clave, string Nombre, string Descripcion, string Icono, string Grupo, bool Movible, bool FiltroObra, bool ObraObligatoria, bool ConFechas, Func<bool> Permitido)
{
    /// <summary>El dibujo del ícono: un recurso geométrico del estilo de la app.</summary>
    public Geometry? Geometria => Application.Current?.TryGetResource(Icono, null, out var r) == true ? r as Geometry : null;
}
