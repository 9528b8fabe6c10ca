using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using IOPath = System.IO.Path;

namespace PrivoRix.ViewModels;

public partial class VentasViewModel : ViewModelBase, IRefrescable
{
    /// <summary>Trae las listas de precio (con «Detallista») y la del cliente.</summary>
    void CargarListasPrecio(SqliteConnection cn)
    {
        // Read before ListasPrecio is replaced, so the reload can keep the cashier's current list.
        long actual = ListaPrecioSel?.Id ?? 0;
        var lista = new List<ListaPrecioItem> { new(0, "Detallista") };   // el base
        try { lista.AddRange(Services.ListasPrecioService.Listas(cn, true).Select(x => new ListaPrecioItem(x.Id, x.Nombre))); }
        catch { /* aún no existe la tabla: sigue sólo con «Detallista» */ }

        // Raised only for the two assignments that swap the list and its selection.
        _cargandoListas = true;
        ListasPrecio   = lista;
        // Keeps the same list by id if it still exists. lista[0] is always «Detallista», so the
        // fallback never fails.
        ListaPrecioSel = lista.FirstOrDefault(x => x.Id == actual) ?? lista[0];
        _cargandoListas = false;
        OnPropertyChanged(nameof(HayListasPrecio));
        CargarPreciosLista(cn);
    }

    /// <summary>Carga los precios de la lista elegida (vacía si es el Detallista).</summary>
    void CargarPreciosLista(SqliteConnection cn)
    {
        try
        {
            // Null, not empty, stands for retail. TienePrecioDeLista and PrecioCobrar both receive
            // this map.
            _preciosLista = ListaPrecioSel is { Id: > 0 } l
                ? Services.ListasPrecioService.PreciosDeLista(cn, l.Id) : null;
        }
        catch { _preciosLista = null; }
    }

    /// <summary>El precio que manda hoy en una línea: la lista elegida, y si el producto
    /// no está en ella, su precio detallista.</summary>
    double PrecioCobrar(long productoId, double precioDetallista) =>
        Services.ListasPrecioService.PrecioACobrar(_preciosLista, productoId, precioDetallista);

    /// <summary>Precios por cantidad de un producto. Comprueba antes si la lista elegida
    /// lo tiene; si la lista elegida no tiene sus tramos, usa los del detallista.</summary>
    IReadOnlyList<Services.PreciosCantidadService.Tramo> TramosDe(long productoId)
    {
        try
        {
            using var cn = Db.Open();
            // A list's own quantity tiers are used only when the list also has its own price for
            // the product. Otherwise the tiers would apply to the retail price while the line is
            // charged at a different list price.
            long? listaId = ListaPrecioSel is { Id: > 0 } l && TienePrecioDeLista(productoId) ? l.Id : null;
            var propios = Services.PreciosCantidadService.DeLista(cn, productoId, listaId);
            // If the chosen list has no tiers for this product, the retail tiers apply. When there
            // is no list, the first query already asked for the retail tiers and an empty result
            // stands.
            return propios.Count > 0 || listaId == null ? propios
                : Services.PreciosCantidadService.DeLista(cn, productoId, null);
        }
        catch { return Array.Empty<Services.PreciosCantidadService.Tramo>(); }
    }

    /// <summary>¿La lista elegida trae precio propio para este producto? Sólo mira el
    /// mapa de precios ya cargado: no toca la base.</summary>
    bool TienePrecioDeLista(long productoId) =>
        _preciosLista != null && _preciosLista.TryGetValue(productoId, out double p) && p > 0;

    /// <summary>Vuelve a cobrar el carro con la lista elegida. Sólo mueve las líneas
    /// cuyo precio está en automático; las que el cajero escribió a mano se respetan.</summary>
    void RepreciarCarro()
    {
        foreach (var it in Carro)
        {
            // A line whose unit price no longer matches its last automatic price within 0.0001 was
            // typed by the cashier, so it is left alone. Lines with no retail price (zero or less)
            // are skipped as well, since there is nothing to reprice them from.
            if (it.PrecioDetallista <= 0 || Math.Abs(it.PrecioUnitario - it.PrecioAuto) > 0.0001)
                continue;                                            // precio a mano
            double precio = PrecioCobrar(it.ProductoId, it.PrecioDetallista);
            it.PrecioBase   = precio;
            it.Tramos       = TramosDe(it.ProductoId);
            double auton    = PreciosCantidadService.PrecioPara(it.Tramos, it.Cantidad, precio);
            it.PrecioAuto   = auton;
            it.PrecioUnitario = auton;
        }
    }

