/*
 * Backs the loyalty-points screen. It loads one row per member for the chosen period and filters
 * those rows by search text, while the totals are summed over every loaded row, not only the
 * filtered ones. Opening a row fills a detail card from PuntosService and PuntosInformes: balance
 * texts, point movements with a running balance, purchases and consent records. Adjustments,
 * removal, anonymization and data export act on the open member and then reload. Removal and
 * anonymization need a second step held in Pidiendo, and automatic refresh is held back while a
 * card is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>El programa de puntos como lo entiende un comerciante: no es un libro de cierres, es gente que vuelve.
/// Se ve a los socios, los puntos que tienen, cuándo vencen, y se corrige a mano cuando hace falta.</summary>
public partial class PuntosClientesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Titulo = "Programa Clientes";

    public ReporteResultadosPuntosViewModel Resultados { get; } = new() { Embebido = true };

    [ObservableProperty] private int _pestania;

    /// <summary>Desde cuándo mira los puntos.</summary>
    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private string _busca = "";

    public ObservableCollection<SocioFila> Filas { get; } = [];
    /// <summary>
    /// Every row from the last load. Filas is the search-filtered view of it, and the W totals sum
    /// this list, so typing in the search box never changes them.
    /// </summary>
    private List<SocioFila> _todas = [];

    /// <summary>Avisos que no son un error: se avisó a tal socio, se retiró tantos por inactivos.</summary>
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    // ----- Inactivos -----

    [ObservableProperty] private string _avisoInactivos = "";
    /// <summary>
    /// Ids found inactive at the last Cargar. RetirarInactivos acts on this list, so it is only as
    /// current as the last load.
    /// </summary>
    private List<long> _inactivos = [];

    // ----- Ficha de un socio -----

    /// <summary>La ficha que está abierta. <c>null</c> y se ve el listado.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FichaAbierta))]
    private SocioFila? _filaAbierta;

    public bool FichaAbierta => FilaAbierta != null;

    public ObservableCollection<MovimientoFila> Movimientos { get; } = [];
    public ObservableCollection<CompraFila> Compras { get; } = [];
    public ObservableCollection<AutorizacionFila> Autorizaciones { get; } = [];

    [ObservableProperty] private string _fDisponibles = "";
    [ObservableProperty] private string _fGanados = "";
    [ObservableProperty] private string _fCanjeados = "";
    [ObservableProperty] private string _fVencidos = "";
    [ObservableProperty] private string _fVence = "";
    [ObservableProperty] private bool _fAnalisis;

    /// <summary>Mientras se carga la ficha, el cambio de <see cref="FAnalisis"/> no se guarda.</summary>
    private bool _cambiandoAnalisis;

    [ObservableProperty] private string _ajustePuntos = "";
    [ObservableProperty] private string _ajusteMotivo = "";
    [ObservableProperty] private string _fichaError = "";

    /// <summary>Qué está confirmando el comerciante: <c>"retirar"</c> o <c>"eliminar"</c>. Vacío, nada.</summary>
    [ObservableProperty] private string _pidiendo = "";

    public bool PidiendoRetiro => Pidiendo == "retirar";
    public bool PidiendoEliminar => Pidiendo == "eliminar";

    /// <summary>
    /// Both flags are computed from Pidiendo, so their change notices are raised by hand here.
    /// </summary>
    partial void OnPidiendoChanged(string value)
    {
        OnPropertyChanged(nameof(PidiendoRetiro));
        OnPropertyChanged(nameof(PidiendoEliminar));
    }

    partial void OnFAnalisisChanged(bool value)
    {
        // CargarFicha sets _cambiandoAnalisis while it writes FAnalisis, so loading a card never
        // saves. With no open card there is no member to update. After saving, the card is
        // reloaded so its lists reflect the change.
        if (_cambiandoAnalisis || FilaAbierta == null) return;
        PuntosService.CambiarAnalisis(FilaAbierta.S.ClienteId, value);
        CargarFicha(FilaAbierta.S.ClienteId);
    }

    // ----- Tablas vivas -----

    public System.Collections.Generic.IReadOnlyCollection<string> TablasQueMira { get; } =
    [
        "socios", "movimientos_puntos", "cuentas_puntos", "ventas"
    ];

    /// <summary>
    /// The external refresh path runs the same load as a date change.
    /// </summary>
    public void Refrescar() => Cargar();

    /// <summary>No se recarga mientras se está mirando a un socio: el cuadro del fondo se movería.</summary>
    public bool PuedeRefrescarSolo => FilaAbierta == null;

    // ----- Periodo -----

    [RelayCommand]
    private void EsteMes()
    {
        // Hasta is cleared first so that setting Desde calls Cargar, which returns early. Only the
        // last assignment loads, with both dates new. Example: on 15 March, Desde is 1 March and
        // Hasta is 1 April minus one day, which is 31 March.
        Hasta = null;
        Desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Hasta = Desde.Value.AddMonths(1).AddDays(-1);
    }

    [RelayCommand]
    private void EsteAnio()
    {
        // The same clearing order as EsteMes, so only one load runs, for 1 January to 31 December.
        Hasta = null;
        Desde = new DateTime(DateTime.Today.Year, 1, 1);
        Hasta = new DateTime(DateTime.Today.Year, 12, 31);
    }

    /// <summary>
    /// Date changes reload from the services. A search change only refilters rows already in
    /// memory.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) => Cargar();
    partial void OnHastaChanged(DateTime? value) => Cargar();
    partial void OnBuscaChanged(string value) => Filtrar();

    // ----- Totales -----

    private static string N(double v) => v.ToString("N0", EmisionFacturas.Cl);
    public string WSocios => N(_todas.Count);
    public string WVigentes => N(_todas.Sum(f => f.Saldo));
    /// <summary>
    /// The monetary value is the summed balance times the point value from the settings. Example:
    /// 1000 points at a value of 5 gives "$" followed by 5000 formatted.
    /// </summary>
    public string WValor => "$" + N(_todas.Sum(f => f.Saldo) * PuntosService.Ajustes().ValorPunto);
    public string WGanados => N(_todas.Sum(f => f.Ganados));
    public string WCanjeados => N(_todas.Sum(f => f.Canjeados));
    public string WPorVencer => N(_todas.Sum(f => f.S.Saldo.PorVencer30));
    public bool HayFilas => Filas.Count > 0;
    public bool HayInactivos => AvisoInactivos.Length > 0;

    /// <summary>
    /// Order matters. The rows are loaded first, then the inactive list, then the filter, and only
    /// then the total notices, so the totals read the new _todas.
    /// </summary>
    private void Cargar()
    {
        // If either date is missing, nothing is reloaded and the previous rows stay on screen.
        if (Desde == null || Hasta == null) return;

        _todas = PuntosInformes.Socios(Desde.Value, Hasta.Value).Select(s => new SocioFila { S = s }).ToList();
        int meses = PuntosService.Ajustes().InactivosMeses;
        _inactivos = PuntosService.SociosInactivos(meses);
        AvisoInactivos = _inactivos.Count == 0
            ? ""
            : $"{_inactivos.Count} socio(s) llevan más de {meses} meses sin comprar. Si no vuelven, conviene retirarlos para no guardar datos de más.";
        OnPropertyChanged(nameof(HayInactivos));
        Filtrar();

        foreach (var p in new[] { nameof(WSocios), nameof(WVigentes), nameof(WValor), nameof(WGanados),
            nameof(WCanjeados), nameof(WPorVencer) }) OnPropertyChanged(p);
    }

    private void Filtrar()
    {
        // An empty or blank search shows every row. Otherwise a row stays if its name or Rut
        // contains the text, ignoring case.
        string f = Busca.Trim();
        Filas.Clear();
        foreach (var s in _todas.Where(s => f.Length == 0
            || s.Nombre.Contains(f, StringComparison.OrdinalIgnoreCase)
            || s.Rut.Contains(f, StringComparison.OrdinalIgnoreCase)))
            Filas.Add(s);
        OnPropertyChanged(nameof(HayFilas));
    }

    private void Avisar(string texto, bool error = false)
    {
        Estado = texto;
        EstadoEsError = error;
    }

    // ----- La ficha de un socio -----

    [RelayCommand]
    public void Abrir(SocioFila f)
    {
        // A null parameter is ignored. The confirmation, error and adjustment inputs are reset so
        // nothing carries over from the previous member.
        if (f == null) return;
        FilaAbierta = f;
        Pidiendo = "";
        FichaError = "";
        AjustePuntos = "";
        AjusteMotivo = "";
        CargarFicha(f.S.ClienteId);
    }

    private void CargarFicha(long id)
    {
        var movs = PuntosService.Movimientos(id);
        // The balance is computed from the same movement list as of today, so the figures and the
        // history below agree.
        var saldo = PuntosService.CalcularSaldo(movs, DateTime.Today);

        FDisponibles = N(saldo.Disponibles);
        FGanados = N(saldo.Ganados);
        FCanjeados = N(saldo.Canjeados);
        FVencidos = N(saldo.Vencidos);
        // With no upcoming expiry there is a fixed sentence. Otherwise the next expiry date is
        // given, preceded by the 30-day amount only when that amount is above zero.
        FVence = saldo.ProximoVence == null
            ? "Sus puntos no tienen fecha de expiración."
            : (saldo.PorVencer30 > 0 ? N(saldo.PorVencer30) + " puntos expiran en menos de 30 días. " : "")
              + "Próxima expiración: " + PuntosInformes.TextoFecha(saldo.ProximoVence) + ".";

        Movimientos.Clear();
        long acumulado = 0;
        var detalle = new List<MovimientoFila>();
        // VENTA movements are left out of both the list and the running balance. The balance
        // accumulates in the order Movimientos returns them, and the list is then reversed so the
        // last one shows first. Example: +100 then -30 gives balances 100 and 70, and the 70 row
        // is displayed on top.
        foreach (var m in movs.Where(m => m.Tipo != "VENTA"))
        {
            acumulado += m.Puntos;
            // The sign sets the label. A negative GANA is a reversal, a negative CANJE is a
            // redemption, and a positive CANJE is a return. Unknown types show as they are.
            string tipo = m.Tipo switch
            {
                "GANA" => m.Puntos < 0 ? "Reversa" : "Ganados",
                "CANJE" => m.Puntos < 0 ? "Canje" : "Devolución",
                "AJUSTE" => "Ajuste",
                "RETIRO" => "Retiro",
                _ => m.Tipo
            };
            // Zero or positive points are drawn green and negative points red. Positive values get
            // an explicit "+".
            detalle.Add(new MovimientoFila(m.Fecha.ToString("dd-MM-yyyy"), tipo, m.Detalle, m.Folio,
                (m.Puntos > 0 ? "+" : "") + N(m.Puntos), N(acumulado),
                Brush.Parse(m.Puntos >= 0 ? "#2E9E5B" : "#C94F4F")));
        }
        detalle.Reverse();
        foreach (var d in detalle) Movimientos.Add(d);

        Compras.Clear();
        foreach (var c in PuntosInformes.Compras(id))
            Compras.Add(new CompraFila(c.Fecha.ToString("dd-MM-yyyy"), c.Documento, c.Folio, "$" + N(c.Total), c.Estado));

        Autorizaciones.Clear();
        foreach (var c in PuntosService.Consentimientos(id))
            Autorizaciones.Add(new AutorizacionFila(c.Fecha.ToString("dd-MM-yyyy HH:mm"),
                c.Finalidad == "ANALISIS" ? "Análisis de compras" : "Programa de puntos",
                c.Accion == "ACEPTA" ? "Aceptó" : "Retiró",
                string.Join(" · ", new[] { c.Usuario, c.Sucursal, c.CajaId > 0 ? $"Caja {c.CajaId}" : "" }
                    .Where(x => x.Length > 0)), c.Texto));

        // The flag brackets the assignment so OnFAnalisisChanged does not write back. A member
        // that isn't found shows false.
        _cambiandoAnalisis = true;
        FAnalisis = PuntosService.Socio(id)?.Analisis ?? false;
        _cambiandoAnalisis = false;
    }

    [RelayCommand]
    private void CerrarFicha()
    {
        // Clearing FilaAbierta makes PuedeRefrescarSolo true again, and it also drops any pending
        // confirmation.
        FilaAbierta = null;
        Pidiendo = "";
    }

    [RelayCommand]
    private void Ajustar()
    {
        if (FilaAbierta == null) return;

        // Un número con coma o punto, a veces con "-" delante: el comerciante lo escribe como le sale.
        long delta = (long)LineaFacturaSii.Num(AjustePuntos);
        if (AjustePuntos.Trim().StartsWith("-")) delta = -Math.Abs(delta);

        // A null result means success. Otherwise the message goes to the card, and the inputs are
        // kept so they can be corrected.
        string? error = PuntosService.Ajustar(FilaAbierta.S.ClienteId, delta, AjusteMotivo);
        FichaError = error ?? "";
        if (error != null) return;

        AjustePuntos = "";
        AjusteMotivo = "";
        CargarFicha(FilaAbierta.S.ClienteId);
        // The card and then the list are reloaded, so both the member figures and the screen
        // totals include the adjustment.
        Cargar();
    }

    // ----- Lo que pide la Ley 19.628 -----

    [RelayCommand]
    private void ExportarDatos()
    {
        if (FilaAbierta == null) return;
        // The file name is built from the member's name. An export error shows on the card, and
        // success shows in the screen status.
        string ruta = Carpetas.RutaLibre("Datos de " + FilaAbierta.Nombre, ".txt");

        string? error = DatosPersonales.ExportarPersona(FilaAbierta.S.ClienteId, ruta);
        FichaError = error ?? "";
        if (error == null)
            Avisar("Datos exportados en " + Carpetas.ParaMostrar(ruta));
    }

    /// <summary>No se retira al toque: primero se pide confirmación.</summary>
    [RelayCommand] private void PedirRetiro() => Pidiendo = "retirar";

    /// <summary>Anonimizar es de las que no se deshacen. Se confirma aparte.</summary>
    [RelayCommand] private void PedirEliminar() => Pidiendo = "eliminar";

    [RelayCommand] private void NoConfirmar() => Pidiendo = "";

    [RelayCommand]
    private void ConfirmarRetiro()
    {
        if (FilaAbierta == null) return;
        // The name is read before FilaAbierta is cleared, because the closing message still needs
        // it.
        string nombre = FilaAbierta.Nombre;

        string? error = PuntosService.Retirar(FilaAbierta.S.ClienteId);
        if (error != null) { FichaError = error; return; }

        FilaAbierta = null;
        Pidiendo = "";
        Cargar();
        Avisar(nombre + " salió del programa. Su autorización retirada quedó registrada.");
    }

    [RelayCommand]
    private void ConfirmarEliminar()
    {
        if (FilaAbierta == null) return;

        string? error = DatosPersonales.Anonimizar(FilaAbierta.S.ClienteId, out string resumen);
        // On error the confirmation is also cancelled. In ConfirmarRetiro it stays pending
        // instead.
        if (error != null) { FichaError = error; Pidiendo = ""; return; }

        FilaAbierta = null;
        Pidiendo = "";
        Cargar();
        Avisar(resumen);
    }

    /// <summary>Se retiran del programa, no se borran.</summary>
    [RelayCommand]
    private void RetirarInactivos()
    {
        foreach (var id in _inactivos) PuntosService.Retirar(id);
        // The count is taken before Cargar replaces _inactivos with a fresh list.
        int n = _inactivos.Count;
        Cargar();
        Avisar($"{n} socio(s) retirados del programa.");
    }
}
