using System.Threading.Tasks;
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using PrivoRix.Data;
using PrivoRix.Models;
using Avalonia.Media.Imaging;
using PrivoRix.Views;
using System.Collections.Generic;

namespace PrivoRix.ViewModels;

// Lo propio de las piezas VentasViewModel.PuntosCaja.cs, .InscripcionPuntos.cs y .FotosArticulo.cs, que quedan fuera del build porque
// repiten campos de VentasViewModel.cs/.Filtros.cs (y, en .FotosArticulo, VerSuper/Refrescar de otra variante).
public partial class VentasViewModel
{
    // ---- de VentasViewModel.PuntosCaja.cs ----
    private void BuscarCoincidencias(string texto)
    {
        PmCoincidencias.Clear();
        string s = (texto ?? "").Trim();
        // Fewer than two characters clears the list without querying, and the flag below is still
        // raised so the view hides the list.
        if (s.Length >= 2)
        {
            // parecido a RUT pero con pocos dígitos: aún no se listan nombres
            if (!PareceRut(s) || s.Count(char.IsDigit) >= 4)
                foreach (var r in PuntosService.BuscarSocios(s, 8))
                    PmCoincidencias.Add(r);
        }
        OnPropertyChanged(nameof(PmHayCoincidencias));
    }

    [RelayCommand]
    private void ElegirSocioPuntos(SocioPuntos s)
    {
        if (s == null) return;
        UsarSocio(s);
        PmCoincidencias.Clear();
        OnPropertyChanged(nameof(PmHayCoincidencias));
        PuntosModalAbierto = false;
    }

    /// <summary>El RUT que se escribe para buscar (o inscribir) puede ser de
    /// un titular YA inscrito: entonces vale ese socio. Si existe en la
    /// ficha sin inscribir, se usan sus datos para que NO se cree un
    /// cliente de más — el RUT ya está en el sistema.</summary>
    private void RevisarRutInscripcion()
    {
        PmError = "";
        _pmClienteId = 0;
        PmPideNombre = true;
        // The state is reset before the checks, so a closed dialog or an invalid tax ID leaves no
        // id or data from an earlier number behind.
        if (!PuntosModalAbierto || !ClienteSii.RutValido(PmRut)) return;
        var f = ClienteSii.BuscarLocal(PmRut);
        if (f == null) return;                          // RUT nuevo: todo normal
        // A tax ID already on file and enrolled takes that member for the sale and closes the
        // dialog, so a second enrollment for the same customer is never attempted.
        var inscrito = PuntosService.Socio(f.Id);       // ya inscrito: usar ese
        if (inscrito != null)
        {
            UsarSocio(inscrito);
            PmSoloInscribir = false;
            PuntosModalAbierto = false;
            EstadoEsError = false;
            Estado = $"{inscrito.Nombre} ya está inscrito: sus puntos quedan en esta venta.";
            return;
        }
        // existe (ficha), no está inscrito: NO pide nombre ni crea de nuevo
        _pmClienteId = f.Id;
        PmNombre = f.RazonSocial;
        PmTelefono = f.Telefono;
        PmCorreo = f.Email;
        PmPideNombre = false;
    }

    [RelayCommand]
    private void CerrarPuntos() { PmSoloInscribir = false; PuntosModalAbierto = false; }

    [RelayCommand]
    private void BuscarSocio()
    {
        PmError = "";
        if (!ClienteSii.RutValido(PmRut))
        {
            // no es RUT: puede ser parte del NOMBRE del socio (sin carnet a mano)
            if (!PareceRut(PmRut))
            {
                BuscarCoincidencias(PmRut);
                if (PmCoincidencias.Count == 1)
                    ElegirSocioPuntos(PmCoincidencias[0]);
                else
                    PmError = PmCoincidencias.Count > 1
                        ? "Hay varios socios con ese nombre: elige uno de la lista."
                        : "No hay socios con ese nombre. Si no está inscrito, escribe su RUT para inscribirlo.";
                return;
            }
            PmError = "Escribe un RUT válido o el nombre del socio.";
            return;
        }
        var f = ClienteSii.BuscarLocal(PmRut);
        if (f != null)
        {
            var s = PuntosService.Socio(f.Id);
            if (s != null) { UsarSocio(s); PuntosModalAbierto = false; return; }
        }
        // no está inscrito: desplegar INSCRIPCIÓN en la misma ventanita
        var ac = PuntosService.ParaCliente();
        PmTextoPrograma = ac.TextoPrograma;
        PmTextoConsentimiento = ac.TextoConsentimiento;
        PmTextoAnalisis = ac.TextoAnalisis;
        // Without a file record the id stays 0 and the name falls back to the checkout's customer
        // name, so enrollment has to ask for the name.
        _pmClienteId = f?.Id ?? 0;
        PmNombre = f?.RazonSocial ?? RazonSocial.Trim();
        PmTelefono = f?.Telefono ?? "";
        PmCorreo = f?.Email ?? "";
        // The name is only requested when there is no record or the record's name is blank.
        PmPideNombre = f == null || string.IsNullOrWhiteSpace(f.RazonSocial);
        PmInscribiendo = true;
    }

    [RelayCommand]
    private void Inscribir()
    {
        PmError = "";
        if (!ClienteSii.RutValido(PmRut)) { PmError = "Escribe un RUT válido."; return; }
        // Consent is required before anything is saved, so refusing it never creates a customer
        // record.
        if (!PmAcepta) { PmError = "El cliente debe aceptar para inscribirse."; return; }
        try
        {
            // The record is saved before enrolling because enrollment needs its id; if enrollment
            // then reports an error, the saved record stays and the dialog remains open with the
            // message.
            var (cid, _) = ClienteSii.Guardar(
                new FichaCliente { Rut = PmRut, RazonSocial = PmNombre, Telefono = PmTelefono, Email = PmCorreo },
                true);
            _pmClienteId = cid;
            var err = PuntosService.Inscribir(cid, PmAnalisis);
            if (err != null) { PmError = err; return; }
            var s = PuntosService.Socio(cid);
            if (s != null) UsarSocio(s);
            PmSoloInscribir = false;
            PuntosModalAbierto = false;
            EstadoEsError = false;
            Estado = "Cliente inscrito en el programa de puntos.";
        }
        catch (System.Exception ex) { PmError = ex.Message; }
    }

    [RelayCommand]
    private void QuitarSocio()
    {
        // quitar el socio también devuelve los puntos si se iban a usar
        if (PuntosCanjeActual > 0)
            QuitarAbonoConPuntos();
        LimpiarPuntos();
    }

    /// <summary>Puntos del cobro actual: socio y canje aplicado.
    /// Solo en ventas — en los demás tipos de documento no suman
    /// NI se descuenta el canje.</summary>
    private (long socioId, long canje) PuntosParaVenta(string tipo)
        => VentaService.EsVenta(tipo)
           ? (PuntosSocio?.ClienteId ?? 0L, PuntosCanjeActual)
           : (0L, 0L);

