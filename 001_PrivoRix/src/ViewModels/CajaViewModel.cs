using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using PrivoRix.Models;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// Caja: arqueo de turno y movimientos. El admin (rol 1) elige el turno de cualquier usuario.
public partial class CajaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");

    public bool EsAdmin => Session.RoleId == 1 || (!Session.EsVendedor && Session.HasPerm("caja_ver_todas"));

    /// Un vendedor NO ve el historial; admin y tesorero (caja_ver_todas) sí, salvo sin montos.
    public bool VerHistorial => !Session.EsVendedor && !SinMontos;

    [ObservableProperty] private bool _hayCaja;
    /// Modo confidencial (Session.CajaSinMontos): el turno y sus movimientos existen
    /// (ventas, abonos, cierre, historial) pero las cifras y los ingresos/egresos se ocultan.
    public bool SinMontos { get; } = Session.CajaSinMontos;
    /// Totales solo con una caja a la vista y con cifras visibles.
    public bool VerMontosCaja => HayCaja && !SinMontos;
    /// El cierre solo con caja abierta y con cifras visibles.
    public bool CerrarVisible => CajaEsAbierta && !SinMontos;
    /// Caja abierta en el modo sin montos.
    public bool AvisoSinMontos => SinMontos && CajaEsAbierta;
    [ObservableProperty] private bool _cajaEsAbierta;
    /// 'ABIERTA', 'CERRADA' o 'SIN TURNOS' en el turno o día que se está mirando.
    [ObservableProperty] private string _cajaStatus = "";
    [ObservableProperty] private long _cajaId;
    [ObservableProperty] private bool _mostrarApertura;
    [ObservableProperty] private string _tituloApertura = "No tienes un turno abierto";
    /// Aviso discreto de caja vieja: un turno dejado abierto días atrás, para que el admin
    /// lo cierre, sin bloquear a nadie.
    [ObservableProperty] private string _avisoCaja = "";
    /// El visor se actualiza SOLO en estado quieto: con un formulario a medio llenar (apertura
    /// o movimientos escritos) nada se recarga hasta guardarlo o cancelarlo.
    public bool PuedeRefrescarSolo =>
        !CierreAbierto && !MovAbierto && !ImprimirAbierto && !DetalleCierreAbierto && !EdicionMovAbierta
        && MovDetalle.Length == 0 && MovMontoTxt.Length == 0 && EfectivoContadoTxt.Length == 0
        && MontoInicialTxt.Length == 0;

    /// Qué tablas mira ESTE visor de caja (un cobro suyo o de otro PC lo refresca).
    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "cierres_caja", "cierres_caja_detalle", "ingresos_caja", "egresos_caja",
                "ventas", "ventas_abonos" };
    [ObservableProperty] private DateTime? _filtroFecha = DateTime.Today;
    /// Admin: UN usuario (su último turno del día) o "Todos" (Id=0): cada turno por sí solo
    /// o el día entero. Por defecto, el usuario de la sesión.
    public ObservableCollection<ComboItem> Usuarios { get; } = new();
    /// Con "Todos", los turnos del día para elegir uno, o el día completo (Id=0).
    public ObservableCollection<ComboItem> Turnos { get; } = new();
    [ObservableProperty] private ComboItem? _filtroUsuario;
    [ObservableProperty] private bool _esTodos;
    [ObservableProperty] private ComboItem? _filtroTurno;
    /// El turno que se está mirando es un día entero (no hay UNA caja sobre la que operar).
    [ObservableProperty] private bool _esDiaCompleto;
    // Un turno puede arrastrarse DÍAS atrás (caja dejada abierta); ponemos su fecha, no solo hora.
    [ObservableProperty] private string _fechaApertura = "";
    [ObservableProperty] private string _usuarioCaja = "";
    [ObservableProperty] private string _descripcionCaja = "";
    [ObservableProperty] private string _mensajeSinCaja = "";

    // Tarjetas de resumen
    [ObservableProperty] private string _resTotalVentas = "";
    [ObservableProperty] private string _resEfectivo = "";
    [ObservableProperty] private string _resTarjetas = "";
    [ObservableProperty] private string _resTransferencias = "";
    [ObservableProperty] private string _resCheques = "";
    [ObservableProperty] private string _resIngresos = "";
    [ObservableProperty] private string _resEgresos = "";
    [ObservableProperty] private string _resTotalEntregar = "";
    [ObservableProperty] private string _resMontoInicial = "";
    [ObservableProperty] private string _resEfectivoEsperado = "";

    public ObservableCollection<CierreRow> Cierres { get; } = new();
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    // --- Movimientos ---
    public ObservableCollection<MovCajaRow> Movimientos { get; } = new();
    // Qt IFPatCajaDetalle: libro del turno; admin con "Todos" = toda la sucursal.
    public ObservableCollection<MovDiaRow> MovimientosCaja { get; } = new();
    [ObservableProperty] private string _tituloMovimientos = "MOVIMIENTOS DE: —";
    [ObservableProperty] private string _totalMovimientos = "$0";

    // --- Historial (lo ven admin Y tesorero) ---
    [ObservableProperty] private string _histFiltro = "mes";          // hoy / semana / mes / rango
    [ObservableProperty] private DateTime? _histDesde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _histHasta = DateTime.Today;
    public ObservableCollection<ComboItem> HistUsuarios { get; } = new();
    public System.Collections.Generic.List<ComboItem> HistSucursales { get; } = new();
    [ObservableProperty] private ComboItem? _histUsuario;
    [ObservableProperty] private ComboItem? _histSucursal;
    public bool HistEsRango => HistFiltro == "rango";

    // Detalle de un cierre visto desde el historial.
    [ObservableProperty] private int _pestania;                       // 0 Caja del día · 1 Historial
    [ObservableProperty] private bool _detalleCierreAbierto;
    [ObservableProperty] private string _tituloDetalleCierre = "";
    private CierreRow? _cierreVisto;
    private (DateTime? Fecha, ComboItem? Usuario)? _filtrosAntesDeVer;
    /// El detalle abierto es un cierre pedido por su N°, sin mover los filtros de la pantalla.
    private bool _cierrePorNumero;
    // --- Rango de fechas: totales del período del historial ---
    [ObservableProperty] private string _rangoEtiqueta = "";
    public ObservableCollection<LineaRow> RangoMedios { get; } = new();
    public ObservableCollection<RangoDiaRow> RangoDias { get; } = new();
    public ObservableCollection<RangoUsuarioRow> RangoUsuarios { get; } = new();

    // ---------- Movimiento a medio cargar (Qt FrmIngreso/FrmEgreso: diálogo modal) ----------
    [ObservableProperty] private bool _movAbierto;
    [ObservableProperty] private bool _movEsIngreso = true;
    [ObservableProperty] private string _movError = "";
    public string MovTitulo => MovEsIngreso ? "Registrar Ingreso" : "Registrar Egreso";
    public string MovPlaceholder => MovEsIngreso ? "Descripción del ingreso" : "Descripción del egreso";
    [ObservableProperty] private bool _edicionMovAbierta;
    [ObservableProperty] private string _edicionMovTitulo = "";
    [ObservableProperty] private string _edicionMovDetalle = "";
    [ObservableProperty] private string _edicionMovMontoTxt = "";
    [ObservableProperty] private string _edicionMovError = "";
    private MovDiaRow? _movEnEdicion;

    // ---------- Popup Cierre de Caja (PopupCaja): arqueo en dos lados ----------
    // El sistema levanta lo que ha pasado (esperado) y el cajero cuenta el efectivo físico
    // (contado). La diferencia = contado − esperado. Si cuadra OK, si falta FALTANTE (rojo),
    // si sobra SOBRANTE (ámbar).
    [ObservableProperty] private bool _cierreAbierto;
    /// Arqueo: fila "EFECTIVO esperado en gaveta" (monto inicial + ventas en efectivo +
    /// ingresos manuales − egresos) y monto contado. La diferencia y su lectura se calculan
    /// al teclear (PopupCaja.mostrarResto).
    public ObservableCollection<LineaRow> CierreFilas { get; } = new();
    [ObservableProperty] private string _efectivoContadoTxt = "";
    [ObservableProperty] private string _cierreDiferenciaTxt = "";
    [ObservableProperty] private IBrush _cierreDiferenciaPincel = Brushes.Gray;
    [ObservableProperty] private bool _cierreDiferenciaNegrita;

    private double _cierreEsperado;
    /// Diálogo de impresión: con detalle o resumido.
    [ObservableProperty] private bool _imprimirAbierto;

    public string UsuarioNombre => Session.NombreCompleto.Length > 0 ? Session.NombreCompleto : Session.Usuario;
    [ObservableProperty] private IBrush _pincelDiferencia = Brushes.Gray;
    [ObservableProperty] private string _infoContado = "";
    [ObservableProperty] private string _infoDiferencia = "";

    [ObservableProperty] private string _operador = "";
    [ObservableProperty] private string _ambitoResumen = "";          // "turno abierto", "turno cerrado" o "día completo"
    [ObservableProperty] private string _montoInicialTxt = "";
    [ObservableProperty] private string _movDetalle = "";
    [ObservableProperty] private string _movMontoTxt = "";

    public CajaViewModel()
    {
        // Runs before the first load, so the view already starts from the state CerrarVencidos
        // leaves.
        CajaService.CerrarVencidos();
        _cargandoFiltros = true;
        try
        {
            HistSucursales.AddRange(InvComun.Sucursales("(Todas)"));
            // The session's branch is chosen if it is in the list; otherwise the first item,
            // "(Todas)". The flag prevents loading the history before Refrescar.
            _histSucursal = HistSucursales.FirstOrDefault(s => s.Id == Session.SucursalId)
                            ?? HistSucursales[0];
        }
        finally { _cargandoFiltros = false; }
        Refrescar();
    }

    // ---------------- llenado de datos ----------------

    /// Mientras los filtros se cambian desde el código, sus cambios no disparan otro
    /// Refrescar encima del que ya se está armando.
    private bool _cargandoFiltros;

    partial void OnHayCajaChanged(bool value) => OnPropertyChanged(nameof(VerMontosCaja));

    partial void OnCajaEsAbiertaChanged(bool value)
    {
        OnPropertyChanged(nameof(CerrarVisible));
        OnPropertyChanged(nameof(AvisoSinMontos));
    }

    partial void OnMovEsIngresoChanged(bool value)
    {
        OnPropertyChanged(nameof(MovTitulo));
        OnPropertyChanged(nameof(MovPlaceholder));
    }

    partial void OnFiltroFechaChanged(DateTime? value)
    {
        if (!_cargandoFiltros) Refrescar();
    }

    partial void OnFiltroUsuarioChanged(ComboItem? value)
    {
        if (!_cargandoFiltros) Refrescar();
    }

    partial void OnFiltroTurnoChanged(ComboItem? value)
    {
        if (!_cargandoFiltros) Refrescar();
    }

    /// Recarga la caja que corresponde a los filtros: el vendedor ve su turno abierto; el admin,
    /// el último turno del usuario y la fecha elegidos, o con "Todos" los turnos de la sucursal.
    /// Los combos de usuarios se llenan una sola vez.
    public void Refrescar()
    {
        // Set for the whole reload: assigning FiltroUsuario, FiltroTurno or EsTodos inside must
        // not fire another Refrescar on top of this one. The finally resets it even if a query
        // throws.
        _cargandoFiltros = true;
        try
        {
            using var cn = Db.Open();
            // The user combo is filled only once per view-model. Users activated later do not
            // appear until the screen is created again.
            if (EsAdmin && Usuarios.Count == 0)
            {
                Usuarios.Add(new ComboItem(0, "Todos"));
                foreach (var u in Db.Query(cn, "SELECT id, usuario FROM usuarios WHERE estado = 'Activo' ORDER BY usuario"))
                    Usuarios.Add(new ComboItem((long)u["id"]!, (string)u["usuario"]!));
                FiltroUsuario = Usuarios.FirstOrDefault(x => x.Id == Session.UserId)
                                ?? Usuarios.FirstOrDefault(x => x.Id != 0);
            }
            if (HistUsuarios.Count == 0)
            {
                if (EsAdmin)
                {
                    HistUsuarios.Add(new ComboItem(0, "Todos"));
                    foreach (var u in Usuarios.Where(x => x.Id != 0)) HistUsuarios.Add(u);
                }
                else HistUsuarios.Add(new ComboItem(Session.UserId, UsuarioNombre));
                HistUsuario = HistUsuarios[0];
            }

            // EsTodos can only be true for an admin. A non-admin always falls into the
            // single-shift path below.
            EsTodos = EsAdmin && FiltroUsuario?.Id == 0;
            if (EsTodos)
            {
                RefrescarTodos(cn);
                CargarHistorial();
                return;
            }
            Turnos.Clear();
            FiltroTurno = null;
            EsDiaCompleto = false;

            // A non-admin always sees their own shift, whatever the user combo says.
            var usuario = EsAdmin ? FiltroUsuario?.Id ?? Session.UserId : Session.UserId;
            var fecha = (FiltroFecha ?? DateTime.Today).ToString("yyyy-MM-dd");
            // The admin gets the user's latest shift opened on the chosen date. Others only get
            // their currently OPEN shift, with no date restriction, so a shift opened yesterday
            // and never closed still shows up.
            var lista = EsAdmin
                ? Db.Query(cn, @"
                    SELECT cc.*, u.usuario FROM cierres_caja cc JOIN usuarios u ON u.id = cc.usuario_id
                     WHERE cc.sucursal_id = $s AND cc.usuario_id = $u AND date(cc.fecha_apertura) = $f
                     ORDER BY cc.fecha_apertura DESC LIMIT 1",
                    ("$s", Session.SucursalId), ("$u", usuario), ("$f", fecha))
                : Db.Query(cn, @"
                    SELECT cc.*, u.usuario FROM cierres_caja cc JOIN usuarios u ON u.id = cc.usuario_id
                     WHERE cc.sucursal_id = $s AND cc.usuario_id = $u AND cc.status = 'ABIERTA'
                     ORDER BY cc.fecha_apertura DESC LIMIT 1",
                    ("$s", Session.SucursalId), ("$u", Session.UserId));
            AvisoCaja = "";
            // Admin sin turno en esa fecha: si el usuario dejó una caja abierta días atrás, se
            // muestra esa con el aviso.
            if (EsAdmin && lista.Count == 0)
            {
                var abierta = CajaService.AbiertaDe(cn, usuario);
                if (abierta != null)
                {
                    lista = Db.Query(cn, @"
                        SELECT cc.*, u.usuario FROM cierres_caja cc JOIN usuarios u ON u.id = cc.usuario_id
                         WHERE cc.id = $id", ("$id", abierta.Id));
                    // TotalDays is taken from midnight to midnight, so a shift opened yesterday at
                    // 23:50 counts as 1 day even if only minutes have passed.
                    var desde = DateTime.Parse(abierta.FechaApertura);
                    var dias = (int)(DateTime.Today - desde.Date).TotalDays;
                    AvisoCaja = $"Esta caja quedó ABIERTA desde el {desde:dd-MM-yyyy} a las {desde:HH:mm}"
                                + (dias > 0 ? $" ({dias} día(s) atrás)" : "")
                                + ". Ciérrala para cuadrar el turno; mientras siga abierta, las ventas se siguen registrando en ella.";
                }
            }
            // Tesorero sin caja abierta: el último turno suyo de hoy.
            if (!EsAdmin && lista.Count == 0 && !Session.EsVendedor)
                lista = Db.Query(cn, @"
                    SELECT cc.*, u.usuario FROM cierres_caja cc JOIN usuarios u ON u.id = cc.usuario_id
                     WHERE cc.sucursal_id = $s AND cc.usuario_id = $u
                       AND date(cc.fecha_apertura) = date('now','localtime')
                     ORDER BY cc.fecha_apertura DESC LIMIT 1",
                    ("$s", Session.SucursalId), ("$u", Session.UserId));

            Movimientos.Clear();
            MovimientosCaja.Clear();
            TotalMovimientos = "$0";
            HayCaja = lista.Count > 0;
            // Non-admins have no date filter and always count as "today". For admins, only today's
            // date allows opening a shift.
            var esHoy = !EsAdmin || (FiltroFecha ?? DateTime.Today).Date == DateTime.Today;
            var esPropia = usuario == Session.UserId;
            if (HayCaja) MostrarCaja(cn, lista[0], esPropia, esHoy);
            else
            {
                CajaEsAbierta = false;
                CajaStatus = "";
                Operador = EsAdmin ? FiltroUsuario?.Nombre ?? "" : UsuarioNombre;
                AmbitoResumen = "";
                TituloMovimientos = $"MOVIMIENTOS DE: {(FiltroFecha ?? DateTime.Today):dd-MM-yyyy}";
                MostrarApertura = esPropia && esHoy;
                TituloApertura = "No tienes un turno abierto";
                MensajeSinCaja = MostrarApertura ? "" : "No hay caja para esa fecha y ese usuario.";
                // Si otro usuario tiene un turno abierto en la sucursal, se dice de quién es.
                var otra = MostrarApertura ? CajaService.AbiertaEnSucursal(cn) : null;
                if (otra != null && otra.UsuarioId != Session.UserId)
                {
                    var quien = Db.Scalar<string>(cn, "SELECT usuario FROM usuarios WHERE id = $u",
                                                  ("$u", otra.UsuarioId)) ?? "otro usuario";
                    TituloApertura = "No tienes un turno abierto. El que está abierto en la sucursal es de " + quien
                                     + ": abre el tuyo para vender y cuadrar tu propia caja.";
                }
            }
            CargarHistorial();
        }
        finally { _cargandoFiltros = false; }
    }

    [RelayCommand]
    private void Imprimir()
    {
        if (!HayCaja) return;
        Plataforma.MostrarVoucherTexto?.Invoke(TextoImpresion(true));
    }

    /// Abre la elección entre imprimir la caja con detalle o resumida.
    [RelayCommand]
    private void PedirImprimir()
    {
        // In no-amounts mode nothing is printed, even though HayCaja is true.
        if (!HayCaja || SinMontos) return;   // sin montos: nada que imprimir
        ImprimirAbierto = true;
    }

    [RelayCommand]
    private void ImprimirConDetalle()
    {
        ImprimirAbierto = false;
        if (HayCaja) Plataforma.MostrarVoucherTexto?.Invoke(TextoImpresion(true));
    }

    [RelayCommand]
    private void ImprimirResumido()
    {
        ImprimirAbierto = false;
        if (HayCaja) Plataforma.MostrarVoucherTexto?.Invoke(TextoImpresion(false));
    }

    [RelayCommand]
    private void CerrarImprimir() => ImprimirAbierto = false;

    public string TextoImpresion(bool conDetalle)
    {
        // A single shift is printed by its CajaId; the full day is printed by branch and date,
        // because CajaId is 0 there.
        if (!EsDiaCompleto) return Voucher.GenerarCaja(CajaId, conDetalle);
        var dia = FiltroFecha?.Date ?? DateTime.Today;
        return Voucher.GenerarCajaDia(Session.SucursalId, dia, conDetalle);
    }

    [RelayCommand]
    private void Abrir()
    {
        EstadoEsError = true;
        var monto = Monto(MontoInicialTxt);
        if (monto == null) { Estado = "Monto inicial no válido."; return; }
        var err = CajaService.Abrir(monto.Value);
        if (err != null) { Estado = err; return; }
        EstadoEsError = false;
        Estado = "Caja abierta.";
        MontoInicialTxt = "";
        Refrescar();
    }

    // ---------------- movimientos ----------------

    [RelayCommand]
    private void AbrirIngreso()
    {
        if (SinMontos) return;   // sin montos: sin ingresos/egresos manuales
        AbrirMov(true);
    }

    [RelayCommand]
    private void AbrirEgreso()
    {
        if (SinMontos) return;   // sin montos: sin ingresos/egresos manuales
        AbrirMov(false);
    }

    private void AbrirMov(bool esIngreso)
    {
        if (!CajaEsAbierta) return;
        MovEsIngreso = esIngreso;
        MovDetalle = "";
        MovMontoTxt = "";
        MovError = "";
        MovAbierto = true;
    }

    [RelayCommand]
    private void CerrarMov()
    {
        MovAbierto = false;
        MovDetalle = "";
        MovMontoTxt = "";
        MovError = "";
    }

    [RelayCommand]
    private void GuardarMov()
    {
        if (AgregarMovimiento(MovEsIngreso)) MovAbierto = false;
        else MovError = Estado;   // el error queda visible dentro del diálogo
    }

    [RelayCommand]
    private void AgregarIngreso() => AgregarMovimiento(true);

    [RelayCommand]
    private void AgregarEgreso() => AgregarMovimiento(false);

    private bool AgregarMovimiento(bool esIngreso)
    {
        EstadoEsError = true;
        var monto = Monto(MovMontoTxt);
        // Zero or empty amounts are rejected before calling the service.
        if (monto == null || monto == 0) { Estado = "Monto del movimiento no válido."; return false; }
        var err = CajaService.AgregarMovimiento(CajaId, esIngreso, MovDetalle, monto.Value);
        if (err != null) { Estado = err; return false; }
        EstadoEsError = false;
        Estado = esIngreso ? "Ingreso registrado." : "Egreso registrado.";
        MovDetalle = "";
        MovMontoTxt = "";
        Refrescar();
        return true;
    }

    /// Cierre por arqueo (Qt PopupCaja): arma las filas de lo esperado y abre el diálogo.
    [RelayCommand]
    private void AbrirCierre()
    {
        if (!CajaEsAbierta) return;
        if (SinMontos) return;   // sin montos: el cierre lleva montos
        using var cn = Db.Open();
        var r = CajaService.Resumen(cn, CajaId);
        _cierreEsperado = r.EfectivoEsperado;
        CierreFilas.Clear();
        // The rows show the breakdown only. The "expected" figure comes from the summary, so
        // cashless payment methods add up here without being part of the cash expected in the
        // drawer.
        void Fila(string item, double v, bool n = false) => CierreFilas.Add(new LineaRow { Item = item, Cifra = Plata(v), Negrita = n });
        Fila("Monto inicial", r.MontoInicial);
        // Payment methods with no amount are left out of the count.
        foreach (var (medio, v) in new[] { ("EFECTIVO", r.Efectivo), ("TARJETA", r.Tarjetas), ("TRANSFERENCIA", r.Transferencias), ("CHEQUE", r.Cheques) })
            if (v != 0) Fila($"Cobrado en {medio}", v);
        Fila("Ingresos manuales", r.Ingresos);
        // Expenses are shown as negative to read as a subtraction in the count.
        Fila("Egresos manuales", -r.Egresos);
        Fila("EFECTIVO esperado en gaveta", r.EfectivoEsperado, n: true);
        EfectivoContadoTxt = "";
        ActualizarDiferenciaCierre();
        CierreAbierto = true;
    }

    [RelayCommand]
    private void CerrarCierre()
    {
        CierreAbierto = false;
        EfectivoContadoTxt = "";
    }

    /// PopupCaja.mostrarResto al teclear el contado.
    partial void OnEfectivoContadoTxtChanged(string value)
    {
        if (CierreAbierto) ActualizarDiferenciaCierre();
    }

    private void ActualizarDiferenciaCierre()
    {
        var contado = Monto(EfectivoContadoTxt);
        if (EfectivoContadoTxt.Trim().Length == 0 || contado == null)
        {
            CierreDiferenciaTxt = "Cuenta el efectivo físico de la gaveta e ingrésalo: " +
                                  "el sistema calcula la diferencia contra lo esperado.";
            CierreDiferenciaPincel = Brushes.Gray;
            CierreDiferenciaNegrita = false;
            return;
        }
        // Both sides are rounded to whole pesos before subtracting, so decimals never produce a
        // one-peso "FALTAN". For example, 10.000,4 counted against 10.000,3 expected gives 0 and
        // shows "Cuadra exacto".
        var dif = Math.Round(contado.Value) - Math.Round(_cierreEsperado);
        CierreDiferenciaNegrita = true;
        if (dif == 0) { CierreDiferenciaTxt = "Cuadra exacto ✓"; CierreDiferenciaPincel = Paleta.Verde; }
        else if (dif < 0) { CierreDiferenciaTxt = "FALTAN " + Plata(-dif); CierreDiferenciaPincel = Paleta.Rojo; }
        else { CierreDiferenciaTxt = "SOBRAN " + Plata(dif); CierreDiferenciaPincel = Paleta.Ambar; }
    }

    [RelayCommand]
    private void Cerrar()
    {
        EstadoEsError = true;
        var contado = Monto(EfectivoContadoTxt);
        if (contado == null || EfectivoContadoTxt.Trim().Length == 0)
        {
            Estado = "Ingresa el efectivo contado físicamente para hacer el arqueo.";
            return;
        }
        using var cn = Db.Open();
        var esperado = CajaService.Resumen(cn, CajaId).EfectivoEsperado;
        // The expected amount is read again from the database at the moment of closing, not taken
        // from _cierreEsperado. A sale recorded while the popup was open is therefore included in
        // the difference shown after the close.
        var dif = contado.Value - esperado;
        var err = CajaService.Cerrar(CajaId, contado.Value);
        if (err != null) { Estado = err; return; }
        // The error flag uses > 0.5 while the message uses >= 0.5, so a difference of exactly 0.5
        // gets the difference wording without the error colour.
        EstadoEsError = Math.Abs(dif) > 0.5;
        Estado = Math.Abs(dif) >= 0.5
            ? $"Caja cerrada con diferencia de {Plata(dif)} ({(dif < 0 ? "faltante" : "sobrante")})."
            : "Caja cerrada. El arqueo cuadra exacto. ✓";
        CierreAbierto = false;
        EfectivoContadoTxt = "";
        // Tras cerrar, mira el turno recién cerrado.
        if (EsAdmin && DateTime.TryParseExact(FechaApertura, "dd-MM-yyyy HH:mm",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var ap))
        {
            // The flag stops OnFiltroFechaChanged from starting a second Refrescar before the
            // explicit one below.
            _cargandoFiltros = true;
            FiltroFecha = ap.Date;
            _cargandoFiltros = false;
        }
        Refrescar();
    }

    /// Arma los datos de una caja desde la fila de cierres_caja. Lo usa tanto la caja de
    /// hoy como un cierre visto desde el historial.
    private void MostrarCaja(SqliteConnection cn, System.Collections.Generic.Dictionary<string, object?> c,
                             bool esPropia, bool esHoy)
    {
        HayCaja = true;
        CajaId = (long)c["id"]!;
        CajaStatus = (string)c["status"]!;
        CajaEsAbierta = CajaStatus == "ABIERTA";
        var ap = DateTime.Parse((string)c["fecha_apertura"]!);
        FechaApertura = ap.ToString("dd-MM-yyyy HH:mm");
        UsuarioCaja = (string)c["usuario"]!;
        Operador = UsuarioCaja;
        AmbitoResumen = CajaEsAbierta ? "turno abierto" : "turno cerrado";
        // El título dice qué se está mirando: a las 7:00 de mañana el turno de la noche
        // anterior puede seguir abierto.
        TituloMovimientos = CajaEsAbierta ? "MOVIMIENTOS DEL TURNO ABIERTO" : $"MOVIMIENTOS DE: {ap:dd-MM-yyyy}";
        MensajeSinCaja = "";

        // ¿Se puede ABRIR caja aquí?: día en curso, caja cerrada y PROPIA.
        MostrarApertura = !CajaEsAbierta && esPropia && esHoy;
        if (MostrarApertura)
            TituloApertura = "El turno anterior está cerrado. Puedes abrir un nuevo turno.";

        ActualizarResumen(cn);

        if (!CajaEsAbierta)
        {
            // The counted amount can be NULL on a closed shift; in that case "—" is shown instead
            // of $0.
            InfoContado = c["efectivo_contado"] == null ? "—" : Plata(Convert.ToDouble(c["efectivo_contado"]));
            var dif = Convert.ToDouble(c["diferencia"]);
            InfoDiferencia = Plata(dif);
            PincelDiferencia = Pincel(dif);
        }
        else { InfoContado = ""; InfoDiferencia = ""; }

        // Caja ABIERTA: movimientos editables inline. Cerrada: de solo lectura.
        bool editables = CajaEsAbierta;
        foreach (var m in CajaService.Movimientos(cn, CajaId))
        {
            var mv = new MovCajaRow
            {
                Id = (long)m["id"]!,
                EsIngreso = Convert.ToInt64(m["es_ingreso"]) == 1,
                Fecha = DateTime.Parse((string)m["fecha"]!).ToString("dd-MM HH:mm"),
                Cargando = true,
            };
            mv.Detalle = (string)m["detalle"]!;
            mv.Monto = Convert.ToDouble(m["monto"]);
            mv.Cargando = false;
            // Only an open shift hooks up the inline save. A closed shift leaves AlEditar null,
            // and its rows cannot save.
            if (editables) mv.AlEditar = GuardarMovimiento;
            Movimientos.Add(mv);
        }
        CargarMovimientosCaja(cn);
        DescripcionCaja = "Caja de " + UsuarioCaja + " · desde " + FechaApertura;
    }

    /// Admin con "Todos": un turno del día elegido en el combo, o el día completo de la sucursal.
    private void RefrescarTodos(SqliteConnection cn)
    {
        var dia = (FiltroFecha ?? DateTime.Today).Date;
        var turnos = CajaService.TurnosDelDia(cn, Session.SucursalId, dia);
        // The chosen shift is remembered before the combo is rebuilt. If it is no longer among the
        // day's shifts, the choice falls back to "Día completo" (Id 0).
        var elegido = FiltroTurno?.Id ?? 0;
        Turnos.Clear();
        Turnos.Add(new ComboItem(0, turnos.Count == 1 ? "Día completo (1 turno)"
                                                      : $"Día completo ({turnos.Count} turnos)"));
        foreach (var t in turnos) Turnos.Add(new ComboItem((long)t["id"]!, EtiquetaTurno(t, dia)));
        // Inside Refrescar the flag is set, so this assignment does not start another refresh.
        FiltroTurno = Turnos.FirstOrDefault(x => x.Id == elegido) ?? Turnos[0];

        AvisoCaja = "";
        MostrarApertura = false;
        MensajeSinCaja = "";
        Movimientos.Clear();
        MovimientosCaja.Clear();

        // Id 0 matches no shift, so choosing "Día completo" always takes the branch below.
        var t1 = turnos.FirstOrDefault(t => (long)t["id"]! == FiltroTurno.Id);
        if (t1 != null)
        {
            // Un turno: se ve como caja de ese usuario, con sus montos fijos.
            EsDiaCompleto = false;
            // MostrarCaja may leave CajaEsAbierta true for another user's open shift. It is then
            // cleared and the editing hooks removed, so the admin can only look.
            MostrarCaja(cn, t1, esPropia: false, esHoy: false);
            MostrarApertura = false;   // día de otro: no se abre desde acá
            if (CajaEsAbierta)
            {
                // Aunque sea hoy, la caja es de otro: se mira, no se opera.
                CajaEsAbierta = false;
                InfoContado = "— (turno abierto)";
                InfoDiferencia = "—";
                PincelDiferencia = Brushes.Gray;
                foreach (var mv in MovimientosCaja) mv.AlEditar = null;
            }
            DescripcionCaja =
                $"Toda la sucursal · turno N° {CajaId} de {UsuarioCaja} · desde {FechaApertura}";
            return;
        }

        // Día completo: NO hay una caja que operar — cada vendedor vendió en su turno.
        EsDiaCompleto = true;
        HayCaja = true;
        // CajaId 0 marks that there is no single cash box: printing goes through GenerarCajaDia,
        // and closing and movements are not offered because CajaEsAbierta is false.
        CajaId = 0;
        CajaEsAbierta = false;
        var abiertos = turnos.Count(t => (string)t["status"]! == "ABIERTA");
        CajaStatus = turnos.Count == 0 ? "SIN TURNOS" : abiertos > 0 ? "ABIERTA" : "CERRADA";
        UsuarioCaja = "Todos";
        Operador = "Todos";
        AmbitoResumen = "día completo";
        FechaApertura = dia.ToString("dd-MM-yyyy");
        TituloMovimientos = $"MOVIMIENTOS DE: {dia:dd-MM-yyyy}";
        var nombres = turnos.Select(t => (string)t["usuario"]!).Distinct().ToList();
        DescripcionCaja = turnos.Count == 0
            ? $"Toda la sucursal · {dia:dd-MM-yyyy} · ningún turno abierto ese día"
            : $"Toda la sucursal · {dia:dd-MM-yyyy} · {turnos.Count} turno(s) de {string.Join(", ", nombres)}"
              + (abiertos > 0 ? $" · {abiertos} todavía abierto(s)" : "");

        AplicarResumen(CajaService.ResumenDiaSucursal(cn, Session.SucursalId, dia));
        // Contado/Diferencia del día = la suma de los cierres, solo si todos los turnos están
        // cerrados y contados; si falta uno, no se adivina.
        if (turnos.Count > 0 && abiertos == 0 && turnos.All(t => t["efectivo_contado"] != null))
        {
            InfoContado = Plata(turnos.Sum(t => Convert.ToDouble(t["efectivo_contado"])));
            var dif = turnos.Sum(t => Convert.ToDouble(t["diferencia"]));
            InfoDiferencia = Plata(dif);
            PincelDiferencia = Pincel(dif);
        }
        else
        {
            InfoContado = abiertos > 0 ? "— (hay turnos abiertos)" : "—";
            InfoDiferencia = "—";
            PincelDiferencia = Brushes.Gray;
        }

        // Los movimientos de todos los turnos del día, con el usuario junto al detalle.
        double total = 0;
        foreach (var m in CajaService.MovimientosDiaSucursal(cn, Session.SucursalId, dia))
        {
            var mv = new MovDiaRow
            {
                Id = (long)m["id"]!, VentaId = Convert.ToInt64(m["venta_id"]),
                EsManual = Convert.ToInt64(m["es_manual"]) == 1,
                EsIngreso = Convert.ToInt64(m["es_ingreso"]) == 1,
                FechaVenta = DateTime.Parse((string)m["fecha_venta"]!).ToString("dd-MM HH:mm"),
                FechaPago = DateTime.Parse((string)m["fecha_pago"]!).ToString("dd-MM HH:mm"),
                VentaAnterior = DateTime.Parse((string)m["fecha_venta"]!).Date
                                < DateTime.Parse((string)m["fecha_pago"]!).Date,
                Medio = (string)m["medio"]!, Cargando = true,
                Detalle = ((string)m["usuario"]!).Length == 0 ? (string)m["detalle"]!
                        : ((string)m["detalle"]!).Length == 0 ? (string)m["usuario"]!
                        : (string)m["detalle"]! + " · " + (string)m["usuario"]!,
            };
            var monto = Convert.ToDouble(m["monto"]);
            total += monto;
            // The total uses the signed amount, and the row shows the absolute value; the sign is
            // shown through EsIngreso.
            mv.Monto = Math.Abs(monto);
            mv.Cargando = false;
            MovimientosCaja.Add(mv);
        }
        TotalMovimientos = Plata(total);
    }

    /// Una línea N° · Usuario · hora apertura – hora cierre del combo de turnos. Si el turno
    /// arrancó otro día (caja dejada abierta), sale la fecha, porque ahí la hora no alcanza.
    private static string EtiquetaTurno(System.Collections.Generic.Dictionary<string, object?> t, DateTime dia)
    {
        // The time alone is enough for the day being viewed. Times from another day carry "dd-MM"
        // as well, such as "14-03 22:10".
        string Hora(DateTime x) => x.Date == dia ? x.ToString("HH:mm") : x.ToString("dd-MM HH:mm");
        var ap = DateTime.Parse((string)t["fecha_apertura"]!);
        // A shift with status ABIERTA or no closing date shows "abierto", which avoids parsing a
        // NULL date.
        var ci = (string)t["status"]! == "ABIERTA" || t["fecha_cierre"] == null
            ? "abierto" : Hora(DateTime.Parse((string)t["fecha_cierre"]!));
        return $"N° {t["id"]} · {t["usuario"]} · {Hora(ap)} – {ci}";
    }

    /// Los movimientos del turno: ingresos/egresos manuales (editables con caja abierta) y las
    /// ventas/abonos cobrados, con su medio de pago; el total es neto. Una venta de otro día
    /// se marca (VentaAnterior).
    private void CargarMovimientosCaja(SqliteConnection cn)
    {
        MovimientosCaja.Clear();
        double total = 0;
        foreach (var m in CajaService.MovimientosDia(cn, CajaId))
        {
            var fv = DateTime.Parse((string)m["fecha_venta"]!);
            var fp = DateTime.Parse((string)m["fecha_pago"]!);
            bool esManual = Convert.ToInt64(m["es_manual"]) == 1;
            bool esIngreso = Convert.ToInt64(m["es_ingreso"]) == 1;
            var monto = Convert.ToDouble(m["monto"]);
            total += monto;      // neto: el ingreso suma y el egreso RESTA
            var mv = new MovDiaRow
            {
                Id = (long)m["id"]!, VentaId = Convert.ToInt64(m["venta_id"]),
                EsManual = esManual, EsIngreso = esIngreso,
                FechaVenta = fv.ToString("dd-MM HH:mm"), FechaPago = fp.ToString("dd-MM HH:mm"),
                VentaAnterior = fv.Date < fp.Date,
                Medio = (string)m["medio"]!, Cargando = true,
            };
            mv.Detalle = (string)m["detalle"]!;
            mv.Monto = Math.Abs(monto);   // el signo va por color (EsIngreso), no por "−"
            mv.Cargando = false;
            // Only manual movements of an open shift can be edited; sales and payments never get
            // AlEditar.
            if (esManual && CajaEsAbierta) mv.AlEditar = GuardarMovimientoDia;
            MovimientosCaja.Add(mv);
        }
        TotalMovimientos = Plata(total);
    }

    /// Historial de cierres: el admin elige de quién (0 = todos), el tesorero ve los suyos;
    /// la sucursal 0 = todas.
    private void CargarHistorial()
    {
        Cierres.Clear();
        // The full-day path calls this too, so the sellers' historial list is left empty here as
        // well.
        if (Session.EsVendedor) return;        // sin historial: la caja del día alcanza
        var user = EsAdmin ? HistUsuario?.Id ?? 0 : Session.UserId;
        var suc = HistSucursal?.Id ?? 0;       // 0 = todas
        foreach (var c in CajaService.Historial(user, suc, HistDesde, HistHasta, 200))
        {
            // Esperado el mismo del arqueo (efectivo + inicial + ingresos − egresos).
            var ini = Convert.ToDouble(c["monto_inicial"]);
            var efe = Convert.ToDouble(c["total_efectivo"]);
            // This is the same formula as the cash-count "expected" amount. For example, 50.000
            // opening + 120.000 cash + 10.000 in − 5.000 out = 175.000.
            var esperado = ini + efe
                         + Convert.ToDouble(c["total_ingresos"]) - Convert.ToDouble(c["total_egresos"]);
            var dif = Convert.ToDouble(c["diferencia"]);
            var contado = c["efectivo_contado"];
            Cierres.Add(new CierreRow
            {
                // Id, usuario y apertura para reabrir ESTE cierre al mirarlo.
                Id = (long)c["id"]!, UsuarioId = (long)c["usuario_id"]!,
                FechaApertura = DateTime.Parse((string)c["fecha_apertura"]!),
                Apertura = DateTime.Parse((string)c["fecha_apertura"]!).ToString("dd-MM-yyyy HH:mm"),
                Cierre = c["fecha_cierre"] == null
                    ? "—" : DateTime.Parse((string)c["fecha_cierre"]!).ToString("dd-MM-yyyy HH:mm"),
                Usuario = (string)c["usuario"]!,
                Ventas = Plata(Convert.ToDouble(c["total_ventas"])),
                Efectivo = Plata(efe),
                Tarjetas = Plata(Convert.ToDouble(c["total_tarjetas"])),
                Transferencias = Plata(Convert.ToDouble(c["total_transferencias"])),
                Cheques = Plata(Convert.ToDouble(c["total_cheques"])),
                MontoInicial = Plata(ini), Ingresos = Plata(Convert.ToDouble(c["total_ingresos"])),
                Egresos = Plata(Convert.ToDouble(c["total_egresos"])),
                Esperado = Plata(esperado),
                Contado = contado == null ? "—" : Plata(Convert.ToDouble(contado)),
                Diferencia = Plata(dif), PincelDiferencia = Pincel(dif),
                EstadoArqueo = Math.Abs(dif) < 0.5 ? "OK" : dif < 0 ? "FALTANTE" : "SOBRANTE",
            });
        }
        CargarTotalesRango(user, suc);
    }

    private void CargarTotalesRango(long usuario, long sucursal)
    {
        RangoMedios.Clear();
        RangoDias.Clear();
        RangoUsuarios.Clear();
        // The range totals use the same user and branch as the list (0 = all), so both blocks
        // always cover the same filter.
        var t = CajaService.Rango(HistDesde, HistHasta, sucursal, usuario);
        RangoEtiqueta = $"{t.Cobros} cobro(s) entre {(HistDesde ?? DateTime.Today):dd-MM-yyyy} y {(HistHasta ?? DateTime.Today):dd-MM-yyyy}";
        foreach (var (medio, v) in t.PorMedio) RangoMedios.Add(new LineaRow { Item = medio, Cifra = Plata(v) });
        RangoMedios.Add(new LineaRow { Item = "TOTAL RECAUDADO", Cifra = Plata(t.Total), Negrita = true });
        RangoMedios.Add(new LineaRow { Item = "Ingresos manuales", Cifra = Plata(t.Ingresos) });
        RangoMedios.Add(new LineaRow { Item = "Egresos manuales", Cifra = Plata(t.Egresos) });
        foreach (var (dia, rec, efe, n) in t.PorDia)
            RangoDias.Add(new RangoDiaRow { Dia = dia, Recaudado = Plata(rec), Efectivo = Plata(efe), Cobros = n.ToString() });
        foreach (var (usuariom, rec, n) in t.PorUsuario)
            RangoUsuarios.Add(new RangoUsuarioRow { Usuario = usuariom, Recaudado = Plata(rec), Cobros = n.ToString() });
    }

    /// Ventana de fechas del historial: hoy, semana (desde el lunes) o mes; cualquier otro
    /// filtro parte del mes en curso.
    partial void OnHistFiltroChanged(string value)
    {
        OnPropertyChanged(nameof(HistEsRango));
        // When the date change is the one this method triggers, it does not run again or reload
        // the history twice; a single CargarHistorial runs at the end.
        if (_cargandoFiltros) return;
        var hoy = DateTime.Today;
        _cargandoFiltros = true;
        try
        {
            switch (value)
            {
                case "hoy":
                    HistDesde = hoy;
                    HistHasta = hoy;
                    break;
                case "semana":
                    // Steps back to Monday: DayOfWeek has Sunday=0, so (d+6)%7 gives 0 for Monday
                    // and 6 for Sunday. For example, on a Wednesday (3) it goes back 2 days.
                    HistDesde = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
                    HistHasta = hoy;
                    break;
                // "rango" also falls here: choosing it resets the window to the current month
                // until the user changes the dates.
                default:
                    HistDesde = new DateTime(hoy.Year, hoy.Month, 1);
                    HistHasta = hoy;
                    break;
            }
        }
        finally { _cargandoFiltros = false; }
        CargarHistorial();
    }

    partial void OnHistDesdeChanged(DateTime? value)
    {
        if (!_cargandoFiltros) CargarHistorial();
    }

    partial void OnHistHastaChanged(DateTime? value)
    {
        if (!_cargandoFiltros) CargarHistorial();
    }

    partial void OnHistUsuarioChanged(ComboItem? value)
    {
        if (!_cargandoFiltros) CargarHistorial();
    }

    partial void OnHistSucursalChanged(ComboItem? value)
    {
        if (!_cargandoFiltros) CargarHistorial();
    }

    [RelayCommand]
    private void HistElegir(string filtro)
    {
        if (filtro != null) HistFiltro = filtro;
    }

    /// Detalle del turno que se eligió en el historial, con el visor cambiado a su FECHA y
    /// USUARIO. Al cerrar se vuelve a los filtros de antes.
    [RelayCommand]
    private void VerCierre(CierreRow row)
    {
        if (row == null) return;
        // ??= keeps the filters from before the first detail was opened. Opening several details
        // in a row still returns to the original screen, and the filters are restored only once.
        _filtrosAntesDeVer ??= (FiltroFecha, FiltroUsuario);   // el primero, y se restaura 1 sola vez
        _cierreVisto = row;
        // With the flag set, changing date and user does not refresh twice; Refrescar below runs
        // once with both values in place.
        _cargandoFiltros = true;
        FiltroFecha = row.FechaApertura.Date;
        // If the shift's user is missing from the combo (for example, an inactive user), the
        // current user is kept; the chosen shift itself is then loaded by its N°.
        FiltroUsuario = Usuarios.FirstOrDefault(u => u.Id == row.UsuarioId) ?? FiltroUsuario;
        _cargandoFiltros = false;
        Refrescar();
        if (CajaId != row.Id)
        {
            using var cn = Db.Open();
            var lista = Db.Query(cn, @"
                SELECT cc.*, IFNULL(u.usuario, 'Usuario #' || cc.usuario_id) AS usuario
                  FROM cierres_caja cc LEFT JOIN usuarios u ON u.id = cc.usuario_id
                 WHERE cc.id = $id", ("$id", row.Id));
            if (lista.Count > 0)
            {
                AvisoCaja = "";
                EsDiaCompleto = false;
                Movimientos.Clear();
                MostrarCaja(cn, lista[0], esPropia: row.UsuarioId == Session.UserId, esHoy: false);
            }
        }
        TituloDetalleCierre = $"Cierre de caja N° {row.Id} · {row.Usuario}";
        DetalleCierreAbierto = true;
    }

    /// Abre directo el cierre de ese N°, con su propio usuario, fecha y montos, sin mover
    /// los filtros de la pantalla.
    [RelayCommand]
    private void VerCierrePorNumero(CierreRow row)
    {
        if (row == null) return;
        using var cn = Db.Open();
        var lista = Db.Query(cn, @"
            SELECT cc.*, IFNULL(u.usuario, 'Usuario #' || cc.usuario_id) AS usuario
              FROM cierres_caja cc LEFT JOIN usuarios u ON u.id = cc.usuario_id
             WHERE cc.id = $id", ("$id", row.Id));
        if (lista.Count == 0)
        {
            EstadoEsError = true;
            Estado = $"El cierre N° {row.Id} ya no está en este equipo. Actualiza el historial.";
            return;
        }

        // _filtrosAntesDeVer is left untouched, so closing this detail does not move the screen
        // filters; CerrarDetalleCierre only refreshes through _cierrePorNumero.
        _cierreVisto = row;
        _cierrePorNumero = true;
        AvisoCaja = "";
        EsDiaCompleto = false;
        Movimientos.Clear();
        // esPropia and esHoy are false so the open-shift form is never offered from a detail. An
        // open shift fetched here stays operable, because CajaEsAbierta is not cleared.
        MostrarCaja(cn, lista[0], esPropia: false, esHoy: false);
        TituloDetalleCierre = $"Cierre de caja N° {row.Id} · {row.Usuario}";
        DetalleCierreAbierto = true;
    }

    [RelayCommand]
    private void CerrarDetalleCierre()
    {
        DetalleCierreAbierto = false;
        _cierreVisto = null;
        // Restores the filters saved by VerCierre and refreshes once. A detail opened by number
        // only goes back to the tab's cash box.
        if (_filtrosAntesDeVer is { } f)
        {
            _cargandoFiltros = true;
            FiltroFecha = f.Fecha;
            FiltroUsuario = f.Usuario;
            _cargandoFiltros = false;
            _filtrosAntesDeVer = null;
            Refrescar();
        }
        else if (_cierrePorNumero)
            Refrescar();   // a la caja de la pestaña, la de antes
        _cierrePorNumero = false;
    }

    /// Reimprime el voucher del detalle abierto.
    [RelayCommand]
    private void ImprimirCierreVisto() => ImprimirCierre(_cierreVisto!);

    /// Voucher del cierre elegido en el historial.
    [RelayCommand]
    private void ImprimirCierre(CierreRow row)
    {
        if (row == null) return;
        Plataforma.MostrarVoucherTexto?.Invoke(Voucher.GenerarCaja(row.Id, true));
    }

    // ---------------- helpers ----------------

    private void ActualizarResumen(SqliteConnection cn)
    {
        AplicarResumen(CajaService.Resumen(cn, CajaId));
    }

    private void AplicarResumen(ResumenCaja r)
    {
        ResTotalVentas = Plata(r.TotalVentas);
        ResEfectivo = Plata(r.Efectivo);
        ResTarjetas = Plata(r.Tarjetas);
        ResTransferencias = Plata(r.Transferencias);
        ResCheques = Plata(r.Cheques);
        ResIngresos = Plata(r.Ingresos);
        ResEgresos = Plata(r.Egresos);
        // The total to hand over includes every payment method plus manual income minus expenses;
        // it does not include the opening amount.
        ResTotalEntregar = Plata(r.TotalVentas + r.Ingresos - r.Egresos);
        ResMontoInicial = Plata(r.MontoInicial);
        ResEfectivoEsperado = Plata(r.EfectivoEsperado);
    }

    /// Guardado del movimiento editado inline: si se guarda, vuelve a pintar el resumen y los
    /// movimientos del turno desde BD; si falla, muestra el error.
    private void GuardarMovimiento(MovCajaRow row)
    {
        var err = CajaService.ActualizarMovimiento(row.EsIngreso, row.Id, row.Detalle, row.Monto);
        if (err != null) { EstadoEsError = true; Estado = err; return; }
        EstadoEsError = false;
        Estado = "Movimiento actualizado.";
        using var cn = Db.Open();
        ActualizarResumen(cn);
        CargarMovimientosCaja(cn);
    }

    /// Guardado inline de un movimiento MANUAL, distinguido por tipo (ingreso/egreso): actualiza
    /// el dato en su tabla, recalcula el resumen y refresca la fila del turno SIN re-disparar el
    /// guardado (Cargando). No recarga la pantalla.
    private void GuardarMovimientoDia(MovDiaRow row)
    {
        var err = CajaService.ActualizarMovimiento(row.EsIngreso, row.Id, row.Detalle, row.Monto);
        if (err != null) { EstadoEsError = true; Estado = err; return; }
        EstadoEsError = false;
        Estado = "Movimiento actualizado.";
        using var cn = Db.Open();
        ActualizarResumen(cn);
        // Only the matching row in Movimientos is updated, keyed by Id and type, because ingresos
        // and egresos live in separate tables and can share an Id. Cargando stops the row's save
        // from firing again.
        var fila = Movimientos.FirstOrDefault(m => m.Id == row.Id && m.EsIngreso == row.EsIngreso);
        if (fila != null) { fila.Cargando = true; fila.Detalle = row.Detalle; fila.Monto = row.Monto; fila.Cargando = false; }
        // The total is recalculated from the rows already loaded, without reading the database
        // again.
        TotalMovimientos = Plata(MovimientosCaja.Sum(m => m.MontoConSigno));
    }

    /// Borra un movimiento del turno abierto (ingreso o egreso) y refresca lo que recalcula.
    /// Solo en la caja ABIERTA.
    [RelayCommand]
    private void QuitarMovimiento(MovCajaRow row)
    {
        // Deletes without confirmation; the service's result is not checked, and the message
        // reports it as deleted either way.
        if (row == null || !CajaEsAbierta) return;
        CajaService.EliminarMovimiento(row.EsIngreso, row.Id);
        EstadoEsError = false;
        Estado = row.Tipo + " eliminado.";
        Refrescar();
    }

    /// Borra un movimiento MANUAL desde el detalle del día. Dos guardas: el tipo manual
    /// (las ventas NO se tocan) y caja abierta.
    [RelayCommand]
    private void QuitarMovimientoDia(MovDiaRow row)
    {
        if (row == null || !row.EsManual || !CajaEsAbierta) return;
        CajaService.EliminarMovimiento(row.EsIngreso, row.Id);
        EstadoEsError = false;
        Estado = (row.EsIngreso ? "INGRESO" : "EGRESO") + " eliminado.";
        Refrescar();
    }

    /// Editar un movimiento manual desde el detalle del día: detalle + monto, con la caja abierta.
    [RelayCommand]
    private void EditarMovimientoDia(MovDiaRow row)
    {
        if (row == null || !row.EsManual || !CajaEsAbierta) return;
        _movEnEdicion = row;
        EdicionMovTitulo = row.EsIngreso ? "Editar ingreso" : "Editar egreso";
        EdicionMovDetalle = row.Detalle;
        // "0.##" with es-CL writes the decimal with a comma and no thousands dots, a form that
        // Monto reads back.
        EdicionMovMontoTxt = row.Monto.ToString("0.##", Clp);
        EdicionMovError = "";
        EdicionMovAbierta = true;
    }

    [RelayCommand]
    private void GuardarEdicionMov()
    {
        var row = _movEnEdicion;
        if (row == null || !CajaEsAbierta) { CerrarEdicionMov(); return; }
        var monto = Monto(EdicionMovMontoTxt);
        // A zero amount is rejected, and an empty field becomes 0 through Monto, so it cannot be
        // saved either.
        if (monto == null || monto == 0) { EdicionMovError = "Monto del movimiento no válido."; return; }
        var err = CajaService.ActualizarMovimiento(row.EsIngreso, row.Id, EdicionMovDetalle, monto.Value);
        if (err != null) { EdicionMovError = err; return; }
        CerrarEdicionMov();
        EstadoEsError = false;
        Estado = "Movimiento actualizado.";
        Refrescar();
    }

    [RelayCommand]
    private void QuitarMovEnEdicion()
    {
        // The row is captured before CerrarEdicionMov clears _movEnEdicion. QuitarMovimientoDia
        // returns early if the row is null or the shift is not open.
        var row = _movEnEdicion;
        CerrarEdicionMov();
        QuitarMovimientoDia(row!);
    }

    [RelayCommand]
    private void CerrarEdicionMov()
    {
        EdicionMovAbierta = false;
        _movEnEdicion = null;
        EdicionMovDetalle = "";
        EdicionMovMontoTxt = "";
        EdicionMovError = "";
    }

    /// Monto en pesos chilenos, redondeado y con separador de miles.
    private static string Plata(double m) => "$" + Math.Round(m).ToString("N0", Clp);

    /// Gris exacto / rojo faltante / verde sobrante.
    private static IBrush Pincel(double dif) =>
        Math.Abs(dif) < 0.5 ? Brushes.Gray : dif < 0 ? Paleta.Rojo : Paleta.Verde;

    /// Monto escrito con puntos de miles y coma decimal. Vacío = 0; no numérico o negativo = null.
    private static double? Monto(string s)
    {
        // Strips thousands dots and turns the decimal comma into a point before invariant parsing,
        // so "1.234,5" reads as 1234.5. A dot is never taken as a decimal point: "12.5" becomes
        // 125.
        s = s.Trim().Replace(".", "").Replace(",", ".");
        if (s.Length == 0) return 0;
        // The negated comparison also rejects NaN, since NaN >= 0 is false. Negative amounts
        // return null, and an empty string returns 0 rather than null, so callers that must refuse
        // an empty entry check the text length or compare against zero themselves.
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) || !(v >= 0))
            return null;
        return v;
    }
}