    /// <summary>La lista que manda al cargar un doc es la del cliente (el Detallista,
    /// si no tiene).</summary>
    void AplicarListaDelCliente(long clienteId)
    {
        // Without loaded lists the selection stays as it is; the index 0 fallback below needs at
        // least «Detallista».
        if (!HayListasPrecio) return;
        long id = 0;
        try { using var cn = Db.Open(); id = Services.ListasPrecioService.ListaDeCliente(cn, clienteId) ?? 0; }
        catch { /* sin tabla de listas: queda el Detallista */ }
        ListaPrecioSel = ListasPrecio.FirstOrDefault(x => x.Id == id) ?? ListasPrecio[0];
    }

    /// <summary>La lista con que se cobra la venta que se está cerrando: la elegida, o
    /// ninguna si es el Detallista.</summary>
    long? ListaPrecioVenta => ListaPrecioSel is { Id: > 0 } l ? l.Id : null;

    /// <summary>Al cerrar la venta la lista vuelve a ser la de entrada.</summary>
    void VolverADetallista()
    {
        // Reassigned only when a real list is chosen, so closing a retail sale changes nothing.
        if (ListaPrecioSel is { Id: > 0 })
            ListaPrecioSel = ListasPrecio[0];
    }

    /// <summary>Un número listo para editar dentro de una caja: sin separador de miles
    /// (el cajero escribe "1500.5", no "1.500,5").</summary>
    static string NumeroEditable(double v) => v.ToString("0.##########", Cl);

    // --- líneas del carro ----------------------------------------------------
    // Al tocar una línea se abre un panel con tres cajas —cantidad, precio
    // unitario y descuento.

    /// <summary>¿Puede cambiar precios?</summary>
    public bool PuedeCambiarPrecio => Session.HasPerm("cambiar_precio");

    /// <summary>¿Puede dar descuentos?</summary>
    public bool PuedeDarDescuento => Session.HasPerm("acceso_descuento");

    /// <summary>La caja de cantidad queda abierta salvo en líneas de cantidad fija y
    /// salvo si la venta está ligada a una factura del SII.</summary>
    public bool LineaCantidadEditable =>
        LineaSel is { CantidadFija: false } && !EdicionSiiBloqueada;
    public bool LineaPrecioEditable => LineaSel != null && PuedeCambiarPrecio && !EdicionSiiBloqueada;
    public bool LineaDsctoEditable => LineaSel != null && PuedeDarDescuento && !EdicionSiiBloqueada;

    /// <summary>Abre el panel de una línea, con sus valores presentes.</summary>
    [RelayCommand]
    void AbrirLinea(ItemCarro? item)
    {
        // Ignores lines that are no longer in the cart, such as a stale click after a removal.
        if (item == null || !Carro.Contains(item)) return;
        LineaSel         = item;
        LineaCantidadTxt = NumeroEditable(item.Cantidad);
        LineaPrecioTxt   = NumeroEditable(item.PrecioUnitario);
        LineaDsctoTxt    = NumeroEditable(item.DescuentoPct);
        LineaAviso       = "";
        LineaAbierta     = true;
    }

    /// <summary>Cierra el panel de la línea.</summary>
    [RelayCommand]
    void CerrarLinea() { LineaAbierta = false; LineaAviso = ""; }

    /// <summary>Si la línea abierta salió del carro, cierra su panel: no se puede
    /// corregir lo que ya no está.</summary>
    void SoltarLineaSiSeFue()
    {
        if (LineaSel != null && !Carro.Contains(LineaSel))
        { LineaAbierta = false; LineaSel = null; }
    }

