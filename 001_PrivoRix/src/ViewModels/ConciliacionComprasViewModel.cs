using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Conciliación de compras: lo que llegó en las cargas de facturas/boletas de
/// compra —<c>compras_factura_detalle</c>— y hay que emparejar cada línea con
/// el producto del inventario. La lógica vive en
/// <see cref="ConciliacionService"/>.
/// </summary>
public partial class ConciliacionComprasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    private readonly Action<string>? _irA;

    // Los filtros de texto esperan a que se deje de escribir antes de recargar.
    private readonly DispatcherTimer _debounce;
    /// <summary>
    /// Handlers for generated property changes run while the constructor is still assigning fields.
    /// This flag stays false until construction ends, so those handlers do not reload or start the
    /// timer early.
    /// </summary>
    private readonly bool _listo;

    public ConciliacionComprasViewModel(Action<string>? irA = null)
    {
        _irA = irA;
        // This assigns the backing field directly, so OnEstadoSelChanged does not fire here. The
        // first load happens once, at the end of the constructor.
        _estadoSel = Estados[0];
        // Typing in the supplier or folio filters restarts this 300 ms wait, so the tray reloads
        // once after the user stops typing.
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _debounce.Tick += (_, _) =>
        {
            _debounce.Stop();
            Cargar();
        };
        // From here on, filter changes trigger reloads. The explicit Cargar below does the initial
        // read.
        _listo = true;
        Cargar();
    }

    /// <summary>Solo se refresca sola si no hay nada abierto ni trabajo sin guardar.</summary>
    public bool PuedeRefrescarSolo
        => !ConfirmAbierto && !HayTrabajoPendiente && !SugerenciasVisibles && !ModalNoInvAbierto && !ModalProveedoresAbierto;

    public void Refrescar() => Cargar();

    private void Diferir()
    {
        if (!_listo) return;
        _debounce.Stop();
        _debounce.Start();
    }

    /// <summary>Hay columnas editadas o productos elegidos sin conciliar.</summary>
    public bool HayTrabajoPendiente => Filas.Any(f => f.Dirty || f.Pendiente);

    // ---------------------------------------------------------------- filtros

    /// <summary>Tablas cuyos cambios refrescan esta vista.</summary>
    public IReadOnlyCollection<string> TablasQueMira { get; } =
        new[] { "compras_factura", "compras_factura_detalle", "proveedor_producto_map", "compras_proveedor_tipo", "compras_servicio_desc" };

    /// <summary>"Pendientes" — las líneas sin conciliar, que es a lo que se va; "Todos" o "Conciliados" para revisar o revertir.</summary>
    public List<string> Estados { get; } = new() { "Pendientes", "Todos", "Conciliados" };

    [ObservableProperty] private string _estadoSel;
    [ObservableProperty] private DateTime? _desde = DateTime.Today;
    [ObservableProperty] private DateTime? _hasta = DateTime.Today;
    [ObservableProperty] private string _proveedor = "";
    [ObservableProperty] private string _folio = "";

    public ObservableCollection<FilaConciliacion> Filas { get; } = new();

    [ObservableProperty] private string _resumen = "";

    partial void OnDesdeChanged(DateTime? value) { if (_listo) Cargar(); }
    partial void OnHastaChanged(DateTime? value) { if (_listo) Cargar(); }
    partial void OnProveedorChanged(string value) => Diferir();
    partial void OnFolioChanged(string value) => Diferir();
    partial void OnEstadoSelChanged(string value) { if (_listo) Cargar(); }

    /// <summary>Texto del botón "Guardar cambios", con la cuenta de filas editadas.</summary>
    [ObservableProperty] private string _guardarTexto = "Guardar cambios";
    /// <summary>True si hay columnas editadas esperando "Guardar cambios".</summary>
    [ObservableProperty] private bool _hayCambios;

    /// <summary>Mensajes de estado (errores y confirmaciones) en la barra de abajo.</summary>
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;

    /// <summary>Fila seleccionada en la grilla.</summary>
    [ObservableProperty] private FilaConciliacion? _filaSeleccionada;

    /// <summary>
    /// Sugerencias del buscador de productos: visibles solo cuando hay fila en
    /// edición con resultados.
    /// </summary>
    public ObservableCollection<SugerenciaConciliacion> Sugerencias { get; } = new();

    [ObservableProperty] private bool _sugerenciasVisibles;

    /// <summary>
    /// Fila cuyo buscador está abierto (foco) en este momento — donde aplica la
    /// navegación por teclado: flechas, Enter y clics en las sugerencias.
    /// </summary>
    [ObservableProperty] private FilaConciliacion? _filaActiva;

    [RelayCommand]
    private void Recargar() => Cargar();

    /// <summary>Lee la bandeja con los filtros actuales y prepara las propuestas.</summary>
    public void Cargar()
    {
        // The timer is stopped so that a debounced tick queued before this load does not trigger a
        // second reload.
        _debounce.Stop();
        CerrarSugerencias();
        FilaActiva = null;

        // Any unexpected option text falls back to the pending state.
        var estado = EstadoSel switch
        {
            "Todos" => "todos",
            "Conciliados" => "conciliados",
            _ => "pendiente"
        };
        // A cleared date filter is read as today.
        var (lineas, error) = ConciliacionService.Listar(
            Desde ?? DateTime.Today, Hasta ?? DateTime.Today, Proveedor, Folio, estado);

        Filas.Clear();
        foreach (var h in lineas)
        {
            var fila = new FilaConciliacion
            {
                DetId = h.DetId,
                CompraId = h.CompraId,
                FechaIso = h.Fecha,
                FechaTexto = FechaCorta(h.Fecha),
                Proveedor = h.Proveedor,
                Rut = h.Rut,
                Folio = h.Folio,
                TipoDoc = h.TipoDoc,
                DescProv = h.DescProv,
                PareceServicio = !h.Conciliado && EmparejadorCompras.PareceLineaServicio(h.DescProv),
                ProductoSelId = h.ProductoIdConciliado,
                ProductoSelNombre = h.ProductoNombre,
                ProductoConciliadoId = h.ProductoIdConciliado,
                Conciliado = h.Conciliado
            };
            // The number and search-text hooks are attached only after the initial values are
            // loaded onto the row.
            fila.CargarNumeros(h.Cantidad, h.CostoUnit);
            fila.FijarTextoBuscador(h.ProductoNombre);
            fila.AlEscribir = BuscarEnFila;
            fila.AlCambiar = ActualizarBotonGuardar;
            Filas.Add(fila);
        }
        // This summary is provisional. AplicarEmparejador recomputes it after removing
        // non-inventory rows.
        Resumen = Filas.Count > 0 ? $"({Filas.Count} ítems)" : "";
        if (error != null) Aviso(error, true);
        AplicarEmparejador();
        ActualizarBotonGuardar();
    }

    private void ActualizarBotonGuardar()
    {
        // Only edited columns count toward the button. Picked but unconciliated products do not.
        var n = Filas.Count(f => f.Dirty);
        HayCambios = n > 0;
        GuardarTexto = n > 0 ? $"Guardar cambios ({n})" : "Guardar cambios";
    }

    // ---------------------------------------------------------- confirmación

    /// <summary>Confirmación propia de la pantalla.</summary>
    [ObservableProperty] private bool _confirmAbierto;
    [ObservableProperty] private string _confirmTitulo = "";
    [ObservableProperty] private string _confirmMensaje = "";
    [ObservableProperty] private string _confirmBoton = "Aceptar";
    [ObservableProperty] private bool _confirmPeligro;
    private Action? _accionConfirmada;

    // ----------------------------------------- los números del emparejador

    [ObservableProperty] private bool _verNoInventario;

    partial void OnVerNoInventarioChanged(bool value) { if (_listo) Cargar(); }

    /// <summary>Cuántas propuestas de la vista son seguras: "Aceptar las seguras" las lleva todas al inventario.</summary>
    [ObservableProperty] private int _segurasCount;

    partial void OnSegurasCountChanged(int value)
    {
        OnPropertyChanged(nameof(TextoSeguras));
        OnPropertyChanged(nameof(HaySeguras));
    }

    /// <summary>Cuántos proveedores de la vista aún sin decidir: el aviso de arriba los cuenta y ofrece el modal.</summary>
    [ObservableProperty] private int _sinDecidir;

    partial void OnSinDecidirChanged(int value)
    {
        OnPropertyChanged(nameof(HaySinDecidir));
        OnPropertyChanged(nameof(TextoSinDecidir));
    }

    /// <summary>RUT normalizados de los proveedores sin decidir que hay en la vista.</summary>
    private HashSet<string> _rutsVista = new();

    /// <summary>Texto del aviso de búsqueda por IA en curso.</summary>
    [ObservableProperty] private string _textoIa = "";

    /// <summary>Si hay una búsqueda por IA en curso.</summary>
    private bool _iaLanzada;

    // ----------------------------------------- no es de inventario / proveedores

    [ObservableProperty] private bool _modalNoInvAbierto;
    [ObservableProperty] private FilaConciliacion? _filaNoInv;

    partial void OnFilaNoInvChanged(FilaConciliacion? value) => OnPropertyChanged(nameof(TextoNoInv));

    public string TextoNoInv => FilaNoInv is null ? "" : "«" + FilaNoInv.DescProv + "» de " + FilaNoInv.Proveedor;

    /// <summary>Abre el modal para marcar la fila como "no es de inventario".</summary>
    public void PedirNoInventario(FilaConciliacion f)
    {
        FilaNoInv = f;
        ModalNoInvAbierto = true;
    }

    [RelayCommand]
    private void CerrarNoInv()
    {
        ModalNoInvAbierto = false;
        FilaNoInv = null;
    }

    /// <summary>
    /// Marca como no inventario al proveedor entero o solo la descripción (de
    /// este proveedor o de todos), recarga la bandeja y avisa.
    /// </summary>
    [RelayCommand]
    private void MarcarNoInventario(string? alcance)
    {
        var fila = FilaNoInv;
        if (fila is null) return;

        if (alcance == "proveedor")
            EmparejadorCompras.MarcarProveedor(fila.Rut, fila.Proveedor, false);
        else
            EmparejadorCompras.MarcarServicio(fila.Rut, fila.DescProv, alcance == "todos");

        ModalNoInvAbierto = false;
        FilaNoInv = null;
        Cargar();
        Aviso(alcance == "proveedor"
            ? fila.Proveedor + " ya no es de inventario: sus líneas dejan de aparecer (las ves con «Ver también lo que no es inventario»)."
            : "Listo: esa descripción no es inventario y deja de aparecer.", false);
    }

    // ------------------------------------------------ propuestas y producto

    /// <summary>
    /// Quita lo que no es inventario, pide y coloca las propuestas de producto
    /// para lo no conciliado y cuenta los proveedores sin decidir.
    /// </summary>
    private void AplicarEmparejador()
    {
        try
        {
            // Lo que NO es inventario se quita de la vista (salvo con «Ver también
            // lo que no es inventario») y no se piden propuestas para ello.
            if (!VerNoInventario)
            {
                using var con = Db.Open();
                var noInv = EmparejadorCompras.NoInventario(con);
                var servicios = EmparejadorCompras.ServiciosMarcados(con);
                // The matches are copied to a list before removal, because the collection cannot
                // change while it is being enumerated. Conciliated rows always stay visible.
                foreach (var f in Filas.Where(f => !f.Conciliado
                    && (noInv.Contains(EmparejadorCompras.NormRut(f.Rut)) || EmparejadorCompras.EsServicio(servicios, f.Rut, f.DescProv)))
                    .ToList())
                    Filas.Remove(f);
            }

            // Las propuestas se piden solo para lo no conciliado.
            var pendientes = Filas.Where(f => !f.Conciliado).Select(f => f.DetId).ToList();
            EmparejadorCompras.ProponerPendientes(pendientes, soloNuevas: false);
            var props = EmparejadorCompras.Propuestas(pendientes);
            foreach (var f in Filas)
                if (props.TryGetValue(f.DetId, out var p))
                {
                    f.PropuestaNombre = p.Nombre;
                    f.PropuestaOrigen = p.Origen;
                    f.PropuestaNivel = p.Nivel;
                    f.PropuestaId = p.ProductoId;
                }

            // Only rows that have a proposal and count as safe feed the bulk button.
            SegurasCount = Filas.Count(f => f.TienePropuesta && f.EsSegura);

            // Proveedores de la vista sin decidir (los que no — luz, internet,
            // arriendo —, fuera): el aviso que los cuenta y ofrece el modal.
            using (var conT = Db.Open())
            {
                var tipos = EmparejadorCompras.TiposProveedor(conT);
                // Empty normalized RUTs and suppliers that already have a type are left out of the
                // undecided count.
                _rutsVista = Filas
                    .Where(f => !f.Conciliado)
                    .Select(f => EmparejadorCompras.NormRut(f.Rut))
                    .Where(r => r.Length > 0 && !tipos.ContainsKey(r))
                    .ToHashSet();
            }
            SinDecidir = _rutsVista.Count;
            // The summary is recomputed because rows may have been removed above.
            Resumen = Filas.Count > 0 ? $"({Filas.Count} ítems)" : "";
            LanzarIa();
        }
        catch (Exception ex)
        {
            Aviso("No se pudieron preparar las propuestas: " + ex.Message, true);
        }
    }

    /// <summary>
    /// La IA de respaldo: se lanza en segundo plano con las líneas que siguen sin
    /// propuesta y, cuando contesta, las propuestas se colocan solas. Lo que no
    /// tiene candidato se queda como estaba.
    /// </summary>
    private void LanzarIa()
    {
        if (_iaLanzada || !EmparejadorCompras.IaAutomatica || EmparejadorCompras.IaNoHabilitada
            || !PrivoRix.Services.NubeService.Conectada) return;

        var pendientes = EmparejadorCompras.PendientesParaIa();
        if (pendientes == 0) return;

        // This flag stops a second background run from starting while one is still in flight. It
        // is reset on the UI thread when the run finishes, including when it faults.
        _iaLanzada = true;
        TextoIa = $"La IA está revisando {pendientes} línea(s) sin propuesta…";
        // El progreso se vuelca a la cabecera a medida que avanza.
        Task.Run(() => EmparejadorCompras.ProponerConIa(2000, (h, t) =>
            Dispatcher.UIThread.Post(() => TextoIa = $"La IA está revisando las líneas sin propuesta: {h} de {t}…")))
            .ContinueWith(t => Dispatcher.UIThread.Post(() =>
            {
                _iaLanzada = false;
                // A faulted run clears the header text and skips placing proposals.
                if (t.IsFaulted) { TextoIa = ""; return; }
                var r = t.Result;
                // An error with nothing reviewed shows no text. An error after a partial run
                // reports the partial counts together with the error.
                TextoIa = r.NoHabilitada ? ""
                        : r.Error is not null
                            ? (r.Revisadas > 0
                                ? $"La IA revisó {r.Revisadas} línea(s) y propuso {r.Propuestas}; el resto queda para la próxima vez ({r.Error})."
                                : "")
                        : r.Revisadas > 0
                            ? $"La IA revisó {r.Revisadas} línea(s) y propuso producto para {r.Propuestas} (en ámbar: revísalas)."
                            : "";
                // Proposals are placed even after a partial error, so whatever the background run
                // stored is shown.
                PonerPropuestas();
            }));
    }

    /// <summary>
    /// Colocar en la pantalla lo que la IA propuso en segundo plano: solo a las
    /// líneas que no la tienen y no conciliadas.
    /// </summary>
    private void PonerPropuestas()
    {
        // Only unconciliated rows without a proposal are filled, so proposals already shown are
        // not replaced.
        var pend = Filas.Where(f => !f.Conciliado && f.PropuestaId == null).Select(f => f.DetId).ToList();
        if (pend.Count == 0) return;
        var props = EmparejadorCompras.Propuestas(pend);
        foreach (var f in Filas)
            if (f.PropuestaId == null && props.TryGetValue(f.DetId, out var p))
            {
                f.PropuestaNombre = p.Nombre;
                f.PropuestaOrigen = p.Origen;
                f.PropuestaNivel = p.Nivel;
                f.PropuestaId = p.ProductoId;
            }
        SegurasCount = Filas.Count(f => f.TienePropuesta && f.EsSegura);
    }

    // ------------------------------------- propuestas: los dos caminos

    /// <summary>El operario cree en la propuesta: va al buscador de la fila, sin conciliar.</summary>
    public void UsarPropuesta(FilaConciliacion f)
    {
        if (f.PropuestaId is null || f.Conciliado) return;
        f.ProductoSelId = f.PropuestaId;
        f.ProductoSelNombre = f.PropuestaNombre;
        f.FijarTextoBuscador(f.PropuestaNombre);
        SegurasCount = Filas.Count(x => x.TienePropuesta && x.EsSegura);
        ActualizarBotonGuardar();
    }

    [RelayCommand]
    private void AceptarSeguras()
    {
        var seguras = Filas.Where(f => f.TienePropuesta && f.EsSegura).ToList();
        if (seguras.Count == 0)
        {
            Aviso("No hay propuestas seguras en lo que estás viendo.", true);
            return;
        }
        PedirConfirmacion("Aceptar las seguras",
            $"Se llevarán al inventario {seguras.Count} línea(s) con el producto que ya emparejaste antes con ese proveedor (o cuyo código coincide). Las demás quedan para revisar.",
            "Sí, conciliar", false,
            () =>
            {
                foreach (var f in seguras) UsarPropuesta(f);
                ConciliarSeleccion();
                // This recounts after the bulk conciliation, since conciliated rows no longer
                // count as safe.
                SegurasCount = Filas.Count(x => x.TienePropuesta && x.EsSegura);   // lo conciliado sale de la cola
            });
    }

    /// <summary>
    /// Recalcula las propuestas de todo lo pendiente, recarga la bandeja y
    /// resume el resultado.
    /// </summary>
    [RelayCommand]
    private void ProponerDeNuevo()
    {
        var r = EmparejadorCompras.ProponerPendientes(null, soloNuevas: true);
        Cargar();
        Aviso($"Propuestas recalculadas: {r.Seguras} seguras, {r.Propuestas} por revisar y {r.SinPropuesta} sin propuesta"
            + (r.ProveedoresOmitidos > 0 ? $" ({r.ProveedoresOmitidos} línea(s) no son de inventario)." : "."), false);
    }

    // ------- modal de proveedores: ¿estos para qué se usan? ---------------------

    [ObservableProperty] private bool _modalProveedoresAbierto;
    [ObservableProperty] private bool _soloSinDecidir = true;
    [ObservableProperty] private bool _soloDeLaVista;
    private bool _llenando;
    private List<EmparejadorCompras.ProveedorCompras> _provs = new();

    public ObservableCollection<ProveedorConciliacion> Proveedores { get; } = new();

    partial void OnSoloSinDecidirChanged(bool value) => LlenarProveedores();
    partial void OnSoloDeLaVistaChanged(bool value) => LlenarProveedores();

    [RelayCommand]
    private void AbrirProveedores()
    {
        _provs = EmparejadorCompras.ProveedoresDeCompras();
        // With this flag set, the two property assignments below do not each refill the list. A
        // single fill runs afterwards.
        _llenando = true;
        // Solo los sin decidir, si hay alguno con líneas pendientes.
        SoloSinDecidir = _provs.Any(p => p.Inventario == null && p.Pendientes > 0);
        SoloDeLaVista = _rutsVista.Count > 0;
        _llenando = false;
        LlenarProveedores();
        ModalProveedoresAbierto = true;
    }

    /// <summary>
    /// Llena la lista del modal con los filtros vigentes: primero los que parecen
    /// de servicios y están sin decidir, después por pendientes.
    /// </summary>
    private void LlenarProveedores()
    {
        if (_llenando) return;
        Proveedores.Clear();
        foreach (var p in _provs
            .Where(p => (!SoloSinDecidir || (p.Inventario == null && p.Pendientes > 0))
                     && (!SoloDeLaVista || _rutsVista.Contains(EmparejadorCompras.NormRut(p.Rut))))
            .OrderByDescending(p => p.PareceServicio && p.Inventario == null)
            .ThenByDescending(p => p.Pendientes))
        {
            var prov = new ProveedorConciliacion
            {
                Rut = p.Rut,
                Nombre = p.Nombre,
                Facturas = p.Facturas,
                Pendientes = p.Pendientes,
                PareceServicio = p.PareceServicio,
                Ejemplos = string.Join(" · ", p.Ejemplos),
                Estado = ProveedorConciliacion.Opciones[p.Inventario == true ? 1 : p.Inventario == false ? 2 : 0]
            };
            prov.AlCambiar = x => EmparejadorCompras.MarcarProveedor(x.Rut, x.Nombre, x.Inventario);
            prov.Listo();
            Proveedores.Add(prov);
        }
    }

    /// <summary>
    /// Marca como «no es de inventario» los proveedores de la lista que parecen
    /// de servicios y aún no se han decidido.
    /// </summary>
    [RelayCommand]
    private void MarcarSugeridos()
    {
        var n = 0;
        foreach (var p in Proveedores.Where(p => p.PareceServicio && p.Inventario == null))
        {
            p.Estado = ProveedorConciliacion.Opciones[2];   // no es de inventario
            n++;
        }
        Aviso(n > 0 ? $"{n} proveedor(es) marcados como «no es de inventario»." : "No hay proveedores sugeridos sin decidir.", false);
    }

    [RelayCommand]
    private void CerrarProveedores()
    {
        ModalProveedoresAbierto = false;
        Cargar();   // la vista se reordena con los inventarios ya decididos
    }

    /// <summary>
    /// Al escribir en el buscador de la fila: esa fila pasa a ser la activa y se
    /// buscan los productos que coinciden.
    /// </summary>
    private void BuscarEnFila(FilaConciliacion fila)
    {
        FilaActiva = fila;
        Buscar(fila);
    }

    /// <summary>
    /// El buscador de la fila toma el foco: si había otro abierto se cierra su
    /// lista, y si ya hay texto escrito se vuelve a buscar.
    /// </summary>
    public void EnfocarBuscador(FilaConciliacion fila)
    {
        // Switching rows closes the previous row's list, so its suggestions cannot be applied to
        // the new row.
        if (!ReferenceEquals(FilaActiva, fila)) CerrarSugerencias();
        FilaActiva = fila;
        // Focusing a row whose search box is empty or only spaces does not run a search.
        if (fila.BuscarTexto.Trim().Length > 0) Buscar(fila);
    }

    private void Buscar(FilaConciliacion fila)
    {
        Sugerencias.Clear();
        _indice = -1;
        List<ProductoSugerido> encontrados;
        try
        {
            encontrados = ConciliacionService.BuscarProductos(fila.BuscarTexto);
        }
        catch (Exception ex)
        {
            Aviso("Error consultando productos: " + ex.Message, true);
            encontrados = new List<ProductoSugerido>();
        }
        foreach (var p in encontrados)
            Sugerencias.Add(new SugerenciaConciliacion { Id = p.Id, Codigo = p.Codigo, Nombre = p.Nombre });
        SugerenciasVisibles = Sugerencias.Count > 0;
    }

    /// <summary>
    /// Flecha arriba/abajo sobre la lista de sugerencias: mueve la resaltada,
    /// dando la vuelta en los extremos.
    /// </summary>
    private int _indice = -1;
    public int IndiceSugerencia => _indice;

    public void MoverSugerencia(int paso)
    {
        if (Sugerencias.Count == 0) return;
        // With no highlight yet, a forward step goes to the first suggestion and a backward step
        // to the last. After that, the double modulo keeps the index non-negative. With 5
        // suggestions at index 0 and paso -1: ((-1 % 5) + 5) % 5 = 4. At index 4 with paso +1 it
        // gives 0.
        _indice = _indice < 0
            ? (paso > 0 ? 0 : Sugerencias.Count - 1)
            : ((_indice + paso) % Sugerencias.Count + Sugerencias.Count) % Sugerencias.Count;
        for (int i = 0; i < Sugerencias.Count; i++)
            Sugerencias[i].Activa = i == _indice;
    }

    /// <summary>
    /// Enter en el buscador: elige la sugerencia resaltada o, sin ninguna
    /// resaltada, la primera de la lista.
    /// </summary>
    public void ElegirConEnter()
    {
        if (Sugerencias.Count == 0) return;
        // With no highlighted suggestion, Enter picks the first one.
        ElegirSugerencia(Sugerencias[_indice >= 0 ? _indice : 0]);
    }

    public void ElegirSugerencia(SugerenciaConciliacion s)
    {
        // The active row is captured before the list is closed. With no active row, the pick is
        // discarded.
        var fila = FilaActiva;
        CerrarSugerencias();
        if (fila == null) return;
        fila.ProductoSelId = s.Id;
        fila.ProductoSelNombre = s.Nombre;
        fila.FijarTextoBuscador(s.Nombre);   // el texto pasa a ser la selección confirmada
        ActualizarBotonGuardar();
    }

    public void CerrarSugerencias()
    {
        Sugerencias.Clear();
        _indice = -1;
        SugerenciasVisibles = false;
    }

    /// <summary>
    /// Salir del buscador: que la lista se vaya y que el texto vuelva a ser el
    /// del producto elegido.
    /// </summary>
    public void SalirBuscador(FilaConciliacion fila)
    {
        CerrarSugerencias();
        // Leaving the search box without choosing restores the text of the chosen product, or an
        // empty string if none is chosen.
        if (fila.BuscarTexto != fila.ProductoSelNombre)
            fila.FijarTextoBuscador(fila.ProductoSelNombre);
    }

    /// <summary>
    /// "Agregar producto": se va a la pantalla de productos para crear el que
    /// falta. Lo ya conciliado está en la base, pero los cambios sin guardar y
    /// lo elegido sin conciliar se pierden: por eso, si hay algo pendiente, lo
    /// pregunta antes.
    /// </summary>
    public void AgregarProducto(FilaConciliacion fila)
    {
        // Without a navigation callback, the action does nothing.
        if (_irA == null) return;
        if (HayTrabajoPendiente)
        {
            PedirConfirmacion("Agregar producto",
                "Tienes cambios sin guardar o productos elegidos sin conciliar en la bandeja. Si vas a Productos se perderán. ¿Continuar?",
                "Ir a Productos", false, () => _irA("Productos"));
            return;
        }
        _irA("Productos");
    }

    /// <summary>
    /// El botón de la derecha es "Quitar" hasta que la fila está conciliada y
    /// entonces pasa a "Reversar", que pide confirmación. Mientras la reversión
    /// va corriendo, la fila queda marcada (FilaConciliacion.Revirtiendo).
    /// </summary>
    public void QuitarOReversar(FilaConciliacion fila)
    {
        // For an unconciliated row, the pick is only cleared locally. Nothing is written to the
        // database.
        if (!fila.Conciliado)
        {
            fila.ProductoSelId = null;
            fila.ProductoSelNombre = "";
            fila.FijarTextoBuscador("");
            ActualizarBotonGuardar();
            return;
        }
        PedirConfirmacion("Revertir conciliación",
            "¿Revertir la conciliación de esta fila?", "Sí, revertir", true,
            () => Revertir(fila));
    }

    private void Revertir(FilaConciliacion fila)
    {
        fila.Revirtiendo = true;
        // The third element of the result is the error text, which is null on success.
        var err = ConciliacionService.Revertir(new[] { fila.DetId }, true).Item3;
        fila.Revirtiendo = false;
        if (err != null) { Aviso(err, true); return; }
        // If other rows still hold unsaved edits or unconciliated picks, a full reload would
        // discard them. Only this row is re-synced in that case.
        if (Filas.Any(f => !ReferenceEquals(f, fila) && (f.Dirty || f.Pendiente)))
            SincronizarConBase(new[] { fila });
        else
            Cargar();
        Aviso("Conciliación revertida.", false);
    }

    /// <summary>
    /// Botón de abajo del todo: guarda las columnas editadas (cantidad y costo)
    /// de las filas con cambios; el mensaje cuenta las guardadas y las omitidas.
    /// </summary>
    [RelayCommand]
    private void GuardarCambios()
    {
        var cambiadas = Filas.Where(f => f.Dirty).ToList();
        // With no dirty rows, the service is not called.
        if (cambiadas.Count == 0)
        {
            Aviso("No hay cambios pendientes por guardar.", true);
            return;
        }
        var (filas, omitidas, err) = ConciliacionService.GuardarDetalle(
            cambiadas.Select(f => (f.DetId, f.Cantidad, f.CostoUnit)).ToList());
        if (err != null) { Aviso(err, true); return; }
        // Rows are marked clean only after a successful save.
        foreach (var f in cambiadas) f.Consolidar();
        ActualizarBotonGuardar();
        Aviso($"Cambios guardados: {filas}. Omitidos: {omitidas}.", false);
    }

    /// <summary>
    /// Botón de abajo del todo: <b>0)</b> revierte las filas conciliadas cuyo
    /// producto se cambió o se quitó; <b>1)</b> graba cada fila elegida en
    /// <c>proveedor_producto_map</c> para que los próximos imports salgan solos;
    /// <b>2)</b> mueve las filas elegidas con cantidad positiva al inventario.
    /// </summary>
    [RelayCommand]
    private void ConciliarSeleccion()
    {
        // Olvidar lo marcado sin propuesta ANTES de mirar nada.
        EmparejadorCompras.OlvidarSinPropuesta();
        CerrarSugerencias();   // la página ya tocada, sin buscador abierto debajo
        // Lo editado (cantidad, costo) se guarda primero.
        var sucias = Filas.Where(f => f.Dirty).ToList();
        if (sucias.Count > 0)
        {
            var errCols = ConciliacionService.GuardarDetalle(
                sucias.Select(f => (f.DetId, f.Cantidad, f.CostoUnit)).ToList()).Item3;
            if (errCols != null) { Aviso(errCols, true); return; }
            // Rows are consolidated only after the save succeeds, so a failed save leaves them
            // marked as dirty.
            foreach (var f in sucias) f.Consolidar();
            ActualizarBotonGuardar();
        }

        // Filas elegidas sin conciliar y las conciliadas que se APARTAN: sin
        // producto elegido, o con uno distinto del conciliado.
        var pendientes   = Filas.Where(f => f.Pendiente).ToList();
        var cambioProd   = Filas.Where(f => f.Conciliado
                                          && (!f.ProductoSelId.HasValue || f.ProductoSelId != f.ProductoConciliadoId)).ToList();
        // A row can appear in both lists. Distinct keeps each row once, so the final sync does not
        // read it twice.
        var toMover      = pendientes.Concat(cambioProd).Distinct().ToList();
        // This check runs after the column save, so edits are kept even when there is nothing to
        // conciliate.
        if (pendientes.Count == 0 && cambioProd.Count == 0)
        {
            Aviso("No hay cambios para conciliar.", true);
            return;
        }

        // PASO 0: apartar lo que estaba conciliado y se elige distinto.
        if (cambioProd.Count > 0)
        {
            // Conciliations that move away from their product are reverted before any new movement
            // is registered. If the revert fails, nothing else runs, and the touched rows are
            // re-read so the screen matches the database.
            var errRev = ConciliacionService.Revertir(cambioProd.Select(f => f.DetId).ToList(), true).Item3;
            if (errRev != null)
            {
                SincronizarConBase(toMover);
                Aviso(errRev, true);
                return;
            }
        }

        // PASO 1: guardar el vínculo fila→producto de las filas elegidas.
        if (pendientes.Count > 0)
            ConciliacionService.GuardarMapas(pendientes
                .Select(f => (f.Rut, f.Proveedor, f.DescProv, f.ProductoSelId!.Value)));

        // Filas que van a mover: elegidas y con cantidad positiva.
        var filasMover = pendientes
            .Where(f => f.ProductoSelId.HasValue && f.Cantidad > 0)
            .ToList();
        // At this point the mappings from step 1 and any reverts from step 0 are already written.
        // Only the stock movement is skipped, and the rows are re-synced to show that partial
        // state.
        if (pendientes.Count > 0 && filasMover.Count == 0)
        {
            SincronizarConBase(toMover);
            Aviso("No hay filas con producto elegido para mover a inventario.", true);
            return;
        }

        // PASO 2: mover filas elegidas al inventario …
        string keyMensaje;
        if (pendientes.Count > 0)
        {
            var (filas, omitidas, _, errMover) = ConciliacionService.Registrar(
                filasMover.Select(f => (f.DetId, f.ProductoSelId!.Value)).ToList());
            if (errMover != null)
            {
                SincronizarConBase(toMover);
                Aviso(errMover, true);
                return;
            }
            keyMensaje = $"Movimientos registrados: {filas}. Omitidos: {omitidas}";
        }
        else
        {
            // Reached only when nothing is pending and the work was purely reverting changed
            // products.
            keyMensaje = $"Conciliaciones revertidas: {cambioProd.Count}.";
        }

        // … y releer de la base el estado de las filas tocadas.
        SincronizarConBase(toMover);
        Aviso(keyMensaje, false);
    }

    private void SincronizarConBase(IReadOnlyCollection<FilaConciliacion> filas)
    {
        var estados = ConciliacionService.Estados(filas.Select(f => f.DetId));
        foreach (var f in filas)
            if (estados.TryGetValue(f.DetId, out var est))
            {
                f.Conciliado = est.conciliado;
                // After a revert, the row's selected product is left as it was. Only the
                // conciliated id is cleared.
                f.ProductoConciliadoId = est.conciliado ? est.productoId : null;
                if (est.conciliado)
                {
                    f.ProductoSelId = est.productoId;
                    f.ProductoSelNombre = est.producto;
                    f.FijarTextoBuscador(est.producto);
                }
            }
        ActualizarBotonGuardar();
    }

    private void PedirConfirmacion(string titulo, string mensaje, string boton, bool peligro, Action accion)
    {
        // The suggestion list is closed first because its overlay would otherwise cover the
        // confirmation.
        CerrarSugerencias();   // que su overlay no tape la confirmación
        ConfirmTitulo = titulo;
        ConfirmMensaje = mensaje;
        ConfirmBoton = boton;
        ConfirmPeligro = peligro;
        _accionConfirmada = accion;
        ConfirmAbierto = true;
    }

    [RelayCommand]
    private void AceptarConfirmacion()
    {
        ConfirmAbierto = false;
        // The pending action is cleared before it is invoked, so a callback can open a new
        // confirmation without that confirmation being wiped afterwards.
        var a = _accionConfirmada;
        // Cancelling also drops the stored action, so it cannot run later.
        _accionConfirmada = null;
        a?.Invoke();
    }

    [RelayCommand]
    private void CancelarConfirmacion()
    {
        ConfirmAbierto = false;
        _accionConfirmada = null;
    }

    private void Aviso(string texto, bool error)
    {
        Estado = texto;
        EstadoEsError = error;
    }

    // =====================================================================
    // Helpers de formato.
    // =====================================================================

    /// <summary>
    /// Redondea a <paramref name="d"/> decimales, corta los ceros finales (y el
    /// punto si queda colgando) y usa coma como separador decimal.
    /// </summary>
    public static string ANum(double v, int d)
    {
        // NaN and infinities become empty text. This matches LeerDecimal, which returns NaN for
        // unreadable input.
        if (double.IsNaN(v) || double.IsInfinity(v)) return "";
        // Rounding is away from zero before formatting. ANum(2.345, 2) gives "2,35". ANum(2.5, 2)
        // formats as "2.50", trims to "2.5" and returns "2,5". ANum(3.0, 2) returns "3".
        var s = Math.Round(v, d, MidpointRounding.AwayFromZero)
                    .ToString("F" + d, System.Globalization.CultureInfo.InvariantCulture);
        // Trimming happens only when a decimal point exists, so integers such as "100" keep their
        // zeros.
        if (s.Contains('.')) s = s.TrimEnd('0').TrimEnd('.');
        return s.Replace('.', ',');
    }

    /// <summary>
    /// Parser decimal tolerante: acepta coma o punto como separador y, con
    /// ambos, manda el último. Devuelve <c>NaN</c> si no se pudo leer nada.
    /// </summary>
    public static double LeerDecimal(string raw)
    {
        // All whitespace is removed first, so "1 234,5" reads as "1234,5". A null input is treated
        // as empty and returns NaN.
        var s = Regex.Replace((raw ?? "").Trim(), @"\s+", "");
        if (s.Length == 0) return double.NaN;
        // With both separators, the one that appears last is the decimal mark and the other is
        // dropped as a thousands separator. "1.234,5" → 1234.5 and "1,234.5" → 1234.5. With only a
        // comma, the comma is the decimal mark, so "1,234" reads as 1.234, not 1234.
        if (s.Contains(',') && s.Contains('.'))
            s = s.LastIndexOf(',') > s.LastIndexOf('.')
                ? s.Replace(".", "").Replace(',', '.')
                : s.Replace(",", "");
        else if (s.Contains(',')) s = s.Replace(',', '.');
        // Infinite results count as unreadable, so callers get NaN for both bad text and overflow.
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out var d)
               && !double.IsInfinity(d)
            ? d : double.NaN;
    }

    /// <summary>"yyyy‑mm‑dd …" (SQLite) → "dd‑mm‑yy" para la columna Fecha.</summary>
    public static string FechaCorta(string iso)
    {
        // Only the first ten characters are split, so any time part is ignored. The result keeps
        // the last two digits of the year. Input that does not split into three parts with a
        // four-digit first part is returned unchanged.
        var p = (iso.Length >= 10 ? iso[..10] : iso).Split('-');
        return p.Length == 3 && p[0].Length == 4 ? $"{p[2]}-{p[1]}-{p[0][2..]}" : iso;
    }

    /// <summary>Texto del botón masivo, con conteo actualizado.</summary>
    public string TextoSeguras => SegurasCount > 0 ? $"Aceptar las seguras ({SegurasCount})" : "Aceptar las seguras";
    public bool HaySeguras => SegurasCount > 0;
    public bool HaySinDecidir => SinDecidir > 0;
    public string TextoSinDecidir
        => SinDecidir == 1
            ? "En lo que estás viendo hay 1 proveedor sin decidir: ¿lo usas para inventario? Si no (luz, internet, arriendo…), deja de aparecer aquí."
            : $"En lo que estás viendo hay {SinDecidir} proveedores sin decidir: ¿los usas para inventario? Los que no (luz, internet, arriendo…) dejan de aparecer aquí.";

}
