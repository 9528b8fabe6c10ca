/*
 * Row for one quantity tier holding one CeldaTramo per price list. The typed quantity is parsed
 * into Desde, which the cells read for their totals, so changing it refreshes every cell before
 * notifying the owner.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media.Imaging;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.PrototipoCompras;
namespace PrivoRix.ViewModels;
public partial class TramoFila : ObservableObject
{
    public int Numero { get; init; }
    [ObservableProperty] private string _desdeTxt = "";
    public Action? AlCambiar { get; set; }
    [ObservableProperty] private CeldaTramo? _celdaSel;
    public ObservableCollection<CeldaTramo> Celdas { get; } = new();
    /// <summary>
    /// Unparseable text gives 0, and that blanks the totals and profits of the cells.
    /// </summary>
    public double Desde => InvComun.LeerNumero(DesdeTxt, out double d) ? d : 0;
    public bool TienePrecio => Celdas.Any(c => c.Precio > 0);
    /// <summary>
    /// Each cell reads the quantity through its own delegate, so it cannot tell when the quantity
    /// changes; it must be told here.
    /// </summary>
    partial void OnDesdeTxtChanged(string value)
    {
        foreach (var c in Celdas)
            c.Recalcular();
        AlCambiar?.Invoke();
    }
}