    /// <summary>Quita del carro la línea del panel abierto y lo cierra.</summary>
    [RelayCommand]
    void QuitarLineaAbierta()
    {
        var it = LineaSel;
        if (it == null) return;
        if (VistaMiniaturas) QuitarRapido(it); else Quitar(it);
        // Closes the panel only if the removal actually took the line out of the cart.
        SoltarLineaSiSeFue();
    }

    /// <summary>Un porcentaje de descuento a todo el carro, con un clic. Necesita la
    /// autorización de descuento.</summary>
    [RelayCommand]
    void AplicarDescuentoATodas()
    {
        EstadoEsError = true;
        if (!PuedeDarDescuento) { Estado = "No tienes permiso para dar descuentos."; return; }
        if (EdicionSiiBloqueada)
        { Estado = "La venta está ligada a una factura del SII: no se puede cambiar."; return; }
        if (Carro.Count == 0) { Estado = FormaWeb ? "No hay productos en la venta." : "El carro está vacío."; return; }
        // 0 and 100 are both accepted; 0 clears the discount on every line.
        if (!InvComun.LeerNumero(DescuentoTodasTxt, out double p) || p < 0 || p > 100)
        { Estado = "Escribe un descuento entre 0 y 100 %."; return; }
        // Iterates a copy so a setter that touches Carro cannot break the loop.
        foreach (var it in Carro.ToList()) it.DescuentoPct = p;
        DescuentoTodasTxt = "";
        EstadoEsError     = false;
        Estado = p == 0
            ? $"Se quitó el descuento de {Carro.Count} línea(s)."
            : $"Descuento de {p.ToString("0.##", Cl)} % aplicado a {Carro.Count} línea(s).";
    }

    // --- pestañas de venta --------------------------------------------------

    /// <summary>Hasta 9 pestañas de venta abiertas.</summary>
    public bool PuedeAgregarPestana => Pestanas.Count < 9;
    public bool VariasPestanas => Pestanas.Count > 1;

    /// <summary>Al mostrarse la venta, la pestaña actual ya refleja lo que está en
    /// pantalla; de ahí en adelante cada cambio se guarda al salir y al volver.</summary>
    void AsegurarPestana()
    {
        if (Pestanas.Count > 0) return;
        _pestanaActiva = new VentaAbierta { Numero = 1, EsActiva = true };
        Pestanas.Add(_pestanaActiva);
        ActualizarDetallePestana();
    }

    /// <summary>El detalle que se ve debajo del número en cada pestaña.</summary>
    void ActualizarDetallePestana()
    {
        if (_pestanaActiva == null) return;
        _pestanaActiva.Detalle = Carro.Count == 0 ? "Vacía" : TotalTexto;
    }

    /// <summary>Una venta con una factura del SII en curso no se cambia de pestaña.
    /// Avisa en lugar de cambiar en silencio.</summary>
    bool PuedeCambiarDeVenta()
    {
        // Any of the four invoice states blocks switching tabs or opening a new one.
        if (!ModoSii && !EdicionSiiBloqueada && !FacturaSiiPendiente && !FacturaSiiEmitida) return true;
        EstadoEsError = true;
        Estado = "Esta venta tiene una factura del SII en curso: termínala o quítala antes de cambiar de venta.";
        return false;
    }

    /// <summary>Abre una pestaña nueva en boleta, con el primer número libre, y guarda
    /// la que se deja.</summary>
    [RelayCommand]
    void NuevaPestana()
    {
        AsegurarPestana();
        if (!PuedeAgregarPestana || !PuedeCambiarDeVenta()) return;

        // The tab being left must be saved before _pestanaActiva is cleared, or its cart would be
        // lost to Resetear.
        GuardarEnPestana(_pestanaActiva!);
        _pestanaActiva   = null;     // la que se arma no es ninguna de las de arriba
        // Cleared after the save, so the tab left behind keeps its own draft id and the new sale
        // starts a fresh one.
        _borradorId      = 0;        // no pisa el borrador de la pestaña que se dejó

        // First free tab number from 1 to 9. PuedeAgregarPestana was checked above (fewer than 9
        // tabs), so one is free and First does not throw. Example: open tabs 1, 2 and 4 give n =
        // 3.
        int n = Enumerable.Range(1, 9)
                          .First(i => Pestanas.All(p => p.Numero != i));
        var nueva = new VentaAbierta { Numero = n };
        // Inserts the tab after every lower number so the strip stays ordered. With tabs 1, 2 and
        // 4 and n = 3, pos = 2.
        int pos = Pestanas.TakeWhile(p => p.Numero < n).Count();
        Pestanas.Insert(pos, nueva);

        Resetear();                  // carro, cliente, forma de pago y totales en cero
        PasarABoleta();              // queda lista para entrar de una vez
        Activar(nueva);
        AvisarPestanas();
    }

