using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// «Prefacturación», pantalla única: la Cartera de cobro se arma acá y ahí mismo se factura.
/// La plata sigue viviendo en la consola; Gescom factura lo que la consola cobra.
/// Cada fila es un cobro del período que se puede revisar (RUT, producto, detalle, total),
/// aprobar, omitir y facturar en serie con el asistente del SII. Las facturas quedan
/// guardadas en DEBE hasta que se registre su pago.
/// </summary>
public partial class PrefacturacionServiciosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public const string Titulo = "Prefacturación";

    public static IReadOnlyList<string> Periodicidades { get; } = new[]
    {
        "Mensual", "Bimensual", "Trimestral", "Semestral", "Anual"
    };

    [ObservableProperty] private DateTime? _desde;
    [ObservableProperty] private DateTime? _hasta;
    [ObservableProperty] private bool _cargando;
    [ObservableProperty] private string _estado;
    [ObservableProperty] private bool _estadoEsError;

    // El SII se abre DENTRO de esta pantalla; null es la pantalla normal.
    [ObservableProperty] private FacturaSiiAsistenteViewModel? _asistenteFactura;

    public ObservableCollection<FilaPrefacturacion> Filas { get; } = new();
    /// <summary>La tabla aparece al traer la Cartera, así que se avisa al cambiar la colección.</summary>
    public bool HayFilas => Filas.Count > 0;
    private IEnumerable<FilaPrefacturacion> Vigentes => Filas.Where(f => !f.Omitida);

    // Gescom factura en pesos y sin decimales.
    public string TotalTexto => "$" + Vigentes.Sum(f => f.Total).ToString("N0", EmisionFacturas.Cl);
    public string NetoTexto => "$" + Vigentes.Sum(f => f.Neto).ToString("N0", EmisionFacturas.Cl);
    public string IvaTexto => "$" + Vigentes.Sum(f => f.Iva).ToString("N0", EmisionFacturas.Cl);
    public int NPorRevisar => Filas.Count(f => f.Pendiente && !f.Aprobada);
    public int NAprobadas => Filas.Count(f => f.Pendiente && f.Aprobada);
    public int NFacturadas => Filas.Count(f => f.Facturada);

    private static string Plata(double v) => "$" + v.ToString("N0", EmisionFacturas.Cl);

    // El resumen de los recuadros: lo que falta cobrar contra lo ya cobrado.
    public string PorCobrarTexto => Plata(Filas.Sum(f => f.PorCobrar));
    public string CobradoTexto => Plata(Filas.Sum(f => f.Cobrado));

    // «Neto … · IVA …» de los cobros vigentes.
    public string DesgloseTexto => "Neto " + NetoTexto + " · IVA " + IvaTexto;

    public string MontoPorRevisar => Plata(Filas.Where(f => f.Pendiente && !f.Aprobada).Sum(f => f.Total));
    public string MontoAprobadas => Plata(Filas.Where(f => f.Pendiente && f.Aprobada).Sum(f => f.Total));
    public string MontoFacturadas => Plata(Filas.Where(f => f.Facturada).Sum(f => f.Total));

    // El detalle de los recuadros: cuántas filas deben y cuántos pagos llegaron.
    private static string Veces(int n, string uno, string varios) => n == 1 ? $"1 {uno}" : $"{n} {varios}";
    public string SubPorCobrar => Veces(Filas.Count(f => f.PorCobrar > 0), "en DEBE", "en DEBE");
    public string SubCobrado => Veces(Filas.Count(f => f.Cobrado > 0), "pago", "pagos");

    public string TextoEmitir => NAprobadas == 1 ? "Facturar 1 aprobada" : $"Facturar {NAprobadas} aprobadas";
    public bool PuedeEmitir => NAprobadas > 0 && !Cargando;

    // Marcar todo solo cuenta las filas que se pueden elegir.
    public bool PuedeMarcarTodas => Filas.Any(f => f.PuedeElegir);

    public bool MarcaGlobal
    {
        get => PuedeMarcarTodas && Filas.Where(f => f.PuedeElegir).All(f => f.Aprobada);
        set { if (value) AprobarTodas(); else QuitarTodas(); }
    }

    /// <summary>
    /// The summary properties are computed from Filas and are not raised on their own, so every
    /// change to rows or approvals must end with this call or the boxes and buttons go stale.
    /// </summary>
    private void Resumir()
    {
        foreach (var p in new[]
        {
            nameof(HayFilas), nameof(TotalTexto), nameof(NetoTexto), nameof(IvaTexto),
            nameof(NPorRevisar), nameof(NAprobadas), nameof(NFacturadas),
            nameof(TextoEmitir), nameof(PuedeEmitir), nameof(PuedeMarcarTodas), nameof(MarcaGlobal),
            nameof(PorCobrarTexto), nameof(CobradoTexto), nameof(DesgloseTexto),
            nameof(MontoPorRevisar), nameof(MontoAprobadas), nameof(MontoFacturadas),
            nameof(SubPorCobrar), nameof(SubCobrado)
        })
            OnPropertyChanged(p);
    }

    /// <summary>
    /// Automatic refresh is held back while any panel, confirmation, cash prompt or SII assistant
    /// is open, so rows under edit are not replaced.
    /// </summary>
    public bool PuedeRefrescarSolo => !RevisionAbierta && !PagoAbierto && !Confirmando
                                      && !PidiendoCaja && AsistenteFactura == null;
    public IReadOnlyCollection<string> TablasQueMira { get; } = new[]
    {
        "prefacturacion_cobros", "ventas", "ventas_clientes", "lcaja_diaria", "tabla_emisores"
    };

    /// <summary>
    /// Revisa las ventas enlazadas: si una se borró o se anuló en Gescom, el cobro vuelve a quedar libre.
    /// </summary>
    public void Refrescar()
    {
        // ToList takes a snapshot first because the loop changes rows while going through them.
        foreach (var f in Filas.Where(x => x.Venta != null).ToList())
        {
            var v = PrefacturacionServicios.Venta(f.Venta!.Id);
            // A sale that still exists and is not cancelled only refreshes its data; a deleted or
            // cancelled sale frees the charge, clears the folio and removes the approval.
            if (v != null && !Anulada(v))
            {
                f.Venta = v;
                continue;
            }
            Desenlazar(f.C);
            f.Venta = null;
            f.Folio = "";
            f.Aprobada = false;
        }
        Resumir();
    }

    private static bool Anulada(PrefacturacionServicios.VentaEnlazada v)
        => v.EstadoDocumento.Trim().ToUpperInvariant() == "ANULADO" || v.EstadoPago == "ANULADO";

    private static void Desenlazar(PrefacturacionServicios.Cobro c)
    {
        // The link is removed first and the charge then returns to pendiente in the console, so
        // both systems see it as free again.
        PrefacturacionServicios.QuitarEnlace(c.Codigo, c.Periodo);
        PrefacturacionServicios.Marcar(c.Codigo, c.Periodo, "pendiente");
    }

    private void Avisar(string texto, bool error = false)
    {
        Estado = texto;
        EstadoEsError = error;
    }

    // ── Rangos de fecha: cada opción trae la Cartera sola ──
    [RelayCommand]
    private Task EsteMes() => Rango(DateTime.Today, 0);

    [RelayCommand]
    private Task MesSiguiente() => Rango(DateTime.Today.AddMonths(1), 0);

    [RelayCommand]
    private Task MesAnterior() => Rango(DateTime.Today.AddMonths(-1), 0);

    [RelayCommand]
    private Task EsteAnio() => Rango(new DateTime(DateTime.Today.Year, 1, 1), 11);

    partial void OnDesdeChanged(DateTime? value) => _ = CargarPronto();

    partial void OnHastaChanged(DateTime? value) => _ = CargarPronto();

    /// <summary>
    /// Cambiar una fecha trae la Cartera sola. Un pequeño turno deja que toquen más
    /// de una fecha y solo carga al final.
    /// </summary>
    private async Task CargarPronto()
    {
        // Debounce: each date change takes a new turn and waits 250 ms; if another change arrives
        // in that window the turn no longer matches and only the last change triggers Cargar,
        // which itself takes a fresh turn.
        var turno = ++_turnoCarga;
        await Task.Delay(250);
        if (turno == _turnoCarga) await Cargar();
    }

    private Task Rango(DateTime mes, int mesesMas)
    {
        // Setting Desde and Hasta fires OnDesdeChanged and OnHastaChanged, which queue delayed
        // loads; the direct Cargar below takes a newer turn, so those delayed loads find a stale
        // turn and do nothing.
        Desde = new DateTime(mes.Year, mes.Month, 1);
        // Hasta is the last day of the range: with mesesMas 0 and Desde on March 1 it adds one
        // month and subtracts a day, giving March 31; with 11 from January 1 it gives December 31
        // of the same year.
        Hasta = Desde.Value.AddMonths(mesesMas + 1).AddDays(-1);
        return Cargar();
    }

    /// <summary>Anula a una carga anterior que siga colgada o trayendo datos (cambiar fechas a mitad de una espera).</summary>
    private int _turnoCarga;

    [RelayCommand]
    public async Task Cargar()
    {
        var turno = ++_turnoCarga;
        if (Desde == null || Hasta == null || Desde > Hasta) { Avisar("Revisa las fechas.", true); return; }
        Cargando = true;
        Avisar("Trayendo la Cartera desde la consola…");
        (var cobros, var error) = await PrefacturacionServicios.Listar(Desde!.Value, Hasta!.Value);
        // Every call to Cargar or CargarPronto bumps _turnoCarga, so after the await only the most
        // recent request may touch Filas; an older load that returns late is dropped here and
        // leaves Cargando as the newer load set it.
        if (turno != _turnoCarga) return;   // venció un cambio de fecha: solo cuenta el último rango pedido.
        Cargando = false;
        if (error != null) { Avisar(error, true); return; }

        var revisiones = PrefacturacionServicios.Revisiones();
        Filas.Clear();
        foreach (var c in cobros)
        {
            revisiones.TryGetValue(PrefacturacionServicios.Clave(c.Codigo, c.Periodo), out var rev);
            // El RUT revisado gana si no está vacío; sin RUT queda el genérico.
            var rut = rev?.Rut.Length > 0 ? rev.Rut : PrefacturacionServicios.RutLimpio(c.Rut);
            if (rut.Trim('-').Length == 0) rut = "66666666-6";
            // A reviewed total replaces the console total only when it is above zero, so a saved
            // review with total 0 does not zero the charge.
            var total = rev != null && rev.Total > 0 ? rev.Total : c.Total;
            // Si la factura de este cobro se borró o se anuló, el cobro vuelve a quedar libre;
            // el estado guardado en la consola se corrige ahí mismo.
            var venta = rev?.VentaId > 0 ? PrefacturacionServicios.Venta(rev.VentaId) : null;
            var anulada = venta != null && Anulada(venta);
            if (anulada) { Desenlazar(c); venta = null; }
            // Folio priority: live linked sale, then empty if it was just cancelled, then the
            // reviewed folio, then the console document when the console already says facturado,
            // shown as "Sin N°" when that document is blank.
            var folio = venta != null ? venta.Folio
                : anulada ? ""
                : rev?.Folio.Length > 0 ? rev.Folio
                : c.Estado == "facturado" ? (c.Documento.Length > 0 ? c.Documento : "Sin N°") : "";

            var fila = new FilaPrefacturacion
            {
                C = c,
                Rut = rut,
                Etiqueta = rev?.Etiqueta.Length > 0 ? rev.Etiqueta : c.Etiqueta,
                Detalle = rev?.Detalle.Length > 0 ? rev.Detalle : PrefacturacionServicios.DetalleSugerido(c),
                Total = total,
                Aprobada = rev?.Aprobada == true && !anulada,
                Folio = folio,
                Omitida = c.Estado == "omitido",
                Venta = venta,
                // Marcar o desmarcar la fila guarda su aprobación al tiro.
                AlElegir = GuardarElegida,
                PagoConsola = c.Pagado ? new PagoEnConsola(c.PagoMonto, c.PagoMetodo, c.PagoFecha, c.PagoNota) : null
            };
            Filas.Add(fila);
            // La consola puede no traer «facturado» aunque exista el enlace en Gescom; con el
            // enlace de una venta que sigue viva, se repara.
            if (venta != null && c.Estado != "facturado")
                PrefacturacionServicios.Marcar(c.Codigo, c.Periodo, "facturado", venta.Folio, fila.Total);
        }
        // Los pagos que la consola cobró después se bajan a las ventas enlazadas que siguen en DEBE.
        var bajados = BajarPagosDeConsola();
        // Y al revés: lo pagado en Gescom se concilia con la consola.
        await PrefacturacionServicios.ReconciliarPagos();
        Resumir();
        Avisar(Filas.Count == 0
            ? "No hay cobros en esas fechas."
            : bajados > 0 ? $"{bajados} pago(s) que estaban registrados en la consola quedaron también en Gescom." : "");
    }

    /// <summary>
    /// Baja a las ventas enlazadas en DEBE los pagos que se registraron en la consola y cubren lo
    /// adeudado. Una venta ya marcada pagada se deja como está. Devuelve cuántas bajó.
    /// </summary>
    private int BajarPagosDeConsola()
    {
        int bajadas = 0;
        // The list of payment methods is read at most once per load, and only when a row actually
        // qualifies.
        List<(long Id, string Nombre)>? medios = null;   // se pide recién si hay algo que bajar
        foreach (var f in Filas)
        {
            // El API devuelve importes con decimales; la tolerancia de medio peso guarda del ruido.
            if (f.Venta?.EstadoPago != "DEBE" || f.PagoConsola is not { } pc || pc.Monto <= 0
                || pc.Monto + 0.5 < f.Venta.Adeudado) continue;
            medios ??= PrefacturacionServicios.Medios();
            var metodo = pc.Metodo.Length > 0 ? pc.Metodo : "TRANSFERENCIA";
            var medio = medios.FirstOrDefault(m => m.Nombre.Equals(metodo, StringComparison.OrdinalIgnoreCase));
            // A default tuple has Id 0, so Id 0 means no method with that name was found; if
            // TRANSFERENCIA is missing too, the row is skipped rather than guessed.
            if (medio.Id == 0)   // el medio de la consola no existe aquí con ese nombre: cae a Transferencia.
                medio = medios.FirstOrDefault(m => m.Nombre.Equals("TRANSFERENCIA", StringComparison.OrdinalIgnoreCase));
            if (medio.Id == 0) continue;
            // A null result from MarcarPagada means success; the sale is then reloaded so the row
            // shows the new payment state before it is counted.
            if (VentaService.MarcarPagada(f.Venta.Id, medio.Id, medio.Nombre) == null)
            {
                f.Venta = PrefacturacionServicios.Venta(f.Venta.Id);
                bajadas++;
            }
        }
        return bajadas;
    }

    // ── Revisión puntual: una persona revisa y aprueba cada cobro. ──
    public bool RevEditable => FilaRevision is { Pendiente: true };
    public bool RevisionAbierta => FilaRevision != null;
    public bool RevPorAprobar => FilaRevision is { Pendiente: true, Aprobada: false };
    public bool RevAprobada => FilaRevision is { Pendiente: true, Aprobada: true };
    public bool RevOmitida => FilaRevision is { Omitida: true };

    /// <summary>La fila abierta en el panel, o null si la pantalla está sin revisión.</summary>
    [ObservableProperty] private FilaPrefacturacion? _filaRevision;
    [ObservableProperty] private string _revRut;
    [ObservableProperty] private string _revEtiqueta;
    [ObservableProperty] private string _revDetalle;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RevNetoTexto), nameof(RevIvaTexto))]
    private string _revTotal;
    [ObservableProperty] private string _revError;

    partial void OnFilaRevisionChanged(FilaPrefacturacion? value)
    {
        foreach (var p in new[]
        {
            nameof(RevisionAbierta), nameof(RevEditable), nameof(RevPorAprobar), nameof(RevAprobada), nameof(RevOmitida)
        })
            OnPropertyChanged(p);
    }

    partial void OnRevEtiquetaChanged(string value) => OnPropertyChanged(nameof(RevProducto));

    private double RevTotalNum => LineaFacturaSii.Num(RevTotal);
    public string RevNetoTexto => "$" + PrefacturacionServicios.Neto(RevTotalNum).ToString("N0", EmisionFacturas.Cl);
    public string RevIvaTexto => "$" + (RevTotalNum - PrefacturacionServicios.Neto(RevTotalNum)).ToString("N0", EmisionFacturas.Cl);
    // El producto sale de la etiqueta elegida y se muestra solo.
    public string RevProducto => PrefacturacionServicios.NombreProducto(RevEtiqueta);

    [RelayCommand]
    public void Revisar(FilaPrefacturacion f)
    {
        if (f == null) return;
        FilaRevision = f;
        RevRut = f.Rut;
        RevEtiqueta = f.Etiqueta;
        RevDetalle = f.Detalle;
        RevTotal = f.Total.ToString("N0", EmisionFacturas.Cl);
        RevError = "";
    }

    [RelayCommand]
    private void CerrarRevision() => FilaRevision = null;

    private bool GuardarRevision(bool aprobar)
    {
        if (FilaRevision is not { } f) return false;
        var rut = PrefacturacionServicios.RutLimpio(RevRut);
        if (rut.Trim('-').Length == 0) rut = "66666666-6";
        // An invalid RUT blocks only approval; saving without approving keeps the RUT as typed.
        if (aprobar && !PrefacturacionServicios.RutFacturable(rut) && !PrefacturacionServicios.EsSinFactura(rut))
        { RevError = "Escribe un RUT válido, o déjalo vacío para registrarlo como venta sin DTE (cliente sin RUT)."; return false; }
        if (RevTotalNum <= 0) { RevError = "El monto debe ser mayor que cero."; return false; }
        // La glosa del ítem admite hasta 80 caracteres.
        if (RevDetalle.Trim().Length > 80) { RevError = "El detalle admite hasta 80 caracteres."; return false; }
        f.Rut = rut;
        f.Etiqueta = RevEtiqueta;
        f.Detalle = RevDetalle.Trim();
        f.Total = RevTotalNum;
        f.Aprobada = aprobar;
        // La revisión se guarda y se vuelve a aplicar en la próxima carga.
        PrefacturacionServicios.Guardar(f.C.Codigo, f.C.Periodo, f.Rut, f.Etiqueta, f.Detalle, f.Total, aprobar);
        Resumir();
        return true;
    }

    /// <summary>Aprueba y salta solo al próximo cobro que falta revisar.</summary>
    [RelayCommand]
    private void AprobarYSeguir()
    {
        if (FilaRevision is not { } actual || !GuardarRevision(true)) return;
        // Looks for the next row still waiting for review after the current one and wraps to the
        // start of the list; the current row is already approved at this point, so it is never
        // chosen again.
        var sigla = Filas.SkipWhile(x => x != actual).Skip(1).FirstOrDefault(x => x.Pendiente && !x.Aprobada)
                    ?? Filas.FirstOrDefault(x => x.Pendiente && !x.Aprobada);
        if (sigla != null) Revisar(sigla);
        else { FilaRevision = null; Avisar("Revisaste todas. Ya puedes facturar las aprobadas."); }
    }

    [RelayCommand]
    private async Task NoFacturar()
    {
        if (FilaRevision is not { } f) return;
        // The console is updated first; on error nothing changes locally, so the screen stays in
        // step with the console.
        var err = await PrefacturacionServicios.Marcar(f.C.Codigo, f.C.Periodo, "omitido");
        if (err != null) { RevError = err; return; }
        PrefacturacionServicios.Guardar(f.C.Codigo, f.C.Periodo, f.Rut, f.Etiqueta, f.Detalle, f.Total, false);
        f.Aprobada = false;
        f.Omitida = true;
        FilaRevision = null;
        Resumir();
    }

    [RelayCommand]
    private async Task Reactivar(FilaPrefacturacion f)
    {
        if (f == null || !f.Omitida) return;
        var err = await PrefacturacionServicios.Marcar(f.C.Codigo, f.C.Periodo, "pendiente");
        if (err != null) { RevError = err; return; }
        f.Omitida = false;
        FilaRevision = null;
        Resumir();
    }

    [RelayCommand]
    private void QuitarAprobacion(FilaPrefacturacion f)
    {
        // An invoiced row keeps its approval; only pending rows can be un-approved.
        if (f == null || !f.Aprobada || f.Facturada) return;
        f.Aprobada = false;
        PrefacturacionServicios.Guardar(f.C.Codigo, f.C.Periodo, f.Rut, f.Etiqueta, f.Detalle, f.Total, false);
        FilaRevision = null;
        Resumir();
    }

    // La casilla de la fila guarda su aprobación al marcarla o desmarcarla.
    private void GuardarElegida(FilaPrefacturacion f)
    {
        PrefacturacionServicios.Guardar(f.C.Codigo, f.C.Periodo, f.Rut, f.Etiqueta, f.Detalle, f.Total, f.Aprobada);
        Resumir();
    }

    // Aprueba de una vez todo lo que se puede aprobar.
    [RelayCommand]
    private void AprobarTodas()
    {
        foreach (var f in Filas.Where(x => x.SePuedeAprobar))
        {
            f.Aprobada = true;
            PrefacturacionServicios.Guardar(f.C.Codigo, f.C.Periodo, f.Rut, f.Etiqueta, f.Detalle, f.Total, true);
        }
        Resumir();
    }

    private void QuitarTodas()
    {
        foreach (var f in Filas.Where(x => x.Pendiente && x.Aprobada))
        {
            f.Aprobada = false;
            PrefacturacionServicios.Guardar(f.C.Codigo, f.C.Periodo, f.Rut, f.Etiqueta, f.Detalle, f.Total, false);
        }
        Resumir();
    }

    // ── Pagos: el panel que abre la fila con la plata (la consola cobra, Gescom documenta) ──
    // El medio se acota a la lista de Gescom para no traer uno que el sistema rechace al guardar.
    public ObservableCollection<string> MediosPago { get; } = new();
    private List<(long Id, string Nombre)>? _medios;

    public bool PagoAbierto => FilaPago != null;
    public bool PagoSinFactura => FilaPago is { Enlazada: false };   // cobro todavía sin venta en Gescom
    /// <summary>Con pago ya registrado el botón corrige el medio ahí mismo; sin él, registra.</summary>
    public bool PagoExistente => (FilaPago?.VentaPagada ?? false) || FilaPago is { Enlazada: false, PagoConsola: not null };
    public string TituloPago => PagoExistente ? "Editar el pago" : "Registrar el pago";
    public string TextoGuardarPago => PagoExistente ? "Guardar cambios" : "Registrar pago";

    /// <summary>La fila cuyo panel de pago está abierto, o null si no hay ninguno.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PagoAbierto), nameof(PagoSinFactura), nameof(PagoExistente), nameof(TituloPago), nameof(TextoGuardarPago))]
    private FilaPrefacturacion? _filaPago;
    [ObservableProperty] private string _medioPago;
    [ObservableProperty] private string _pagoMontoTxt;
    [ObservableProperty] private DateTime? _pagoFecha;
    [ObservableProperty] private string _pagoNota;
    [ObservableProperty] private string _pagoError;
    [ObservableProperty] private bool _confirmandoQuitarPago;

    [RelayCommand]
    public void PedirPago(FilaPrefacturacion f)
    {
        if (f == null) return;
        _medios = PrefacturacionServicios.Medios();
        MediosPago.Clear();
        foreach (var (_, nombre) in _medios) MediosPago.Add(nombre);
        // Si la venta usa un medio que la lista de Gescom no trae (variante cruda o el de la consola),
        // se agrega para no seleccionarlo a ciegas.
        var actual = (f.Venta?.Medio.Length > 0 ? f.Venta.Medio : f.PagoConsola?.Metodo) ?? "";
        if (actual.Length > 0 && !MediosPago.Any(x => x.Equals(actual, StringComparison.OrdinalIgnoreCase)))
            MediosPago.Add(actual);
        MedioPago = MediosPago.FirstOrDefault(m => m.Equals(actual, StringComparison.OrdinalIgnoreCase))
                    ?? MediosPago.FirstOrDefault(m => m.ToUpperInvariant() == "TRANSFERENCIA")
                    ?? MediosPago.FirstOrDefault();
        // Se precarga el pago que la consola ya guardó (o el total si es a la primera).
        var pc = f.PagoConsola;
        // Preloads the console payment when its amount is positive, otherwise the row total.
        PagoMontoTxt = (pc is { Monto: > 0 } ? pc.Monto : f.Total).ToString("N0", EmisionFacturas.Cl);
        // An unreadable console date falls back to today.
        PagoFecha = pc != null && DateTime.TryParse(pc.Fecha, out var pf) ? pf : DateTime.Today;
        PagoNota = pc?.Nota ?? "";
        PagoError = "";
        ConfirmandoQuitarPago = false;
        FilaPago = f;
    }

    [RelayCommand]
    private void CerrarPago() => FilaPago = null;

    /// <summary>
    /// Cobro sin venta en Gescom: el pago se guarda en la consola y el cobro queda omitido.
    /// Con venta: se registra el pago en Gescom, o se corrige su medio si ya estaba pagada.
    /// </summary>
    [RelayCommand]
    public async Task RegistrarPago()
    {
        if (FilaPago is not { } f) return;
        var medio = (MedioPago ?? "").Trim();
        if (medio.Length == 0) { PagoError = "Elige el medio de pago."; return; }

        // ── Registrar el pago de un cobro que todavía no se facturaba (sin factura en Gescom) ──
        if (f.Venta == null)
        {
            var monto = LineaFacturaSii.Num(PagoMontoTxt);
            if (monto <= 0) { PagoError = "El monto debe ser mayor que cero."; return; }
            if (PagoFecha == null) { PagoError = "Indica la fecha del pago."; return; }
            var err = await PrefacturacionServicios.GuardarPagoConsola(f.C.Codigo, f.C.Periodo, monto, medio.ToUpperInvariant(), PagoFecha.Value, PagoNota.Trim());
            if (err != null) { PagoError = err; return; }
            // Queda a la vista ya en la fila.
            f.PagoConsola = new PagoEnConsola(monto, medio.ToUpperInvariant(), PagoFecha.Value.ToString("yyyy-MM-dd"), PagoNota.Trim());
            // Con plata registrada el cliente ya no se cobra: si no estaba omitido se omite solo.
            if (!f.Omitida && await PrefacturacionServicios.Marcar(f.C.Codigo, f.C.Periodo, "omitido") == null)
            {
                f.Omitida = true;
                f.Aprobada = false;
                PrefacturacionServicios.Guardar(f.C.Codigo, f.C.Periodo, f.Rut, f.Etiqueta, f.Detalle, f.Total, false);
            }
            FilaPago = null;
            Resumir();
            Avisar("Pago de " + f.Nombre + " guardado en la Cartera: queda lista, sin factura.");
            return;
        }
        // Sales need a method with an Id in the Gescom list, matched by exact name; an added name
        // that is not in the list has Id 0 and is rejected.
        var medios = _medios!.FirstOrDefault(x => x.Nombre == medio);
        if (medios.Id == 0) { PagoError = "Elige un medio de pago de la lista."; return; }
        // Ya estaba pagada: se corrige solo el medio de su factura, sin tocar el monto.
        // Si todavía no se le paga: se registra ahora.
        var eraPagada = f.VentaPagada;
        var error = eraPagada
            ? VentaService.CambiarMedioPago(f.Venta!.Id, medios.Id, medio)
            : VentaService.MarcarPagada(f.Venta!.Id, medios.Id, medio);
        if (error != null) { PagoError = error; return; }
        f.Venta = PrefacturacionServicios.Venta(f.Venta.Id);
        // Cambio de medio: lo que la consola guardó también se corrige para que no se desencuentren.
        if (eraPagada && f.PagoConsola is { } pc)
        {
            // When only the method changes, the console receives the sale total and keeps its
            // original date and note.
            var e2 = await PrefacturacionServicios.GuardarPagoConsola(f.C.Codigo, f.C.Periodo, f.Venta.Total,
                medio.ToUpperInvariant(),
                DateTime.TryParse(pc.Fecha, out var fe) ? fe : DateTime.Today, pc.Nota);
            // At this point Gescom has already changed; the panel stays open so the error can be
            // seen and the save tried again.
            if (e2 != null) { PagoError = "Se cambió en Gescom, pero la consola no respondió: " + e2; return; }
            f.PagoConsola = pc with { Metodo = medio.ToUpperInvariant() };
        }
        FilaPago = null;
        Resumir();
        Avisar(eraPagada
            ? "Medio de pago corregido en la factura N° " + f.Folio + "."
            : "Pago registrado: la factura N° " + f.Folio + " quedó pagada y baja a la Cartera de la consola.");
    }

    [RelayCommand]
    private void PedirQuitarPago() => ConfirmandoQuitarPago = true;

    [RelayCommand]
    private void NoQuitarPago() => ConfirmandoQuitarPago = false;

    /// <summary>
    /// Quita el pago. Con venta la vuelve a DEBE. Sin venta —solo un cobro registrado a mano—
    /// borra lo guardado en la consola y deja el cliente de nuevo facturable.
    /// </summary>
    [RelayCommand]
    public async Task QuitarPago()
    {
        if (FilaPago is not { } f) return;
        if (f.Venta != null)
        {
            var err = VentaService.MarcarDebe(f.Venta.Id);
            if (err != null) { PagoError = err; ConfirmandoQuitarPago = false; return; }
            f.Venta = PrefacturacionServicios.Venta(f.Venta.Id);
        }
        else
        {
            var err = await PrefacturacionServicios.QuitarPagoConsola(f.C.Codigo, f.C.Periodo);
            if (err != null) { PagoError = err; ConfirmandoQuitarPago = false; return; }
            f.PagoConsola = null;
            // Se omitió por estar pagado: sin plata vuelve a la Cartera de lo que se cobra.
            if (f.Omitida && await PrefacturacionServicios.Marcar(f.C.Codigo, f.C.Periodo, "pendiente") == null)
                f.Omitida = false;
        }
        FilaPago = null;
        Resumir();
        Avisar("Se quitó el pago de " + f.Nombre + ".");
    }

    // ── Emitir en el SII ──
    [ObservableProperty] private bool _confirmando;
    [ObservableProperty] private bool _pidiendoCaja;
    [ObservableProperty] private string _montoCaja;
    [ObservableProperty] private string _cajaError;

    public string TextoConfirmar
    {
        get
        {
            var seleccion = Filas.Where(f => f.Pendiente && f.Aprobada).ToList();
            int sii = seleccion.Count(f => !f.SinFactura), libres = seleccion.Count(f => f.SinFactura);
            var total = seleccion.Sum(f => f.Total).ToString("N0", EmisionFacturas.Cl);
            return (sii > 0 ? $"Gescom abrirá {sii} factura(s) en el SII, una tras otra. Revisas y firmas cada una allá. " : "")
                 + (libres > 0 ? $"{libres} de clientes sin RUT quedan como venta sin DTE (no van al SII). " : "")
                 + "Total $" + total + ". Todo queda en Gescom con estado DEBE.";
        }
    }

    /// <summary>Primero se confirma; después se abre el asistente.</summary>
    [RelayCommand]
    private void PedirEmitir()
    {
        if (!PuedeEmitir) return;
        // Los datos del emisor se leen una vez para toda la serie.
        var (error, empresa, ciudad) = EmisionFacturas.DatosEmisor();
        if (error != null) { Avisar(error, true); return; }
        _empresa = empresa;
        _ciudad = ciudad;
        // Sin caja abierta se pide abrirla antes de emitir.
        if (EmisionFacturas.AntesDeEmitir() != null)
        {
            MontoCaja = "0";
            CajaError = "";
            PidiendoCaja = true;
            return;
        }
        OnPropertyChanged(nameof(TextoConfirmar));
        Confirmando = true;
    }

    [RelayCommand]
    private void AbrirCaja()
    {
        // Unreadable input counts as 0, and decimals and negative amounts are dropped before
        // opening the register.
        if (!InvComun.LeerNumero(MontoCaja, out var monto)) monto = 0;
        var error = CajaService.Abrir(Math.Max(0, Math.Floor(monto)));
        if (error != null) { CajaError = error; return; }
        PidiendoCaja = false;
        PedirEmitir();
    }

    [RelayCommand]
    private void CerrarCaja() => PidiendoCaja = false;

    [RelayCommand]
    private void NoEmitir() => Confirmando = false;

    private readonly Queue<FilaPrefacturacion> _cola = new();
    private readonly List<string> _avisosPdf = new();
    private int _emitidas, _totalCola;
    private string _empresa, _ciudad;

    [RelayCommand]
    private void Emitir()
    {
        Confirmando = false;
        _cola.Clear();
        _avisosPdf.Clear();
        // Lo que no tiene RUT (o va como 66666666-6) son ventas sin DTE: se registran tal cual
        // y mueren aquí, sin pasar por el SII. El resto entra a la cola del asistente.
        int sinFacturaHechas = 0;
        string? errorSinFactura = null;
        // Rows without an SII invoice are recorded first and in one pass; ToList keeps the set
        // fixed while the rows change state.
        foreach (var f in Filas.Where(f => f.Pendiente && f.Aprobada && f.SinFactura).ToList())
        {
            var (idVentaSF, folioSF, errorSF) = PrefacturacionServicios.RegistrarSinFactura(f.C, f.Etiqueta, f.Detalle, f.Total);
            if (errorSF != null)
            {
                // Se detiene: las ya registradas quedan guardadas y la fila se salta sola al reintentar.
                errorSinFactura = f.Nombre + ": " + errorSF;
                // Stops at the first failure and never opens the assistant; rows already recorded
                // are no longer pending, so a retry skips them.
                break;
            }
            f.Folio = folioSF;
            f.Venta = PrefacturacionServicios.Venta(idVentaSF);   // aparece en el panel de pago
            sinFacturaHechas++;
            PrefacturacionServicios.Marcar(f.C.Codigo, f.C.Periodo, "facturado", folioSF, f.Total);
        }
        Resumir();
        if (errorSinFactura != null)
        {
            Avisar("No se pudo registrar la venta sin DTE de " + errorSinFactura, true);
            return;
        }
        foreach (var f in Filas.Where(f => f.Pendiente && f.Aprobada && !f.SinFactura))
            _cola.Enqueue(f);
        _emitidas = 0;
        // Fixed at the start so the assistant title can read "Factura 2 de 5" while the queue
        // shrinks.
        _totalCola = _cola.Count;
        if (_totalCola == 0)
        {
            Avisar(sinFacturaHechas == 1
                ? "Listo: 1 venta sin DTE registrada en DEBE."
                : $"Listo: {sinFacturaHechas} ventas sin DTE registradas en DEBE.");
            return;
        }
        if (sinFacturaHechas > 0)
            _avisosPdf.Add(sinFacturaHechas == 1 ? "Además, 1 venta sin DTE." : $"Además, {sinFacturaHechas} ventas sin DTE.");
        Siguiente();
    }

    /// <summary>
    /// Registra como venta sin DTE, ya pagada, un cobro que tiene pago en la consola pero aún no
    /// tiene venta en Gescom. No manda nada al SII.
    /// </summary>
    [RelayCommand]
    public void RegistrarVentaDePago(FilaPrefacturacion f)
    {
        if (f == null || !f.PuedeRegistrarVenta) return;
        // Sin caja abierta no se registra: se avisa.
        if (EmisionFacturas.AntesDeEmitir() is { } errCaja) { Avisar(errCaja, true); return; }
        List<(long Id, string Nombre)> medios = PrefacturacionServicios.Medios();
        var metodo = f.PagoConsola.Metodo.Length > 0 ? f.PagoConsola.Metodo : "TRANSFERENCIA";
        var medio = medios.FirstOrDefault(m => m.Nombre.Equals(metodo, StringComparison.OrdinalIgnoreCase));
        if (medio.Id == 0) medio = medios.FirstOrDefault(m => m.Nombre.Equals("TRANSFERENCIA", StringComparison.OrdinalIgnoreCase));
        if (medio.Id == 0) { Avisar("No hay un medio de pago «Transferencia» en Gescom.", true); return; }
        // The console amount is used when it is positive, otherwise the row total; the same amount
        // is then written back to the console.
        var monto = f.PagoConsola.Monto > 0 ? f.PagoConsola.Monto : f.Total;
        var (idVenta, folio, error) = PrefacturacionServicios.RegistrarSinFactura(f.C, f.Etiqueta, f.Detalle, monto, medio.Id, medio.Nombre);
        if (error != null) { Avisar(f.Nombre + ": " + error, true); return; }
        f.Folio = folio;
        f.Venta = PrefacturacionServicios.Venta(idVenta);
        PrefacturacionServicios.Marcar(f.C.Codigo, f.C.Periodo, "facturado", folio, monto);
        PrefacturacionServicios.TrasCambioDePago();
        Resumir();
        Avisar($"{f.Nombre}: venta sin DTE {folio} registrada como pagada ({medio.Nombre}).");
    }

    private void Siguiente()
    {
        if (_cola.Count == 0)
        {
            AsistenteFactura = null;
            var aPdf = _avisosPdf.Count > 0 ? string.Join(" ", _avisosPdf) : $"{(_emitidas == 1 ? "El PDF quedó" : "Los PDF quedaron")} en {Carpetas.DescargasNombre}.";
            Avisar((_emitidas == 1 ? "Listo: 1 factura emitida y guardada en DEBE. " : $"Listo: {_emitidas} facturas emitidas y guardadas en DEBE. ") + aPdf);
            return;
        }
        var f = _cola.Dequeue();
        var (idProd, codProd, nomProd) = PrefacturacionServicios.Producto(f.Etiqueta);
        var lineas = new[] { LineaFacturaSii.DesdeVenta(idProd, codProd, nomProd, f.Detalle, "Servicio", 1, f.Total, 0, false) };
        var receptor = EmisionFacturas.ReceptorDeCliente(0, f.Rut, f.Nombre);
        // Declared before it is assigned because the callbacks below read fields from the
        // assistant itself.
        FacturaSiiAsistenteViewModel? asistente = null;
        asistente = new FacturaSiiAsistenteViewModel(
            $"Factura {_emitidas + 1} de {_totalCola} · {f.Nombre}",
            _empresa, _ciudad, f.Rut, receptor, lineas, false,
            facturas => GuardarFactura(f, asistente.RazonSocial, asistente.Giro, asistente.Direccion, asistente.Comuna, facturas),
            (_, _) =>
            {
                // Los avisos de PDF de cada factura se juntan al resumen del final.
                _avisosPdf.AddRange(asistente.AvisosPdf);
                // Terminada is async and is not awaited here; it moves to the next invoice only
                // after the console is marked.
                Terminada(f);
            },
            () =>
            {
                AsistenteFactura = null;
                Avisar($"Se detuvo en {f.Nombre}. Lo emitido quedó guardado: presiona «Facturar» para seguir con las que faltan.", true);
            })
            { FormaPago = "Crédito" };
        AsistenteFactura = asistente;
    }

    /// <summary>
    /// Guarda el cliente con los datos elegidos en el asistente y las ventas en DEBE; la primera
    /// venta queda enlazada al cobro.
    /// </summary>
    public (List<long>, string) GuardarFactura(FilaPrefacturacion f, string razon, string giro, string direccion, string comuna, IReadOnlyList<FacturaEmitida> facturas)
    {
        var idCli = PrefacturacionServicios.Cliente(f.Rut, razon, giro, direccion, comuna, f.C.Contacto, f.C.Telefono, f.C.Email);
        var (ids, error) = EmisionFacturas.GuardarVentas(facturas, new EmisionFacturas.DatosVenta(idCli, razon, f.Rut, null, "DEBE", "", "", null, null));
        // Only the first saved sale is linked to the charge; any others are stored in DEBE without
        // a link.
        if (error == null && ids.Count > 0)
        {
            PrefacturacionServicios.RegistrarFactura(f.C.Codigo, f.C.Periodo, ids[0], facturas[0].Folio);
            f.Folio = facturas[0].Folio;
            f.Venta = PrefacturacionServicios.Venta(ids[0]);
            Resumir();
        }
        return (ids, error);
    }

    private async Task Terminada(FilaPrefacturacion f)
    {
        _emitidas++;
        AsistenteFactura = null;
        // The row is marked facturado in the console before the next invoice opens, so the
        // invoices are issued strictly one after another.
        await PrefacturacionServicios.Marcar(f.C.Codigo, f.C.Periodo, "facturado", f.Folio, f.Total);
        Siguiente();
    }
}
