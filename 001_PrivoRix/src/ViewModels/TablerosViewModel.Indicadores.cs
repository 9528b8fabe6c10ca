using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using System.Linq;
using PrivoRix.Data;
using PrivoRix.Models;
using Microsoft.Data.Sqlite;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class TablerosViewModel : ViewModelBase
{
        // La parte de CALENDARIO: las fechas de cada recordatorio / evento.
        private System.Collections.Generic.List<TarjetaTablero> TareasYEventos()
        {
            // Any failure while loading gives an empty calendar instead of an exception reaching
            // the view.
            try
            {
                RecordatoriosService.ListasIniciales();
                // Maps each list Id to its parsed color. Activities with no ListaId look up key 0,
                // and GetValueOrDefault gives the default when no list has that Id.
                var listas = RecordatoriosService.Listas().ToDictionary(l => l.Id, l => ListaColor.Parse(l.Color));
                var tipos = FiltrosTipo.ToDictionary(f => f.Clave, f => f);
                ObrasCal(); // la lista de obras del filtro (carga la primera vez)
                // Id 0 is the "Todas las obras" row that ObrasCal puts first, so no site is
                // selected when CalObra is null or that row is chosen.
                var obraF = CalObra?.Id ?? 0L;

                // Las actividades que tienen fecha.
                var del = TerrenoService.PlanCompleto().Where(r => r.Fecha != null).ToList();
                // Each type chip counts every dated activity before the type, priority, site and
                // privacy filters run, so a chip keeps its count while it is switched off.
                foreach (var f in FiltrosTipo)
                    f.Cuenta = del.Count(r => f.Monta(r.Tipo, r.Categoria, listas.GetValueOrDefault(r.ListaId ?? 0)));

                // Private rows pass only when PareceMia matches YoTrabajador. When FiltrosTipo or
                // FiltrosPrioridad is empty, that filter is skipped and every row passes; an
                // inactive chip hides its rows.
                return del
                    .Where(r => (!r.Privada || r.PareceMia(YoTrabajador))
                        && (tipos.Count == 0 || tipos.TryGetValue(TipoDe(r.Tipo), out var ft) && ft.Activo)
                        && (FiltrosPrioridad.Count == 0 || FiltrosPrioridad.FirstOrDefault(f => f.Clave == PrioridadDe(r.Prioridad)) is { } fp && fp.Activo)
                        // Obra: "Todas las obras" es 0.
                        && (obraF == 0 || r.ObraId == obraF))
                    .Select(r => { var t = Resumir(r, listas); t.NcEmpresa = r.NcEmpresa; t.NcMandante = r.NcMandante; return t; })
                    // El filtro de KPI se aplica DESPUÉS de calcular las etiquetas (por eso lleva esas columnas): si no
                    // las tarjetas filtradas perderían la tica de no cumplida o reprogramada.
                    .Where(t => FiltroKpi switch
                    {
                        null            => true,
                        "terminadas"    => t.Terminada,
                        "nocumplidas"   => t.NoCumplida || t.Reprogramada,
                        "reprogramadas" => t.Reprogramada,
                        _               => true,
                    })
                    .ToList();
            }
            catch { return new System.Collections.Generic.List<TarjetaTablero>(); }
        }
}