    /// <summary>Se queda en esa pestaña: la que se deja guarda el carro y el cliente
    /// antes de irse.</summary>
    [RelayCommand]
    void IrAPestana(VentaAbierta? p)
    {
        if (p == null || ReferenceEquals(p, _pestanaActiva) || !PuedeCambiarDeVenta()) return;
        if (_pestanaActiva != null) GuardarEnPestana(_pestanaActiva);
        _pestanaActiva = null;       // no se pisa con lo que se le está quitando encima
        TraerDePestana(p);
        Activar(p);
    }

    /// <summary>Cerrar una pestaña con carro pregunta primero: sus líneas se descartan
    /// sin guardar ninguna venta.</summary>
    [RelayCommand]
    void CerrarPestana(VentaAbierta? p)
    {
        if (p == null || Pestanas.Count <= 1) return;
        // The active tab's real lines are in Carro; its Items holds only the snapshot from its
        // last save.
        int items = ReferenceEquals(p, _pestanaActiva) ? Carro.Count : p.Items.Count;
        if (items == 0) { CerrarAhora(p); return; }
        Confirmar($"¿Cerrar la {p.Titulo}?",
            $"Se descartarán sus {items} línea(s); no se guarda ninguna venta.",
            "Cerrar venta", "Cancelar", () => CerrarAhora(p));
    }

    void Activar(VentaAbierta p)
    {
        foreach (var x in Pestanas) x.EsActiva = ReferenceEquals(x, p);
        _pestanaActiva = p;
        ActualizarDetallePestana();
    }

    void AvisarPestanas()
    {
        OnPropertyChanged(nameof(PuedeAgregarPestana));
        OnPropertyChanged(nameof(VariasPestanas));
    }

    void GuardarEnPestana(VentaAbierta p)
    {
        // Copies the list so clearing Carro later does not empty the tab. The line objects
        // themselves are shared, not duplicated.
        p.Items         = Carro.ToList();
        p.Tipo          = TipoSel;
        p.IdCliente     = IdCliente;
        p.Rut           = Rut;
        p.RazonSocial   = RazonSocial;
        p.Direccion     = Direccion;
        p.DocNumero     = DocNumero;
        p.Atencion      = Atencion;
        p.DetalleAdicional = DetalleAdicional;
        p.Condiciones   = Condiciones;
        p.ValidezDoc    = ValidezDoc;
        // La lista elegida viaja con su pestaña.
        p.ListaId       = ListaPrecioSel?.Id ?? 0;
        p.MedioId       = MedioSel?.Id ?? 0;
        p.MedioNombre   = MedioSel?.Nombre ?? "";
        p.Abonos        = _abonos;
        p.AbonoPuntosTotal = _abonoPuntosTotal;   // viaja con su pestaña
        p.Socio         = PuntosSocio;
        p.Saldo         = _puntosSaldo;
        p.Oferta        = PuntosOferta;
        p.OfertaClienteId = _ofertaClienteId;
        p.OfertaNombre  = _ofertaNombre;
        p.ModoFactura   = VrModoFactura;
        p.FactCliente   = _vrFactCliente;
        p.FactMedio     = _vrFactMedio;
        p.FactCobroAutorizado = _vrFactCobroAutorizado;
        p.BorradorId    = _borradorId;                // el borrador que esta pestaña está continuando
        p.Detalle       = Carro.Count == 0 ? "Vacía" : TotalTexto;
    }

