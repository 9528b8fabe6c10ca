/*
 * Holds the bindable state of the general summary report: display strings, Grafico charts,
 * comparison selectors and projection settings. Every setter goes through SetProperty, which
 * raises PropertyChanged only when the new value differs from the stored one. The AnioProy,
 * MesProySel and IncluirAnioAnterior setters start ActualizarComparativaAsync after a real change.
 * The setter discards the returned task, so it does not wait for the update to finish. The
 * ModoExperto setter calls SnapshotEstado instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Timers;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;

namespace PrivoRix.ViewModels;

public sealed partial class ReporteResumenGeneralViewModel : ObservableObject, IReportePrintable
    {
        /// <summary>
        /// The summary figures are plain strings that start empty, so anything bound to them shows
        /// blank text until they are assigned.
        /// </summary>
        private string _tituloDeudoresAnio = "";
        public string TituloDeudoresAnio { get => _tituloDeudoresAnio; set => SetProperty(ref _tituloDeudoresAnio, value); }
        private string _deudoresAnio = "";
        public string DeudoresAnio { get => _deudoresAnio; set => SetProperty(ref _deudoresAnio, value); }
        private string _deudoresTotal = "";
        public string DeudoresTotal { get => _deudoresTotal; set => SetProperty(ref _deudoresTotal, value); }
        private string _provMes = "";
        public string ProvMes { get => _provMes; set => SetProperty(ref _provMes, value); }
        private string _tituloProvAnio = "";
        public string TituloProvAnio { get => _tituloProvAnio; set => SetProperty(ref _tituloProvAnio, value); }
        private string _provAnio = "";
        public string ProvAnio { get => _provAnio; set => SetProperty(ref _provAnio, value); }
        private string _provTotal = "";
        public string ProvTotal { get => _provTotal; set => SetProperty(ref _provTotal, value); }

        private string _tituloGraficoMes = "";
        public string TituloGraficoMes { get => _tituloGraficoMes; set => SetProperty(ref _tituloGraficoMes, value); }
        /// <summary>
        /// The Grafico properties stay null until a chart is assigned, so bindings must tolerate a
        /// missing chart.
        /// </summary>
        private Grafico? _graficoVentasMes;
        public Grafico? GraficoVentasMes { get => _graficoVentasMes; set => SetProperty(ref _graficoVentasMes, value); }
        private string _tituloGraficoAnio = "";
        public string TituloGraficoAnio { get => _tituloGraficoAnio; set => SetProperty(ref _tituloGraficoAnio, value); }
        private Grafico? _graficoVentasAnio;
        public Grafico? GraficoVentasAnio { get => _graficoVentasAnio; set => SetProperty(ref _graficoVentasAnio, value); }

        /// <summary>
        /// These four integers start at 0 and carry no range check of their own. An index of 0 is a
        /// valid first choice, not a sign that nothing is selected.
        /// </summary>
        private int _compAnioRef;
        public int CompAnioRef { get => _compAnioRef; set => SetProperty(ref _compAnioRef, value); }
        private int _compMesRefIndice;
        public int CompMesRefIndice { get => _compMesRefIndice; set => SetProperty(ref _compMesRefIndice, value); }
        private int _compAnioCmp;
        public int CompAnioCmp { get => _compAnioCmp; set => SetProperty(ref _compAnioCmp, value); }
        private int _compMesCmpIndice;
        public int CompMesCmpIndice { get => _compMesCmpIndice; set => SetProperty(ref _compMesCmpIndice, value); }

        /// <summary>
        /// The list always holds 31 values, 1 through 31, whatever the month. For a 30-day month,
        /// day 31 is still offered.
        /// </summary>
        public IReadOnlyList<int> Dias { get; } = Enumerable.Range(1, 31).ToList();

        /// <summary>
        /// If CompDiaIndice indexes Dias, index 0 maps to day 1 and index 30 to day 31. No bound is
        /// checked here.
        /// </summary>
        private int _compDiaIndice;
        public int CompDiaIndice { get => _compDiaIndice; set => SetProperty(ref _compDiaIndice, value); }

        private Grafico? _graficoComparativa;
        public Grafico? GraficoComparativa { get => _graficoComparativa; set => SetProperty(ref _graficoComparativa, value); }
        private string _compTitulo = "";
        public string CompTitulo { get => _compTitulo; set => SetProperty(ref _compTitulo, value); }
        private string _compLineaBase = "";
        public string CompLineaBase { get => _compLineaBase; set => SetProperty(ref _compLineaBase, value); }
        /// <summary>
        /// When false, CompConResumen keeps its initial value, and the comparison line strings stay
        /// empty until they are assigned.
        /// </summary>
        private bool _compConResumen;
        public bool CompConResumen { get => _compConResumen; set => SetProperty(ref _compConResumen, value); }
        private string _compLineaCmp = "";
        public string CompLineaCmp { get => _compLineaCmp; set => SetProperty(ref _compLineaCmp, value); }
        private string _compDiferencia = "";
        public string CompDiferencia { get => _compDiferencia; set => SetProperty(ref _compDiferencia, value); }

        /// <summary>
        /// Both collections are read-only references created once. Callers fill or clear them in
        /// place, so the bound controls keep the same instance.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<int> AniosProy { get; } = new();
        public System.Collections.ObjectModel.ObservableCollection<MesResumenItem> MesesProy { get; } = new();

        private int _anioProy;
        public int AnioProy
        {
            get => _anioProy;
            // The comparison is refreshed only when SetProperty reports a change. Assigning the
            // same year again does nothing, and the setter returns before the refresh completes.
            set { if (SetProperty(ref _anioProy, value)) { _ = ActualizarComparativaAsync(); } }
        }
        private MesResumenItem? _mesProySel;
        public MesResumenItem? MesProySel
        {
            get => _mesProySel;
            // Choosing a null or different MesResumenItem also refreshes the comparison.
            // Re-selecting the same item reference does not.
            set { if (SetProperty(ref _mesProySel, value)) { _ = ActualizarComparativaAsync(); } }
        }

        /// <summary>
        /// DesdeMesHabilitado starts true. Changing it triggers no recalculation.
        /// </summary>
        private bool _desdeMesHabilitado = true;
        public bool DesdeMesHabilitado
        {
            get => _desdeMesHabilitado;
            set => SetProperty(ref _desdeMesHabilitado, value);
        }

        private bool _incluirAnioAnterior;
        public bool IncluirAnioAnterior
        {
            get => _incluirAnioAnterior;
            // Toggling IncluirAnioAnterior starts another comparison refresh. Setting the same
            // value twice starts only one.
            set { if (SetProperty(ref _incluirAnioAnterior, value)) { _ = ActualizarComparativaAsync(); } }
        }

        private bool _modoExperto;
        public bool ModoExperto
        {
            get { return _modoExperto; }
            set
            {
                // The result of SetProperty is ignored here. Each assignment of true calls
                // SnapshotEstado, even when the mode was already on.
                SetProperty(ref _modoExperto, value);
                // The snapshot is taken after the new value is stored, so the captured state
                // already reflects the active mode.
                if (value) SnapshotEstado("al_activar_experto");
            }
        }

        private bool _muestraExperto;
        public bool MuestraExperto { get => _muestraExperto; set => SetProperty(ref _muestraExperto, value); }
        /// <summary>
        /// The three figures show "—" until values are computed, rather than an empty string.
        /// </summary>
        private string _expNivel = "—";
        public string ExpNivel { get => _expNivel; set => SetProperty(ref _expNivel, value); }
        private string _expTrend = "—";
        public string ExpTrend { get => _expTrend; set => SetProperty(ref _expTrend, value); }
        private string _expAccel = "—";
        public string ExpAccel { get => _expAccel; set => SetProperty(ref _expAccel, value); }
        private Grafico? _graficoProyExperto;
        public Grafico? GraficoProyExperto { get => _graficoProyExperto; set => SetProperty(ref _graficoProyExperto, value); }

        /// <summary>
        /// GraficoProyeccion and ProyTexto are separate from the GraficoProyExperto output and are
        /// assigned independently.
        /// </summary>
        private Grafico? _graficoProyeccion;
        public Grafico? GraficoProyeccion { get => _graficoProyeccion; set => SetProperty(ref _graficoProyeccion, value); }
        private string _proyTexto = "";
        public string ProyTexto { get => _proyTexto; set => SetProperty(ref _proyTexto, value); }
        /// <summary>
        /// Each of the three pie charts has its own title string, and the title and chart can be
        /// set separately.
        /// </summary>
        private string _tituloTortaHoy = "";
        public string TituloTortaHoy { get => _tituloTortaHoy; set => SetProperty(ref _tituloTortaHoy, value); }
        private Grafico? _tortaHoy;
        public Grafico? TortaHoy { get => _tortaHoy; set => SetProperty(ref _tortaHoy, value); }
        private string _tituloTortaMes = "";
        public string TituloTortaMes { get => _tituloTortaMes; set => SetProperty(ref _tituloTortaMes, value); }
        private Grafico? _tortaMes;
        public Grafico? TortaMes { get => _tortaMes; set => SetProperty(ref _tortaMes, value); }
        private string _tituloTortaAnio = "";
        public string TituloTortaAnio { get => _tituloTortaAnio; set => SetProperty(ref _tituloTortaAnio, value); }
        private Grafico? _tortaAnio;
        public Grafico? TortaAnio { get => _tortaAnio; set => SetProperty(ref _tortaAnio, value); }
    }
