using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class EtiquetadorViewModel : ViewModelBase
    {
        // ── Conexión (datasets) ──
        private sealed class Conexion
        {
            public int Tipo { get; set; }
            public string Categoria { get; set; } = "0";
            public string Subcategoria { get; set; } = "0";
            public string Buscar { get; set; } = "";
            public string Ruta { get; set; } = "";
            public bool ConTitulos { get; set; } = true;
            public string Barras { get; set; } = "";
        }

        /// <summary>
        /// Keeps number formatting independent of the user's regional settings.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Allowed steps in ascending order, from a quarter up to eight.
        /// </summary>
        private static readonly double[] Pasos = { .25, .5, .75, 1, 1.25, 1.5, 2, 3, 4, 6, 8 };
        /// <summary>
        /// One shared empty list, so callers must never add to it.
        /// </summary>
        private static readonly List<EtqOpcion> SinContenidos = new();
        /// <summary>
        /// The id "0" stands for "all categories", matching the default of Categoria.
        /// </summary>
        private static readonly EtqOpcion Todas = new("0", "Todas las categorías");
        /// <summary>
        /// Same "0" convention for subcategories, matching the default of Subcategoria.
        /// </summary>
        private static readonly EtqOpcion TodasSub = new("0", "Todas las subcategorías");
    }

    /// <summary>Un modelo del catálogo y su detalle: "tipo 106 × 39 mm, cada
    /// 312 por hoja" o "rollo; cada 63 mm", para decidir de un vistazo si sirve.
    /// Las filas de título de grupo de una grilla lineal: agrupan, no se eligen.</summary>
    public partial class EtqModeloFila : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _elegido;

        public bool EsGrupo { get; init; }
        public bool EsModelo => !EsGrupo;
        /// <summary>
        /// Lets the view hide the detail line for rows that have none, such as group titles.
        /// </summary>
        public bool ConDetalle => Detalle.Length > 0;
        public PrivoRix.Services.ModeloEtiqueta? Modelo { get; init; }

        /// <summary>
        /// Pertenece a la forma que se está eligiendo en ese momento (ancho de
        /// rollo o hoja tamaño carta).
        /// </summary>
        public bool AMedida { get; init; }
        /// <summary>
        /// Any model with a sheet counts as a sheet model; every other one, including a group row
        /// with no model, reads as a roll.
        /// </summary>
        public bool EnHoja => Modelo?.Hoja != null;
        public bool EnRollo => !EnHoja;
        public string Titulo { get; init; } = "";
        public string Detalle { get; init; } = "";
    }

    // ── Consultar producto ──
    /// <summary>Línea de la lista del producto en <b>Consultar producto</b>.
    /// <see cref="Copias"/> son las etiquetas que se mandan de ese código, la
    /// única cosa editable. Una copia en blanco o no numérica cuenta como cero.</summary>
    public partial class EtqFila : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public long Id { get; init; }
        /// <summary>EAN-13 si el código puede serlo, Code 128 si no.</summary>
        public string Simbologia => PrivoRix.Services.EtiquetasService.EsEan13(Codigo)
            ? "EAN-13"
            : "Code 128";
        /// <summary>Lote retenido.</summary>
        public bool Retenido { get; init; }
        /// <summary>
        /// A held lot is shown in red so that it stands out from ordinary lines.
        /// </summary>
        public IBrush DetalleFg => Retenido ? Paleta.Rojo : Paleta.Gris;

        /// <summary>Etiquetas que se emiten de este código (la única columna editable).</summary>
        public int Copias
            => int.TryParse(CopiasTxt.Trim(), out int n) ? Math.Max(0, n) : 0;
        public PrivoRix.Services.EtiquetasService.ProductoEtq? Producto { get; init; }
        public PrivoRix.Services.LotesService.Lote? Lote { get; init; }

        /// <summary>
        /// Raised on every keystroke in the copies cell, whether or not the parsed count changes;
        /// whoever supplies AlCambiar recomputes from Copias.
        /// </summary>
        partial void OnCopiasTxtChanged(
            string value) => AlCambiar?.Invoke();

        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        /// <summary>Producto y precio del código, en gris en lugar de ir en la celda.</summary>
        public string Detalle { get; init; } = "";

        /// <summary>Se avisa cuando cambian las copias de la línea.</summary>
        public System.Action? AlCambiar { get; init; }

        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _copiasTxt = "";
    }

    // ── Consultar pallet ──
    /// <summary>Fila de la grilla de pallets.</summary>
    public class PalletFila
    {
        public PrivoRix.Services.EtiquetasService.Pallet P { get; init; } = null!;

        public string Codigo => P.Codigo;
        public string Fecha => P.Fecha.ToString("dd-MM-yyyy HH:mm");
        public string Destino => P.Destino;
        /// <summary>
        /// Lists only the first three items, then counts the rest: five items give three entries
        /// followed by " y 2 más". With no items the cell is empty.
        /// </summary>
        public string Contenido => string.Join(", ",
                P.Items.Take(3).Select(i => i.Producto + " × " + i.Cantidad.ToString("#,##0.###", InvComun.Cl)))
            + (P.Items.Count > 3 ? $" y {P.Items.Count - 3} más" : "");

        /// <summary>Estado con la fecha de recibido entre paréntesis, p. ej.
        /// "RECIBIDO (04-07 10:15)".</summary>
        public string Estado
        {
            get
            {
                // Starts from the service's status text; at most one date is appended, so the cell
                // never carries two.
                var e = P.EstadoTxt;
                // The dispatch date is shown only while the status is exactly "DESPACHADO"; in any
                // other status a stored dispatch time is ignored.
                if (P.DespachadoEn is { } di && P.Estado == "DESPACHADO")
                {
                    e += $" ({di:dd-MM HH:mm})";
                }
                else if (P.RecibidoEn is { } rc)
                {
                    e += $" ({rc:dd-MM HH:mm})";
                }
                return e;
            }
        }

        /// <summary>Armado azul; despachado ámbar; recibido verde; otro gris.</summary>
        public Avalonia.Media.IBrush EstadoFg => P.Estado switch
        {
            "ARMADO" => Paleta.Azul,
            "DESPACHADO" => Paleta.Ambar,
            "RECIBIDO" => Paleta.Verde,
            _ => Paleta.Gris,
        };
    }

    /// <summary>Línea del detalle del pallet.</summary>
    public class PalletLinea : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public long ProductoId { get; init; }
        public long? LoteId { get; init; }
        public double Cantidad { get; init; }
        public string Texto { get; init; } = "";
    }
}
