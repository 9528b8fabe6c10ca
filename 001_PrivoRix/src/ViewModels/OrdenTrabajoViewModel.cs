using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Una opción de un listado o combo del módulo de OT: el "valor" se guarda, el
// "texto" es lo que se ve.
public class OpcionOt
{
    public string Valor { get; }
    public string Texto { get; }
    public OpcionOt(string valor, string texto) { Valor = valor; Texto = texto; }
    public override string ToString() => Texto;
}

// Una línea del editor de la OT: cantidad, precio, costo por pieza, flete y la casilla
// de costo revisado, con el subtotal y el margen ya calculados para la vista.
public partial class OtItemVm : ObservableObject
{
    public long? ProductoId { get; init; }
    public string Codigo { get; init; } = "";
    public string Descripcion { get; init; } = "";
    public string Unidad { get; init; } = "";
    public double Descuento { get; init; }

    [ObservableProperty] private string _cantidadTxt = "1";
    [ObservableProperty] private string _precioTxt = "0";
    [ObservableProperty] private string _costoPiezaTxt = "0";
    [ObservableProperty] private string _costoFleteTxt = "0";
    [ObservableProperty] private bool _costoOk;
    public System.Action? AlCambiar { get; set; }

    // Mientras está activo no se avisa a la vista ni se marca el costo como revisado.
    private bool _sincronizando;

    /// <summary>
    /// Text that fails to parse counts as 0.
    /// </summary>
    private static double Num(string t) => InvComun.LeerNumero(t, out var n) ? n : 0;
    /// <summary>
    /// Empty, unreadable, zero or negative text counts as 1, so a line never has a quantity below
    /// 1.
    /// </summary>
    public double Cantidad => System.Math.Max(1, Num(CantidadTxt));
    public double Precio => Num(PrecioTxt);
    public double CostoPieza => System.Math.Max(0, Num(CostoPiezaTxt));
    public double CostoFlete => System.Math.Max(0, Num(CostoFleteTxt));
    public double Subtotal => Cantidad * Precio * (1 - Descuento / 100.0);
    public double Costo => (CostoPieza + CostoFlete) * Cantidad;
    public double Margen => Subtotal - Costo;
    /// <summary>
    /// Any cost above 0 counts as reviewed. A zero-cost line needs the CostoOk box ticked.
    /// </summary>
    public bool Revisada => Costo > 0 || CostoOk;

    // Línea sin materiales: marcarla lleva los costos a 0 y deja el costo como revisado.
    public bool SinMateriales
    {
        // True only while the costs stay at zero. Typing a cost above 0 later turns this off,
        // while CostoOk stays true.
        get => CostoOk && Costo == 0;
        set
        {
            if (value)
            {
                // Raise the flag so that resetting both texts to "0" sends no notices partway
                // through. The flag is cleared before CostoOk changes, so that change still
                // notifies.
                _sincronizando = true;
                CostoPiezaTxt = "0";
                CostoFleteTxt = "0";
                _sincronizando = false;
                CostoOk = true;
            }
            else
            {
                CostoOk = false;
            }
            // Runs even when CostoOk already had this value, so the view and AlCambiar always
            // refresh after toggling.
            Avisar();
        }
    }

    // Lo que la vista lee: fórmulas chicas, ya calculadas.
    public string SubtotalTxt => "$" + InvComun.N0(Subtotal);
    /// <summary>
    /// Example: Subtotal 1000 and Costo 750 give "$250 (25%)". The percentage is left out when
    /// Subtotal is 0 or less, which also avoids dividing by zero.
    /// </summary>
    public string MargenTxt => Revisada
        ? "$" + InvComun.N0(Margen) + (Subtotal > 0 ? $" ({System.Math.Round(Margen / Subtotal * 100, System.MidpointRounding.AwayFromZero)}%)" : "")
        : "—";
    /// <summary>
    /// A negative margin is red, zero or more is green, and an unreviewed line is grey.
    /// </summary>
    public Avalonia.Media.IBrush MargenColor => Revisada ? (Margen < 0 ? Paleta.Rojo : Paleta.Verde) : Paleta.Gris;

