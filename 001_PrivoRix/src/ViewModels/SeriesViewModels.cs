/*
 * Wraps series-service records (serial numbers, their history events and products that carry
 * serials) in read-only rows that format text and a colour for display. Each row holds one record
 * set at init and rebuilds its strings on every read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using PrivoRix.Views;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    // ---- Lista de números de serie ----
    public sealed class SerieRow
    {
        public SeriesService.Serie S { get; init; } = null!;
        public string Numero => S.Numero;
        public string Producto => S.Producto;
        /// <summary>
        /// Client and order number are added only when present, each after a " · " separator; state
        /// and fabrication date always appear.
        /// </summary>
        public string Detalle =>
            S.EstadoTexto + (S.Cliente.Length > 0 ? " · " + S.Cliente : "")
            + (S.OrdenNumero is { } o ? $" · orden N° {o}" : "") + $" · fabricada {S.Fabricada:dd-MM-yyyy}";
        public string Garantia => S.GarantiaMeses <= 0 ? "Sin garantía"
            : $"{(S.EnGarantia(null) ? "En garantía hasta" : "Garantía vencida el")} {S.GarantiaHasta:dd-MM-yyyy}";
        /// <summary>
        /// Green when EnGarantia(null) is true, grey otherwise, without the months check that
        /// Garantia applies.
        /// </summary>
        public Avalonia.Media.IBrush ColorGarantia => S.EnGarantia(null) ? Paleta.Verde : Paleta.Gris;
    }

    // ---- Eventos de la historia de una serie ----
    public sealed class EventoSerieRow
    {
        public SeriesService.Evento E { get; init; } = null!;
        public string Titulo => $"{E.Fecha:dd-MM-yyyy} · {E.Tipo}";
        public string Detalle => E.Detalle + (E.Usuario.Length > 0 ? " · " + E.Usuario : "");
    }

    // ---- Productos con números de serie ----
    public sealed class ConSerieRow
    {
        public SeriesService.ConSerie C { get; init; } = null!;
        public string Producto => C.Producto;
        /// <summary>
        /// For example, 12 months gives "garantía 12 meses"; zero or fewer gives "garantía sin
        /// garantía".
        /// </summary>
        public string Detalle => $"Prefijo {C.Prefijo} · garantía {(C.GarantiaMeses > 0 ? C.GarantiaMeses + " meses" : "sin garantía")}";
    }
}