public partial class TablerosViewModel
        {
        // ---------------- Tablero principal: indicadores -------------------------------

     
        // El filtro KPI en vigor: "terminadas", "nocumplidas" y "reprogramadas".
        public string FiltroKpiTxt => FiltroKpi switch
        {
            "terminadas"    => "Terminadas",
            "nocumplidas"   => "No cumplidos (NC)",
            "reprogramadas" => "Reprogramadas",
            _               => "",
        };

        public bool HayFiltroKpi => FiltroKpi != null;


        public Avalonia.Media.IBrush ColorCumplimiento => CumpleMeta ? Paleta.Verde : Paleta.Rojo;

        // Llena los cuadros de arriba del KPI.
        private void Indicadores(DateTime inicio, DateTime fin)
        {
            // If a query fails, the boxes keep their previous values.
            try
            {
                var hoy = DateTime.Today;
                // Uses the same site filter as the calendar, so the boxes and the cards cover the
                // same site.
                var obraF = CalObra?.Id ?? 0L;
                // Los filtros multiselect: null es "todos / ninguno".
                var tiposOn = FiltrosTipo.Count == 0 ? null : FiltrosTipo.Where(f => f.Activo).Select(f => f.Clave).ToHashSet();
                // A null set means no priority chips exist and every row passes. A set with no
                // active keys hides everything.
                var priosOn = FiltrosPrioridad.Count == 0 ? null : FiltrosPrioridad.Where(f => f.Activo).Select(f => f.Clave).ToHashSet();

                // Las actividades del período, sin las privadas ni las hijas, con la obra y los dos multiselect de la grilla.
                // Los cuadros no filtran por "terminadas": miden la carga del día y el cumplimiento pide verlas.
                _delPeriodo = TerrenoService.PlanCompleto()
                    .Where(r => !r.Privada && r.PadreId == null && r.Fecha is { } f && f.Date >= inicio.Date && f.Date <= fin.Date
                        && (obraF == 0 || r.ObraId == obraF)
                        && (tiposOn == null || tiposOn.Contains(TipoDe(r.Tipo)))
                        && (priosOn == null || priosOn.Contains(PrioridadDe(r.Prioridad))))
                    .ToList();

                var terminadas = _delPeriodo.Count(r => r.Terminado);
                // A non-compliant activity depends on the day passed in, so every count here uses
                // the same "hoy" taken once at the start.
                var noC = _delPeriodo.Count(r => r.NoCumplida(hoy));
                KTerminadas = terminadas.ToString();
                KNoCumplidas = noC.ToString();

                var reprog = _delPeriodo.Count(r => r.Reprogramada);
                KReprogramadas = reprog.ToString();
                // Sums the day moves of the rescheduled activities only. An activity moved three
                // times adds 3 here but only 1 to KReprogramadas.
                var movidas = _delPeriodo.Where(r => r.Reprogramada).Sum(r => r.Reprogramaciones);
                KReprogramadasSub = movidas switch
                {
                    0 => "se movieron de día",
                    1 => "1 cambio de día",
                    _ => $"{movidas} cambios de día en total",
                };

                // % Cumplimiento: terminadas sobre las que debían (las terminadas, las de hasta hoy y las NC).
                var debian = _delPeriodo.Where(r => r.Terminado || r.Fecha!.Value.Date <= hoy || r.NcEmpresa || r.NcMandante).ToList();
                // Example: 12 activities were due and 9 are finished, so 9 * 100.0 / 12 = 75. The
                // 100.0 keeps the division in floating point.
                var pct = debian.Count > 0 ? debian.Count(r => r.Terminado) * 100.0 / debian.Count : 0;
                // Formatting with "0" in es-CL rounds to whole percent, so 74.6 shows as "75 %".
                // With nothing due the box shows a dash.
                KCumplimiento = debian.Count > 0 ? pct.ToString("0", System.Globalization.CultureInfo.GetCultureInfo("es-CL")) + " %" : "—";
                // An empty period counts as meeting the target, so the box turns green instead of
                // red when nothing was due.
                CumpleMeta = debian.Count == 0 || pct >= Meta;
                KCumplimientoSub = debian.Count == 0 ? $"meta {Meta} %" : CumpleMeta ? $"cumple la meta de {Meta} %" : $"bajo la meta de {Meta} %";
                MetaTxt = Meta.ToString();
            }
            catch { }
        }

        // Guardar la meta del cuadro.
        [RelayCommand]
        private void GuardarMeta()
        {
            // Accepts input such as " 85 % " by trimming the spaces and a trailing percent sign
            // before parsing.
            var m = MetaTxt.Trim().TrimEnd('%').Trim();
            // A text that is not an integer, or one that FijarMeta returns an error for, is
            // rejected. Meta stays unchanged in both cases.
            if (!int.TryParse(m, out var v) || RecordatoriosService.FijarMeta(v) != null) { Avisar("La meta va de 1 a 100 %.", true); return; }
            Meta = v;
            // The calendar is rebuilt after Meta changes so each card's mark is compared with the
            // new target.
            ArmarCalendario();   // la tica de cada evento depende de esta meta
            Avisar($"Meta de cumplimiento: {v} % de las actividades.", false);
        }

        // ---------------- Detalle del KPI (clic en un cuadro) --------------------------

        // Las actividades del período, leídas con FilaCumplimiento.
        public System.Collections.ObjectModel.ObservableCollection<FilaCumplimiento> KpiFilas { get; } = new();

        [RelayCommand]
        private void CerrarKpi() => KpiAbierto = false;

        // Un clic en una fila abre esa actividad.
        public void AbrirDesdeTabla(FilaCumplimiento f)
        {
            // The KPI detail is closed first so the activity form is not covered by it.
            KpiAbierto = false;
            AbrirEvento(new TarjetaTablero { RecordatorioId = f.R.Id, Titulo = f.R.Titulo });
        }

        // El boton VER EN CALENDARIO cierra la lectura y filtra los pendientes a los del KPI que se está viendo.
        // "todas" es el caso sin filtro: se limpia.
        [RelayCommand]
        private void VerKpiEnCalendario()
        {
            KpiAbierto = false;
            // Opening from the "todas" box clears the filter, because null is how the calendar
            // means "no KPI filter".
            FiltroKpi = KpiClave == "todas" ? null : KpiClave;
        }

        [RelayCommand]
        private void QuitarFiltroKpi() => FiltroKpi = null;

}

