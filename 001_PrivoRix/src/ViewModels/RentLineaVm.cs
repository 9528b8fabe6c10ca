using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Vista de una línea dentro de un grupo expandido.</summary>
public partial class RentLineaVm : ObservableObject
{
    public OtCostoLinea L { get; init; } = new();

    [ObservableProperty]
    private bool _abierto;            // se expande pidiendo el detalle del trabajo

    public string Fecha => InvComun.Fecha(L.Fecha);
    public long OtId => L.OtId;
    public string Servicio => L.Descripcion;
    public string Cliente => L.Cliente;

    /// <summary>Línea sin costo registrado: todavía no se revisó. No es "sin margen".</summary>
    public bool SinRevisar => L.SinRevisar;
    /// <summary>Ya se revisó pero no se registró material real: mano de obra sola.</summary>
    public bool SinMateriales => !L.SinRevisar && L.Costo == 0;

    public string CantidadTxt => L.Cantidad.ToString("#,##0.##", InvComun.Cl);
    public string VentaTxt => "$" + InvComun.N0(L.Subtotal);
    /// <summary>
    /// A dash instead of $0 keeps an unreviewed line from reading as zero cost.
    /// </summary>
    public string CostoTxt => SinRevisar ? "—" : "$" + InvComun.N0(L.Costo);
    public string MargenTxt => SinRevisar ? "—" : "$" + InvComun.N0(L.Margen);
    public string PctTxt => SinRevisar ? "—" : OrdenTrabajoService.Pct(L.Margen, L.Subtotal);

    /// <summary>Los "sin revisar" se tratan como el PEOR margen para que al ordenar
    /// queden en el extremo, separados de los trabajos revisados.</summary>
    public double MargenOrden => SinRevisar ? -999_999_999 : L.Margen;
    /// <summary>
    /// -999 is the sentinel for unreviewed lines; a zero subtotal gives 0.
    /// </summary>
    public double PctOrden => SinRevisar ? -999
        : (L.Subtotal > 0 ? L.Margen / L.Subtotal * 100.0 : 0);

    /// <summary>Gris = todavía sin revisar. Rojo/verde = revisado, y rojo SÓLO si el margen
    /// es realmente negativo.</summary>
    public IBrush Color => SinRevisar ? Paleta.Gris
        : (L.Margen < 0 ? Paleta.Rojo : Paleta.Verde);
    public double Opacidad => SinRevisar ? 0.75 : 1;

    /// <summary>
    /// Trimming makes whitespace-only notes count as no detail in TieneDetalle.
    /// </summary>
    public string Observaciones => L.Observaciones.Trim();
    public bool TieneDetalle => Observaciones.Length > 0;
    public string TituloDetalle => $"Detalle del trabajo · OT {L.OtId}";
    public string Chevron => Abierto ? "▾" : "▸";

    /// <summary>
    /// Chevron is computed from Abierto, so it needs its own change notice or the arrow won't
    /// update.
    /// </summary>
    partial void OnAbiertoChanged(bool value) => OnPropertyChanged(nameof(Chevron));
}