    void TraerDePestana(VentaAbierta p)
    {
        // The flag stays raised only while fields are restored one by one. The finally lowers it
        // even if a setter throws.
        _restaurandoVenta = true;
        try
        {
            Carro.Clear();
            LimpiarPuntos();
            Buscar = "";
            if (ListasPrecio.Count > 0)                          // la lista con que vino cargada la venta
                ListaPrecioSel = ListasPrecio.FirstOrDefault(l => l.Id == p.ListaId) ?? ListasPrecio[0];
            if (TipoSel != p.Tipo) TipoSel = p.Tipo;
            ClienteSel     = null;
            IdCliente      = p.IdCliente;
            Rut            = p.Rut;
            RazonSocial    = p.RazonSocial;
            Direccion      = p.Direccion;
            DocNumero      = p.DocNumero;
            Atencion       = p.Atencion;
            DetalleAdicional = p.DetalleAdicional;
            Condiciones    = p.Condiciones;
            ValidezDoc     = p.ValidezDoc;
            foreach (var it in p.Items) Carro.Add(it);
            // The payment button must match both id and name. Failing that it falls back to
            // EFECTIVO, then to the first method; it can be null if there are none.
            var medio = MediosBotones.FirstOrDefault(m => m.Id == p.MedioId && m.Nombre == p.MedioNombre)
                        ?? Medios.FirstOrDefault(m => m.Nombre == "EFECTIVO")
                        ?? Medios.FirstOrDefault();
            ElegirMedio(medio);
            _abonos        = p.Abonos;      // viajan con su pestaña: si no, el total
            _abonoPuntosTotal = p.AbonoPuntosTotal;
            PuntosSocio    = p.Socio;       // volvería a cobrarse completo
            _puntosSaldo   = p.Saldo;
            _ofertaClienteId = p.OfertaClienteId;
            _ofertaNombre  = p.OfertaNombre;
            PuntosOferta   = p.Oferta;
            AvisarPuntos();
            VrModoFactura  = p.ModoFactura;
            _vrFactCliente = p.FactCliente;
            _vrFactMedio   = p.FactMedio;
            _vrFactCobroAutorizado = p.FactCobroAutorizado;
            _borradorId    = p.BorradorId;
            VrFactOcupado  = "";
            PintarClienteFactura();
            Estado         = "";
            EstadoEsError  = false;
        }
        finally { _restaurandoVenta = false; }
        // Runs after the flag is lowered and after every field, abono and points value is back in
        // place.
        RecalcularTotal();   // el total tiene que salir con lo de adentro, no con lo de afuera
    }

    // --- Puntos ---------------------------------------------------------------

    /// <summary>Puntos que la venta en curso gasta en su abono, si el medio elegido es
    /// el del abono.</summary>
    long PuntosCanjeActual =>
        ReferenceEquals(MedioSel, _medioAbono) && _abonos != null ? _abonos.Puntos : 0;

    /// <summary>Graba cuánto valían las líneas del carro al registrar el abono con
    /// puntos.</summary>
    void MarcarAbonoPuntos() =>
        _abonoPuntosTotal = Math.Round(Carro.Sum(i => i.Subtotal));

    public bool PuntosConSocio => PuntosSocio != null;
    public bool PuntosSinSocio => PuntosSocio == null;
    public bool PuntosSinNada => PuntosSocio == null && !PuntosOferta;

    public string PuntosOfertaTitulo =>
        PuntosOferta ? _ofertaNombre + " todavía no acumula puntos" : "";

    /// <summary>El guion para ofrecer el programa de puntos, con lo que sumaría esta
    /// compra si ya hay productos.</summary>
    public string PuntosOfertaGuion
    {
        get
        {
            if (!PuntosOferta) return "";
            long puntos = Carro.Count == 0 ? 0
                : PuntosService.Reglas().Select(r => PuntosService.Estimar(LineasDelCarro(false), r.MedioId))
                               .DefaultIfEmpty(0L).Max();
            string suma = puntos > 0
                ? " Con esta compra ya sumaría " + puntos.ToString("N0", Cl) + " puntos,"
                : " Sus compras suman puntos";
            return "Ofrécele: «¿Quiere inscribirse en nuestro programa de puntos?" + suma
                 + " y los canjea como descuento en sus próximas compras.»";
        }
    }