    /// <summary>Línea de puntos para el ticket impreso (vacía sin socio).</summary>
    private static string TextoPuntosVenta(long ventaId)
    {
        var r = PuntosService.Resumen(ventaId);
        // The leading space lets the line be appended to other ticket text; with no summary the
        // result is empty.
        return r == null ? "" : " " + PuntosService.ResumenTexto(r);
    }

    public TipoDocItem? TipoBotonSel
    {
        get => TiposBotones.FirstOrDefault(b => b.Tipo == TipoSel);
        set
        {
            // The setter only switches type when the chosen button differs, and it always
            // notifies, so a null or repeated choice snaps the selection back to the current type.
            if (value != null && value.Tipo != TipoSel)
                SeleccionarTipo(value);
            OnPropertyChanged(nameof(TipoBotonSel));
        }
    }

    // ---- Resumen del carro ----
    private double BrutoCarro => Carro.Sum(i => i.Cantidad * i.PrecioUnitario);

    /// <summary>
    /// Net divides each gross line by (1 + rate), with a negative rate clamped to zero, so a line
    /// of 2 × 1190 at 0.19 gives 2000 net and an exempt line passes through unchanged.
    /// </summary>
    private double NetoCarro => Carro.Sum(i => i.Cantidad * i.PrecioUnitario / (1 + Math.Max(0, i.IvaRate)));

    /// <summary>
    /// Discount is gross at list price minus the sum of line subtotals, rounded to whole pesos; it
    /// is zero when no line has a reduced subtotal.
    /// </summary>
    private double DescuentoCarro => Math.Round(BrutoCarro - Carro.Sum(i => i.Subtotal));

    public string ResumenNeto => "$" + Math.Round(NetoCarro).ToString("N0", Cl);

    /// <summary>
    /// VAT comes out as a remainder: rounded subtotal plus discount minus rounded net, which equals
    /// rounded gross minus rounded net. The three summary figures then add up exactly on screen
    /// instead of each being rounded on its own.
    /// </summary>
    public string ResumenIva =>
        "$" + (Math.Round(Carro.Sum(i => i.Subtotal)) + DescuentoCarro - Math.Round(NetoCarro)).ToString("N0", Cl);

    /// <summary>
    /// A positive discount is shown with a leading minus; zero or a negative value keep the plain
    /// "$" prefix.
    /// </summary>
    public string ResumenDescuento => (DescuentoCarro > 0 ? "-$" : "$") + DescuentoCarro.ToString("N0", Cl);

    public string ResumenIvaEtiqueta => "IVA (" + (_ivaRate * 100).ToString("0.##", Cl) + "%)";

    private void AvisarResumen()
    {
        foreach (var p in new[] { nameof(ResumenNeto), nameof(ResumenIva), nameof(ResumenDescuento), nameof(ResumenIvaEtiqueta) })
            OnPropertyChanged(p);
    }

    // ---- Cliente ----
    public string ClienteNombreTexto => RazonSocial.Trim();

    public string ClienteRutTexto => Rut.Trim().Length > 0 ? "RUT: " + Rut.Trim() : "";

    public string BotonClienteTexto =>
        IdCliente <= 0 && RazonSocial.Trim().Length <= 0 ? "Busca cliente" : "Cambiar cliente";

    private void AvisarCliente()
    {
        foreach (var p in new[] { nameof(ClienteNombreTexto), nameof(ClienteRutTexto), nameof(BotonClienteTexto) })
            OnPropertyChanged(p);
    }

    public string MasDatosTexto => MasDatosVisibles ? "Ocultar datos" : "Datos cliente";

    [RelayCommand]
    private void AlternarMasDatos() => MasDatosVisibles = !MasDatosVisibles;


    // ---- Navegación entre grillas (3 estados) ----
    public bool VistaLista => !VistaMiniaturas && !VistaSuper;
    public bool MostrarResultadosLista => MostrarResultados && !VistaSuper;
    public bool MostrarResultadosSuper => MostrarResultados && VistaSuper;

    public string PlaceholderSuper => EdicionSiiBloqueada
        ? PlaceholderBuscador
        : "Escanea o escribe el código o el nombre del producto (F4)";

    public string ArticulosTexto
    {
        get
        {
            int filas = Carro.Count;
            if (filas == 0) return "Sin productos";
            double unidades = Carro.Sum(i => i.Cantidad);
            string u = unidades.ToString("#,##0.###", Cl);
            // The unit count allows fractional quantities; the singular is used only when the
            // total is within 0.0001 of 1.
            return $"{filas} {(filas == 1 ? "producto" : "productos")} · {u} {(Math.Abs(unidades - 1) < 0.0001 ? "unidad" : "unidades")}";
        }
    }

    private void AvisarVista()
    {
        OnPropertyChanged(nameof(VistaLista));
        OnPropertyChanged(nameof(MostrarResultadosLista));
        OnPropertyChanged(nameof(MostrarResultadosSuper));
    }

    [RelayCommand]
    private void VerSuper() { VistaMiniaturas = false; VistaSuper = true; }

    public string VistaClave =>
        VistaSuper ? "super" :
        VistaMiniaturas ? "miniaturas" : "lista";

    public void AbrirEnVista(string clave)
    {
        // Any key other than "super" or "miniaturas" leaves the current view unchanged.
        switch (clave)
        {
            case "super": VerSuper(); break;
            case "miniaturas": VerMiniaturas(); break;
        }
    }

    // ---- de VentasViewModel.InscripcionPuntos.cs ----
    partial void OnEstadoBoletaSiiChanged(string value) => OnPropertyChanged(nameof(HayEstadoBoletaSii));

    partial void OnBorradoresNChanged(int value) => OnPropertyChanged(nameof(BorradoresTexto));

    partial void OnNcDireccionSiiSelChanged(SiiBridge.DireccionSii? value)
    {
        // A cleared selection keeps the address and commune already typed.
        if (value is null) return;
        NcDireccion = value.Direccion;
        NcComuna = value.Comuna;
    }

    partial void OnNcGiroSiiSelChanged(string? value)
    {
        // A null or empty line of business leaves the current one in place.
        if (!string.IsNullOrEmpty(value)) NcGiro = value;
    }

    partial void OnVrDocClienteTextoChanged(string value) => OnPropertyChanged(nameof(VrDocHayCliente));

