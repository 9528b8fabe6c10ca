using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class CilindrosViewModel : ViewModelBase
    {
        /// <summary>
        /// Set while loading data, so property change handlers can tell a programmatic load from a
        /// user edit.
        /// </summary>
        private bool _cargando;

        /// <summary>
        /// Tab index drives which section is shown; the order in the trailing comment must match
        /// the tab order in the view.
        /// </summary>
        [ObservableProperty] private int _pestania; // 0 Productos, 1 Movimientos, 2 Equivalencias, 3 Historial, 4 ETICCIL (resumen+plantillas), 5 Facturación, 6 Garantías
        [ObservableProperty] private bool _estadoEsError;
        [ObservableProperty] private bool _hayTraza;
        [ObservableProperty] private bool _sinCilindros; // configurados (toda la historia), con matiz si hay inactivos

        // ===== FILA QUE QUEDA ABIERTA (C-3 rediseño 3) ========================
        // OPCIONES DE FILTRO REUTILIZABLES (C-3 rediseño 5): una stat-card = un botón
        // que aplica el filtro correspondiente. ComboItem("Todos", 0) = sin filtro.
        [ObservableProperty] private ComboItem _filtroEstado;
        /// <summary>
        /// Like the state filter, a ComboItem with id 0 means no filter is applied.
        /// </summary>
        [ObservableProperty] private ComboItem _filtroGas;
        [ObservableProperty] private ComboItem _filtroCliente;
        [ObservableProperty] private string _impresoraSel;
        [ObservableProperty] private EtiquetasService.Formato _formatoSel;
        [ObservableProperty] private CilindrosViewModel.CilDiseno _disenoSel;
        [ObservableProperty] private bool _fichaAbierta;
        [ObservableProperty] private CilFila _ficha;
        /// <summary>
        /// The tuple keeps action key, name and help text together, so they change as one value on
        /// selection.
        /// </summary>
        [ObservableProperty] private (string Clave, string Nombre, string Ayuda) _accionSel;
        [ObservableProperty] private CilindrosService.TipoGas _gasSel;
        /// <summary>
        /// An id of 0 leaves the new ticket without a client.
        /// </summary>
        [ObservableProperty] private ComboItem _clienteSel; // cliente del NUEVO ticket (0 = sin asignar)
        /// <summary>
        /// Shared constant so the deposit mode can be compared by text rather than by a repeated
        /// literal.
        /// </summary>
        public const string GarantiaDespues = "Cobrar después";
        [ObservableProperty] private bool _ultimoOk;
        [ObservableProperty] private bool _hayUltimo;

        // ===== NUEVOS ABIERTO (C-3 rediseño 2) ================================
        [ObservableProperty] private bool _nuevosAbierto;
        [ObservableProperty] private CilindrosService.TipoGas _nuevoGas;

        // ===== MOVIMIENTOS ====================================================
        [ObservableProperty] private System.DateTime? _movDesde;
        [ObservableProperty] private System.DateTime? _movHasta;
        [ObservableProperty] private ComboItem _movCliente;
        /// <summary>
        /// Guards against re-entry: moving the range one month sets both dates, and each change
        /// would otherwise restart the cycle.
        /// </summary>
        private bool _moviendoRango; // evita re-entrancia del ciclo por mes

        // ===== FACTURACIÓN (C-3-ADD-2) ========================================
        [ObservableProperty] private CilFactCliente _factSel;
        [ObservableProperty] private CilCargoFila _cargoSel;
        [ObservableProperty] private bool _verTraspasados;
        [ObservableProperty] private System.DateTime? _factDesde;
        [ObservableProperty] private System.DateTime? _factHasta;
        [ObservableProperty] private bool _confirmarTraspasoAbierto;

        // ===== GARANTÍAS (C-3-ADD-3) ==========================================
        [ObservableProperty] private CilGarantiaFila _garantiaSel;
        /// <summary>
        /// Deposit and rule modes use ComboItemTexto because they are keyed by stable text, not by
        /// a numeric id.
        /// </summary>
        [ObservableProperty] private ComboItemTexto _gModo;

        // ===== REGLAS POR CLIENTE =============================================
        // Crea/edita una regla: cliente (ComboItem del selector de filtro) + modo
        // (default/clave/excluir/etiqueta, texto visible/estable) + plantilla.
        // Una regla por cliente a la vez (edición y borrado desde la lista MVVM).
        [ObservableProperty] private ComboItem _reglaCliente;
        [ObservableProperty] private ComboItemTexto _cModo;
        [ObservableProperty] private bool _reglaClienteNueva; // alta de cliente y seguir

        // ===== FILA IMPRIMIR (C-3 rediseño 4) ==================================
        [ObservableProperty] private bool _imprimirAbierto;
        /// <summary>
        /// Holds the client to print for; null means a general print with no client.
        /// </summary>
        private long? _imprimirCliente; // null = imprimir general
        [ObservableProperty] private bool _clienteAbierto; // popup cliente sin primer nombre (C-3 rediseño 3b)
        [ObservableProperty] private bool _yaExisteAbierto;
        /// <summary>
        /// Id of the existing client found when a quick creation hits a duplicate.
        /// </summary>
        private long _yaExisteId;
        /// <summary>
        /// Routes a just-created client to the rules combo instead of the cylinder detail.
        /// </summary>
        private bool _clienteParaReglas; // el alta inmediata alimenta el combo de reglas, no la ficha

        // ===== BÚSQUEDAS CON ENTER (regla del proyecto) =======================
        public CilBuscaCliente BuscaEscaneo { get; }
        public CilBuscaCliente BuscaRegla { get; }
        public CilBuscaCliente BuscaFiltro { get; }
        public CilBuscaCliente BuscaHistorial { get; }
    }
}
