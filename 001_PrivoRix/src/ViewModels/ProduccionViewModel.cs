/*
 * Handles production entry on three tabs: a cart of products to produce at once or to leave as a
 * pending order, the habitual orders saved for the local store or a client, and a day plan that
 * totals those habitual orders; a fourth area is handed to PedidosDia. Search text runs
 * SugerirElaborados against the database, and picking a suggestion adds a cart line whose cost and
 * net price are read once; any change to a line reruns RecalcularInsumos. Guardar and
 * ProducirAhora only validate and open a confirmation dialog; ConfirmarGuardar calls
 * ProduccionService, empties the cart and offers to print the saved order. Each tab reports
 * through its own text-and-error-flag pair, set by Aviso, AvisoPrograma or AvisoNecesidad.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Ingresar producción: se anota la cantidad elaborada de los productos y se crea una
/// orden PENDIENTE que, al terminar, descuenta los insumos de la receta y genera el
/// ingreso del producto terminado. También guarda los pedidos habituales y arma el plan del día.
/// </summary>
public partial class ProduccionViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// Navigation callback, possibly null; it is called with "Órdenes" by VerOrdenes and by
    /// ConfirmarGenerar, and a null callback makes both a no-op.
    /// </summary>
    private readonly Action<string>? _irA;

    /// <summary>
    /// Tab number checked by OnPestaniaChanged and Refrescar; Pestania values 1 and 2 are compared
    /// as literals elsewhere.
    /// </summary>
    public const int PestaniaPedidosDia = 3;

    public ProduccionViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // ClientesOrden below skips this list's first entry, so whatever InvComun.Tabla places
        // first is never offered as an order destination.
        Clientes = InvComun.Tabla("SELECT id, razon_social AS nombre FROM clientes " +
                                  "WHERE estado = 'Activo' ORDER BY razon_social", "(Seleccione)");
        // "Local (stock propio)" primero, después los clientes
        ClientesOrden = new List<ComboItem> { new(-1, "Local (stock propio)") };
        ClientesOrden.AddRange(Clientes.Skip(1));
        // The local store is the item with Id -1, so a fresh order defaults to own stock;
        // ParaQuien and the print commands show a client name only for Id > 0.
        ClienteSel = ClientesOrden[0];
        // Id 0 marks "nobody chosen yet"; CargarPrograma, ElegirProgSugerencia and GuardarPrograma
        // all stop on it, while -1 still means the local store.
        ClientesPrograma = new List<ComboItem> { new(0, "(Elige para quién)") }; // solo "para quién es el pedido"
        ClientesPrograma.AddRange(ClientesOrden);
        ProgClienteSel = ClientesPrograma[0];
        // Fills the habitual-orders summary at construction, so building the view model already
        // opens a database connection.
        CargarClientesConPrograma();
        // PedidosDia receives the same ClientesOrden list instance, Local entry included.
        PedidosDia = new PedidosDiaViewModel(irA, ClientesOrden);
    }

    public string SucursalActual => Services.Session.SucursalNombre;

    public List<ComboItem> Clientes { get; }                // clientes activos
    public List<ComboItem> ClientesOrden { get; }           // Local + clientes (orden suelta)
    public List<ComboItem> ClientesPrograma { get; }        // solo "para quién es el pedido"

    // ---- PEDIDOS DEL DÍA ---------------------------------------------------
    public PedidosDiaViewModel PedidosDia { get; }

    // cabecera de la orden
    [ObservableProperty] private int _pestania;                 // 1 = habituales · 2 = plan del día · 3 = pedidos del día
    /// <summary>
    /// The generated setter calls this only when the value actually changes, so clicking the tab
    /// that is already open does not recompute the plan or reconsolidate.
    /// </summary>
    partial void OnPestaniaChanged(int value)
    {
        if (value == 2)
            CalcularNecesidad();                       // al entrar al plan, calcula solo
        if (value == PestaniaPedidosDia)
            PedidosDia.AlEntrar();                     // al entrar a Pedidos del día, consolida
    }
    /// <summary>
    /// Only the Pedidos del día tab reacts to an external refresh; the cart, habitual orders and
    /// plan keep their current contents.
    /// </summary>
    public void Refrescar()
    {
        if (Pestania == PestaniaPedidosDia) PedidosDia.Refrescar();
    }
    /// <summary>
    /// Nullable because a date picker can be cleared; every use falls back to today when it is
    /// null.
    /// </summary>
    [ObservableProperty] private DateTime? _fecha = DateTime.Today;

    // producto a crear: varios a la vez, carrito
    public ObservableCollection<LineaProdRow> Lineas { get; } = new();
    public ObservableCollection<InsumoCalcRow> Insumos { get; } = new();
    public ObservableCollection<SugerenciaMov> Sugerencias { get; } = new(); // desplegable de búsqueda
    [ObservableProperty] private ComboItem? _clienteSel;     // para quién es la orden
    [ObservableProperty] private string _horaEntrega = "";   // HH:mm
    [ObservableProperty] private string _observaciones = "";
    [ObservableProperty] private string _buscarProducto = "";
    /// <summary>
    /// -1 means no highlighted suggestion; ElegirConEnter then takes the first one.
    /// </summary>
    [ObservableProperty] private int _sugerenciaIndice = -1;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _confirmAbierto;
    [ObservableProperty] private string _mensajeInsumos = "Agrega productos para ver los insumos necesarios.";
    [ObservableProperty] private string _totalLineas = "";
    [ObservableProperty] private string _resumenEconomia = "";
    [ObservableProperty] private int _pedirFocoBuscador;            // sube al terminar un producto: la TextBox vuelve sola a la búsqueda
    [ObservableProperty] private bool _confirmProducir;             // mismo cuadro, dos acciones
    /// <summary>
    /// Survives Limpiar and is only replaced by the next successful save, so Imprimir and
    /// ImprimirIngredientes can still print it with an empty cart.
    /// </summary>
    private long _ultimaOrdenId;                                    // para imprimir o descargar lo recién guardado
    [ObservableProperty] private bool _imprimirAbierto;
    [ObservableProperty] private string _imprimirTexto = "";
    /// <summary>
    /// The order the print dialog acts on; OfrecerImpresion sets it after a save and
    /// ImprimirIngredientes copies _ultimaOrdenId into it.
    /// </summary>
    private long _ordenParaImprimir;                                // la orden recién guardada

    /// <summary>
    /// Three derived texts for the one confirmation dialog; OnConfirmProducirChanged raises their
    /// notifications because they have no setters of their own.
    /// </summary>
    public string ConfirmTitulo => ConfirmProducir ? "Producir ahora" : "Crear orden de producción";
    public string ConfirmTexto => ConfirmProducir
        ? "Se registra lo producido de inmediato: entra al stock lo elaborado y se descuentan los insumos de la receta (aunque el stock quede negativo). La orden queda TERMINADA y se puede anular desde Órdenes."
        : "Se creará la orden PENDIENTE con los productos de la tabla. El stock se mueve recién al TERMINAR la orden.";
    public string ConfirmBoton => ConfirmProducir ? "Producir" : "Crear orden";
    partial void OnConfirmProducirChanged(bool value)
    {
        OnPropertyChanged(nameof(ConfirmTitulo));
        OnPropertyChanged(nameof(ConfirmTexto));
        OnPropertyChanged(nameof(ConfirmBoton));
    }

    /// <summary>
    /// Productos activos que coinciden por id, código o nombre; primero los que
    /// tienen receta activa y luego el código exacto.
    /// </summary>
    internal static List<SugerenciaMov> SugerirElaborados(string texto)
    {
        // Returns at most 10 active products whose id, code or name contains the trimmed text;
        // blank or whitespace-only input returns an empty list without touching the database.
        var res = new List<SugerenciaMov>();
        var t = texto.Trim();
        if (t.Length == 0) return res;
        using var conn = Db.Open();
        // Ordering: products with an active, not deleted recipe first, then an exact code match,
        // then by name. Example: typing "12" can match id 112, code "A12" and a name containing
        // "12", with a product of code "12" ranking first among those with the same recipe status.
        foreach (var r in Db.Query(conn, @"
            SELECT p.id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad,
                   EXISTS (SELECT 1 FROM produccion_recetas r WHERE r.producto_id = p.id AND r.activo = 1 AND IFNULL(r.borrado,0) = 0) AS con_receta
              FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE p.activo = 1
               AND (CAST(p.id AS TEXT) LIKE '%' || $t || '%' OR p.codigo LIKE '%' || $t || '%' OR p.nombre LIKE '%' || $t || '%')
             ORDER BY con_receta DESC, (p.codigo = $t) DESC, p.nombre LIMIT 10",
            ("$t", t)))
        {
            // Null code, name or unit become empty strings, so the rows never carry nulls.
            res.Add(new SugerenciaMov { Id = Convert.ToInt64(r["id"]), Codigo = Convert.ToString(r["codigo"]) ?? "",
                Nombre = Convert.ToString(r["nombre"]) ?? "", Unidad = Convert.ToString(r["unidad"]) ?? "" });
        }
        return res;
    }

    public void MoverSugerencia(int paso)
    {
        if (Sugerencias.Count == 0) return;
        // Keeps the highlight inside the list. Example: with 4 suggestions and index -1, moving
        // down gives 0; moving down from 3 stays at 3; moving up from 0 stays at 0.
        SugerenciaIndice = Math.Clamp(SugerenciaIndice + paso, 0, Sugerencias.Count - 1);
    }

    public void ElegirConEnter()
    {
        if (Sugerencias.Count == 0) return;
        // With no highlight the first suggestion is taken, so Enter right after typing adds the
        // best match.
        ElegirSugerencia(Sugerencias[SugerenciaIndice >= 0 ? SugerenciaIndice : 0]);
    }

    public void CerrarSugerencias()
    {
        Sugerencias.Clear();
        SugerenciaIndice = -1;
    }

    partial void OnBuscarProductoChanged(string value)
    {
        Sugerencias.Clear();                          // no mostrar el resultado anterior hasta recalcular
        SugerenciaIndice = -1;
        // Runs a database query on every change of the search text, including the reset to ""
        // after picking, which returns immediately because the text is blank.
        foreach (var s in SugerirElaborados(value)) Sugerencias.Add(s);
    }

    public void ElegirSugerencia(SugerenciaMov s)
    {
        // A product already in the cart is not added again and its quantity is not increased; the
        // search is still cleared and focus returned.
        if (Lineas.All(l => l.ProductoId != s.Id))
        {
            long? recetaId; EconomiaReceta econ;
            using (var conn = Db.Open())
            {
                // With no active recipe the unit cost passed to Economia is 0, and the line is
                // marked TieneReceta = false.
                recetaId = ProduccionService.RecetaActiva(conn, s.Id);
                econ = ProduccionService.Economia(conn, s.Id,
                    recetaId is null ? 0 : ProduccionService.CostoUnidad(conn, recetaId.Value));
            }
            // Cost and net price are read once here; later recipe or price changes do not reach a
            // line already in the cart.
            var linea = new LineaProdRow { ProductoId = s.Id, Codigo = s.Codigo, Nombre = s.Nombre,
                Unidad = s.Unidad, TieneReceta = recetaId is not null, CostoUnit = econ.Costo,
                PrecioNeto = econ.PrecioNeto };
            // Any property change on the line, not only Cantidad, reruns the full recalculation,
            // which reopens the database each time.
            linea.PropertyChanged += (_, _) => RecalcularInsumos();     // la cantidad mueve los insumos
            Lineas.Add(linea);
            RecalcularInsumos();
        }
        BuscarProducto = "";
        CerrarSugerencias();
        PedirFocoBuscador++;                          // el buscador vuelve SOLO, listo para el siguiente
    }

    /// <summary>
    /// Recalculates and returns focus so the buttons and totals match the remaining lines.
    /// </summary>
    public void QuitarLinea(LineaProdRow fila)
    {
        Lineas.Remove(fila);
        RecalcularInsumos();
        PedirFocoBuscador++;
    }

    /// <summary>Junta la receta de todas las líneas y resta el stock disponible.</summary>
    private void RecalcularInsumos()
    {
        // Totals come from each line's Costo and Venta; the margin percentage is shown only when
        // net sales are positive, avoiding a division by zero. Example: costo 600 and venta 1000
        // give "Margen $400 (40%)".
        Insumos.Clear();
        TotalLineas = Lineas.Count == 0 ? "" : $"Productos: {Lineas.Count}";
        double costo = Lineas.Sum(l => l.Costo);
        double venta = Lineas.Sum(l => l.Venta);
        ResumenEconomia = Lineas.Count == 0 ? "" : $"Costo ${InvComun.N0(costo)} · Venta neta ${InvComun.N0(venta)} · Margen ${InvComun.N0(venta - costo)}" +
                                                   (venta > 0 ? $" ({(venta - costo) / venta * 100:0.#}%)" : "");
        // An empty cart resets the message and skips the database query.
        if (Lineas.Count == 0) { MensajeInsumos = "Agrega productos para ver los insumos necesarios."; return; }

        using var conn = Db.Open();
        var items = Lineas.Select(l => (l.ProductoId, l.Cantidad)).ToList();
        // Inputs for all lines are combined by the service for the current branch; its extra out
        // value is not used here.
        var insumos = ProduccionService.InsumosPara(conn, items, Services.Session.SucursalId, out _);
        foreach (var i in insumos)
        {
            Insumos.Add(new InsumoCalcRow { Codigo = i.Codigo, Nombre = i.Nombre, Unidad = i.Unidad,
                Necesario = i.Necesario, Stock = i.Stock, Faltante = i.Faltante, ControlaStock = i.ControlaStock });
        }

        // Productos sin receta: se avisa, no se bloquea
        var sinReceta = Lineas.Where(l => !l.TieneReceta).Select(l => l.Nombre).ToList();
        // No inputs at all means no recipe contributed; otherwise only the names of recipe-less
        // lines are listed, and the message is empty when every line has a recipe.
        MensajeInsumos = Insumos.Count == 0
            ? "Ninguno de los productos tiene receta activa: la orden se creará igual, pero al terminarla no se descontarán insumos."
            : sinReceta.Count > 0
                ? "Sin receta (no descuentan insumos): " + string.Join(", ", sinReceta) : "";
    }

    /// <summary>
    /// Both buttons share one validation path and one dialog; only the producir flag differs.
    /// </summary>
    [RelayCommand] private void Guardar() => PedirConfirmacion(producir: false);

    [RelayCommand] private void ProducirAhora() => PedirConfirmacion(producir: true);

    // Se confirma en un cuadro aparte.
    private void PedirConfirmacion(bool producir)
    {
        // Checks run in this order and stop at the first failure, so one message is shown at a
        // time.
        if (ClienteSel is null) { Aviso("Elige para quién es la producción.", true); return; }
        if (Lineas.Count == 0) { Aviso("Agrega al menos un producto a la orden.", true); return; }
        if (Lineas.Any(l => l.Cantidad <= 0)) { Aviso("Todas las líneas deben tener cantidad mayor a 0.", true); return; }
        // A null result from NormalizarHora rejects the delivery time, and ErrorHora supplies the
        // text explaining why.
        if (ProduccionService.NormalizarHora(HoraEntrega) is null) { Aviso(ProduccionService.ErrorHora(HoraEntrega), true); return; }
        // Set before opening so the dialog title, text and button already match the chosen action.
        ConfirmProducir = producir;
        ConfirmAbierto = true;
    }

    /// <summary>Para quién es la orden, para el mensaje de confirmación.</summary>
    private string ParaQuien
    {
        get
        {
            // Any non-positive Id, including the local -1, is labelled as own stock; the
            // normalized hour is appended only when it is non-empty.
            string c = ClienteSel is { Id: > 0 } ? ClienteSel.Nombre : "Local (stock propio)";
            string? h = ProduccionService.NormalizarHora(HoraEntrega);
            return c + (string.IsNullOrEmpty(h) ? "" : " " + h);
        }
    }

    [RelayCommand] private void CancelarGuardar() => ConfirmAbierto = false;

    [RelayCommand] private void ConfirmarGuardar()
    {
        ConfirmAbierto = false;
        // The cart is read at confirmation time, after the dialog closes.
        var items = Lineas.Select(l => (l.ProductoId, l.Cantidad)).ToList();
        if (ConfirmProducir)
        {
            // ClienteSel was non-null when the dialog opened; its Id, -1 for the local store, goes
            // straight to the service.
            var (ordenId, ordNum, error, avisos) = ProduccionService.ProducirAhora(ClienteSel!.Id, Fecha ?? DateTime.Today,
                items, Observaciones, HoraEntrega);
            // Failure is treated as fatal only when no order was created; an error together with a
            // non-zero id still clears the cart, shows the error in red and offers printing.
            if (error is not null && ordenId == 0)
            {
                Aviso("No se pudo producir: " + error, true);
                return;
            }
            _ultimaOrdenId = ordenId;
            Lineas.Clear();
            RecalcularInsumos();
            Observaciones = "";
            // The success text names the order number and destination, followed by one line per
            // service warning; when the service returned an error, that error replaces the whole
            // text.
            Aviso(error ?? $"Producción N° {ordNum} registrada ({ParaQuien}): entró al stock lo elaborado y se descontaron los insumos." +
                           (avisos.Count > 0 ? "\n" + string.Join("\n", avisos) : ""), error is not null);
            OfrecerImpresion(ordenId, ordNum);
            PedirFocoBuscador++;
            return;
        }

        // For a pending order any error aborts and keeps the cart as it was, so nothing is lost.
        var (id, numero, err) = ProduccionService.CrearOrden(ClienteSel!.Id, Fecha ?? DateTime.Today,
            items, Observaciones, HoraEntrega);
        if (err is not null) { Aviso("No se pudo guardar la orden: " + err, true); return; }

        _ultimaOrdenId = id;                          // se queda disponible para imprimir / descargar
        Lineas.Clear();
        RecalcularInsumos();
        Observaciones = "";
        Aviso($"Orden de producción N° {numero} creada para {ParaQuien} (PENDIENTE). Puedes imprimirla o verla en Órdenes.", false);
        OfrecerImpresion(id, numero);
        PedirFocoBuscador++;
    }

    /// <summary>Tras guardar o producir, ofrece imprimir la hoja de la orden.</summary>
    private void OfrecerImpresion(long ordenId, long numero)
    {
        // A zero or negative id means nothing was saved, so no print dialog appears.
        if (ordenId <= 0) return;
        _ordenParaImprimir = ordenId;
        ImprimirTexto = $"Orden N° {numero} guardada. ¿Imprimes la hoja de producción? Lleva el pedido y los ingredientes de cada producto, ya calculados.";
        ImprimirAbierto = true;
    }

    [RelayCommand]
    private void ImprimirHojaOrden()
    {
        ImprimirAbierto = false;
        try
        {
            // The sheet is built from the stored order, not from the cart, which has already been
            // emptied; any exception ends up in the status line.
            OrdenesProduccionViewModel.AbrirArchivo(HojaProduccionPdf.GenerarOrden(_ordenParaImprimir));
        }
        catch (Exception ex) { Aviso("No se pudo generar la hoja: " + ex.Message, true); }
    }

    [RelayCommand]
    private void ImprimirTicketOrden()
    {
        ImprimirAbierto = false;
        // Uses the same stored order id as the PDF sheet, rendered as voucher text.
        try { PrivoRix.Services.Plataforma.MostrarVoucherTexto(PrivoRix.Services.Voucher.GenerarOrdenProduccion(_ordenParaImprimir)); }
        catch (Exception ex) { Aviso("No se pudo imprimir: " + ex.Message, true); }
    }

    [RelayCommand] private void CerrarImprimir() => ImprimirAbierto = false;

    /// <summary>PDF con los ingredientes de las líneas; sin líneas, la hoja de la última orden guardada.</summary>
    [RelayCommand]
    private void ImprimirIngredientes()
    {
        // With an empty cart this prints the last saved order if there is one, and otherwise only
        // warns.
        if (Lineas.Count == 0)
        {
            if (_ultimaOrdenId > 0) { _ordenParaImprimir = _ultimaOrdenId; ImprimirHojaOrden(); return; }
            Aviso("Agrega productos para imprimir sus ingredientes.", true);
            return;
        }
        try
        {
            // Lines with zero or negative quantity are left out of the draft sheet.
            var lineas = Lineas.Where(l => l.Cantidad > 0)
                .Select(l => new HojaProduccionPdf.Linea(l.ProductoId, l.Nombre, l.Cantidad, l.Unidad)).ToList();
            string hora = ProduccionService.NormalizarHora(HoraEntrega) ?? "";
            string para = ClienteSel is { Id: > 0 } ? ClienteSel.Nombre : "Local (stock propio)";
            // Titled "Borrador" because no order exists yet; the delivery split is derived from
            // the destination, the lines and the normalized hour.
            string pdf = HojaProduccionPdf.Generar("Borrador", Fecha ?? DateTime.Today, para, lineas, Observaciones,
                HojaProduccionPdf.RepartoDe(para, lineas, hora, ""), hora);
            OrdenesProduccionViewModel.AbrirArchivo(pdf);
            Aviso("Hoja de producción guardada en " + Carpetas.DescargasNombre + ".", false);
        }
        catch (Exception ex) { Aviso("No se pudo generar la hoja: " + ex.Message, true); }
    }

    /// <summary>Hoja de producción del plan del día: todos los pedidos, por producto.</summary>
    [RelayCommand]
    private void ImprimirHojaDia()
    {
        // The check uses the displayed plan, but the sheet reloads the day from the service, so it
        // reflects the database at print time.
        if (NecProductos.Count == 0) { AvisoNecesidad("No hay nada que producir ese día.", true); return; }
        try
        {
            var fecha = NecFecha ?? DateTime.Today;
            var (productos, _) = ProduccionService.NecesidadDia(fecha, Services.Session.SucursalId);
            // Each product's Reparto entries become one sheet row each, with the product's name,
            // unit and id added to every entry.
            var pdf = HojaProduccionPdf.Generar("Plan del día", fecha, "todos los pedidos del día",
                productos.Select(p => new HojaProduccionPdf.Linea(p.ProductoId, p.Nombre, p.Cantidad, p.Unidad)).ToList(), "",
                productos.SelectMany(p => p.Reparto.Select(r => new HojaProduccionPdf.Reparto(r.Item1, p.Nombre, r.Item3, p.Unidad, p.ProductoId, r.Item2, ""))).ToList(), "");
            OrdenesProduccionViewModel.AbrirArchivo(pdf);
            AvisoNecesidad("Hoja del día guardada en " + Carpetas.DescargasNombre + ".", false);
        }
        catch (Exception ex) { AvisoNecesidad("No se pudo generar la hoja: " + ex.Message, true); }
    }

    [RelayCommand]
    private void Imprimir()
    {
        try
        {
            string texto;
            // Three cases: empty cart with a saved order prints that order; empty cart without one
            // only warns; otherwise the cart is printed as an unsaved draft.
            if (Lineas.Count == 0 && _ultimaOrdenId > 0)
                texto = PrivoRix.Services.Voucher.GenerarOrdenProduccion(_ultimaOrdenId);
            else if (Lineas.Count == 0)
            { Aviso("No hay nada que imprimir: agrega productos o guarda una orden.", true); return; }
            else
            {
                using var conn = Db.Open();
                // Order id 0 is passed because the cart has not been saved.
                texto = PrivoRix.Services.Voucher.GenerarOrdenProduccionTexto(conn, 0,
                    Fecha ?? DateTime.Today,
                    ClienteSel is { Id: > 0 } ? ClienteSel.Nombre : "Local (stock propio)", "",
                    Services.Session.SucursalNombre, Services.Session.Usuario, Observaciones,
                    Lineas.Select(l => (l.Nombre, l.Cantidad, l.Unidad, (long?)l.ProductoId)).ToList(),
                    Services.Session.SucursalId, ProduccionService.NormalizarHora(HoraEntrega) ?? "",
                    "");
            }
            PrivoRix.Services.Plataforma.MostrarVoucherTexto(texto);
        }
        catch (Exception ex) { Aviso("No se pudo imprimir: " + ex.Message, true); }
    }

    [RelayCommand]
    private void Limpiar()
    {
        // Clears only the cart, notes, search and status; destination, date, delivery hour and the
        // last saved order stay as they are.
        Lineas.Clear();
        RecalcularInsumos();
        Observaciones = "";
        BuscarProducto = "";
        Estado = "";
        PedirFocoBuscador++;
    }

    [RelayCommand]
    private void VerOrdenes() => _irA?.Invoke("Órdenes");

    /// <summary>
    /// Status for the cart tab only; the other tabs use AvisoPrograma and AvisoNecesidad.
    /// </summary>
    private void Aviso(string texto, bool error)
    {
        Estado = texto;
        EstadoEsError = error;
    }

    // ---- PROGRAMAS (lo que se produce siempre, persistente) --------------

    public ObservableCollection<ProgramaClienteRow> ClientesConPrograma { get; } = new();
    public ObservableCollection<ProgramaLineaRow> ProgLineas { get; } = new();
    public ObservableCollection<SugerenciaMov> ProgSugerencias { get; } = new();
    [ObservableProperty] private ComboItem? _progClienteSel;
    [ObservableProperty] private string _buscarProgProducto = "";
    [ObservableProperty] private string _estadoPrograma = "";
    [ObservableProperty] private bool _estadoProgramaEsError;
    [ObservableProperty] private string _mensajeProgramas = "";
    [ObservableProperty] private bool _modalProgramaAbierto;

    /// <summary>
    /// Changing the selection reloads the lines from the database, discarding unsaved edits in the
    /// modal.
    /// </summary>
    partial void OnProgClienteSelChanged(ComboItem? value) => CargarPrograma();

    /// <summary>
    /// Unlike the cart search there is no highlight index; Enter always takes the first suggestion.
    /// </summary>
    partial void OnBuscarProgProductoChanged(string value)
    {
        ProgSugerencias.Clear();
        foreach (var s in SugerirElaborados(value)) ProgSugerencias.Add(s);
    }

    /// <summary>
    /// Groups active, not deleted habitual lines by client; a NULL cliente_id is the local store
    /// and is labelled with $local. Ordering by cliente_id IS NOT NULL puts the local group first,
    /// then clients by name.
    /// </summary>
    private void CargarClientesConPrograma()
    {
        ClientesConPrograma.Clear();
        using var conn = Db.Open();
        // The summary joins "hour name quantity" per line with " · "; printf('%g') drops trailing
        // zeros, so hour "08:00", product "Pan" and 12.0 become "08:00 Pan 12".
        foreach (var r in Db.Query(conn, @"
            SELECT g.cliente_id AS id, IFNULL(c.razon_social, $local) AS razon_social, COUNT(*) AS lineas,
                   GROUP_CONCAT(CASE WHEN IFNULL(g.hora,'') <> '' THEN g.hora || ' ' ELSE '' END
                                || p.nombre || ' ' || printf('%g', g.cantidad), ' · ') AS resumen
              FROM produccion_programa g
              LEFT JOIN clientes c ON c.id = g.cliente_id
              JOIN productos p ON p.id = g.producto_id
             WHERE g.activo = 1 AND IFNULL(g.borrado,0) = 0
             GROUP BY g.cliente_id ORDER BY g.cliente_id IS NOT NULL, c.razon_social",
            ("$local", "Local (stock propio)")))
        {
            // A null client id becomes -1 so the row matches the Local item in ClientesPrograma.
            ClientesConPrograma.Add(new ProgramaClienteRow
            {
                ClienteId = r["id"] == null ? -1 : Convert.ToInt64(r["id"]),
                Cliente = Convert.ToString(r["razon_social"]) ?? "",
                Lineas = Convert.ToInt32(r["lineas"]),
                Resumen = Convert.ToString(r["resumen"]) ?? ""
            });
        }
        MensajeProgramas = ClientesConPrograma.Count == 0
            ? "Aún no hay pedidos habituales. Crea el del local (lo que produces siempre) o el de un cliente que te compra siempre." : "";
    }

    private void CargarPrograma()
    {
        ProgLineas.Clear();
        EstadoPrograma = "";
        // The placeholder (Id 0) leaves the list empty instead of querying.
        if (ProgClienteSel is null || ProgClienteSel.Id == 0) return;
        using var conn = Db.Open();
        // $c = -1 selects the local lines (NULL client), any other value an exact client. Lines
        // with an hour come first, sorted by hour, then the rest by id.
        foreach (var r in Db.Query(conn, @"
            SELECT g.id, g.producto_id, g.cantidad, g.frecuencia, g.dias_semana, g.fecha_puntual, IFNULL(g.hora,'') AS hora, p.codigo, p.nombre,
                   COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
              FROM produccion_programa g
              JOIN productos p ON p.id = g.producto_id
              LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE (($c = -1 AND g.cliente_id IS NULL) OR g.cliente_id = $c) AND g.activo = 1 AND IFNULL(g.borrado,0) = 0
             ORDER BY IFNULL(g.hora,'') = '', g.hora, g.id",
            ("$c", ProgClienteSel.Id)))
        {
            ProgLineas.Add(ProgramaLineaRow.Desde(r));
        }
    }

    public void ElegirClientePrograma(ProgramaClienteRow fila)
    {
        // If the row's client is not in ClientesPrograma, the current selection is kept.
        ProgClienteSel = ClientesPrograma.FirstOrDefault(c => c.Id == fila.ClienteId) ?? ProgClienteSel;
        // AbrirModalPrograma reloads again because choosing the same client as before raises no
        // change and would leave stale lines.
        AbrirModalPrograma();
    }

    [RelayCommand]
    private void NuevoPrograma()
    {
        // Resets to the placeholder; saving and adding products are then refused until someone is
        // chosen.
        ProgClienteSel = ClientesPrograma[0];                 // sin elegir → el modal pedirá quién
        AbrirModalPrograma();
    }

    private void AbrirModalPrograma()
    {
        CargarPrograma();
        BuscarProgProducto = "";
        ProgSugerencias.Clear();
        ModalProgramaAbierto = true;
    }

    [RelayCommand]
    private void CerrarPrograma()
    {
        ModalProgramaAbierto = false;
        BuscarProgProducto = "";
        ProgSugerencias.Clear();
        EstadoPrograma = "";
    }

    public void ElegirProgSugerencia(SugerenciaMov s)
    {
        if (ProgClienteSel is null || ProgClienteSel.Id == 0) { AvisoPrograma("Elige primero para quién es el pedido.", true); return; }
        // New rows carry no stored Id and copy the previous row's hour as a default; the same
        // product may be added more than once.
        ProgLineas.Add(new ProgramaLineaRow
        {
            ProductoId = s.Id, Codigo = s.Codigo, Nombre = s.Nombre, Unidad = s.Unidad,
            HoraTxt = ProgLineas.LastOrDefault()?.HoraTxt ?? ""
        });
        BuscarProgProducto = "";
        ProgSugerencias.Clear();
    }

    public void ElegirProgConEnter()
    {
        // Picks the first suggestion, if any.
        if (ProgSugerencias.Count > 0) ElegirProgSugerencia(ProgSugerencias[0]);
    }

    public void QuitarProgLinea(ProgramaLineaRow l) => ProgLineas.Remove(l);

    [RelayCommand]
    private void GuardarPrograma()
    {
        if (ProgClienteSel is null || ProgClienteSel.Id == 0) { AvisoPrograma("Elige para quién es el pedido: el local o un cliente.", true); return; }
        // The specific date is sent only for one-time lines; other frequencies send null so a
        // leftover date is not stored.
        string? error = ProduccionService.GuardarPrograma(ProgClienteSel.Id,
            ProgLineas.Select(l => (l.Id, l.ProductoId, l.Cantidad, l.FrecuenciaClave, l.DiasSemana,
                l.UnaVez ? l.FechaPuntual : null, l.HoraTxt)).ToList());
        if (error is not null) { AvisoPrograma(error, true); return; }

        // Built before the reload so the count reflects the lines that were submitted.
        string msg = $"Pedido habitual de {ProgClienteSel.Nombre} guardado ({ProgLineas.Count} producto(s)).";
        // Both the summary grid and the open modal are reloaded from the database, so new rows
        // pick up their stored ids.
        CargarClientesConPrograma();
        CargarPrograma();
        AvisoPrograma(msg, false);
    }

    private void AvisoPrograma(string texto, bool error)
    {
        EstadoPrograma = texto;
        EstadoProgramaEsError = error;
    }

    // ---- PLAN DEL DÍA: lo anotado para un día, sus insumos y las órdenes ----

    [ObservableProperty] private DateTime? _necFecha = DateTime.Today;
    public ObservableCollection<NecesidadProductoRow> NecProductos { get; } = new();
    public ObservableCollection<InsumoCalcRow> NecInsumos { get; } = new();
    [ObservableProperty] private string _estadoNecesidad = "";
    [ObservableProperty] private bool _estadoNecesidadEsError;
    [ObservableProperty] private string _mensajeNecesidad = "";
    [ObservableProperty] private string _resumenNecesidad = "";
    [ObservableProperty] private string _economiaNecesidad = "";
    [ObservableProperty] private bool _confirmGenerarAbierto;

    /// <summary>
    /// Changing the date updates the title first, because CalcularNecesidad uses TituloPlan in its
    /// empty-plan message.
    /// </summary>
    partial void OnNecFechaChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(TituloPlan));
        CalcularNecesidad();
    }

    /// <summary>
    /// Derived from NecProductos and notified only at the end of CalcularNecesidad.
    /// </summary>
    public bool HayPlan => NecProductos.Count > 0;

    /// <summary>
    /// "Hoy" and "Mañana" are relative to today's date when read; other dates are formatted with
    /// InvComun.Cl, such as a weekday name plus dd-MM-yyyy.
    /// </summary>
    public string TituloPlan =>
        (NecFecha ?? DateTime.Today).Date == DateTime.Today ? "Hoy"
        : (NecFecha ?? DateTime.Today).Date == DateTime.Today.AddDays(1) ? "Mañana"
        : (NecFecha ?? DateTime.Today).ToString("dddd dd-MM-yyyy", InvComun.Cl);

    [RelayCommand] private void PlanHoy() => NecFecha = DateTime.Today;

    [RelayCommand] private void PlanManana() => NecFecha = DateTime.Today.AddDays(1);

    /// <summary>
    /// Steps from the shown date, or from today when none is set.
    /// </summary>
    [RelayCommand] private void PlanAnterior() => NecFecha = (NecFecha ?? DateTime.Today).AddDays(-1);

    [RelayCommand] private void PlanSiguiente() => NecFecha = (NecFecha ?? DateTime.Today).AddDays(1);

    [RelayCommand] private void IrAPedidosHabituales() => Pestania = 1;

    [RelayCommand]
    private void CalcularNecesidad()
    {
        // Clears everything first, so a failing service call leaves an empty plan rather than the
        // previous day's.
        NecProductos.Clear();
        NecInsumos.Clear();
        EstadoNecesidad = "";
        // Products and their combined inputs for the date and current branch come from one service
        // call.
        var (productos, insumos) = ProduccionService.NecesidadDia(NecFecha ?? DateTime.Today, Services.Session.SucursalId);
        foreach (var p in productos)
        {
            NecProductos.Add(new NecesidadProductoRow { ProductoId = p.ProductoId, Codigo = p.Codigo, Nombre = p.Nombre,
                Unidad = p.Unidad, Cantidad = p.Cantidad, Clientes = string.Join(", ", p.Clientes), ConReceta = p.ConReceta });
        }
        foreach (var i in insumos)
        {
            NecInsumos.Add(new InsumoCalcRow { Codigo = i.Codigo, Nombre = i.Nombre, Unidad = i.Unidad,
                Necesario = i.Necesario, Stock = i.Stock, Faltante = i.Faltante, ControlaStock = i.ControlaStock });
        }
        // The empty-plan message uses the lowercased title, for example "hoy" or "mañana".
        MensajeNecesidad = NecProductos.Count == 0
            ? "No hay pedidos habituales para " + TituloPlan.ToLowerInvariant() + ". Arma los del local y de tus clientes en «Pedidos habituales»." : "";
        // Missing inputs are only reported; nothing here blocks producing or generating orders.
        int faltan = NecInsumos.Count(i => i.Falta);
        ResumenNecesidad = NecProductos.Count == 0 ? ""
            : faltan > 0 ? $"Faltan {faltan} insumo(s) · es solo un aviso: se puede producir igual" : "Alcanza el stock de insumos";

        // Economy is recomputed per product and multiplied by the day's quantity. Example: cost
        // 150, net price 400 and quantity 10 add 1500 to costo and 4000 to venta.
        double costo = 0, venta = 0;
        using (var conn = Db.Open())
        {
            foreach (var p in productos)
            {
                long? recetaId = ProduccionService.RecetaActiva(conn, p.ProductoId);
                var econ = ProduccionService.Economia(conn, p.ProductoId,
                    recetaId is null ? 0 : ProduccionService.CostoUnidad(conn, recetaId.Value));
                costo += econ.Costo * p.Cantidad;
                venta += econ.PrecioNeto * p.Cantidad;
            }
        }
        EconomiaNecesidad = NecProductos.Count == 0 ? ""
            : $"Costo ${InvComun.N0(costo)} · Venta neta ${InvComun.N0(venta)} · Margen ${InvComun.N0(venta - costo)}";
        // Raised manually because HayPlan has no setter.
        OnPropertyChanged(nameof(HayPlan));
    }

    [RelayCommand]
    private void GenerarOrdenDia()
    {
        // Recomputes once if the plan is empty, and then gives up with the empty-plan message.
        if (NecProductos.Count == 0) CalcularNecesidad();
        if (NecProductos.Count == 0) { AvisoNecesidad(MensajeNecesidad, true); return; }
        ConfirmGenerarAbierto = true;
    }

    [RelayCommand] private void CancelarGenerar() => ConfirmGenerarAbierto = false;

    [RelayCommand]
    private void ConfirmarGenerar()
    {
        ConfirmGenerarAbierto = false;
        // Only the date is sent; the service decides which orders to create.
        var (creadas, avisos, error) = ProduccionService.GenerarOrdenDia(NecFecha ?? DateTime.Today);
        if (error is not null) { AvisoNecesidad(error, true); return; }
        string msg = $"Se crearon {creadas} orden(es) de producción para el {(NecFecha ?? DateTime.Today):dd-MM-yyyy}.";
        if (avisos.Count > 0) msg += "\n" + string.Join("\n", avisos);
        // Creating zero orders is shown as an error even without a service error.
        AvisoNecesidad(msg, creadas == 0);
        // Opens the orders view only when something was created.
        if (creadas > 0) _irA?.Invoke("Órdenes");
    }

    private void AvisoNecesidad(string texto, bool error)
    {
        EstadoNecesidad = texto;
        EstadoNecesidadEsError = error;
    }
}
