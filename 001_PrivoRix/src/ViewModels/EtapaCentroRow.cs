using System;
using System.Collections.Generic;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Una fila del DESPLEGABLE «a qué centro envía lo terminado» (una por centro, además de «sin envío propio»).</summary>
public partial class EtapaCentroRow : ObservableObject
{
    private readonly Action<EtapaCentroRow> _cambio;
    /// <summary>
    /// Starts true so that assigning the initial centre during loading does not report a change.
    /// </summary>
    private bool _cargando = true;

    /// <summary>
    /// The generated OnCentroChanged hook fires on every assignment, including the initial one.
    /// </summary>
    [ObservableProperty] private ComboItem centro = null!;     // «sin envío propio» (Id 0) o un centro activo

    public IReadOnlyList<ComboItem> Opciones { get; init; } = Array.Empty<ComboItem>();  // la lista (una sola, compartida)
    public FabricaService.Etapa E { get; init; } = null!;
    public string Nombre => E.Nombre;
    public IBrush Pincel => IconoEtapaGeo.Pincel(E.Color);                       // el color de la etapa, tal cual
    public IBrush Fondo => IconoEtapaGeo.Pincel(E.Color, 0.16);                  // y su fondo suave (16 %)
    public Avalonia.Media.StreamGeometry Icono => IconoEtapaGeo.De(E.Icono);

    public EtapaCentroRow(Action<EtapaCentroRow> cambio) => _cambio = cambio;

    /// <summary>
    /// Call once the initial value is set; from then on every change of centre is reported.
    /// </summary>
    public void Listo() => _cargando = false;                  // ya está cargado el valor inicial

    /// <summary>
    /// The callback receives the row itself, so the owner knows which stage changed.
    /// </summary>
    partial void OnCentroChanged(ComboItem value) { if (!_cargando) _cambio?.Invoke(this); }
}
