using System;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Una línea de la OT en la vista de costos.
    /// Al abrirla muestra un panel para trabajarla.
    /// Lleva VM y no modelo, porque trae los campos del texto y la bandera,
    /// y esos se activan sin depender del dato que se guarda.
    /// </summary>
    public partial class CostoFilaVm : ObservableObject
    {
        public OtCostoLinea L { get; init; } = new();

        public long OtId => L.OtId;
        public string Fecha => InvComun.Fecha(L.Fecha);
        public string Descripcion => L.Descripcion;
        public string Codigo => L.Codigo;
        public string Cliente => L.Cliente;
        public string CantidadTxt => L.Cantidad.ToString("#,##0.##", InvComun.Cl);
        public string VentaTxt => "$" + InvComun.N0(L.Subtotal);

        /// <summary>Texto de la cotización y del bloque, con saltos. Se muestra tal
        /// cual, formato y signos, porque es lo que se lee para presupuestar.</summary>
        public string Observaciones => L.Observaciones.Trim();
        /// <summary>
        /// Uses the trimmed text, so whitespace-only observations show no detail.
        /// </summary>
        public bool TieneDetalle => Observaciones.Length > 0;
        public string TituloDetalle => $"Detalle del trabajo · OT {L.OtId}";

        [ObservableProperty] private string _piezaTxt = "";
        [ObservableProperty] private string _fleteTxt = "";
        [ObservableProperty] private bool _sinMateriales;
        [ObservableProperty] private bool _sucia;
        [ObservableProperty] private bool _guardada;
        [ObservableProperty] private bool _abierto;

        /// <summary>
        /// Aviso a quien lleva la lista de que la fila quedó con cambios sin guardar.
        /// </summary>
        public Action? AlEnsuciar { get; set; }

        private static readonly IBrush FondoSucia = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#24FFC107")); // ámbar
        private static readonly IBrush FondoGuardada = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.Parse("#1F198754")); // verde

        /// <summary>Tiene que estar armada mientras se le cargan los campos, porque si
        /// no cada carga la marcaba sucia y pintaba todas las líneas de la orden.</summary>
        private bool _cargando = true;
        /// <summary>
        /// Call once all fields are loaded; until then edits neither mark the row nor notify the
        /// list.
        /// </summary>
        public void Listo() => _cargando = false;

        /// <summary>
        /// Text that does not parse becomes 0, so Pieza and Flete never fail and a half-typed entry
        /// just counts as no cost.
        /// </summary>
        private static double Num(string? t) => InvComun.LeerNumero(t, out double v) ? v : 0;

        public double Pieza => Num(PiezaTxt);
        public double Flete => Num(FleteTxt);

        /// <summary>Costo de la línea: pieza y flete por unidad, multiplicados por la cantidad.</summary>
        public double Costo => (Pieza + Flete) * L.Cantidad;

        /// <summary>Margen de la línea: lo vendido menos lo que costó producirla y mandarla. En
        /// negativo si se vendió por debajo. Es la comparación que de un vistazo dice si es negocio.</summary>
        public double Margen => L.Subtotal - Costo;

        /// <summary>Orden descendente, como la cola: las que más margen dejan arriba,
        /// y las que lo pierden y las sin revisar abajo.</summary>
        public double MargenOrden => Costo > 0 || SinMateriales ? Margen : double.NegativeInfinity;

        /// <summary>
        /// A line with no cost and no mark reads "sin revisar". The percentage is skipped when
        /// Subtotal is 0 to avoid dividing by zero; e.g. Subtotal 1000, Costo 750 gives "$250
        /// (25%)".
        /// </summary>
        public string MargenTxt => Costo != 0 || SinMateriales
            ? "$" + InvComun.N0(Margen) + (L.Subtotal > 0 ? $" ({Math.Round(Margen / L.Subtotal * 100, MidpointRounding.AwayFromZero)}%)" : "")
            : "sin revisar";
        public IBrush MargenColor => Costo != 0 || SinMateriales ? (Margen < 0 ? Paleta.Rojo : Paleta.Verde) : Paleta.Gris;

        /// <summary>Fondo de la fila: ámbar si tiene cambios sin guardar, verde si se guardó.</summary>
        public IBrush Fondo => Sucia ? FondoSucia : Guardada ? FondoGuardada : Brushes.Transparent;

        /// <summary>Flecha que indica si el panel de la fila está abierto.</summary>
        public string Chevron => Abierto ? "▾" : "▸";

        void AlEscribir()
        {
            // While loading, field writes only fill the row; without this guard every initial
            // value would mark it dirty and fire AlEnsuciar.
            if (_cargando) return;
            // Only a positive cost clears the no-materials mark; an empty, zero or unreadable
            // entry counts as 0 and leaves it set.
            if (Pieza > 0 || Flete > 0)
            {
                // The flag is raised around the reset so OnSinMaterialesChanged returns early and
                // Marcar runs once, below, instead of twice.
                _cargando = true;
                SinMateriales = false; // si carga costos, ya no es sin materiales
                _cargando = false;
            }
            Marcar();
        }

        void Marcar()
        {
            Sucia = true;
            Guardada = false;
            // Margen, colour and background are computed, so the view only learns of them through
            // these notifications.
            Pintar();
            // Raised after the state is updated, so the list sees the row already marked dirty.
            AlEnsuciar?.Invoke();
        }

        public void Pintar()
        {
            OnPropertyChanged(nameof(MargenTxt));
            OnPropertyChanged(nameof(MargenColor));
            OnPropertyChanged(nameof(Fondo));
        }

        partial void OnPiezaTxtChanged(string value) => AlEscribir();
        partial void OnFleteTxtChanged(string value) => AlEscribir();
        partial void OnSinMaterialesChanged(bool value)
        {
            if (_cargando) return;
            // Si la marca, lo que hubiera cargado no vale: se limpian los campos.
            if (value) { _cargando = true; PiezaTxt = ""; FleteTxt = ""; _cargando = false; }
            Marcar();
        }
        partial void OnSuciaChanged(bool value) => OnPropertyChanged(nameof(Fondo));
        partial void OnGuardadaChanged(bool value) => OnPropertyChanged(nameof(Fondo));
        partial void OnAbiertoChanged(bool value) => OnPropertyChanged(nameof(Chevron));
    }
}
