/*
 * Lists documents fetched from the SII, filtered and sorted, with totals per type in which credit
 * notes (type code 61) subtract. It lets the user mark importable rows and import them. RCV-only
 * rows are created without detail in one batch, and the rest are imported one at a time from an
 * XML built from the received document. When any import brought detail, it reconciles with
 * inventory and may open the pending review. It also drives the detail panel of the selected
 * purchase: adding lines, a two-click annulment and saving header fields, each of which reselects
 * the purchase afterwards by its id.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    // Compras: traer las facturas y notas de crédito del SII que aún no entran a Torrenex y crearlas.
    public partial class ComprasViewModel
    {
        // ---------------------------------------------------------- Facturas SII

        /// <summary>Pinta las facturas traídas del SII según el filtro y el rango visibles.</summary>
        public void PintarSii()
        {
            // Does nothing while the SII panel is closed, so SiiVisibles, the totals and the
            // status text stay as they were.
            if (!SiiAbierto) return;
            // Orders newest date first and, within one date, highest folio first.
            var visibles = FiltradosSii()
                .OrderByDescending(d => d.D.Fecha)
                .ThenByDescending(d => d.FolioNum)
                .ToList();
            // Rows that drop out of the current filter lose their mark, so a later filter change
            // cannot bring back hidden selections. The flag is raised only while these
            // programmatic changes happen.
            _siiMarcando = true;
            foreach (var d in _siiDocs.Where(d => !visibles.Contains(d))) d.Sel = false;
            _siiMarcando = false;
            SiiVisibles.Clear();
            foreach (var d in visibles) SiiVisibles.Add(d);
            double general = 0;
            // Groups are ordered by their raw sum. For example, facturas of 100000 and credit
            // notes of 20000 give a general total of 80000. Credit notes alone of 20000 give a
            // negative general, shown as "−$" followed by the absolute amount.
            var grupos = visibles.GroupBy(d => d.D.Tipo)
                .OrderByDescending(g => g.Sum(d => d.D.Monto))
                .Select(g => {
                    bool nc = CompraSiiService.CodigoTipo(g.Key) == 61;
                    double s = g.Sum(d => d.D.Monto);
                    // general is changed inside the Select, so it is only complete after the
                    // ToList below runs. That happens before SiiTotales reads it.
                    general += nc ? -s : s;
                    return $"{g.Key}: {g.Count()} doc. · {(nc ? "−" : "")}${InvComun.N0(s)}";
                }).ToList();
            SiiTotales = visibles.Count == 0 ? "" : string.Join("   ·   ", grupos)
                + "   ·   Total general: " + (general < 0 ? "−" : "") + "$" + InvComun.N0(Math.Abs(general));
            // An error message already in SiiEstado is left in place instead of being replaced by
            // the counts.
            if (!SiiEstadoEsError)
            {
                // A row counts as missing in Torrenex only when Estado is 1 and it has no import
                // result yet.
                int nuevos = visibles.Count(d => d.Estado == 1 && d.Resultado.Length == 0);
                // The range text uses "…" for an open end, so only Desde gives "del <fecha> al …".
                // With neither date set, no range text is added.
                string rango = DesdeIso.Length > 0 || HastaIso.Length > 0
                    ? $" · del {(DesdeIso.Length > 0 ? InvComun.Fecha(DesdeIso) : "…")} al {(HastaIso.Length > 0 ? InvComun.Fecha(HastaIso) : "…")}"
                    : "";
                SiiEstado = $"Mostrando {visibles.Count} de {_siiDocs.Count} documentos traídos del SII{rango} · {nuevos} faltan en Torrenex." +
                    (MasAntiguo.Length > 0 ? $" (traídos hasta el {InvComun.Fecha(MasAntiguo)}{(SiiSinMas ? ", no hay más antiguos" : "")})" : "");
            }
            ContarSii();
        }

        void ContarSii()
        {
            // SiiMarcadas counts every marked visible row, while the global mark needs at least
            // one importable row and all of them marked. With no importable rows it is always
            // false.
            SiiMarcadas = SiiVisibles.Count(d => d.Sel);
            int importables = SiiVisibles.Count(d => d.Puede);
            _siiMarcando = true;
            SiiMarcaGlobal = importables > 0 && SiiMarcadas == importables;
            _siiMarcando = false;
            SiiBotonImportar = "Importar seleccionados" + (SiiMarcadas > 0 ? $" ({SiiMarcadas})" : "");
        }

        public void AlternarSii(DocSiiItem d)
        {
            // Rows that cannot be imported ignore clicks, so they never become selected.
            if (!d.Puede) return;
            d.Sel = !d.Sel;
        }

        [RelayCommand]
        async Task ImportarSii()
        {
            var marcadas = SiiVisibles.Where(d => d.Sel && d.Puede).ToList();
            // Returns when nothing is marked or an import is already running, so two imports never
            // overlap.
            if (marcadas.Count == 0 || SiiImportando) return;
            SiiImportando = true;
            int ok = 0, fallos = 0, porCompletar = 0;
            try
            {
                // RCV-only rows go in a single call off the UI thread. If that call throws, the
                // result list is empty, so every RCV row falls to the failure branch with "No se
                // creó.". Results are matched back to rows by Clave.
                var rcv = marcadas.Where(d => d.SoloRcv).ToList();
                if (rcv.Count > 0)
                {
                    var docsRcv = rcv.Select(d => d.D).ToList();
                    List<CompraSiiService.ResultadoRcv> creadas;
                    try { creadas = await Task.Run(() => CompraSiiService.CrearSinDetalle(docsRcv)); }
                    catch (Exception ex) { creadas = new(); Bitacora.Escribir("ComprasSii.CrearSinDetalle", ex); }
                    foreach (var d in rcv)
                    {
                        var r = creadas.FirstOrDefault(x => x.Clave == d.D.Clave);
                        d.Sel = false;
                        if (r is not null && r.Ok)
                        {
                            // A duplicate still counts as present (Estado 2) but not as imported.
                            // Each new one also counts toward porCompletar because it lacks
                            // detail.
                            if (!r.Duplicada) { ok++; porCompletar++; _siiImportadas = true; }
                            d.Estado = 2;
                            d.Resultado = r.Duplicada ? "Ya está" : "Creada · falta detalle";
                        }
                        else
                        {
                            fallos++; d.ResultadoEsError = true; d.Resultado = "No se creó";
                            d.ResultadoDetalle = r?.Mensaje ?? "No se creó.";
                        }
                    }
                }
                // The company RUT is read once and reused for every XML built below.
                string rutEmpresa = _siiEmpresa!;
                foreach (var d in marcadas.Where(d => !d.SoloRcv))
                {
                    d.Sel = false;
                    d.Resultado = "Importando…";
                    try
                    {
                        // Each row is fetched and imported separately. Its own catch records an
                        // error on that row only and lets the loop continue.
                        var rep = await SiiBridge.ObtenerRecibidoAsync(_siiEmpresa!, d.D.Codigo);
                        var doc = d.D;
                        // The file name is built from the type code and folio, for example
                        // SII_33_1234.xml for type code 33 and folio 1234.
                        var res = await Task.Run(() => FacturaCompraService.ImportarContenido(
                            $"SII_{doc.CodigoTipo}_{doc.Folio}.xml", CompraSiiService.ArmarXml(doc, rep, rutEmpresa)));
                        if (res.Importados > 0)
                        {
                            ok++; _siiImportadas = true;
                            d.Estado = 2; d.Resultado = "Importada";
                        }
                        else if (res.Duplicados > 0)
                        {
                            d.Estado = 2; d.Resultado = "Ya está";
                        }
                        else
                        {
                            fallos++; d.ResultadoEsError = true; d.Resultado = "No se importó";
                            // Errors and warnings are joined into one message. If both are empty,
                            // a fixed text is used instead.
                            d.ResultadoDetalle = string.Join(" ", res.Errores.Concat(res.Advertencias)).Trim() is { Length: > 0 } m ? m : "No se importó.";
                        }
                    }
                    catch (Exception ex)
                    {
                        fallos++; d.ResultadoEsError = true; d.Resultado = "Error"; d.ResultadoDetalle = ex.Message;
                    }
                }
            }
            catch (Exception ex) { Bitacora.Escribir("ComprasSii.Importar", ex); }
            PintarSii();
            SiiEstadoEsError = fallos > 0;
            string resumen = $"Importadas: {ok}" +
                (porCompletar > 0 ? $" (de ellas {porCompletar} sin detalle: quedan con «Falta detalle»; ábrelas y usa Editar para cargar lo que se compró)" : "") +
                (fallos > 0 ? $" · con problemas: {fallos} (pasa el mouse sobre el aviso rojo para ver el motivo)" : "") + ".";
            string conc = "";
            int porRevisar = 0;
            // Reconciliation runs only when at least one import came with detail. For example, ok
            // 3 with porCompletar 3 skips it, while ok 4 with porCompletar 3 runs it.
            if (ok > porCompletar)
            {
                SiiEstado = resumen + " Conciliando las facturas traídas con tu inventario…";
                // Runs off the UI thread. If it fails, it is logged and leaves the text empty and
                // porRevisar at 0.
                try { (conc, porRevisar) = await Task.Run(ConciliarTraidas); }
                catch (Exception ex) { Bitacora.Escribir("Compras.ConciliarTraidas", ex); }
            }
            SiiImportando = false;
            SiiEstado = resumen + conc + " Al cerrar esta ventana se actualiza la lista de compras.";
            // The bulk-upload offer needs the same condition as reconciliation. The review opens
            // only when lines are left to check.
            SiiOfreceSubida = ok > porCompletar && PuedeOfrecerSubida;
            if (porRevisar > 0 && PuedeOfrecerSubida) AbrirRevisionPendientes();
        }

        /// <summary>
        /// Ingresa solo lo traído cuando se puede y propone productos para las líneas pendientes.
        /// Devuelve el texto para el resumen y cuántas quedan por revisar.
        /// </summary>
        static (string Texto, int PorRevisar) ConciliarTraidas()
        {
            string textoAuto = "";
            int porRevisar = 0;

            // Automatic entry runs only when bulk upload is available. Its failure is logged and
            // leaves an empty text with zero to review, and the conciliator still runs.
            if (PrototipoCompras.SubidaMasivaDisponible)
            {
                try
                {
                    var auto = PrototipoCompras.IngresarAutomatico(Session.Usuario ?? "");
                    textoAuto = auto.Texto;
                    porRevisar = auto.PorRevisar;
                }
                catch (Exception ex) { Bitacora.Escribir("Compras.IngresarAutomatico", ex); }
            }

            try
            {
                // When the conciliator finds no lines, only the automatic-entry text is returned,
                // with a leading space so it joins the summary.
                var r = EmparejadorCompras.ProponerPendientes(null, true);
                if (r.Lineas == 0)
                    return (textoAuto.Length > 0 ? " " + textoAuto.Trim() : "", porRevisar);
                string omitidos = r.ProveedoresOmitidos > 0 ? $"; {r.ProveedoresOmitidos} no son de inventario" : "";
                return ((textoAuto.Length > 0 ? " " + textoAuto.Trim() : "")
                    + $" Conciliador: {r.Seguras} línea(s) con producto seguro, {r.Propuestas} por revisar y {r.SinPropuesta} sin propuesta{omitidos}." +
                    " Confírmalas en Inventario → Conciliación de Compras.", porRevisar);
            }
            catch (Exception ex)
            {
                Bitacora.Escribir("Compras.ConciliarTraidas", ex);
                return (textoAuto.Length > 0 ? " " + textoAuto.Trim() : "", porRevisar);
            }
        }

        // Deja marcada la revisión de pendientes y pasa a la subida masiva.
        void AbrirRevisionPendientes()
        {
            PrototipoComprasViewModel.RevisarAlEntrar = true;
            IrASubidaMasiva();
        }

        /// <summary>
        /// Keeps only the digits of Extras and reads them as an integer, so "$1.500" becomes 1500.
        /// Text with no digits gives 0.
        /// </summary>
        double ExtrasValor => double.TryParse(
            new string((Extras ?? "").Where(char.IsDigit).ToArray()),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out double v) ? v : 0;

        // ------------------------------------------ Detalle de la última compra
        public bool DetPagoContado => DetPago == "PAGADO";

        [RelayCommand]
        Task VerDetalle(CompraRow? row)
        {
            // A passed row replaces the selection. Without one, the current selection is used. The
            // add-line inputs are reset before the panel opens.
            if (row is not null) CompraSel = row;
            if (CompraSel is null) return Task.CompletedTask;
            AddBuscar = "";
            AddCantidad = "1";
            AddNeto = "";
            AddLibre = false;
            DetalleCompraAbierto = true;
            return Task.CompletedTask;
        }

        [RelayCommand]
        void CerrarDetalleCompra()
        {
            // Closing reloads the history and invoice lists so changes made in the panel show up.
            if (!DetalleCompraAbierto) return;
            DetalleCompraAbierto = false;
            ConfirmandoAnulacion = false;
            DetEstado = "";
            CargarHistorial();
            CargarFacturas();
        }

        // ------------------------------------------------- Cambios al detalle de una compra

        public bool PuedeAgregarLineas => CompraSel is not null && CompraSel.Pago != "ANULADO";

        [RelayCommand]
        void AgregarLineaCompra()
        {
            if (CompraSel is null) return;
            // The error flag is set first so each early return below shows as an error.
            DetEstadoEsError = true;
            string texto = AddBuscar.Trim();
            if (texto.Length == 0) { DetEstado = "Escribe el código, el nombre o la descripción."; return; }
            // Accepts a comma as the decimal separator, so "1,5" reads as 1.5. The quantity must
            // be greater than zero.
            if (!double.TryParse(AddCantidad.Trim().Replace(",", "."),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double cantidad) || cantidad <= 0)
            { DetEstado = "Cantidad no válida."; return; }
            // Treats dots as thousands separators and the comma as the decimal separator, so
            // "1.234,5" reads as 1234.5. Zero is allowed and negatives are rejected.
            if (!double.TryParse(AddNeto.Trim().Replace(".", "").Replace(",", "."),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double neto) || neto < 0)
            { DetEstado = "Neto unitario no válido."; return; }

            long? idProducto = null;
            string nombre = texto;
            if (!AddLibre)
            {
                using var conn = Db.Open();
                // Among active products, an exact code match wins. Otherwise the first name that
                // contains the text is taken, in name order.
                var hit = Db.Query(conn, @"
                SELECT id, codigo, nombre FROM productos
                 WHERE activo = 1 AND (codigo = $t OR nombre LIKE '%' || $t || '%')
                 ORDER BY CASE WHEN codigo = $t THEN 0 ELSE 1 END, nombre LIMIT 1",
                    ("$t", texto));
                if (hit.Count == 0)
                {
                    DetEstado = $"Sin coincidencias para \"{texto}\". Marca \"línea libre\" si es un flete o gasto.";
                    return;
                }
                idProducto = (long)hit[0]["id"];
                nombre = (string)hit[0]["nombre"];
            }
            // A line with no product id is a free line. A non-null result is an error message
            // shown as is.
            string? error = CompraService.AgregarLinea(CompraSel.Id, new LineaCompra
            {
                ProductoId = idProducto, Descripcion = nombre, Cantidad = cantidad, NetoUnitario = neto,
            });
            if (error is not null) { DetEstado = error; return; }
            DetEstadoEsError = false;
            DetEstado = !idProducto.HasValue
                ? $"Línea libre \"{nombre}\" agregada."
                : $"{nombre} agregado ({cantidad:0.##} x {Plata(neto)}). Stock y costo actualizados.";
            AddBuscar = "";
            AddCantidad = "1";
            AddNeto = "";
            long id1 = CompraSel.Id;
            Reseleccionar(id1);
        }

        public string TextoAnular => ConfirmandoAnulacion ? "¿Seguro? Confirmar anulación" : "Anular compra";

        [RelayCommand]
        void AnularCompra()
        {
            if (CompraSel is null) return;
            // The first press only arms the confirmation and explains the stock return. The second
            // press annuls the purchase.
            if (!ConfirmandoAnulacion)
            {
                ConfirmandoAnulacion = true;
                DetEstadoEsError = true;
                DetEstado = "Se devolverá el stock ingresado por esta compra. Vuelve a pulsar para confirmar.";
                return;
            }
            ConfirmandoAnulacion = false;
            string? error = CompraService.Anular(CompraSel.Id);
            if (error is not null) { DetEstadoEsError = true; DetEstado = error; return; }
            DetEstadoEsError = false;
            DetEstado = "Compra anulada y stock devuelto.";
            long id = CompraSel.Id;
            Reseleccionar(id);
        }

        [RelayCommand]
        void GuardarDetalle()
        {
            if (CompraSel is null) return;
            DetEstadoEsError = true;
            if (DetPago == "ANULADO") { DetEstado = "Una compra anulada no se edita."; return; }
            using (var conn = Db.Open())
            {
                // The stored total is read first so the debt becomes the full total when the
                // payment is DEBE, and 0 otherwise. The payment medium is blanked for DEBE.
                double tot = Db.Scalar<double>(conn, "SELECT total FROM compras_factura WHERE id = $c", ("$c", CompraSel.Id));
                Db.Execute(conn, @"
                UPDATE compras_factura
                   SET folio = $f, pago = $p, medio_pago = $m, nota = $n,
                       adeudado = CASE WHEN $p = 'DEBE' THEN $t ELSE 0 END
                 WHERE id = $c",
                    ("$f", DetFolio.Trim()), ("$p", DetPago), ("$m", DetPago == "DEBE" ? "" : DetMedio),
                    ("$n", DetNota.Trim()), ("$t", tot), ("$c", CompraSel.Id));
            }
            DetEstadoEsError = false;
            DetEstado = "Cambios guardados.";
            long id = CompraSel.Id;
            Reseleccionar(id);
        }

        public string NetoTexto  => Plata(Lineas.Sum(l => l.Subtotal));
        public string IvaTexto   => Plata(CalcularIva());
        /// <summary>
        /// The total is net plus IVA plus the digits-only extras, so a net of 10000, IVA of 1900
        /// and extras of "$500" give 12400.
        /// </summary>
        public string TotalTexto => Plata(Lineas.Sum(l => l.Subtotal) + CalcularIva() + ExtrasValor);
        public bool PagoContado => PagoSel == "PAGADO";
    }
}
