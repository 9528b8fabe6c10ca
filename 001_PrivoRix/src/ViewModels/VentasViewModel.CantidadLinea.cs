/*
 * Hooks for property changes: quantity, price and discount text is parsed into the selected item
 * only while the line is open and that field is editable. RUT edits either search or check the
 * inscription, and mode flags refresh the properties that depend on them.
 */
namespace PrivoRix.ViewModels;

public partial class VentasViewModel : ViewModelBase, IRefrescable
{
    /// <summary>Cantidad editada en la línea abierta: si el stock no alcanza, la línea queda con lo
    /// disponible y se avisa.</summary>
    partial void OnLineaCantidadTxtChanged(string value)
    {
        ItemCarro? i = LineaSel;
        if (i is null || !LineaAbierta || !LineaCantidadEditable) return;
        // Text that can't be read, or that gives zero or less, leaves the quantity unchanged.
        if (!InvComun.LeerNumero(value, out var n) || n <= 0) return;
        i.Cantidad = n;
        // If Cantidad reads back below n, less was kept: asking for 5 with 3 left gives "quedan 3
        // kg.", and TrimEnd drops the space when Unidad is empty.
        LineaAviso = i.Cantidad < n
            ? ("Stock insuficiente: quedan " + NumeroEditable(i.Cantidad) + " " + i.Unidad).TrimEnd() + "."
            : "";
    }

    partial void OnLineaPrecioTxtChanged(string value)
    {
        ItemCarro? i = LineaSel;
        if (i is null || !LineaAbierta || !LineaPrecioEditable) return;
        if (!InvComun.LeerNumero(value, out var n) || n < 0) return;
        i.PrecioUnitario = n;
    }

    /// <summary>Descuento de la línea abierta: texto vacío = 0 %.</summary>
    partial void OnLineaDsctoTxtChanged(string value)
    {
        ItemCarro? i = LineaSel;
        if (i is null || !LineaAbierta || !LineaDsctoEditable) return;
        double n = 0;
        // Blank text keeps n at 0, while other unreadable text changes nothing.
        if ((value ?? "").Trim().Length > 0 && !InvComun.LeerNumero(value, out n)) return;
        if (n < 0) return;
        i.DescuentoPct = n;
        LineaAviso = n > 100 ? "El descuento va de 0 a 100 %." : "";
    }

    partial void OnPmRutChanged(string value)
    {
        // In inscription-only mode the RUT is checked instead of searched.
        if (PmSoloInscribir)
        {
            RevisarRutInscripcion();
            return;
        }
        if (!PmInscribiendo)
            BuscarCoincidencias(value);
    }

    partial void OnPmSoloInscribirChanged(bool value)
    {
        OnPropertyChanged(nameof(PmEtiquetaBusqueda));
        OnPropertyChanged(nameof(PmAyudaBusqueda));
    }

    partial void OnVistaSuperChanged(bool value) => AvisarVista();
}