public partial class TablerosViewModel
{
        // ---------------- Formulario de nueva actividad -------------------------------

      
        public bool EvEsPrivada { get => EvClase == "privada"; set { if (value) EvClase = "privada"; } }
        // Se puede asignar quién la hace salvo en las del plan.
        public bool EvVerAsignar => !EvEsPlan;

        // Para quién es la tarea.
        public bool EvEsCuadrilla { get => EvClase == "cuadrilla"; set { if (value) EvClase = "cuadrilla"; } }
        public bool EvEsPersonal { get => EvClase == "personal"; set { if (value) EvClase = "personal"; } }
        // El selector de clase se oculta en las del plan.
        public bool EvVerClases => !EvEsPlan;
        public bool EvVerPlanilla => !EvEsPlan && EvClase is "tarea" or "privada";
        public bool EvVerHasta => !EvEsPlan && EvClase != "personal";
        // El % de cumplimiento: en las del plan y en las tareas puntuales.
        public bool EvVerCumplimiento => EvEsPlan || EvClase == "tarea";

        // "Quitar" solo al editar, con permiso, y no en las del plan ya hechas.
        public bool EvPuedeQuitar => EvEditando && PuedeEditarPlan && (!EvEsPlan || !EvHecha);
        /// <summary>
        /// Plan activities keep a fixed title, except crew activities that are not yet done.
        /// </summary>
        public bool EvTituloFijo => EvEsPlan && (EvClase != "cuadrilla" || EvHecha);

        // Una línea que explica al lado del título qué pasa al guardar, según a quién va la tarea.
        public string EvAyudaClase => EvEsPlan ? "" : EvClase switch
        {
            "cuadrilla" => EvEditando ? "Al guardar pasa al Programa de trabajo de la cuadrilla y le llega a su teléfono (Mi jornada)."
                                      : "Queda en el Programa de trabajo de la cuadrilla y le llega a su teléfono (Mi jornada).",
            "personal"  => EvEditando ? "Al guardar pasa a ser una tarea de esa persona: le llega a su teléfono."
                                      : "Queda entre las tareas de esa persona, le llega a su teléfono y cuenta en el ranking de eficiencia.",
            "privada"   => "Solo la ves tú: no aparece para nadie más, no cuenta en el cumplimiento y no sale en el Gantt.",
            _           => "",
        };

        // Los combos de Cuadrilla y Trabajador.
        public System.Collections.Generic.List<PrivoRix.Models.ComboItem> EvCuadrillas { get; private set; } = new();
        public System.Collections.Generic.List<PrivoRix.Models.ComboItem> EvTrabajadores { get; private set; } = new();

        // Elige para quién es la tarea.
        [RelayCommand]
        private void ElegirClase(string c)
        {
            // Any other value is ignored, so EvClase only ever holds one of these four classes.
            if (c != "tarea" && c != "cuadrilla" && c != "personal" && c != "privada") return;
            EvClase = c;
            if (c == "cuadrilla")
            {
                PartidasDeLaObra();
                // Staff is loaded only when a real crew (Id above 0) is already chosen.
                if (EvCuadrilla is { Id: > 0 } cu)  // el personal de la cuadrilla
                {
                    // Staff loading errors are swallowed, so switching class still works without
                    // the database.
                    try { using var cn = Db.Open(); ArmarPersonalEv(cn, cu.Id, []); } catch { }
                }
            }
            OnPropertyChanged(nameof(EvTituloPersonal));   // el rótulo de "Quiénes participan" depende de la clase
            OnPropertyChanged(nameof(EvPersonalTxt));
        }

