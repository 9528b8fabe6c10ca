/*
 * Drives a screen with two sections: meters with monthly energy cost, and incidents with safety
 * indicators. Each section has a modal form whose bound fields go to EnergiaSeguridadService when
 * saved, and each successful change reloads the affected section. The constructor builds the
 * centre list before loading both sections. In each form, _medId or _incId is null while the
 * record is new. After the first successful save it holds the returned id, so later saves update
 * that record instead of creating another.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;
namespace PrivoRix.ViewModels
{
    public partial class EnergiaSeguridadViewModel : ViewModelBase
    {
        [ObservableProperty] private int _pestania;
        [ObservableProperty] private string _estado = "";
        [ObservableProperty] private bool _estadoEsError;

        public EnergiaSeguridadViewModel()
        {
            // The entry with Id 0 stands for no centre. Saving turns Id 0 into a null centre, and
            // opening a record whose CentroId is null selects this entry.
            Centros = new() { new ComboItem(0, "Toda la planta") };
            Centros.AddRange(IndustriaService.Centros(true).Select(c => new ComboItem(c.Id, c.Nombre)));
            Cargar();
        }
        public List<ComboItem> Centros { get; }
        /// <summary>
        /// Sets the status message and its error flag together, so the view never shows a new
        /// message with the previous flag.
        /// </summary>
        private void Aviso(string t, bool e) { Estado = t; EstadoEsError = e; }
        /// <summary>
        /// Reloads both sections; also exposed as a refresh command.
        /// </summary>
        [RelayCommand] private void Cargar() { CargarEnergia(); CargarSeguridad(); }

        // ============================ 1) ENERGÍA ============================
        [ObservableProperty] private Grafico? _graficoEnergia;
        [ObservableProperty] private string _resumenEnergia = "";
        public System.Collections.ObjectModel.ObservableCollection<MedidorRow> Medidores { get; } = new();
        public System.Collections.ObjectModel.ObservableCollection<MesEnergiaRow> Meses { get; } = new();
        [ObservableProperty] private string _kpiCostoMes = "—";
        [ObservableProperty] private string _kpiPorUnidad = "—";

        // modal del medidor
        [ObservableProperty] private bool _medAbierto;
        [ObservableProperty] private string _mCodigo = "";
        [ObservableProperty] private string _mNombre = "";
        [ObservableProperty] private ComboItemTexto _mTipo;
        [ObservableProperty] private string _mUnidad = "";
        [ObservableProperty] private ComboItem? _mCentro;
        [ObservableProperty] private string _mPrecioTxt = "";
        [ObservableProperty] private bool _mActivo = true;
        [ObservableProperty] private DateTime? _lFecha;
        [ObservableProperty] private string _lValorTxt = "";
        [ObservableProperty] private string _mError = "";
        public System.Collections.ObjectModel.ObservableCollection<LecturaRow> Lecturas { get; } = new();
        /// <summary>
        /// MedExiste is computed from this field rather than generated, so every assignment here is
        /// followed by OnPropertyChanged(nameof(MedExiste)).
        /// </summary>
        private long? _medId;

        public List<ComboItemTexto> TiposMedidor { get; } =
            EnergiaSeguridadService.TiposMedidor.Select(t => new ComboItemTexto(t.Codigo, t.Txt)).ToList();

        /// <summary>
        /// Refills the unit from the selected type's default only when the unit is empty or equals
        /// some type's default. A unit the user typed that matches no default survives a type
        /// change. The lookup by Valor always finds a match, because TiposMedidor is built from the
        /// same service list.
        /// </summary>
        partial void OnMTipoChanged(ComboItemTexto value)
        {
            if (value == null) return;
            if (MUnidad.Length == 0 || EnergiaSeguridadService.TiposMedidor.Any(t => t.Item3 == MUnidad))
                MUnidad = EnergiaSeguridadService.TiposMedidor.First(t => t.Item1 == value.Valor).Item3;
        }

        [RelayCommand] private void NuevoMedidor()
        {
            // MUnidad is cleared before MTipo is set, so OnMTipoChanged then fills in the first
            // type's default unit.
            _medId = null; MCodigo = ""; MNombre = ""; MUnidad = ""; MTipo = TiposMedidor[0]; MCentro = Centros[0];
            MPrecioTxt = ""; MActivo = true; MError = ""; LFecha = DateTime.Today; LValorTxt = ""; Lecturas.Clear();
            OnPropertyChanged(nameof(MedExiste)); MedAbierto = true;
        }
        public bool MedExiste => _medId != null;
        public void AbrirMedidor(MedidorRow r)
        {
            var m = r.M; _medId = m.Id; MCodigo = m.Codigo; MNombre = m.Nombre;
            // A stored type that no longer appears in the list falls back to the last entry.
            MTipo = TiposMedidor.FirstOrDefault(t => t.Valor == m.Tipo) ?? TiposMedidor[^1];
            // MUnidad is assigned after MTipo, so the stored unit overwrites whatever
            // OnMTipoChanged just filled in.
            MUnidad = m.Unidad; MCentro = Centros.FirstOrDefault(c => c.Id == (m.CentroId ?? 0)) ?? Centros[0];
            // A price of zero or less shows as an empty box, and GuardarM reads an empty box back
            // as 0.
            MPrecioTxt = m.Precio > 0 ? m.Precio.ToString("0.##", InvComun.Cl) : "";
            MActivo = m.Activo; MError = ""; LFecha = DateTime.Today; LValorTxt = "";
            // CargarLecturas copies MUnidad into each row, so it must run after the unit is set.
            CargarLecturas(); OnPropertyChanged(nameof(MedExiste)); MedAbierto = true;
        }
        private void CargarLecturas()
        {
            Lecturas.Clear();
            // A meter that is not yet saved has no readings, so the list stays empty.
            if (_medId is long id)
                foreach (var l in EnergiaSeguridadService.Lecturas(id)) Lecturas.Add(new LecturaRow { L = l, Unidad = MUnidad });
        }
        /// <summary>
        /// On validation failure, writes the error to MError and returns false. A blank price
        /// becomes 0, a missing type becomes "OTRO" and the centre with Id 0 becomes null. The
        /// service returns an id and an error message, and a non-null error aborts the save.
        /// </summary>
        private bool GuardarM()
        {
            double precio = 0;
            if (MPrecioTxt.Trim().Length > 0 && !InvComun.LeerNumero(MPrecioTxt, out precio)) { MError = "El precio debe ser un número."; return false; }
            var (id, err) = EnergiaSeguridadService.GuardarMedidor(_medId, MCodigo, MNombre, MTipo?.Valor ?? "OTRO", MUnidad,
                (MCentro != null && MCentro.Id > 0) ? MCentro.Id : null, precio, MActivo);
            if (err != null) { MError = err; return false; }
            _medId = id; MError = ""; OnPropertyChanged(nameof(MedExiste)); return true;
        }
        /// <summary>
        /// The modal closes only on success; on failure it stays open with the error in MError.
        /// </summary>
        [RelayCommand] private void GuardarMedidor() { if (!GuardarM()) return; MedAbierto = false; CargarEnergia(); Aviso("Medidor guardado.", false); }
        /// <summary>
        /// Parses the reading before saving the meter, so an invalid number writes nothing. Saving
        /// first gives a new meter an id, so after GuardarM succeeds _medId holds a value. The
        /// reading takes the chosen day with its time stripped, or today. The modal stays open so
        /// more readings can be entered.
        /// </summary>
        [RelayCommand] private void AnotarLectura()
        {
            if (!InvComun.LeerNumero(LValorTxt, out double v)) { MError = "Escribe el número que marca el medidor."; return; }
            if (!GuardarM()) return;
            string? err = EnergiaSeguridadService.AnotarLectura(_medId!.Value, (LFecha ?? DateTime.Today).Date, v, "");
            if (err != null) { MError = err; return; }
            LValorTxt = ""; CargarLecturas(); CargarEnergia();
        }
        /// <summary>
        /// Deletes by the reading's id, then refreshes both the modal's list and the monthly
        /// summary, since costs may change.
        /// </summary>
        public void QuitarLectura(LecturaRow r) { EnergiaSeguridadService.QuitarLectura(r.L.Id); CargarLecturas(); CargarEnergia(); }
        /// <summary>
        /// Closes without saving; the next NuevoMedidor or AbrirMedidor call overwrites every
        /// field.
        /// </summary>
        [RelayCommand] private void CerrarMedidor() { MedAbierto = false; }

        // ============================ 2) SEGURIDAD ============================
        public ObservableCollection<IncidenteRow> Incidentes { get; } = new();
        /// <summary>
        /// Each indicator shows a dash when the service has no value to report.
        /// </summary>
        [ObservableProperty] private string _kpiDiasSin = "—";
        [ObservableProperty] private string _kpiRecord = "";
        [ObservableProperty] private string _kpiAccidentabilidad = "—";
        [ObservableProperty] private string _kpiSiniestralidad = "—";
        [ObservableProperty] private string _kpiFrecuencia = "—";
        [ObservableProperty] private string _resumenSeguridad = "";

        // modal de incidente
        [ObservableProperty] private bool _incAbierto;
        [ObservableProperty] private DateTime? _iFecha;
        [ObservableProperty] private ComboItemTexto _iTipo;
        [ObservableProperty] private ComboItem? _iCentro;
        [ObservableProperty] private string _iArea = "";
        [ObservableProperty] private string _iPersona = "";
        [ObservableProperty] private string _iDescripcion = "";
        [ObservableProperty] private string _iCausa = "";
        [ObservableProperty] private string _iAccion = "";
        [ObservableProperty] private string _iDiasTxt = "";
        [ObservableProperty] private string _iError = "";
        [ObservableProperty] private bool _iEsAbierto = true;
        [ObservableProperty] private Grafico? _graficoSeguridad;
        /// <summary>
        /// Same pattern as _medId: null while new, and set by GuardarI after the first successful
        /// save. IncExiste reads it.
        /// </summary>
        private long? _incId;

        public List<ComboItemTexto> TiposIncidente { get; } =
            EnergiaSeguridadService.TiposIncidente.Select(t => new ComboItemTexto(t.Codigo, t.Txt)).ToList();

        [RelayCommand] private void NuevoIncidente()
        {
            // Defaults to the third incident type, which requires TiposIncidente to hold at least
            // three entries. AbrirIncidente uses the same index as its fallback.
            _incId = null; IFecha = DateTime.Today; ITipo = TiposIncidente[2]; ICentro = Centros[0];
            IArea = ""; IPersona = ""; IDescripcion = ""; ICausa = ""; IAccion = ""; IDiasTxt = ""; IError = ""; IEsAbierto = true;
            OnPropertyChanged(nameof(IncExiste)); IncAbierto = true;
        }
        public bool IncExiste => _incId != null;
        public void AbrirIncidente(IncidenteRow r)
        {
            var i = r.I; _incId = i.Id; IFecha = i.Fecha;
            ITipo = TiposIncidente.FirstOrDefault(t => t.Valor == i.Tipo) ?? TiposIncidente[2];
            ICentro = Centros.FirstOrDefault(c => c.Id == (i.CentroId ?? 0)) ?? Centros[0];
            IArea = i.Area; IPersona = i.Persona; IDescripcion = i.Descripcion; ICausa = i.Causa; IAccion = i.Accion;
            // Zero lost days shows as an empty box, which GuardarI reads back as 0.
            IDiasTxt = i.DiasPerdidos > 0 ? i.DiasPerdidos.ToString() : ""; IError = ""; IEsAbierto = i.Abierto;
            OnPropertyChanged(nameof(IncExiste)); IncAbierto = true;
        }
        private bool GuardarI()
        {
            int dias = 0;
            // The days are trimmed and parsed as a whole number; blank means 0, and decimals or
            // text are rejected with a message.
            if (IDiasTxt.Trim().Length > 0 && !int.TryParse(IDiasTxt.Trim(), out dias)) { IError = "Los días perdidos deben ser un número entero."; return false; }
            // A missing date becomes today without its time, a missing type is sent as an empty
            // code and the centre with Id 0 becomes null.
            var (id, err) = EnergiaSeguridadService.GuardarIncidente(_incId, (IFecha ?? DateTime.Today).Date, ITipo?.Valor ?? "",
                (ICentro != null && ICentro.Id > 0) ? ICentro.Id : null, IArea, IPersona, IDescripcion, ICausa, IAccion, dias, "");
            if (err != null) { IError = err; return false; }
            _incId = id; IError = ""; OnPropertyChanged(nameof(IncExiste)); return true;
        }
        [RelayCommand] private void GuardarIncidente() { if (!GuardarI()) return; IncAbierto = false; CargarSeguridad(); Aviso("Incidente guardado.", false); }
        [RelayCommand] private void CerrarIncidente()
        {
            // Saves the form first, so a new incident is created and then closed in one step.
            // Edits made before closing are also kept.
            if (!GuardarI()) return;
            string? err = EnergiaSeguridadService.CerrarIncidente(_incId!.Value);
            if (err != null) { IError = err; return; }
            IncAbierto = false; CargarSeguridad(); Aviso("Incidente cerrado.", false);
        }
        [RelayCommand] private void EliminarIncidente()
        {
            // Does nothing for an incident that was never saved.
            if (_incId is not long id) return;
            EnergiaSeguridadService.EliminarIncidente(id); IncAbierto = false; CargarSeguridad();
        }
        [RelayCommand] private void CerrarIncModal() { IncAbierto = false; }

        /// <summary>
        /// The meters, the last twelve months of consumption and cost (oldest first in the chart,
        /// newest first in the table) and the KPIs of the current month.
        /// </summary>
        private void CargarEnergia()
        {
            // Rebuilds every list from the service on each call instead of patching rows.
            Medidores.Clear();
            foreach (var m in EnergiaSeguridadService.Medidores()) Medidores.Add(new MedidorRow { M = m });
            // The months arrive oldest first: the chart uses them as is, the table reversed, and
            // the last element is the current month. With no months, both indicators show a dash.
            var meses = EnergiaSeguridadService.Resumen(12);
            Meses.Clear();
            foreach (var m in Enumerable.Reverse(meses)) Meses.Add(new MesEnergiaRow { M = m });
            var actual = meses.LastOrDefault();
            // A month with zero cost shows a dash rather than $0.
            KpiCostoMes = actual is { Costo: > 0 } ? "$" + InvComun.N0(actual.Costo) : "—";
            KpiPorUnidad = actual?.CostoPorUnidad is double cu ? "$" + InvComun.N0(cu) : "—";
            var es = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
            // Bars are blue, and turn red for months the service flags with Alza.
            GraficoEnergia = Grafico.Simple(TipoGrafico.Barras, "Costo de la energía por mes",
                meses.Select(m => m.Mes.ToString("MMM yy", es)), meses.Select(m => m.Costo), "#2E86C1", true,
                "En rojo, los meses 25 % sobre el promedio de los tres anteriores",
                meses.Select(m => m.Alza ? "#D13438" : "#2E86C1").ToList());
            int alzas = meses.Count(m => m.Alza);
            // With no meters, the summary explains how to start. Otherwise it counts meters and,
            // when there are any, the months flagged as rising.
            ResumenEnergia = Medidores.Count == 0
                ? "Sin medidores: crea uno por cada contador (la luz, el gas, el agua) y anota lo que marca cada mes."
                : $"{Medidores.Count} medidor(es)" + (alzas > 0 ? $" · {alzas} mes(es) con el costo en alza" : "");
        }

        /// <summary>
        /// The incidents and the safety indicators of the last year, with a chart of incidents per
        /// month by type.
        /// </summary>
        private void CargarSeguridad()
        {
            var todos = EnergiaSeguridadService.Incidentes();
            Incidentes.Clear();
            foreach (var i in todos) Incidentes.Add(new IncidenteRow { I = i });
            var ind = EnergiaSeguridadService.Indicadores();
            // A null count of days without accidents is shown as text saying there have been none.
            KpiDiasSin = ind.DiasSinAccidentes?.ToString() ?? "sin accidentes";
            KpiRecord = ind.Record is int r ? $"récord: {r} días" : "";
            KpiAccidentabilidad = ind.Accidentabilidad is double a ? a.ToString("0.##", InvComun.Cl) + " %" : "—";
            KpiSiniestralidad = ind.Siniestralidad is double si ? si.ToString("0.#", InvComun.Cl) : "—";
            KpiFrecuencia = ind.Frecuencia is double f ? f.ToString("0.#", InvComun.Cl) : "—";
            ResumenSeguridad = $"Último año: {ind.Accidentes12m} accidente(s), {ind.ConTiempo12m} con tiempo perdido ({ind.DiasPerdidos12m} días), "
                + $"{ind.CasiAccidentes12m} casi accidente(s), {ind.Condiciones12m} condición(es) insegura(s) · {ind.Abiertos} abierto(s)"
                + (ind.HorasHombre12m < EnergiaSeguridadService.MinHorasFrecuencia ? " · pocas horas registradas para la tasa de frecuencia" : "");

            var es = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
            var hoy = DateTime.Today;
            // Builds twelve first-of-month dates: k = 0 is eleven months back and k = 11 is the
            // current month. In March, the labels therefore run from April of the previous year to
            // March.
            var meses = Enumerable.Range(0, 12).Select(k => new DateTime(hoy.Year, hoy.Month, 1).AddMonths(k - 11)).ToList();
            // Colours are picked by type index modulo four, so a fifth type would reuse the first
            // colour.
            string[] colores = { "#D13438", "#C77700", "#2E86C1", "#6B5B95" };
            var grafico = new Grafico
            {
                Tipo = TipoGrafico.BarrasApiladas,
                Titulo = "Incidentes por mes",
                EsMoneda = false,
                Etiquetas = meses.Select(m => m.ToString("MMM yy", es)).ToList(),
                LeyendaAbajo = true,
            };
            // Adds one stacked series per incident type. Each value counts the incidents of that
            // type whose year and month match the bar. Incidents outside the twelve-month window
            // are left out of the chart but still appear in the list.
            for (int t = 0; t < EnergiaSeguridadService.TiposIncidente.Length; t++)
            {
                var (codigo, txt) = EnergiaSeguridadService.TiposIncidente[t];
                grafico.Series.Add(new SerieGrafico
                {
                    Nombre = txt, Color = colores[t % colores.Length],
                    Valores = meses.Select(m => (double)todos.Count(i => i.Tipo == codigo && i.Fecha.Year == m.Year && i.Fecha.Month == m.Month)).ToList(),
                });
            }
            GraficoSeguridad = grafico;
        }
    }
}