    public bool PuntosHayCanje => PuntosCanjeActual > 0;

    public string PuntosTitulo =>
        PuntosSocio != null ? PuntosSocio.Nombre + " · " + _puntosSaldo.ToString("N0", Cl) + " puntos" : "";

    public string PuntosSaldoTexto =>
        PuntosSocio != null ? "Socio · " + _puntosSaldo.ToString("N0", Cl) + " puntos" : "";

    /// <summary>Cuántos puntos puede usar el socio en esta compra.</summary>
    public long PuntosMaximoCanje =>
        PuntosSocio != null
            ? PuntosService.MaximoCanje(_puntosSaldo, Carro.Sum(i => i.Subtotal), PuntosService.Ajustes())
            : 0;

    public bool PuedeCanjear => PuntosSocio != null && Carro.Count > 0 && PuntosMaximoCanje > 0;

    public bool PuntosEnAbono => PuntosEnCaja && PuntosSocio != null;

    public double PuntosValor => PuntosService.Ajustes().ValorPunto;

    /// <summary>El aviso del abono con puntos: si le alcanza para canjear y hasta cuánto.</summary>
    public string PuntosAbonoTexto
    {
        get
        {
            if (PuntosSocio == null) return "";
            var ajustes = PuntosService.Ajustes();
            if (_puntosSaldo < ajustes.MinimoCanje)
                return $"Tiene {_puntosSaldo.ToString("N0", Cl)} puntos. Para canjear necesita {ajustes.MinimoCanje.ToString("N0", Cl)}.";
            long maximo = PuntosMaximoCanje;
            if (maximo > 0)
                return $"Tiene {_puntosSaldo.ToString("N0", Cl)} puntos · mínimo {ajustes.MinimoCanje.ToString("N0", Cl)} · en esta compra puede usar hasta {maximo.ToString("N0", Cl)} ({PuntosPesos(maximo)}).";
            return "Tiene " + _puntosSaldo.ToString("N0", Cl) + " puntos. Agrega productos para usarlos.";
        }
    }

    /// <summary>Lo que valen unos puntos, en pesos.</summary>
    public string PuntosPesos(long puntos) =>
        "$" + Math.Round(puntos * PuntosValor).ToString("N0", Cl);

    /// <summary>Los puntos escritos en una caja: sólo los dígitos, dentro del máximo
    /// que se puede canjear.</summary>
    public long PuntosDeTexto(string s) =>
        Math.Clamp(long.TryParse(new string((s ?? "").Where(char.IsDigit).ToArray()), out long n) ? n : 0,
                   0, PuntosMaximoCanje);

    /// <summary>Los puntos de esta compra según la forma de pago elegida.</summary>
    public string PuntosDetalle
    {
        get
        {
            if (PuntosSocio == null || !VentaService.EsVenta(TipoSel)) return "";
            var lineas = LineasDelCarro(false);
            long canje = PuntosCanjeActual;
            // Balance after this purchase's redemption, before adding what it earns.
            long queda = _puntosSaldo - canje;
            string pago = canje <= 0 ? "" : $"Paga con {canje.ToString("N0", Cl)} puntos ({PuntosPesos(canje)}) · ";
            if (Carro.Count == 0) return "Agrega productos para ver los puntos de esta compra.";
            string sugerencia = canje == 0 && PuntosMaximoCanje > 0
                ? " · Puede pagar con puntos: Abono → Puntos (hasta " + PuntosMaximoCanje.ToString("N0", Cl) + ")"
                : "";
            // A concrete method other than the points payment earns according to its own rule.
            if (MedioSel is { Id: > 0 } medio && !EsMedioAbono(medio))
            {
                long gana = PuntosService.Estimar(lineas, medio.Id);
                return $"{pago}+{gana.ToString("N0", Cl)} en esta compra · quedará con {(queda + gana).ToString("N0", Cl)}{sugerencia}";
            }
            // On credit no points are promised yet.
            if (MedioSel?.Nombre == "DEBE") return pago + "Los puntos se suman cuando se pague." + sugerencia;
            // With no usable method chosen, the highest estimate across all rules is shown as "up
            // to".
            long hasta = PuntosService.Reglas().Select(r => PuntosService.Estimar(lineas, r.MedioId))
                                       .DefaultIfEmpty(0L).Max();
            return $"{pago}Hasta +{hasta.ToString("N0", Cl)} en esta compra, según la forma de pago{sugerencia}";
        }
    }

