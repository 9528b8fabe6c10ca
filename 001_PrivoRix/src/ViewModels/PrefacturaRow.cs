using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>Una orden de producción terminada, por facturar en la prefactura del cliente.</summary>
public partial class PrefacturaRow : ObservableObject
{
    public long Id { get; init; }
    public long Numero { get; init; }
    public DateTime FechaOrden { get; init; }
    public string Fecha => FechaOrden.ToString("dd-MM-yyyy");
    public string Hora { get; init; } = "";
    public string Resumen { get; init; } = "";
    public double TotalNeto { get; init; }
    public double Total { get; init; }
    public bool Entregada { get; init; }
    public bool Ajustada { get; init; }
    public string EntregaTxt { get; init; } = "";

    /// <summary>Si entra en la factura.</summary>
    [ObservableProperty] private bool _marcada;

    /// <summary>Se llama cada vez que cambia la marca de la fila.</summary>
    public Action? AlMarcar { get; set; }

    partial void OnMarcadaChanged(bool value) => AlMarcar?.Invoke();
}
