/*
 * Holds the state for enrolling a customer in the points programme and reacts to property changes
 * on the sales screen through the hooks that CommunityToolkit.Mvvm generates for each observable
 * field. Most hooks either re-raise change notifications for computed properties that depend on
 * the changed field, or rewrite text inputs to digits only, which fires the same hook again with
 * the cleaned value. Some hooks query the database directly: product search fills Resultados and
 * client search fills ClientesEncontrados. Others recalculate change due, reprice the cart or
 * enable and disable the document-type buttons.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class VentasViewModel : ViewModelBase, IRefrescable
    {
        // ---- Inscripción del cliente en el programa de puntos ---------------
        [ObservableProperty] private string _pmNombre = "";
        [ObservableProperty] private string _pmTelefono = "";
        [ObservableProperty] private string _pmCorreo = "";
        [ObservableProperty] private string _pmError = "";
        /// <summary>
        /// Accepting the programme terms changes PuedeInscribir, so the enrol button updates as
        /// soon as the box is ticked.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(PuedeInscribir))] private bool _pmAcepta;
        [ObservableProperty] private bool _pmAnalisis;
        /// <summary>
        /// PmRutEditable depends on both this flag and PmSoloInscribir, so each of them raises it.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(PmRutEditable))] private bool _pmInscribiendo;
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PmRutEditable))]
        [NotifyPropertyChangedFor(nameof(PmTitulo))]
        private bool _pmSoloInscribir;
        [ObservableProperty] private bool _pmPideNombre;
        [ObservableProperty] private string _pmTextoPrograma = "";
        [ObservableProperty] private string _pmTextoConsentimiento = "";
        [ObservableProperty] private string _pmTextoAnalisis = "";

        [ObservableProperty] [NotifyPropertyChangedFor(nameof(MasDatosTexto))] private bool _masDatosVisibles;
        [ObservableProperty] private bool _vistaSuper;

        /// <summary>
        /// EstadoBoletaSii, BorradoresN and the other fields below live in other parts of the
        /// class; these one-line hooks exist only to refresh the computed properties that read
        /// them.
        /// </summary>
        partial void OnEstadoBoletaSiiChanged(string value) => OnPropertyChanged(nameof(HayEstadoBoletaSii));

        partial void OnBorradoresNChanged(int value) => OnPropertyChanged(nameof(BorradoresTexto));

        partial void OnNcDireccionSiiSelChanged(SiiBridge.DireccionSii? value)
        {
            // Clearing the SII address selection keeps the address and commune already typed
            // instead of blanking them.
            if (value is null) return;
            NcDireccion = value.Direccion;
            NcComuna = value.Comuna;
        }

        partial void OnNcGiroSiiSelChanged(string? value)
        {
            // A null or empty giro selection leaves the current NcGiro untouched.
            if (!string.IsNullOrEmpty(value)) NcGiro = value;
        }

        partial void OnVrDocClienteTextoChanged(string value) => OnPropertyChanged(nameof(VrDocHayCliente));

        /// <summary>Búsqueda de productos mientras se teclea. En la vista de miniaturas
        /// se espera a que el operador deje de escribir antes de recargar el catálogo.</summary>
        partial void OnBuscarChanged(string value)
        {
            if (VistaMiniaturas)
            {
                // The timer is created once and reused. Every keystroke stops and restarts it, so
                // the catalogue reloads only after 200 ms without typing. The tick stops the timer
                // so it fires once, and checks the view again in case the operator left thumbnails
                // meanwhile.
                _debounceCatalogo ??= new DispatcherTimer(TimeSpan.FromMilliseconds(200), DispatcherPriority.Normal, (_, _) =>
                {
                    _debounceCatalogo!.Stop();
                    if (VistaMiniaturas) CargarMiniaturas();
                });
                _debounceCatalogo.Stop();
                _debounceCatalogo.Start();
                // In thumbnail mode the list results are not touched at all.
                return;
            }
            // The list is cleared before the early return below, so a criterion shorter than three
            // characters leaves the list empty rather than stale. For example, "ab" clears the
            // list, and so does "7801234" (seven digits).
            Resultados.Clear();
            var crit = value.Trim();
            // Los códigos numéricos largos se resuelven por escaneo, no aquí.
            if (crit.Length < 3 || Regex.IsMatch(crit, "^[0-9]{6,}$")) return;
            // The search values travel as parameters. $f also matches the scale PLU compared as
            // text, and $s selects the stock of the current branch, which becomes 0 when the
            // product has no inventory row there. At most 50 active products not hidden from sales
            // come back, ordered by name.
            var (cond, pars) = BusquedaTexto.Condicion(crit, new[] { "p.codigo", "p.nombre" });
            pars.Add(("$f", crit));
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
                // The PLU is read from the raw row as long?, so a null column gives a null Plu.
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
            // The derived properties are notified before Refrescar and the button rebuild, so
            // those run against the new type. Cart lines show their detail for quotations or in
            // Industrial mode.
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
            // Setting DocNumero fires this hook again, and that second pass sees digits equal to
            // value and stops. For example, "12-3a" becomes "123" and null becomes "".
            var digitos = new string((value ?? "").Where(char.IsDigit).ToArray());
            if (digitos != value) DocNumero = digitos;
        }

        partial void OnClienteSelChanged(ClienteItem? value)
        {
            // A null selection does not clear the assigned client.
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
                // Entering thumbnail view also requests photos for products already in the cart.
                PedirFotosPorId(Carro.Select(i => i.ProductoId));
            }
        }

        partial void OnRutChanged(string value) => AvisarCliente();

        partial void OnIdClienteChanged(long value)
        {
            AvisarCliente();
            // A new client id also triggers RevisarOferta for that client.
            RevisarOferta(value);
        }

        /// <summary>El centro de costo solo se pasa a la venta si la caja lo pide.</summary>
        partial void OnCentroCostoChanged(ComboItem? value)
        {
            // If the till does not ask for a cost centre, or the choice is missing or has an id of
            // 0 or less, the sale gets null.
            VentaService.CentroCostoObraId = !PideCentroCosto || value is null || value.Id <= 0
                ? null
                : value.Id;
        }

        /// <summary>Monto recibido en efectivo: calcula el vuelto o lo que falta.</summary>
        partial void OnVrRecibidoChanged(string value)
        {
            var digitos = new string((value ?? "").Where(char.IsDigit).ToArray());
            // Non-digit input is rewritten and the hook returns; the rewrite re-enters with clean
            // digits and the calculation runs then.
            if (digitos != value) { VrRecibido = digitos; return; }
            // Example: with cart subtotals summing 12990.4, the total is 12990. Receiving 10000
            // shows "Falta $ " and 2000, formatted N0 with Cl. Receiving 20000 shows "$ " and 7010
            // with VrVueltoOk set. An empty or zero amount shows "—" with both flags false.
            double total = Math.Round(Carro.Sum(i => i.Subtotal));
            double recibido = double.TryParse(digitos, out var r) ? r : 0;
            if (recibido <= 0)
            {
                VrVueltoTexto = "—";
                VrVueltoOk = VrVueltoFalta = false;
                return;
            }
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
            var normal = PuntosDeTexto(value).ToString(CultureInfo.InvariantCulture);
            // Points are normalised through PuntosDeTexto into invariant text. An empty string is
            // left alone so the field can be cleared. Any rewrite re-enters the hook, and only the
            // clean value recalculates the abono.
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
            // Clearing the amount clears the change text. There is no shortfall branch here, so
            // paying less than the total yields a negative figure.
            if (digitos.Length == 0) { VueltoTexto = ""; return; }
            double total = Math.Round(Carro.Sum(i => i.Subtotal));
            double pagado = double.TryParse(digitos, out var p) ? p : 0;
            VueltoTexto = "$" + (pagado - total).ToString("N0", Cl);
        }

        partial void OnAbPuntosChanged(string value)
        {
            var normal = PuntosDeTexto(value).ToString(CultureInfo.InvariantCulture);
            // Unlike VrAbPuntos, this only normalises the text and triggers no recalculation.
            if (value != normal && value != "") AbPuntos = normal;
        }

        /// <summary>Busca clientes activos por RUT (con o sin puntos) o razón social.</summary>
        partial void OnBuscarClienteChanged(string value)
        {
            ClientesEncontrados.Clear();
            var q = (value ?? "").Trim();
            if (q.Length > 0)
            {
                // The third condition applies only when the normalised RUT is non-empty. It
                // compares against the stored RUT uppercased with dots and spaces removed, so a
                // RUT typed without dots still finds one stored with dots. At most 50 clients are
                // returned, ordered by business name.
                var rutNorm = NormalizarRut(q);
                using var cx = Db.Open();
                foreach (var fila in Db.Query(cx, @"
                SELECT id, rut, razon_social, direccion FROM clientes
                 WHERE estado = 'Activo'
                   AND (rut LIKE '%' || $q || '%' OR razon_social LIKE '%' || $q || '%'
                        OR ($n <> '' AND REPLACE(REPLACE(UPPER(rut),'.',''),' ','') LIKE '%' || $n || '%'))
                 ORDER BY razon_social LIMIT 50", ("$q", q), ("$n", rutNorm)))
                {
                    // A null address becomes an empty string.
                    ClientesEncontrados.Add(new ClienteItem
                    {
                        Id = (long)fila["id"], Rut = (string)fila["rut"],
                        RazonSocial = (string)fila["razon_social"], Direccion = fila["direccion"] as string ?? ""
                    });
                }
            }
            // This runs even for an empty query, after the list has been emptied.
            TrasBuscarCliente(q);
        }

        partial void OnModalNuevoClienteAbiertoChanged(bool value)
        {
            // Only closing the modal runs the pending action; opening it does nothing here.
            if (value) return;
            // The pending action is taken and cleared before it is invoked, so it runs exactly
            // once per close, and an action registered by the callback itself is not wiped.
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
            // With SII mode off every button is enabled; with it on, only the one whose Tipo is
            // "FACTURA" stays enabled.
            foreach (var boton in TiposBotones)
                boton.Habilitado = !value || boton.Tipo == "FACTURA";
        }

        partial void OnListaPrecioSelChanged(ListaPrecioItem? value)
        {
            // Selections made while the price lists are being loaded are ignored. Otherwise the
            // list prices are loaded on a connection that is closed before the cart is repriced
            // and the thumbnails reload.
            if (_cargandoListas) return;
            using (var cx = Db.Open())
                CargarPreciosLista(cx);
            RepreciarCarro();
            if (VistaMiniaturas) CargarMiniaturas();
        }
    }
}
