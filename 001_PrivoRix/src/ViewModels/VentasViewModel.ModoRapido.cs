/*
 * Runs the quick-sale screen: it pages the product thumbnail grid with category pills, loads
 * product photos in the background, and keeps a cart that is charged, quoted or emptied from
 * dialogs. Tapping a thumbnail reloads the product and adds it to the cart. Charging goes through
 * a chain of steps: AbrirCobrar checks the cash register, then a payment medium is chosen; cash
 * asks for the amount received and split payments ask for amounts per medium. Every path ends in
 * RegistrarCobro, which saves the sale, clears the cart and shows the result. The shared
 * _guardando flag keeps a second save from starting while one is still running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    public partial class VentasViewModel : ViewModelBase, IRefrescable
    {
        private void CargarMiniaturas()
        {
            // Paging state is reset before the first page loads; CargarMasMiniaturas stops asking
            // for pages while _mnFin is set.
            Miniaturas.Clear();
            _mnOffset = 0; _mnFin = false;
            using var cn = Db.Open();
            var pm = ParamsCatalogo();
            // Counts catalog products per category. Products with no category fall out of the LEFT
            // JOIN as null and are grouped under id -1, "Sin categoría". Groups are ordered by
            // count, largest first, then by name.
            var cats = Db.Query(cn, $@"
            SELECT IFNULL(c.id, -1) AS id, IFNULL(c.nombre, 'Sin categoría') AS nombre, COUNT(*) AS n
              FROM productos p LEFT JOIN categorias c ON c.id = p.categoria_id{FiltroCatalogo()}
             GROUP BY IFNULL(c.id, -1)
             ORDER BY n DESC, nombre", pm);
            // If the chosen category no longer has matching products, the filter falls back to 0
            // ("Todas"). For example, with filter 7 and groups only for ids 3 and -1, the filter
            // becomes 0.
            if (_categoriaFiltro != 0 && cats.All(r => Convert.ToInt64(r["id"]) != _categoriaFiltro))
                _categoriaFiltro = 0;
            // Pill 0 is "Todas". The other pills come from the query, so at most one pill is
            // marked selected.
            CategoriasPills.Clear();
            CategoriasPills.Add(new CatPill { Id = 0, Nombre = "Todas", IsSelected = _categoriaFiltro == 0 });
            foreach (var c in cats)
            {
                long cid = Convert.ToInt64(c["id"]);
                CategoriasPills.Add(new CatPill { Id = cid, Nombre = (string)c["nombre"],
                    Cantidad = Convert.ToInt32(c["n"]), IsSelected = cid == _categoriaFiltro });
            }
            pm = ParamsCatalogo();
            // Counts the products in the current filter and category. $c = 0 counts every
            // category, and $c = -1 matches the uncategorized products.
            _mnTotal = (int)Db.Scalar<long>(cn, $@"
            SELECT COUNT(*) FROM productos p LEFT JOIN categorias c ON c.id = p.categoria_id{FiltroCatalogo()} AND ($c = 0 OR IFNULL(c.id, -1) = $c)", pm);
            CargarPaginaMiniaturas(cn);
        }

        public void CargarMasMiniaturas()
        {
            // Only the thumbnail view pages, and nothing loads once the last page has been
            // reached.
            if (!VistaMiniaturas || _mnFin) return;
            using var cn = Db.Open();
            CargarPaginaMiniaturas(cn);
        }

        // Tras cobrar se bajó el stock en BD: refresca los números de las miniaturas sin recargarlas.
        private void ActualizarStockMiniaturas()
        {
            // Stock numbers are refreshed in place, so the loaded pages and their photos are kept.
            if (!VistaMiniaturas || Miniaturas.Count == 0) return;
            using var cn = Db.Open();
            // Reads stock for the session's branch only. If a product has several rows, GroupBy
            // plus First keeps the first one. Products with no row show 0.
            var stocks = Db.Query(cn,
                "SELECT producto_id, stock FROM inventarios WHERE sucursal_id = $s",
                ("$s", Session.SucursalId))
                .GroupBy(r => Convert.ToInt64(r["producto_id"]))
                .ToDictionary(g => g.Key, g => Convert.ToDouble(g.First()["stock"]));
            foreach (var m in Miniaturas)
                m.Stock = stocks.TryGetValue(m.Id, out var s) ? s : 0;
        }

        // Al tocar la miniatura se agrega un ítem normal (no una línea suelta).
        [RelayCommand]
        private void AgregarMiniatura(MiniaturaItem m)
        {
            // Cart edits are ignored while the SII document is locked for editing.
            if (m == null || EdicionSiiBloqueada) return;
            // Products with a PLU are sold by weight, so they cannot be added with quantity 1 from
            // the grid. A null Plu does not match the pattern and is added normally.
            if (m.Plu is > 0)
            {
                EstadoEsError = true;
                Estado = $"{m.Nombre} se vende por peso. Escanea el código de barras desde la balanza tipificadora.";
                return;
            }
            // The product is read again from the database by id instead of using the tile's copy
            // of its data.
            var p = LeerProducto("p.id = $x", m.Id);
            if (p != null) AgregarProducto(p, 1, false);
        }

        /// <summary>Pide las fotos que falten (las que ya se están descargando se saltan) en una sola vuelta de fondo:
        /// guarda en caché y pinta en la miniatura y en las líneas del carrito. Llamar en cada refresco no bloquea.</summary>
        private void PedirFotos(IEnumerable<(long Id, string Firma)> pedidos)
        {
            // Collects the ids that must be fetched. Cache hits are applied at once while still
            // under the lock.
            var faltan = new List<(long, string)>();
            lock (FotosLock)
                foreach (var (id, firma) in pedidos)
                {
                    // An empty signature means the product has no image, so nothing is requested.
                    if (firma.Length == 0) continue;
                    // Ya está en caché: se aplica lo que haya (o nada si no tiene foto).
                    if (Fotos.TryGetValue(id, out var hecha) && hecha.Firma == firma)
                    {
                        AplicarFoto(id, hecha.Bmp);
                        continue;
                    }
                    // Add returns false when the id is already being fetched, so repeated
                    // refreshes do not queue it twice.
                    if (FotosEnCurso.Add(id)) faltan.Add((id, firma));
                }
            if (faltan.Count == 0) return;
            // A single background task and a single connection serve the whole batch, so the
            // calling thread is not blocked.
            Task.Run(() =>
            {
                try
                {
                    using var cn = Db.Open();
                    foreach (var (id, firma) in faltan)
                    {
                        Avalonia.Media.Imaging.Bitmap? bmp = null;
                        // Each photo has its own try. A failed decode is logged and cached as a
                        // null bitmap, and the rest of the batch continues.
                        try
                        {
                            var b64 = Db.Scalar<string?>(cn, @"SELECT imagen_base64 FROM productos_imagenes
                                                          WHERE producto_id = $p ORDER BY orden, id LIMIT 1",
                                ("$p", id));
                            if (b64 != null) bmp = Imagenes.Decodificar(b64, AnchoFoto);
                        }
                        catch (Exception ex) { Bitacora.Escribir("FOTO VENTAS RÁPIDAS", ex); }
                        // Updates the cache under the lock. An id enters the FIFO queue only the
                        // first time it is cached. When the count passes FotosMax, the oldest
                        // entries are evicted: with FotosMax 3 holding ids 1, 2, 3, caching id 4
                        // removes id 1.
                        lock (FotosLock)
                        {
                            FotosEnCurso.Remove(id);
                            if (!Fotos.ContainsKey(id)) FotosOrden.Enqueue(id);
                            Fotos[id] = (firma, bmp);
                            while (FotosOrden.Count > FotosMax)
                            {
                                var viejo = FotosOrden.Dequeue();
                                Fotos.Remove(viejo);
                            }
                        }
                        // AplicarFoto changes items bound to the view, so it is posted to the UI
                        // thread.
                        Avalonia.Threading.Dispatcher.UIThread.Post(() => AplicarFoto(id, bmp));
                    }
                }
                catch (Exception ex)
                {
                    // A failure outside the per-photo try, such as opening the connection, clears
                    // the in-progress marks so a later call can request those ids again.
                    lock (FotosLock) foreach (var (id, _) in faltan) FotosEnCurso.Remove(id);
                    Bitacora.Escribir("FOTOS VENTAS RÁPIDAS", ex);
                }
            });
        }

        /// <summary>Pide las fotos de productos específicos (p. ej. los de la grilla, antes de tocarlos).</summary>
        private void PedirFotosPorId(IEnumerable<long> ids)
        {
            // Distinct keeps each product to one query.
            var lista = ids.Distinct().ToList();
            if (lista.Count == 0) return;
            using var cn = Db.Open();
            var pedidos = new List<(long, string)>();
            // The signature is the first image row's id joined with its upload time. A new or
            // reordered image changes it and forces a new fetch. No image gives "", which
            // PedirFotos skips.
            foreach (var id in lista)
                pedidos.Add((id, Db.Scalar<string?>(cn, @"SELECT pi.id || '|' || pi.uploaded_at FROM productos_imagenes pi
                                                  WHERE pi.producto_id = $p ORDER BY pi.orden, pi.id LIMIT 1",
                    ("$p", id)) ?? ""));
            PedirFotos(pedidos);
        }

        /// <summary>
        /// The same bitmap goes to every thumbnail and every cart line with that product id. A null
        /// bitmap clears their images.
        /// </summary>
        private void AplicarFoto(long productoId, Avalonia.Media.Imaging.Bitmap? bmp)
        {
            foreach (var m in Miniaturas)
                if (m.Id == productoId) m.Imagen = bmp;
            foreach (var it in Carro)
                if (it.ProductoId == productoId) it.Imagen = bmp;
        }

        // ==========================================================================
        // Carro del modo rápido.
        // ==========================================================================

        public string TotalRapidoTexto => "$ " + Math.Round(Carro.Sum(i => i.Subtotal)).ToString("N0", Cl);

        /// <summary>
        /// Fixed-quantity lines cannot be changed with the plus button.
        /// </summary>
        [RelayCommand]
        private void SumarCantidad(ItemCarro item)
        {
            if (item == null || item.CantidadFija) return;
            item.Cantidad += 1;
        }

        /// <summary>
        /// Lowering a line to zero or below removes it. A line with quantity 1 is removed rather
        /// than left at 0.
        /// </summary>
        [RelayCommand]
        private void RestarCantidad(ItemCarro item)
        {
            if (item == null) return;
            if (item.CantidadFija) return;
            if (item.Cantidad - 1 <= 0) { Carro.Remove(item); return; }
            item.Cantidad -= 1;
        }

        /// <summary>
        /// The line is audited before it is removed, so its data is still at hand. If the cart ends
        /// up empty, a second "vaciar" event is written, and MostrarAvisoVaciado counts that event.
        /// </summary>
        [RelayCommand]
        private void QuitarRapido(ItemCarro item)
        {
            if (item == null) return;
            ConsultaVentaService.Auditar("carrito", "eliminar_linea", "", null,
                $"Quitó del POS: {item.Nombre} x{item.CantidadCorta} (${Math.Round(item.Subtotal).ToString("N0", Cl)})",
                "info", new
                {
                    productoId = item.ProductoId,
                    cantidad = item.Cantidad,
                    precioUnitario = item.PrecioUnitario,
                    cantidadFija = item.CantidadFija
                });
            Carro.Remove(item);
            if (Carro.Count == 0)
            {
                // Vaciado accidental: dejamos rastro del último ítem quitado para poder reconstruir.
                ConsultaVentaService.Auditar("carrito", "vaciar", "", null,
                    "Vació el POS quitando la última línea con la X",
                    "info", new { origen = "POS Visual", tipo = "ultimaX" });
                DescartarFacturaSiCarroVacio();
                MostrarAvisoVaciado();
            }
        }

        /// <summary>Si el POS rápido está en una factura sin emitir y el carro quedó vacío
        /// (quitaron la última línea o vaciaron a propósito), la factura pierde sentido: la cerramos
        /// para que no quede pendiente y la próxima venta arranque de cero. Sólo se descarta la
        /// factura en modo rápido; ya finalizada en SII queda igual (no se deshace lo emitido).</summary>
        private void DescartarFacturaSiCarroVacio()
        {
            // Only an unissued quick invoice is discarded. Invoices already issued or pending at
            // SII are left as they are.
            if (Carro.Count == 0 && VrModoFactura && !FacturaSiiEmitida && !FacturaSiiPendiente)
                DescartarFacturaRapida();
        }

        /// <summary>
        /// Nothing happens on an empty cart. Otherwise the clearing runs only after the user
        /// confirms.
        /// </summary>
        [RelayCommand]
        private void VaciarRapido()
        {
            if (Carro.Count == 0) return;
            Confirmar("¿Vaciar el carrito?", $"Se quitarán {Carro.Count} línea(s).", "Vaciar", "Cancelar",
                () =>
                {
                    // The total and the list of lines are taken for the audit before Carro.Clear
                    // removes them.
                    var total = Math.Round(Carro.Sum(i => i.Subtotal));
                    ConsultaVentaService.Auditar("carrito", "vaciar", "", null,
                        $"Vació POS sin cobrar (basurero general): {Carro.Count} línea(s) · Total perdido: ${total.ToString("N0", Cl)}",
                        "info", new
                        {
                            origen = "POS Visual",
                            tipo = "basureroGeneral",
                            items = Carro.Count,
                            total,
                            ultimos = Carro.Select(l => new
                            {
                                productoId = l.ProductoId,
                                nombre = l.Nombre,
                                cantidad = l.Cantidad,
                                precioUnitario = l.PrecioUnitario
                            })
                        });
                    Carro.Clear();
                    Estado = "";
                    DescartarFacturaSiCarroVacio();
                    MostrarAvisoVaciado();
                });
        }

        /// <summary>Aviso amigable tras vaciar el carrito: saluda al usuario y cuenta también
        /// los vaciados que lleva el día (auditoría hoy) por si está vaciando demasiado.</summary>
        private void MostrarAvisoVaciado()
        {
            // If the query fails, the count stays 0 and the plain message is shown.
            long veces = 0;
            try
            {
                using var cn = Db.Open();
                // Counts today's cart-empty events for this user by local date. These include the
                // event just audited, so the first emptying of the day usually reads 1.
                veces = Db.Scalar<long>(cn, @"SELECT COUNT(*) FROM auditoria_eventos
                                         WHERE usuario_id = $u AND modulo = 'carrito' AND accion = 'vaciar'
                                           AND date(created_at) = date('now','localtime')",
                    ("$u", Session.UserId));
            }
            catch { }

            var quien = Session.Usuario.Length > 0 ? Session.Usuario + ", acabas" : "Acabas";
            // With 0 the text is plain, with 1 it adds "(1er vaciado del día)", and with 3 it
            // reads "Llevas 3 vaciados en el día."
            VrAvisoVaciadoTexto = veces <= 1
                ? (quien + " de vaciar el carrito" + (veces == 1 ? " (1er vaciado del día)" : "") + ".")
                : $"{quien} de vaciar el carrito. Llevas {veces} vaciados en el día.";
            VrAvisoVaciadoAbierto = true;
        }

        [RelayCommand]
        private void CerrarAvisoVaciado() => VrAvisoVaciadoAbierto = false;

        /// <summary>Líneas como LineaVenta para VentaService (con/sin detalle libre).</summary>
        private List<LineaVenta> LineasDelCarro(bool conDetalle)
            => Carro.Select(i => new LineaVenta
            {
                ProductoId = i.ProductoId, Codigo = i.Codigo, Nombre = i.Nombre,
                Cantidad = i.Cantidad, PrecioUnitario = i.PrecioUnitario,
                DescuentoPct = i.DescuentoPct,
                Descripcion = conDetalle ? i.Detalle : ""
            }).ToList();

        /// <summary>Antes de cobrar/cotizar: si no hay una caja de este equipo abierta,
        /// pide el monto inicial para abrirla en el acto — sin sacar al cajero del POS (ganancia de tiempo).
        /// Las sucursales Industriales no llevan caja; ahí no se pregunta nada.</summary>
        private bool PideCaja()
        {
            // True means the opening-cash dialog was shown and the caller must stop. False means
            // the caller may go on.
            if (Industrial) return false;
            CajaService.CerrarVencidos(); // si el turno anterior quedó larguísimo, la caja se cierra sola
            using var cn = Db.Open();
            // A cash register is already open, so nothing is asked.
            if (CajaService.Abierta(cn) != null) return false;
            MontoInicialCaja = "0";
            CajaMsg = "";
            ModalCajaAbierto = true;
            return true;
        }

        [RelayCommand]
        private void AbrirCobrar()
        {
            // Order of checks: an empty cart or another open dialog stops here, then the cash
            // register, then the quick-invoice check.
            if (Carro.Count == 0 || HayModalAbierto) return;
            if (PideCaja()) return; // se reanuda el cobro en ConfirmarCaja
            if (!PuedeCobrarFacturaRapida()) return;
            // Refreshes the total text before the dialog opens, because it is computed and not
            // notified when the cart changes.
            OnPropertyChanged(nameof(TotalRapidoTexto));
            VrCobrarAbierto = true;
        }

        [RelayCommand]
        private void CerrarCobrar()
        {
            VrCobrarAbierto = false;
            // Cancelling also drops the invoice charge authorization.
            _vrFactCobroAutorizado = false; // se canceló: la próxima vez se vuelve a pedir clave
        }

        /// <summary>Elige el medio de cobro sin salir del POS. Abonos e Efectivo piden un paso más
        /// (al pago / al vuelto); el resto cobra de inmediato.</summary>
        [RelayCommand]
        private void ElegirMedioCobro(MedioItem medio)
        {
            // Split payments are recognized by reference. Any medium whose name contains "efectiv"
            // in any case opens the cash dialog. Every other medium is charged at once with no
            // split amounts.
            if (medio == null) return;
            VrCobrarAbierto = false;
            if (ReferenceEquals(medio, _abonoCobro)) { AbrirAbonoRapido(); return; }
            if (medio.Nombre.Contains("efectiv", StringComparison.OrdinalIgnoreCase))
            {
                // The cash medium is kept in _vrMedio for ConfirmarEfectivoRapido, and the amount
                // received and the change display are reset.
                _vrMedio = medio;
                VrRecibido = "";
                VrVueltoTexto = "—";
                VrVueltoOk = VrVueltoFalta = false;
                VrEfectivoAbierto = true;
                return;
            }
            RegistrarCobro(medio, null);
        }

        [RelayCommand]
        private void CerrarEfectivoRapido() => VrEfectivoAbierto = false;

        [RelayCommand]
        private void ConfirmarEfectivoRapido()
        {
            if (!VrEfectivoAbierto || _vrMedio == null) return;
            VrEfectivoAbierto = false;
            // An empty, unparseable or non-positive amount becomes null, and the result then shows
            // no change lines.
            double? recibido = double.TryParse(VrRecibido, out var r) && r > 0 ? r : null;
            RegistrarCobro(_vrMedio, null, recibido: recibido);
        }

        // ---------- Abono rápido: monto de cada medio + cliente si queda debiendo ----------
        public string VrAbPuntosMontoTexto => PuntosPesos(PuntosDeTexto(VrAbPuntos));
        public string VrAbClienteTexto => VrAbCliente == null ? "" : $"✓ {VrAbCliente.RazonSocial} ({VrAbCliente.Rut})";
        public bool VrAbHayCliente => VrAbCliente != null;

        /// <summary>
        /// Keeps only the digits before parsing, so "$ 12.500" reads as 12500 and "12,5" as 125.
        /// Null or empty text gives 0.
        /// </summary>
        private static double LeerMonto(string s)
            => double.TryParse(new string((s ?? "").Where(char.IsDigit).ToArray()), out var v) ? v : 0;

        /// <summary>
        /// Points are turned into pesos as points × PuntosValor, rounded.
        /// </summary>
        private AbonosVenta AbonosRapidos() => new()
        {
            Efectivo = LeerMonto(VrAbEfectivo),
            Transfer = LeerMonto(VrAbTransfer),
            Tarjetas = LeerMonto(VrAbTarjeta),
            Cheque = LeerMonto(VrAbCheque),
            Puntos = PuntosDeTexto(VrAbPuntos),
            PuntosMonto = Math.Round(PuntosDeTexto(VrAbPuntos) * PuntosValor)
        };

        private void RecalcularAbonoRapido()
        {
            // Compares the rounded cart total with the sum of entered payments. With a total of
            // 10000: paying 7000 leaves 3000 owed and asks for a client; paying 12000 shows "Se
            // pasa por" 2000; paying 10000 is complete.
            var total = Math.Round(Carro.Sum(i => i.Subtotal));
            var dif = total - AbonosRapidos().Suma;
            VrAbSaldoOk = dif == 0;
            VrAbSaldoPasa = dif < 0;
            VrAbSaldoTexto = dif < 0 ? $"Se pasa por $ {(-dif).ToString("N0", Cl)}"
                           : dif == 0 ? "Nada — pago completo"
                           : $"$ {dif.ToString("N0", Cl)}";
            VrAbPideCliente = dif > 0;
        }

        private void AbrirAbonoRapido()
        {
            // Every amount and the debtor client are cleared, so the first recalculation shows the
            // full total as owed.
            VrAbEfectivo = VrAbTransfer = VrAbTarjeta = VrAbCheque = VrAbPuntos = "";
            VrAbCliente = null;
            AvisarPuntos();
            VrAbError = "";
            BuscarCliente = "";
            RecalcularAbonoRapido();
            VrAbonoAbierto = true;
        }

        [RelayCommand]
        private void CerrarAbonoRapido() => VrAbonoAbierto = false;

        [RelayCommand]
        private void ElegirClienteAbonoRapido(ClienteItem c)
        {
            if (c != null)
            {
                VrAbCliente = c;
                BuscarCliente = "";
            }
        }

        [RelayCommand]
        private void ConfirmarAbonoRapido()
        {
            if (!VrAbonoAbierto) return;
            var a = AbonosRapidos();
            double total = Math.Round(Carro.Sum(i => i.Subtotal));
            // Puntos canjeados: validación dura de nuevo al grabar (no confía en la vista previa).
            if (a.Puntos > 0)
            {
                // Points are checked again against the customer and total at save time. Paying
                // with points without an enrolled customer is refused.
                var errP = PuntosSocio == null
                    ? "Para pagar con puntos elige al cliente inscrito."
                    : PuntosService.ValidarCanje(PuntosSocio.ClienteId, a.Puntos, total);
                if (errP != null) { VrAbError = errP; return; }
            }
            // Checks in order: some amount must be entered, the sum must not exceed the total, and
            // a partial payment needs a client to carry the balance.
            if (a.Suma <= 0) { VrAbError = "Ingresa al menos un monto de abono."; return; }
            if (a.Suma > total) { VrAbError = "El abono supera el total de la venta."; return; }
            if (a.Suma < total && VrAbCliente == null)
            { VrAbError = "Selecciona el cliente que queda debiendo el saldo."; return; }
            VrAbonoAbierto = false;
            MarcarAbonoPuntos();
            RegistrarCobro(_medioAbono!, a, VrAbCliente);
        }

        /// <summary>Guarda la venta del cobro rápido (un solo medio o abonos), descuenta stock y limpia el POS.</summary>
        private void RegistrarCobro(MedioItem medio, AbonosVenta? abonos, ClienteItem? cliente = null, double? recibido = null)
        {
            // Guards against saving twice. The finally block clears the flag on every exit,
            // including the early return on error.
            if (_guardando) return;
            _guardando = true;
            try
            {
                double total = Math.Round(Carro.Sum(i => i.Subtotal));
                bool isAbono = abonos != null;
                bool factRapida = VrModoFactura;
                // An explicit client (the debtor of a split payment) wins. Otherwise the
                // quick-invoice client is used in invoice mode, and a receipt falls back to id 0
                // with empty name and RUT.
                long clienteId = cliente?.Id ?? (factRapida ? _vrFactCliente?.Id ?? 0L : 0L);
                string rsocial = cliente?.RazonSocial ?? (factRapida ? _vrFactCliente?.RazonSocial ?? "" : "");
                string rut = cliente?.Rut ?? (factRapida ? _vrFactCliente?.Rut ?? "" : "");
                var (ptsG, ptsC) = PuntosParaVenta(factRapida ? "FACTURA" : "BOLETA");
                // The document number is sent only for an invoice already issued at SII. A medium
                // id of 0 or less, or a split payment, sends no medium id.
                var r = VentaService.Finalizar(LineasDelCarro(false),
                    factRapida ? "FACTURA" : "BOLETA", factRapida && FacturaSiiEmitida ? DocNumero : "",
                    isAbono || medio.Id <= 0 ? null : medio.Id,
                    isAbono ? "ABONOS" : medio.Nombre.ToUpperInvariant(),
                    clienteId, rsocial, rut, "", "", "", "",
                    abonos,
                    listaPrecioId: ListaPrecioVenta,  // venta de cartón: lista de precios del cliente
                    puntosClienteId: ptsG, puntosCanje: ptsC);
                if (r.Error != null)
                {
                    MostrarResultado(true, "No se pudo cobrar", r.Error, "", "", false);
                    return;
                }

                SoltarBorrador();
                var detalle = "en " + (isAbono ? "Abono" : medio.Nombre) + ".";
                // The change cannot go below zero. For example, 20000 received on a 13500 total
                // shows 6500, and 10000 received shows 0.
                if (recibido is > 0) // pago en efectivo: muestra recibido y vuelto grandes en el resultado
                    detalle += $"\nRecibido: $ {recibido.Value.ToString("N0", Cl)}" +
                               $"\nVuelto: $ {Math.Max(0, recibido.Value - total).ToString("N0", Cl)}";
                var titulo = "¡Venta registrada!";
                var docTexto = factRapida ? r.DocNumero ?? "" : "";
                if (factRapida)
                {
                    // In invoice mode the detail is rebuilt from the post-save invoice text plus
                    // the payment medium.
                    detalle = TrasGuardarFacturaRapida(r.VentaId, medio, total) +
                              "\nForma de pago: " + (isAbono ? "Abono" : medio.Nombre) + ".";
                    titulo = "Factura guardada";
                }
                detalle += TextoPuntosVenta(r.VentaId);
                // The cart is cleared before the stock refresh and the result, so the next sale
                // starts empty.
                Carro.Clear();
                LimpiarPuntos();
                _abonos = null;
                Estado = "";
                ActualizarStockMiniaturas();
                MostrarResultado(false, titulo, $"VENTA N° {r.VentaId}",
                    "$ " + total.ToString("N0", Cl), detalle, true);
                // Set after MostrarResultado, because MostrarResultado always resets this flag to
                // false.
                if (factRapida)
                    VrResultadoPuedeCambiarMedio = _vrUltimaVentaFactura > 0 && !isAbono;
                // Papel por cada tipo de documento: Factura ⇒ factura; Boleta ⇒ voucher de venta.
                if (factRapida) ImprimirFacturaTrasVenta(r.VentaId, docTexto);
                else if (!PapelPorBoletaSii("BOLETA"))
                    Plataforma.MostrarVoucherVenta(r.VentaId);
                // Boleta del cobro rápido también electrónica si está bien configurado (fondo).
                if (!factRapida) EmitirBoletaSiiTrasCobro(r.VentaId, "BOLETA");
            }
            finally
            {
                _guardando = false;
                _vrFactCobroAutorizado = false;
            }
        }

        // ========== COTIZACIÓN / NOTA DE VENTA RÁPIDA (sin preguntar; estaba cargada en el carro) ==========
        [RelayCommand] private void AbrirCotizacionRapida() => AbrirDocRapido("COTIZACIÓN");

        /// <summary>
        /// Only quotes skip the cash-register check. Any other type is labelled as a sales note.
        /// </summary>
        private void AbrirDocRapido(string tipo)
        {
            if (Carro.Count == 0 || HayModalAbierto) return;
            // Cotización no exige caja.
            if (tipo != "COTIZACIÓN" && PideCaja()) return; // se reanuda en ConfirmarCaja
            _vrDocTipo = tipo;
            VrDocTitulo = tipo == "COTIZACIÓN" ? "Cotización" : "Nota de venta";
            VrDocBoton = tipo == "COTIZACIÓN" ? "Generar cotización" : "Generar nota";
            VrDocReferencia = "";
            VrDocBuscador.Limpiar();
            _vrDocCliente = null;
            VrDocClienteTexto = "";
            OnPropertyChanged(nameof(TotalRapidoTexto));
            VrDocAbierto = true;
            CalentarSii();
        }

        [RelayCommand]
        private void CerrarDocRapido() => VrDocAbierto = false;

        [RelayCommand]
        private void GenerarDocRapido()
        {
            // The dialog closes before saving, and the _guardando flag blocks a second generation.
            if (!VrDocAbierto || _guardando) return;
            VrDocAbierto = false;
            _guardando = true;
            try
            {
                var tipo = _vrDocTipo;
                bool cot = tipo == "COTIZACIÓN";
                double total = Math.Round(Carro.Sum(i => i.Subtotal));
                // The typed reference is trimmed and cut to 80 characters. The name saved is the
                // chosen client's business name, else the reference, else "CONSUMIDOR FINAL".
                var nombre = (VrDocReferencia ?? "").Trim();
                if (nombre.Length > 80) nombre = nombre.Substring(0, 80);
                // No payment medium is sent for quotes or notes.
                var r = VentaService.Finalizar(LineasDelCarro(false), tipo, "", null, "",
                    _vrDocCliente?.Id ?? 0, _vrDocCliente != null ? _vrDocCliente.RazonSocial : nombre.Length > 0 ? nombre : "CONSUMIDOR FINAL",
                    _vrDocCliente?.Rut ?? "", "", "", "", "", null,
                    listaPrecioId: ListaPrecioVenta); // cotización a cartón: lista de precios del cliente
                if (r.Error != null)
                {
                    MostrarResultado(true, cot ? "No se pudo generar la cotización" : "No se pudo generar la nota",
                        r.Error, "", "", false);
                    return;
                }

                SoltarBorrador();
                Carro.Clear();
                Estado = "";
                MostrarResultado(false, cot ? "Cotización generada" : "Nota de venta generada",
                    $"{tipo} N° {r.VentaId}", "$ " + total.ToString("N0", Cl), "", true);
                // The voucher is shown for every document generated here, with no SII paper check.
                Plataforma.MostrarVoucherVenta(r.VentaId);
            }
            finally
            {
                _guardando = false;
            }
        }

        /// <summary>
        /// Every call resets VrResultadoPuedeCambiarMedio, so callers that need it must set it
        /// afterwards.
        /// </summary>
        private void MostrarResultado(bool error = false, string titulo = "", string doc = "", string total = "", string detalle = "", bool imprimiendo = false)
        {
            VrResultadoError = error;
            VrResultadoTitulo = titulo;
            VrResultadoDoc = doc;
            VrResultadoTotal = total;
            VrResultadoDetalle = detalle;
            VrResultadoImprimiendo = imprimiendo;
            VrResultadoPuedeCambiarMedio = false;
            VrResultadoAbierto = true;
        }

        [RelayCommand]
        private void CerrarResultado() => VrResultadoAbierto = false;

        /// <summary>Paso obligatorio del cobro: el cajero toca el medio de pago y recién avanza.
        /// En formas no-web sólo se marca el medio elegido.</summary>
        [RelayCommand]
        private void SeleccionarMedio(MedioItem medio)
        {
            // Outside web forms the medium is only marked. The rest applies only to web forms with
            // media enabled.
            if (!FormaWeb) { ElegirMedio(medio); return; }
            if (medio == null || !MediosHabilitados) return;
            if (ReferenceEquals(medio, _medioAbono)) { AbrirAbonos(); return; }
            // Tapping the selected "DEBE" medium a second time unselects it.
            if (medio.Nombre == "DEBE" && MedioSel == medio) { ElegirMedio(null); return; } // tocarlo desmarca
            ElegirMedio(medio);
            // An exact "EFECTIVO" name opens the change dialog. ElegirMedioCobro instead matches
            // any name containing "efectiv".
            if (medio.Nombre == "EFECTIVO") AbrirEfectivo(); // ventana de vuelto; aceptar salta al cobro
        }

        /// <summary>
        /// A null medium is false. The name is trimmed and compared in upper case against "ABONOS"
        /// or "ABONO".
        /// </summary>
        public static bool EsMedioAbono(MedioItem m) => m != null
            && m.Nombre.Trim().ToUpperInvariant() is "ABONOS" or "ABONO";

        /// <summary>Deja un único medio seleccionado en las dos barras (botonera de abajo + lista).</summary>
        private void ElegirMedio(MedioItem? medio)
        {
            // Both lists are cleared before one item is marked, so only the chosen item stays
            // marked in either list.
            foreach (var m in MediosBotones) m.IsSelected = false;
            foreach (var m in Medios) m.IsSelected = false;
            if (medio != null) medio.IsSelected = true;
            // Choosing any medium other than the split-payment one, or none, drops the split
            // amounts already entered.
            if (!ReferenceEquals(medio, _medioAbono)) _abonos = null;
            MedioSel = medio;
        }
    }
}
