using System;
using System.Collections.Generic;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace PrivoRix.Services
{
    /// <summary>
    /// Editor de etiquetas de precio (2026): plantilla libre con piezas primitivas
    /// (Texto, Imagen, Código de barras, Rectángulo, Línea, Elipse) que arrastras y ajustas
    /// como en Canva. Reemplaza al etiquetador del 2018 (.els), del que sólo se reconoce/borra
    /// ese formato (EsPlantillaVieja) y no se ejecuta.
    ///
    /// Las plantillas del 2026 son carpetas [AppData]\Gescom\etiquetas\&lt;id>\ con un etiqueta.json
    /// ({ancho, alto, piezas[]}), pensadas para compartir como "temas" (.geti = zip de la carpeta).
    ///
    /// Variables que sustituyen los datos del producto (ver DeProducto):
    ///   {{codigo}} {{nombre}} {{precio}} {{lp:N}} {{oferta}} {{unidad}}
    /// Supersampling: el puente de vista dibuja a resolución × ResWmf (se auto-reduce por
    /// presupuesto de memoria), como antes.
    /// </summary>
    public static partial class Etiquetador
    {
        public sealed record Item(string Codigo, string Nombre, double Precio, double Oferta, string Unidad)
        {
            /// <summary>Datos del producto para sustituir las variables de la plantilla.</summary>
            public Dictionary<string, string> Datos() => DeProducto(new EtiquetasService.ProductoEtq(0, Codigo, Nombre, Precio, Oferta, Unidad));
        }

        public sealed record Eliminada(long Id, string Nombre, string Carpeta, double Ancho, double Alto, string Cuando);

        /// <summary>Etiqueta de BasedeDatos/BD_Etiquetas (.els 2018): ancho|alto|piezas.</summary>
        private sealed record ArchivoEtiqueta(int GescomEtiqueta, string Nombre, double AnchoMm, double AltoMm,
                string Piezas, Etiquetador.DatosEtiqueta Datos = null, string Formato = null);

        /// <summary>
        /// Datos del USUARIO/PV de la version 2018 para etiquetas *.gescom: la tabla Etiquetas
        /// (1 unica fila: tipo, busqueda, categoria, subcategoria, titulos y barras) y la lista
        /// de productos boleteados (PP_Nombre, PP_Cate, PP_Sub, PP_Precio, PP_Oferta, PP_Cod_Barras).
        /// </summary>
        public sealed class DatosEtiqueta
        {
            /// <summary>1 = "Etiquetas de la busqueda" (ruta+archivo.blt), 2 = "Etiquetas del PV" (filas).</summary>
            public int Tipo { get; set; }

            /// <summary>
            /// "0" is the default for category and subcategory, matching the string values that the
            /// 2018 table stores.
            /// </summary>
            public string Categoria { get; set; } = "0";
            public string Subcategoria { get; set; } = "0";
            public string Buscar { get; set; } = "";
            public string Ruta { get; set; } = "";
            public string Archivo { get; set; } = "";
            public bool ConTitulos { get; set; } = true;
            public string Barras { get; set; } = "";

            /// <summary>PV via fallback: filas PP_Nombre|PP_Cate|PP_Sub|PP_Precio|PP_Oferta|PP_Cod_Barras.</summary>
            public List<List<string>> Filas { get; set; }
        }

        // ---------------- JSON de plantilla ----------------

        /// <summary>Pieza tal como se guarda en etiqueta.json.</summary>
        private sealed partial record PiezaJson
        {
            public string Formato { get; init; } = Formato;
            public int? Decimales { get; init; } = Decimales;
        }

        // ---------------- Vista previa ----------------

        /// <summary>Hoja con el aspecto del papel (fondo blanco con sombra), reutilizable en Imp 1.</summary>
        private sealed class Hoja : Control
        {
            private readonly Plantilla _p;
            private readonly IReadOnlyDictionary<string, string> _d;
            private readonly double _ppp; // px del dibujo por mm (supersampling = ResWmf)

            /// <summary>
            /// The template and data are stored as given, with no copy made. Changes made to them
            /// later show up on the next Render. If p is null, the constructor throws.
            /// </summary>
            public Hoja(Plantilla p, IReadOnlyDictionary<string, string> d, double ppp)
            {
                _p = p; _d = d; _ppp = ppp;
                // The sheet size is rounded up to whole drawing pixels, then converted back to
                // 96-dpi device units. With Ancho 50 mm and ppp 300, 50/25.4*300 is about 590.55,
                // rounded up to 591 px, which gives 591/300*96, about 189.12 units. The sheet
                // always covers every drawn pixel.
                Width  = Math.Ceiling(p.Ancho / 25.4 * ppp) / ppp * 96.0;
                Height = Math.Ceiling(p.Alto / 25.4 * ppp) / ppp * 96.0;
            }

            public override void Render(DrawingContext dc)
            {
                // The white fill extends one unit past the top-left edge and two units past the
                // bottom-right edge, so no uncovered border shows at the sheet's edges.
                dc.FillRectangle(Brushes.White, new Rect(-1, -1, Width + 3, Height + 3));
                // 96/25.4 converts millimetres to device units at about 3.78 per mm. The drawing
                // is for a printed sheet, so pantalla is false. _ppp is passed separately to set
                // the supersampling resolution.
                Dibujar(dc, _p, _d, 96.0 / 25.4, pantalla: false, _ppp);
            }
        }
    }
}
