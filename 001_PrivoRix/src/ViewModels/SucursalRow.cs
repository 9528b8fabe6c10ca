using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// Fila editable de sucursal para el grid (Nombre + Activa).
public partial class SucursalRow : ObservableObject
{
    public long Id { get; init; }
    public bool Cargando { get; set; }          // evita guardar mientras se carga
    public Action<SucursalRow>? AlEditar { get; set; }
    [ObservableProperty] private string _nombre = "";
    [ObservableProperty] private bool _activa;
    /// <summary>
    /// Both handlers skip the callback while Cargando is true, so setting fields during a load does
    /// not report edits; clear it afterwards.
    /// </summary>
    partial void OnNombreChanged(string value) { if (!Cargando) AlEditar?.Invoke(this); }
    partial void OnActivaChanged(bool value) { if (!Cargando) AlEditar?.Invoke(this); }
}
