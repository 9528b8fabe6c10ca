/*
 * Drives the construction-job screen and its detail card: editing a job's data, recording
 * progress, and issuing, paying, voiding and invoicing payment statements, including preparing an
 * invoice in the SII through a bridge and polling until it is issued. Most actions follow one
 * pattern: check a permission, call an ObrasService method that returns an error string or null,
 * show the error in the open modal, otherwise close it, run RecargarFicha to re-read every tab,
 * and post a notice. _factEp, set by FacturarEp, must be set before RegistrarFactura or
 * PrepararFacturaSiiEp do anything. The SII fields _epSiiEmision, _epSiiId, _epSiiTotal and
 * EpSiiPendiente are filled together in PrepararFacturaSiiEp and read by the timer-driven check
 * until TerminarEpSii stops it.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.SiiBridge;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class ObrasViewModel
{
    /// <summary>
    /// Copies the open job into the D-prefixed modal fields and stores its id in _datosId, so
    /// GuardarDatos updates this row instead of inserting a new one.
    /// </summary>
    [RelayCommand]
    private void EditarDatos()
    {
        if (Obra is null) return;
        // The permission check comes before any field is filled, so a refused edit leaves the
        // modal exactly as it was.
        if (!PuedeEditar)
        {
            Aviso("Editar la obra pide el permiso «Presupuesto, avance y gastos».", true);
            return;
        }
        var o = Obra;
        _datosId = o.Id;
        DatosTitulo = "Datos de " + o.Codigo;
        DCodigo = o.Codigo;
        DNombre = o.Nombre;
        // A job with no client falls back to Clientes[0]; GuardarDatos sends null for any item
        // whose Id is not above zero.
        DCliente = o.ClienteId is { } cid ? ClienteConRut(cid) : Clientes[0];
        DDireccion = o.Direccion;
        DInicio = o.Inicio;
        DTermino = o.Termino;
        // The format 0.## keeps at most two decimals and drops trailing zeros: 10.0 shows as 10,
        // and 12.456 is rounded to two decimals.
        DGgTxt = o.GgPct.ToString("0.##", InvComun.Cl);
        DUtilTxt = o.UtilPct.ToString("0.##", InvComun.Cl);
        DRetencionTxt = o.RetencionPct.ToString("0.##", InvComun.Cl);
        DAnticipoTxt = o.Anticipo.ToString("0", InvComun.Cl);
        DObservaciones = o.Observaciones;
        DatosError = "";
        GAbrir(o.Id);                    // ficha de Gestión al lado
        DatosAbierto = true;
    }

    // «12345678-5 · ACME»: el ComboBox busca (y escribiendo encuentra a la primera) también por RUT.
    private ComboItem ClienteConRut(long clienteId)
    {
        using var cn = Db.Open();
        // IFNULL makes both columns come back as strings even when the database holds null.
        var c = Db.Query(cn, "SELECT IFNULL(razon_social,'') AS n, IFNULL(rut,'') AS r FROM clientes WHERE id = $i",
            ("$i", clienteId)).FirstOrDefault();
        // If the client row no longer exists, it uses the item already in Clientes with that id,
        // and otherwise Clientes[0].
        if (c is null) return Clientes.FirstOrDefault(x => x.Id == clienteId) ?? Clientes[0];
        var r = Convert.ToString(c["r"]) ?? "";
        // The RUT is appended only when it is non-blank after trimming. For example, name ACME
        // with rut "  " gives just "ACME".
        return new ComboItem(clienteId, r.Trim().Length > 0 ? $"{c["n"]} · {r}" : (Convert.ToString(c["n"]) ?? ""));
    }

    [RelayCommand]
    private void CerrarDatos()
    {
        // Both flags drop together, so the client sub-panel is never left open without the data
        // modal.
        ClienteAbierto = false;
        DatosAbierto = false;
    }

    [RelayCommand]
    private void GuardarDatos()
    {
        // Text that cannot be parsed becomes -1 rather than 0, so a typo is not silently saved as
        // zero.
        double N(string t) => InvComun.LeerNumero(t, out var n) ? n : -1;
        // Only the advance field treats blank text as 0; the three percentages always go through
        // N.
        var (id, err) = ObrasService.GuardarObra(_datosId, DCodigo, DNombre, DCliente is { Id: > 0 } c ? c.Id : null,
            DDireccion, DInicio, DTermino, N(DGgTxt), N(DUtilTxt), N(DRetencionTxt),
            DAnticipoTxt.Trim().Length == 0 ? 0 : N(DAnticipoTxt), DObservaciones);
        if (err is not null) { DatosError = err; return; }
        // Read before _datosId can change below, so it records whether this save created the job.
        var nueva = _datosId is null;
        // si los campos extra fallan, la obra YA quedó guardada: se deja editando para
        // no crear una fila duplicada al reintentar
        var fotoError = GGuardar(id);
        if (fotoError is not null)
        {
            // Example: a new job saved as id 42 whose extra fields fail keeps _datosId = 42, so
            // the next press of Save updates 42.
            _datosId = id;
            DatosError = fotoError;
            // Reloads the list so the saved job appears even though the modal stays open showing
            // the error.
            Cargar();
            return;
        }
        DatosAbierto = false;
        Cargar();
        Abrir(id);                       // entra la ficha para seguir trabajando
        if (nueva)
        {
            Pestania = 1;                // pestañita Presupuesto, lista para las partidas
            AvisoFicha("Obra creada: agrega sus partidas con «Nueva partida».", false);
        }
        else
            AvisoFicha("Datos guardados.", false);
    }

    public string FichaTitulo => Obra is { } o ? o.Codigo + " · " + o.Nombre : "";
    /// <summary>
    /// The text reads "Sin cliente" when the client is empty, and the address is appended only when
    /// present. For example, client ACME with no address gives "ACME".
    /// </summary>
    public string FichaSub => Obra is { } o ? (o.Cliente.Length > 0 ? o.Cliente : "Sin cliente") + (o.Direccion.Length > 0 ? " · " + o.Direccion : "") : "";
    /// <summary>Aviso de la ficha de la obra — NO pisa el de la pestaña Obras de atrás.</summary>
    private void AvisoFicha(string t, bool error = false)
    {
        // Writes only the card's own status fields, leaving the tab-level notice set by Aviso
        // untouched.
        FichaEstado = t;
        FichaEstadoEsError = error;
    }

    // ================================================================ ficha de la obra

    public void Abrir(ObraRow fila) => Abrir(fila.O.Id);
    /// <summary>
    /// Always re-reads the job by id. If the id is not found, Obra becomes null and the method
    /// returns without opening the card.
    /// </summary>
    public void Abrir(long obraId)
    {
        Obra = ObrasService.ObraPorId(obraId);
        if (Obra is null) return;
        // The flag is true only while the loaded state name is assigned, so code reading
        // _cargandoFicha can tell that assignment from a user change.
        _cargandoFicha = true;
        EstadoObra = ObrasService.NombreEstado(Obra.Estado);
        _cargandoFicha = false;
        // The card always opens on the first tab with its notice cleared.
        Pestania = 0;
        FichaEstado = "";
        RecargarFicha();
        FichaAbierta = true;
    }

    [RelayCommand] private void CerrarFicha() { FichaAbierta = false; Cargar(); }   // para que refleje lo hecho en la ficha

    /// <summary>
    /// Re-reads Obra first so every tab loads from current data. CargarAvances runs after
    /// CargarPartidas and reads PartidasCombo.
    /// </summary>
    private void RecargarFicha()
    {
        if (Obra is null) return;
        Obra = ObrasService.ObraPorId(Obra.Id);
        CargarResumen();
        CargarPartidas();
        CargarAvances();
        CargarEstadosPago();
        CargarGastos();
        CargarBitacora();
    }

    [RelayCommand]
    private void ImprimirPresupuesto()
    {
        if (Obra is null) return;
        try
        {
            // Generar returns the file path that AbrirArchivo opens. An exception from either call
            // is shown in the card as an error.
            var p = PresupuestoObraPdf.Generar(Obra.Id);
            OrdenesProduccionViewModel.AbrirArchivo(p);
            AvisoFicha("Presupuesto guardado en " + Carpetas.DescargasNombre + ".", false);
        }
        catch (Exception e) { AvisoFicha("No se pudo generar el presupuesto: " + e.Message, true); }
    }

    // ================================================================ pestaña Avance

    public string AvMaxTxt => AvMax.ToString("#,##0.##", InvComun.Cl) + " " + AvUnidad;

    /// <summary>
    /// Semáforo del avance: el rojo se va poniendo amarillo y luego verde
    /// conforme la partida se acerca a 100%. NO es un aviso de vencimiento ni usa la fecha.
    /// </summary>
    public static IBrush ColorAvance(double fraccion)
    {
        // NaN counts as 0, and any value outside 0 to 1 is clamped to that range.
        var t = Math.Clamp(double.IsNaN(fraccion) ? 0 : fraccion, 0, 1);
        var rojo = (209.0, 52.0, 56.0);        // #D13438 error
        var ambar = (232.0, 160.0, 0.0);       // #E8A000 advertencia
        var verde = (16.0, 124.0, 16.0);       // #107C10 éxito

        // Linear interpolation per channel, rounded to a byte. Math.Round rounds exact halves to
        // the even neighbour.
        static byte Mezcla(double a, double b, double f) =>
            (byte)Math.Round(a + (b - a) * f);

        (double R, double G, double B) from, to;
        double f;
        // Each half of the range is stretched to its own 0 to 1 factor. For example, t = 0.25
        // gives f = 0.5 between red and amber, producing (220, 106, 28), since 220.5 rounds to
        // even. t = 1 gives pure green.
        if (t < 0.5) { (from, to, f) = (rojo, ambar, t * 2); }
        else { (from, to, f) = (ambar, verde, (t - 0.5) * 2); }
        return new Avalonia.Media.Immutable.ImmutableSolidColorBrush(
            Color.FromRgb(Mezcla(from.R, to.R, f), Mezcla(from.G, to.G, f), Mezcla(from.B, to.B, f)));
    }

    /// <summary>Salto del deslizador según lo que se avanza: la centésima parte para unas
    /// pocas unidades, 0,5 para unidades sueltas, 1 para cantidades grandes.</summary>
    public static double PasoAvance(double cantidad) =>
        cantidad >= 20 ? 1 : cantidad >= 5 ? 0.5 : cantidad > 0 ? Math.Round(cantidad / 100, 4) : 1;

    private void DevolverDeslizador()
    {
        // Without a running Avalonia application there is no UI thread to post to, so it returns.
        if (Avalonia.Application.Current is null) return;
        // Posting at Input priority makes the notification run after the current input event has
        // finished, not inside it.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // El Value del control puede desfasarse del ViewModel (el update bidireccional
            // se salta con el teclado y la rueda): el texto se alinea EXPLÍCITO.
            OnPropertyChanged(nameof(AvValor));
        }, Avalonia.Threading.DispatcherPriority.Input);
    }
    private void CargarAvances()
    {
        if (Obra is null) return;
        // The list is rebuilt from scratch. The chosen partida is kept by id if it still exists;
        // otherwise the first one is selected, or null if there are none.
        Avances.Clear();
        foreach (var a in ObrasService.Avances(Obra.Id)) Avances.Add(new AvanceRow { A = a });
        var sel = AvPartida?.Id;
        AvPartida = PartidasCombo.FirstOrDefault(c => c.Id == sel) ?? PartidasCombo.FirstOrDefault();
        // Called explicitly instead of relying on the assignment's change notification, which need
        // not fire when the same item is kept.
        OnAvPartidaChanged(AvPartida);   // recalcula pendiente / tope del control
    }

    [RelayCommand]
    private void RegistrarAvance()
    {
        if (Obra is null) return;
        if (!PuedeEditar)
        {
            AvisoFicha("Registrar avance pide el permiso «Presupuesto, avance y gastos».", true);
            return;
        }
        // Checks run in order (partida chosen, then a number), so the first missing input is the
        // one reported.
        if (AvPartida is null) { AvisoFicha("Elige la partida (primero agrégala en Presupuesto).", true); return; }
        if (!InvComun.LeerNumero(AvCantidadTxt, out var cant)) { AvisoFicha("Escribe cuánto se avanzó (en la unidad de la partida).", true); return; }
        // A blank date means today.
        var err = ObrasService.RegistrarAvance(Obra.Id, AvPartida.Id, AvFecha ?? DateTime.Today, cant, AvObservaciones);
        if (err is not null) { AvisoFicha(err, true); return; }
        // Inputs are cleared only after success, so a rejected entry can be corrected in place.
        AvCantidadTxt = ""; AvObservaciones = "";
        RecargarFicha();
        AvisoFicha("Avance registrado.", false);
    }

    public void QuitarAvance(AvanceRow a)
    {
        // Without permission it returns silently, unlike RegistrarAvance, which shows a notice.
        if (!PuedeEditar) return;
        var err = ObrasService.QuitarAvance(a.A.Id);
        // The card reloads only on success. The notice shows either the service error or the
        // success text, flagged as an error accordingly.
        if (err is null) RecargarFicha();
        AvisoFicha(err ?? "Avance quitado.", err is not null);
    }

    // ================================================================ pestaña Estados de pago

    private void CargarEstadosPago()
    {
        if (Obra is null) return;
        EstadosPago.Clear();
        var lista = ObrasService.EstadosPago(Obra.Id);
        // DefaultIfEmpty(0) keeps Max from throwing on an empty list. For example, vigente numbers
        // 1, 2 and 3 mark only 3; with none vigente, the marker is 0.
        var vigente = lista.Where(e => e.Vigente).Select(e => e.Numero).DefaultIfEmpty(0).Max();
        foreach (var e in lista) EstadosPago.Add(new EstadoPagoRow { E = e, EsUltimoVigente = e.Numero == vigente });
    }

    [RelayCommand]
    private void NuevoEstadoPago()
    {
        if (Obra is null) return;
        if (!PuedeCobrar)
        {
            AvisoFicha("Los estados de pago piden el permiso «Estados de pago».", true);
            return;
        }
        // The date is reset before PrepararEp, so the preview is always computed for today first.
        EpFecha = DateTime.Today;
        EpObservaciones = "";
        EpError = "";
        EpAbierto = true;
        PrepararEp();
    }

    private void PrepararEp()
    {
        if (Obra is null) return;
        // Preparar only previews; nothing is saved until EmitirEp. Only lines whose Periodo is
        // above zero are listed.
        var ep = ObrasService.Preparar(Obra.Id, EpFecha ?? DateTime.Today);
        EpLineas.Clear();
        foreach (var l in ep.Lineas.Where(l => l.Periodo > 0))
            EpLineas.Add(new LineaEpRow { L = l });
        // EpHayMonto stays false when the amount is zero or negative, matching the "nothing to
        // bill" text below.
        EpHayMonto = ep.Monto > 0;
        // With an amount, the summary reads, for example, "monto $X − retención $Y − anticipo $Z =
        // neto … + IVA … = total …". The advance term appears only when AnticipoDesc is above
        // zero.
        EpResumen = ep.Monto <= 0
            ? "No hay avance nuevo que cobrar a esta fecha: registra el avance primero."
            : $"Estado de pago N° {ep.Numero}: monto {P(ep.Monto)} − retención {P(ep.Retencion)}"
              + (ep.AnticipoDesc > 0 ? $" − anticipo {P(ep.AnticipoDesc)}" : "")
              + $" = neto {P(ep.Neto)} + IVA {P(ep.Iva)} = total {P(ep.Total)}";
    }

    private static string P(double v) => "$" + InvComun.N0(v);

    [RelayCommand] private void CerrarEp() => EpAbierto = false;

    [RelayCommand]
    private void EmitirEp()
    {
        if (Obra is null) return;
        // EmitirEstadoPago returns the new statement's id, which is used below to generate its
        // PDF.
        var (id, err) = ObrasService.EmitirEstadoPago(Obra.Id, EpFecha ?? DateTime.Today, EpObservaciones);
        if (err is not null) { EpError = err; return; }
        EpAbierto = false;
        RecargarFicha();
        // A PDF failure does not undo the issue; VerEp generates it again from the same ids.
        try { OrdenesProduccionViewModel.AbrirArchivo(EstadoPagoPdf.Generar(Obra.Id, id)); } catch { /* el PDF siempre puede regenerarse */ }
        AvisoFicha("Estado de pago emitido; el PDF quedó en " + Carpetas.DescargasNombre
            + ". Al pagarlo, márcalo como pagado con su factura.", false);
    }

    public void VerEp(EstadoPagoRow e)
    {
        if (Obra is null) return;
        try { OrdenesProduccionViewModel.AbrirArchivo(EstadoPagoPdf.Generar(Obra.Id, e.E.Id)); }
        catch (Exception ex) { AvisoFicha("No se pudo generar el PDF: " + ex.Message, true); }
    }

    /// <summary>«N° de factura» en el pago y motivo en la anulación (el modal es uno solo).</summary>
    public string EpAccionEtiqueta => EpAccionEsAnular ? "Motivo (queda en la auditoría)" : "N° de factura";

    /// <summary>
    /// PagarEp and AnularEp share one modal. _epAccion holds the row, and EpAccionEsAnular selects
    /// which service call ConfirmarEpAccion makes.
    /// </summary>
    public void PagarEp(EstadoPagoRow e)
    {
        if (!PuedeCobrar) return;
        _epAccion = e;
        EpAccionEsAnular = false;
        EpAccionTitulo = "Pagado · estado de pago " + e.Numero;
        // Pre-filled with any invoice number the statement already carries.
        EpAccionTexto = e.E.Factura;
        EpAccionFecha = DateTime.Today;
        EpAccionError = "";
        EpAccionAbierta = true;
    }

    public void AnularEp(EstadoPagoRow e)
    {
        if (!PuedeCobrar) return;
        _epAccion = e;
        EpAccionEsAnular = true;
        EpAccionTitulo = "Anular estado de pago " + e.Numero;
        // A void starts with an empty reason. EpAccionFecha is not reset here because only the
        // payment path reads it.
        EpAccionTexto = "";
        EpAccionError = "";
        EpAccionAbierta = true;
    }

    [RelayCommand] private void CerrarEpAccion() => EpAccionAbierta = false;

    [RelayCommand]
    private void ConfirmarEpAccion()
    {
        if (_epAccion is null) return;
        // EpAccionTexto means the void reason in one case and the invoice number in the other.
        var err = EpAccionEsAnular
            ? ObrasService.AnularEstadoPago(_epAccion.E.Id, EpAccionTexto)
            : ObrasService.MarcarPagado(_epAccion.E.Id, EpAccionFecha ?? DateTime.Today, EpAccionTexto);
        if (err is not null) { EpAccionError = err; return; }
        EpAccionAbierta = false;
        RecargarFicha();
        AvisoFicha(EpAccionEsAnular ? "Estado de pago anulado." : "Estado de pago marcado como pagado.", false);
    }

    // ---- Facturar el estado de pago desde Obras ----
    // El estado de pago se factura a crédito y queda DEBE en Consulta Venta y Cobranza.

    /// <summary>La barrita del SII del estado de pago sólo se ve con algo en curso o reciente.</summary>
    public bool MostrarEpSii => EpSiiPendiente || EpSiiEstado.Length > 0;

    /// <summary>
    /// Uses its own fields, so SII messages do not overwrite the card notice.
    /// </summary>
    private void AvisoEpSii(string t, bool e) { EpSiiEstado = t; EpSiiEsError = e; }

    public void FacturarEp(EstadoPagoRow e)
    {
        if (!PuedeCobrar) { AvisoFicha("Facturar pide el permiso «Estados de pago».", true); return; }
        // Invoicing needs a client on the job; without one the modal never opens.
        if (Obra?.ClienteId is null)
        {
            AvisoFicha("La obra no tiene cliente: elígelo en «Datos» para poder facturarle.", true);
            return;
        }
        // Kept for RegistrarFactura and PrepararFacturaSiiEp, which both return immediately when
        // it is null.
        _factEp = e;
        var (desc, detalle, neto, total) = ObrasService.LineaFacturaEp(e.E.Id);
        FactTitulo = "Facturar el estado de pago " + e.Numero + " · " + Obra.Cliente;
        FactDetalle = $"{desc}: {detalle}. Neto ${InvComun.N0(neto)} + IVA = total ${InvComun.N0(total)}. "
            + "Queda como FACTURA a crédito (DEBE) en Consulta Venta y Cobranza.";
        FactFolio = "";
        FactError = "";
        // Clears the "go to cash register" flag left from a previous error.
        FactPideTurno = false;
        FactAbierto = true;
    }

    [RelayCommand] private void CerrarFact() => FactAbierto = false;

    private void ErrorFact(string err)
    {
        FactError = err;
        // A case-insensitive match on "turno de caja" turns on the button that leads to the cash
        // register screen.
        FactPideTurno = err.Contains("turno de caja", StringComparison.OrdinalIgnoreCase);
    }

    [RelayCommand]
    private void IrACaja()
    {
        // Se cierran los modales antes de navegar (sobreviven al cambio de pestaña).
        FactAbierto = false;
        FichaAbierta = false;
        // If _irA is null, the modals still close and no navigation happens.
        _irA?.Invoke("Caja");
    }

    [RelayCommand]
    private void RegistrarFactura()
    {
        if (_factEp is null) return;
        // FactFolio is passed as typed; only the notice below trims it.
        var (ventaId, err) = ObrasService.FacturarEstadoPago(_factEp.E.Id, FactFolio);
        if (err is not null) { ErrorFact(err); return; }
        FactAbierto = false;
        RecargarFicha();
        // _factEp is still the row object chosen before the reload, so its Numero is unchanged.
        AvisoFicha($"Estado de pago {_factEp.Numero} facturado: FACTURA N° {FactFolio.Trim()} "
            + $"(venta N° {ventaId}) queda DEBE en Consulta Venta y Cobranza.", false);
    }

    // ---- Emitir la FACTURA en el SII ----

    /// <summary>Abre en el SII la factura a crédito del estado de pago por su neto y
    /// queda siguiéndola hasta que se emita.</summary>
    [RelayCommand]
    private async Task PrepararFacturaSiiEp()
    {
        // The pattern also binds clienteId. It returns quietly when either no statement is chosen
        // or the job has no client.
        if (_factEp is null || Obra?.ClienteId is not long clienteId) return;
        // Only one SII emission can be followed at a time, because the tracking fields hold a
        // single id.
        if (EpSiiPendiente) { ErrorFact("Ya hay una factura abierta en el SII: emítela o deja de seguirla."); return; }
        // FactError doubles as a progress line while the awaits below run.
        FactError = "Comprobando la sesión y preparando la factura en el SII…";
        try
        {
            string empresa, ciudad, rutCliente;
            // The connection is disposed before any await on the bridge.
            using (var cn = Db.Open())
            {
                var emp = Db.Query(cn, "SELECT rut, ciudad_sii FROM config_empresa WHERE id = 1").FirstOrDefault();
                empresa = Convert.ToString(emp?["rut"]) ?? "";
                ciudad = Convert.ToString(emp?["ciudad_sii"]) ?? "";
                rutCliente = Db.Scalar<string>(cn, "SELECT rut FROM clientes WHERE id = $c", ("$c", clienteId)) ?? "";
            }
            if (string.IsNullOrWhiteSpace(empresa)) { ErrorFact("Falta el RUT de la empresa en Parámetros → Empresa."); return; }
            if (string.IsNullOrWhiteSpace(ciudad)) { ErrorFact("Indica la Ciudad para emisión SII en Parámetros → Empresa."); return; }
            if (string.IsNullOrWhiteSpace(rutCliente))
            {
                ErrorFact(Obra.Cliente + " no tiene RUT: agrégalo en su ficha para poder facturarle.");
                return;
            }

            var puente = SiiPuente.Actual;
            if (puente.ADistancia) { ErrorFact("La factura se prepara en el computador que tiene el puente SII."); return; }
            var inicio = await puente.AsegurarInicioAsync();
            // Both calls are awaited before either result is checked; availability is reported
            // first.
            var estado = await puente.ComprobarSesionRealAsync();
            if (!inicio.Disponible) { ErrorFact("El puente SII no está disponible. Revísalo en Impuestos → Configuración SII."); return; }
            if (!estado.SesionActiva) { ErrorFact("No hay una sesión SII activa. Iníciala en Impuestos → Configuración SII."); return; }

            // The line is read again at submit time. Only the net amount, rounded to whole units,
            // goes to the SII, while precio is kept for the later total comparison.
            var (desc, detalle, neto, precio) = ObrasService.LineaFacturaEp(_factEp.E.Id);
            // The city is sent trimmed and upper-cased, as a single line with quantity 1 and unit
            // "UN".
            var solicitud = new SolicitudFactura(empresa.Trim(), ciudad.Trim().ToUpperInvariant(),
                rutCliente.Trim(), DateTime.Today, "credito",
                [new LineaFactura("OBRA-EP", desc, detalle, 1, "UN", Math.Round(neto, 0), 0)]);
            var preparada = await puente.LlenarFacturaAsync(solicitud);

            // These four values are set together and describe the one emission being followed.
            _epSiiEmision = preparada.EmisionId;
            _epSiiId = _factEp.E.Id;
            _epSiiTotal = precio;
            EpSiiPendiente = true;
            // The timer is created once and reused, polling every 4 seconds with a remote bridge
            // and every 2 seconds otherwise.
            _epSiiSondeo ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(SiiPuente.EsADistancia ? 4 : 2) };
            // Removing the handler before adding it ensures that repeated prepares never attach it
            // twice.
            _epSiiSondeo.Tick -= SondearEpSii;
            _epSiiSondeo.Tick += SondearEpSii;
            _epSiiSondeo.Start();
            FactAbierto = false;
            AvisoEpSii($"Factura del estado de pago {_factEp.Numero} abierta en el SII (total ${InvComun.N0(precio)}). "
                + "Revísala y presiona Emitir allá: Gescom registra el folio y guarda el PDF solo."
                + (preparada.SucursalNoEncontrada ? " Ojo: revisa la «Dirección» de origen antes de emitir." : ""), false);
        }
        catch (Exception e) { ErrorFact("No se pudo preparar la factura: " + e.Message); }
    }

    private async void SondearEpSii(object sender, EventArgs e)
    {
        // The flag stops a new tick from starting a second check while the previous one is still
        // awaiting the bridge.
        if (_epSiiSondeando || !EpSiiPendiente) return;
        _epSiiSondeando = true;
        try { await ComprobarFacturaSiiEp(); }
        finally { _epSiiSondeando = false; }
    }

    [RelayCommand]
    private async Task ComprobarFacturaSiiEp()
    {
        // Nothing is checked unless an emission is being followed and its id is non-empty.
        if (!EpSiiPendiente || _epSiiEmision.Length == 0) return;
        try
        {
            EmisionFactura em = await SiiPuente.Actual.ConsultarEmisionAsync(_epSiiEmision);
            switch (em.Estado)
            {
                case "esperando":
                    // Still open in the SII, so polling continues.
                    return;
                case "emitida" when !string.IsNullOrWhiteSpace(em.Folio):
                    // Polling stops before registration, so a later tick cannot register the same
                    // folio again.
                    TerminarEpSii();
                    var folio = em.Folio.Trim();
                    // A reported amount of 0 skips the check. Otherwise the rounded difference
                    // must be at most 3: 119003 against 119000 passes, while 119004 is rejected.
                    if (em.Monto > 0 && Math.Abs(Math.Round(em.Monto - _epSiiTotal)) > 3)
                    {
                        AvisoEpSii($"Factura N° {folio} emitida, pero su total (${InvComun.N0(em.Monto)}) difiere del estado de pago "
                            + $"(${InvComun.N0(_epSiiTotal)}). Revisa y regístrala a mano con «Facturar».", true);
                        return;
                    }
                    var (ventaId, err) = ObrasService.FacturarEstadoPago(_epSiiId, folio);
                    if (err is not null)
                    {
                        AvisoEpSii($"Factura N° {folio} emitida en el SII, pero no se pudo registrar: {err} Regístrala a mano con «Facturar».", true);
                        return;
                    }
                    // The ternary below reads a null result from Guardar as a successful
                    // attachment and anything else as the reason it failed.
                    var adjunto = em.Pdf is null ? null : FacturaAdjunta.Guardar(ventaId, "Factura_" + folio + ".pdf", em.Pdf, auditar: true);
                    var pdf = em.Pdf is null
                        ? " El SII aún no entregó el PDF: adjúntalo después desde Consulta Venta."
                        : adjunto is null
                            ? " PDF oficial adjunto." + ImpresionFactura.TextoDescarga(ventaId, folio)
                            : " El PDF no se adjuntó (" + adjunto + ").";
                    RecargarFicha();
                    AvisoEpSii($"FACTURA N° {folio} emitida y registrada (venta N° {ventaId}): queda DEBE en Consulta Venta y Cobranza.{pdf}", false);
                    break;
                case "cerrada":
                    // This case and "vencida" both stop polling, so preparing again starts a fresh
                    // emission.
                    TerminarEpSii();
                    AvisoEpSii("La ventana del SII se cerró sin emitir la factura. Puedes volver a prepararla.", true);
                    break;
                case "vencida":
                    TerminarEpSii();
                    AvisoEpSii("Se agotó la espera. Si la emitiste, regístrala a mano con «Facturar» y su folio.", true);
                    break;
                default:
                    // error, o emitida sin folio leído. error conserva el detalle del puente.
                    if (!string.IsNullOrWhiteSpace(em.Mensaje)) AvisoEpSii("El SII informó: " + em.Mensaje, true);
                    break;
            }
        }
        catch (Exception e) { AvisoEpSii("No se pudo comprobar la factura: " + e.Message, true); }
    }

    [RelayCommand]
    private async Task CancelarFacturaSiiEp()
    {
        if (!EpSiiPendiente) return;
        // Errors from the bridge are ignored, and tracking stops either way.
        try { await SiiPuente.Actual.CancelarEmisionAsync(_epSiiEmision); } catch { /* sólo paramos */ }
        TerminarEpSii();
        AvisoEpSii("Se dejó de seguir la factura. La ventana del SII no se modifica.", false);
    }

    /// <summary>
    /// Stops the timer and clears the emission id. _epSiiId and _epSiiTotal are left as they are
    /// until the next prepare overwrites them.
    /// </summary>
    private void TerminarEpSii()
    {
        _epSiiSondeo?.Stop();
        EpSiiPendiente = false;
        _epSiiEmision = "";
    }

    /// <summary>
    /// Shows a placeholder until a material is chosen, and an empty string when the choice has no
    /// Texto.
    /// </summary>
    public string MaterialEnvioTxt => MaterialEnvio is null ? "(elige el material)" : MaterialEnvio.Texto ?? "";

    /// <summary>Selección desde los resultados resaltados del campo de búsqueda:
    /// queda elegido, se limpia la búsqueda y se cierra el panel.</summary>
    public void ElegirMaterialEnvio(SugerenciaMov s)
    {
        // Clearing the search and suggestions after choosing closes the results panel.
        MaterialEnvio = s;
        BuscarMaterialEnvio = "";
        SugerenciasEnvio.Clear();
    }
}