    private void Avisar()
    {
        // Stops notices during the SinMateriales reset and also skips the AlCambiar callback.
        if (_sincronizando) return;
        OnPropertyChanged(nameof(SubtotalTxt));
        OnPropertyChanged(nameof(MargenTxt));
        OnPropertyChanged(nameof(MargenColor));
        OnPropertyChanged(nameof(SinMateriales));
        AlCambiar?.Invoke();
    }

    partial void OnCantidadTxtChanged(string value) => Avisar();
    partial void OnPrecioTxtChanged(string value) => Avisar();
    // Regla del "Costo ok": en cuanto se ingresa algún costo por pieza o flete se marca solo.
    partial void OnCostoPiezaTxtChanged(string value) { if (!_sincronizando && CostoPieza > 0) CostoOk = true; Avisar(); }
    partial void OnCostoFleteTxtChanged(string value) { if (!_sincronizando && CostoFlete > 0) CostoOk = true; Avisar(); }
    partial void OnCostoOkChanged(bool value) => Avisar();

    /// <summary>
    /// Cantidad and the costs are saved after clamping, not as typed.
    /// </summary>
    public OtLineaDatos ADatos() => new()
    {
        ProductoId = ProductoId, Codigo = Codigo, Descripcion = Descripcion, Unidad = Unidad,
        Cantidad = Cantidad, Precio = Precio, Descuento = Descuento,
        CostoPieza = CostoPieza, CostoFlete = CostoFlete, CostoOk = CostoOk,
    };
}

// Un párrafo/texto libre guardado del catálogo.
public partial class OtParrafoVm : ObservableObject
{
    public long Id { get; init; }
    public string Nombre { get; init; } = "";
    public string Resumen { get; init; } = "";
    [ObservableProperty] private bool _marcado;   // la casilla de multi-selección
}

// Una fila del listado "Órdenes de trabajo".
public partial class OtFilaVm : ObservableObject
{
    public OtConsultaFila Fila { get; init; } = new();

    public long Id => Fila.Id;
    public string Fecha => Fila.Fecha;
    /// <summary>
    /// A day-month-year date is rewritten as year-month-day so that text sorting follows date
    /// order. A value that doesn't match that format is returned unchanged.
    /// </summary>
    public string FechaOrden => System.DateTime.TryParseExact(Fila.Fecha, "dd-MM-yyyy", null, System.Globalization.DateTimeStyles.None, out var f)
        ? f.ToString("yyyyMMdd")
        : Fila.Fecha;
    public string Rut => Fila.Rut;
    public string Cliente => Fila.Cliente;
    public string Estado => Fila.Estado;
    public string PagoEstado => Fila.PagoEstado;
    public double Total => Fila.Total;
    public string TotalTxt => "$" + InvComun.N0(Fila.Total);

    [ObservableProperty] private bool _marcada;
    public System.Action? AlMarcar { get; set; }

    /// <summary>
    /// Tells the owning list about every change of the checkbox, both checking and unchecking.
    /// </summary>
    partial void OnMarcadaChanged(bool value) => AlMarcar?.Invoke();

    // Color de la celda de "Estado" y de "Pago" según su valor.
    public Avalonia.Media.IBrush EstadoFg => Estado switch
    {
        "PENDIENTE" => Paleta.Rojo,
        "TERMINADA" => Paleta.Verde,
        "ANULADA" or "GARANTIA" => Paleta.Ambar,
        _ => Paleta.Azul,
    };
    public Avalonia.Media.IBrush EstadoBg => Estado switch
    {
        "PENDIENTE" => Paleta.FondoRojo,
        "TERMINADA" => Paleta.FondoVerde,
        "ANULADA" or "GARANTIA" => Paleta.FondoAmbar,
        _ => Paleta.FondoGris,
    };
    public Avalonia.Media.IBrush PagoFg => PagoEstado switch
    {
        "PAGADO" => Paleta.Verde,
        "ABONADO" => Paleta.Azul,
        _ => Paleta.Gris,
    };
    /// <summary>
    /// ABONADO and unknown states share the grey background and differ only in text colour.
    /// </summary>
    public Avalonia.Media.IBrush PagoBg => PagoEstado switch
    {
        "PAGADO" => Paleta.FondoVerde,
        "ABONADO" => Paleta.FondoGris,
        _ => Paleta.FondoGris,
    };
}