    /// <summary>Búsqueda de productos mientras se teclea. En la vista de miniaturas
    /// se espera a que el operador deje de escribir antes de recargar el catálogo.</summary>
    partial void OnBuscarChanged(string value)
    {
        // In the thumbnail view each keystroke restarts a 200 ms timer, so the catalogue
        // reloads only once typing pauses for that long; the result list below is not filled
        // in this mode.
        if (VistaMiniaturas)
        {
            // The timer is created once and reused; its handler stops it first so it fires
            // once per pause, and it checks the view again because the operator may have left
            // the thumbnail view during the delay.
            _debounceCatalogo ??= new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Normal, (_, _) =>
            {
                _debounceCatalogo!.Stop();
                if (VistaMiniaturas) CargarMiniaturas();
            });
            // Stop before Start resets the countdown; Start alone on a running timer would not
            // push the deadline back.
            _debounceCatalogo.Stop();
            _debounceCatalogo.Start();
            return;
        }
        // The list is cleared before the early returns, so a search of fewer than 3 characters
        // or a long run of digits leaves it empty.
        Resultados.Clear();
        var crit = value.Trim();
        // Los códigos numéricos largos se resuelven por escaneo, no aquí.
        if (crit.Length < 3 || Regex.IsMatch(crit, "^[0-9]{6,}$")) return;
        var (cond, pars) = BusquedaTexto.Condicion(crit, new[] { "p.codigo", "p.nombre" });
        // $f is compared with the scale PLU as text, so an exact PLU such as "123" matches
        // even when it is not part of the code or name.
        pars.Add(("$f", crit));
        // Stock is read for the current branch only; a product with no inventory row for it
        // shows 0.
        pars.Add(("$s", Session.SucursalId));
        using var cx = Db.Open();
        foreach (var fila in Db.Query(cx, @"
        SELECT p.id, p.codigo, p.nombre, p.plu_balanza, p.precio_venta, p.precio_oferta,
               p.manejainventario, p.es_pack, IFNULL(u.nombre, '') AS unidad,
               IFNULL((SELECT stock FROM inventarios i WHERE i.producto_id = p.id AND i.sucursal_id = $s), 0) AS stock
          FROM productos p
          LEFT JOIN unidades u ON u.id = p.unidad_id
         WHERE p.activo = 1 AND IFNULL(p.oculto_ventas, 0) = 0
           AND ((" + cond + @") OR CAST(p.plu_balanza AS TEXT) = $f)
         ORDER BY p.nombre LIMIT 50", pars.ToArray()))
        {
            var prod = AProducto(fila);
            Resultados.Add(new ResultadoBusqueda
            {
                Id = prod.Id, Codigo = prod.Codigo, Nombre = prod.Nombre, Precio = prod.Precio,
                Stock = prod.Stock, Plu = fila["plu_balanza"] as long?, Unidad = prod.Unidad,
                SinInventario = prod.SinInventario
            });
        }
    }

    partial void OnTipoSelChanged(string value)
    {
        OnPropertyChanged(nameof(PideFolio));
        OnPropertyChanged(nameof(EsCotizacion));
        OnPropertyChanged(nameof(MediosHabilitados));
        OnPropertyChanged(nameof(MediosSiiHabilitados));
        OnPropertyChanged(nameof(PuedePrepararFacturaSii));
        Refrescar();
        ActualizarTiposBotones();
        foreach (var item in Carro)
            item.MostrarDetalle = EsCotizacion || Industrial;
        if (FormaWeb) AlElegirTipo(value);
    }

    partial void OnMedioSelChanged(MedioItem? value)
    {
        OnPropertyChanged(nameof(AbonoSeleccionado));
        OnPropertyChanged(nameof(PuntosDetalle));
        OnPropertyChanged(nameof(PuntosHayCanje));
    }

    /// <summary>En la forma web el número de documento admite solo dígitos.</summary>
    partial void OnDocNumeroChanged(string value)
    {
        if (!FormaWeb) return;
        // Non-digits are stripped and written back, which raises this handler again with a
        // value that then passes unchanged.
        var digitos = new string((value ?? "").Where(char.IsDigit).ToArray());
        if (digitos != value) DocNumero = digitos;
    }

    partial void OnClienteSelChanged(ClienteItem? value)
    {
        if (value is null) return;
        AsignarCliente(value);
    }

    partial void OnRazonSocialChanged(string value) => AvisarCliente();

    partial void OnVistaMiniaturasChanged(bool value)
    {
        OnPropertyChanged(nameof(MostrarResultados));
        AvisarVista();
        if (value)
        {
            CargarMiniaturas();
            // Photos are also requested for products already in the cart so their thumbnails
            // appear.
            PedirFotosPorId(Carro.Select(i => i.ProductoId));
        }
    }

    partial void OnRutChanged(string value) => AvisarCliente();

    partial void OnIdClienteChanged(long value)
    {
        AvisarCliente();
        RevisarOferta(value);
    }

    /// <summary>El centro de costo solo se pasa a la venta si la caja lo pide.</summary>
    partial void OnCentroCostoChanged(ComboItem? value)
    {
        // The cost centre is sent only when this till asks for one and the selection has a
        // positive id; otherwise it is reset to null so a previous choice is not carried into
        // the sale.
        VentaService.CentroCostoObraId = !PideCentroCosto || value is null || value.Id <= 0
            ? null
            : value.Id;
    }

    /// <summary>Monto recibido en efectivo: calcula el vuelto o lo que falta.</summary>
    partial void OnVrRecibidoChanged(string value)
    {
        // Any non-digit is stripped and written back, which raises this handler again with the
        // clean value; the early return keeps the calculation to that second pass. "1.500"
        // becomes "1500".
        var digitos = new string((value ?? "").Where(char.IsDigit).ToArray());
        if (digitos != value) { VrRecibido = digitos; return; }
        // The cart total is rounded to whole pesos before comparing, so a subtotal of 9999.6
        // needs 10000 received.
        double total = Math.Round(Carro.Sum(i => i.Subtotal));
        double recibido = double.TryParse(digitos, out var r) ? r : 0;
        // An empty or zero amount shows a dash and clears both flags rather than showing the
        // full total as missing.
        if (recibido <= 0)
        {
            VrVueltoTexto = "—";
            VrVueltoOk = VrVueltoFalta = false;
            return;
        }
        // Example: total 12500 and 10000 received shows "Falta $ 2.500" with the es-CL-style
        // grouping of Cl; 15000 received shows "$ 2.500" as change.
        if (recibido < total)
        {
            VrVueltoTexto = "Falta $ " + (total - recibido).ToString("N0", Cl);
            VrVueltoOk = false;
            VrVueltoFalta = true;
            return;
        }
        VrVueltoTexto = "$ " + (recibido - total).ToString("N0", Cl);
        VrVueltoOk = true;
        VrVueltoFalta = false;
    }

    partial void OnVrAbEfectivoChanged(string value) => RecalcularAbonoRapido();

    partial void OnVrAbTransferChanged(string value) => RecalcularAbonoRapido();

    partial void OnVrAbTarjetaChanged(string value) => RecalcularAbonoRapido();

    partial void OnVrAbChequeChanged(string value) => RecalcularAbonoRapido();

    partial void OnVrAbPuntosChanged(string value)
    {
        // Points text is normalised through PuntosDeTexto and written back in invariant
        // format; an empty field is left empty so the operator can clear it.
        var normal = PuntosDeTexto(value).ToString(CultureInfo.InvariantCulture);
        // The return skips the recalculation on the first pass; writing the normalised value
        // fires this handler again, which then recalculates.
        if (value != normal && value != "") { VrAbPuntos = normal; return; }
        RecalcularAbonoRapido();
    }

    partial void OnVrAbClienteChanged(ClienteItem? value)
    {
        OnPropertyChanged(nameof(VrAbClienteTexto));
        OnPropertyChanged(nameof(VrAbHayCliente));
    }

    partial void OnPagaConChanged(string value)
    {
        var digitos = new string((value ?? "").Where(char.IsDigit).ToArray());
        if (digitos != value) { PagaCon = digitos; return; }
        if (digitos.Length == 0) { VueltoTexto = ""; return; }
        // Unlike the received-cash field, the difference is shown signed, so paying less than
        // the total yields a negative amount rather than a missing-amount text.
        double total = Math.Round(Carro.Sum(i => i.Subtotal));
        double pagado = double.TryParse(digitos, out var p) ? p : 0;
        VueltoTexto = "$" + (pagado - total).ToString("N0", Cl);
    }

    partial void OnAbPuntosChanged(string value)
    {
        var normal = PuntosDeTexto(value).ToString(CultureInfo.InvariantCulture);
        if (value != normal && value != "") AbPuntos = normal;
    }

    /// <summary>Busca clientes activos por RUT (con o sin puntos) o razón social.</summary>
    partial void OnBuscarClienteChanged(string value)
    {
        ClientesEncontrados.Clear();
        var q = (value ?? "").Trim();
        if (q.Length > 0)
        {
            // The normalised RUT lets "12.345.678-5" and "12345678-5" match the same stored
            // value; the stored RUT gets dots and spaces removed and is upper-cased before
            // comparing.
            var rutNorm = NormalizarRut(q);
            using var cx = Db.Open();
            foreach (var fila in Db.Query(cx, @"
            SELECT id, rut, razon_social, direccion FROM clientes
             WHERE estado = 'Activo'
               AND (rut LIKE '%' || $q || '%' OR razon_social LIKE '%' || $q || '%'
                    OR ($n <> '' AND REPLACE(REPLACE(UPPER(rut),'.',''),' ','') LIKE '%' || $n || '%'))
             ORDER BY razon_social LIMIT 50", ("$q", q), ("$n", rutNorm)))
            {
                ClientesEncontrados.Add(new ClienteItem
                {
                    Id = (long)fila["id"], Rut = (string)fila["rut"],
                    RazonSocial = (string)fila["razon_social"], Direccion = fila["direccion"] as string ?? ""
                });
            }
        }
        // Runs for an empty query too, after the list has been cleared.
        TrasBuscarCliente(q);
    }

    partial void OnModalNuevoClienteAbiertoChanged(bool value)
    {
        // Only closing the dialog triggers the pending action.
        if (value) return;
        // The pending action is taken and cleared before it runs, so it fires at most once per
        // close even if it reopens the dialog.
        var accion = _alCerrarNuevoCliente;
        _alCerrarNuevoCliente = null;
        accion?.Invoke();
    }

    partial void OnConfirmTextoCancelarChanged(string value) => OnPropertyChanged(nameof(ConfirmHayCancelar));

    partial void OnConfirmTextoExtraChanged(string value)
    {
        OnPropertyChanged(nameof(ConfirmHayExtra));
        OnPropertyChanged(nameof(ConfirmAncho));
    }

    partial void OnFichaTamanoChanged(double value)
    {
        OnPropertyChanged(nameof(FichaPuedeMenos));
        OnPropertyChanged(nameof(FichaPuedeMas));
    }

    partial void OnVrFactOcupadoChanged(string value) => OnPropertyChanged(nameof(VrFactHayOcupado));

    partial void OnFacturaSiiPendienteChanged(bool value) => AvisarEstadoFacturaRapida();

    partial void OnFacturaSiiEmitidaChanged(bool value) => AvisarEstadoFacturaRapida();

    /// <summary>En modo SII solo queda habilitado el botón de factura.</summary>
    partial void OnModoSiiChanged(bool value)
    {
        // With SII mode off every type button is enabled again.
        foreach (var boton in TiposBotones)
            boton.Habilitado = !value || boton.Tipo == "FACTURA";
    }

    partial void OnListaPrecioSelChanged(ListaPrecioItem? value)
    {
        // Changes raised while the price lists are being loaded are ignored so the cart is not
        // repriced part-way through.
        if (_cargandoListas) return;
        using (var cx = Db.Open())
            CargarPreciosLista(cx);
        // Prices for the new list are loaded first because repricing the cart reads them.
        RepreciarCarro();
        if (VistaMiniaturas) CargarMiniaturas();
    }

    // ---- de VentasViewModel.FotosArticulo.cs ----
    public static bool ConsultarSiiPorRut { get; set; } = true;

    /// <summary>
    /// Collapses runs of spaces and trims the ends after uppercasing, so "  ana   pérez "
    /// becomes "ANA PÉREZ". The result is always single-spaced, and an all-space input gives an
    /// empty string.
    /// </summary>
    internal static string NormalizarNombre(string s) => string.Join(" ", s.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));

    private static readonly System.Globalization.CultureInfo Cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");

    // ===== Fotos de artículo: caché + generación en 2º plano (la ficha no congela el POS) =====
    private static readonly object FotosLock = new();
    /// <summary>
    /// Shared by every instance and guarded by FotosLock. Sig is stored next to the bitmap, and
    /// either one may be null.
    /// </summary>
    private static readonly Dictionary<long, (string? Firma, Bitmap? Bmp)> Fotos = new();
    /// <summary>
    /// Ids in the order they were cached, kept beside Fotos so the cache has an insertion
    /// order.
    /// </summary>
    private static readonly Queue<long> FotosOrden = new();
    /// <summary>
    /// Ids whose photo is being built in the background, so the same id is not queued twice.
    /// </summary>
    private static readonly HashSet<long> FotosEnCurso = new();

    private void ResolverRutDocRapido(string rut) => ResolverRut(rut, UsarFichaEnDocRapido);

    /// <summary>
    /// Maps only Id, Rut, RazonSocial and Direccion into the ficha. Any other field keeps its
    /// default.
    /// </summary>
    private void UsarClienteEnDocRapido(ClienteItem c) => UsarFichaEnDocRapido(
        new FichaCliente { Id = c.Id, Rut = c.Rut, RazonSocial = c.RazonSocial, Direccion = c.Direccion });

    // --- Factura del cobro (modo rápido) ---
    private void ResolverRutFactura(string rut) => ResolverRut(rut, UsarClienteFactura);

    private void UsarClienteItemFactura(ClienteItem c) => UsarClienteFactura(
        new FichaCliente { Id = c.Id, Rut = c.Rut, RazonSocial = c.RazonSocial, Direccion = c.Direccion });

    /// <summary>¿Este equipo puede abrir el portal del SII (Windows o macOS)? En Linux no.</summary>
    public static bool FacturaSiiEnEsteEquipo { get; set; } = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS();


    private sealed partial record ProductoVenta
    {
        public string Unidad { get; init; }
        public bool SinInventario { get; init; }

        /// <summary>
        /// Deconstructs in this fixed order, so positional patterns and tuple deconstruction depend
        /// on it.
        /// </summary>
        public void Deconstruct(out long Id, out string Codigo, out string Nombre, out double Precio,
            out double Stock, out string Unidad, out bool SinInventario)
        {
            Id = this.Id;
            Codigo = this.Codigo;
            Nombre = this.Nombre;
            Precio = this.Precio;
            Stock = this.Stock;
            Unidad = this.Unidad;
            SinInventario = this.SinInventario;
        }
    }

    private sealed partial record ProductoVenta(
        long Id, string Codigo, string Nombre, double Precio, double Stock, string Unidad, bool SinInventario);

    // ==================== Escritos desde sus llamadores (no estaban en ninguna pieza) ====================

    public BuscadorCliente VrDocBuscador => _vrDocBuscador ??= new BuscadorCliente
    {
        AlRutCompleto = ResolverRutDocRapido,
        AlElegir = UsarClienteEnDocRapido,
    };

    public BuscadorCliente VrFactBuscador => _vrFactBuscador ??= new BuscadorCliente
    {
        AlRutCompleto = ResolverRutFactura,
        AlElegir = UsarClienteItemFactura,
    };

    /// <summary>Algún modal o panel del POS está encima de la venta.</summary>
    public bool HayModalAbierto =>
        ConfirmAbierto || ModalEfectivoAbierto || ModalAbonosAbierto || ModalClienteAbierto || ModalNuevoClienteAbierto
        || ModalCajaAbierto || FichaAbierta || PuntosModalAbierto || BorradoresAbierto || LineaAbierta
        || VrCobrarAbierto || VrEfectivoAbierto || VrAbonoAbierto || VrDocAbierto || VrResultadoAbierto
        || VrFactClienteAbierto || VrFactMedioAbierto || AsistenteFactura != null;

    public bool AbonoSeleccionado => ReferenceEquals(MedioSel, _medioAbono);
    public string AbPuntosMontoTexto => PuntosPesos(PuntosDeTexto(AbPuntos));
    public bool FichaPuedeMenos => FichaTamano > FichaFsMin;
    public bool FichaPuedeMas => FichaTamano < FichaFsMax;

    // ---- Diálogo de confirmación (Sí / No, y opcionalmente «cancelar» y un botón extra) ----
    public bool ConfirmHayCancelar => ConfirmTextoCancelar.Length > 0;
    public bool ConfirmHayExtra => ConfirmTextoExtra.Length > 0;
    public double ConfirmAncho => ConfirmHayExtra ? 560 : ConfirmHayCancelar ? 480 : 420;

    private void Confirmar(string titulo, string texto, string okTexto, string cancelTexto, Action ok,
        Action? cancel = null, string textoCancelar = "", string textoExtra = "", Action? extra = null)
    {
        ConfirmTitulo = titulo;
        ConfirmTexto = texto;
        ConfirmTextoSi = okTexto;
        ConfirmTextoNo = cancelTexto;
        ConfirmTextoCancelar = textoCancelar;
        ConfirmTextoExtra = textoExtra;
        _confirmSi = ok;
        _confirmNo = cancel;
        _confirmExtra = extra;
        ConfirmAbierto = true;
    }

    /// <summary>Cierra el diálogo y corre la acción elegida (se suelta antes, por si abre otro).</summary>
    private void CerrarConfirmacion(Action? accion)
    {
        ConfirmAbierto = false;
        _confirmSi = _confirmNo = _confirmExtra = null;
        accion?.Invoke();
    }

    [RelayCommand] private void ConfirmarSi() => CerrarConfirmacion(_confirmSi);
    [RelayCommand] private void ConfirmarNo() => CerrarConfirmacion(_confirmNo);
    [RelayCommand] private void ConfirmarCancelar() => CerrarConfirmacion(null);
    [RelayCommand] private void ConfirmarExtra() => CerrarConfirmacion(_confirmExtra);

    // ---- Productos ----

    /// <summary>Un producto leído con <see cref="SelectProducto"/>: el precio es el de oferta cuando la hay.</summary>
    private static ProductoVenta AProducto(Dictionary<string, object?> r)
    {
        double venta = Convert.ToDouble(r["precio_venta"] ?? 0), oferta = Convert.ToDouble(r["precio_oferta"] ?? 0);
        return new ProductoVenta(
            Convert.ToInt64(r["id"]), Convert.ToString(r["codigo"]) ?? "", Convert.ToString(r["nombre"]) ?? "",
            oferta > 0 && oferta < venta ? oferta : venta,
            Convert.ToDouble(r["stock"] ?? 0), Convert.ToString(r["unidad"]) ?? "",
            // Un pack no mueve stock propio; sin manejo de inventario tampoco se controla.
            Convert.ToInt64(r["manejainventario"] ?? 1L) == 0 || Convert.ToInt64(r["es_pack"] ?? 0L) == 1);
    }

    /// <summary>Lee un producto activo con la condición dada (<c>$x</c> es su valor), con el stock de la sucursal.</summary>
    private static ProductoVenta? LeerProducto(string condicion, object valor)
    {
        using var cn = Db.Open();
        var filas = Db.Query(cn, SelectProducto + "\n             WHERE p.activo = 1 AND " + condicion + " LIMIT 1",
            ("$x", valor), ("$s", Session.SucursalId));
        return filas.Count == 0 ? null : AProducto(filas[0]);
    }

    /// <summary>Suma el producto al carro (a su línea si ya está, salvo las de cantidad fija).</summary>
    private void AgregarProducto(ProductoVenta p, double cantidad, bool cantidadFija)
    {
        if (EdicionSiiBloqueada) return;
        if (!cantidadFija && Carro.FirstOrDefault(i => i.ProductoId == p.Id && !i.CantidadFija) is { } linea)
        {
            linea.Cantidad += cantidad;
            CarroSel = linea;
            EstadoEsError = false;
            Estado = "";
            return;
        }
        if (_validarStock && !p.SinInventario && p.Stock < cantidad)
        {
            EstadoEsError = true;
            Estado = $"Sin stock suficiente de {p.Nombre} (quedan {p.Stock.ToString("0.##", Cl)}).";
            return;
        }
        double precio = PrecioCobrar(p.Id, p.Precio);
        var it = new ItemCarro
        {
            ProductoId = p.Id, Codigo = p.Codigo, Nombre = p.Nombre,
            PrecioBase = precio, Tramos = TramosDe(p.Id),
            Cantidad = cantidad, PrecioUnitario = precio, CantidadFija = cantidadFija,
            PrecioDetallista = p.Precio, PrecioAuto = precio,
            Stock = p.Stock, Unidad = p.Unidad, SinInventario = p.SinInventario,
            StockMaximo = _validarStock && !p.SinInventario ? p.Stock : null,
            IvaRate = _ivaRate,
            MostrarDetalle = EsCotizacion || Industrial,
        };
        it.StockInsuficiente = AvisoStock;
        // La línea nueva queda arriba, como las que trae un borrador.
        Carro.Insert(0, it);
        CarroSel = it;
        EstadoEsError = false;
        Estado = "";
        PedirFotosPorId(new[] { p.Id });
    }

    /// <summary>Agrega el producto elegido en la lista de resultados.</summary>
    [RelayCommand]
    public void AgregarResultado(ResultadoBusqueda? r)
    {
        r ??= ResultadoSel;
        if (r == null) return;
        if (r.Plu is > 0)
        {
            EstadoEsError = true;
            Estado = $"{r.Nombre} se vende por peso. Escanea el código de barras desde la balanza tipificadora.";
            return;
        }
        if (LeerProducto("p.id = $x", r.Id) is { } p) AgregarProducto(p, 1, false);
    }

    /// <summary>Aviso de la línea que pidió más de lo que hay.</summary>
    private void AvisoStock()
    {
        EstadoEsError = true;
        Estado = "No hay más stock: la cantidad quedó en lo disponible.";
    }

    [RelayCommand]
    private void Quitar(ItemCarro? item)
    {
        if (item == null) return;
        ConsultaVentaService.Auditar("carrito", "eliminar_linea", "", null,
            $"Quitó de la venta: {item.Nombre} x{item.CantidadCorta} (${Math.Round(item.Subtotal).ToString("N0", Cl)})",
            "info", new { productoId = item.ProductoId, cantidad = item.Cantidad, precioUnitario = item.PrecioUnitario });
        Carro.Remove(item);
    }

    /// <summary>Deja la venta en blanco: carro, cliente, documento, medio de pago, abonos y puntos.</summary>
    private void Resetear()
    {
        _restaurandoVenta = true;
        try
        {
            Carro.Clear();
            LimpiarPuntos();
            Buscar = "";
            if (ListasPrecio.Count > 0) ListaPrecioSel = ListasPrecio[0];
            ClienteSel = null;
            IdCliente = 0;
            Rut = RazonSocial = Direccion = DocNumero = "";
            Atencion = DetalleAdicional = Condiciones = ValidezDoc = "";
            ElegirMedio(null);
            _abonos = null;
            _abonoPuntosTotal = 0;
            _vrFactCliente = null;
            _vrFactMedio = null;
            _vrFactCobroAutorizado = false;
            VrFactOcupado = "";
            PintarClienteFactura();
        }
        finally { _restaurandoVenta = false; }
        RecalcularTotal();
        ActualizarDetallePestana();
    }

    [RelayCommand]
    private void Limpiar()
    {
        DesbloquearSii();
        Resetear();
        EstadoEsError = false;
        Estado = "";
    }

    /// <summary>Guarda la venta (el documento elegido); el cajero no puede repetirlo mientras se guarda.</summary>
    [RelayCommand]
    private async Task Finalizar()
    {
        if (_guardando) return;
        _guardando = true;
        try
        {
            // Cede un turno a la interfaz antes de escribir (el botón alcanza a verse ocupado).
            await Task.Yield();
            FinalizarInterno();
        }
        finally { _guardando = false; }
    }

    /// <summary>Cierra una pestaña de venta sin guardar; si era la activa, se pasa a la vecina.</summary>
    private void CerrarAhora(VentaAbierta p)
    {
        int i = Pestanas.IndexOf(p);
        if (i < 0) return;
        bool eraActiva = ReferenceEquals(p, _pestanaActiva);
        Pestanas.Remove(p);
        if (eraActiva)
        {
            _pestanaActiva = null;
            var otra = Pestanas[Math.Min(i, Pestanas.Count - 1)];
            TraerDePestana(otra);
            Activar(otra);
        }
        AvisarPestanas();
    }

    // ---- Tipo de documento ----

    private void ActualizarTiposBotones()
    {
        foreach (var b in TiposBotones)
        {
            b.IsSelected = b.Tipo == TipoSel;
            // Con una factura del SII en curso no se cambia de documento.
            b.Habilitado = b.IsSelected || !EdicionSiiBloqueada;
        }
        OnPropertyChanged(nameof(TipoBotonSel));
    }

    private void SeleccionarTipo(TipoDocItem t)
    {
        if (!t.Habilitado || (EdicionSiiBloqueada && t.Tipo != TipoSel))
        {
            EstadoEsError = true;
            Estado = "Esta venta tiene una factura del SII en curso: termínala o quítala antes de cambiar el documento.";
            return;
        }
        TipoSel = t.Tipo;
    }

    /// <summary>En la forma web, la cotización y la nota de venta parten con la validez y las
    /// condiciones de la empresa; los demás documentos no las llevan.</summary>
    private void AlElegirTipo(string tipo)
    {
        if (tipo is "COTIZACIÓN" or "NOTA DE VENTA")
        {
            using var cn = Db.Open();
            var e = Db.Query(cn, "SELECT validez_documento, condiciones_pago FROM config_empresa WHERE id = 1").FirstOrDefault();
            if (e == null) return;
            if (ValidezDoc.Trim().Length == 0) ValidezDoc = Convert.ToString(e["validez_documento"]) ?? "";
            if (Condiciones.Trim().Length == 0) Condiciones = Convert.ToString(e["condiciones_pago"]) ?? "";
        }
        else
        {
            ValidezDoc = "";
            Condiciones = "";
        }
    }

    // ---- Clientes ----

    /// <summary>RUT sin puntos ni espacios y en mayúsculas (como se compara en la base).</summary>
    private static string NormalizarRut(string? rut) =>
        (rut ?? "").Replace(".", "").Replace(" ", "").Trim().ToUpperInvariant();

    /// <summary>El cliente del maestro con ese RUT (con o sin puntos), o null.</summary>
    private static ClienteItem? ClientePorRut(string? rut)
    {
        var r = NormalizarRut(rut);
        if (r.Length == 0) return null;
        using var cn = Db.Open();
        var f = Db.Query(cn, @"SELECT id, rut, razon_social, direccion FROM clientes
                               WHERE borrado = 0 AND REPLACE(REPLACE(UPPER(rut),'.',''),' ','') = $r
                               ORDER BY (estado = 'Activo') DESC, id LIMIT 1", ("$r", r)).FirstOrDefault();
        return f == null ? null : new ClienteItem
        {
            Id = Convert.ToInt64(f["id"]), Rut = Convert.ToString(f["rut"]) ?? "",
            RazonSocial = Convert.ToString(f["razon_social"]) ?? "", Direccion = Convert.ToString(f["direccion"]) ?? "",
        };
    }

    /// <summary>Dirección comparable: sin tildes, en minúsculas y sin signos ni espacios de más.</summary>
    private static string Limpio(string? texto)
    {
        var t = BusquedaTexto.SinTildes(texto ?? "").ToLowerInvariant();
        t = Regex.Replace(t, @"[^a-z0-9ñ]+", " ");
        return t.Trim();
    }

    /// <summary>Crear cliente dentro de la venta (cuando la plataforma no trae su propio alta).</summary>
    private void AbrirCrearCliente() => AbrirFichaCliente(new FichaCliente(), false, false, null);

    // ---- Cobro: efectivo y abonos de la venta normal ----

    private void AbrirEfectivo()
    {
        PagaCon = "";
        VueltoTexto = "";
        ModalEfectivoAbierto = true;
    }

    [RelayCommand] private void CerrarEfectivo() => ModalEfectivoAbierto = false;

    /// <summary>Con el vuelto ya visto, sigue al cobro.</summary>
    [RelayCommand]
    private async Task AceptarEfectivo()
    {
        ModalEfectivoAbierto = false;
        await Finalizar();
    }

    private void AbrirAbonos()
    {
        AbTotalVentaTexto = "$" + Math.Round(Carro.Sum(i => i.Subtotal)).ToString("N0", Cl);
        var a = _abonos;
        AbEfectivo = (a?.Efectivo ?? 0).ToString("0", CultureInfo.InvariantCulture);
        AbTarjetas = (a?.Tarjetas ?? 0).ToString("0", CultureInfo.InvariantCulture);
        AbCheque = (a?.Cheque ?? 0).ToString("0", CultureInfo.InvariantCulture);
        AbTransfer = (a?.Transfer ?? 0).ToString("0", CultureInfo.InvariantCulture);
        AbPuntos = (a?.Puntos ?? 0).ToString(CultureInfo.InvariantCulture);
        AbError = "";
        ModalAbonosAbierto = true;
    }

    [RelayCommand] private void CerrarAbonos() => ModalAbonosAbierto = false;

    /// <summary>Registra los montos de cada medio; lo que falte para el total queda debiendo.</summary>
    [RelayCommand]
    private void ConfirmarAbonos()
    {
        var a = new AbonosVenta
        {
            Efectivo = LeerMonto(AbEfectivo), Tarjetas = LeerMonto(AbTarjetas),
            Cheque = LeerMonto(AbCheque), Transfer = LeerMonto(AbTransfer),
            Puntos = PuntosDeTexto(AbPuntos),
        };
        double total = Math.Round(Carro.Sum(i => i.Subtotal));
        double pagado = a.Efectivo + a.Tarjetas + a.Cheque + a.Transfer;
        if (pagado < 0 || a.Puntos < 0) { AbError = "No se permiten montos negativos."; return; }
        if (pagado > total + 0.5) { AbError = "Los abonos superan el total de la venta."; return; }
        if (pagado - total < 0.5 && IdCliente <= 0 && pagado < total - 0.5 && a.Puntos == 0)
        { AbError = "Lo que queda debiendo necesita un cliente: elige uno en «Datos cliente»."; return; }
        _abonos = a;
        if (a.Puntos > 0) MarcarAbonoPuntos();
        ElegirMedio(_medioAbono);
        ModalAbonosAbierto = false;
        AvisarPuntos();
    }

    // ---- Catálogo en miniaturas ----

    /// <summary>Trae la página siguiente de miniaturas con el filtro y la categoría del catálogo.</summary>
    private void CargarPaginaMiniaturas(Microsoft.Data.Sqlite.SqliteConnection cn)
    {
        if (_mnFin) return;
        var pm = ParamsCatalogo().Select(x => (x.Item1, (object?)x.Item2)).ToList();
        pm.Add(("$lim", PaginaMiniaturas));
        pm.Add(("$off", _mnOffset));
        var filas = Db.Query(cn, SelectProducto + "\n              LEFT JOIN categorias c ON c.id = p.categoria_id" + FiltroCatalogo() +
            "\n               AND ($c = 0 OR IFNULL(c.id, -1) = $c)\n             ORDER BY p.nombre LIMIT $lim OFFSET $off", pm.ToArray());
        var ids = new List<long>();
        foreach (var r in filas)
        {
            var p = AProducto(r);
            Miniaturas.Add(new MiniaturaItem
            {
                Id = p.Id, Codigo = p.Codigo, Nombre = p.Nombre,
                Precio = PrecioCobrar(p.Id, p.Precio), PrecioNormal = Convert.ToDouble(r["precio_venta"] ?? 0),
                Plu = r["plu_balanza"] is null ? null : Convert.ToInt64(r["plu_balanza"]),
                ManejaInventario = !p.SinInventario, Stock = p.Stock,
            });
            ids.Add(p.Id);
        }
        _mnOffset += filas.Count;
        _mnFin = filas.Count < PaginaMiniaturas || _mnOffset >= _mnTotal;
        HayMasMiniaturas = !_mnFin;
        SinMiniaturas = Miniaturas.Count == 0;
        ProgresoMiniaturas = $"{Miniaturas.Count} de {_mnTotal}";
        PedirFotosPorId(ids);
    }

    // ---- Importar factura del SII ----

    /// <summary>Con el cliente ya resuelto, las líneas del PDF pasan al asistente que las calza
    /// con productos; las notas del documento quedan en el detalle.</summary>
    private void AplicarImportacion(FacturaSii f)
    {
        if (DetalleAdicional.Trim().Length == 0) DetalleAdicional = SmartMatchSii.Notas(f.Items);
        SmartMatch.Abrir(f.Items);
        EstadoEsError = false;
        Estado = f.Items.Count == 0
            ? "La factura no trae líneas de producto."
            : $"Factura N° {f.Folio} importada: revisa los productos ({f.Items.Count}).";
    }

    // ==== Gestos de la vista (VentasView.4/.Teclado.axaml.cs, VentasSuperView) ====

    /// <summary>Cierra la lista de sugerencias del buscador.</summary>
    public void CerrarSugerencias()
    {
        ResultadoSel = null;
        Resultados.Clear();
    }

    /// <summary>Flechas del buscador: mueve la sugerencia elegida, sin salirse de la lista.</summary>
    public void MoverSugerencia(int paso)
    {
        if (Resultados.Count == 0) return;
        int i = ResultadoSel is null ? (paso > 0 ? -1 : Resultados.Count) : Resultados.IndexOf(ResultadoSel);
        ResultadoSel = Resultados[Math.Clamp(i + paso, 0, Resultados.Count - 1)];
    }

    /// <summary>F8: vacía la venta (con las mismas reglas que el botón Limpiar).</summary>
    [RelayCommand]
    private void Vaciar() => Limpiar();

    /// <summary>Enter en el buscador: la sugerencia elegida; si no, el código exacto, la etiqueta de la
    /// balanza (prefijo, PLU de 5 dígitos y peso o precio de 5) o la única coincidencia.</summary>
    public void AgregarPorTexto()
    {
        var texto = (Buscar ?? "").Trim();
        if (MostrarResultados && ResultadoSel is { } elegido)
        {
            AgregarResultado(elegido);
            Buscar = "";
            CerrarSugerencias();
            return;
        }
        if (texto.Length == 0) return;
        if (LeerProducto("p.codigo = $x", texto) is { } porCodigo)
            AgregarProducto(porCodigo, 1, false);
        else if (LeerEtiquetaBalanza(texto) is { } pesado)
            AgregarProducto(pesado.Producto, pesado.Cantidad, true);
        else if (Resultados.Count == 1)
            AgregarResultado(Resultados[0]);
        else
        {
            EstadoEsError = true;
            Estado = Resultados.Count > 1
                ? "Hay varios productos con «" + texto + "»: elige uno de la lista."
                : "No hay un producto con el código «" + texto + "».";
            return;
        }
        Buscar = "";
        CerrarSugerencias();
    }

    /// <summary>Etiqueta EAN-13 de la balanza: prefijo de 2 dígitos de los ajustes, PLU de 5, peso en
    /// gramos (o precio en pesos, según el modo) de 5 y dígito verificador.</summary>
    private static (ProductoVenta Producto, double Cantidad)? LeerEtiquetaBalanza(string codigo)
    {
        if (codigo.Length != 13 || !codigo.All(char.IsAsciiDigit)) return null;
        var (prefijos, modo) = CodigoBalanza.Ajustes();
        if (!prefijos.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Contains(codigo[..2]))
            return null;
        long plu = long.Parse(codigo.Substring(2, 5), CultureInfo.InvariantCulture);
        double valor = double.Parse(codigo.Substring(7, 5), CultureInfo.InvariantCulture);
        var p = LeerProducto("CAST(IFNULL(NULLIF(p.plu_balanza, ''), '0') AS INTEGER) = $x", plu);
        if (p is null) return null;
        double cantidad = modo == "precio"
            ? (p.Precio > 0 ? Math.Round(valor / p.Precio, 3) : 0)
            : valor / 1000.0;
        return cantidad > 0 ? (p, cantidad) : null;
    }

    /// <summary>El RUT escrito en la venta: el cliente del maestro si existe; si no, con Enter
    /// (<paramref name="quick"/>) se abre su ficha para crearlo (con los datos del SII si se puede).</summary>
    public void BuscarPorRut(bool quick)
    {
        var rut = (Rut ?? "").Trim();
        if (rut.Length == 0) return;
        if (ClientePorRut(rut) is { } c)
        {
            if (c.Id != IdCliente) AsignarCliente(c);
            return;
        }
        if (quick && ClienteSii.RutValido(rut)) ResolverRut(rut);
    }

    /// <summary>Cliente elegido en la lista del modal de clientes.</summary>
    [RelayCommand]
    private void ElegirCliente(ClienteItem? c)
    {
        if (c is null) return;
        ClienteSel = c;
        ModalClienteAbierto = false;
        BuscarCliente = "";
    }

    [RelayCommand]
    private void CerrarFicha() => FichaAbierta = false;

    /// <summary>Escape: cierra solo la capa de más arriba. Devuelve false si no había nada abierto.</summary>
    public bool CerrarModalSuperior()
    {
        if (ConfirmAbierto) { ConfirmarCancelarCommand.Execute(null); return true; }
        if (AsistenteFactura != null) { AsistenteFactura = null; return true; }
        if (ModalNuevoClienteAbierto) { ModalNuevoClienteAbierto = false; return true; }
        if (FichaAbierta) { FichaAbierta = false; return true; }
        if (LineaAbierta) { CerrarLineaCommand.Execute(null); return true; }
        if (PuntosModalAbierto) { CerrarPuntosCommand.Execute(null); return true; }
        if (BorradoresAbierto) { CerrarBorradoresCommand.Execute(null); return true; }
        if (ModalClienteAbierto) { ModalClienteAbierto = false; return true; }
        if (ModalEfectivoAbierto) { CerrarEfectivoCommand.Execute(null); return true; }
        if (ModalAbonosAbierto) { CerrarAbonosCommand.Execute(null); return true; }
        if (ModalCajaAbierto) { ModalCajaAbierto = false; return true; }
        if (VrFactMedioAbierto) { CerrarMedioFacturaCommand.Execute(null); return true; }
        if (VrFactClienteAbierto) { CerrarClienteFacturaCommand.Execute(null); return true; }
        if (VrResultadoAbierto) { CerrarResultadoCommand.Execute(null); return true; }
        if (VrDocAbierto) { CerrarDocRapidoCommand.Execute(null); return true; }
        if (VrAbonoAbierto) { CerrarAbonoRapidoCommand.Execute(null); return true; }
        if (VrEfectivoAbierto) { CerrarEfectivoRapidoCommand.Execute(null); return true; }
        if (VrCobrarAbierto) { CerrarCobrarCommand.Execute(null); return true; }
        if (VrAvisoVaciadoAbierto) { CerrarAvisoVaciadoCommand.Execute(null); return true; }
        return false;
    }

    // ==== Modales de la venta normal que la vista abre y cierra ====

    /// <summary>Abre el buscador de clientes de la venta.</summary>
    [RelayCommand]
    private void AbrirCliente()
    {
        BuscarCliente = "";
        ModalClienteAbierto = true;
    }

    [RelayCommand]
    private void CerrarCliente() => ModalClienteAbierto = false;

    /// <summary>Guarda la ficha del cliente nuevo (o la actualizada) y la usa en la venta.</summary>
    [RelayCommand]
    private void GuardarNuevoCliente() => GuardarFichaCliente();

    [RelayCommand]
    private void CerrarNuevoCliente() => ModalNuevoClienteAbierto = false;

    /// <summary>Abre la caja del turno con el monto inicial escrito; después el cajero repite lo que
    /// estaba haciendo (cobrar o emitir).</summary>
    [RelayCommand]
    private void ConfirmarCaja()
    {
        var texto = (MontoInicialCaja ?? "").Trim().Replace(".", "").Replace(",", ".");
        if (!double.TryParse(texto.Length == 0 ? "0" : texto, NumberStyles.Float, CultureInfo.InvariantCulture, out var monto) || monto < 0)
        {
            CajaMsg = "Escribe el monto inicial de la caja (0 si parte vacía).";
            return;
        }
        var error = CajaService.Abrir(Math.Floor(monto));
        if (error != null) { CajaMsg = error; return; }
        ModalCajaAbierto = false;
        EstadoEsError = false;
        Estado = "Caja abierta con $" + Math.Floor(monto).ToString("N0", Cl) + ". Ya puedes cobrar.";
    }

    [RelayCommand]
    private void CancelarCaja() => ModalCajaAbierto = false;
}