        private void CombosPlan()
        {
            try
            {
                using var cn = Db.Open();
                // If the crew query fails, the combo is left empty instead of keeping an old list.
                EvCuadrillas = TerrenoService.Cuadrillas(cn, true).Select(c => new PrivoRix.Models.ComboItem(c.Id, c.Rotulo)).ToList();
            }
            catch { EvCuadrillas = new(); }
            // Sin la fila vacía.
            EvTrabajadores = TerrenoComun.ComboTrabajadores(true, "").Where(x => x.Id > 0).ToList();
            OnPropertyChanged(nameof(EvCuadrillas));
            OnPropertyChanged(nameof(EvTrabajadores));
        }

        public System.Collections.Generic.List<PrivoRix.Models.ComboItem> EvListas { get; private set; } = new();
        public System.Collections.Generic.IReadOnlyList<string> Prioridades { get; } = new[] { "Normal", "Alta" };
        // El color según donde va el % escrito (se recalcula al cambiarlo).
        public Avalonia.Media.IBrush EvColorAvance => RecordatoriosViewModel.ColorAvance(EvAvance);
        public string EvAvanceTxt => $"{Math.Round(EvAvance):0} %";

        // Vuelve a escribir el número del cuadro con el avance redondeado, sin que el cambio rebote.
        public void FijarAvanceEscrito() { _sincronizandoAvance = true; EvAvanceNum = Math.Round(EvAvance).ToString("0"); _sincronizandoAvance = false; }
        // Para el <RadioButton IsChecked>.
        public bool EvEsTarea { get => EvClase == "tarea"; set { if (value) EvClase = "tarea"; } }

        // ---------- Avance y causas del incumplimiento --------------------------------

        // Agrega una CAUSA a lo escrito, separada por un punto. Si ya estaba, no la repite.
        private static string Sumar(string texto, string causa)
        {
            var t = texto.Trim();
            // Text that is only spaces is replaced by the cause alone.
            if (t.Length == 0) return causa;
            // The check ignores case and looks for the cause anywhere in the text, so a cause
            // already written as part of a longer sentence is also not added again.
            if (texto.Contains(causa, StringComparison.OrdinalIgnoreCase)) return texto;  // no la repite
            // Removes trailing dots before joining, so "Lluvia." plus a new cause gives "Lluvia.
            // <cause>" with no double dot.
            return texto.TrimEnd().TrimEnd('.') + ". " + causa;
        }

        // Las causas que pone la empresa.
        public System.Collections.Generic.IReadOnlyList<string> CausasEmpresa { get; } = new[] {
            "Atraso del mandante (coordinación del recinto, charla de seguridad o acceso)",
            "Falta de documentación, planos o presupuesto aprobado para ejecutar",
            "Falta de insumos o llegada de material atrasada",
            "Falta de herramientas, equipos o maquinaria en buen estado",
            "Falta de personal o atraso en la llegada de la cuadrilla",
            "Trabajos no programados solicitados por el mandante",
            "Inclemencias del tiempo",
            "Corte de suministro eléctrico o falla en herramientas propias",
        };
        /// <summary>
        /// NombreEmpresa opens the database when the view model is built, once per instance.
        /// </summary>
        public string TextoNcEmpresa { get; } = "No cumplimiento atribuible a CYTENIX SPA (causales a) g. y k. del Anexo TyC " + NombreEmpresa() + ")";

        // El nombre de la empresa, el mismo que va en la cláusula de los Términos y Condiciones.
        private static string NombreEmpresa()
        {
            try
            {
                using var cn = Db.Open();
                // Prefers the trade name and falls back to the legal name when the trade name is
                // blank. A null result is treated as empty.
                var n = Db.Scalar<string>(cn, "SELECT COALESCE(NULLIF(TRIM(nombre_fantasia),''), nombre) FROM config_empresa LIMIT 1") ?? "";
                // Any blank value or database error gives the generic "la empresa".
                return n.Trim().Length > 0 ? n.Trim() : "la empresa";
            }
            catch { return "la empresa"; }
        }

