using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>Una fila para escoger: una guía de despacho pendiente (con la firma del receptor).</summary>
public partial class EntregaPendienteRow : ObservableObject
{
    public long Id { get; init; }
    public long Numero { get; init; }
    public string Fecha { get; init; } = "";
    public string Hora { get; init; } = "";
    /// <summary>
    /// When Hora is empty, Titulo drops the trailing space: "N° 96 · 31-03-2026".
    /// </summary>
    public string Resumen { get; init; } = "";

    /// <summary>"N° 96 · 31-03-2026 22:01" — así la guía es reconocible de un vistazo.</summary>
    public string Titulo => $"N° {Numero} · {Fecha}" + (Hora.Length > 0 ? " " + Hora : "");

    /// <summary>Hay firma digital del receptor.</summary>
    [ObservableProperty] private bool _firmado;
    /// <summary>
    /// Starts ticked, so every pending guide is included unless the user clears it.
    /// </summary>
    [ObservableProperty] private bool _incluir = true;

    /// <summary>Quién recibió y su RUT.</summary>
    [ObservableProperty] private string _recibidoPor = "";
    [ObservableProperty] private string _rut = "";
}
