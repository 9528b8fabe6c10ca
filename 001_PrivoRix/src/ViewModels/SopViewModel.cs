/*
 * Plans each product family's demand, production and target stock month by month for the session's
 * branch, and shows KPIs, a plant-hours chart and the month's approval status. Cargar asks
 * SopService for the plan and keeps it in _plan, which every other step reads. It then picks a
 * family, and changing Familia rebuilds the month rows and the plan chart through MostrarFamilia.
 * EditarMes stores the chosen month in _mesSel and opens the edit dialog. GuardarMes and BajarMes
 * write to that month, so EditarMes must run before them. Approval follows the same pattern:
 * AbrirAprobar fills the dialog, and Aprobar calls the service and reloads.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    /// <summary>
    /// S&amp;OP en producción: planifica por familia la demanda, la producción y el stock que se
    /// quiere dejar, y mide lo acordado contra lo real.
    /// </summary>
    public partial class SopViewModel : ViewModelBase
    {
        /// <summary>
        /// Selected family name. It is null when the plan has no families, and its change handler
        /// rebuilds the grid.
        /// </summary>
        [ObservableProperty] private string _familia;
        public List<string> Familias { get; private set; } = new List<string>();
        /// <summary>
        /// Replaced as a whole by each Cargar. MostrarFamilia and EditarMes find families in it by
        /// Nombre.
        /// </summary>
        private List<SopService.Familia> _plan = new List<SopService.Familia>();

        // Las filas de la grilla son los meses.
        public ObservableCollection<MesSopRow> Meses { get; } = new ObservableCollection<MesSopRow>();
        [ObservableProperty] private Grafico _graficoPlan;
        [ObservableProperty] private Grafico _graficoCapacidad;

        [ObservableProperty] private string _kpiVenta = "—";
        [ObservableProperty] private string _kpiCapacidad = "—";
        [ObservableProperty] private string _kpiPrecision = "—";
        [ObservableProperty] private string _kpiQuiebres = "0";
        [ObservableProperty] private string _resumenFamilia = "";
        [ObservableProperty] private string _cicloTexto = "";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(AprobarTexto))] private bool _cicloAprobado;
        public string AprobarTexto => CicloAprobado ? "Volver a aprobar" : "Aprobar el plan del mes";
        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _sinProductos;
        [ObservableProperty] private bool _estadoEsError;

        // Editar un mes: demanda y producción, y la cobertura; vacío vuelve a lo automático.
        [ObservableProperty] private bool _mesAbierto;
        /// <summary>
        /// Month opened by EditarMes. GuardarMes and BajarMes write to this month, not to any row
        /// chosen later.
        /// </summary>
        private DateTime _mesSel;
        [ObservableProperty] private string _mesTitulo = "";
        [ObservableProperty] private string _mesDemandaTxt = "";
        [ObservableProperty] private string _mesProduccionTxt = "";
        [ObservableProperty] private string _mesCoberturaTxt = "";
        [ObservableProperty] private string _mesAyuda = "";
        [ObservableProperty] private string _mesError = "";

        // Aprobar el plan: firma y compromiso; de ahí en adelante se mide el error mes a mes.
        [ObservableProperty] private bool _aprobarAbierto;
        [ObservableProperty] private string _acuerdos = "";

        /// <summary>
        /// Loading starts at construction. Failures are caught inside Cargar and shown in the
        /// status bar instead of being thrown.
        /// </summary>
        public SopViewModel() => Cargar();

        /// <summary>
        /// Used for month names and displayed numbers. The dialog's numbers are formatted and
        /// parsed with InvComun.Cl instead.
        /// </summary>
        private static readonly CultureInfo Es = CultureInfo.GetCultureInfo("es-CL");

        /// Lee el plan de todas las familias, los números de arriba, la capacidad y el ciclo del mes.
        [RelayCommand]
        private void Cargar()
        {
            try
            {
                var hoy = DateTime.Today;
                _plan = SopService.Plan(Session.SucursalId, hoy);
                SinProductos = _plan.Count == 0;
                Familias = _plan.Select(f => f.Nombre).ToList();
                OnPropertyChanged(nameof(Familias));

                // Sums Venta over the future months of all families, so closed months do not count
                // toward this KPI.
                KpiVenta = "$" + InvComun.N0(_plan.Sum(f => f.Futuros.Sum(m => m.Venta)));
                // Only families with a measured precision count. For example, 0.8 and 0.9 average
                // to "85 %"; with none, the dash stays.
                var aciertos = _plan.Where(f => f.Precision.HasValue).Select(f => f.Precision!.Value).ToList();
                KpiPrecision = aciertos.Count == 0 ? "—" : $"{aciertos.Average() * 100:0} %";
                KpiQuiebres = _plan.Count(f => f.QuiebreDeStock).ToString();

                var cap = SopService.CapacidadPlan(_plan, hoy);
                // Uso is called for each month index and months without a value are skipped. The
                // KPI shows the peak load, so 1.12 appears as "112 %".
                var usos = Enumerable.Range(0, cap.Meses.Count).Select(cap.Uso).Where(u => u.HasValue).Select(u => u!.Value).ToList();
                KpiCapacidad = usos.Count == 0 ? "—" : $"{usos.Max() * 100:0} %";
                // With no month needing positive hours there is no chart. The capacity reference
                // line is drawn only when the plant has hours.
                GraficoCapacidad = cap.HorasNecesarias.All(h => h <= 0) ? null : new Grafico
                {
                    Titulo = "Horas de planta",
                    Subtitulo = cap.HorasMes > 0 ? $"Lo que pide la producción acordada; la planta da {cap.HorasMes:#,##0} h al mes" : "Sin centros de trabajo: no se sabe cuánto da la planta",
                    EsMoneda = false, Sufijo = " h", DecimalesCortos = 0,
                    LineaReferencia = cap.HorasMes > 0 ? cap.HorasMes : null, RotuloReferencia = "capacidad",
                    Etiquetas = cap.Meses.Select(m => m.ToString("MMM yy", Es)).ToList(),
                    Series = { new SerieGrafico { Nombre = "Horas", Color = "#E67E22", Valores = cap.HorasNecesarias.ToList() } },
                };

                var ciclo = SopService.CicloDe(hoy);
                // A missing cycle for the month counts as not approved.
                CicloAprobado = ciclo?.Aprobado == true;
                // CicloAprobado is true only when ciclo was non-null, so the dereference inside
                // this branch relies on that.
                CicloTexto = CicloAprobado
                    ? $"El plan de {NombreMes(hoy)} está aprobado" + (ciclo!.AprobadoPor.Length > 0 ? $" por {ciclo.AprobadoPor}" : "")
                      + (ciclo.AprobadoEn is { } en ? $" el {en:dd-MM-yyyy}." : ".")
                    : $"El plan de {NombreMes(hoy)} todavía no se aprueba: revísalo con ventas y producción y apruébalo.";

                // Se queda en la familia que se miraba, si sigue existiendo.
                if (Familia != null && Familias.Contains(Familia)) MostrarFamilia();
                else Familia = Familias.FirstOrDefault();
                // If Familia was already null, the setter does not fire. This call clears the grid
                // and shows the empty-plan message.
                if (Familia == null) MostrarFamilia();
            }
            catch (Exception ex)
            {
                // Values assigned before the failure stay on screen; only the status bar reports
                // the error.
                Aviso("No se pudo armar el S&OP: " + ex.Message, true);
            }
        }

        // Avisa en la barra de estado.
        private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }

        /// <summary>
        /// Evaluated on every read, so it follows the session's current permissions.
        /// </summary>
        public bool PuedeEditar => Session.HasPerm("fab_costos");

        private static string NombreMes(DateTime m)
            => Es.TextInfo.ToTitleCase(m.ToString("MMMM yyyy", Es));

        partial void OnFamiliaChanged(string value) => MostrarFamilia();

        /// <summary>
        /// Rows are cleared first, so an unknown or null family leaves an empty grid and no plan
        /// chart.
        /// </summary>
        private void MostrarFamilia()
        {
            Meses.Clear();
            var f = _plan.FirstOrDefault(x => x.Nombre == Familia);
            if (f == null) { GraficoPlan = null; ResumenFamilia = SinProductos ? "No hay productos con receta. El S&OP planifica lo que se fabrica: crea las recetas en Producción." : ""; return; }

            foreach (var m in f.Meses) Meses.Add(new MesSopRow { M = m, Unidad = f.Unidad });

            // The first future month whose projected ending stock goes negative. The -0.001 margin
            // ignores rounding noise around zero.
            var quiebre = f.Futuros.FirstOrDefault(m => m.StockFin < -0.001);
            ResumenFamilia = $"{f.Productos.Count} {(f.Productos.Count == 1 ? "producto" : "productos")} · unidad: {f.Unidad} · hay {f.Stock.ToString("#,##0.#", Es)} hoy · cobertura objetivo {f.CoberturaDias:0} días" +
                (quiebre != null ? $" · ⚠ falta stock en {NombreMes(quiebre.Mes)}: sube la producción." : "") +
                (f.Precision is double p ? $" · lo acordado acertó un {p * 100:0} %" : "");

            // Curva de demanda y curva de producción, sin el inventario encima (la tabla ya lo muestra).
            // Los meses cerrados muestran lo que se vendió y produjo de verdad.
            GraficoPlan = new Grafico { Tipo = TipoGrafico.Linea, Titulo = f.Nombre + ": demanda y producción",
                Subtitulo = "Antes del mes en curso lo real; desde ahí lo acordado (el inventario proyectado está en la tabla)", EsMoneda = false, DecimalesCortos = 0, LeyendaAbajo = true,
                Etiquetas = f.Meses.Select(m => m.Mes.ToString("MMM yy", Es)).ToList(),
                Series = {
                    new SerieGrafico { Nombre = "Demanda", Color = "#0F6CBD", Valores = f.Meses.Select(m => Math.Round(m.EsPasado ? (m.DemandaReal ?? 0) : m.Demanda, 1)).ToList() },
                    new SerieGrafico { Nombre = "Producción", Color = "#107C10", Valores = f.Meses.Select(m => Math.Round(m.EsPasado ? (m.ProduccionReal ?? 0) : m.Produccion, 1)).ToList() } } };
        }

        // Abre el mes para fijar demanda y producción a mano; vacío vuelve a lo automático.
        public void EditarMes(MesSopRow r)
        {
            // Closed months are rejected before the permission check, so their message is
            // informative rather than an error.
            if (!r.Editable) { Aviso("Los meses pasados no se cambian: muestran lo que se vendió y produjo de verdad.", false); return; }
            if (!PuedeEditar) { Aviso("Cambiar el plan pide el permiso de costos de fábrica.", true); return; }
            // Rows only come from the selected family, so the lookup expects Familia to match an
            // entry in _plan.
            var f = _plan.First(x => x.Nombre == Familia);
            _mesSel = r.M.Mes;
            MesTitulo = f.Nombre + " · " + NombreMes(r.M.Mes);
            // Only manually fixed values are prefilled; a blank field means the automatic figure
            // applies.
            MesDemandaTxt = r.M.DemandaFijada ? r.M.Demanda.ToString("0.##", InvComun.Cl) : "";
            MesProduccionTxt = r.M.ProduccionFijada ? r.M.Produccion.ToString("0.##", InvComun.Cl) : "";
            MesCoberturaTxt = f.CoberturaDias.ToString("0", InvComun.Cl);
            // The help text quotes the current automatic demand and production, so the user sees
            // what leaving the field blank keeps.
            MesAyuda = $"Vacío = lo automático: demanda {r.M.Demanda.ToString("#,##0.#", Es)} {f.Unidad} (promedio de los 3 últimos meses), " +
                       $"producción {r.M.Produccion.ToString("#,##0.#", Es)} (para dejar unos {r.M.Objetivo.ToString("#,##0.#", Es)} en stock).";
            MesError = ""; MesAbierto = true;
        }

        // Vacío deja sin fijar.
        private bool LeerOpcional(string txt, out double? v)
        {
            // Returns true for blank input with v null, meaning unfixed. It returns false only
            // when non-blank text fails to parse.
            v = null;
            if (txt.Trim().Length == 0) return true;
            if (!InvComun.LeerNumero(txt, out var n)) return false;
            v = n;
            return true;
        }

        [RelayCommand]
        private void GuardarMes()
        {
            if (Familia == null) return;
            // All three fields are parsed before anything is stored, so a bad entry writes
            // nothing.
            if (!LeerOpcional(MesDemandaTxt, out var d)) { MesError = "La demanda debe ser un número (o vacío)."; return; }
            if (!LeerOpcional(MesProduccionTxt, out var p)) { MesError = "La producción debe ser un número (o vacío)."; return; }
            // Unlike demand and production, the coverage field is required.
            if (!InvComun.LeerNumero(MesCoberturaTxt, out var cob)) { MesError = "La cobertura debe ser un número de días."; return; }

            // The month is stored before the coverage. If FijarCobertura then fails, the month
            // values are already saved and the dialog stays open with the message.
            string msg = SopService.Fijar(Familia, _mesSel, d, p);
            if (msg != null) { MesError = msg; return; }
            msg = SopService.FijarCobertura(Familia, cob);
            if (msg != null) { MesError = msg; return; }
            // Closing the dialog here is the success signal that BajarMes checks.
            MesAbierto = false;
            Cargar();
        }

        // Da de alta en el plan maestro la producción del mes, por producto y semana.
        [RelayCommand]
        private void BajarMes()
        {
            if (Familia == null) return;
            // An open dialog after the save means validation or the service failed, so nothing is
            // sent to the master plan.
            GuardarMes();                       // primero deja lo que se escribió en el mes
            if (MesAbierto) return;             // no guardó (un dato mal escrito): no baja nada
            // n is the number of product-by-week cells written. A non-null msg reports failure in
            // the status bar.
            var (n, msg) = SopService.BajarAlPlanMaestro(Session.SucursalId, Familia, _mesSel);
            if (msg != null) { Aviso(msg, true); return; }
            Aviso($"Listo: la producción de {Familia} en {NombreMes(_mesSel)} quedó en el plan maestro ({n} celdas por producto y semana). Revísala en Plan maestro (MRP II).", false);
        }
        [RelayCommand] private void CerrarMes() => MesAbierto = false;

        // Abre el cuadro para aprobar el plan del mes.
        [RelayCommand]
        private void AbrirAprobar()
        {
            if (!PuedeEditar) { Aviso("Aprobar el plan pide el permiso de costos de fábrica.", true); return; }
            // Prefills the agreements already recorded in today's cycle, if any, so approving
            // again keeps or edits them.
            var ciclo = SopService.CicloDe(DateTime.Today);
            Acuerdos = ciclo?.Acuerdos ?? "";
            AprobarAbierto = true;
        }

        [RelayCommand]
        private void Aprobar()
        {
            // The dialog closes on both outcomes. On success the screen reloads first so the
            // approved state shows, and the confirmation is set afterwards.
            string msg = SopService.Aprobar(Session.SucursalId, DateTime.Today, Acuerdos);
            if (msg != null) { Aviso(msg, true); AprobarAbierto = false; return; }
            AprobarAbierto = false;
            Cargar();
            Aviso("Plan aprobado: lo que se ve quedó como lo acordado; el próximo mes se medirá qué tan certero fue.", false);
        }
        [RelayCommand] private void CerrarAprobar() => AprobarAbierto = false;
    }
}