        // Las causas que pone el MANDANTE.
        public System.Collections.Generic.IReadOnlyList<string> CausasMandante { get; } = new[] {
            "CAUSA TAno7 - Falla en tablero eléctrico del cliente",               // 1
            "CAUSA TAno7 - Daño interno a instalaciones eléctricas del cliente",  // 2
            "CAUSA TAno7 - Corte de servicio eléctrico (CLIENTE)",                // 3
            "CAUSA TAno7 - Falta de herramientas en buen estado (CLIENTE)",       // 4
            "CAUSA TAno7 - Falta de personal técnico apoyo (CLIENTE)",            // 5
            "CAUSA TAno7 - Falta de visto bueno (CLIENTE)",                       // 6
            "CAUSA TAno7 - Sin equipo multitester funcional (CLIENTE)",           // 7
            "CAUSA T07 - Faltó el material / los repuestos (los puso la empresa)",  // 8
            "CAUSA T07 - Me sacaron de la obra por otra urgencia",                  // 9
            "CAUSA T07 - Se equivocó la dirección o el lugar",                      // 10
            "CAUSA TAno7 - Otros eventos no atribuibles a CyteNix SpA",         // 11
            "CAUSA T13 - Rechazada sin especificar motivo",                       // 12
        };

        // ---------- Obras y zonas de trabajo ------------------------------------------

        // Las obras que se le pueden asignar a una actividad.
        public System.Collections.Generic.List<PrivoRix.Models.ComboItem> EvObras { get; private set; } = new();

        // Las obras del menú del calendario ("Todas las obras" arriba del todo) y las del formulario ("(Sin obra)" arriba del todo).
        public System.Collections.Generic.List<PrivoRix.Models.ComboItem> CalObras { get; private set; } = new();
        private void ObrasCal()
        {
            // Only the first call fills the lists. Later calls return at once, even if the site
            // list was empty.
            if (CalObras.Count > 0) return;   // una sola consulta por carga de la página
            // Sites with an empty code show only their name. Otherwise they show "code · name".
            var obras = TerrenoService.Obras(true).Select(o => new PrivoRix.Models.ComboItem(o.Id, o.Codigo.Length > 0 ? o.Codigo + " · " + o.Nombre : o.Nombre)).ToList();
            CalObras = new[] { new PrivoRix.Models.ComboItem(0, "Todas las obras") }.Concat(obras).ToList();
            EvObras  = new[] { new PrivoRix.Models.ComboItem(0, "(Sin obra)") }.Concat(obras).ToList();
            OnPropertyChanged(nameof(CalObras));
            OnPropertyChanged(nameof(EvObras));
            // Writes the backing field directly so the CalObra setter does not reload the calendar
            // during the first load. Then it raises the notification by hand.
            _calObra = CalObras[0];   // sin avisar: el calendario recién va a cargar
            OnPropertyChanged(nameof(CalObra));
        }

        // Las listas (para el color de la franja y el combo del formulario).
        private void ListasEv()
        {
            RecordatoriosService.ListasIniciales();
            EvListas = RecordatoriosService.Listas().Select(l => new PrivoRix.Models.ComboItem(l.Id, l.Nombre)).ToList();
            OnPropertyChanged(nameof(EvListas));
        }

        // Abre el formulario en blanco. Si llega un día (tic en el calendario), lo deja de ese día.
        public void NuevoEvento(DateTime? dia = null)
        {
            // Users who may not edit the plan get a message, and the form stays closed.
            if (!PuedeEditarPlan) { Avisar("No tienes permiso para programar actividades.", true); return; }
            ListasEv();
            _evId = null; EvEditando = false;
            EvEsPlan = false; EvPlanResumen = ""; EvPlanDestino = ""; EvPlanFechaFija = false;
            EvTituloModal = "Nueva actividad"; EvTitulo = ""; EvNotas = "";
            EvFecha = (dia ?? Ancla).Date; EvFechaInicial = null; EvMotivoDia = "";
            CombosPlan();
            EvCuadrilla = null; EvTrabajador = null; EvItem = null;
            EvTorre = ""; EvZonaNum = ""; EvClase = "tarea";
            LimpiarDetalle();
            EvLista = EvListas.FirstOrDefault();
            // Crew 0 loads an empty staff list for a new activity. A database error leaves the
            // previous list in place.
            try { using var cn = Db.Open(); ArmarPersonalEv(cn, 0, []); } catch { }
            EvPrioridad = 0; EvAvance = 0;
            EvError = ""; EvNcEmpresa = false; EvCausaEmpresa = ""; EvNcMandante = false; EvCausaMandante = ""; EvReprogramadaTxt = "";
            ObrasCal();
            // A new activity starts on the site chosen in the calendar, or on "(Sin obra)" when no
            // site is selected.
            EvObra = EvObras.FirstOrDefault(o => o.Id == (CalObra?.Id ?? 0)) ?? EvObras[0];
            SugerenciasPlan();
            EvFase = ""; EvZona = ""; EvResponsable = ""; EvManoObra = ""; EvHasta = null;
            InconvenientesDeLaObra(EvObra?.Id > 0 ? EvObra.Id : null);
            // In plan-only mode, or when grouping by crew, a new activity starts as a crew
            // activity, overriding the "tarea" set above.
            if (SoloPlan || Agrupar == "cuadrilla") { EvClase = "cuadrilla"; PartidasDeLaObra(); }
            EvAbierto = true;
        }
        [RelayCommand]
        private void NuevoEventoBoton() => NuevoEvento();