    void AvisarPuntos()
    {
        foreach (var nombre in new[]
                 {
                     nameof(PuntosTitulo), nameof(PuntosSaldoTexto), nameof(PuntosDetalle),
                     nameof(PuedeCanjear), nameof(PuntosHayCanje), nameof(PuntosOfertaGuion),
                     nameof(PuntosMaximoCanje), nameof(PuntosEnAbono), nameof(PuntosAbonoTexto)
                 })
            OnPropertyChanged(nombre);
    }

    /// <summary>Vuelve a leer si los puntos están en la caja y el saldo del socio.</summary>
    void RefrescarPuntos()
    {
        PuntosEnCaja = PuntosService.EnCaja;
        // With points off at this register, every points state is cleared.
        if (!PuntosEnCaja) { LimpiarPuntos(); return; }
        if (PuntosSocio != null)
            _puntosSaldo = PuntosService.Saldo(PuntosSocio.ClienteId).Disponibles;
        AvisarPuntos();
    }

    /// <summary>Al elegir cliente: si es socio lo toma; si no, y se le puede ofrecer,
    /// deja la oferta a la vista.</summary>
    void TomarSocioDelCliente(long clienteId)
    {
        if (!PuntosEnCaja || clienteId <= 0) return;
        // Same client: nothing to do. A different client's member is dropped before looking up the
        // new one.
        if (PuntosSocio != null)
        {
            if (PuntosSocio.ClienteId == clienteId) return;
            QuitarSocio();
        }
        var socio = PuntosService.Socio(clienteId);
        if (socio != null) { UsarSocio(socio); return; }
        // The enrollment offer appears only on sale document types and only for clients the
        // service allows.
        if (!VentaService.EsVenta(TipoSel) || !PuntosService.SePuedeOfrecer(clienteId)) return;
        _ofertaClienteId = clienteId;
        // The trimmed business name, or a generic label when it is blank.
        _ofertaNombre    = RazonSocial.Trim().Length > 0 ? RazonSocial.Trim() : "El cliente";
        PuntosOferta     = true;
    }

    /// <summary>Si cambió el cliente, se van la oferta y el socio que eran de otro.</summary>
    void RevisarOferta(long clienteId)
    {
        // An offer or member tied to another client does not carry over to the new one.
        if (PuntosOferta && clienteId != _ofertaClienteId) PuntosOferta = false;
        if (PuntosSocio != null && PuntosSocio.ClienteId != clienteId) QuitarSocio();
    }

    [RelayCommand]
    void AceptarOferta()
    {
        if (!PuntosOferta) return;
        AbrirInscripcion();
    }

    [RelayCommand]
    void DeclinarOferta() => PuntosOferta = false;

    /// <summary>Toma al socio para la venta y, si hace falta, lo deja como cliente.</summary>
    void UsarSocio(SocioPuntos s)
    {
        PuntosOferta = false;
        PuntosSocio  = s;
        _puntosSaldo = PuntosService.Saldo(s.ClienteId).Disponibles;
        // If the member is in the client records it is selected or assigned from there. Otherwise
        // only the id, RUT and name are copied into the sale.
        if (IdCliente != s.ClienteId)
        {
            var c = ClientePorRut(s.Rut);
            if (c != null && c.Id == s.ClienteId)
            {
                ClienteSel = Clientes.FirstOrDefault(x => x.Id == c.Id);
                if (ClienteSel == null) AsignarCliente(c);
            }
            else
            {
                IdCliente   = s.ClienteId;
                Rut         = s.Rut;
                RazonSocial = s.Nombre;
            }
        }
        AvisarPuntos();
    }

