using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    // Fila tipada de la tabla de egresos, con los valores numéricos
    // crudos aparte de los formateados — para ordenar bien (el
    // texto "$1.234,56" se ordenaba como texto, no como número).
    /// <summary>
    /// Una fila del registro de egresos — campos tipados, con los
    /// valores numéricos aparte de los formateados, para ordenar
    /// bien (el texto "$1.234,56" se ordenaba como texto, no como
    /// número).
    /// </summary>
    public partial class EgresoRow : ObservableObject
    {
        public long Id { get; init; }
        /// <summary>
        /// Raw total for sorting; Total shows the same value formatted, so both must come from one
        /// figure.
        /// </summary>
        public double TotalNum { get; init; }

        /// <summary>
        /// Total de la factura ya formateado.
        /// </summary>
        public string Total => InvComun.N0(TotalNum);
        public double AdeudadoNum { get; init; }

        /// <summary>
        /// Saldo pendiente ya formateado.
        /// </summary>
        public string Adeudado => InvComun.N0(AdeudadoNum);
        public string Fecha { get; init; } = "";
        /// <summary>
        /// Sort key kept apart from Fecha, since the displayed date text may not sort in date
        /// order.
        /// </summary>
        public string FechaOrden { get; init; } = "";
        public string Folio { get; init; } = "";
        public string Descripcion { get; init; } = "";
        public string Pago { get; init; } = "";

        /// <summary>
        /// Estado del visado; "PENDIENTE" mientras falta visarlo.
        /// </summary>
        public string Visado { get; init; } = "";
        public string TipoGasto { get; init; } = "";

        /// <summary>
        /// Folio ya como número, para casos donde se quiera ordenar
        /// natural ("14" > "9" en numérico, no en alfabético).
        /// </summary>
        public double FolioNum => double.TryParse(
            Folio.Replace(".", "").Replace(",", "."),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : 0;
        [ObservableProperty]
        private bool _marcada;
        /// <summary>
        /// Set by the owner after the row is built; left null, ticking still changes Marcada but
        /// notifies no one.
        /// </summary>
        public Action? AlMarcar { get; set; }
        /// <summary>
        /// Exact, case-sensitive match: "Pendiente" or a value with spaces does not count as
        /// pending.
        /// </summary>
        public bool PorVisar => Visado == "PENDIENTE";

        /// <summary>
        /// Solo se puede visar un gasto pendiente y solo si el escáner
        /// de facturas está disponible.
        /// </summary>
        public bool PuedeVisar => PorVisar && EscanerFacturas.PuedeVisar();

        /// <summary>
        /// Runs on every change of Marcada, whether set from the grid or in code, so the owner's
        /// callback sees each tick and untick; it does not run when the new value equals the old
        /// one.
        /// </summary>
        partial void OnMarcadaChanged(bool value)
        {
            AlMarcar?.Invoke();
        }
    }

    // Fila tipada para el historial de abonos de un egreso a crédito.
    /// <summary>
    /// Una fila del historial de abonos de un egreso a crédito.
    /// </summary>
    public partial class AbonoEgresoRow : ObservableObject
    {
        public long Id { get; init; }
        public double AdeudadoNum { get; init; }
        public string Adeudado => InvComun.N0(AdeudadoNum);
        /// <summary>
        /// Kept as editable text and observable so the grid can type a payment in; it is not parsed
        /// here.
        /// </summary>
        [ObservableProperty]
        private string _abono = "";
        public string Folio { get; init; } = "";
    }
}
