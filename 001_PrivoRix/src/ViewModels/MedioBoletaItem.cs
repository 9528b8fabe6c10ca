using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// Un medio de pago en la tarjeta de e-Boleta: si su boleta es el voucher de la máquina de
/// tarjetas. Al cambiar la casilla avisa a quien lo creó, que lo guarda.
/// </summary>
public partial class MedioBoletaItem : ObservableObject
{
    private readonly Action<MedioBoletaItem> _alCambiar;

    public MedioBoletaItem(long id, string nombre, bool voucher, Action<MedioBoletaItem> alCambiar)
    {
        Id = id;
        Nombre = nombre;
        // El campo directo: crear el ítem no dispara el aviso.
        _voucher = voucher;
        _alCambiar = alCambiar;
    }

    public long Id { get; }
    public string Nombre { get; }

    [ObservableProperty] private bool _voucher;

    partial void OnVoucherChanged(bool value) => _alCambiar(this);
}
