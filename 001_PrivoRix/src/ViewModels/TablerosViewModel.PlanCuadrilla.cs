/*
 * This part of the work-plan board's view model drives the event side panel. It opens new events
 * from a week cell, asks whether a dragged card's day change is a reschedule or a correction, and
 * fills the combos for incidents, work items, places and the day's personnel. It also builds the
 * man-hour and programmed-cost summary, saves the man-hour parameters, and loads or saves the
 * program activity behind a plan entry. While lists are being refilled, the `_evCargando` flag is
 * raised; some loaders save and restore its previous value so that nested loads stay flagged.
 * Loaders run in a fixed order: items first, then the chosen item, then places.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    // Tableros de programa de trabajo: el plan del día de cada cuadrilla.
    public partial class TablerosViewModel : ViewModelBase
    {
        /// <summary>
        /// Starts a new event on the cell's date. When the board is grouped by crew and the row is
        /// a real crew (Id &gt; 0), it presets the crew class, selects that crew and reloads the
        /// work items. When grouped by obra, it selects the row's obra and keeps the current one if
        /// that Id is not in EvObras.
        /// </summary>
        public void NuevoEnCelda(CeldaSemana celda)
        {
            NuevoEvento(celda.Fecha);
            if (Agrupar == "cuadrilla" && celda.Fila.Id > 0)
            {
                EvClase = "cuadrilla";
                EvCuadrilla = EvCuadrillas.FirstOrDefault(c => c.Id == celda.Fila.Id);
                PartidasDeLaObra();
            }
            else if (Agrupar == "obra" && celda.Fila.Id > 0)
            {
                EvObra = EvObras.FirstOrDefault(o => o.Id == celda.Fila.Id) ?? EvObra;
            }
        }
        public bool EvCambioDia
        {
            get
            {
                // Compares calendar days only, so 10:00 and 15:00 on the same date give false. It
                // also stays false for new, private or done events.
                return EvEditando && !EvEsPrivada && !EvHecha && EvFechaInicial is { } a && EvFecha is { } b
                    && a.Date != b.Date;
            }
        }
        public bool EvMotivoReprograma
        {
            get { return EvMotivoDia == "reprograma"; }
        }
        public bool EvMotivoCorrige
        {
            get { return EvMotivoDia == "corrige"; }
        }
        [RelayCommand]
        void ElegirMotivoDia(string m)
        {
            // Only the two known reasons are accepted; any other value leaves EvMotivoDia
            // unchanged.
            if (m is "reprograma" or "corrige") EvMotivoDia = m;
        }
        /// <summary>
        /// Nothing is moved here: the move action is stored and the dialog opened, and it runs only
        /// through ConfirmarMovida or is dropped by MovidaCancela. Dates are formatted in Chilean
        /// Spanish as weekday, day and month.
        /// </summary>
        void PreguntarMovida(TarjetaTablero t, DateTime nueva, Action mover)
        {
            var es = CultureInfo.GetCultureInfo("es-CL");
            MovidaTexto = $"«{t.Titulo}» pasa al {nueva.ToString("dddd d 'de' MMMM", es)}.";
            // With a known origin date, the message is rewritten to name both days.
            if (t.Fecha is { } de)
                MovidaTexto = $"«{t.Titulo}» pasa del {de.ToString("dddd d 'de' MMMM", es)} al " + $"{nueva.ToString("dddd d 'de' MMMM", es)}.";
            _movidaPendiente = mover;
            MovidaAbierta = true;
        }
        /// <summary>
        /// The pending action is taken and cleared before it runs, so a second confirmation finds
        /// null and does nothing. Both flags are visible to the move for its whole run and are
        /// reset in finally even if it throws.
        /// </summary>
        void ConfirmarMovida(bool correccion)
        {
            var mover = _movidaPendiente;
            MovidaAbierta = false;
            _movidaPendiente = null;
            if (mover == null) return;
            _confirmandoMovida = true;
            _movidaEsCorreccion = correccion;
            try { mover(); }
            finally
            {
                _confirmandoMovida = false;
                _movidaEsCorreccion = false;
            }
        }
        /// <summary>
        /// Reschedule passes correction = false; MovidaCorrige passes true.
        /// </summary>
        [RelayCommand]
        void MovidaReprograma() { ConfirmarMovida(false); }
        [RelayCommand]
        void MovidaCorrige() { ConfirmarMovida(true); }
        [RelayCommand]
        void MovidaCancela()
        {
            MovidaAbierta = false;
            _movidaPendiente = null;
            ArmarCalendario(); // el tablero vuelve a su sitio; el panel sigue como estaba.
        }
        public List<ComboItem> EvItems { get; private set; }
        /// <summary>
        /// Hidden for non-crew classes, and for crew events only when the event is a plan already
        /// marked done.
        /// </summary>
        public bool EvVerPartida { get { return EvClase == "cuadrilla" && (!EvEsPlan || !EvHecha); } }
        public List<ComboItem> EvInconvenientes { get; private set; }
        /// <summary>
        /// Count &gt; 1 because index 0 is always the "(Ninguno)" placeholder, so at least one real
        /// incident must exist.
        /// </summary>
        public bool EvVerInconveniente { get { return EvVerCumplimiento && (EvNcEmpresa || EvNcMandante) && EvInconvenientes.Count > 1; } }
        long? InconvenienteElegido()
        {
            // An incident counts only while a company or client non-compliance flag is set; the
            // placeholder's Id 0 yields null.
            var a = EvNcEmpresa || EvNcMandante ? EvInconveniente : null;
            return a is { Id: > 0 } ? a.Id : null;
        }
        void InconvenientesDeLaObra(long? obraId, long? elegido = null)
        {
            // Lo elegido queda siempre en la lista aunque tenga más de 90 días.
            var antes = _evCargando;
            // Saves and restores the previous flag instead of forcing false, so a call inside
            // another load keeps it raised.
            _evCargando = true;
            // The placeholder goes first, so EvInconvenientes[0] always exists even when the query
            // fails or the obra is unset.
            var lista = new List<ComboItem> { new ComboItem(0, "(Ninguno)") };
            _evInconvTextos = new Dictionary<long, string>();
            try
            {
                if (obraId is { } o && o > 0)
                {
                    using var c = Db.Open();
                    // Keeps incidents from the last 90 days plus the chosen one, newest first and,
                    // for the same date, higher Id first.
                    foreach (var i in TerrenoService.Inconvenientes(c, o).Where(i => i.Fecha >= DateTime.Today.AddDays(-90) || i.Id == elegido).OrderByDescending(i => i.Fecha).ThenByDescending(i => i.Id))
                    {
                        var d = i.Descripcion.Trim() + (i.Lugar.Length > 0 ? " (" + i.Lugar + ")" : "");
                        _evInconvTextos[i.Id] = d;
                        // The label shows number, day-month, the description cut to 70 characters
                        // plus "…", and " · resuelto" when closed. For example, a 100-character
                        // text shows its first 70. The full text stays in _evInconvTextos by Id.
                        lista.Add(new ComboItem(i.Id, $"N° {i.Id} · {i.Fecha:dd-MM} · {(d.Length > 70 ? d[..70] + "…" : d)}{(i.Abierto ? "" : " · resuelto")}"));
                    }
                }
            }
            catch { }
            EvInconvenientes = lista;
            OnPropertyChanged(nameof(EvInconvenientes));
            // Falls back to the placeholder when nothing was chosen or the chosen Id is not in the
            // list.
            EvInconveniente = EvInconvenientes.FirstOrDefault(x => x.Id == elegido) ?? EvInconvenientes[0];
            _evCargando = antes;
            OnPropertyChanged(nameof(EvVerInconveniente));
        }
        void PartidasDeLaObra()
        {
            // Id 0 means a free-text activity; the obra's items follow as "Grupo · Nombre", or
            // just Nombre when the group is empty.
            var lista = new List<ComboItem> { new ComboItem(0, "Otra actividad (se escribe abajo)") };
            try
            {
                if (EvObra is { Id: > 0 } o)
                {
                    using var c = Db.Open();
                    lista.AddRange(TerrenoService.ItemsDeObra(c, o.Id).Select(it => new ComboItem(it.Id, (it.Grupo.Length > 0 ? it.Grupo + " · " : "") + it.Nombre)));
                }
            }
            catch { }
            EvItems = lista;
            OnPropertyChanged(nameof(EvItems));
            // Always resets the item to the placeholder, so callers that restore an item must set
            // EvItem afterwards, as CargarEdicionPrograma does.
            EvItem = EvItems[0];
        }

        public ObservableCollection<PersonaDia> EvPersonal { get; }
        public ObservableCollection<PartidaPanel> EvPartidas { get; }
        public bool EvVerPersonal { get { return (EvClase is "cuadrilla" or "tarea") && EvPersonal.Count > 0; } }

        void FiltrarPersonal()
        {
            var q = (EvBuscarPersona ?? "").Trim();
            // Marked people stay visible under any query, so a filter never hides a selection.
            // Name and role are matched case-insensitively in the current culture.
            foreach (var p in EvPersonal)
                p.Visible = q.Length == 0 || p.Marcado || p.Nombre.Contains(q, StringComparison.CurrentCultureIgnoreCase) || p.Rol.Contains(q, StringComparison.CurrentCultureIgnoreCase);
        }
        public bool EvVerCargarCuadrilla { get { return EvClase == "tarea" && EvPersonal.Count > 0; } }
        public string EvTituloPersonal { get { return EvClase == "cuadrilla" ? "Personal de ese día (la cuadrilla es flexible: marca quiénes van)" : "Mano de obra (quiénes la ejecutan)"; } }

        /// <summary>
        /// Marks every listed worker in the crew. With limpiar it unmarks everyone else; without
        /// it, earlier marks are kept. An unknown crew gives an empty set, so with limpiar everyone
        /// ends unmarked.
        /// </summary>
        void MarcarCuadrilla(long cuadrillaId, bool limpiar)
        {
            if (cuadrillaId <= 0) return;
            try
            {
                using var c = Db.Open();
                var miembros = TerrenoService.Cuadrillas(c, false).FirstOrDefault(x => x.Id == cuadrillaId)?.Miembros.Select(m => m.TrabajadorId).ToHashSet() ?? new HashSet<long>();
                foreach (var p in EvPersonal)
                    if (miembros.Contains(p.Id)) p.Marcado = true;
                    else if (limpiar) p.Marcado = false;
            }
            catch { /* la lista de trabajadores queda como estaba */ }
        }

        bool HorasExtraDelPanel(out double horas)
        {
            horas = 0;
            // Blank text is valid and means 0 hours. Otherwise the number must parse and lie
            // between 0 and 15 inclusive, so "16" is rejected.
            return EvHorasExtraTxt.Trim().Length == 0 || (InvComun.LeerNumero(EvHorasExtraTxt, out horas) && horas >= 0 && horas <= 15);
        }

        // Además del resumen, el costo programado del personal marcado, sobre el valor que cada uno
        // trae; sin terr_costos no se calcula.
        public string EvPersonalTxt
        {
            get
            {
                var marcados = EvPersonal.Where(x => x.Marcado).ToList();
                if (marcados.Count == 0) return "Nadie marcado";
                string N(double v) => v.ToString("#,##0.#", InvComun.Cl);
                if (EvFecha is not { } fi) return $"{marcados.Count} persona{(marcados.Count == 1 ? "" : "s")}";
                // The range end is EvHasta only when the range is shown and falls after the start
                // date; otherwise the range is the start day alone.
                var hasta = (EvVerHasta && EvHasta is { } hh && hh.Date > fi.Date ? hh : fi).Date;
                HorasExtraDelPanel(out var ext);
                var p = RecordatoriosService.ParametrosDeHh();
                var c = RecordatoriosService.CalcularHh(marcados.Count, fi, hasta, ext, p);
                var txt = $"{marcados.Count} persona{(marcados.Count == 1 ? "" : "s")} · {c.Dias} día{(c.Dias == 1 ? "" : "s")} · {N(c.Ordinarias)} horas hombre ordinarias" + (c.Extraordinarias > 0 ? $" + {N(c.Extraordinarias)} extraordinarias" : "") + $" (jornada" + $" de {N(p.Jornada)} h, {p.DiasOrdinariosTxt})";
                if (Session.HasPerm("terr_costos"))
                {
                    var valores = TerrenoService.ValoresHh();
                    // Equivalent hours are computed once for a single person and multiplied by
                    // each marked worker's value. Workers without a value add 0, and the cost is
                    // appended only when the total is above 0.
                    var porPersona = RecordatoriosService.CalcularHh(1, fi, hasta, ext, p).Equivalentes(p);
                    var costo = marcados.Sum(x => valores.TryGetValue(x.Id, out var v) ? v * porPersona : 0d);
                    if (costo > 0) txt += " · costo programado " + Plata(costo);
                }
                return txt;
            }
        }
        // Parámetros de horas hombre del panel: jornada, sábado ordinario y recargo de la hora extraordinaria.
        void LeerParametrosHh()
        {
            var p = RecordatoriosService.ParametrosDeHh();
            JornadaTxt = p.Jornada.ToString("0.#", InvComun.Cl);
            SabadoOrdinario = p.SabadoOrdinario;
            RecargoTxt = p.RecargoPct.ToString("0.#", InvComun.Cl);
        }
        [RelayCommand]
        void GuardarParametrosHh()
        {
            // El check reemplaza la lista de días: con el check marcado el sábado es ordinario, si no extraordinario.
            if (!InvComun.LeerNumero(JornadaTxt, out var jornada) || !InvComun.LeerNumero(RecargoTxt.Replace("%", ""), out var recargo)) { Avisar("Revisa las horas de la jornada y el recargo: van en números.", true); return; }
            var error = RecordatoriosService.FijarParametrosHh(jornada, SabadoOrdinario, recargo);
            // A non-null string from the service is a validation message and stops the save.
            if (error != null) { Avisar(error, true); return; }
            // The calendar and the personnel summary are rebuilt so that the new parameters show
            // at once. The confirmation reads the stored values back rather than echoing the text
            // fields.
            ArmarCalendario();
            OnPropertyChanged(nameof(EvPersonalTxt));
            var p = RecordatoriosService.ParametrosDeHh();
            Avisar($"Horas hombre: jornada ordinaria de {p.Jornada.ToString("0.#", InvComun.Cl)} h de {p.DiasOrdinariosTxt}; la hora extraordinaria lleva {p.RecargoPct.ToString("0.#", InvComun.Cl)} % de recargo.", false);
        }

        // Los lugares (torre y piso) pendientes de la partida elegida; con la lista vacía se
        // escriben Torre y Zona a mano.
        public List<TerrenoService.LugarPartida> EvLugares { get; private set; }
        /// <summary>
        /// When EvVerPartida holds, exactly one of the place list and the manual Torre/Zona fields
        /// is shown.
        /// </summary>
        public bool EvVerLugares { get { return EvVerPartida && EvLugares.Count > 0; } }

        public bool EvVerTorreZona { get { return EvVerPartida && EvLugares.Count == 0; } }

        void LugaresDeLaPartida()
        {
            var antes = _evCargando; _evCargando = true;
            // Without a real obra and item, the list is empty and Torre/Zona are typed by hand.
            var lista = EvObra is { Id: > 0 } o && EvItem is { Id: > 0 } i
                ? TerrenoService.LugaresPendientes(o.Id, i.Id)
                : new List<TerrenoService.LugarPartida>();
            // Non-numeric zone text parses as 0.
            int.TryParse(EvZonaNum.Trim(), out var zonaActual);
            // When the current place is missing from a non-empty list, it is inserted first so it
            // stays selectable. For example, with tower B, zone 3 and a list of (A,1),(A,2), the
            // list becomes (B,3),(A,1),(A,2) and (B,3) is selected.
            if ((EvTorre.Trim().Length > 0 || zonaActual > 0) && lista.Count > 0 && !lista.Any(l => l.Torre == EvTorre.Trim() && l.Piso == zonaActual))
                lista.Insert(0, new TerrenoService.LugarPartida(EvTorre.Trim(), zonaActual));
            EvLugares = lista;
            OnPropertyChanged(nameof(EvLugares));
            EvLugar = lista.FirstOrDefault(l => l.Torre == EvTorre.Trim() && l.Piso == zonaActual);
            _evCargando = antes;
            // Solo un lugar en lista: ése va precargado (se puede cambiar igual).
            if (!_evCargando && EvLugar == null && lista.Count == 1) EvLugar = lista[0];
            OnPropertyChanged(nameof(EvVerLugares));
            OnPropertyChanged(nameof(EvVerTorreZona));
        }

        public IBrush? EvAvanceObraColor { get { return RecordatoriosViewModel.ColorAvance(EvAvanceObraPct); } }

        public string EvTextoHecha { get { return EvHecha ? "Hecha · volver a pendiente" : "Marcar hecha"; } }

        // Vuelve el panel a "nada elegido" al cambiar de ficha.
        void LimpiarDetalle()
        {
            EvPersonal.Clear(); EvPartidas.Clear(); EvVerAvanceObra = false; EvHorasExtraTxt = ""; EvHecha = false;
            EvAvanceObraTxt = ""; EvAvanceObraPct = 0;
        }

        // El personal del panel: los elegidos del plan o, sin ellos, la plantilla de la cuadrilla
        // marcada; primero los de la cuadrilla con su rol, luego el resto.
        void ArmarPersonalEv(SqliteConnection cn, long cuadrillaId, IReadOnlyList<long> elegidos)
        {
            // Plan-chosen workers win over the crew template; the template is used only when the
            // plan chose nobody.
            EvPersonal.Clear();
            var deLaCuadrilla = TerrenoService.Cuadrillas(cn).FirstOrDefault(c => c.Id == cuadrillaId)?.Miembros.ToDictionary(m => m.TrabajadorId, m => m.RolNombre) ?? new Dictionary<long, string>();
            var marcados = elegidos.Count > 0 ? elegidos.ToHashSet() : deLaCuadrilla.Keys.ToHashSet();
            // Crew members come first (true sorts before false descending), then alphabetically.
            // Items with Id ≤ 0 are dropped from the worker combo.
            foreach (var t in TerrenoComun.ComboTrabajadores(true).Where(x => x.Id > 0).OrderByDescending(x => deLaCuadrilla.ContainsKey(x.Id)).ThenBy(x => x.Nombre))
            {
                var p = new PersonaDia { Id = t.Id, Nombre = t.Nombre, Rol = deLaCuadrilla.TryGetValue(t.Id, out var r) ? r : "", Marcado = marcados.Contains(t.Id) };
                // Every change to a person refreshes the summary text, so marking updates hours
                // and cost immediately.
                p.PropertyChanged += (_, _) => OnPropertyChanged(nameof(EvPersonalTxt));
                EvPersonal.Add(p);
            }
            foreach (var n in new[] { nameof(EvVerPersonal), nameof(EvVerCargarCuadrilla), nameof(EvPersonalTxt), nameof(EvTituloPersonal) })
                OnPropertyChanged(n);
            // A pending search is cleared; otherwise the filter is reapplied directly so the new
            // rows get their visibility.
            if (EvBuscarPersona.Length > 0) EvBuscarPersona = ""; else FiltrarPersonal();
        }

        // Carga en el panel la actividad del programa que está detrás del plan: cuadrilla, partida y lugar.
        void CargarEdicionPrograma(PrivoRix.Services.RecordatoriosService.Recordatorio r)
        {
            // The flag stays raised for the whole load and is set to false, not restored, in
            // finally, even on the early return when the activity is not found.
            _evCargando = true;
            try
            {
                CombosPlan();
                // Maps the plan entry to the real program activity Id, which is then looked up on
                // the plan's own date. A missing date makes .Value throw, which the catch absorbs.
                var (_, real) = TerrenoService.OrigenPlan(r.Id);
                using var cn = Db.Open();
                if (TerrenoService.Programa(cn, r.Fecha!.Value, r.Fecha!.Value).FirstOrDefault(x => x.Id == real) is not { } a) return;
                // A crew the combo does not offer is prepended so the activity's crew can still be
                // selected.
                if (EvCuadrillas.All(c => c.Id != a.CuadrillaId))
                { EvCuadrillas = EvCuadrillas.Prepend(new ComboItem(a.CuadrillaId, a.Cuadrilla)).ToList(); OnPropertyChanged(nameof(EvCuadrillas)); }
                EvCuadrilla = EvCuadrillas.First(c => c.Id == a.CuadrillaId);
                EvTorre = a.Torre; EvZonaNum = a.Piso > 0 ? a.Piso.ToString() : "";
                PartidasDeLaObra();
                EvItem = EvItems.FirstOrDefault(i => i.Id == a.ItemId.GetValueOrDefault()) ?? EvItems[0];
                EvTitulo = a.Actividad;
                // Tower and zone are written again after the item is chosen, right before
                // LugaresDeLaPartida reads them.
                EvTorre = a.Torre; EvZonaNum = a.Piso > 0 ? a.Piso.ToString() : "";
                LugaresDeLaPartida();
            }
            catch { /* el formulario queda como estaba si el plan no responde */ }
            finally { _evCargando = false; }
        }

        /// <summary>
        /// Returns an error message or the result of EditarPrograma. Crew and zone are checked only
        /// for events not done, so a done event always saves zone 0 and a blank zone also gives 0.
        /// </summary>
        string GuardarPrograma(long idPlan)
        {
            int zona = 0;
            if (!EvHecha)
            {
                if (EvCuadrilla is not { Id: > 0 }) return "Elige la cuadrilla.";
                if (EvZonaNum.Trim().Length > 0 && !int.TryParse(EvZonaNum.Trim(), out zona)) return "La zona es un número.";
            }
            var elegidos = EvPersonal.Where(x => x.Marcado).Select(x => x.Id).ToList();
            // At least one marked person is required, whether or not the event is done.
            if (elegidos.Count == 0) return "Marca al menos a una persona que trabaje ese día.";
            var (_, real) = TerrenoService.OrigenPlan(idPlan);
            var actual = TerrenoService.PlanCompleto().FirstOrDefault(x => x.Id == idPlan);
            // A day change on a pending event is first moved in the plan, as a correction when
            // that reason was chosen; any error stops the save.
            if (!EvHecha && actual?.Fecha is { } fOld && EvFecha is { } fNew && fOld.Date != fNew.Date && TerrenoService.MoverEnPlan(idPlan, fNew, EvMotivoDia == "corrige") is { } err) return err;
            // The placeholder item (Id 0) is saved as null, and a missing date falls back to
            // today.
            return TerrenoService.EditarPrograma(real, EvFecha ?? DateTime.Today, EvCuadrilla?.Id ?? 0, EvItem is { Id: > 0 } ? EvItem.Id : null, EvTitulo, EvTorre, zona, EvNotas, elegidos);
        }
        public string TituloPagina { get { return SoloPlan ? "Programa de trabajo" : Titulo; } }
        public bool VerModos { get { return !SoloPlan; } }
        // Si el usuario puede editar el plan: fuera del modo de solo plan siempre; en él, con
        // terr_editar o el permiso de los tableros.
        public bool PuedeEditarPlan { get { return !SoloPlan || Session.HasPerm("terr_editar") || Session.HasPerm(Permiso); } }
        /// <summary>
        /// Copying a week needs the week view and plan edit rights.
        /// </summary>
        public bool VerCopiarSemana { get { return EsSemana && PuedeEditarPlan; } }
    }
}
