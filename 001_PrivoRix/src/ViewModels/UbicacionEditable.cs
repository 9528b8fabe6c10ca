/*
 * Editable location row whose coordinate, alias, main-flag and selection changes notify the bound
 * view so derived text and brushes refresh, and whose alias edits call back to the owner.
 */
using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels;

/// <summary>Una ubicación editable con su <see cref="Pin"/> para el mapa.</summary>
public partial class UbicacionEditable : ObservableObject
{
    /// <summary>
    /// Invoked only from alias edits; coordinate and flag changes skip it.
    /// </summary>
    private readonly Action _alCambiar;
    public UbicacionEditable(Action alCambiar) => _alCambiar = alCambiar;

    public long? Id { get; set; }
    public PinMapa Pin { get; set; } = new() { Tipo = TipoPin.Cliente };

    /// <summary>
    /// Changing either coordinate also notifies CoordTexto.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CoordTexto))] private double _lat, _lng;
    [ObservableProperty] private string _alias = "";
    [ObservableProperty] private bool _esPrincipal;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Borde), nameof(Fondo))] private bool _elegida;

    partial void OnAliasChanged(string value) => _alCambiar();

    /// <summary>
    /// NoEsPrincipal is computed, so it needs its own notification here.
    /// </summary>
    partial void OnEsPrincipalChanged(bool value) => OnPropertyChanged(nameof(NoEsPrincipal));

    public string CoordTexto => UbicacionesClienteEditor.Formatear(Lat, Lng);

    public bool NoEsPrincipal => !EsPrincipal;

    /// <summary>Borde de la fila: azul cuando está elegida.</summary>
    public IBrush Borde => Elegida ? Paleta.Azul : Brushes.Transparent;
    /// <summary>
    /// Builds a new brush on each read while chosen.
    /// </summary>
    public IBrush Fondo => Elegida ? new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#1A0078D4")) : Brushes.Transparent;
}
