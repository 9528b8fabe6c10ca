/*
 * View model for the waste screen. It lists waste records for a date range and reason, summarizes
 * cost, share of produced cost and top reason, and breaks losses down by product and by the chain
 * step where they occurred. It also runs two dialogs: one registers a new waste entry and one
 * voids an existing entry. Buscar is the single refresh path, called from the constructor, filter
 * changes, period commands, Refrescar, and after a successful save or void. Errors and
 * confirmations reach the view through Aviso, which sets Estado and EstadoEsError.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>Mermas — el desecho en planta. Lo perdido sale del stock y su
/// costo (neto) queda para el costo real del lote y el Estado de
/// Resultados.</summary>
public partial class MermasViewModel : ViewModelBase, IRefrescable
{
    [ObservableProperty] private bool _estadoEsError;
    /// <summary>
    /// While true, Buscar returns at once. The period commands set it around assigning Desde and
    /// Hasta, so the two change handlers do not each query with a half-updated range; each command
    /// then calls Buscar once.
    /// </summary>
    private bool _cambiando;

    // ---- Período / motivo ----
    [ObservableProperty] private DateTime? _desde = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private string _motivoFiltro = "Todos";
    public List<string> MotivosFiltro { get; }

    public ObservableCollection<MermaRow> Filas { get; } = new();
    public ObservableCollection<MermaProductoRow> PorProducto { get; } = new();

    [ObservableProperty] private string _costoTxt = "$0";
    [ObservableProperty] private string _registrosTxt = "0";
    [ObservableProperty] private string _porcentajeTxt = "—";
    [ObservableProperty] private string _porcentajeDetalle = "";
    [ObservableProperty] private string _motivoPrincipalTxt = "—";
    [ObservableProperty] private string _motivoPrincipalDetalle = "";
    [ObservableProperty] private string _mensaje = "";
    [ObservableProperty] private string _estado = "";

    // ---- Registrar merma (desde acá, sin ir a Producción) ----
    [ObservableProperty] private bool _nuevaAbierta;
    [ObservableProperty] private DateTime? _nFecha = DateTime.Today;
    /// <summary>
    /// Set while ElegirSugerencia or AbrirNueva write NTextoProducto, so OnNTextoProductoChanged
    /// does not clear NProducto or refill the suggestion list.
    /// </summary>
    private bool _eligiendo;
    [ObservableProperty] private string _nTextoProducto = "";
    public ObservableCollection<SugerenciaMov> Sugerencias { get; } = new();
    /// <summary>
    /// -1 means nothing is highlighted; ElegirConEnter then takes the first suggestion.
    /// </summary>
    [ObservableProperty] private int _sugerenciaIndice = -1;
    [ObservableProperty] private SugerenciaMov? _nProducto;
    [ObservableProperty] private string _nCantidadTxt = "";
    [ObservableProperty] private string _nMotivo = "Quemado o mal formado";
    public List<string> MotivosNueva { get; }
    [ObservableProperty] private ComboItem? _nCliente;
    public List<ComboItem> Clientes { get; }
    [ObservableProperty] private string _nObservaciones = "";

    // ---- Etapa donde se arruinó (solo con la fábrica activa; si no, este
    //      recuadro no se muestra) ----
    public List<ComboItem> EtapasNueva { get; } = new();
    /// <summary>
    /// More than one item means the placeholder plus at least one step. Without an active factory
    /// the list stays empty, and with no steps it holds only the placeholder, so the box stays
    /// hidden in both cases.
    /// </summary>
    public bool VerEtapa => EtapasNueva.Count > 1;

    [ObservableProperty] private ComboItem? _nEtapa;
    public ObservableCollection<MermaEtapaRow> DondeSePierde { get; } = new();
    public bool HayDondeSePierde => DondeSePierde.Count > 0;
    [ObservableProperty] private string _nError = "";
    [ObservableProperty] private string _nCostoTxt = "";

    // ---- Anular merma ----
    [ObservableProperty] private bool _anularAbierta;
    [ObservableProperty] private string _anularTitulo = "";
    [ObservableProperty] private string _anularMotivo = "";
    [ObservableProperty] private string _anularError = "";
    /// <summary>
    /// Captured by PedirAnular and read by ConfirmarAnular. It is cleared only after a successful
    /// void, not when the dialog is closed or the void fails.
    /// </summary>
    private MermaRow? _anulando;

    public MermasViewModel()
    {
        MotivosFiltro = new List<string>(new[] { "Todos" })
            .Concat(MermasService.Motivos.Select(m => m.Nombre)).ToList();
        MotivosNueva = MermasService.Motivos.Select(m => m.Nombre).ToList();
        // El paso de la cadena donde se perdió (informativo).
        if (Session.FabricaActiva())
        {
            EtapasNueva.Add(new ComboItem(0, "No sé / no aplica"));
            foreach (var e in FabricaService.Etapas(true))
                EtapasNueva.Add(new ComboItem(e.Id, e.Nombre));
            // The placeholder has Id 0, which GuardarNueva turns into no step.
            NEtapa = EtapasNueva[0];
        }
        // AbrirNueva preselects the first entry. GuardarNueva sends a client only when the chosen
        // entry's Id is positive.
        Clientes = InvComun.Tabla(
            "SELECT id, razon_social AS nombre FROM clientes WHERE estado = 'Activo' ORDER BY razon_social",
            "(Sin cliente)");
        // Desde defaults to the first of the current month, so the screen opens on month-to-date.
        Buscar();
    }

    /// <summary>IRefrescable: al volver al hub, re-consulta.</summary>
    public void Refrescar()
    {
        // Re-queries only when neither dialog is open.
        if (!NuevaAbierta && !AnularAbierta) Buscar();
    }

    public bool HayFilas => Filas.Count > 0;
    public bool HayPorProducto => PorProducto.Count > 0;

    partial void OnDesdeChanged(DateTime? value) => Buscar();
    partial void OnHastaChanged(DateTime? value) => Buscar();
    partial void OnMotivoFiltroChanged(string value) => Buscar();

    [RelayCommand]
    private void PeriodoHoy()
    {
        _cambiando = true; Desde = DateTime.Today;
        Hasta = DateTime.Today; _cambiando = false;
        Buscar();
    }

    [RelayCommand]
    private void PeriodoSemana()
    {
        _cambiando = true;
        // Weeks start on Monday. (DayOfWeek + 6) % 7 gives days since Monday: Wednesday (3) gives
        // 2, Monday (1) gives 0, Sunday (0) gives 6.
        Desde = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7));
        Hasta = DateTime.Today;
        _cambiando = false;
        Buscar();
    }

    [RelayCommand]
    private void PeriodoMes()
    {
        _cambiando = true;
        Desde = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Hasta = DateTime.Today;
        _cambiando = false;
        Buscar();
    }

    [RelayCommand]
    private void PeriodoMesAnterior()
    {
        // For example, on 15 March this gives 1 February, and Hasta becomes 1 March minus a day.
        // In January, AddMonths(-1) moves back to December of the previous year.
        var primero = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        _cambiando = true;
        Desde = primero;
        Hasta = primero.AddMonths(1).AddDays(-1);
        _cambiando = false;
        Buscar();
    }

    [RelayCommand]
    private void Buscar()
    {
        if (_cambiando) return;
        // Missing dates fall back to today, and a reversed range is swapped, so 10 to 3 becomes 3
        // to 10.
        var desde = (Desde ?? DateTime.Today).Date;
        var hasta = (Hasta ?? DateTime.Today).Date;
        if (hasta < desde) (desde, hasta) = (hasta, desde);

        try
        {
            var motivo = MermasService.Motivos
                .FirstOrDefault(m => m.Nombre == MotivoFiltro).Codigo;
            Filas.Clear();
            foreach (var m in MermasService.Consultar(desde, hasta, motivo, true))
                Filas.Add(new MermaRow { M = m });

            // ResumenPeriodo and DondeSePierde take only the dates, so the cards and both
            // breakdowns ignore the reason filter; only Filas uses it.
            var r = MermasService.ResumenPeriodo(desde, hasta);
            CostoTxt = "$" + InvComun.N0(r.Costo);
            RegistrosTxt = r.Registros.ToString(InvComun.Cl);
            // A null percentage is shown as a dash.
            PorcentajeTxt = r.Porcentaje.HasValue
                ? r.Porcentaje.Value.ToString("0.0", InvComun.Cl) + " %" : "—";
            PorcentajeDetalle = r.CostoProducido > 0
                ? "del costo producido ($" + InvComun.N0(r.CostoProducido) + ")"
                : "sin producción en el período";
            MotivoPrincipalTxt = r.MotivoPrincipal.Length > 0 ? r.MotivoPrincipal : "—";
            MotivoPrincipalDetalle = r.MotivoPrincipal.Length > 0
                ? "$" + InvComun.N0(r.CostoMotivoPrincipal) : "";

            PorProducto.Clear();
            foreach (var p in r.Productos)
                PorProducto.Add(new MermaProductoRow { P = p });

            // Paso de la cadena donde se perdió, con su costo y el total del
            // período.
            DondeSePierde.Clear();
            double totalEtapas = 0;
            var porEtapa = MermasService.DondeSePierde(desde, hasta);
            totalEtapas = porEtapa.Sum(x => x.Costo);
            foreach (var e in porEtapa)
                DondeSePierde.Add(new MermaEtapaRow { E = e, Total = totalEtapas });
            // The computed Hay* flags are not raised by the collections, so they are notified by
            // hand.
            OnPropertyChanged(nameof(HayDondeSePierde));

            Mensaje = Filas.Count == 0
                ? "No hay mermas en el período. Registra una con «Nueva merma»."
                : "";
        }
        catch (Exception ex)
        {
            // On failure, collections cleared earlier in the try may be left empty or partly
            // filled.
            Aviso("No se pudieron consultar las mermas: " + ex.Message, error: true);
        }
        // These run after both success and failure, so the flags match whatever the collections
        // hold.
        OnPropertyChanged(nameof(HayFilas));
        OnPropertyChanged(nameof(HayPorProducto));
    }

    // ============================== NUEVA ==============================

    /// <summary>El costo de lo perdido se calcula en vivo (cantidad por
    /// costo unitario, neto).</summary>
    private void CalcularCosto()
    {
        // The cost line is cleared when there is no product or the quantity is unreadable or not
        // positive.
        if (NProducto is null || !InvComun.LeerCantidad(NCantidadTxt, out double cant) || cant <= 0)
        {
            NCostoTxt = "";
            return;
        }
        try
        {
            // A fresh connection is opened on every product or quantity change. For example, 2.5
            // units at a unit cost of 1200 shows 3000.
            using var c = Db.Open();
            var unit = MermasService.CostoUnitario(c, NProducto.Id);
            NCostoTxt = "Costo de lo perdido: $" + InvComun.N0(cant * unit) + " (neto)";
        }
        catch { NCostoTxt = ""; }
    }

    public string NUnidad => NProducto?.Unidad ?? "";

    /// <summary>Motivo Devolución = devolución de cliente: ahí se elige el
    /// cliente, para quedar registrado de quién volvió.</summary>
    public bool NEsDevolucion => NMotivo == MermasService.NombreMotivo("DEVOLUCION");

    partial void OnNTextoProductoChanged(string value)
    {
        if (_eligiendo) return;
        // Editing the text drops the chosen product, so a stale choice cannot be saved under
        // different text.
        NProducto = null;
        Sugerencias.Clear();
        SugerenciaIndice = -1;
        // Solo productos elaborados.
        foreach (var s in ProduccionViewModel.SugerirElaborados(value))
            Sugerencias.Add(s);
    }

    /// <summary>La flecha ⬇ del combobox: bajar en la lista sin volar a la
    /// caja de texto (el TextBox declara la flecha sola como manejada).</summary>
    public void MoverSugerencia(int paso)
    {
        if (Sugerencias.Count == 0) return;
        // Starting from -1, a step of +1 lands on 0; the index never goes below the first item or
        // past the last.
        SugerenciaIndice = Math.Clamp(SugerenciaIndice + paso, 0,
            Sugerencias.Count - 1);
    }

    /// <summary>Enter en la caja de texto = confirma la opción resaltada en
    /// la lista (la seleccionada con ⬇/⬆, o la primera si no se bajó).</summary>
    public void ElegirConEnter()
    {
        if (Sugerencias.Count == 0) return;
        ElegirSugerencia(Sugerencias[SugerenciaIndice >= 0 ? SugerenciaIndice : 0]);
    }

    /// <summary>Esc o perder el foco el combobox: cierra la lista.</summary>
    public void CerrarSugerencias()
    {
        Sugerencias.Clear();
        SugerenciaIndice = -1;
    }

    public void ElegirSugerencia(SugerenciaMov s)
    {
        _eligiendo = true;
        // The flag wraps only the text write; NProducto is set afterwards, since the text handler
        // would otherwise reset it to null.
        NTextoProducto = s.Texto;
        _eligiendo = false;
        NProducto = s;
        CerrarSugerencias();
    }

    partial void OnNProductoChanged(SugerenciaMov? value)
    {
        OnPropertyChanged(nameof(NUnidad));
        CalcularCosto();
    }

    partial void OnNCantidadTxtChanged(string value) => CalcularCosto();

    partial void OnNMotivoChanged(string value)
        => OnPropertyChanged(nameof(NEsDevolucion));

    [RelayCommand]
    private void AbrirNueva()
    {
        NFecha = DateTime.Today;
        // The same guard keeps clearing the text from rebuilding suggestions.
        _eligiendo = true; NTextoProducto = ""; _eligiendo = false;
        NProducto = null; CerrarSugerencias();
        NCantidadTxt = "";
        // Reason and client reset to their first entries.
        NMotivo = MotivosNueva[0];
        NCliente = Clientes[0];
        NObservaciones = "";
        NError = "";
        NCostoTxt = "";
        NuevaAbierta = true;
    }

    [RelayCommand]
    private void CerrarNueva() => NuevaAbierta = false;

    [RelayCommand]
    private void GuardarNueva()
    {
        NError = "";
        if (NProducto is null) { NError = "Busca y elige el producto."; return; }
        if (!InvComun.LeerCantidad(NCantidadTxt, out double cant) || cant <= 0)
        { NError = "Escribe la cantidad perdida (ej. 2 o 1,5)."; return; }

        // El código técnico sale del nombre del motivo. Devolución lleva el
        // cliente elegido.
        var codigo = MermasService.Motivos
            .FirstOrDefault(m => m.Nombre == NMotivo).Codigo ?? "";
        // A client is sent only for the Devolución reason and only with an Id above 0; otherwise
        // it is null even if the combo shows a selection.
        long? cliente = NEsDevolucion && NCliente is { Id: > 0 } c ? c.Id : null;

        // The first tuple item is ignored. A non-null err keeps the dialog open and shows the
        // message.
        var (_, numero, err) = MermasService.Registrar(
            NFecha ?? DateTime.Today, NProducto.Id, cant, codigo, cliente, NObservaciones,
            etapaId: NEtapa is { Id: > 0 } et ? et.Id : null);
        if (err is not null)
        {
            NError = err;
            return;
        }
        NuevaAbierta = false;
        Buscar();
        // NProducto is still set here, so NUnidad and the name still describe the saved product.
        // The quantity shows up to three decimals.
        Aviso($"Merma N° {numero} registrada: {cant.ToString("#,##0.###", InvComun.Cl)} {NUnidad} de "
              + $"{NProducto.Nombre}. Salió del stock.", false);
    }

    // ============================== ANULAR ==============================

    [RelayCommand]
    private void PedirAnular(MermaRow? fila)
    {
        // Rows that cannot be voided are ignored.
        if (fila is null || !fila.PuedeAnular) return;
        _anulando = fila;
        AnularTitulo = $"Anular merma N° {fila.Numero} · {fila.CantidadTxt} de {fila.Producto}";
        AnularMotivo = "";
        AnularError = "";
        AnularAbierta = true;
    }

    [RelayCommand]
    private void CerrarAnular() => AnularAbierta = false;

    [RelayCommand]
    private void ConfirmarAnular()
    {
        if (_anulando is null) return;
        // The service returns null on success or a message, which keeps the dialog open.
        var err = MermasService.Anular(_anulando.Id, AnularMotivo);
        if (err is not null) { AnularError = err; return; }

        AnularAbierta = false;
        // The number is read before _anulando is cleared, for the notice below.
        var numero = _anulando.Numero;
        _anulando = null;
        Buscar();
        Aviso($"Merma N° {numero} anulada: lo perdido volvió al stock.", false);
    }

    private void Aviso(string texto, bool error)
    {
        // The flag is set before the text.
        EstadoEsError = error;
        Estado = texto;
    }
}
