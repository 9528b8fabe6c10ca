using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Los pedidos que venden la tienda en línea y el colaborador gestiona acá: lee
/// las mismas tablas <c>tienda_*</c> que mantiene la propia tienda, las entrega a
/// bodega, registra el estado logístico, la anulación y —cuando el pago queda
/// confirmado desde la consola— la venta.
///
/// El catálogo es de la tienda; acá solo se le da curso a lo que los clientes
/// compran.
/// </summary>
public partial class PedidosOnlineViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    public ObservableCollection<FilaPedido> Pedidos { get; } = new();
    public ObservableCollection<LineaPedido> Lineas { get; } = new();
    public ObservableCollection<MovimientoPedido> Historial { get; } = new();
    public ObservableCollection<AdjuntoPedido> Adjuntos { get; } = new();
    /// <summary>Estados logísticos que la consola sabe asignar (los que muestra la tienda).</summary>
    public ObservableCollection<EstadoLogistico> EstadosLogisticos { get; }

    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private string _filtroPago = "Todos";
    [ObservableProperty] private string _filtroLogistico = "Todos";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private int _conteo;
    [ObservableProperty] private string _montoTotal = "$0";
    [ObservableProperty] private int _pedidosNuevos;

    /// <summary>Filtros que ofrece la pestaña.</summary>
    public string[] EstadosPago { get; } = { "Todos", "Pagado", "Pendiente", "Rechazado" };
    public string[] EstadosLogisticosFiltro { get; } =
        { "Todos", "Pendiente", "En preparación", "Enviado", "Entregado", "Cancelado" };

    /// <summary>Tablas que mira este panel, para refrescarlo al cambiar.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "tienda_pedidos", "tienda_pedido_detalles", "tienda_pedido_historial", "tienda_pedido_adjuntos" };

    /// <param name="irA">Para ir a otra pestaña de la consola (la configuración de la tienda).</param>
    public PedidosOnlineViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // Each key is paired with its label once, at construction; the list does not change
        // afterwards.
        EstadosLogisticos = new ObservableCollection<EstadoLogistico>(
            TiendaService.EstadosLogisticos.Select(e => new EstadoLogistico
            {
                Clave = e,
                Nombre = TiendaService.EtiquetaLogistica(e)
            }));
        // Loads the list as soon as the object is created, so the tab never appears empty before
        // the first refresh.
        Refrescar();
    }

    /// <summary>
    /// La bandeja se recarga sola mientras no haya un modal abierto: cuando entra un
    /// pedido o cambia su estado por otra vía lo ve solo, sin abrir otra pestaña.
    /// </summary>
    public bool PuedeRefrescarSolo => !ModalAbierto && !ModalAnularAbierto
        && !ModalPagoAbierto && !ModalLoteAbierto;

    /// <summary>Pedidos marcados en la bandeja, para anularlos o eliminarlos en lote.</summary>
    public int Seleccionados => Pedidos.Count(p => p.Elegido);
    public bool HaySeleccion => Seleccionados > 0;
    public string TextoSeleccion => Seleccionados == 0 ? ""
        : $"Seleccionaste {Seleccionados} pedido{(Seleccionados == 1 ? "" : "s")}. Estas acciones son irreversibles.";

    /// <summary>Texto del botón de anular lote; incluye la cantidad seleccionada.</summary>
    public string TextoAnularLote => $"Anular pedidos ({Seleccionados})";

    /// <summary>Texto del botón de eliminar lote; incluye la cantidad seleccionada.</summary>
    public string TextoEliminarLote => $"Eliminar pedidos ({Seleccionados})";

    public void RefrescarSeleccion()
    {
        OnPropertyChanged(nameof(Seleccionados));
        OnPropertyChanged(nameof(HaySeleccion));
        OnPropertyChanged(nameof(TextoSeleccion));
        OnPropertyChanged(nameof(TextoAnularLote));
        OnPropertyChanged(nameof(TextoEliminarLote));
    }

    public bool HayPedidosNuevos => PedidosNuevos > 0;
    public string TextoPedidosNuevos => PedidosNuevos == 1
        ? "Hay 1 pedido nuevo sin revisar"
        : $"Hay {PedidosNuevos} pedidos nuevos sin revisar";
    partial void OnPedidosNuevosChanged(int value)
    {
        OnPropertyChanged(nameof(HayPedidosNuevos));
        OnPropertyChanged(nameof(TextoPedidosNuevos));
    }

    public void Refrescar() => Cargar();

    private static string ClavePago(string filtro) => filtro switch
    {
        "Pagado" => "paid",
        "Pendiente" => "pending",
        "Rechazado" => "failed",
        _ => ""
    };

    private static string ClaveLogistica(string filtro) => filtro switch
    {
        "Pendiente" => "pendiente",
        "En preparación" => "en_preparacion",
        "Enviado" => "enviado",
        "Entregado" => "entregado",
        "Cancelado" => "cancelado",
        _ => ""
    };

    private void Cargar()
    {
        // Lo que el operador iba marcando para anular en lote sobrevive al refresco
        // (que corre cada vez que entra o cambia un pedido), fila a fila.
        var elegidos = Pedidos.Where(p => p.Elegido).Select(p => p.Id).ToHashSet();
        Pedidos.Clear();
        var lista = TiendaService.Pedidos(Buscar, ClavePago(FiltroPago),
            ClaveLogistica(FiltroLogistico), "fecha", false);
        foreach (var p in lista)
            Pedidos.Add(new FilaPedido { Pedido = p, Elegido = elegidos.Contains(p.Id),
                AlMarcar = RevisarMarcaGlobal });
        // Runs once after all rows are added, so the global box and the selection texts reflect
        // the restored marks and not a half-filled list.
        RevisarMarcaGlobal();
        Conteo = lista.Count;
        // Lo que esta bandeja mueve: cuánta entra y por cuánto.
        MontoTotal = TiendaService.Pesos(lista.Sum(p => p.Total));
        // Los sin ver son dato propio de la bandeja: se mira aparte, sin filtros,
        // para que el aviso siga en pie aunque lo que se devuelva esté filtrado.
        PedidosNuevos = TiendaService.PedidosSinVer();
        RefrescarSeleccion();
    }

    [RelayCommand]
    private void AplicarFiltros() => Cargar();

    [RelayCommand]
    private void MarcarVistos()
    {
        TiendaService.MarcarPedidosVistos();
        // Set to zero right away, without counting again, so the banner disappears even before the
        // next refresh.
        PedidosNuevos = 0;
        Estado = "Los pedidos nuevos quedaron marcados como revisados.";
        EstadoEsError = false;
    }

    [RelayCommand]
    private void Abrir(FilaPedido? fila)
    {
        if (fila == null) return;
        AbrirPedido(fila.Id);
    }

    /// <summary>Abre un pedido por su id, recargándolo para llevar los cambios recientes.</summary>
    public void AbrirPedido(long id)
    {
        Pedido = TiendaService.Pedido(id);
        // When the order no longer exists, the error goes to the tab's status line because no
        // modal is opened.
        if (Pedido == null) { Estado = "Pedido no encontrado."; EstadoEsError = true; return; }
        CargarDetalle();
        ComentarioEstado = ""; EstadoModal = ""; EstadoModalEsError = false;
        VerProductos = false;
        ModalAbierto = true;
    }

    private void CargarDetalle()
    {
        if (Pedido == null) return;
        Lineas.Clear();
        foreach (var l in TiendaService.LineasDe(Pedido.Id)) Lineas.Add(l);
        Historial.Clear();
        foreach (var h in TiendaService.HistorialDe(Pedido.Id)) Historial.Add(h);
        Adjuntos.Clear();
        foreach (var a in TiendaService.AdjuntosDe(Pedido.Id)) Adjuntos.Add(a);

        // When the stored logistic status is not one the console can assign, the first option is
        // preselected; saving without changing it would write that first option.
        EstadoElegido = EstadosLogisticos.FirstOrDefault(e => e.Clave == Pedido.EstadoLogistico)
            ?? EstadosLogisticos.FirstOrDefault();

        OnPropertyChanged(nameof(MedioPagoTexto));
        OnPropertyChanged(nameof(PuedeEditarPedido));
        OnPropertyChanged(nameof(PuedeMarcarPagado));
        OnPropertyChanged(nameof(PuedeRegistrarVenta));
        OnPropertyChanged(nameof(HayLineas));
        OnPropertyChanged(nameof(TextoVerProductos));
        OnPropertyChanged(nameof(TelefonoVisible));
        OnPropertyChanged(nameof(CorreoVisible));
        OnPropertyChanged(nameof(DireccionEnvio));
    }

    /// <summary>Nombre del método de pago, con el dato propio que dejó el cliente.</summary>
    public string MedioPagoTexto => Pedido == null ? "" :
        TiendaService.EtiquetaMedioPago(Pedido.PagoMetodo, Pedido.PagoMetodoDetalle);

    /// <summary>Sólo se corrige un pedido que sigue vivo.</summary>
    public bool PuedeEditarPedido => Pedido is { EstaAnulado: false };
    /// <summary>
    /// The comparison ignores case because the stored status may vary in letter case; only "paid"
    /// blocks a second confirmation.
    /// </summary>
    public bool PuedeMarcarPagado => Pedido is { EstaAnulado: false } p
        && !string.Equals(p.PagoEstado, "paid", StringComparison.OrdinalIgnoreCase);

    /// <summary>En pedidos de API externa puede no venir detalle de productos.</summary>
    public bool HayLineas => Lineas.Count > 0;
    public string TextoVerProductos => VerProductos ? "Ocultar productos" : "Ver productos";
    public bool TelefonoVisible => !string.IsNullOrWhiteSpace(Pedido?.ClienteTelefono);
    public bool CorreoVisible => !string.IsNullOrWhiteSpace(Pedido?.ClienteEmail);

    /// <summary>Calle, comuna y ciudad del despacho, en una línea.</summary>
    public string DireccionEnvio => Pedido == null ? "" :
        string.Join(", ", new[] { Pedido.EnvioDireccion, Pedido.EnvioComuna, Pedido.EnvioCiudad }
            .Where(s => !string.IsNullOrWhiteSpace(s)));

    [ObservableProperty] private PrivoRix.Services.PedidoTienda? _pedido;
    [ObservableProperty] private EstadoLogistico? _estadoElegido;
    [ObservableProperty] private string _comentarioEstado = "";
    [ObservableProperty] private string _estadoModal = "";
    [ObservableProperty] private bool _estadoModalEsError;
    [ObservableProperty] private bool _verProductos;

    partial void OnVerProductosChanged(bool value)
    {
        OnPropertyChanged(nameof(TextoVerProductos));
    }

    [RelayCommand]
    private void AlternarProductos() => VerProductos = !VerProductos;

    [ObservableProperty] private bool _modalAbierto;
    [ObservableProperty] private bool _modalAnularAbierto;
    [ObservableProperty] private string _motivoAnulacion = "";
    [ObservableProperty] private bool _modalPagoAbierto;
    [ObservableProperty] private bool _modalLoteAbierto;
    private bool _loteEsEliminar;
    [ObservableProperty] private string _textoLote = "";
    [ObservableProperty] private bool _modalVentaAbierto;

    // "Marcar todo" de la bandeja. El recálculo de una fila avisa del propio;
    // _marcandoTodas evita el bucle cuando el global marca las demás.
    [ObservableProperty] private bool _marcaGlobal;
    private bool _marcandoTodas;

    [RelayCommand]
    private void CerrarModal()
    {
        // The batch dialog is left out, so it is not closed by this command.
        ModalAbierto = false; ModalAnularAbierto = false; ModalPagoAbierto = false;
        ModalVentaAbierto = false;
    }

    [RelayCommand]
    private void ActualizarEstado()
    {
        if (Pedido == null || EstadoElegido == null) return;
        var error = TiendaService.CambiarEstadoLogistico(Pedido.Id, EstadoElegido.Clave,
            ComentarioEstado.Trim());
        if (error != null) { EstadoModal = error; EstadoModalEsError = true; return; }

        ComentarioEstado = ""; EstadoModal = "Estado actualizado."; EstadoModalEsError = false;
        // Reloads the order and then its detail so the status, history and the Puede* flags come
        // from the stored data, not from the previous copy. Cargar then updates the row in the
        // list.
        Pedido = TiendaService.Pedido(Pedido.Id);
        CargarDetalle();
        Cargar();
    }

    [RelayCommand]
    private void PedirMarcarPagado()
    {
        ReferenciaPago = "";
        ModalPagoAbierto = true;
    }

    [RelayCommand]
    private void CancelarPago() => ModalPagoAbierto = false;

    [RelayCommand]
    private void ConfirmarPago()
    {
        // The dialog closes before the call, so any error is shown in the status line of the order
        // modal and not in the payment dialog.
        ModalPagoAbierto = false;
        if (Pedido == null) return;
        // The payment method is always recorded as bank transfer when confirming from this screen,
        // whatever the customer chose in the shop.
        var error = TiendaService.MarcarPagado(Pedido.Id, ReferenciaPago, "Transferencia bancaria");
        if (error != null) { EstadoModal = error; EstadoModalEsError = true; return; }

        EstadoModal = "Pago confirmado. La venta del pedido la registra la tienda del servidor.";
        EstadoModalEsError = false;
        Pedido = TiendaService.Pedido(Pedido.Id);
        CargarDetalle();
        Cargar();
    }

    /// <summary>
    /// Registra la venta del pedido desde la consola, como una venta de mostrador
    /// más: YA había que tenerla cobrada para llegar hasta acá.
    /// </summary>
    public bool PuedeRegistrarVenta => Pedido is not null && !Pedido.EstaAnulado
        && string.Equals(Pedido.PagoEstado, "paid", StringComparison.OrdinalIgnoreCase)
        && !(Pedido.VentaId is > 0);

    public string TextoRegistrarVenta => Pedido == null ? "" :
        $"Se registrará una {(string.Equals(Pedido.DocTipo, "factura", StringComparison.OrdinalIgnoreCase) ? "FACTURA" : "BOLETA")} por {Pedido.TotalTexto} " +
        "con las líneas del pedido (y el despacho, si lo cobra): descuenta stock y " +
        "entra a la caja abierta, igual que una venta de mostrador.";

    [RelayCommand]
    private void PedirRegistrarVenta()
    {
        // The text depends on the document type and the order total, and is not notified when
        // Pedido changes, so it is refreshed each time the dialog opens.
        OnPropertyChanged(nameof(TextoRegistrarVenta));
        ModalVentaAbierto = true;
    }

    [RelayCommand]
    private void CancelarRegistrarVenta() => ModalVentaAbierto = false;

    [RelayCommand]
    private void ConfirmarRegistrarVenta()
    {
        ModalVentaAbierto = false;
        if (Pedido == null) return;
        var (saleId, error) = TiendaService.RegistrarVenta(Pedido.Id);
        if (error != null) { EstadoModal = error; EstadoModalEsError = true; return; }

        EstadoModal = $"Venta #{saleId} registrada. La tienda mostrará el pedido " +
                      "con su venta en unos minutos.";
        EstadoModalEsError = false;
        Pedido = TiendaService.Pedido(Pedido.Id);
        CargarDetalle();
        Cargar();
    }

    [RelayCommand]
    private void PedirAnular()
    {
        MotivoAnulacion = "";
        ModalAnularAbierto = true;
    }

    [RelayCommand]
    private void CancelarAnular() => ModalAnularAbierto = false;

    [RelayCommand]
    private void ConfirmarAnular()
    {
        ModalAnularAbierto = false;
        if (Pedido == null) return;
        var error = TiendaService.AnularPedido(Pedido.Id, MotivoAnulacion);
        if (error != null) { EstadoModal = error; EstadoModalEsError = true; return; }

        EstadoModal = "Pedido anulado.";
        EstadoModalEsError = false;
        Pedido = TiendaService.Pedido(Pedido.Id);
        CargarDetalle();
        Cargar();
    }

    [ObservableProperty] private string _referenciaPago = "";

    [RelayCommand]
    private async Task AdjuntarArchivo()
    {
        if (Pedido == null) return;
        var archivo = await Plataforma.ElegirArchivo(
            "Archivo del pedido", "pdf,jpg,jpeg,png,gif,txt,csv,xml,zip");
        // An empty path means the user cancelled the file dialog, so nothing is saved or reported.
        if (string.IsNullOrWhiteSpace(archivo)) return;
        var error = TiendaService.GuardarAdjunto(Pedido.Id, archivo);
        if (error != null) { EstadoModal = error; EstadoModalEsError = true; return; }
        EstadoModal = "Archivo adjuntado.";
        EstadoModalEsError = false;
        CargarDetalle();
    }

    [RelayCommand]
    private void DescargarAdjunto(AdjuntoPedido? a)
    {
        if (a == null) return;
        var (ruta, error) = TiendaService.DescargarAdjunto(a.Id);
        if (error != null) { EstadoModal = error; EstadoModalEsError = true; return; }
        // The saved path is shown in the message and the file is handed to the system only when
        // the service returned a path.
        EstadoModal = "Archivo guardado en " + (ruta == null ? "" : Carpetas.ParaMostrar(ruta));
        EstadoModalEsError = false;
        if (ruta != null) Plataforma.EntregarArchivo(ruta);
    }

    [RelayCommand]
    private void EliminarAdjunto(AdjuntoPedido? a)
    {
        if (a == null) return;
        var error = TiendaService.EliminarAdjunto(a.Id);
        if (error != null) { EstadoModal = error; EstadoModalEsError = true; return; }
        EstadoModal = "Adjunto eliminado.";
        EstadoModalEsError = false;
        CargarDetalle();
    }

    public void MarcarTodas(bool marcar)
    {
        foreach (var p in Pedidos) p.Elegido = marcar;
        RevisarMarcaGlobal();
    }

    partial void OnMarcaGlobalChanged(bool value)
    {
        // Skips changes made by RevisarMarcaGlobal itself; only a change from the "select all" box
        // in the view should spread to every row.
        if (_marcandoTodas) return;
        MarcarTodas(value);
    }

    public void RevisarMarcaGlobal()
    {
        _marcandoTodas = true;
        try
        {
            // With an empty list the global box stays false, so clearing the list never shows "all
            // selected" for zero rows.
            int total = Pedidos.Count;
            // Reentrancy guard: setting MarcaGlobal here fires OnMarcaGlobalChanged, which would
            // otherwise call MarcarTodas and overwrite every row with the recomputed value. With
            // three rows and one unticked, the global box goes false and, without the flag, would
            // untick the other two as well.
            MarcaGlobal = total > 0 && Pedidos.Count(p => p.Elegido) == total;
        }
        finally
        {
            _marcandoTodas = false;
        }
        RefrescarSeleccion();
    }

    [RelayCommand]
    private void PedirAnularLote()
    {
        if (!HaySeleccion) return;
        // The flag is read by ConfirmarLote to pick delete or void, so it must be set before the
        // dialog opens.
        _loteEsEliminar = false;
        TextoLote = $"¿Anular {Seleccionados} pedido{(Seleccionados == 1 ? "" : "s")}? " +
                    "También se anularán las ventas relacionadas.";
        ModalLoteAbierto = true;
    }

    [RelayCommand]
    private void PedirEliminarLote()
    {
        if (!HaySeleccion) return;
        _loteEsEliminar = true;
        TextoLote = $"¿Eliminar {Seleccionados} pedido{(Seleccionados == 1 ? "" : "s")}? " +
                    "Quedarán anulados y fuera del listado, junto con sus ventas relacionadas.";
        ModalLoteAbierto = true;
    }

    [RelayCommand]
    private void CancelarLote() => ModalLoteAbierto = false;

    [RelayCommand]
    private void ConfirmarLote()
    {
        ModalLoteAbierto = false;
        // The ids are copied before the loop because Cargar rebuilds Pedidos; the count reported
        // below is the count of this copy.
        var ids = Pedidos.Where(p => p.Elegido).Select(p => p.Id).ToList();
        var fallaron = 0;
        // Each order is processed on its own and a failure does not stop the rest, so some orders
        // can end up voided or deleted while others fail. Only the number of failures is shown,
        // not which orders failed.
        foreach (var id in ids)
        {
            var err = _loteEsEliminar
                ? TiendaService.EliminarPedido(id)
                : TiendaService.AnularPedido(id, "Pedido anulado en lote desde la consola");
            if (err != null) fallaron++;
        }
        // Reloads before the message is set so the list shows what actually changed. Failed orders
        // keep their mark and remain ready to retry.
        Cargar();
        EstadoEsError = fallaron > 0;
        Estado = fallaron == 0
            ? _loteEsEliminar ? $"{ids.Count} pedido(s) eliminado(s)." : $"{ids.Count} pedido(s) anulado(s)."
            : $"{fallaron} de {ids.Count} pedidos no se pudieron procesar.";
    }

    [RelayCommand]
    private void LlamarCliente()
    {
        if (Pedido == null || string.IsNullOrWhiteSpace(Pedido.ClienteTelefono)) return;
        // Keeps only digits and '+' so spaces, dashes and parentheses do not break the tel: URI.
        var numero = new string(Pedido.ClienteTelefono.Where(c => char.IsDigit(c) || c == '+').ToArray());
        Plataforma.AbrirEnSistema("tel:" + numero);
    }

    [RelayCommand]
    private void EscribirCorreo()
    {
        if (Pedido == null || string.IsNullOrWhiteSpace(Pedido.ClienteEmail)) return;
        // The subject is escaped because the order code goes into the query string of the mailto
        // URI.
        var asunto = Uri.EscapeDataString(
            Pedido.Codigo.Length > 0 ? $"Información acerca del pedido N° {Pedido.Codigo}" : "Información acerca de tu pedido");
        Plataforma.AbrirEnSistema($"mailto:{Pedido.ClienteEmail}?subject={asunto}");
    }

    [RelayCommand]
    private void AbrirWhatsApp()
    {
        if (Pedido == null || string.IsNullOrWhiteSpace(Pedido.ClienteTelefono)) return;
        // Leading zeros are dropped and the 56 prefix is added when missing. For example, "09 8765
        // 4321" becomes "987654321" and then "56987654321". A number that already starts with 56
        // is left as it is.
        var numero = new string(Pedido.ClienteTelefono.Where(char.IsDigit).ToArray()).TrimStart('0');
        // Fewer than six digits is treated as unusable, and nothing is opened.
        if (numero.Length < 6) return;
        if (!numero.StartsWith("56", StringComparison.Ordinal)) numero = "56" + numero;
        Plataforma.AbrirEnSistema("https://wa.me/" + numero);
    }

    private readonly Action<string>? _irA;

    /// <summary>Lleva a la pestaña de configuración de la tienda.</summary>
    [RelayCommand]
    private void VerConfiguracion() => _irA?.Invoke("Configuración de tienda");

    /// <summary>Sólo se puede ir a la configuración si la consola entregó cómo navegar.</summary>
    public bool PuedeIrAConfiguracion => _irA != null;
}