        // Abre una actividad que ya existe, con todo lo que tiene.
        public void AbrirEvento(TarjetaTablero t)
        {
            if (t.RecordatorioId is not { } id) return;
            var r = TerrenoService.PlanCompleto().FirstOrDefault(x => x.Id == id);
            // When the activity is no longer in the plan, the form is not opened and the calendar
            // is refreshed so the stale card disappears.
            if (r is null) { ArmarCalendario(); return; }   // ya no existe: se refresca el calendario
            ListasEv(); ObrasCal();
            _evId = id;
            EvEditando = true;
            EvTituloModal = TerrenoService.NombreTipoPlan(r.Tipo);
            EvEsPlan = TerrenoService.EsDelPlan(id);
            // The activity type decides the class first. Privacy is only checked for activities
            // that are neither PROGRAMA nor TAREA_PERSONAL.
            EvClase = r.Tipo == "PROGRAMA" ? "cuadrilla" : r.Tipo == "TAREA_PERSONAL" ? "personal" : r.Privada ? "privada" : "tarea";
            ArmarDetalle(r);   // la planilla de partidas, si la hay
            // A plan activity that is already finished keeps its date fixed.
            EvPlanFechaFija = EvEsPlan && r.Terminado;          // la ya ejecutada no se cambia de día
            EvPlanDestino = r.Tipo == "TAREA_PERSONAL" ? "Tareas del personal" : "";
            EvPlanResumen = EvEsPlan
                ? string.Join("  ·  ", new[] {
                    r.Tipo == "PROGRAMA" ? $"Cuadrilla {r.Responsable}" : $"Asignada a {r.Responsable}",
                    r.ObraId is { } oid ? CalObras.FirstOrDefault(o => o.Id == oid)?.Nombre ?? "" : "",
                    r.ZonaRecinto,
                    !r.Terminado ? (r.Avance == 50 ? "En curso" : "Pendiente") : (r.Tipo == "PROGRAMA" ? "Hecha" : "Terminada") + (r.TerminadoEn is { } tf ? $" el {tf:dd-MM-yyyy}" : ""),
                  }.Where(v => v.Length > 0))
                : "";
            EvTitulo = r.Titulo; EvNotas = r.Notas;
            // EvFechaInicial keeps the loaded date so a later date change can be detected against
            // it.
            EvFecha = r.Fecha; EvFechaInicial = r.Fecha; EvMotivoDia = "";
            // When the saved list no longer exists, the first list is used.
            EvLista = EvListas.FirstOrDefault(l => l.Id == r.ListaId) ?? EvListas.FirstOrDefault();
            EvPrioridad = r.Prioridad; EvAvance = r.Avance;
            EvError = ""; EvNcEmpresa = r.NcEmpresa; EvCausaEmpresa = r.CausaEmpresa; EvNcMandante = r.NcMandante; EvCausaMandante = r.CausaMandante;
            EvReprogramadaTxt = r.Reprogramada ? $"Reprogramada {r.Reprogramaciones} {(r.Reprogramaciones == 1 ? "vez" : "veces")} · día original {r.FechaOriginal:dd-MM-yyyy}" : "";
            ObrasCal();
            EvObra = EvObras.FirstOrDefault(o => o.Id == (r.ObraId ?? 0)) ?? EvObras[0];
            SugerenciasPlan();
            EvFase = r.Fase; EvZona = r.ZonaRecinto; EvResponsable = r.Responsable; EvManoObra = r.ManoObra; EvHasta = r.FechaFin;
            // Only PROGRAMA activities load the extra program edit fields, after the common fields
            // are set.
            if (r.Tipo == "PROGRAMA") CargarEdicionPrograma(r);   // la edición del programa
            InconvenientesDeLaObra(r.ObraId, r.InconvenienteId);
            EvAbierto = true;
        }
        [RelayCommand]
        private void CerrarEvento() => EvAbierto = false;
}
