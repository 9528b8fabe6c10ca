using System.Collections.ObjectModel;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Tableros: cada tablero es la faceta operativa de una entidad (obra, inconveniente,
/// petición de materiales, estado de pago) y arrastrar una tarjeta entre columnas le
/// cambia la etapa con las mismas reglas que el resto del software.
/// </summary>
public partial class TablerosViewModel : ViewModelBase
{
    /// <summary>
    /// Mover una tarjeta entre columnas = cambiarle la etapa a la entidad.
    /// Pasa por la misma regla de transiciones que el dropdown del detalle: el tablero
    /// no puede llevar una obra a un estado al que el backoffice no la llevaría.
    /// </summary>
    public void Mover(TarjetaTablero t, ColumnaTablero destino)
    {
        // Drops onto the same column, or when nothing is movable, do nothing.
        if (!Movible || Elegido == null || t.Columna == destino.Clave) return;

        string? error; string? avisoOk = null;
        switch (Elegido.Clave)
        {
            case "obras":
                if (!Session.HasPerm("obr_editar") && !Session.HasPerm("terr_editar"))
                { Avisar("Cambiar el estado de una obra pide permiso para editar obras.", esError: true); return; }
                error = ObrasService.CambiarEstado((long)t.Clave, destino.Clave);
                avisoOk = $"«{t.Titulo}» quedó {destino.Nombre.ToLowerInvariant()}.";
                break;
            case "inconvenientes":
                if (!Session.HasPerm("terr_editar"))
                { Avisar("Gestionar inconvenientes pide el permiso «Registrar y corregir (oficina)».", esError: true); return; }
                long inc = (long)t.Clave;
                // Dropping an open issue on «Resuelto» does not move it. It opens the solution
                // dialog, and GuardarSol does the move once a description is given.
                if (destino.Clave == "RESUELTO" && t.Columna is "ABIERTO" or "EN_GESTION")
                {
                    // Ofrecer la pregunta por adelantado es más rápido que soltar, fallar y releer.
                    _incPendiente = inc;
                    SolTexto = ""; SolError = ""; SolTitulo = t.Titulo;
                    SolAbierta = true;
                    return;
                }
                // Tablero propio: la etapa es un dato del inconveniente (gestion), no la
                // etapa de la obra.
                error = MoverInconveniente(inc, t.Columna, destino.Clave);
                avisoOk = $"Inconveniente en «{destino.Nombre}».";
                break;
            case "materiales":
            {
                long req = (long)t.Clave;
                // Only the two approval steps can be dragged. Any other pair of columns gets a
                // message pointing to the materials form.
                switch (t.Columna, destino.Clave)
                {
                    case ("EN_OPERACIONES", "EN_GERENCIA"):
                        // El gerente operativo da el visto bueno: pasa al gerente general.
                        (error, avisoOk) = (TerrenoService.AprobarRequisicionOperaciones(req), "Aprobada por el gerente operativo: pasó al gerente general.");
                        break;
                    case ("EN_GERENCIA", "APROBADA"):
                        // El gerente general: o genera la orden de compra o pasa a bodega.
                        (error, avisoOk) = AprobarGerencia(req);
                        break;
                    default:
                        // La impresión, la orden de compra y la entrega de materiales se
                        // hacen en la ficha (ahí están los datos que piden esos pasos).
                        (error, avisoOk) = ("Ese paso se hace en Petición de materiales (ahí se revisa el stock, se compra o se entrega).", null);
                        break;
                }
                break;
            }
            case "ep":
                // Marcar un Estado de pago «Pagado» desde la columna es un pago real:
                // antes se pregunta la forma, el comprobante y la fecha.
                long ep = (long)t.Clave;
                // Only EMITIDO to PAGADO opens the payment dialog. The real payment is recorded in
                // GuardarPago.
                if (destino.Clave == "PAGADO" && t.Columna == "EMITIDO")
                {
                    _epPendiente = ep;
                    PagoTitulo = t.Titulo;
                    PagoTotal  = t.Derecha;
                    PagoForma  = PagoFormas.FirstOrDefault();
                    PagoComprobante = "";
                    PagoFecha  = DateTime.Today;
                    PagoError  = "";
                    PagoAbierto = true;
                    return;
                }
                (error, avisoOk) = (t.Columna, destino.Clave) switch
                {
                    ("FACTURADO", "PAGADO") => ("Está facturado: su pago se registra en Cobranza o Consulta Venta (así cuadra la caja).", null),
                    ("PAGADO", "EMITIDO") => (ObrasService.CambiarEstadoEp(ep, "EMITIDO", "Vuelto a emitido desde el tablero"), "Volvió a emitido (sin pago)."),
                    (_, "FACTURADO") => ("La factura se emite desde la obra (Obras → Estados de pago → Facturar).", null),
                    _ => ("Ese cambio no se puede hacer desde el tablero.", null),
                };
                break;
            default:
                return;
        }

        // The board reloads only on success. After an error the card stays where it was drawn.
        if (error != null) Avisar(error, esError: true);
        else { Cargar(); Avisar(avisoOk ?? "Listo."); }
    }

    /// <summary>El gerente general aprueba: puede quedar una orden de compra y avisos pendientes.</summary>
    private static (string? Error, string? Aviso) AprobarGerencia(long id)
    {
        (var oc, var pendientes, var e) = TerrenoService.AprobarRequisicionGerencia(id);
        if (e != null) return (e, null);
        // For example, the message reads "Aprobada: orden de compra 12. X." when there is an order
        // and pending notes, and "Aprobada." when there is neither.
        return (null, "Aprobada" + (oc.Length > 0 ? ": orden de compra " + oc : "")
            + (pendientes.Count > 0 ? ". " + string.Join(" ", pendientes) : "."));
    }

    /// <summary>
    /// Etapa de un inconveniente en su tablero: la etapa es el campo «gestion» y el
    /// cierre pasa por las reglas de TerrenoService.
    /// </summary>
    private static string? MoverInconveniente(long id, string desde, string hasta)
    {
        using var cn = Db.Open();
        void Gestion(string g) => Db.Execute(cn,
            "UPDATE terr_inconvenientes SET gestion = $g, updated_at = datetime('now','localtime') WHERE id = $i",
            ("$g", g), ("$i", id));

        switch (hasta)
        {
            case "ABIERTO":
            case "EN_GESTION":
                if (desde is "RESUELTO" or "VISADO")
                {
                    var r = TerrenoService.ReabrirInconveniente(id);
                    if (r != null) return r;
                }
                // «Abierto» is stored as an empty gestion. Leaving a closed stage first goes
                // through ReabrirInconveniente, and its error stops the change.
                Gestion(hasta == "EN_GESTION" ? "EN_GESTION" : "");
                return null;
            case "RESUELTO":
                // Moving to «Resuelto» from «Visado» just clears gestion. Resolving from open
                // never reaches here, because Mover sends that case to the dialog.
                Gestion("");
                return null;
            case "VISADO":
                if (desde is "ABIERTO" or "EN_GESTION")
                    return "Primero se resuelve (arrástralo a «Resuelto» y cuenta cómo): después se visa.";
                Gestion("VISADO");
                return null;
        }
        // An unknown target column changes nothing and counts as success, so Mover reloads and
        // shows the success message.
        return null;
    }

    // ---- «Resuelto» sin descripción: pregunta primero ----

    [RelayCommand] private void CerrarSol() => SolAbierta = false;

    [RelayCommand]
    private void GuardarSol()
    {
        var err = TerrenoService.ResolverInconveniente(_incPendiente, SolTexto);
        if (err != null) { SolError = err; return; }
        // Resolver deja la etapa en Resuelto: así no aparece dos veces en el tablero.
        using var cn = Db.Open();
        // This runs only after ResolverInconveniente succeeded. Clearing gestion keeps the card in
        // a single column.
        Db.Execute(cn, "UPDATE terr_inconvenientes SET gestion = '' WHERE id = $i", ("$i", _incPendiente));
        SolAbierta = false; Cargar();
        Avisar("Inconveniente resuelto.");
    }

    // ---- Estado de pago pagado desde el tablero: forma y comprobante ----
    /// <summary>El medio se escoge de las mismas formas que tiene el resto del software.</summary>
    public List<string> PagoFormas => _formas ??= new[] { "(Sin indicar)" }.Concat(SafeFormas()).ToList();
    /// <summary>
    /// If loading the payment forms fails, the list holds only «(Sin indicar)».
    /// </summary>
    private static List<string> SafeFormas() { try { return ObrasService.FormasPago(); } catch { return new(); } }
    [RelayCommand] private void CerrarPago() => PagoAbierto = false;

    [RelayCommand]
    private void GuardarPago()
    {
        // Only the date part counts, so a payment dated today at any hour passes the future check.
        DateTime fecha = (PagoFecha ?? DateTime.Today).Date;
        if (fecha > DateTime.Today) { PagoError = "La fecha del pago no puede ser futura."; return; }
        // The placeholder option, or no choice at all, is sent as an empty form.
        string forma = PagoForma == null || PagoForma == "(Sin indicar)" ? "" : PagoForma;
        var err = ObrasService.MarcarPagado(_epPendiente, fecha, "", forma);
        if (err != null) { PagoError = err; return; }
        // El comprobante es el número del depósito o transferencia: si se escribió,
        // queda en el mismo Estado de pago.
        string comprobante = (PagoComprobante ?? "").Trim();
        // The voucher is written in a separate step after MarcarPagado succeeded. If this update
        // throws, the payment is already recorded without its voucher.
        if (comprobante.Length > 0)
        {
            using var cn = Db.Open();
            Db.Execute(cn, "UPDATE obra_estados_pago SET comprobante_pago = $c, "
                + "updated_at = datetime('now','localtime') WHERE id = $i",
                ("$c", comprobante), ("$i", _epPendiente));
        }
        PagoAbierto = false; Cargar();
        Avisar("Estado de pago pagado" + (forma.Length > 0 ? " con " + forma : "")
            + (comprobante.Length > 0 ? " (comprobante " + comprobante + ")" : "") + ".");
    }

    public VisorFotosViewModel Visor { get; }

    private void AbrirFotosRevision(TerrenoService.RevisionTaller r)
    {
        try
        {
            List<(string Clave, FotoGuardada F)> guardadas;
            using (var cn = Db.Open())
                guardadas = FotosMarcadas.LeerTodas(cn, "terr_maestranza_revisiones", r.Id);
            // Without saved photos the viewer does not open.
            if (guardadas.Count == 0)
            { Avisar("Esa revisión no tiene fotos.", esError: true); return; }
            string titulo = "Revisión: " + TerrenoService.NombreEtapaTaller(r.Etapa)
                + " · " + (r.Aprobada ? "aprobada" : "con observaciones");
            string sub = $"OM N° {r.Numero} · {r.Momento:dd-MM-yyyy HH:mm} · revisó {r.Revisor}";
            var fotos = guardadas.Select((f, i) => new FotoParaMarcar(
                $"Foto {i + 1}", i == 0 && r.Observacion.Length > 0 ? r.Observacion : "",
                f.F.Original, f.F.Marcas, f.F.Observacion, f.Clave));
            // Users without terr_editar get a view-only viewer, so no marks can be saved.
            if (!Session.HasPerm("terr_editar")) // aprobar es del supervisor: la operaria mira
            { Visor.AbrirParaVer(titulo, sub, fotos); return; }
            Visor.AbrirParaMarcar(titulo, sub, fotos, 0, cambiadas =>
            {
                using var cn = Db.Open();
                // Only photos that were changed and that have a storage key are written back.
                foreach (var f in cambiadas.Where(v => v.Cambiada && v.Clave is string))
                    FotosMarcadas.Guardar(cn, "terr_maestranza_revisiones", r.Id, (string)f.Clave!, f.ParaGuardar());
                return null; // sin texto de aviso
            });
        }
        catch (Exception ex) { Avisar("No se pudieron abrir las fotos: " + ex.Message, esError: true); }
    }

    /// <summary>Tocar una tarjeta abre su detalle, si lo tiene.</summary>
    public void Tocar(TarjetaTablero t)
    {
        if (t.HacerDetalle == null) return;
        try
        {
            // If building the detail throws, the panel stays closed and an error is shown.
            DetalleActual = t.HacerDetalle();
            DetalleAbierto = true;
        }
        catch (Exception ex) { Avisar("No se pudo abrir el detalle: " + ex.Message, esError: true); }
    }

    [RelayCommand]
    private void CerrarDetalle() => DetalleAbierto = false;

    // ---- Enlaces: saltar a la pestaña o la obra desde una tarjeta ----

    [RelayCommand]
    private void IrDesdeDetalle()
    {
        var d = DetalleActual;
        // The detail closes even when there is nowhere to go. AntesDeIr runs before the jump.
        DetalleAbierto = false;
        if (d is { Destino: { Length: > 0 } } && _navegar != null)
        {
            d.AntesDeIr?.Invoke();
            _navegar(d.Destino!);
        }
    }

    /// <summary>
    /// Cierra la ventana de arriba de lo que está abierto: visor → pago → solución →
    /// detalle → movida → barra de KPI → eventos. false = no quedaba nada abierto.
    /// </summary>
    public bool CerrarLoDeArriba()
    {
        // Checks go from the topmost overlay down, so each call closes exactly one window. Keep
        // this order in step with how the overlays stack.
        if (Visor.Abierto) { Visor.CerrarCommand.Execute(null); return true; }
        if (PagoAbierto) { PagoAbierto = false; return true; }
        if (SolAbierta) { SolAbierta = false; return true; }
        if (DetalleAbierto) { DetalleAbierto = false; return true; }
        // This goes through the cancel command, not a plain flag, so a pending confirmed move is
        // dropped properly.
        if (MovidaAbierta) { MovidaCancelaCommand.Execute(null); return true; }
        if (KpiAbierto) { KpiAbierto = false; return true; }
        if (EvAbierto) { EvAbierto = false; return true; }
        return false;
    }

    // ---- Colores por columna (gusto personal, por usuario) ----

    private string ClaveUsuario => Session.Usuario + "#tableros";

    private void LeerColores()
    {
        // A missing stored value, or JSON that does not parse, throws here and leaves an empty
        // map, meaning default colors everywhere.
        try { _colores = JsonSerializer.Deserialize<Dictionary<string, string>>(TableroInicio.Leer(ClaveUsuario) ?? "") ?? new(); }
        catch { _colores = new(); }
    }

    /// <summary>Color guardado para una columna de un tablero (null = el de siempre).</summary>
    private ColorWidget? ColorGuardado(string tablero, string columna)
        => _colores!.TryGetValue(tablero + "/" + columna, out var c) ? ColorWidget.Buscar(c) : null;

    /// <summary>Guarda el color de una columna del tablero elegido; una clave que no es un color no se guarda.</summary>
    public void ColorDeColumna(ColumnaTablero c, string clave)
    {
        // Keys that ColorWidget.Buscar does not know are ignored, so the saved map only ever holds
        // known colors.
        if (Elegido == null || ColorWidget.Buscar(clave) == null) return;
        _colores![Elegido.Clave + "/" + c.Clave] = clave;
        // A failed save is ignored. The color still applies for this session but is lost on the
        // next load.
        try { TableroInicio.Guardar(ClaveUsuario, JsonSerializer.Serialize(_colores)); } catch { }
        Cargar();
    }

    // ---- Semana agrupada: filas por cuadrilla, obra o responsable ----

    private static readonly ISolidColorBrush[] ColoresFila =
    {
        Brushes.SteelBlue, Brushes.SeaGreen, Brushes.DarkOrange,
        Brushes.MediumPurple, Brushes.IndianRed, Brushes.Teal,
    };

    public IReadOnlyList<ComboItemTexto> Agrupaciones => _agrupaciones;

    /// <summary>Clave de la agrupación elegida ("" = semana sin filas).</summary>
    public string Agrupar => Agrupacion?.Valor ?? "";

    public bool EsSemanaPlana => EsSemana && Agrupar.Length == 0;
    public bool EsSemanaAgrupada => EsSemana && Agrupar.Length > 0;

    public string TituloGrupo => Agrupar switch
    {
        "cuadrilla" => "Cuadrilla",
        "obra" => "Obra",
        _ => "Responsable",
    };

    public ObservableCollection<FilaSemana> FilasSemana { get; } = new();

    public void AgruparPor(string clave)
        => Agrupacion = Agrupaciones.FirstOrDefault(a => a.Valor == clave) ?? Agrupaciones[0];

    private void ArmarSemanaAgrupada(Dictionary<DateTime, List<TarjetaTablero>> porDia)
    {
        FilasSemana.Clear();
        var fechas = Dias.Select(d => d.Fecha.Date).ToList();
        ArmarLeyenda(fechas.SelectMany(d => porDia.TryGetValue(d, out var l) ? l : Enumerable.Empty<TarjetaTablero>()));

        // Solo las tarjetas que se pueden mover entran en las filas.
        var items = new List<(DateTime Dia, TarjetaTablero Tarjeta)>();
        foreach (var d in fechas)
            if (porDia.TryGetValue(d, out var delDia))
                items.AddRange(delDia.Where(t => t.Arrastrable).Select(t => (d, t)));

        var filas = new List<(FilaSemana Fila, Func<TarjetaTablero, bool> Es)>();
        int n = 0;
        // Colors cycle through six brushes: with seven rows, the seventh gets SteelBlue again. The
        // "Sin …" rows use gray and do not use up a turn.
        ISolidColorBrush SiguienteColor() => ColoresFila[n++ % ColoresFila.Length];
        try
        {
            if (Agrupar == "cuadrilla")
            {
                using var cn = Db.Open();
                // Inactive crews still get a row while they have cards this week, so no card is
                // left without a row.
                var usadas = items.Where(x => x.Tarjeta.CuadrillaId > 0).Select(x => x.Tarjeta.CuadrillaId!.Value).ToHashSet();
                foreach (var c in TerrenoService.Cuadrillas(cn, false).Where(c => c.Activa || usadas.Contains(c.Id)))
                {
                    long id = c.Id;
                    filas.Add((new FilaSemana { Id = id, Nombre = c.Nombre, Detalle = c.Integrantes, Color = SiguienteColor() },
                        t => t.CuadrillaId == id));
                }
                // `!(x > 0)` is true for null and for values of zero or less. Those cards go to
                // the gray row.
                if (items.Any(x => !(x.Tarjeta.CuadrillaId > 0)))
                    filas.Add((new FilaSemana { Id = 0, Nombre = "Sin cuadrilla", Detalle = "Tareas y tareas del personal", Color = Brushes.Gray },
                        t => !(t.CuadrillaId > 0)));
            }
            else if (Agrupar == "obra")
            {
                // Only works that have a movable card this week get a row, in the order of
                // CalObras.
                foreach (var o in CalObras.Where(o => o.Id > 0 && items.Any(x => x.Tarjeta.ObraId == o.Id)))
                {
                    long id = o.Id;
                    filas.Add((new FilaSemana { Id = id, Nombre = o.Nombre, Color = SiguienteColor() },
                        t => t.ObraId == id));
                }
                if (items.Any(x => !(x.Tarjeta.ObraId > 0)))
                    filas.Add((new FilaSemana { Id = 0, Nombre = "Sin obra", Color = Brushes.Gray },
                        t => !(t.ObraId > 0)));
            }
            else
            {
                // Names are grouped ignoring case, and the first spelling seen is the one shown.
                // Rows are sorted with the default string order.
                foreach (var quien in items.Select(x => x.Tarjeta.Responsable).Where(r => r.Length > 0)
                    .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(r => r))
                {
                    filas.Add((new FilaSemana { Nombre = quien, Color = SiguienteColor() },
                        t => string.Equals(t.Responsable, quien, StringComparison.CurrentCultureIgnoreCase)));
                }
                if (items.Any(x => x.Tarjeta.Responsable.Length == 0))
                    filas.Add((new FilaSemana { Nombre = "Sin responsable", Color = Brushes.Gray },
                        t => t.Responsable.Length == 0));
            }
        }
        catch { }

        foreach (var (fila, es) in filas)
        {
            // Every row gets one cell per shown day, even when it is empty, so cells line up with
            // the day columns.
            foreach (var d in fechas)
                fila.Celdas.Add(new CeldaSemana
                {
                    Fila = fila,
                    Fecha = d,
                    Items = items.Where(x => x.Dia == d && es(x.Tarjeta)).Select(x => x.Tarjeta).ToList(),
                });
            FilasSemana.Add(fila);
        }
    }

    /// <summary>
    /// Soltar una actividad del plan en otra celda: cambia el día, la cuadrilla o ambos.
    /// Cambiar el día de una actividad no privada se confirma antes.
    /// </summary>
    public void MoverACelda(TarjetaTablero t, CeldaSemana celda)
    {
        if (t.RecordatorioId is not long id) return;
        if (!PuedeEditarPlan) { Avisar("No tienes permiso para cambiar el programa.", esError: true); return; }

        bool cambiaDia = t.Fecha?.Date != celda.Fecha.Date;
        // The first drop of a non-private activity on another day only asks for confirmation. The
        // callback calls this method again, and while `_confirmandoMovida` is set that second call
        // gets past this check.
        if (cambiaDia && !_confirmandoMovida && !t.Privada)
        {
            PreguntarMovida(t, celda.Fecha, () => MoverACelda(t, celda));
            return;
        }
        // This flag is read after the confirmation, so on the re-entered call it holds what the
        // user chose in that dialog.
        bool correccion = _movidaEsCorreccion;
        // Only "PROGRAMA" cards dropped in a real cuadrilla row change crew. The "Sin cuadrilla"
        // row has Id 0, so dropping there never takes a crew away.
        bool cambiaCuadrilla = Agrupar == "cuadrilla" && t.Tipo == "PROGRAMA" && celda.Fila.Id > 0
            && t.CuadrillaId != celda.Fila.Id;
        if (!cambiaDia && !cambiaCuadrilla)
        {
            if (Agrupar == "cuadrilla" && t.Tipo != "PROGRAMA" && celda.Fila.Id > 0)
                Avisar("Solo las actividades de cuadrilla cambian de cuadrilla.", esError: true);
            return;
        }

        // The crew is changed before the day. If MoverEnPlan then fails, the new crew stays, and
        // the calendar is rebuilt so it shows that half-done state.
        if (cambiaCuadrilla)
        {
            var err = TerrenoService.CambiarCuadrillaPlan(id, celda.Fila.Id);
            if (err != null) { Avisar(err, esError: true); return; }
        }
        if (cambiaDia)
        {
            var err = TerrenoService.MoverEnPlan(id, celda.Fecha, correccion);
            if (err != null) { Avisar(err, esError: true); ArmarCalendario(); return; }
        }
        ArmarCalendario();
        _recordatorios?.Cargar();
        Avisar(cambiaCuadrilla && cambiaDia ? $"«{t.Titulo}» pasó a {celda.Fila.Nombre}, para el {celda.Fecha:dd-MM-yyyy}."
            : cambiaCuadrilla ? $"«{t.Titulo}» pasó a {celda.Fila.Nombre}."
            : $"«{t.Titulo}» quedó para el {celda.Fecha:dd-MM-yyyy}.");
    }
}
