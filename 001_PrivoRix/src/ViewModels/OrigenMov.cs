using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels
{
    /// <summary>Un producto sugerido para responder otro movimiento.</summary>
    public class SugerenciaMov
    {
        public long Id { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string Unidad { get; init; } = "";
        /// <summary>
        /// An empty Codigo falls back to the internal Id, so the text always starts with some
        /// identifier.
        /// </summary>
        public string Texto => (Codigo.Length > 0 ? Codigo : Id.ToString()) + " — " + Nombre;
    }

    /// <summary>Un producto que vuelve en la corrección de un movimiento, con su cantidad. Ofrece 1
    /// como sugerencia; lo que no se lee como una cantidad positiva vale 0,001.</summary>
    public partial class OrigenMovRow : ObservableObject
    {
        public long Id { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string Unidad { get; init; } = "";

        /// <summary>
        /// Starts at "1,00" with a comma decimal separator, which InvComun.LeerCantidad is expected
        /// to parse.
        /// </summary>
        [ObservableProperty] private string _cantidadTxt = "1,00";

        /// <summary>
        /// Text that fails to parse, or a value of zero or below, yields 0.001; a positive value
        /// that rounds to zero is also lifted to 0.001, so the quantity is never zero.
        /// </summary>
        public double Cantidad =>
            InvComun.LeerCantidad(CantidadTxt, out var c) && c > 0 ? Math.Max(0.001, InvComun.RedCantidad(c)) : 0.001;

        /// <summary>
        /// Rewrites the text from the clamped value, so "abc" becomes the 0.001 formatted by
        /// TxtCantidad.
        /// </summary>
        public void Normalizar() => CantidadTxt = InvComun.TxtCantidad(Cantidad);
    }

    /// <summary>Un producto que hay que marcar responder en la corrección de un movimiento.</summary>
    public partial class LineaMovRow : ObservableObject
    {
        public long Id { get; init; }
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CantidadTexto))]
        private double _cantidad;
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string Unidad { get; init; } = "";
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EsSalida), nameof(EsEntrada))]
        private string _operacion = "SALIDA";
        [ObservableProperty] private bool _marcada;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TieneRechazo))]
        private string _rechazo = "";

        public bool EsSalida => Operacion == "SALIDA";
        public bool EsEntrada => Operacion == "ENTRADA";
        public bool TieneRechazo => Rechazo.Length > 0;
        public string CantidadTexto => InvComun.TxtCantidad(Cantidad);

        /// <summary>Se invoca cada vez que la línea se marca o se desmarca.</summary>
        public System.Action? AlMarcar { get; set; }

        /// <summary>
        /// Fires on every change of Marcada, including when set in code, so the owner can recount
        /// marked lines.
        /// </summary>
        partial void OnMarcadaChanged(bool value) => AlMarcar?.Invoke();

        // El código a la vista o, si no tiene, el número interno.
        public string CodigoVisible => Codigo.Length > 0 ? Codigo : Id.ToString();
    }

    /// <summary>Un movimiento para consultar.</summary>
    public class ConsultaMovRow
    {
        public long NumMov { get; init; }
        public string Fecha { get; init; } = "";
        public string Operacion { get; init; } = "";
        public string Codigo { get; init; } = "";
        public string Producto { get; init; } = "";
        public double CantidadNum { get; init; }
        public string Cantidad => InvComun.TxtCantidad(CantidadNum);
        public string Unidad { get; init; } = "";
        public string Detalle { get; init; } = "";
        public string Usuario { get; init; } = "";
        /// <summary>
        /// FechaOrden is kept apart from the Fecha text so rows sort by real date, not by string.
        /// </summary>
        public System.DateTime FechaOrden { get; init; }
    }
}
