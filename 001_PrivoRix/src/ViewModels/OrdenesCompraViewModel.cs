/*
 * Turns purchase orders from OrdenesCompraService into display rows and holds editable text for
 * order lines. OrdenCompraRow formats an order's number, dates, net total and state into text and
 * brushes, and marks sent orders whose "para" date has passed. LineaNuevaOc and LineaOcRow keep
 * quantity and price as raw text, and LineaOcRow parses that text on each read.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>Fila de la lista de órdenes.</summary>
    public class OrdenCompraRow
    {
        /// <summary>
        /// O must be set at creation, because every formatted property reads it again on each
        /// access and keeps no cached copy.
        /// </summary>
        public OrdenesCompraService.Orden O { get; init; } = null!;

        public string Numero => $"N° {O.Numero}";
        public string Fecha => O.Fecha.ToString("dd-MM-yyyy");
        public string Proveedor => O.Proveedor;
        /// <summary>
        /// An order without a "para" date shows a dash instead of a date.
        /// </summary>
        public string Para => O.ParaFecha?.ToString("dd-MM-yyyy") ?? "—";
        public string Insumos => O.Lineas.Count.ToString();
        public string NetoTxt => "$" + InvComun.N0(O.Neto);
        public string Destino => O.Destino;

        /// <summary>
        /// Any state other than the three listed, including unknown ones, is shown as Anulada with
        /// the grey brush.
        /// </summary>
        public string Estado => O.Estado switch
        {
            "BORRADOR" => "Borrador",
            "ENVIADA" => "Enviada",
            "RECIBIDA" => "Recibida",
            _ => "Anulada"
        };

        public IBrush EstadoFg => O.Estado switch
        {
            "BORRADOR" => Paleta.Ambar,
            "ENVIADA" => Paleta.Azul,
            "RECIBIDA" => Paleta.Verde,
            _ => Paleta.Gris
        };

        /// <summary>
        /// When the foreground is a solid colour brush, the background uses the same colour at 0.15
        /// opacity; other brushes fall back to FondoGris.
        /// </summary>
        public IBrush EstadoFondo =>
            EstadoFg is ISolidColorBrush s
                ? new ImmutableSolidColorBrush(s.Color, 0.15)
                : Paleta.FondoGris;

        /// <summary>Pedida pero aún no llegada y la fecha "para" ya pasó.</summary>
        public bool Atrasada =>
            O.Estado == "ENVIADA" && O.ParaFecha is { } p && p.Date < System.DateTime.Today;
    }

    /// <summary>Borrador editable de una línea mientras se arma la orden.</summary>
    public partial class LineaNuevaOc : ObservableObject
    {
        [ObservableProperty] private string _producto = "";
        [ObservableProperty] private string _cantidadTxt = "";
        [ObservableProperty] private string _precioTxt = "";
    }

    /// <summary>Línea de detalle de una orden (guardada o nueva en edición).</summary>
    public partial class LineaOcRow : ObservableObject
    {
        public OrdenesCompraService.Linea L { get; init; } = null!;

        public string Codigo => L.Codigo;
        public string Descripcion => L.Descripcion;
        public string Unidad => L.Unidad;
        /// <summary>
        /// A line whose Id is 0 counts as new and not yet saved.
        /// </summary>
        public bool EsNueva => L.Id == 0;

        public bool EsGuardada => !EsNueva;

        /// <summary>-1 si el valor no es un número válido.</summary>
        public double Cantidad => InvComun.LeerNumero(CantidadTxt, out var v) ? v : -1;
        public double Precio => InvComun.LeerNumero(PrecioTxt, out var v) ? v : -1;

        /// <summary>
        /// The generated change notification covers only CantidadTxt, so bindings to Cantidad are
        /// not told when the text changes.
        /// </summary>
        [ObservableProperty] private string _cantidadTxt = "";
        [ObservableProperty] private string _precioTxt = "";

        [ObservableProperty] private string _producto = "";
    }
}
