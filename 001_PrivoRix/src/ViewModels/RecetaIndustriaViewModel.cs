using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// Una versión de la receta para la grilla del historial.
    /// </summary>
    public class VersionRecetaRow
    {
        /// <summary>
        /// Titulo and Linea read V, so it must be set when the row is created.
        /// </summary>
        public RecetaIndustriaService.VersionReceta V { get; init; } = null!;
        public bool EsActual { get; init; }

        public string Titulo => $"Versión {V.Numero}" + (EsActual ? " (actual)" : "");

        /// <summary>Fecha, quién, motivo y uso en órdenes, en una sola línea.</summary>
        public string Linea
        {
            get
            {
                // An empty user or reason is left out so the line has no dangling separator.
                // Usuario and Motivo must not be null.
                var txt = $"{V.Fecha:dd-MM-yyyy HH:mm}"
                    + (V.Usuario.Length > 0 ? " · " + V.Usuario : "")
                    + (V.Motivo.Length > 0 ? " · " + V.Motivo : "");
                // A version never used in orders shows no usage at all, and one order reads in the
                // singular.
                if (V.Ordenes > 0)
                    txt += $" · usada en {V.Ordenes} {(V.Ordenes == 1 ? "orden" : "órdenes")}";
                return txt;
            }
        }

        /// <summary>Los cambios de esta versión, uno por línea.</summary>
        public IReadOnlyList<string> Cambios { get; init; } = Array.Empty<string>();

        /// <summary>
        /// With no changes this gives an empty string, not a lone bullet.
        /// </summary>
        public string CambiosTxt => string.Join("\n", Cambios.Select(c => "• " + c));

        /// <summary>La actual no se toca; las demás se pueden volver a.</summary>
        public bool PuedeVolver => !EsActual;
    }

    /// <summary>
    /// Una línea del árbol de una receta: insumo, cantidad, costo
    /// y de dónde sale. Va indentada según su nivel.
    /// </summary>
    public class NodoArbolRow
    {
        /// <summary>
        /// Every property reads N, so it must be set when the row is created.
        /// </summary>
        public NodoReceta N { get; init; } = null!;

        /// <summary>
        /// Indentado: 22 por cada nivel del árbol.
        /// </summary>
        public Thickness Sangria => new Thickness(N.Nivel * 22, 0, 0, 0);

        public string Nombre => N.Nombre;

        /// <summary>
        /// Shows up to four decimals and drops trailing zeros. Grouping and decimal separators
        /// follow InvComun.Cl, not the machine's culture. An empty unit adds no trailing space.
        /// </summary>
        public string CantidadTxt
            => N.Cantidad.ToString("#,##0.####", InvComun.Cl)
               + (N.Unidad.Length > 0 ? " " + N.Unidad : "");

        public string CostoTxt => "$" + InvComun.N0(N.Costo);

        /// <summary>De dónde sale: receta que se fabrica, semielaborado del stock o materia prima.</summary>
        public string Tipo => N.TieneReceta
            ? (N.SeFabrica ? "se fabrica con su receta" : "semielaborado del stock")
            : "materia prima";

        /// <summary>
        /// The colors follow the same branches as Tipo: made with its recipe, stock semi-finished,
        /// or raw material.
        /// </summary>
        public IBrush TipoFg => N.TieneReceta
            ? (N.SeFabrica ? Paleta.Azul : Paleta.Ambar) : Paleta.Gris;

        public Avalonia.Media.FontWeight Peso => N.TieneReceta
            ? Avalonia.Media.FontWeight.SemiBold : Avalonia.Media.FontWeight.Normal;
    }

    /// <summary>
    /// Una línea de la receta que se va armando en pantalla: el
    /// insumo, cuánto se pone y a qué costo.
    /// </summary>
    public partial class LineaRecetaRow : ObservableObject
    {
        public long InsumoId { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public string Unidad { get; init; } = "";

        /// <summary>
        /// Unidades entre las que se puede elegir la de la receta.
        /// </summary>
        public List<string> UnidadesPosibles { get; init; } = new();

        /// <summary>Cuánto se pone del insumo. Como va escrito.</summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CostoLineaTxt))]
        private string _cantidadTxt = "1";

        /// <summary>En qué unidad se cargó ese cuánto.</summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CostoLineaTxt))]
        private string _unidadReceta = "";

        /// <summary>
        /// El costo por la unidad del insumo, como va escrito.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(CostoLineaTxt))]
        private string _costoTxt = "0";

        public double Cantidad
        {
            get
            {
                double v;
                // An unreadable, zero or negative quantity counts as 0, so the line then costs
                // nothing instead of failing.
                return InvComun.LeerNumero(CantidadTxt, out v) && v > 0 ? v : 0;
            }
        }

        public double CostoUnit
        {
            get
            {
                double v;
                // A cost of zero is accepted; only an unreadable or negative cost falls back to 0.
                return InvComun.LeerNumero(CostoTxt, out v) && v >= 0 ? v : 0;
            }
        }

        /// <summary>El costo tal como estaba en el catálogo.</summary>
        public double CostoOriginal { get; init; }

        /// <summary>Si el costo cambió respecto del catálogo.</summary>
        public bool CostoEditado => Math.Abs(CostoUnit - CostoOriginal) > 0.0049;

        /// <summary>Conversión de la unidad de la receta a la del insumo.</summary>
        public double Factor
            => UnidadesReceta.Factor(UnidadReceta, Unidad);

        /// <summary>Lo que cuesta la línea: cantidad en la unidad de la receta × su factor × costo.</summary>
        public double CostoLinea => Cantidad * Factor * CostoUnit;

        /// <summary>
        /// The line cost is quantity × factor × unit cost. For example, 500 in a unit whose factor
        /// to the ingredient's unit is 0.001, at 2000 per unit, gives 500 × 0.001 × 2000 = 1000.
        /// Any edit to quantity, unit or cost refreshes this text through the change notifications.
        /// </summary>
        public string CostoLineaTxt => "$" + InvComun.N0(CostoLinea);

        /// <summary>Lo que se muestra de código: lo del insumo, o su id.</summary>
        public string CodigoVisible => Codigo.Length > 0 ? Codigo : InsumoId.ToString();

        /// <summary>El "por" con la unidad, para los rótulos de la grilla.</summary>
        public string CostoEtiqueta => Unidad.Length > 0 ? "por " + Unidad : "";

        /// <summary>
        /// Los componentes que son semielaborados no dejan editar el costo.
        /// </summary>
        public bool EsSemielaborado { get; init; }

        /// <summary>
        /// A semi-finished line keeps its catalog cost, so CostoEditado stays false unless the text
        /// is changed some other way.
        /// </summary>
        public bool CostoEditable => !EsSemielaborado;

        public string NombreVisible => EsSemielaborado
            ? Nombre + "  · semielaborado" : Nombre;

        /// <summary>Si la línea se fabrica: casilla para marcarla o desmarcarla.</summary>
        [ObservableProperty] private bool _fabricar;
    }
}
