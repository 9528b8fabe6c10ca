using CommunityToolkit.Mvvm.ComponentModel;
using System.Globalization;

namespace PrivoRix.ViewModels;

/// <summary>
/// Un ingreso o egreso de la caja, con <c>Id</c>, <c>Detalle</c> y <c>Monto</c> editables
/// en la lista.
/// <para>
/// <see cref="AlEditar"/> avisa de un cambio en el detalle o en el monto
/// mientras se escribe; quien la usa decide cuándo guardar.
/// </para>
/// </summary>
public partial class MovCajaRow : ObservableObject
{
    /// <summary>Silencia <see cref="AlEditar"/> mientras se carga, no mientras el usuario teclea.</summary>
    public bool Cargando { get; set; }

    public System.Action<MovCajaRow>? AlEditar { get; set; }

    public long Id { get; init; }

    public string Fecha { get; init; } = "";

    /// <summary>true si ingresó dinero, false si salió — <c>INGRESO</c>/<c>EGRESO</c> en <see cref="Tipo"/>.</summary>
    public bool EsIngreso { get; init; }

    public string Tipo => EsIngreso ? "INGRESO" : "EGRESO";

    [ObservableProperty]
    private string _detalle = "";

    [ObservableProperty]
    private double _monto;

    /// <summary>
    /// The amount is rounded to whole pesos with es-CL grouping, so 1234.6 shows as "$1.235".
    /// </summary>
    public string MontoTexto => "$" + Math.Round(Monto).ToString("N0", CultureInfo.GetCultureInfo("es-CL"));

    partial void OnDetalleChanged(string value) { if (!Cargando) AlEditar?.Invoke(this); }
    /// <summary>
    /// MontoTexto is raised before AlEditar, so the handler sees the new formatted text.
    /// </summary>
    partial void OnMontoChanged(double value) { OnPropertyChanged(nameof(MontoTexto)); if (!Cargando) AlEditar?.Invoke(this); }
}
