/*
 * Drives the clients screen: a filterable client list with sale and debt totals, one form shared
 * by new and edited clients, the catalogs of client estados (stored as categories) and giros, and
 * one client's history of products, sale documents and payments. Data is read from SQLite through
 * Db into private full lists, and the Filtrar methods copy the matching rows into the observable
 * collections the view binds to. Refrescar loads the combos before the clients, because Cargar
 * reads EstadosCombo and _idActivo. Saves and deletes reload that same chain. Generated On…Changed
 * handlers re-run filters when a bound field changes, and the flags _cargandoFicha,
 * _armandoFiltros and _cargandoFiltros silence them while code sets several fields in a row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    public partial class ClientesViewModel : ViewModelBase, IRefrescable
    {
        /// <summary>Emoji del color asignado dentro de la lista de colores (🔵 azul, 🔴 rojo,
        /// 🟢 verde, 🟡 amarillo…); 📍 si el color no está en la lista.</summary>
        public static string EmojiDeColor(string color)
        {
            // Trimming and lowercasing first lets "#1E90FF " match "#1e90ff". A null color becomes
            // "" and falls through to 📍. Every hex in Pines appears in one of the arms below, so a
            // pin chosen from the palette never shows 📍.
            string hex = (color ?? "").Trim().ToLowerInvariant();
            return hex switch
            {
                "#1e90ff" or "#007bff" or "#0d6efd" or "#3388ff" => "🔵",
                "#d9534f" or "#dc3545" or "#ff0000" or "#ff4136" => "🔴",
                "#198754" or "#28a745" or "#00ff00" or "#2ecc40" => "🟢",
                "#ffc107" or "#ffca2c" or "#ffdd57" => "🟡",
                "#fd7e14" or "#ff6700" or "#ff8800" => "🟠",
                "#343a40" or "#000000" => "⚫",
                "#999999" or "#6c757d" or "#808080" => "⚪",
                "#800080" or "#9400d3" or "#a020f0" => "🟣",
                _ => "📍",
            };
        }

        /// <summary>
        /// Shown as ErrorCategoria when GuardarCategoria finds that the estado being edited is a
        /// fixed one.
        /// </summary>
        public const string AvisoEstadoFijo = "Este estado es de Gescom: no se edita ni se elimina, porque el Predictor de pedidos trabaja con él. Puedes crear otros estados.";

        /// <summary>
        /// Indexed 0–11, so month number m maps to MesesNombres[m - 1], both in MesesCombo and in
        /// the history title.
        /// </summary>
        public static readonly string[] MesesNombres =
        {
            "Enero", "Febrero", "Marzo", "Abril", "Mayo", "Junio",
            "Julio", "Agosto", "Septiembre", "Octubre", "Noviembre", "Diciembre",
        };

        /// <summary>Pestaña que corresponde a cada posición de la barra del escritorio.</summary>
        private static readonly int[] OrdenEscritorio = { 0, 3, 2, 1 };

        // ====== LISTADO ======
        public List<EstadoClienteItem> FiltrosEstado { get; private set; } = new();
        /// <summary>
        /// The visible, filtered subset of _todos, rebuilt by Filtrar on every filter change.
        /// </summary>
        public ObservableCollection<ClienteRow> Clientes { get; } = new();
        /// <summary>
        /// Confirmation dialog used by activate, deactivate and delete actions. The work of each
        /// action lives in the callback passed to Confirmar.
        /// </summary>
        public DialogoInv Dialogo { get; } = new();
        /// <summary>
        /// Every non-deleted client loaded by Cargar. Filters and suggestions read from here, never
        /// from the database directly.
        /// </summary>
        private readonly List<ClienteRow> _todos = new();

        /// <summary>
        /// The code also uses 3 (history purchases) and 4 (history payments): see EnHistorial,
        /// EnPagos and OrdenEscritorio.
        /// </summary>
        [ObservableProperty] private int _pestania;  // 0 = Clientes, 1 = Categorías, 2 = Giros

        // ---- Filtros: se aplican solos, sin botones ----
        [ObservableProperty] private string _buscar = "";
        /// <summary>
        /// When true, Filtrar drops clients whose Deuda is zero or negative.
        /// </summary>
        [ObservableProperty] private bool _soloConDeuda;
        /// <summary>
        /// Setting a row loads its ficha and, for a different client, its history
        /// (OnSeleccionadoChanged). Null is ignored there.
        /// </summary>
        [ObservableProperty] private ClienteRow? _seleccionado;
        /// <summary>
        /// Id -1 means every estado, Id 0 means only clients without estado, and a positive Id
        /// means that estado; see ArmarFiltrosEstado.
        /// </summary>
        [ObservableProperty] private EstadoClienteItem? _filtroEstado;

        /// <summary>
        /// Empty when the visible debt is zero, so the label disappears.
        /// </summary>
        [ObservableProperty] private string _totalDeuda = "";
        [ObservableProperty] private string _estado = "";
        /// <summary>
        /// Set to true at the start of Guardar and back to false only after a successful commit, so
        /// the view can color Estado.
        /// </summary>
        [ObservableProperty] private bool _estadoEsError;

        // ---- Modal de cliente (compartido entre Nuevo y Editar) ----
        [ObservableProperty] private bool _modalAbierto;
        /// <summary>
        /// 0 marks a new client: Guardar inserts when it is 0 and updates otherwise, and
        /// TituloFormulario reads it.
        /// </summary>
        [ObservableProperty] private long _editId;
        /// <summary>
        /// Tab inside the ficha. Validation failures in Guardar jump to 0 (data) or 1 (location) so
        /// the faulty field is visible.
        /// </summary>
        [ObservableProperty] private int _pestaniaFicha;
        [ObservableProperty] private string _editRut = "", _editNombre = "", _editDireccion = "";
        /// <summary>
        /// Its first item is the "–Seleccione–" placeholder from CargarCombos. Guardar saves a NULL
        /// comuna_id and an empty comuna text when the Id is not positive.
        /// </summary>
        [ObservableProperty] private ComboItem? _editComuna;
        [ObservableProperty] private string _editGiro = "", _editContacto = "", _editTelefono = "", _editEmail = "", _editNotas = "";
        /// <summary>
        /// Kept in sync both ways with EditEstado through OnEditCategoriaChanged and
        /// OnEditEstadoChanged, because both lists come from the same categories query.
        /// </summary>
        [ObservableProperty] private ComboItem? _editCategoria;
        [ObservableProperty] private bool _editSeguimiento = true;
        [ObservableProperty] private string _editUbicacion = "";
        /// <summary>
        /// Kept as text so the box can hold anything while typing. Guardar parses it and rejects
        /// non-integers and negatives, and a blank box counts as 0.
        /// </summary>
        [ObservableProperty] private string _editDiasPlazo = "0";
        [ObservableProperty] private bool _editActivo = true;
        /// <summary>
        /// Overwritten in Guardar from the chosen estado's name before saving, so the value loaded
        /// here only lives while the ficha is open.
        /// </summary>
        private string _editPipeline = "";
        /// <summary>
        /// True while code fills the ficha, so the address and comuna handlers do not tell
        /// Ubicaciones that the user edited them.
        /// </summary>
        private bool _cargandoFicha;

        [ObservableProperty] private string _errorFicha = "";
        /// <summary>
        /// Refreshed through OnEditIdChanged, since a computed property raises no change notice of
        /// its own.
        /// </summary>
        public string TituloFormulario => EditId == 0 ? "Nuevo cliente" : "Editar cliente";
        public List<ComboItem> ComunasCombo { get; private set; } = new();
        public List<ComboItem> CategoriasCombo { get; private set; } = new();
        public List<EstadoClienteItem> EstadosCombo { get; private set; } = new();

        // ---- Lista de precios del cliente ----
        [ObservableProperty] private List<ListaPrecioItem> _listasPrecioCliente = new();
        /// <summary>
        /// Selected price list. Id 0 is the built-in "Detallista" entry, which
        /// GuardarListaPrecioCliente saves as null.
        /// </summary>
        [ObservableProperty] private ListaPrecioItem? _editListaPrecio;
        /// <summary>
        /// CargarListaPrecioCliente always adds "Detallista", so more than one entry means at least
        /// one real price list was found.
        /// </summary>
        public bool HayListasPrecio => ListasPrecioCliente.Count > 1;

        public ClientesViewModel() : this(null)
        {
        }

        public ClientesViewModel(Action<string>? irA)
        {
            // Starts both month filters on "Mes…" (Id 0, every month). Meses is a property
            // initializer, so it already exists when the constructor body runs.
            HistMes = Meses[0];
            PagosMes = Meses[0];
            // The callback reads the form fields when it is called, not now, so Ubicaciones always
            // sees the address and comuna currently typed. A comuna without a positive Id yields
            // an empty name and id 0.
            Ubicaciones.DatosDireccion = () =>
            {
                string direccion = EditDireccion;
                var comuna = EditComuna;
                return (direccion, comuna != null && comuna.Id > 0 ? comuna.Nombre : "", EditComuna?.Id ?? 0);
            };
            // The first load happens in the constructor, so the lists are filled before the view
            // binds.
            Refrescar();
        }

        /// <summary>Filtro de estados de la parte superior, con su color y su conteo.
        /// El valor -1 es «Todos los estados» y el 0 «Sin estado».</summary>
        private void ArmarFiltrosEstado()
        {
            // Remembers the current filter's Id so a reload keeps the user's choice. -1 (every
            // estado) is used when nothing was chosen.
            long previo = FiltroEstado?.Id ?? -1;
            var filtros = new List<EstadoClienteItem>
            {
                new() { Id = -1, Nombre = "Todos los estados", Conteo = _todos.Count },
            };
            foreach (var e in EstadosCombo)
            {
                // Skips the "–Seleccione el estado–" placeholder (Id 0) at the head of
                // EstadosCombo.
                if (e.Id <= 0) continue;
                filtros.Add(new EstadoClienteItem
                {
                    Id = e.Id, Nombre = e.Nombre, Color = e.Color,
                    Conteo = _todos.Count(c => c.CategoriaId == e.Id && c.TieneEstado),
                });
            }
            // The "Sin estado" entry is added only when some client lacks an estado, so it never
            // shows a zero count.
            if (_todos.Any(c => !c.TieneEstado))
                filtros.Add(new EstadoClienteItem
                {
                    Id = 0, Nombre = "Sin estado",
                    Conteo = _todos.Count(c => !c.TieneEstado),
                });
            FiltrosEstado = filtros;
            OnPropertyChanged(nameof(FiltrosEstado));
            // Setting FiltroEstado would normally run Filtrar. The flag holds it back because
            // Cargar calls Filtrar right after this method.
            _armandoFiltros = true;
            FiltroEstado = filtros.FirstOrDefault(x => x.Id == previo) ?? filtros[0];
            _armandoFiltros = false;
        }
        [ObservableProperty] private EstadoClienteItem? _editEstado;
        [ObservableProperty] private string _puntosFichaTexto = "";
        /// <summary>
        /// Both puntos flags notify PuedeInscribirPuntos, which is derived from them.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeInscribirPuntos))] private bool _puntosEnFicha;
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PuedeInscribirPuntos))] private bool _fichaEsSocio;
        [ObservableProperty] private bool _fichaAcepta;
        [ObservableProperty] private bool _fichaAnalisis;
        /// <summary>
        /// The consent-to-analysis value as loaded. GuardarPuntosFicha compares against it, so the
        /// service is called only when the user changes the box.
        /// </summary>
        private bool _fichaAnalisisInicial;
        [ObservableProperty] private string _insTextoPrograma = "";
        [ObservableProperty] private string _insTextoConsentimiento = "";
        [ObservableProperty] private string _insTextoAnalisis = "";
        /// <summary>
        /// Enrolling is offered only when the puntos block is shown and the client is not yet a
        /// member.
        /// </summary>
        public bool PuedeInscribirPuntos => PuntosEnFicha && !FichaEsSocio;

        /// <summary>Bloque de puntos de la ficha. Deshabilitado en el teléfono: el
        /// padrón y los canjes viven en las cajas del mostrador, no en la actualización
        /// de datos del vendedor que atiende en terreno.</summary>
        private void RevisarPuntosFicha(long clienteId)
        {
            // Every flag is cleared first so nothing from the previously opened client survives an
            // early return below.
            PuntosFichaTexto = "";
            PuntosEnFicha = false;
            FichaEsSocio = false;
            FichaAcepta = false;
            FichaAnalisis = false;
            _fichaAnalisisInicial = false;
            // The early returns leave PuntosEnFicha false, which also makes GuardarPuntosFicha do
            // nothing.
            if (Plataforma.EsTelefono || !PuntosService.Contratado) return;
            var aj = PuntosService.Ajustes();
            if (!aj.Activo) return;
            try
            {
                AjustesPuntos aj2 = PuntosService.ParaCliente();
                InsTextoPrograma = aj2.TextoPrograma;
                InsTextoConsentimiento = aj2.TextoConsentimiento;
                InsTextoAnalisis = aj2.TextoAnalisis;
                // clienteId 0 is a new client (FichaEnBlanco), which cannot be a member yet, so
                // the member lookup is skipped.
                if (clienteId > 0)
                {
                    var s = PuntosService.Socio(clienteId);
                    if (s != null)
                    {
                        // The balance uses the es-CL culture with N0, so 12345 points shows as
                        // "12.345".
                        PuntosFichaTexto = $"En puntos desde {s.InscritoEn:dd-MM-yyyy}" +
                            $" · {PuntosService.Saldo(clienteId).Disponibles.ToString("N0", CultureInfo.GetCultureInfo("es-CL"))} puntos";
                        FichaEsSocio = true;
                        // The current and initial analysis values are set together, so an
                        // untouched box counts as no change.
                        FichaAnalisis = _fichaAnalisisInicial = s.Analisis;
                        PuntosEnFicha = true;
                        return;
                    }
                }
                // For a company client only the explanatory text is set. PuntosEnFicha stays
                // false, so no enrollment is offered.
                if (clienteId > 0 && PuntosService.EsEmpresa(clienteId))
                {
                    PuntosFichaTexto = "Empresa (ya facturada): sin programa de puntos";
                    return;
                }
                // An existing non-member, or a new client, gets the block with the enrollment
                // options.
                PuntosEnFicha = true;
            }
            catch (Exception ex) { Bitacora.Escribir("ClientesViewModel.RevisarPuntosFicha", ex); }
        }

        /// <summary>Guarda lo del programa al grabar la ficha: inscribir si marcó el
        /// consentimiento y pidió incorporarlo, y el cambio al análisis de consumo.</summary>
        private string GuardarPuntosFicha()
        {
            // Nothing is done when the block was hidden, or when the client has no id yet. Guardar
            // calls this after the insert, so a new client already has EditId set.
            if (!PuntosEnFicha || EditId <= 0) return "";
            try
            {
                if (FichaEsSocio)
                {
                    // A member with an unchanged analysis choice returns "" without calling the
                    // service.
                    if (FichaAnalisis == _fichaAnalisisInicial) return "";
                    PuntosService.CambiarAnalisis(EditId, FichaAnalisis);
                    // Each returned text starts with a space because Guardar appends it to
                    // "Cliente guardado correctamente.".
                    return FichaAnalisis ? " Autorizó el análisis de sus compras."
                                         : " Retiró el análisis de sus compras.";
                }
                // A non-member is enrolled only when the consent box is ticked.
                if (!FichaAcepta) return "";
                string? error = PuntosService.Inscribir(EditId, FichaAnalisis);
                // A non-null string from Inscribir is an error message and is shown prefixed with
                // " Puntos: ".
                return error != null ? " Puntos: " + error : " Quedó inscrito en el programa de puntos.";
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("ClientesViewModel.GuardarPuntosFicha", ex);
                // The save of the client itself has already been committed when this runs, so only
                // the puntos part is reported as failed.
                return " Puntos: " + ex.Message;
            }
        }
        /// <summary>
        /// Map locations of the client. The ficha handlers feed it address, comuna and color
        /// changes, and Guardar asks it to save and validate.
        /// </summary>
        public UbicacionesClienteEditor Ubicaciones { get; } = new();

        // ====== CATEGORÍAS ======
        public ObservableCollection<CategoriaClienteRow> CategoriasLista { get; } = new();
        /// <summary>
        /// Every non-deleted estado row. CategoriasLista is the name-filtered view of it.
        /// </summary>
        private readonly List<CategoriaClienteRow> _categoriasTodas = new();

        [ObservableProperty] private string _catFiltro = "";
        [ObservableProperty] private bool _modalCategoriaAbierto;
        [ObservableProperty] private long _catEditId;
        [ObservableProperty] private string _catEditNombre = "";
        /// <summary>
        /// Default for a new estado, matching Pines[0].
        /// </summary>
        [ObservableProperty] private string _catEditColor = "#1e90ff";
        [ObservableProperty] private string _errorCategoria = "";

        /// <summary>🎨 Colores disponibles para los estados.</summary>
        public static readonly (string Hex, string Nombre)[] Pines =
        {
            ("#1e90ff", "azul"), ("#d9534f", "rojo"), ("#28a745", "verde"),
            ("#ffc107", "amarillo"), ("#fd7e14", "naranja"), ("#6c757d", "gris"),
            ("#343a40", "negro"), ("#a020f0", "violeta"),
        };

        /// <summary>🔵🔴🟢🟡 Paleta del modal de estado, con el color elegido marcado.</summary>
        public ObservableCollection<PinItem> Paleta { get; } = new();

        /// <summary>
        /// Rebuilds the swatches and marks the one equal to colorElegido, ignoring case.
        /// </summary>
        private void ArmarPaleta(string colorElegido)
        {
            Paleta.Clear();
            foreach (var (hex, nombre) in Pines)
                Paleta.Add(new PinItem
                {
                    Color = hex, Nombre = nombre,
                    Elegido = string.Equals(hex, colorElegido, StringComparison.OrdinalIgnoreCase),
                });
            // A color outside Pines matches no swatch, so the first pin is marked and CatEditColor
            // is replaced with it. Editing an estado with such a color saves the first pin's color
            // unless another pin is picked.
            if (!Paleta.Any(p => p.Elegido)) { Paleta[0].Elegido = true; CatEditColor = Paleta[0].Color; }
        }

        public void ElegirPin(PinItem pin)
        {
            // Reference comparison marks exactly the clicked PinItem and clears the rest, keeping
            // a single selection.
            foreach (var p in Paleta) p.Elegido = ReferenceEquals(p, pin);
            CatEditColor = pin.Color;
        }

        // ====== GIROS ======
        public ObservableCollection<GiroRow> GirosLista { get; } = new();
        /// <summary>
        /// Every non-deleted giro, active first. GirosLista is its name-filtered view.
        /// </summary>
        private readonly List<GiroRow> _girosTodos = new();
        /// <summary>
        /// Only active giros, the suggestion list for the ficha's giro field.
        /// </summary>
        public List<string> GirosNombres { get; private set; } = new();

        [ObservableProperty] private string _giroFiltro = "";
        [ObservableProperty] private bool _modalGiroAbierto;
        [ObservableProperty] private long _giroEditId;
        [ObservableProperty] private string _giroEditNombre = "";
        [ObservableProperty] private string _errorGiro = "";

        /// <summary>Sugerencias del buscador de clientes del historial, mientras se escribe.</summary>
        [ObservableProperty] private string _histBuscar = "";
        /// <summary>
        /// The client whose history is shown. Sugerir compares it against the typed text.
        /// </summary>
        [ObservableProperty] private ClienteRow? _histCliente;
        public ObservableCollection<ClienteRow> HistSugerencias { get; } = new();

        /// <summary>
        /// Item 0, "Mes…" with Id 0, means every month. Ids 1–12 are the calendar months.
        /// </summary>
        private static List<ComboItem> MesesCombo()
        {
            var l = new List<ComboItem> { new(0, "Mes…") };
            for (int i = 0; i < 12; i++) l.Add(new ComboItem(i + 1, MesesNombres[i]));
            return l;
        }

        // ============ HISTORIAL DE VENTAS DEL CLIENTE ============
        public List<ComboItem> Meses { get; } = MesesCombo();
        /// <summary>
        /// Changes are filtered in memory through OnHistMesChanged unless _cargandoFiltros is set.
        /// </summary>
        [ObservableProperty] private ComboItem? _histMes;
        /// <summary>Años del filtro: del año en curso hasta 2025, más los que tengan
        /// ventas del cliente.</summary>
        public ObservableCollection<ComboItem> HistAnios { get; } = new();
        /// <summary>
        /// Id 0 ("Año…") means every year.
        /// </summary>
        [ObservableProperty] private ComboItem? _histAnio;
        /// <summary>
        /// Product lines of the chosen client, from CargarHistorial. Historial is the month and
        /// year filtered subset.
        /// </summary>
        private readonly List<HistorialRow> _histTodo = new();
        /// <summary>
        /// While true, the month and year change handlers of both the history and payments views
        /// skip their reload, so a batch of assignments ends in one filter pass.
        /// </summary>
        private bool _cargandoFiltros;
        public ObservableCollection<HistorialRow> Historial { get; } = new();
        [ObservableProperty] private string _histTotal = "";
        [ObservableProperty] private string _histMensaje = "";

        // ============ TARJETAS DE LAS PESTAÑAS ============
        // Vendido / Pagado / Por cobrar del ámbito en pantalla: el cliente en sus
        // pestañas, el listado en la primera.
        [ObservableProperty] private string _cardVendido = "$0";
        /// <summary>
        /// Paid is derived, not read: vendido minus deuda, floored at 0.
        /// </summary>
        [ObservableProperty] private string _cardPagado = "$0";
        [ObservableProperty] private string _cardDeuda = "$0";
        [ObservableProperty] private string _cardAmbito = "";

        /// <summary>Totales de lo que se ve: lista de clientes o ventas del cliente.</summary>
        private void ActualizarTarjetas()
        {
            // Both totals come either from the chosen client's filtered documents or from the
            // cached list totals, depending on the tab.
            double vendido, deuda;
            // Tabs 3 and 4 are the history views. Without a chosen client they still show the list
            // totals.
            if ((Pestania == 3 || Pestania == 4) && HistCliente != null)
            {
                // Sums HistDocs, already filtered by month and year, so the cards follow the
                // history filters.
                vendido = HistDocs.Sum(d => d.TotalNum);
                deuda = HistDocs.Sum(d => d.DeudaNum);
                CardAmbito = HistTitulo;
            }
            else
            {
                (vendido, deuda) = _pantallaClientes;
                CardAmbito = "Clientes en pantalla";
            }
            CardVendido = "$" + InvComun.N0(vendido);
            // Example: vendido 100000 and deuda 30000 give Pagado "$70.000" if N0 groups by
            // thousands. A deuda larger than vendido shows $0 instead of a negative amount.
            CardPagado = "$" + InvComun.N0(Math.Max(0, vendido - deuda));
            CardDeuda = "$" + InvComun.N0(deuda);
        }

        // ============ VENTAS DEL CLIENTE ============
        // Una fila por documento de venta del cliente.
        public ObservableCollection<HistDocRow> HistDocs { get; } = new();
        /// <summary>
        /// Every sale document of the chosen client, filled by CargarDocsHistorial, with its lines
        /// and payments attached.
        /// </summary>
        private readonly List<HistDocRow> _histDocsTodo = new();
        [ObservableProperty] private string _histTitulo = "";

        private void FiltrarDocsHistorial()
        {
            // Ids 0 mean no month or no year filter.
            long mes = HistMes?.Id ?? 0, anio = HistAnio?.Id ?? 0;
            HistDocs.Clear();
            foreach (var d in _histDocsTodo)
            {
                // FechaIso is yyyy-MM-dd, so characters 5–6 are the month: a date whose month part
                // is "03" passes only when mes is 3. Dates shorter than the checked part are never
                // filtered out.
                if (mes > 0 && d.FechaIso.Length >= 7 && d.FechaIso.Substring(5, 2) != mes.ToString("00")) continue;
                if (anio > 0 && d.FechaIso.Length >= 4 && d.FechaIso.Substring(0, 4) != anio.ToString()) continue;
                HistDocs.Add(d);
            }
            // A missing month reads as "año ", which gives "Historial de ventas año …" for a year
            // alone.
            string mesLetra = mes >= 1 && mes <= 12 ? MesesNombres[mes - 1] + " " : "año ";
            HistTitulo = anio > 0
                ? $"Historial de ventas {mesLetra}{anio}"
                : "Historial de ventas (todos los años)";
            // The cards are refreshed here, since they sum HistDocs, which was just rebuilt.
            ActualizarTarjetas();
        }

        /// <summary>Sólo el año en curso adelanta al abrir el filtro: "Año… / Mes…" en
        /// blanco parece un error cuando la pantalla recién muestra el presente.</summary>
        private void AnioPorDefecto()
        {
            // Does nothing once a year is chosen. Only "Año…" (Id 0) or no selection is replaced.
            if ((HistAnio?.Id ?? 0) != 0) return;
            // Left unchanged when the current year is not in HistAnios.
            var hoy = HistAnios.FirstOrDefault(a => a.Id == DateTime.Today.Year);
            if (hoy != null)
            {
                // The flag keeps OnHistAnioChanged from filtering. The callers filter right
                // afterwards themselves.
                _cargandoFiltros = true;
                HistAnio = hoy;
                _cargandoFiltros = false;
            }
        }

        /// <summary>
        /// Either "mes" or "anio". ModoGraficoHist refuses other values, and both bool wrappers
        /// below read it.
        /// </summary>
        [ObservableProperty] private string _graficoModo = "mes";

        /// <summary>Modo del gráfico como dos opciones excluyentes, enlazables a IsChecked.</summary>
        public bool GraficoMesAMes
        {
            // Radio-button wrapper. The setter ignores false, so unchecking one button does not
            // change the mode; checking the other button does.
            get => GraficoModo == "mes";
            set { if (value) GraficoModo = "mes"; }
        }

        public bool GraficoAnioAAnio
        {
            // Same pattern as GraficoMesAMes, for year-by-year mode.
            get => GraficoModo == "anio";
            set { if (value) GraficoModo = "anio"; }
        }

        [ObservableProperty] private bool _graficoHistAbierto;
        [ObservableProperty] private Grafico? _graficoHist;

        [RelayCommand]
        private void AbrirGraficoHist()
        {
            // Without a chosen client there is nothing to chart, so the panel stays closed.
            if (HistCliente == null) return;
            ArmarGraficoHist();
            GraficoHistAbierto = true;
        }

        /// <summary>Gráfico de las ventas del cliente elegido: por año, por mes o por día.</summary>
        private void ArmarGraficoHist()
        {
            // Labels and both series are built in parallel lists, so each label index matches the
            // same index in total and deuda.
            if (HistCliente == null) return;
            List<string> etiquetas;
            List<double> total, deuda;
            // Year mode ignores the month and year filters and uses every document of the client.
            if (GraficoModo == "anio")
            {
                var anios = _histDocsTodo.Where(d => d.FechaIso.Length >= 4)
                                         .Select(d => d.FechaIso.Substring(0, 4))
                                         .Distinct().OrderBy(x => x).ToList();
                // A client without dated sales still gets one bar, the current year with zero
                // values, so the chart is never empty.
                if (anios.Count == 0) anios.Add(DateTime.Today.Year.ToString());
                etiquetas = anios;
                // StartsWith on the four-digit year string picks that year's documents. For each
                // year the sold total and the unpaid amount are summed.
                total = anios.Select(a => _histDocsTodo.Where(d => d.FechaIso.StartsWith(a)).Sum(d => d.TotalNum)).ToList();
                deuda = anios.Select(a => _histDocsTodo.Where(d => d.FechaIso.StartsWith(a)).Sum(d => d.DeudaNum)).ToList();
            }
            else
            {
                // The ids of Meses and HistAnios are the month and year numbers themselves, so
                // they cast straight to int.
                int mes = (int)(HistMes?.Id ?? 0), anio = (int)(HistAnio?.Id ?? 0);
                // Without a year filter the current year is charted.
                if (anio == 0) anio = DateTime.Today.Year;
                // Requiring 10 characters makes the month Substring(5,2) and day Substring(8,2)
                // below safe.
                var docs = _histDocsTodo.Where(d => d.FechaIso.Length >= 10 && d.FechaIso.Substring(0, 4) == anio.ToString()).ToList();
                if (mes == 0)
                {
                    // Twelve bars, one per month, labelled with MesesCortos. Months without sales
                    // get 0.
                    etiquetas = RepVentasComun.MesesCortos.ToList();
                    total = Enumerable.Range(1, 12).Select(m => docs.Where(d => d.FechaIso.Substring(5, 2) == m.ToString("00")).Sum(d => d.TotalNum)).ToList();
                    deuda = Enumerable.Range(1, 12).Select(m => docs.Where(d => d.FechaIso.Substring(5, 2) == m.ToString("00")).Sum(d => d.DeudaNum)).ToList();
                }
                else
                {
                    // One bar per day of the chosen month: February of a leap year gives 29 bars,
                    // and days without sales show 0.
                    int dias = DateTime.DaysInMonth(anio, mes);
                    var delMes = docs.Where(d => d.FechaIso.Substring(5, 2) == mes.ToString("00")).ToList();
                    etiquetas = Enumerable.Range(1, dias).Select(x => x.ToString()).ToList();
                    total = Enumerable.Range(1, dias).Select(x => delMes.Where(d => d.FechaIso.Substring(8, 2) == x.ToString("00")).Sum(d => d.TotalNum)).ToList();
                    deuda = Enumerable.Range(1, dias).Select(x => delMes.Where(d => d.FechaIso.Substring(8, 2) == x.ToString("00")).Sum(d => d.DeudaNum)).ToList();
                }
            }
            // Each rebuild replaces the whole chart object, which the change handlers rely on when
            // they redraw an open chart.
            GraficoHist = new Grafico
            {
                Tipo = TipoGrafico.Barras, Titulo = GraficoModo == "anio" ? "Ventas año a año" : HistTitulo, Subtitulo = HistCliente.Nombre,
                Etiquetas = etiquetas,
                Series = { new SerieGrafico { Nombre = "Vendido", Color = "#2563eb", Valores = total },
                           new SerieGrafico { Nombre = "Por cobrar", Color = "#d97706", Valores = deuda } },
            };
        }

        [RelayCommand]
        private void CerrarGraficoHist() => GraficoHistAbierto = false;

        [RelayCommand]
        private void ModoGraficoHist(string modo)
        {
            // Any other value is ignored, so the mode stays one of the two values the wrappers
            // understand.
            if (modo == "mes" || modo == "anio") GraficoModo = modo;
        }

        /// <summary>Historial de pagos del cliente elegido.</summary>
        public ObservableCollection<ClienteRow> PagosSugerencias { get; } = new();
        public ObservableCollection<PrivoRix.Models.ComboItem> PagosAnios { get; } = new();
        /// <summary>
        /// Every payment movement of the chosen client. Pagos is the month and year filtered
        /// subset.
        /// </summary>
        private readonly List<PagoClienteRow> _pagosTodo = new();
        public ObservableCollection<PagoClienteRow> Pagos { get; } = new();
        [ObservableProperty] private string _pagosBuscar = "";
        [ObservableProperty] private ClienteRow? _pagosCliente;
        [ObservableProperty] private PrivoRix.Models.ComboItem? _pagosMes;
        [ObservableProperty] private PrivoRix.Models.ComboItem? _pagosAnio;
        [ObservableProperty] private string _pagosTotal = "";
        [ObservableProperty] private string _pagosMensaje = "";
        /// <summary>
        /// True only inside ArmarFiltrosEstado, so setting FiltroEstado there does not trigger an
        /// extra Filtrar.
        /// </summary>
        private bool _armandoFiltros;

        /// <summary>Posición en la barra del escritorio de la pestaña elegida; Pagos (4)
        /// se muestra en la posición del Historial (3).</summary>
        public int PestaniaEscritorio
        {
            get
            {
                // Tab 4 (payments) is mapped to 3 first, so both history tabs light the same bar
                // button. Example: Pestania 4 → 3 → index 1, and Pestania 1 → index 3.
                int i = Array.IndexOf(OrdenEscritorio, Pestania == 4 ? 3 : Pestania);
                // A tab missing from OrdenEscritorio falls back to the first position.
                return i >= 0 ? i : 0;
            }
            set
            {
                // De la posición en la barra a la pestaña que le corresponde.
                if (value >= 0 && value < OrdenEscritorio.Length) Pestania = OrdenEscritorio[value];
            }
        }

        /// <summary>Dentro del historial, el cambio entre «Compras» (3) y «Pagos» (4).</summary>
        [RelayCommand]
        private void IrAPestania(string pestania)
        {
            // The argument arrives as text from the view. Anything that does not parse, or falls
            // outside 0–4, leaves the tab unchanged.
            if (int.TryParse(pestania, out var n) && n is >= 0 and <= 4) Pestania = n;
        }

        /// <summary>Tarjetas de cliente + articulados, sólo en sus pestañas.</summary>
        public bool EnHistorial => Pestania == 3 || Pestania == 4;

        /// <summary>Dentro del historial se muestran los pagos (pestaña 4) en vez de las compras.</summary>
        public bool EnPagos => Pestania == 4;

        /// <summary>
        /// Null and DBNull become 0, and other values convert with the invariant culture, so a
        /// stored "1.5" reads as 1.5 on a Spanish-culture machine.
        /// </summary>
        private static double D(object? v)
            => v != null && v is not DBNull ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : 0;

        /// <summary>Cliente cuya ficha se abre en el próximo Refrescar.</summary>
        public static long? FichaPendiente { get; set; }

        /// <summary>
        /// Full reload in dependency order: combos first (Cargar needs EstadosCombo and _idActivo),
        /// then clients, estados and giros.
        /// </summary>
        public void Refrescar()
        {
            CargarCombos();
            Cargar();
            CargarCategorias();
            CargarGiros();
            // The pending id is cleared before the lookup, so a client missing from _todos is not
            // retried on every later refresh.
            if (FichaPendiente is { } idFicha)
            {
                FichaPendiente = null;
                var c = _todos.FirstOrDefault(x => x.Id == idFicha);
                // Switching to the client list tab first makes the opened ficha sit over the list.
                // Editar may first ask to reactivate an inactive client.
                if (c != null) { Pestania = 0; Editar(c); }
            }
        }

        /// <summary>Deja en el RUT sólo dígitos, puntos, guion y K, con un único guion.</summary>
        public static string LimpiarEntradaRut(string? valor)
        {
            // Keeps digits, '-', '.', 'K' and 'k' only, so "12.345.678-9x" becomes "12.345.678-9".
            string limpio = new string((valor ?? "").Where(c => char.IsDigit(c) || c is '-' or '.' or 'K' or 'k').ToArray());
            string[] partes = limpio.Split('-');
            // Extra hyphens are dropped after the first: "12.345.678-9-k" splits into three parts
            // and becomes "12.345.678-9k", then "12.345.678-9K" after uppercasing.
            if (partes.Length > 2)
                limpio = partes[0] + "-" + string.Concat(partes.Skip(1));
            return limpio.ToUpperInvariant();
        }

        private void CargarCombos()
        {
            using var cn = Db.Open();
            // The placeholder sits at index 0, which LlenarFicha and FichaEnBlanco fall back to
            // when no comuna matches.
            ComunasCombo = new List<ComboItem> { InvComun.Vacio("–Seleccione–") };
            foreach (var r in Db.Query(cn, "SELECT id, comuna FROM comunas WHERE activo = 1 AND borrado = 0 ORDER BY comuna COLLATE NOCASE"))
                ComunasCombo.Add(new ComboItem((long)r["id"], (string)r["comuna"]));

            // Fixed estados are ensured before _idActivo is read. A failure is logged and the load
            // goes on with whatever estados exist.
            try { EstadoCliente.AsegurarFijos(cn); }
            catch (Exception ex) { Bitacora.Escribir("Clientes: estados fijos", ex); }
            // Id of the estado used as the default for new clients and for clients without estado.
            // Every check below treats a non-positive value as none.
            _idActivo = EstadoCliente.IdActivo(cn);
            CategoriasCombo = new List<ComboItem> { InvComun.Vacio("–Seleccione–") };
            EstadosCombo = new List<EstadoClienteItem>
            {
                new() { Id = 0, Nombre = "–Seleccione el estado–" },
            };
            // CategoriasCombo and EstadosCombo are filled from the same rows in the same order, so
            // each estado id appears in both. The two-way sync of EditCategoria and EditEstado
            // depends on this.
            foreach (var c in Db.Query(cn, "SELECT id, name, color FROM categories WHERE borrado = 0 ORDER BY name COLLATE NOCASE"))
            {
                // Cada estado lleva delante el emoji de su color: se distinguen de un vistazo.
                CategoriasCombo.Add(new ComboItem((long)c["id"], ClientesViewModel.EmojiDeColor((string)c["color"]) + " " + (string)c["name"]));
                // Colors go through NormalizarColor here, while CategoriasCombo only uses the raw
                // color for its emoji.
                EstadosCombo.Add(new EstadoClienteItem { Id = (long)c["id"], Nombre = (string)c["name"], Color = GeoClientesViewModel.NormalizarColor(c["color"] as string) });
            }

            // Only active giros are offered as suggestions. The giros tab itself also lists
            // inactive ones (CargarGiros).
            GirosNombres = Db.Query(cn, "SELECT nombre FROM giros WHERE estado = 1 AND borrado = 0 ORDER BY nombre COLLATE NOCASE")
                             .Select(r => (string)r["nombre"]).ToList();

            // These lists are replaced, not mutated, so each needs an explicit change notice for
            // the bindings to pick up the new instance.
            OnPropertyChanged(nameof(ComunasCombo));
            OnPropertyChanged(nameof(CategoriasCombo));
            OnPropertyChanged(nameof(EstadosCombo));
            OnPropertyChanged(nameof(GirosNombres));
        }

        /// <summary>
        /// Filled in CargarCombos, so CargarCombos must run before Cargar and before any ficha is
        /// built.
        /// </summary>
        private long _idActivo;
        /// <summary>
        /// Rebuilds _todos with per-client sold and owed totals, then the estado filter and the
        /// visible list.
        /// </summary>
        private void Cargar()
        {
            // Sin nube y fuera del modo de pruebas se revisan los clientes sin estado.
            if (!NubeService.Conectada && !BoletaSii.ModoPruebas)
                EstadoCliente.RevisarSinEstado();
            // _todos is cleared only after the connection opens, so a failure to open keeps the
            // previous list.
            using var cn = Db.Open();
            _todos.Clear();
            // En la app de cilindros, sólo los clientes de la rama.
            var filas = Db.Query(cn, @"
            SELECT c.*, co.comuna AS comuna_nombre, cat.name AS categoria_nombre, cat.color AS categoria_color,
                   (SELECT COUNT(*) FROM clientes_ubicaciones cu
                     WHERE cu.cliente_id = c.id AND cu.estado = 1 AND cu.borrado = 0) AS n_ubicaciones,
                   IFNULL((SELECT SUM(v.adeudado) FROM ventas v
                            WHERE v.id_cliente = c.id AND v.es_venta = 1
                              AND v.estado_pago = 'DEBE'
                              AND v.estado_documento <> 'ANULADO'), 0) AS deuda,
                   IFNULL((SELECT SUM(v.total) FROM ventas v
                            WHERE v.id_cliente = c.id AND v.es_venta = 1
                              AND v.estado_documento <> 'ANULADO'), 0) AS vendido
              FROM clientes c
              LEFT JOIN comunas co ON co.id = c.comuna_id
              LEFT JOIN categories cat ON cat.id = c.categoria_id
             WHERE c.borrado = 0" + (Session.EsAppCilindros ? " AND " + CilindrosService.FiltroClientesRama("c") : "") + @"
             ORDER BY (c.estado = 'Inactivo') ASC, c.id DESC", ("$rama", "cilindros"));
            // Text columns go through S and numeric ones through L, so NULL columns become "" or 0
            // instead of throwing.
            foreach (var r in filas)
            {
                string comNom = S(r["comuna_nombre"]);
                _todos.Add(new ClienteRow
                {
                    Id = (long)r["id"], Rut = S(r["rut"]), Nombre = S(r["razon_social"]), Telefono = S(r["telefono"]),
                    Deuda = Convert.ToDouble(r["deuda"], CultureInfo.InvariantCulture),
                    Vendido = Convert.ToDouble(r["vendido"] ?? 0, CultureInfo.InvariantCulture),
                    Activo = S(r["estado"]) == "Activo",
                    Direccion = S(r["direccion"]), Giro = S(r["giro"]),
                    Comuna = comNom.Length > 0 ? comNom : S(r["comuna"]),
                    ComunaId = L(r["comuna_id"]),
                    Contacto = S(r["contacto"]), Email = S(r["email"]), Notas = S(r["notas"]),
                    CategoriaId = L(r["categoria_id"]),
                    CategoriaNombre = S(r["categoria_nombre"]),
                    CategoriaColor = GeoClientesViewModel.NormalizarColor(S(r["categoria_color"])),
                    CantidadUbicaciones = (int)L(r["n_ubicaciones"]),
                    UbicacionMapas = S(r["ubicacion_mapas"]),
                    PipelineEstado = S(r["pipeline_estado"]),
                    Seguimiento = L(r["seguimiento"]) != 0,
                    DiasPlazo = L(r["dias_plazo"]),
                });
            }
            // Los clientes sin estado se muestran como «Cliente Activo».
            var activo = EstadosCombo.FirstOrDefault(x => x.Id == _idActivo && x.Id > 0);
            // Clients without estado are shown with the default estado's name and color in memory
            // only; nothing is written back here. Without a default estado they keep their empty
            // values.
            if (activo != null)
                foreach (var c in _todos.Where(c => !c.TieneEstado))
                {
                    c.CategoriaId = activo.Id;
                    c.CategoriaNombre = activo.Nombre;
                    c.CategoriaColor = activo.Color;
                    // A pipeline value already stored is kept, and only an empty one gets
                    // "cliente_activo".
                    if (c.PipelineEstado.Length == 0) c.PipelineEstado = "cliente_activo";
                }
            // The filter counts are built from the freshly loaded _todos before Filtrar applies
            // the selection.
            ArmarFiltrosEstado();
            Filtrar();
        }

        private void Filtrar()
        {
            // The search text is normalized the same way as the fields below, so "atencion"
            // matches "ATENCIÓN".
            string aBuscar = SinTildes(Buscar);
            Clientes.Clear();
            double totalDeuda = 0, vendido = 0;
            foreach (var c in _todos)
            {
                if (SoloConDeuda && c.Deuda <= 0) continue;
                // A positive estado filter keeps only clients of that estado that count as having
                // one. Id -1 matches neither pattern, so every estado passes.
                if (FiltroEstado is { Id: > 0 } fe && !(c.CategoriaId == fe.Id && c.TieneEstado)) continue;
                // The "Sin estado" filter (Id 0) keeps only clients with TieneEstado false.
                if (FiltroEstado is { Id: 0 } && c.TieneEstado) continue;
                // The search runs over RUT, name, comuna, contact and phone joined with spaces, so
                // a term can match any of them.
                if (aBuscar.Length > 0 &&
                    !SinTildes(c.Rut + " " + c.Nombre + " " + c.Comuna + " " + c.Contacto + " " + c.Telefono)
                        .Contains(aBuscar)) continue;
                Clientes.Add(c);
                // Totals are summed over the kept rows only, so the cards and the debt label
                // follow the filters.
                totalDeuda += c.Deuda;
                vendido += c.Vendido;
            }
            // Las tarjetas suman lo que queda en pantalla.
            _pantallaClientes = (vendido, totalDeuda);
            ActualizarTarjetas();
            TotalDeuda = totalDeuda > 0 ? "Deuda total en pantalla: $" + InvComun.N0(totalDeuda) : "";
        }

        /// <summary>Vendido y deuda de los clientes en pantalla, para las tarjetas.</summary>
        private (double Vendido, double Deuda) _pantallaClientes;

        /// <summary>Quita acentos y pasa a minúsculas: buscar "atencion" encuentra "ATENCIÓN" y viceversa.</summary>
        public static string SinTildes(string? s)
        {
            // Null and empty both return "", so callers can test Length without null checks.
            if (string.IsNullOrEmpty(s)) return "";
            // FormD splits "Ó" into "O" plus a combining accent, and the accent is a
            // NonSpacingMark that the loop drops. "ñ" becomes "n" the same way.
            var n = s.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder(n.Length);
            foreach (char c in n)
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    sb.Append(char.ToLowerInvariant(c));
            // Trimmed, so a typed trailing space still matches.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Null and DBNull both come out as "", which the row builders rely on for optional
        /// columns.
        /// </summary>
        private static string S(object? v) => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "";
        /// <summary>
        /// Same null handling as D, for integer columns such as ids, flags and counts.
        /// </summary>
        private static long L(object? v) => v != null && v is not DBNull ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : 0;

        // ====== Ficha ======
        private void CargarFicha(ClienteRow c)
        {
            // Any pending address search in Ubicaciones is cancelled before the fields change
            // under it.
            Ubicaciones.CancelarBusquedaAlEscribir();
            _cargandoFicha = true;       // que Ubicaciones no trate la ficha cargada como edición
            try
            {
                LlenarFicha(c);
            }
            finally
            {
                // In a finally block, so an exception while filling cannot leave the flag set and
                // mute the address handlers for good.
                _cargandoFicha = false;
            }
        }
        /// <summary>
        /// Copies a loaded row into the Edit fields and resets the ficha to its first tab with no
        /// errors.
        /// </summary>
        private void LlenarFicha(ClienteRow c)
        {
            EditId = c.Id;
            EditRut = c.Rut; EditNombre = c.Nombre; EditDireccion = c.Direccion;
            // A comuna id that is not in the active list falls back to the placeholder item.
            EditComuna = ComunasCombo.FirstOrDefault(x => x.Id == c.ComunaId) ?? ComunasCombo.FirstOrDefault();
            EditGiro = c.Giro; EditContacto = c.Contacto; EditTelefono = c.Telefono;
            EditEmail = c.Email; EditNotas = c.Notas;
            // Fallback order: the client's own estado, then the default estado, then the
            // placeholder.
            EditCategoria = CategoriasCombo.FirstOrDefault(x => x.Id == c.CategoriaId)
                         ?? CategoriasCombo.FirstOrDefault(x => x.Id == _idActivo && x.Id > 0)
                         ?? CategoriasCombo.FirstOrDefault();
            EditSeguimiento = c.Seguimiento;
            EditUbicacion = c.UbicacionMapas;
            EditDiasPlazo = c.DiasPlazo.ToString(CultureInfo.InvariantCulture);
            // Reads the client's price list from the database, since ClienteRow does not carry it.
            CargarListaPrecioCliente(c.Id);
            EditActivo = c.Activo;
            _editPipeline = c.PipelineEstado;
            // Matches EditEstado to the chosen category id. Setting EditCategoria above already
            // syncs it through its handler.
            EditEstado = EstadosCombo.FirstOrDefault(x => x.Id == (EditCategoria?.Id ?? 0))
                         ?? EstadosCombo.FirstOrDefault();
            // Ubicaciones gets the estado's color so the client's map pins use it.
            Ubicaciones.Cargar(c.Id, c.UbicacionMapas, EditEstado?.Color, c.ComunaId);
            PestaniaFicha = 0;
            ErrorFicha = "";
            Estado = "";
            // Runs last, after EditId is set, and rebuilds the puntos block for this client.
            RevisarPuntosFicha(c.Id);
        }

        [RelayCommand]
        private void Nuevo()
        {
            // Same guard as CargarFicha: clearing the fields must not count as an address edit.
            Ubicaciones.CancelarBusquedaAlEscribir();
            _cargandoFicha = true;       // que Ubicaciones no trate la ficha cargada como edición
            try
            {
                FichaEnBlanco();
            }
            finally
            {
                _cargandoFicha = false;
            }
            // The modal opens after the flag is reset, so later edits by the user do reach
            // Ubicaciones.
            ModalAbierto = true;
        }

        /// <summary>Ficha en blanco para «Nuevo cliente».</summary>
        private void FichaEnBlanco()
        {
            // Clearing the selection first makes OnSeleccionadoChanged return early instead of
            // loading a row.
            Seleccionado = null;
            // EditId 0 makes Guardar insert, and RevisarPuntosFicha skips the member lookup.
            EditId = 0;
            RevisarPuntosFicha(0);
            EditRut = ""; EditNombre = ""; EditDireccion = ""; EditGiro = "";
            EditContacto = ""; EditTelefono = ""; EditEmail = ""; EditNotas = "";
            EditComuna = ComunasCombo.FirstOrDefault();
            // A new client starts in the default estado when one exists, otherwise on the
            // placeholder.
            EditCategoria = CategoriasCombo.FirstOrDefault(x => x.Id == _idActivo && x.Id > 0) ?? CategoriasCombo.FirstOrDefault();
            EditSeguimiento = true;
            EditUbicacion = "";
            EditDiasPlazo = "0";
            EditActivo = true;
            // Id 0 gives only the lists and the "Detallista" choice, with no per-client lookup.
            CargarListaPrecioCliente(0);
            _editPipeline = "";
            EditEstado = EstadosCombo.FirstOrDefault(x => x.Id == _idActivo && x.Id > 0) ?? EstadosCombo.FirstOrDefault();
            Ubicaciones.Limpiar(null);
            PestaniaFicha = 0;
            ErrorFicha = "";
            Estado = "";
        }

        public void Editar(ClienteRow fila)
        {
            // An inactive client is not opened directly. After confirmation it is activated,
            // reloaded, and then opened.
            if (!fila.Activo)
            {
                Dialogo.Confirmar("", "Este cliente está INACTIVO.\n¿Desea activarlo antes de editarlo?",
                    () =>
                    {
                        CambiarEstado(fila.Id, true);
                        Cargar();
                        // The ficha is opened from the reloaded row, since Cargar rebuilt _todos
                        // and the passed row is no longer part of it.
                        var f = _todos.FirstOrDefault(x => x.Id == fila.Id);
                        if (f != null) AbrirFicha(f);
                    },
                    "Aceptar", "Cancelar", false);
                return;
            }
            AbrirFicha(fila);
        }

        /// <summary>
        /// Setting Seleccionado already loads the ficha through OnSeleccionadoChanged when the row
        /// changes. CargarFicha is also called here so the same row reloads too.
        /// </summary>
        private void AbrirFicha(ClienteRow fila)
        {
            Seleccionado = fila;
            CargarFicha(fila);
            ModalAbierto = true;
        }

        public void AlternarEstado(ClienteRow fila)
        {
            // The new state is the opposite of the row's current one and drives both the question
            // and the update.
            bool activar = !fila.Activo;
            Dialogo.Confirmar("", activar ? "¿Reactivar este cliente?" : "¿Desactivar este cliente?",
                () =>
                {
                    CambiarEstado(fila.Id, activar);
                    // Reloading rebuilds _todos, so the row's Activo value and the list order
                    // (inactive last) follow the change.
                    Cargar();
                },
                "Aceptar", "Cancelar", !activar);
        }

        private static void CambiarEstado(long id, bool activo)
        {
            using var cn = Db.Open();
            // Stores "Activo" or "Inactivo", the same strings Cargar compares to set
            // ClienteRow.Activo.
            Db.Execute(cn, "UPDATE clientes SET estado = $e WHERE id = $id",
                       ("$e", activo ? "Activo" : "Inactivo"), ("$id", id));
        }

        // ====== Lista de precios ======
        private void CargarListaPrecioCliente(long clienteId)
        {
            // "Detallista" (Id 0) is always first, so the list is never empty and listas[0] below
            // is safe.
            var listas = new List<ListaPrecioItem> { new(0, "Detallista") };
            long actual = 0;
            try
            {
                using var cn = Db.Open();
                listas.AddRange(ListasPrecioService.Listas(cn, true).Select(x => new ListaPrecioItem(x.Id, x.Nombre)));
                // IFNULL turns a client without a list into 0, which selects "Detallista".
                if (clienteId > 0)
                    actual = Db.Scalar<long>(cn, "SELECT IFNULL(lista_precio_id, 0) FROM clientes WHERE id = $c", ("$c", clienteId));
            }
            catch
            {
                // Sin listas de precio disponibles: queda sólo la de detalle.
            }
            // Replacing the list instance raises the generated change notice. HayListasPrecio is
            // derived and is notified by hand below.
            ListasPrecioCliente = listas;
            EditListaPrecio = listas.FirstOrDefault(x => x.Id == actual) ?? listas[0];
            OnPropertyChanged(nameof(HayListasPrecio));
        }

        private void GuardarListaPrecioCliente(SqliteConnection cn, long clienteId)
        {
            // With only "Detallista" available, nothing is written. A client without id has no row
            // to update.
            if (!HayListasPrecio || clienteId <= 0) return;
            // Id 0 ("Detallista") is stored as null, meaning no list assigned.
            long? lista = EditListaPrecio?.Id > 0 ? EditListaPrecio!.Id : null;
            ListasPrecioService.AsignarACliente(cn, clienteId, lista);
        }

        // ====== Categorías ======
        private void CargarCategorias()
        {
            using var cn = Db.Open();
            _categoriasTodas.Clear();
            // Rows keep the raw color. Colors are normalized only for EstadosCombo and the client
            // rows.
            foreach (var r in Db.Query(cn, "SELECT id, name, color FROM categories WHERE borrado = 0 ORDER BY name COLLATE NOCASE"))
                _categoriasTodas.Add(new CategoriaClienteRow { Id = (long)r["id"], Nombre = S(r["name"]), Color = S(r["color"]) });
            FiltrarCategorias();
        }

        private void FiltrarCategorias()
        {
            // Case-insensitive substring match on the name. An empty filter shows every estado.
            string aBuscar = CatFiltro.Trim().ToLowerInvariant();
            CategoriasLista.Clear();
            foreach (var c in _categoriasTodas)
            {
                if (aBuscar.Length == 0 || c.Nombre.ToLowerInvariant().Contains(aBuscar)) CategoriasLista.Add(c);
            }
        }

        [RelayCommand]
        private void NuevaCategoria()
        {
            // New estados start with the first pin, and ArmarPaleta marks it.
            CatEditId = 0; CatEditNombre = ""; CatEditColor = Pines[0].Hex;
            ErrorCategoria = "";
            ArmarPaleta(CatEditColor);
            ModalCategoriaAbierto = true;
        }

        public void EditarCategoria(CategoriaClienteRow fila)
        {
            // Fixed estados are never opened for editing. GuardarCategoria checks the same thing
            // again.
            if (fila.EsFijo) return;
            CatEditId = fila.Id; CatEditNombre = fila.Nombre; CatEditColor = fila.Color;
            ErrorCategoria = "";
            ArmarPaleta(fila.Color);
            ModalCategoriaAbierto = true;
        }

        [RelayCommand]
        private void CerrarCategoria() => ModalCategoriaAbierto = false;

        [RelayCommand]
        private void GuardarCategoria()
        {
            // The checks run in order and the first one that fails sets ErrorCategoria and stops,
            // leaving the modal open.
            string nombre = CatEditNombre.Trim();
            if (nombre.Length == 0) { ErrorCategoria = "El nombre es obligatorio"; return; }
            if (CatEditColor.Trim().Length == 0) { ErrorCategoria = "Nombre y color requeridos"; return; }
            // A new or renamed estado may not take a fixed estado's name.
            if (EstadoCliente.EsFijo(nombre)) { ErrorCategoria = "Ese nombre es de un estado fijo de Gescom. Elige otro nombre."; return; }
            // Editing a fixed estado is refused, looked up in the loaded rows by CatEditId.
            if (CatEditId != 0 && _categoriasTodas.FirstOrDefault(c => c.Id == CatEditId)?.EsFijo == true) { ErrorCategoria = AvisoEstadoFijo; return; }

            using var cn = Db.Open();
            // CatEditId 0 inserts a new estado, and any other value updates that row.
            if (CatEditId == 0)
                Db.Execute(cn, "INSERT INTO categories (name, color) VALUES ($n, $c)",
                           ("$n", nombre), ("$c", CatEditColor));
            else
                Db.Execute(cn, "UPDATE categories SET name = $n, color = $c WHERE id = $id",
                           ("$n", nombre), ("$c", CatEditColor), ("$id", CatEditId));
            ModalCategoriaAbierto = false;
            // Reload order matters: combos before Cargar, since client rows take their estado
            // names and colors from EstadosCombo.
            CargarCategorias();
            CargarCombos();
            Cargar();
        }

        public void EliminarCategoria(CategoriaClienteRow fila)
        {
            // Los clientes del estado eliminado quedan en «Cliente Activo».
            if (fila.EsFijo) return;
            // The deletion itself runs inside the confirmation callback, so canceling changes
            // nothing.
            Dialogo.Confirmar("", "¿Eliminar este estado? Sus clientes quedan como «Cliente Activo».",
                () =>
                {
                    using var cn = Db.Open();
                    // Soft delete: the estado row stays, marked borrado, and drops out of every
                    // query here.
                    Db.Execute(cn, "UPDATE categories SET borrado = 1 WHERE id = $id", ("$id", fila.Id));
                    // Clients of the deleted estado are moved to the default estado with pipeline
                    // "cliente_activo". Without a default estado their categoria_id is set to
                    // NULL.
                    long act = EstadoCliente.IdActivo(cn);
                    if (act > 0)
                        Db.Execute(cn, "UPDATE clientes SET categoria_id = $a, pipeline_estado = 'cliente_activo' WHERE categoria_id = $id",
                                   ("$a", act), ("$id", fila.Id));
                    else
                        Db.Execute(cn, "UPDATE clientes SET categoria_id = NULL WHERE categoria_id = $id", ("$id", fila.Id));
                    CargarCategorias();
                    CargarCombos();
                    Cargar();
                },
                "Eliminar", "Cancelar", true);
        }

        // ====== Giros ======
        private void CargarGiros()
        {
            using var cn = Db.Open();
            _girosTodos.Clear();
            // Active giros first, then by name ignoring case. The boolean (estado = 0) sorts false
            // before true.
            foreach (var r in Db.Query(cn, "SELECT id, nombre, estado FROM giros WHERE borrado = 0 ORDER BY (estado = 0) ASC, nombre COLLATE NOCASE"))
                _girosTodos.Add(new GiroRow { Id = (long)r["id"], Nombre = S(r["nombre"]), Activo = L(r["estado"]) != 0 });
            FiltrarGiros();
        }

        private void FiltrarGiros()
        {
            // Same case-insensitive substring filter as FiltrarCategorias.
            string aBuscar = GiroFiltro.Trim().ToLowerInvariant();
            GirosLista.Clear();
            foreach (var g in _girosTodos)
            {
                if (aBuscar.Length == 0 || g.Nombre.ToLowerInvariant().Contains(aBuscar)) GirosLista.Add(g);
            }
        }

        [RelayCommand]
        private void NuevoGiro() { GiroEditId = 0; GiroEditNombre = ""; ErrorGiro = ""; ModalGiroAbierto = true; }

        public void EditarGiro(GiroRow fila)
        {
            // Inactive giros are not edited until reactivated with AlternarGiro.
            if (!fila.Activo) return;
            GiroEditId = fila.Id; GiroEditNombre = fila.Nombre; ErrorGiro = ""; ModalGiroAbierto = true;
        }

        /// <summary>Nuevo giro desde la ficha: al guardar se agrega SOLO y queda elegido.</summary>
        private bool _giroDesdeFicha;

        [RelayCommand]
        private void IrAGiros()
        {
            // From the tab bar, with no ficha open, this goes to the full giros tab instead of
            // opening the small modal.
            if (!ModalAbierto) { Pestania = 2; return; }   // modal cerrado: voy a la pestaña completa

            _giroDesdeFicha = true;
            NuevoGiro();
        }

        [RelayCommand]
        private void CerrarGiro()
        {
            ModalGiroAbierto = false;
        }

        partial void OnModalGiroAbiertoChanged(bool value)
        {
            // Closing the modal by any route clears the flag, so a later giro edited from the tab
            // is not copied into the ficha.
            if (!value) _giroDesdeFicha = false;
        }

        /// <summary>Agrega al catálogo un giro escrito en la ficha que aún no existe.</summary>
        public static void RegistrarGiro(SqliteConnection cn, string giro)
        {
            // Empty giros and giros made only of digits are never added to the catalog.
            if (giro.Length == 0 || giro.All(char.IsDigit)) return;
            // Case-insensitive match through SQLite lower(), ignoring deleted rows. The insert
            // happens only when no match exists.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM giros WHERE lower(nombre) = lower($n) AND borrado = 0", ("$n", giro)) == 0)
                Db.Execute(cn, "INSERT INTO giros (nombre, estado) VALUES ($n, 1)", ("$n", giro));
        }

        [RelayCommand]
        private void GuardarGiro()
        {
            string nombre = GiroEditNombre.Trim();
            // An empty name stops here with ErrorGiro set and the modal still open.
            if (nombre.Length == 0) { ErrorGiro = "El nombre es obligatorio"; return; }

            using var cn = Db.Open();
            // Duplicate check ignoring case and excluding the row being edited. For a new giro
            // GiroEditId is 0.
            long dup = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM giros WHERE lower(nombre) = lower($n) AND id <> $id AND borrado = 0",
                                       ("$n", nombre), ("$id", GiroEditId));
            if (dup > 0) { ErrorGiro = "Ya existe un giro con ese nombre."; return; }

            if (GiroEditId == 0)
            {
                Db.Execute(cn, "INSERT INTO giros (nombre, estado) VALUES ($n, 1)", ("$n", nombre));
                // When the modal was opened from the ficha, the new giro is written into the
                // client's giro field.
                if (_giroDesdeFicha && ModalAbierto)
                    EditGiro = nombre;          // que la ficha quede con este mismo giro
            }
            else
            {
                // The old name is read before the update so clients using it can be renamed to
                // match.
                string viejo = Db.Scalar<string>(cn, "SELECT nombre FROM giros WHERE id = $id", ("$id", GiroEditId)) ?? "";
                Db.Execute(cn, "UPDATE giros SET nombre = $n WHERE id = $id", ("$n", nombre), ("$id", GiroEditId));
                // Clients store the giro as text, so renaming rewrites every client whose giro
                // equals the old name exactly.
                if (viejo.Length > 0 && viejo != nombre)
                    Db.Execute(cn, "UPDATE clientes SET giro = $n WHERE giro = $v", ("$n", nombre), ("$v", viejo));
            }

            // Read before closing the modal, because closing clears _giroDesdeFicha through
            // OnModalGiroAbiertoChanged.
            bool volverCliente = _giroDesdeFicha && ModalAbierto;
            ModalGiroAbierto = false;
            CargarGiros();

            // With the client ficha still open, only GirosNombres is rebuilt, leaving the comuna
            // and estado lists the ficha's selections come from untouched.
            if (volverCliente)
            {
                GirosNombres = Db.Query(cn, "SELECT nombre FROM giros WHERE estado = 1 AND borrado = 0 ORDER BY nombre COLLATE NOCASE")
                                 .Select(r => (string)r["nombre"]).ToList();
                OnPropertyChanged(nameof(GirosNombres));
                return;
            }
            // From the tab: full reload, so client rows show renamed giros.
            CargarCombos();
            Cargar();
        }

        public void AlternarGiro(GiroRow fila)
        {
            bool activar = !fila.Activo;
            // Activation and deactivation both go through the confirmation callback.
            Dialogo.Confirmar("", activar ? "¿Reactivar este giro?" : "¿Desactivar este giro?",
                () =>
                {
                    using var cn = Db.Open();
                    // Stores 1 or 0. Only giros with 1 reach GirosNombres through CargarCombos.
                    Db.Execute(cn, "UPDATE giros SET estado = $e WHERE id = $id", ("$e", activar ? 1 : 0), ("$id", fila.Id));
                    CargarGiros();
                    CargarCombos();
                },
                "Aceptar", "Cancelar", !activar);
        }

        /// <summary>
        /// Shared suggestion logic for the history and payments lookups, writing into the given
        /// collection.
        /// </summary>
        private void Sugerir(string texto, ObservableCollection<ClienteRow> destino, ClienteRow? elegido)
        {
            destino.Clear();
            string q = SinTildes(texto);
            // An empty or whitespace-only text clears the suggestions and stops.
            if (q.Length == 0) return;
            // When the text equals the chosen client's "RUT y nombre" text, the user just picked
            // that client, so no list is reopened.
            if (elegido != null && texto == elegido.RutYNombre) return;
            // Matches on accent-free RUT or name and keeps at most 12 clients, in _todos order.
            foreach (var c in _todos.Where(c => SinTildes(c.Rut).Contains(q) || SinTildes(c.Nombre).Contains(q)).Take(12))
                destino.Add(c);
        }

        // ====== Buscadores por nombre/RUT ======
        /// <summary>Historial: seleccionar cliente del buscador y cargar SUS materiales.</summary>
        public void ElegirHistCliente(ClienteRow c)
        {
            // HistCliente is set before HistBuscar so the search handler, through Sugerir, sees
            // the text as the chosen client and adds no suggestions.
            HistCliente = c;
            HistBuscar = c.RutYNombre;          // en el TextBox, como en Estatus
            HistSugerencias.Clear();
            // HistMes and the HistAnio set inside CargarHistorial would each filter. The flag
            // holds both back, and one FiltrarHistorial runs after it is cleared.
            _cargandoFiltros = true;            // varios ComboItem → UNA sola recarga
            HistMes = Meses[0];
            CargarHistorial();
            _cargandoFiltros = false;
            FiltrarHistorial();
        }

        /// <summary>Productos vendidos al cliente (por id, RUT o razón social), con
        /// cantidad, precio y subtotal, lo más reciente primero.</summary>
        private void CargarHistorial()
        {
            _histTodo.Clear();
            // Without a client the product lines stay empty. The filter pass then shows the
            // "Busque un cliente" message.
            if (HistCliente == null) return;
            using var cn = Db.Open();
            // A sale belongs to the client by its id, or by RUT or name when the client has a
            // non-empty one, so sales stored without a client id are included too.
            var pares = Db.Query(cn, @"
            SELECT date(v.fecha) AS fecha, p.codigo, p.nombre, vd.cantidad, vd.precio_unitario, vd.subtotal
              FROM ventas_detalles vd
              JOIN ventas v ON v.id = vd.venta_id
              JOIN productos p ON p.id = vd.producto_id
             WHERE v.es_venta = 1 AND v.estado_documento <> 'ANULADO'
               AND (v.id_cliente = $cid
                    OR ($rut <> '' AND v.rut_cliente = $rut)
                    OR ($rs <> '' AND v.razon_social = $rs))
             ORDER BY v.fecha DESC, vd.id DESC",
                ("$cid", HistCliente.Id), ("$rut", HistCliente.Rut.Trim()),
                ("$rs", HistCliente.Nombre.Trim()));
            foreach (var r in pares)
            {
                _histTodo.Add(new HistorialRow
                {
                    FechaIso = S(r["fecha"]), Codigo = S(r["codigo"]), Producto = S(r["nombre"]),
                    CantidadNum = D(r["cantidad"]), PrecioNum = D(r["precio_unitario"]),
                    SubtotalNum = D(r["subtotal"]),
                });
            }
            // Filtro de año con TODOS los años que tiene el cliente + el en curso.
            LlenarAnios(HistAnios, _histTodo.Select(h => h.FechaIso), ref _histAnioSel);
            // LlenarAnios updated _histAnioSel by reference. When called from ElegirHistCliente
            // this assignment runs while _cargandoFiltros is true.
            HistAnio = _histAnioSel;
            // After reload, a year list still on "Año…" moves to the current year.
            AnioPorDefecto();
            // The documents are loaded with the same client but kept in a separate list for the
            // documents grid and the chart.
            CargarDocsHistorial();
        }

        /// <summary>Los documentos de venta del cliente (uno por venta), con sus líneas y abonos,
        /// lo más reciente primero; el filtro de mes y año lo aplica FiltrarDocsHistorial.</summary>
        private void CargarDocsHistorial()
        {
            _histDocsTodo.Clear();
            if (HistCliente == null) return;
            using var cn = Db.Open();
            // One parameter set is shared by the three queries below, since they all use the
            // delCliente condition.
            var prms = new (string, object?)[] { ("$cid", HistCliente.Id), ("$rut", HistCliente.Rut.Trim()),
                ("$rs", HistCliente.Nombre.Trim()) };
            // Condition shared by the three queries: non-annulled, non-deleted sales matched by
            // client id, RUT or name.
            const string delCliente = @"v.es_venta = 1 AND v.estado_documento <> 'ANULADO' AND v.borrado = 0
               AND (v.id_cliente = $cid
                    OR ($rut <> '' AND v.rut_cliente = $rut)
                    OR ($rs <> '' AND v.razon_social = $rs))";
            // Lines grouped by sale id into a dictionary, so each document looks up its own lines
            // without another query.
            var lineas = Db.Query(cn, @"
            SELECT vd.venta_id, date(v.fecha) AS fecha, p.codigo, p.nombre, vd.cantidad, vd.precio_unitario, vd.subtotal
              FROM ventas_detalles vd
              JOIN ventas v ON v.id = vd.venta_id
              JOIN productos p ON p.id = vd.producto_id
             WHERE " + delCliente + " ORDER BY vd.id", prms)
                .GroupBy(r => L(r["venta_id"]))
                .ToDictionary(g => g.Key, g => g.Select(r => new HistorialRow
                {
                    FechaIso = S(r["fecha"]), Codigo = S(r["codigo"]), Producto = S(r["nombre"]),
                    CantidadNum = D(r["cantidad"]), PrecioNum = D(r["precio_unitario"]),
                    SubtotalNum = D(r["subtotal"]),
                }).ToList());
            // Only ABONO movements count as payments of a document. They are grouped by sale id
            // the same way, oldest first.
            var abonos = Db.Query(cn, @"
            SELECT ccd.venta_id, u.usuario, date(ccd.fecha) AS fecha, ccd.medio, ccd.monto, v.adeudado
              FROM cierres_caja_detalle ccd
              JOIN usuarios u ON u.id = ccd.usuario_id
              JOIN ventas v ON v.id = ccd.venta_id
             WHERE ccd.tipo_movto = 'ABONO' AND " + delCliente + " ORDER BY ccd.fecha", prms)
                .GroupBy(r => L(r["venta_id"]))
                .ToDictionary(g => g.Key, g => g.Select(r => new PagoClienteRow
                {
                    FechaIso = S(r["fecha"]), VentaId = L(r["venta_id"]), Usuario = S(r["usuario"]),
                    MedioPago = S(r["medio"]), MontoNum = D(r["monto"]), AdeudadoNum = D(r["adeudado"]),
                }).ToList());
            // One row per sale, newest first. The medio comes from the sale's payment method, or
            // "" when none is linked.
            foreach (var r in Db.Query(cn, @"
            SELECT v.id, date(v.fecha) AS fecha, v.tipo_documento, v.folio, v.doc_numero, v.total, v.adeudado,
                   COALESCE(mp.tipo, '') AS medio
              FROM ventas v
              LEFT JOIN medios_de_pago mp ON mp.id = v.medio_pago_id
             WHERE " + delCliente + " ORDER BY v.fecha DESC, v.id DESC", prms))
            {
                long id = L(r["id"]);
                // The folio is used when present, otherwise doc_numero.
                var numero = S(r["folio"]).Length > 0 ? S(r["folio"]) : S(r["doc_numero"]);
                // Trimming keeps the document label clean when the type or the number is empty.
                _histDocsTodo.Add(new HistDocRow
                {
                    VentaId = id, FechaIso = S(r["fecha"]),
                    Documento = (S(r["tipo_documento"]) + " " + numero).Trim(),
                    TotalNum = D(r["total"]), DeudaNum = D(r["adeudado"]), MedioPago = S(r["medio"]),
                    Lineas = lineas.TryGetValue(id, out var ls) ? ls : new(),
                    Abonos = abonos.TryGetValue(id, out var ab) ? ab : new(),
                });
            }
        }

        public void ElegirPagosCliente(ClienteRow c)
        {
            // Same order as ElegirHistCliente: client first, so setting PagosBuscar does not
            // reopen suggestions.
            PagosCliente = c;
            PagosBuscar = c.RutYNombre;
            PagosSugerencias.Clear();
            // PagosMes and the PagosAnio set in CargarPagos are silenced, and FiltrarPagos runs
            // once afterwards.
            _cargandoFiltros = true;
            PagosMes = Meses[0];
            CargarPagos();
            _cargandoFiltros = false;
            FiltrarPagos();
        }

        /// <summary>
        /// Rebuilds a year combo from the data's years and restores the previous selection by Id.
        /// </summary>
        private static void LlenarAnios(ObservableCollection<ComboItem> destino,
            IEnumerable<string> fechas, ref ComboItem? seleccion)
        {
            // A HashSet, so a year present in both the fixed range and the data appears once.
            var anios = new HashSet<long>();
            // The fixed range runs down from the current year to the bound in the loop, so recent
            // years show even without sales. Years before the bound appear only if the data has
            // them.
            for (int y = DateTime.Today.Year; y >= 2025; y--) anios.Add(y); // del año en curso hasta 2025

            foreach (var f in fechas)
                if (f.Length >= 4 && long.TryParse(f.Substring(0, 4), out long y)) anios.Add(y);
            // The Id is read before Clear, because clearing the collection does not change the
            // caller's field but the items are rebuilt.
            long? previo = seleccion?.Id;
            destino.Clear();
            destino.Add(new ComboItem(0, "Año…"));
            // Newest first, after the "Año…" entry with Id 0.
            foreach (var a in anios.OrderByDescending(x => x)) destino.Add(new ComboItem(a, a.ToString()));
            // A previous year that is no longer listed falls back to "Año…".
            seleccion = destino.FirstOrDefault(x => x.Id == previo) ?? destino[0];
        }

        /// <summary>Filtrado en memoria por mes y por año (según los filtros de arriba).</summary>
        private void FiltrarHistorial()
        {
            // Same month and year matching as FiltrarDocsHistorial, on the product lines.
            long mes = HistMes?.Id ?? 0, anio = HistAnio?.Id ?? 0;
            Historial.Clear();
            double total = 0;
            foreach (var h in _histTodo)
            {
                if (mes > 0 && h.FechaIso.Length >= 7 && h.FechaIso.Substring(5, 2) != mes.ToString("00")) continue;
                if (anio > 0 && h.FechaIso.Length >= 4 && h.FechaIso.Substring(0, 4) != anio.ToString()) continue;
                Historial.Add(h);
                total += h.SubtotalNum;
            }
            // An empty period shows no total instead of "$0".
            HistTotal = Historial.Count > 0 ? "$" + InvComun.N0(total) : "";
            // The documents view and the cards are refreshed from the same filters.
            FiltrarDocsHistorial();
            // The empty message looks at HistDocs, so a period with documents but no product lines
            // shows no message.
            HistMensaje = HistCliente == null ? "Busque un cliente para ver su historial de ventas."
                : HistDocs.Count == 0 ? "Sin ventas en el periodo." : "";
        }

        /// <summary>Año seleccionado que se guarda antes de recargar la lista.</summary>
        private ComboItem? _histAnioSel;
        /// <summary>
        /// Same role as _histAnioSel, for the payments year combo.
        /// </summary>
        private ComboItem? _pagosAnioSel;

        partial void OnPagosBuscarChanged(string value) => Sugerir(value, PagosSugerencias, PagosCliente);

        /// <summary>
        /// The desktop position, the history flags and the cards all depend on Pestania, so each is
        /// refreshed here.
        /// </summary>
        partial void OnPestaniaChanged(int value) { OnPropertyChanged(nameof(PestaniaEscritorio)); OnPropertyChanged(nameof(EnHistorial)); OnPropertyChanged(nameof(EnPagos)); ActualizarTarjetas(); }
        /// <summary>
        /// Both payments filters run in memory unless a batch assignment has silenced them.
        /// </summary>
        partial void OnPagosMesChanged(ComboItem? value) { if (!_cargandoFiltros) FiltrarPagos(); }
        partial void OnPagosAnioChanged(ComboItem? value) { if (!_cargandoFiltros) FiltrarPagos(); }

        /// <summary>
        /// Filters apply on each change, with no button, as the section heading says.
        /// </summary>
        partial void OnBuscarChanged(string value) => Filtrar();
        partial void OnSoloConDeudaChanged(bool value) => Filtrar();

        partial void OnSeleccionadoChanged(ClienteRow? value)
        {
            if (value == null) return;
            // Any selection loads the client into the ficha fields, even with the modal closed.
            CargarFicha(value);
            // The history follows the selection, but only when the client differs, so its month
            // filter is not reset again.
            if (HistCliente?.Id != value.Id) ElegirHistCliente(value);
        }

        partial void OnEditIdChanged(long value) => OnPropertyChanged(nameof(TituloFormulario));

        partial void OnEditRutChanged(string value)
        {
            // When cleaning changes the text it is written back. That second change is already
            // clean, so the handler stops there.
            string limpio = LimpiarEntradaRut(value);
            if (limpio != value) EditRut = limpio;
        }

        partial void OnEditDireccionChanged(string value)
        {
            // The search text is refreshed on every change, including while loading.
            Ubicaciones.RefrescarTextoBuscar();
            // Only real user edits in an open ficha are reported as address changes.
            if (!_cargandoFicha && ModalAbierto) Ubicaciones.AlCambiarDireccion();
        }

        partial void OnEditComunaChanged(ComboItem? value)
        {
            Ubicaciones.RefrescarTextoBuscar();
            // Centers the map on the new comuna only when the client has no saved locations, so
            // existing pins keep the view.
            if (!_cargandoFicha && ModalAbierto && Ubicaciones.SinUbicaciones && value != null && value.Id > 0)
                Ubicaciones.CentrarEnZona(value.Id);
            if (!_cargandoFicha && ModalAbierto) Ubicaciones.AlCambiarDireccion();
        }

        partial void OnEditCategoriaChanged(ComboItem? value)
        {
            // Categoria to estado: a missing id falls back to the placeholder.
            var estado = EstadosCombo.FirstOrDefault(x => x.Id == (value?.Id ?? 0)) ?? EstadosCombo.FirstOrDefault();
            // The reference check stops the two handlers from setting each other forever once both
            // match.
            if (!ReferenceEquals(EditEstado, estado)) EditEstado = estado;
        }

        partial void OnEditEstadoChanged(EstadoClienteItem? value)
        {
            // Estado to categoria: same fallback to the placeholder item.
            var categoria = CategoriasCombo.FirstOrDefault(x => x.Id == (value?.Id ?? 0)) ?? CategoriasCombo.FirstOrDefault();
            if (!Equals(EditCategoria, categoria)) EditCategoria = categoria;
            // The map pins follow the estado's color. A null color is passed on as null.
            Ubicaciones.FijarColor(value?.Color);
        }

        /// <summary>
        /// Switching between data and location tabs refreshes the location search text.
        /// </summary>
        partial void OnPestaniaFichaChanged(int value) => Ubicaciones.RefrescarTextoBuscar();

        /// <summary>
        /// Skipped while ArmarFiltrosEstado restores the selection, since Cargar runs Filtrar
        /// itself.
        /// </summary>
        partial void OnFiltroEstadoChanged(EstadoClienteItem? value) { if (!_armandoFiltros) Filtrar(); }

        partial void OnCatFiltroChanged(string value) => FiltrarCategorias();

        partial void OnGiroFiltroChanged(string value) => FiltrarGiros();

        partial void OnHistBuscarChanged(string value) => Sugerir(value, HistSugerencias, HistCliente);

        /// <summary>
        /// Picking a month while the year is on "Año…" first moves the year to the current one,
        /// then filters, and redraws an open chart.
        /// </summary>
        partial void OnHistMesChanged(ComboItem? value)
        {
            if (_cargandoFiltros) return;
            AnioPorDefecto();
            FiltrarHistorial();
            if (GraficoHistAbierto) ArmarGraficoHist();
        }

        /// <summary>
        /// A year change filters and redraws an open chart. Month and year batches are held back by
        /// _cargandoFiltros.
        /// </summary>
        partial void OnHistAnioChanged(ComboItem? value)
        {
            if (_cargandoFiltros) return;
            FiltrarHistorial();
            if (GraficoHistAbierto) ArmarGraficoHist();
        }

        partial void OnGraficoModoChanged(string value)
        {
            // Both wrappers notify so the two radio buttons swap together.
            OnPropertyChanged(nameof(GraficoMesAMes));
            OnPropertyChanged(nameof(GraficoAnioAAnio));
            if (GraficoHistAbierto) ArmarGraficoHist();
        }

        private void CargarPagos()
        {
            _pagosTodo.Clear();
            if (PagosCliente == null) return;
            using var cn = Db.Open();
            // Abonos y ventas de caja del cliente, lo más reciente primero.
            var filas = Db.Query(cn, @"
            SELECT ccd.venta_id, u.usuario, date(ccd.fecha) AS fecha, ccd.medio, ccd.monto, v.adeudado
              FROM cierres_caja_detalle ccd
              JOIN usuarios u ON u.id = ccd.usuario_id
              JOIN ventas v ON v.id = ccd.venta_id
             WHERE ccd.tipo_movto IN ('ABONO', 'VENTA')
               AND (v.id_cliente = $cid
                    OR ($rut <> '' AND v.rut_cliente = $rut)
                    OR ($rs <> '' AND v.razon_social = $rs))
             ORDER BY ccd.fecha DESC",
                ("$cid", PagosCliente.Id), ("$rut", PagosCliente.Rut.Trim()),
                ("$rs", PagosCliente.Nombre.Trim()));
            foreach (var r in filas)
            {
                _pagosTodo.Add(new PagoClienteRow
                {
                    FechaIso = S(r["fecha"]), VentaId = L(r["venta_id"]), Usuario = S(r["usuario"]),
                    MedioPago = S(r["medio"]),
                    MontoNum = D(r["monto"]),
                    AdeudadoNum = D(r["adeudado"]),
                });
            }
            // Builds the payments year combo and restores its previous year like the history one.
            LlenarAnios(PagosAnios, _pagosTodo.Select(p => p.FechaIso), ref _pagosAnioSel);
            // Runs under _cargandoFiltros when called from ElegirPagosCliente, so no filter pass
            // is triggered here.
            PagosAnio = _pagosAnioSel;
        }

        private void FiltrarPagos()
        {
            // Same yyyy-MM-dd matching as the history filters.
            long mes = PagosMes?.Id ?? 0, anio = PagosAnio?.Id ?? 0;
            Pagos.Clear();
            double total = 0;
            foreach (var p in _pagosTodo)
            {
                if (mes > 0 && p.FechaIso.Length >= 7 && p.FechaIso.Substring(5, 2) != mes.ToString("00")) continue;
                if (anio > 0 && p.FechaIso.Length >= 4 && p.FechaIso.Substring(0, 4) != anio.ToString()) continue;
                Pagos.Add(p);
                total += p.MontoNum;
            }
            // The total sums MontoNum of the listed movements only.
            PagosTotal = Pagos.Count > 0 ? "$" + InvComun.N0(total) : "";
            PagosMensaje = PagosCliente == null ? "Busque un cliente para ver su historial de pagos."
                : Pagos.Count == 0 ? "No se encontraron movimientos para el periodo seleccionado." : "";
        }

        [RelayCommand]
        private void Guardar()
        {
            // Starts as an error so that any early return leaves Estado styled as an error. It is
            // cleared only after the commit.
            EstadoEsError = true;
            string rut = EditRut.Trim(), nombre = EditNombre.Trim();
            if (nombre.Length == 0)
            {
                PestaniaFicha = 0;
                // Only the name is checked here. An empty RUT is allowed and skips both RUT
                // checks.
                Fallo("RUT y Razón Social son obligatorios");
                return;
            }
            // Una Razón Social no puede ser sólo un RUT: se escribió en el campo equivocado.
            if (System.Text.RegularExpressions.Regex.IsMatch(nombre, @"^[0-9]{7,8}-[0-9Kk]$"))
            {
                PestaniaFicha = 0;
                Fallo("Por favor ingrese la Razón Social, no un RUT.");
                return;
            }
            if (rut.Length > 0 && !OrdenTrabajoService.RutValido(rut))
            {
                PestaniaFicha = 0;
                Fallo("El RUT no es válido.");
                return;
            }

            // Con el modal abierto, el estado del cliente es obligatorio.
            if (ModalAbierto)
            {
                // Id 0 is the placeholder, so an open ficha must have a real estado. With the
                // modal closed, idEstado below falls back to _idActivo.
                if (EditCategoria == null || EditCategoria.Id == 0)
                {
                    Fallo("Debe seleccionar el estado del cliente antes de guardarlo.");
                    return;
                }
            }
            // A blank box counts as 0. Text that does not parse, and negative numbers, are
            // rejected.
            if (!long.TryParse(string.IsNullOrWhiteSpace(EditDiasPlazo) ? "0" : EditDiasPlazo.Trim(), out long plazoOk) || plazoOk < 0)
            {
                PestaniaFicha = 0;
                Fallo("Los días de plazo deben ser un número entero (0 = sin plazo).");
                return;
            }
            // Location errors come from Ubicaciones, and the location tab opens on the chosen
            // location so it can be corrected.
            if (Ubicaciones.ErrorCoordenadas.Length > 0)
            {
                // Coordenadas inválidas: se abre la tarjeta de la ubicación para corregirlas.
                PestaniaFicha = 1;
                Ubicaciones.AbrirTarjeta(Ubicaciones.Elegida);
                Fallo("Revise las coordenadas de la ubicación.");
                return;
            }

            using var cn = Db.Open();
            // The duplicate check runs outside the transaction and only when a RUT was given.
            if (rut.Length > 0)
            {
                // RUT único entre los clientes no borrados.
                long dup = Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM clientes
                                             WHERE upper(replace(replace(rut,'.',''),'-','')) = $r AND id <> $id AND rut <> '' AND borrado = 0",
                    ("$r", OrdenTrabajoService.LimpiarRut(rut)), ("$id", EditId));
                // For a new client with a taken RUT, the user is offered the existing record
                // instead of an error.
                if (dup > 0 && EditId == 0)
                {
                    // Si el RUT ya está registrado, se ofrece abrir la ficha grabada.
                    var existente = CilindrosService.ClientePorRut(rut);
                    if (existente != null)
                    {
                        Dialogo.Confirmar("Ese cliente ya está registrado",
                            $"El RUT {rut} ya está registrado como «{existente.Value.Item2}».\n¿Quieres usar la información ya grabada?",
                            () =>
                            {
                                // In the cylinders app, the existing client is shared with that
                                // branch before its ficha opens.
                                if (Session.EsAppCilindros)
                                    CilindrosService.CompartirCliente(existente.Value.Item1, "cilindros");
                                ModalAbierto = false;
                                // The list is reloaded so the shared client is part of _todos
                                // before its ficha is opened.
                                Cargar();
                                var fila = _todos.FirstOrDefault(x => x.Id == existente.Value.Item1);
                                if (fila != null) AbrirFicha(fila);
                            },
                            "Usar sus datos", "Volver", false);
                        return;
                    }
                }
                // An edited client whose RUT another client has, or a new one with no existing
                // record found, stops with an error.
                if (dup > 0) { PestaniaFicha = 0; Fallo(EditId == 0 ? "Ya existe un cliente con este RUT" : "Otro cliente ya tiene este RUT"); return; }
            }

            using var tx = cn.BeginTransaction();
            string giro = EditGiro.Trim();
            // A new giro typed in the ficha is added to the catalog in the same save.
            RegistrarGiro(cn, giro);
            object comunaId = EditComuna != null && EditComuna.Id > 0 ? EditComuna.Id : DBNull.Value;
            string comuna = EditComuna != null && EditComuna.Id > 0 ? EditComuna.Nombre : "";
            // The estado saved is the chosen one, or the default one. A non-positive result is
            // stored as NULL.
            long idEstado = EditCategoria != null && EditCategoria.Id > 0 ? EditCategoria.Id : _idActivo;
            object catId = idEstado > 0 ? idEstado : DBNull.Value;

            var estadoElegido = EstadosCombo.FirstOrDefault(x => x.Id > 0 && x.Id == idEstado);
            // The pipeline value is derived from the chosen estado's name each time. A name with
            // no pipeline stores NULL.
            _editPipeline = EstadoCliente.PipelineDe(estadoElegido?.Nombre) ?? "";
            object pipe = _editPipeline.Length > 0 ? _editPipeline : DBNull.Value;

            // One parameter set serves both the INSERT and the UPDATE below.
            var p = new System.ValueTuple<string, object>[]
            {
                ("$r", rut), ("$n", nombre), ("$dir", EditDireccion.Trim()), ("$giro", giro),
                ("$comuna", comuna), ("$comuna_id", comunaId), ("$con", EditContacto.Trim()),
                ("$tel", EditTelefono.Trim()), ("$email", EditEmail.Trim()), ("$notas", EditNotas.Trim()),
                ("$cat", catId), ("$map", EditUbicacion.Trim()), ("$pipe", pipe), ("$seg", EditSeguimiento ? 1 : 0),
                ("$plazo", plazoOk),
                ("$e", EditActivo ? "Activo" : "Inactivo"), ("$id", EditId),
            };

            if (EditId == 0)
            {
                Db.Execute(cn, @"INSERT INTO clientes (rut, razon_social, direccion, giro, comuna, comuna_id, contacto,
                                                   telefono, email, notas, categoria_id, ubicacion_mapas, pipeline_estado,
                                                   seguimiento, dias_plazo, estado)
                             VALUES ($r, $n, $dir, $giro, $comuna, $comuna_id, $con, $tel, $email, $notas, $cat, $map, $pipe,
                                     $seg, $plazo, $e)", p);
                // EditId takes the new row's id here, so the locations, price list and puntos
                // steps below all save against the new client.
                EditId = Db.LastInsertId(cn);
                // Clients created in the cylinders app are tagged with that branch so its list
                // filter finds them.
                if (Session.EsAppCilindros)
                    Db.Execute(cn, "UPDATE clientes SET ramas = $r WHERE id = $id",
                               ("$r", "cilindros"), ("$id", EditId));
            }
            else
            {
                Db.Execute(cn, @"UPDATE clientes SET rut=$r, razon_social=$n, direccion=$dir, giro=$giro, comuna=$comuna,
                                comuna_id=$comuna_id, contacto=$con, telefono=$tel, email=$email, notas=$notas,
                                categoria_id=$cat, ubicacion_mapas=$map, pipeline_estado=$pipe, seguimiento=$seg,
                                dias_plazo=$plazo, estado=$e
                              WHERE id=$id", p);
            }

            // Ubicaciones saves the locations with the estado's color. A non-null return is the
            // map link stored on the client row.
            string? enlaceUbicacion = Ubicaciones.GuardarEn(cn, EditId, estadoElegido?.Color);
            if (enlaceUbicacion != null)
            {
                Db.Execute(cn, "UPDATE clientes SET ubicacion_mapas = $m WHERE id = $id",
                    ("$m", enlaceUbicacion), ("$id", EditId));
                EditUbicacion = enlaceUbicacion;
            }

            GuardarListaPrecioCliente(cn, EditId);
            // The commit comes after the client row, the locations and the price list. The puntos
            // step runs after it.
            tx.Commit();
            EstadoEsError = false;
            ErrorFicha = "";
            // Puntos messages are appended to the success text, and a puntos failure does not undo
            // the committed client.
            Estado = "Cliente guardado correctamente." + GuardarPuntosFicha();
            ModalAbierto = false;

            // Reloads combos (new giro, estados), the giros tab and the client list so the saved
            // values show.
            CargarCombos();
            CargarGiros();
            Cargar();
        }

        private void Fallo(string msg)
        {
            // One call sets the banner and the ficha error to the same message and marks it as an
            // error.
            EstadoEsError = true;
            Estado = msg;
            ErrorFicha = msg;
        }

        [RelayCommand] private void CerrarFicha() => ModalAbierto = false;
    }
}
