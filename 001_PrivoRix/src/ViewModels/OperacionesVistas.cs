using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>Una requisición (la cabecera) en la grilla del baúl.</summary>
    public class RequisicionRow
    {
        public required TerrenoService.Requisicion Q { get; init; }
        public bool PuedeEditar { get; init; } // es de esta estación y sigue SOLICITADA

        public long Numero => Q.Numero;
        public string NumeroTxt => "N° " + Q.Numero;
        public DateTime Fecha => Q.Fecha;
        public string FechaTxt => Q.Fecha.ToString("dd-MM-yyyy");
        // Sin fecha requerida, al final de la lista.
        public DateTime Requerida => Q.Requerida ?? DateTime.MaxValue;
        public string RequeridaTxt => Q.Requerida is { } r ? r.ToString("dd-MM-yyyy") : "—";
        // "Despensa" en las que no traen obra.
        public string Obra => Q.Obra.Length > 0 ? Q.Obra : "Despensa";
        public string Solicitante => Q.Solicitante;
        public int Lineas => Q.Lineas.Count;
        /// <summary>
        /// Empty suppliers are skipped and repeats are merged ignoring case, so "Acme" and "ACME"
        /// show once.
        /// </summary>
        public string Proveedores => string.Join(" · ", Q.Lineas.Select(l => l.Proveedor).Where(x => x.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase));
        public string Materiales =>
            string.Join(" · ", Q.Lineas.Take(3).Select(l => TerrenoComun.Cant(l.Cantidad) + " " + l.Descripcion))
            + (Q.Lineas.Count > 3 ? $" · y {Q.Lineas.Count - 3} más" : "");
        // Cuántos materiales faltan en bodega para esta requisición.
        public string FaltaTxt => Q.Abierta
            ? (Q.ConFalta == 0 ? "Alcanza todo" : Q.ConFalta == 1 ? "Falta 1 material" : $"Faltan {Q.ConFalta} materiales")
            : "—";
        public IBrush FaltaFg => Q.Abierta ? (Q.ConFalta == 0 ? Paleta.Verde : Paleta.Rojo) : Paleta.Gris;
        /// <summary>
        /// A rejection with a reason replaces the observation; without a reason the regular
        /// observation stays.
        /// </summary>
        public string Observacion => Q.Estado == "RECHAZADA" && Q.Motivo.Length > 0 ? "Rechazada: " + Q.Motivo : Q.Observacion;
        public string Ordenes => Q.Ordenes.Length > 0 ? Q.Ordenes : "—";
        public string Estado => Q.NombreEstado.ToUpperInvariant();
        public IBrush EstadoFg => Q.Estado switch
        {
            "ENTREGADA" or "APROBADA" => Paleta.Verde,
            "ANULADA" => Paleta.Gris,
            "RECHAZADA" => Paleta.Rojo,
            "SOLICITADA" => Paleta.Azul,
            _ => Paleta.Ambar,
        };
        public IBrush EstadoBg => Q.Estado switch
        {
            "ENTREGADA" or "APROBADA" => Paleta.FondoVerde,
            "ANULADA" => Paleta.FondoGris,
            "RECHAZADA" => Paleta.FondoRojo,
            "SOLICITADA" => Paleta.FondoAzul,
            _ => Paleta.FondoAmbar,
        };
        // La línea del tiempo en una línea: último paso y quién.
        public string UltimoPaso
        {
            get
            {
                var ult = Q.Pasos.LastOrDefault();
                // Trims trailing separators so a step with no person does not end in " · ".
                return ult == null ? "" : $"{ult.Momento:dd-MM HH:mm} · {ult.Quien}".TrimEnd(' ', '·');
            }
        }
        /// <summary>
        /// A requested requisition with nothing short goes straight to delivery from the warehouse;
        /// with a shortage it needs a list first.
        /// </summary>
        public string LeToca => Q.Estado switch
        {
            "SOLICITADA" when Q.ConFalta == 0 => "Despensa: entregar de bodega",
            "SOLICITADA" => "Despensa: generar listado (falta stock)",
            "EN_OPERACIONES" => "Gerente operativo",
            "EN_GERENCIA" => "Gerente general",
            "APROBADA" => "Bodega: entregar",
            _ => "—",
        };
        public bool PuedeOperaciones { get; init; } // ahora manda el Gerente operativo
        public bool PuedeGerencia { get; init; }

        // Las acciones que puede hacer el usuario con esta requisición, según la etapa.
        public bool PuedeListado => PuedeEditar && Q.Estado == "SOLICITADA";
        // Para el despacho directo la bodega entrega de una: el listado no es requisito.
        public bool PuedeEntregarBodega =>
            PuedeEditar && Q.Estado == "SOLICITADA" && Q.ConFalta == 0
            && Q.Lineas.Any(l => l.ProductoId is > 0);
        /// <summary>
        /// Approval rights depend on the stage: the operations flag only counts in EN_OPERACIONES
        /// and the management flag only in EN_GERENCIA.
        /// </summary>
        public bool PuedeAprobar => Q.Estado switch
        {
            "EN_OPERACIONES" => PuedeOperaciones,
            "EN_GERENCIA" => PuedeGerencia,
            _ => false,
        };
        // El mismo poder que aprobar: rechazar es aprobar con No.
        public bool PuedeRechazar => PuedeAprobar;
        // Cuántos ítems no fueron aprobados.
        public string RechazadosTxt
        {
            get
            {
                int n = Q.Lineas.Count(l => l.Rechazado);
                return n > 0 ? $"{n} no aprobado{(n == 1 ? "" : "s")}" : "";
            }
        }
        public bool PuedeEntregar => PuedeEditar && Q.Estado == "APROBADA";
        // Anular solo mientras está solicitada o en operaciones.
        public bool PuedeAnular => PuedeEditar && Q.Estado is "SOLICITADA" or "EN_OPERACIONES";
    }

    /// <summary>Resumen del tablero por tipo/etapa.</summary>
    public class EtapaResumenRow
    {
        public string Grupo { get; init; } = "";
        public string Etapa { get; init; } = "";
        public bool EsRevision { get; init; }
        // Lo que dice la tabla: "Trabajo" / "Revisión".
        public string Tipo => EsRevision ? "Revisión" : "Trabajo";
        public string Piezas { get; init; } = "";
        public string Lista { get; init; } = "";
        public int Ordenes { get; init; }
        public int Atrasadas { get; init; }
        public string AtrasadasTxt => Atrasadas == 0 ? "—" : Atrasadas.ToString();
        public IBrush AtrasadasFg => Atrasadas > 0 ? Paleta.Rojo : Paleta.Gris;
        public string MasAntigua { get; init; } = "";
        public IBrush GrupoFg => Grupo switch
        {
            "Análisis" => Paleta.Azul,
            "Fabricación" => Paleta.Ambar,
            "Pintura" => Paleta.Verde,
            _ => Paleta.Gris,
        };
    }

    /// <summary>Un paso en la línea del tiempo de la orden.</summary>
    public class PasoFicha
    {
        public int Numero { get; init; }
        public string Nombre { get; init; } = "";
        public string Estado { get; init; } = "PENDIENTE";
        public bool EsRevision { get; init; }
        public IBrush Fondo => Estado == "HECHO" ? Paleta.FondoVerde
            : Estado == "ACTUAL" ? new SolidColorBrush(Color.Parse("#0067C0")) : Paleta.FondoGris;
        public IBrush Tinta => Estado == "HECHO" ? Paleta.Verde : Estado == "ACTUAL" ? Brushes.White : Paleta.Gris;
        /// <summary>
        /// A finished step shows a check instead of its number.
        /// </summary>
        public string Marca => Estado == "HECHO" ? "✓" : Numero.ToString();
        public FontWeight Peso => Estado == "ACTUAL" ? FontWeight.Bold : FontWeight.Normal;
        public string Rotulo => EsRevision ? Nombre + " (revisión)" : Nombre;
    }

    /// <summary>Un trabajador en el diálogo de "Asentar horas" de la programa.</summary>
    public partial class PersonaHorasRow : ObservableObject
    {
        public long TrabajadorId { get; init; }
        public string Nombre { get; init; } = "";
        [ObservableProperty] private bool _elegido;
        [ObservableProperty] private string _horasTxt = "";
        public List<ComboItemTexto> Etapas { get; init; } = new();
        /// <summary>
        /// Starts as null despite the type, so it must be set before the binding reads it.
        /// </summary>
        [ObservableProperty] private ComboItemTexto _etapa = null!;
        [ObservableProperty] private string _cantidadTxt = "";
    }

    /// <summary>Un registro de revisión de taller en la grilla.</summary>
    public class RevisionTallerRow
    {
        public required TerrenoService.RevisionTaller R { get; init; }

        public DateTime Momento => R.Momento;
        public string MomentoTxt => R.Momento.ToString("dd-MM-yyyy HH:mm");
        public string Orden => $"OM N° {R.Numero} · {R.Orden}";
        public string Obra => R.Obra;
        public string Etapa => TerrenoService.NombreEtapaTaller(R.Etapa);
        public string Estado => R.Aprobada ? "APROBADA" : "CON OBSERVACIONES";
        public IBrush EstadoFg => R.Aprobada ? Paleta.Verde : Paleta.Rojo;
        public IBrush EstadoBg => R.Aprobada ? Paleta.FondoVerde : Paleta.FondoRojo;
        public string Observacion => R.Observacion;
        public string Revisor => R.Revisor;
        public string FotosTxt => R.Fotos == 0 ? "—" : R.Fotos == 1 ? "1 foto" : $"{R.Fotos} fotos";
        public bool ConFotos => R.Fotos > 0;
        // Miniaturas de las fotos.
        public List<Bitmap> Miniaturas { get; init; } = new();
    }

    /// <summary>Un registro de adjunto de taller en la grilla: nombre + datos.</summary>
    public class AdjuntoTallerRow
    {
        public required TerrenoService.AdjuntoTaller A { get; init; }
        public string Nombre => A.Nombre;
        // Tamaño, fecha y quién, más dónde quedó el archivo (en el servidor /
        // solo en este equipo / quedó en otro equipo).
        public string Detalle =>
            $"{A.Tamano / 1024.0:#,##0} KB · {A.Momento:dd-MM-yyyy}"
            + (A.Quien.Length > 0 ? " · " + A.Quien : "")
            + (A.EnLaNube ? "" : A.Existe ? " · solo en este equipo" : " · quedó en otro equipo");
    }

    /// <summary>Una serie de datos del gráfico.</summary>
    public class SerieGrafico
    {
        public string Nombre { get; init; } = "";
        public string Color { get; init; } = "#0078D4";
        /// <summary>Si se da, cada punto tiene su propio color (la torta).</summary>
        public List<string> Colores { get; init; } = new();
        public List<double> Valores { get; init; } = new();
        /// <summary>
        /// Points past the end of Colores fall back to the series color, so a shorter list only
        /// colors the first points.
        /// </summary>
        public string ColorDe(int i) => i < Colores.Count ? Colores[i] : Color;
        public bool Punteada { get; init; }
        /// <summary>Una serie de LÍNEAS dentro de un gráfico de barras.</summary>
        public bool ComoLinea { get; init; }
        public double RadioPunto { get; init; } = -1; // radio de los puntos que marcan cada dato
        public double[]? Guiones { get; init; }  // el patrón de la línea (Chart.js borderDash)
        public string? ColorBorde { get; init; } // el borde de las barras
    }

    /// <summary>Un gráfico.</summary>
    public class Grafico
    {
        public TipoGrafico Tipo { get; init; } = TipoGrafico.Barras;
        public string Titulo { get; init; } = "";
        public List<string> Etiquetas { get; init; } = new();
        public List<SerieGrafico> Series { get; init; } = new();
        public bool EsMoneda { get; init; } = true;
        public string Subtitulo { get; init; } = "";
        /// <summary>Lo que se agrega a cada valor.</summary>
        public string Sufijo { get; init; } = "";
        public string RotuloReferencia { get; init; } = "";
        public double? LineaReferencia { get; init; }
        public double PctMinimoRotulo { get; init; } = -1;
        public int DecimalesCortos { get; init; }
        /// <summary>
        /// Treats a chart as empty when every value is within 0.0001 of zero, so a chart of only
        /// zeros or tiny rounding noise counts as having no data.
        /// </summary>
        public bool HayDatos => Series.Any(s => s.Valores.Any(v => Math.Abs(v) > 0.0001));
        public bool SinLeyenda { get; init; }
        public bool SinValoresEnBarras { get; init; }
        /// <summary>Mostrar u ocultar la leyenda de una vez (el usuario la prende/apaga).</summary>
        public bool? Leyenda { get; init; }
        /// <summary>
        /// An explicit Leyenda from the user wins; otherwise the legend shows for several series or
        /// any pie or donut chart, unless SinLeyenda turns it off.
        /// </summary>
        public bool ConLeyenda => Leyenda ?? (!SinLeyenda &&
            (Series.Count > 1 || Tipo is TipoGrafico.Torta or TipoGrafico.Donut));
        public bool LeyendaAbajo { get; init; }
        public bool SinRotulosTorta { get; init; }
        public LadoLeyenda LadoLeyenda { get; init; }
        public int PctDecimales { get; init; }
        public string? ColorRotuloPct { get; init; }
        public bool SinTotalAlCentro { get; init; }
        public bool TooltipSinPct { get; init; }
        public int LeyendaCorte { get; init; }

        /// <summary>El formato que le da a cada valor.</summary>
        private static readonly System.Globalization.CultureInfo Clp =
            System.Globalization.CultureInfo.GetCultureInfo("es-CL");
        /// <summary>
        /// Currency is rounded to whole pesos with es-CL grouping, e.g. 1234567.4 becomes
        /// "$1.234.567"; other values show no decimals when they are whole within 0.001 and two
        /// decimals otherwise, then the suffix.
        /// </summary>
        public string Formatear(double v) => EsMoneda
            ? "$" + Math.Round(v).ToString("N0", Clp)
            : (Math.Abs(v % 1) < 0.001 ? v.ToString("N0", Clp) : v.ToString("N2", Clp)) + Sufijo;

        /// <summary>
        /// Short axis label: from 1000 up it divides and keeps one decimal, e.g. 1 250 000 becomes
        /// "1,3M" and 2 500 000 000 becomes "2,5MM" with es-CL commas; below 1000 it rounds to
        /// whole numbers unless the chart is not currency and DecimalesCortos is above zero.
        /// </summary>
        public string Corto(double v)
        {
            var a = Math.Abs(v);
            string n = a >= 1e9 ? (v / 1e9).ToString("0.#", Clp) + "MM"
                     : a >= 1e6 ? (v / 1e6).ToString("0.#", Clp) + "M"
                     : a >= 1000 ? (v / 1000.0).ToString("0.#", Clp) + "k"
                     : !EsMoneda && DecimalesCortos > 0 ? Math.Round(v, DecimalesCortos).ToString("0." + new string('#', DecimalesCortos), Clp)
                     : Math.Round(v).ToString("0", Clp);
            return EsMoneda ? "$" + n : n + Sufijo;
        }

        /// <summary>El recuadro que sale al pasar por un dato.</summary>
        public string Tooltip(int serie, int punto)
        {
            // A point index past the labels or the values of the series gives an empty label or a
            // zero value instead of throwing.
            var etiqueta = punto < Etiquetas.Count ? Etiquetas[punto] : "";
            var s = Series[serie];
            var v = punto < s.Valores.Count ? s.Valores[punto] : 0;
            // A NaN value still draws, but it is shown as zero here so the formatting and the
            // percentage never carry NaN.
            if (double.IsNaN(v)) v = 0; // se ve, pero el tooltip no calcula nada con un dato que no es dato
            // The series name is prefixed only when there is more than one series and the name is
            // not empty.
            var quien = s.Nombre.Length > 0 && Series.Count > 1 ? s.Nombre + ": " : "";
            if (Tipo is TipoGrafico.Torta or TipoGrafico.Donut)
            {
                if (TooltipSinPct) return etiqueta + ": " + Formatear(v);
                // The percentage is over the sum of this one series; when that sum is zero or
                // negative it shows 0% to avoid dividing by zero.
                var total = s.Valores.Sum();
                var pct = total > 0 ? v / total * 100 : 0;
                return $"{etiqueta}: {Formatear(v)}  ({pct.ToString("0.#", Clp)}%)";
            }
            return etiqueta + " · " + quien + Formatear(v);
        }

        // Los colores se repiten en ciclo (también con índices negativos).
        public static string ColorCiclico(int i) => Colores[(i % Colores.Length + Colores.Length) % Colores.Length];
        public static List<string> Ciclicos(int n) => Enumerable.Range(0, n).Select(ColorCiclico).ToList();

        // Helpers para armar cada gráfico en una línea
        public static Grafico Simple(TipoGrafico tipo, string titulo, IEnumerable<string> etiquetas,
            IEnumerable<double> valores, string color, bool moneda = true, string subtitulo = "",
            List<string>? coloresPorPunto = null)
            => new()
            {
                Tipo = tipo, Titulo = titulo, Subtitulo = subtitulo, EsMoneda = moneda,
                Etiquetas = etiquetas.ToList(),
                Series = { new SerieGrafico { Color = color, Valores = valores.ToList(),
                                              Colores = coloresPorPunto ?? new List<string>() } },
            };
        public static readonly string[] Colores = { "#0078D4", "#107C10", "#B25E00", "#D13438", "#8B6FD6", "#35A3A8", "#D9607F", "#6B8E23", "#C77700", "#5B6B7B" };
        // Los colores de Chart.js.
        public static readonly string[] ColoresChartJs = { "#36A2EB", "#FF6384", "#FF9F40", "#FFCD56", "#4BC0C0", "#9966FF", "#C9CBCF" };
        /// <summary>
        /// Unlike ColorCiclico this uses a plain modulo, so it expects n to count up from zero.
        /// </summary>
        public static List<string> CiclicosChartJs(int n) => Enumerable.Range(0, n).Select(i => ColoresChartJs[i % ColoresChartJs.Length]).ToList();
        public static Grafico Doble(TipoGrafico tipo, string titulo, IEnumerable<string> etiquetas,
            string nombre1, IEnumerable<double> valores1, string color1,
            string nombre2, IEnumerable<double> valores2, string color2,
            bool moneda = true, string subtitulo = "")
            => new()
            {
                Tipo = tipo, Titulo = titulo, Subtitulo = subtitulo, EsMoneda = moneda,
                Etiquetas = etiquetas.ToList(),
                Series =
                {
                    new SerieGrafico { Nombre = nombre1, Color = color1, Valores = valores1.ToList() },
                    new SerieGrafico { Nombre = nombre2, Color = color2, Valores = valores2.ToList() },
                },
            };

        public static Grafico Composicion(TipoGrafico tipo, string titulo, IEnumerable<string> etiquetas,
            IEnumerable<double> valores, bool moneda = true, string subtitulo = "",
            List<string>? colores = null)
        {
            var lista = etiquetas.ToList();
            return new()
            {
                Tipo = tipo, Titulo = titulo, Subtitulo = subtitulo, EsMoneda = moneda,
                Etiquetas = lista,
                Series = { new SerieGrafico { Valores = valores.ToList(),
                                              Colores = colores ?? Ciclicos(lista.Count) } },
            };
        }
    }
    /// <summary>Una fila de la matriz polivalencia del taller: una etapa y quién la sabe.</summary>
    public partial class EtapaMatrizRow : ObservableObject
    {
        public long Id { get; init; }
        public string Nombre { get; init; } = "";
        public IBrush Pincel { get; init; } = Paleta.Gris;   // el color del grupo de la etapa
        [ObservableProperty] private bool _exige;
        public int Saben { get; init; }
        /// <summary>
        /// One person knowing a stage is flagged as a risk and painted amber; nobody is red.
        /// </summary>
        public string Resumen => Saben switch
        {
            0 => "nadie la sabe",
            1 => "1 la sabe · riesgo",      // una sola persona hace de cuello de botella
            var n => $"{n} la saben",
        };
        public IBrush ResumenFg => Saben switch { 0 => Paleta.Rojo, 1 => Paleta.Ambar, _ => Paleta.Gris };
        // Avisa cuando cambia Exige.
        public Action<EtapaMatrizRow>? Cambio { get; set; }
        /// <summary>
        /// Calls the handler after each change of Exige, through the generated property setter;
        /// with no handler set nothing happens.
        /// </summary>
        partial void OnExigeChanged(bool value) => Cambio?.Invoke(this);
    }
}
