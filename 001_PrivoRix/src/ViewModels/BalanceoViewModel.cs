/*
 * View model for a line-balancing screen. On construction it lists the active products that have
 * an active recipe, and selects the product balanced most recently, or else the first one.
 * Selecting a product loads its stage times and saved settings from the database. Calcular then
 * passes them to BalanceoService.Balancear and rebuilds the row collections, KPI strings, verdict
 * box and reading text from the result. Manual moves, Restablecer and the Separar toggle change
 * the _manual assignment and recompute. Guardar persists the settings and Hoja writes a printable
 * sheet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class BalanceoViewModel : ViewModelBase
    {
        public List<ComboItem> Productos { get; }

        [ObservableProperty] private ComboItem? _productoSel;
        [ObservableProperty] private string _demandaTxt = "";   // unidades terminadas que pide la jornada
        [ObservableProperty] private string _minDiaTxt = "";    // minutos disponibles (480 = 8 h)
        [ObservableProperty] private bool _separar = true;
        [ObservableProperty] private BalanceoService.Resultado? _resultado;

        // KPIs de la tarjeta
        [ObservableProperty] private string _kpiTakt = "—";
        [ObservableProperty] private string _kpiPuestos = "—";
        [ObservableProperty] private string _kpiPuestosSub = "";
        [ObservableProperty] private string _kpiEficiencia = "—";
        [ObservableProperty] private string _kpiCapacidad = "—";
        [ObservableProperty] private string _lectura = "";
        [ObservableProperty] private bool _lecturaAlerta;

        // Veredicto en grande (caja tintada + icono).
        [ObservableProperty] private string _resultadoTitulo = "";
        [ObservableProperty] private IBrush _resultadoColor = Paleta.Gris;
        [ObservableProperty] private IBrush _resultadoFondo = Paleta.FondoGris;
        [ObservableProperty] private string _resultadoIcono = "IconReloj";
        /// <summary>
        /// Derived from ResultadoIcono, so OnResultadoIconoChanged raises a change for it; without
        /// that the icon in the view would not follow the verdict.
        /// </summary>
        public StreamGeometry ResultadoGeo => IconoEtapaGeo.De(ResultadoIcono);

        public ObservableCollection<ElementoBalRow> ElementosL { get; } = new();
        public ObservableCollection<PuestoBalRow> PuestosL { get; } = new();
        public ObservableCollection<PuestoTarjetaRow> Tarjetas { get; } = new();

        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;
        [ObservableProperty] private bool _ajustado;

        /// <summary>
        /// Stage times for the selected product, replaced on each product load and fed unchanged
        /// into every Calcular.
        /// </summary>
        private List<BalanceoService.Elemento> _elementos = new();
        /// <summary>
        /// Manual assignment from element key to station number. An empty dictionary means the
        /// automatic split; Calcular sets Ajustado from its count.
        /// </summary>
        private Dictionary<string, int> _manual = new();
        /// <summary>
        /// True while CargarProducto writes several bound properties, so their change hooks neither
        /// recompute nor clear _manual until everything is loaded.
        /// </summary>
        private bool _cargando;

        public BalanceoViewModel()
        {
            using (var cn = Db.Open())
            {
                // DISTINCT keeps a product with several active recipes from appearing twice.
                Productos = Db.Query(cn, @"SELECT DISTINCT p.id, p.nombre FROM productos p JOIN produccion_recetas r ON r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0
                                              WHERE p.activo = 1 ORDER BY p.nombre LIMIT 3000")
                    .Select(r => new ComboItem(Convert.ToInt64(r["id"]), Convert.ToString(r["nombre"]) ?? "")).ToList();
            }
            long? ultimo;
            // ultimo is null when no balance was ever saved, so the match fails and the first
            // product is used. Assigning ProductoSel fires OnProductoSelChanged, so the
            // constructor ends with a computed result whenever there is at least one product.
            using (var cn = Db.Open())
                ultimo = Db.Scalar<long?>(cn, "SELECT producto_id FROM fabrica_balanceos ORDER BY id DESC LIMIT 1");
            ProductoSel = Productos.FirstOrDefault(p => p.Id == ultimo) ?? Productos.FirstOrDefault();
        }

        /// <summary>
        /// For example, MinDiaTxt "480" yields "= " plus BalanceoService.Min(480) plus " al día".
        /// Text that does not parse, or a value of zero or less, yields an empty string.
        /// </summary>
        public string MinDiaHoras =>
            InvComun.LeerNumero(MinDiaTxt, out var m) && m > 0 ? "= " + BalanceoService.Min(m) + " al día" : "";

        private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

        partial void OnProductoSelChanged(ComboItem? value) => CargarProducto();
        partial void OnMinDiaTxtChanged(string value) => OnPropertyChanged(nameof(MinDiaHoras));
        /// <summary>
        /// Switching machine separation discards manual moves and recomputes. While loading, the
        /// saved Separar value must not wipe the saved assignment, so the hook returns early.
        /// </summary>
        partial void OnSepararChanged(bool value) { if (_cargando) return; _manual.Clear(); Calcular(); }
        partial void OnResultadoIconoChanged(string value) => OnPropertyChanged(nameof(ResultadoGeo));

        /// <summary>Trae los tiempos del producto y el balanceo guardado; calcula solo.</summary>
        private void CargarProducto()
        {
            var p = ProductoSel;
            if (p is null) return;
            // Set before the bound properties change, so Calcular runs once at the end with all
            // the loaded values instead of once per property.
            _cargando = true;
            using (var cn = Db.Open())
            {
                _elementos = BalanceoService.Elementos(cn, p.Id);
                var ajustes = BalanceoService.Leer(cn, p.Id);                // lo guardado para este producto
                // A saved demand of zero shows an empty box, which Calcular reads as 0.
                DemandaTxt = ajustes.DemandaDia > 0 ? ajustes.DemandaDia.ToString("0.##", InvComun.Cl) : "";
                MinDiaTxt = ajustes.MinDia.ToString("0", InvComun.Cl);
                Separar = ajustes.SepararMaquinas;
                _manual = ajustes.Asignacion;
            }
            _cargando = false;
            Calcular();
        }

        [RelayCommand]
        private void Calcular()
        {
            if (_cargando) return;
            Estado = "";
            // Unparsable demand becomes 0, which leads to the "Dime cuántas…" verdict. Unparsable
            // minutes fall back to 480.
            if (!InvComun.LeerNumero(DemandaTxt, out var demanda)) demanda = 0;
            if (!InvComun.LeerNumero(MinDiaTxt, out var minDia)) minDia = 480;

            var r = BalanceoService.Balancear(_elementos, demanda, minDia, Separar, _manual);
            Resultado = r;
            Ajustado = _manual.Count > 0;

            // --- Cuaderno -------------------------------------------
            ElementosL.Clear(); PuestosL.Clear(); Tarjetas.Clear();
            // Each station adds one summary row, its element rows, and one card that shares the
            // same row list.
            foreach (var p in r.Puestos)
            {
                PuestosL.Add(new PuestoBalRow { P = p, Takt = r.Takt });
                // filas del cuaderno en orden de ruta, marcando el comienzo de cada puesto
                var filas = new List<ElementoBalRow>();
                // EsPrimero marks where a station begins, but never on station 1. For example, a
                // station 2 with three elements gets EsPrimero on row 0 and EsUltimo on row 2.
                for (int i = 0; i < p.Elementos.Count; i++)
                    filas.Add(new ElementoBalRow { E = p.Elementos[i], P = p, EsPrimero = i == 0 && p.Numero > 1, EsUltimo = i == p.Elementos.Count - 1, Takt = r.Takt });
                foreach (var f in filas) ElementosL.Add(f);
                // With a single station there is no bottleneck to highlight, so EsCuello needs
                // more than one station.
                Tarjetas.Add(new PuestoTarjetaRow { P = p, Takt = r.Takt, Elementos = filas,
                    EsCuello = r.Puestos.Count > 1 && ReferenceEquals(p, r.Cuello) });
            }

            // --- KPIs -----------------------------------------------
            KpiTakt = r.Takt > 0 ? BalanceoService.Min(r.Takt) : "—";
            KpiPuestos = r.Puestos.Count > 0 ? r.Puestos.Count.ToString() : "—";
            // For example, with 5 stations and a theoretical minimum of 4 the subtitle says 4
            // would be enough. A minimum of 0, or one not below the count, shows "lo justo".
            KpiPuestosSub = r.Puestos.Count == 0 ? "" : r.MinimoTeorico > 0 && r.MinimoTeorico < r.Puestos.Count
                ? $"bastarían {r.MinimoTeorico} con el trabajo perfecto"
                : "lo justo para este ritmo";
            // With no stage times the verdict stays grey, whatever Balancear returned.
            if (_elementos.Count == 0)
            {
                ResultadoTitulo = "Falta saber cuánto demora cada etapa";
                ResultadoColor = Paleta.Gris; ResultadoFondo = Paleta.FondoGris;
                ResultadoIcono = "IconReloj";
            }
            else
            {
                // A missing takt is checked before Alcanza, so no demand always gives the blue
                // prompt, never a green or red verdict.
                var ok = r.Takt <= 0 ? ("Dime cuántas necesitas al día", Paleta.Azul, Paleta.FondoAzul, "IconReloj")
                       : r.Alcanza ? ("¡La línea alcanza el ritmo!", Paleta.Verde, Paleta.FondoVerde, "IconOk")
                       : ($"No alcanza: {r.Cuello?.Nombre} frena la línea", Paleta.Rojo, Paleta.FondoRojo, "IconAlerta");
                ResultadoTitulo = ok.Item1; ResultadoColor = ok.Item2; ResultadoFondo = ok.Item3;
                ResultadoIcono = ok.Item4;
            }
            // Eficiencia is nullable; null shows a dash.
            KpiEficiencia = r.Eficiencia is { } e ? e.ToString("0", InvComun.Cl) + " %" : "—";
            KpiCapacidad = r.Capacidad > 0 ? r.Capacidad.ToString("#,##0.#", InvComun.Cl) + " al día" : "—";
            // The alert is raised only when there are stations, a takt and the line falls short.
            // The reading built next uses the same conditions. When the line keeps up it reports
            // Ciclo/Takt as a percentage; for example, Ciclo 1.8 and Takt 2 give 90 %.
            LecturaAlerta = r.Puestos.Count > 0 && r.Takt > 0 && !r.Alcanza;

            // --- Lectura ----------------------------------------------
            Lectura = _elementos.Count == 0
                ? "Este producto todavía no tiene tiempos por etapa: anótalos en «Cómo se hace cada producto» y en Fábrica (estándar por etapa)."
                : r.Takt <= 0
                    ? "Escribe cuántas unidades necesitas al día y se calcula cada cuánto debe salir una."
                    : (!r.Alcanza
                        ? $"{r.Cuello?.Nombre} demora {BalanceoService.Min(r.Ciclo)} y debería salir una cada {BalanceoService.Min(r.Takt)}: salen {N(r.Capacidad)} al día de las {N(r.DemandaDia)} que necesitas."
                        : $"Con {r.Puestos.Count} {(r.Puestos.Count == 1 ? "puesto" : "puestos")} salen las {N(r.DemandaDia)} al día. El más cargado ({r.Cuello?.Nombre}) usa el {(r.Ciclo / r.Takt * 100).ToString("0", InvComun.Cl)} % del ritmo.")
                      + (r.MasLargosQueTakt.Count > 0 ? $" «{string.Join("», «", r.MasLargosQueTakt.Select(x => x.Nombre))}» demora más que el ritmo por sí solo: necesita gente en paralelo o una máquina más rápida." : "")
                      + (r.Puestos.Count > r.MinimoTeorico && r.Takt > 0 ? $" Repartiendo perfecto bastarían {r.MinimoTeorico}." : "");
        }

        /// <summary>
        /// Number format for the reading: grouped thousands and at most one decimal, using the
        /// InvComun.Cl culture.
        /// </summary>
        private static string N(double v) => v.ToString("#,##0.#", InvComun.Cl);

        /// <summary>Mover un elemento de una estación a otra (lo llama la tarjeta).</summary>
        public void Mover(ElementoBalRow row, int direccion)
        {
            // The move is computed on the current result. On error _manual is left as it was and
            // only the status message changes.
            if (Resultado is null) return;
            var (nuevo, err) = BalanceoService.Mover(Resultado, row.E.Clave, direccion);
            if (err is not null) { Aviso(err, true); return; }
            _manual = nuevo;
            Calcular();
        }

        [RelayCommand]
        private void Restablecer()
        {
            // Back to the automatic split in memory only; the stored assignment stays until
            // Guardar.
            _manual.Clear();
            Calcular();
            Aviso("Se volvió al reparto automático (no se ha guardado).", false);
        }

        [RelayCommand]
        private void Guardar()
        {
            if (ProductoSel is null || Resultado is null) return;
            // Unlike Calcular, saving does not fall back to defaults: both fields must parse.
            if (!InvComun.LeerNumero(DemandaTxt, out var demanda) || !InvComun.LeerNumero(MinDiaTxt, out var minDia))
            { Aviso("La demanda y los minutos deben ser números.", true); return; }
            // Si se ajustó, se guarda la distribución de estaciones que se ve.
            var manual = _manual.Count > 0 ? BalanceoService.AsignacionDe(Resultado) : new Dictionary<string, int>();
            // When adjusted, the saved assignment is read from the result on screen
            // (AsignacionDe). Otherwise an empty dictionary is saved, meaning the automatic split.
            var err = BalanceoService.Guardar(ProductoSel.Id, demanda, minDia, Separar, manual);
            if (err is not null) { Aviso(err, true); return; }
            Aviso("Balanceo guardado: es el trabajo estándar de este producto.", false);
        }

        [RelayCommand]
        private void Hoja()
        {
            // A result with zero stations is refused, so no empty sheet is produced.
            if (ProductoSel is null || Resultado is null || Resultado.Puestos is not { Count: > 0 })
            { Aviso("No hay puestos para imprimir.", true); return; }
            // The sheet is written to the Downloads folder and the returned path is opened with
            // the system's default program.
            var ruta = BalanceoService.HojaTrabajoEstandar(ProductoSel.Id, Resultado, Carpetas.Descargas);
            Services.Plataforma.AbrirEnSistema(ruta);
            Aviso("Hoja de trabajo estándar (una página por puesto) en Descargas.", false);
        }
    }
}