    void LimpiarPuntos()
    {
        _puntosSaldo = 0;
        PuntosSocio  = null;
        PuntosOferta = false;
        AvisarPuntos();
    }

    /// <summary>Si la venta cambió después de registrar el abono con puntos, el abono
    /// se quita y hay que volver a registrarlo.</summary>
    void RevisarCanje()
    {
        if (PuntosCanjeActual > 0 && _abonos != null)
        {
            // The points payment is dropped if it now exceeds what may be redeemed, or if the cart
            // total moved by more than half a peso since it was recorded. For example, a payment
            // recorded at 10000 with the cart now at 10490 differs by 490 and is removed.
            if (_abonos.Puntos > PuntosMaximoCanje
                || Math.Abs(Math.Round(Carro.Sum(i => i.Subtotal)) - _abonoPuntosTotal) > 0.5)
            {
                QuitarAbonoConPuntos();
                EstadoEsError = true;
                Estado = "Cambió la venta: vuelve a registrar el abono con los puntos.";
            }
        }
        AvisarPuntos();
    }

    void QuitarAbonoConPuntos()
    {
        _abonos = null;
        // Unselecting the points method makes PuntosCanjeActual zero again.
        ElegirMedio(null);
    }

    // --- modal de puntos ------------------------------------------------------

    public bool PuedeInscribir => PmAcepta;
    /// <summary>
    /// In enrollment from a search, the RUT stays fixed; enrollment opened directly lets it be
    /// edited.
    /// </summary>
    public bool PmRutEditable => !PmInscribiendo || PmSoloInscribir;
    public string PmTitulo => PmSoloInscribir ? "Inscribir cliente" : "Acumular puntos";

    /// <summary>Abre el modal para buscar al socio, con el RUT de la venta.</summary>
    [RelayCommand]
    void AbrirPuntos()
    {
        PmRut           = Rut.Trim();
        PmNombre        = "";
        PmTelefono      = "";
        PmCorreo        = "";
        PmError         = "";
        PmAcepta        = false;
        PmAnalisis      = false;
        PmInscribiendo  = false;
        PmPideNombre    = false;
        PmSoloInscribir = false;
        _pmClienteId    = 0;
        PmCoincidencias.Clear();
        OnPropertyChanged(nameof(PmHayCoincidencias));
        PuntosModalAbierto = true;
        // Searches right away only when the sale already has a RUT.
        if (PmRut.Length > 0) BuscarSocio();
    }

    /// <summary>Abre el modal directo en la inscripción del cliente de la venta.</summary>
    [RelayCommand]
    void AbrirInscripcion()
    {
        var ajustes = PuntosService.ParaCliente();
        PmTextoPrograma       = ajustes.TextoPrograma;
        PmTextoConsentimiento = ajustes.TextoConsentimiento;
        PmTextoAnalisis       = ajustes.TextoAnalisis;
        PmError         = "";
        PmAcepta        = false;
        PmAnalisis      = false;
        _pmClienteId    = 0;
        PmNombre        = RazonSocial.Trim();
        PmTelefono      = "";
        PmCorreo        = "";
        PmPideNombre    = true;
        PmInscribiendo  = true;
        PmSoloInscribir = true;
        PmRut           = Rut.Trim();
        PuntosModalAbierto = true;
        RevisarRutInscripcion();
    }

    public bool PmHayCoincidencias => PmCoincidencias.Count > 0;

    public string PmEtiquetaBusqueda => PmSoloInscribir ? "RUT del cliente" : "RUT o nombre del socio";

    public string PmAyudaBusqueda => PmSoloInscribir ? "12.345.678-9" : "Ej.: 12.345.678-9 o Carmen Rojas";

    /// <summary>¿El texto parece un RUT? Sólo dígitos, puntos, guion y K.</summary>
    static bool PareceRut(string t) =>
        t.Trim().Length > 0 && t.Trim().All(c => char.IsDigit(c) || c is '-' or '.' or 'K' or 'k');
}
