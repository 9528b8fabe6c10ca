using Avalonia.Collections;
using Avalonia.Data;
using Avalonia.Platform.Storage;
using PrivoRix.Services;
using Avalonia.Controls.Shapes;
using Avalonia.Media.Immutable;
using System.Linq;

namespace PrivoRix.ViewModels
{
    /// <summary>Una fila del listado agrupado por categoría, con su monto, su
    /// porcentaje y su color.</summary>
    public record ResumenCategoriaRow(string Nombre, string Monto, string Pct,
        Avalonia.Media.IBrush Color);

    /// <summary>Una fila del libro de control de costos, para su DataGrid.</summary>
    public class PartidaCalidadRow
    {
        /// <summary>La partida tal como la devuelve CostoCalidadService.</summary>
        public required PrivoRix.Services.CostoCalidadService.Partida P { get; init; }
        /// <summary>
        /// Fixed day-month-year pattern, independent of the current culture.
        /// </summary>
        public string Fecha => P.Fecha.ToString("dd-MM-yyyy");
        public string Categoria =>
            PrivoRix.Services.CostoCalidadService.NombreCategoria(P.Categoria);
        /// <summary>
        /// First throws if P.Categoria has no entry in Categorias, and Color.Parse throws on an
        /// unreadable colour string; a new brush is built on every read.
        /// </summary>
        public Avalonia.Media.IBrush CategoriaFg => new ImmutableSolidColorBrush(
            Avalonia.Media.Color.Parse(CostoCalidadService.Categorias
                .First(c => c.Codigo == P.Categoria).Color));
        public string Concepto => P.Concepto;
        public string Detalle => P.Detalle;
        public string Origen => P.Origen;
        /// <summary>
        /// Formatting of the amount is left to EtiquetasService.Plata.
        /// </summary>
        public string Monto => EtiquetasService.Plata(P.Monto);
        /// <summary>Si la partida fue anotada a mano (tiene ManualId).</summary>
        public bool EsAnotado => P.ManualId.HasValue;
    }
}
