/*
 * Drives several modal dialogs of the field-management screen: the dispatch guide form, guide
 * reception, a reusable confirmation dialog, new workshop (maestranza) orders, and logging labour
 * hours for one or several people on a workshop order. Each dialog follows the same cycle: an
 * opening method resets its fields and raises its open flag. A save command then validates the
 * typed text and calls a static helper that returns an error message or null. On success the flag
 * is cleared, the screen reloads through Cargar and an Aviso is shown. Guide saving also consumes
 * the pending links held in _retirosDeLaGuia and _maestranzaDeLaGuia, which AbrirGuia clears, so
 * they only count when set after AbrirGuia runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using static PrivoRix.Services.TerrenoService;
using static PrivoRix.ViewModels.TerrenoComun;

namespace PrivoRix.ViewModels
{
    public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
    {
        // ═══════════════════════════════════════════════════════════════════════
        //  Guía de despacho
        // Abre el formulario con los datos de partida; el vehículo parte en «(Sin vehículo)».
        public void AbrirGuia(long? obraId, IReadOnlyList<(string Producto, double Cantidad)> lineas,
            string motivo = "")
        {
            // Pending links from an earlier guide are dropped here so that a plain guide is not
            // attached to withdrawals or to a workshop order by mistake.
            _retirosDeLaGuia = null;
            _maestranzaDeLaGuia = null;
            Combos();
            using (var cn = Db.Open())
            {
                // Id 0 stands for no vehicle; GuardarGuia sends GVehiculo?.Id, so this entry
                // passes 0 rather than null.
                var vs = new List<ComboItem> { new(0, "(Sin vehículo)") };
                vs.AddRange(Vehiculos(cn, true).Select(x => new ComboItem(x.Id, x.Rotulo)));
                VehiculosCombo = vs; OnPropertyChanged(nameof(VehiculosCombo));
                // Labels have the form "code · name" and are matched ignoring case; if two active
                // products give the same label, the later row overwrites the earlier one.
                _productosGuia = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in Db.Query(cn,
                    "SELECT id, codigo, nombre FROM productos WHERE IFNULL(activo,1) = 1 ORDER BY nombre"))
                    _productosGuia[$"{r["codigo"]} · {r["nombre"]}"] = Convert.ToInt64(r["id"]);
            }
            // Offered as suggestions only; a line whose text is not one of these labels is saved
            // as a free description (see GuardarGuia).
            ProductosGuia = _productosGuia.Keys.ToList(); OnPropertyChanged(nameof(ProductosGuia));

            GFecha = DateTime.Today;
            // An unknown or empty motive falls back to the first entry, so motivo "" selects
            // MotivosGuia[0].
            GMotivo = MotivosGuia.Contains(motivo) ? motivo : MotivosGuia[0];
            GDestinatario = GRut = GDireccion = GObservacion = GError = GOrdenCompra = "";
            GContacto = GContactoFono = GRecibe = GCiudad = "";
            GFechaEntrega = DateTime.Today;
            GObra = null;
            // A null obraId becomes 0, so with no obra, or with an id missing from ObrasVigentes,
            // the first obra is selected.
            GObra = ObrasVigentes.FirstOrDefault(o => o.Id == (obraId ?? 0)) ?? ObrasVigentes[0];
            GTransportista = TrabajadoresActivos[0];
            GVehiculo = VehiculosCombo[0];
            GLineas.Clear();
            foreach (var (producto, cantidad) in lineas)
                GLineas.Add(new LineaGuiaNueva { Producto = producto, CantidadTxt = Cant(cantidad) });
            // The form always shows at least one editable row, even when the incoming list was
            // empty.
            if (GLineas.Count == 0) GLineas.Add(new LineaGuiaNueva());  // la carga no traía nada
            GuiaAbierta = true;
        }

        [RelayCommand]
        private void AgregarLineaGuia() => GLineas.Add(new LineaGuiaNueva());

        [RelayCommand]
        private void CerrarGuia() => GuiaAbierta = false;

        [RelayCommand]
        private void GuardarGuia()
        {
            // Each entry carries either a catalogue product id with an empty description, or a
            // null id with the typed text as description.
            var lins = new List<(long? ProductoId, string Descripcion, double Cantidad, double Precio)>();
            // Rows with a blank product are skipped without any message.
            foreach (var l in GLineas.Where(x => x.Producto.Trim().Length > 0))
            {
                // The first row with a missing, unreadable or non-positive quantity stops the
                // whole save and nothing is stored.
                if (!InvComun.LeerNumero(l.CantidadTxt, out var q) || q <= 0) { GError = $"Indica la cantidad de {l.Producto}."; return; }
                double precio = 0;
                // The price is optional: blank means 0, but any text must parse and must not be
                // negative.
                if (l.PrecioTxt.Trim().Length > 0 && (!InvComun.LeerNumero(l.PrecioTxt, out precio) || precio < 0))
                { GError = $"El precio de {l.Producto} no se entiende."; return; }
                // The trimmed text is looked up among the catalogue labels; for example "abc-1 ·
                // tubo" matches "ABC-1 · Tubo" and stores that product's id, while any other text
                // is stored as a free description.
                lins.Add(_productosGuia.TryGetValue(l.Producto.Trim(), out var pid)
                    ? (pid, "", q, precio) : (null, l.Producto.Trim(), q, precio));
            }
            // A missing date becomes today; the carrier's name is sent only when a real worker (Id
            // > 0) is chosen, otherwise an empty string, and it is passed both directly and inside
            // DatosGuia.
            var (id, num, err) = CrearGuia(GFecha ?? DateTime.Today, GMotivo, GObra?.Id, GDestinatario, GRut,
                GDireccion, GTransportista is { Id: > 0 } ? GTransportista.Nombre : "", GVehiculo?.Id, GObservacion, lins,
                new DatosGuia(GOrdenCompra, GContacto, GContactoFono, GRecibe, GFechaEntrega,
                    GCiudad, GTransportista is { Id: > 0 } ? GTransportista.Nombre : ""));
            // On error the form stays open with the message, and the pending links are kept for
            // the next attempt.
            if (err != null) { GError = err; return; }

            // Si la guía nació de un cambio de material en el terreno, ahora va agregado a sus RGT
            if (_retirosDeLaGuia is { } retiros)
            {
                // Linking needs the id of the newly created guide, so it can only happen after
                // CrearGuia succeeds.
                VincularGuiaRetiros(id, retiros.Item1, retiros.Item2, retiros.Item3);
                _retirosDeLaGuia = null;
            }

            // Si la guía nació de una orden de maestranza, queda ligada (tiene su requerimiento)
            var maestranza = _maestranzaDeLaGuia;
            if (maestranza is long mOrden)
            {
                VincularGuiaMaestranza(id, mOrden);
                _maestranzaDeLaGuia = null;
            }

            GuiaAbierta = false;
            Cargar();
            // Guides tied to a workshop order leave the current tab alone; any other guide
            // switches to tab 4.
            if (maestranza == null) Pestania = 4;    // suelta: se ve entre las guías
            var descarga = DescargarGuia(id);
            // When the PDF step reports a problem, that text is shown flagged as an error in place
            // of the success message.
            Aviso(descarga ?? $"Guía de despacho N° {num} emitida. El PDF quedó en {Carpetas.DescargasNombre}.", descarga != null);
        }

        // Guarda el PDF en Descargas y lo muestra. Devuelve el problema (o null) para mostrarlo.
        private static string? DescargarGuia(long id) => AbrirGuiaPdf(id);

        public void VerGuia(GuiaRow g)
        {
            // Success shows nothing further; only a failure produces a message.
            var err = DescargarGuia(g.G.Id);
            if (err != null) Aviso(err, true);
        }

        public void AbrirRecepcion(GuiaRow g)
        {
            // Remembered so that GuardarRecepcion records the reception against this guide.
            _recepId = g.G.Id;
            RecepError = "";
            RecepTitulo = $"Guía {g.NumeroTxt} · {g.Destino}";
            // Condition and observation are prefilled only for a guide already received; otherwise
            // they start empty for fresh entry.
            RcCondicion = g.G.Recibida ? g.G.CondicionTexto : null;
            // When no receiver has been recorded yet, the expected recipient's name is proposed.
            RcRecibidoPor = g.G.RecibidoPor.Length > 0 ? g.G.RecibidoPor : g.G.Recibe;
            RcRut = g.G.RecibidoRut;
            RcObservacion = g.G.Recibida ? g.G.Observacion : "";
            DocumentosGuia.PuedeEditar = PuedeEditar;
            // Any change in the attached documents reloads the screen so the lists reflect it.
            DocumentosGuia.AlCambiar = () => Cargar();
            DocumentosGuia.Mostrar("guia", g.G.Id);
            RecepAbierta = true;
        }

        [RelayCommand]
        private void CerrarRecepcion() => RecepAbierta = false;

        [RelayCommand]
        private void GuardarRecepcion()
        {
            // Permission is checked on save rather than on open, so the dialog can still be viewed
            // without it.
            if (!PuedeEditar) { RecepError = "Registrar la recepción pide el permiso «Registrar y corregir (oficina)»."; return; }
            // A condition that was never chosen is sent as an empty string.
            var err = RecibirGuia(_recepId, RcCondicion ?? "", RcRecibidoPor, RcRut, RcObservacion);
            if (err != null) { RecepError = err; return; }
            RecepAbierta = false;
            Cargar();
            Aviso("Recepción de la guía registrada.", false);
        }

        public void PedirAnularGuia(GuiaRow g)
        {
            // Guides that cannot be annulled are ignored without a message.
            if (!g.PuedeAnular) return;
            Confirmar($"¿Anular la guía {g.NumeroTxt} a {g.Destino}? No devuelve stock: solo deja el documento sin efecto.",
                "Anular", () =>
                {
                    // The screen reloads whether or not annulling failed; the message then carries
                    // the error or the confirmation.
                    var e = AnularGuia(g.G.Id);
                    Cargar();
                    Aviso(e ?? "Guía anulada.", e != null);
                });
        }

        // ── diálogo de confirmación reutilizable ──────────────────────────────
        private void Confirmar(string texto, string boton, Action accion)
        {
            // Only one pending action exists at a time; opening a new confirmation replaces the
            // previous one.
            ConfirmarTexto = texto; ConfirmarBoton = boton; _alConfirmar = accion; ConfirmarAbierto = true;
        }

        [RelayCommand]
        private void CancelarConfirmar() { ConfirmarAbierto = false; _alConfirmar = null; }

        [RelayCommand]
        private void AceptarConfirmar()
        {
            // The action is taken out and cleared before it runs, so a second accept does nothing
            // and an action that opens a new confirmation keeps its own.
            ConfirmarAbierto = false;
            var accion = _alConfirmar;
            _alConfirmar = null;
            accion?.Invoke();
        }
        // Cierra lo que está encima; devuelve false si no había nada abierto
        public bool CerrarLoDeArriba()
        {
            // Only the topmost dialog closes, in this fixed order; with both a requirement and a
            // confirmation open, only the confirmation closes, and its pending action is
            // discarded.
            if (ConfirmarAbierto) CancelarConfirmar();
            else if (RechazoAbierto) RechazoAbierto = false;
            else if (TerminarAbierto) TerminarAbierto = false;
            else if (RecepAbierta) RecepAbierta = false;
            else if (GuiaAbierta) GuiaAbierta = false;
            else if (RvAbierta) RvAbierta = false;
            else if (FichaMzAbierta) FichaMzAbierta = false;
            else if (MzHorasAbierto) MzHorasAbierto = false;
            else if (MzMaterialAbierto) MzMaterialAbierto = false;
            else if (MzAbierta) MzAbierta = false;
            else if (RevAbierta) RevAbierta = false;
            else if (RechazoReqAbierto) RechazoReqAbierto = false;
            else if (CorreoAbierto) CorreoAbierto = false;
            else if (ReqAbierta) ReqAbierta = false;
            else if (RendAbierta) RendAbierta = false;
            else if (TareaAbierta) TareaAbierta = false;
            else return false;
            // True tells the caller something was closed; false means no dialog was open.
            return true;
        }

        private void CargarMaestranza(Microsoft.Data.Sqlite.SqliteConnection cn, DateTime d, DateTime h,
                                      long obra, long trab)
        {
            var ms = OrdenesMaestranza(cn, d, h, obra, 0, false);
            Maestranza.Clear();
            foreach (var m in ms)
                Maestranza.Add(new OrdenMaestranzaRow { M = m, PuedeEditar = PuedeEditar, VerCostos = VerCostos });
            CargarAnalisis(cn);
            // Open orders are counted by Abierta, ready ones by the exact state "TERMINADA".
            KMzAbiertas = ms.Count(m => m.Abierta).ToString();
            KMzListas = ms.Count(m => m.Estado == "TERMINADA").ToString();
            // Annulled orders are left out of the hour and cost totals.
            var vivas = ms.Where(m => m.Estado != "ANULADA").ToList();
            KMzHoras = Horas(vivas.Sum(m => m.HorasTotal));
            // Without cost permission the cost shows as "—".
            KMzCosto = VerCostos ? Pesos(vivas.Sum(m => m.CostoTotal)) : "—";

            // ── horas hombre de todo el servicio, por persona y centro
            var hh = HorasHombrePorCentro(cn, d, h, obra, trab);
            // Each worker's hours across all centres form the denominator for that worker's share
            // below.
            var horasPorTrab = hh.GroupBy(x => x.TrabajadorId).ToDictionary(g => g.Key, g => g.Sum(x => x.Horas));
            HorasHombre.Clear();
            // ParteTxt is the share of the worker's hours spent in this centre; for example 6 of 8
            // hours gives "75 %", and a worker whose total is 0 gets "—" instead of a division by
            // zero.
            foreach (var x in hh)
                HorasHombre.Add(new HorasHombreRow
                {
                    H = x,
                    VerCostos = VerCostos,
                    // la parte de las horas de la persona que va a este centro
                    ParteTxt = horasPorTrab[x.TrabajadorId] > 0
                        ? (x.Horas * 100 / horasPorTrab[x.TrabajadorId]).ToString("0", InvComun.Cl) + " %" : "—",
                });
            KHhTotal = Horas(hh.Sum(x => x.Horas));
            KHhCosto = VerCostos ? Pesos(hh.Sum(x => x.Costo)) : "—";
            // Types are matched by exact text; hours of any other type appear only in the overall
            // total.
            KHhInstalacion = Horas(hh.Where(x => x.Tipo == "Instalación").Sum(x => x.Horas));
            KHhMaestranza = Horas(hh.Where(x => x.Tipo == "Maestranza").Sum(x => x.Horas));
        }

        [RelayCommand]
        private void NuevaMaestranza()
        {
            // Permission is checked before opening, so no form appears without it.
            if (!PuedeEditar)
            {
                Aviso("Abrir órdenes de maestranza pide el permiso «Registrar y corregir (oficina)».", true);
                return;
            }
            // Lo mismo que un requerimiento, pero pidiendo además la obra: acá siempre es para una
            ObrasMaestranza = TerrenoComun.ComboObras(true, "(Elige la obra)");
            OnPropertyChanged(nameof(ObrasMaestranza));
            // The obra from the current filter is preselected when it is a real one (Id > 0)
            // present in the list; otherwise the first entry is used, and GuardarMz rejects any
            // choice with Id 0 or less.
            MzObra = ObrasMaestranza.FirstOrDefault(o => o.Id == (ObraFiltro?.Id ?? 0) && o.Id > 0)
                     ?? ObrasMaestranza[0];
            MzDescripcion = "";
            MzFecha = DateTime.Today;
            // The requested date defaults to three days after today.
            MzRequerida = DateTime.Today.AddDays(3);
            MzObservacion = "";
            MzError = "";
            MzPiezas.Clear();
            // The form starts with three blank piece rows.
            for (int n = 0; n < 3; n++) MzPiezas.Add(new PiezaNueva());
            MzAbierta = true;
        }

        [RelayCommand] private void AgregarPiezaMz() => MzPiezas.Add(new PiezaNueva());

        // Pedirla del catálogo en vez de escribirla, por si ya existe un código.
        public void ElegirPieza(PiezaNueva p)
        {
            // A null product means free text; the unit is copied only when the product has one,
            // and the quantity becomes "1" only if it was blank.
            Buscador.Abrir("Pieza a fabricar", p.Descripcion, (prod, texto) =>
            {
                p.Descripcion = texto;
                p.ProductoId = prod?.Id;                       // sin producto = pieza nueva
                if (prod is { Unidad: { Length: > 0 } }) p.Unidad = prod.Unidad;
                if (p.CantidadTxt.Trim().Length == 0) p.CantidadTxt = "1";
            }, true);
        }

        [RelayCommand]
        private void CerrarMz() => MzAbierta = false;

        [RelayCommand]
        private void GuardarMz()
        {
            // An obra must be chosen before anything else is validated.
            if (MzObra is not { Id: > 0 }) { MzError = "Elige la obra: la maestranza siempre trabaja para una obra."; return; }
            var piezas = new List<(string Descripcion, double Cantidad, string Unidad, long? ProductoId)>();
            // Pieces with a blank description are skipped; the first one with a bad quantity
            // aborts the save.
            foreach (var p in MzPiezas.Where(x => x.Descripcion.Trim().Length > 0))
            {
                if (!InvComun.LeerNumero(p.CantidadTxt, out var q) || q <= 0)
                { MzError = $"Indica la cantidad de «{p.Descripcion}»."; return; }
                piezas.Add((p.Descripcion, q, p.Unidad, p.ProductoId));
            }
            var (_, num, err) = CrearMaestranza(MzObra.Id, MzFecha ?? DateTime.Today, MzRequerida,
                MzDescripcion, MzObservacion, piezas);
            if (err != null) { MzError = err; return; }
            MzAbierta = false;
            Cargar();
            // Switches to tab 0 so the new order is visible on the board.
            Pestania = 0;    // queda a la vista en el tablero
            Aviso($"Orden de maestranza N° {num} creada con su requerimiento. Sigue el análisis: ábrela con «Ficha» para anotar y adjuntar los planos.", false);
        }

        // ── horas de varias personas a la vez ─────────────────────────────────

        // Cuántas personas se van a cargar con un mismo parte
        public bool MhHayElegidos => MhElegidos.Count > 0;
        /// <summary>
        /// This flag and MhHayElegidos are always opposites.
        /// </summary>
        public bool MhSinElegidos => MhElegidos.Count == 0;

        /// <summary>
        /// Unreadable hour texts count as 0; for example, two people marked with "2" and "3" give
        /// "2 persona(s) ·" followed by Horas(5).
        /// </summary>
        public string MhTotal => MhElegidos.Count == 0
            ? ""
            : $"{MhElegidos.Count} persona(s) · {Horas(MhElegidos.Sum(p => InvComun.LeerNumero(p.HorasTxt, out var b) ? b : 0))} en total";

        // La persona marcada, cuando hay solo una
        public ComboItem? MhTrabajador
        {
            // Surge solo si hay UNA marcada: el detalle de a una; con varias aparece al final,
            // donde se reparte el parte entre todas.
            get => MhElegidos.Count == 1
                ? TrabajadoresActivos.FirstOrDefault(t => t.Id == MhElegidos[0].TrabajadorId) : null;
            // Marks only the person whose id matches and unmarks all others, while null unmarks
            // everyone; each change goes through the row handler that keeps MhElegidos in step.
            set
            {
                foreach (var p in MhPersonas) p.Elegido = value != null && p.TrabajadorId == value.Id;
            }
        }

        // Las horas de la persona marcada, cuando hay solo una; al escribirlas se copian a las marcadas.
        public string MhHoras
        {
            // Reads empty with zero or several people marked; writing copies the text to every
            // marked person.
            get => MhElegidos.Count == 1 ? MhElegidos[0].HorasTxt : "";
            set { foreach (var p in MhElegidos) p.HorasTxt = value; }
        }

        // ── horas de mano de obra en una orden de maestranza ─────────────────
        public void AbrirHorasMaestranza(OrdenMaestranzaRow m)
        {
            // Orders that cannot take hours are ignored without a message.
            if (!m.PuedeCargar) return;
            Combos();
            _mzId = m.M.Id;
            MzHorasTitulo = $"Horas de {m.NumeroTxt} · {m.Descripcion}";
            // The order's stage is kept only if EtapaDe recognises it; otherwise "" is used, which
            // selects the first stage entry.
            _etapaOrden = EtapaDe(m.M.Etapa) != null ? m.M.Etapa : "";       // la fila trae la etapa en la que estaba
            MhFecha = DateTime.Today;
            MhNota = "";
            MhError = "";
            MhHorasTodos = "";
            MhPiezas = new List<string>(m.M.Piezas.Select(p => p.Descripcion));
            OnPropertyChanged(nameof(MhPiezas));
            MhPieza = MhPiezas.FirstOrDefault() ?? "";

            // Una casilla por cada persona activa
            MhElegidos.Clear();
            MhPersonas.Clear();
            foreach (var t in TrabajadoresActivos.Where(t => t.Id > 0))
            {
                var p = new PersonaHorasRow
                {
                    TrabajadorId = t.Id,
                    Nombre = t.Nombre,
                    Etapas = MhEtapas,                       // en parte repartido cada uno trae la suya
                    // la etapa en que está ahora la pieza (o «sin etapa», lo primero de la lista)
                    Etapa = MhEtapas.FirstOrDefault(e => e.Valor == _etapaOrden) ?? MhEtapas[0],
                };
                // Keeps MhElegidos in step with each checkbox; the Contains check prevents a
                // duplicate when a person is marked twice, and editing hours only refreshes the
                // total.
                p.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName == nameof(PersonaHorasRow.Elegido))
                    {
                        if (p.Elegido && !MhElegidos.Contains(p)) MhElegidos.Add(p);
                        else if (!p.Elegido) MhElegidos.Remove(p);
                        AvisarElegidos();
                    }
                    else if (e.PropertyName == nameof(PersonaHorasRow.HorasTxt))
                        OnPropertyChanged(nameof(MhTotal));
                };
                MhPersonas.Add(p);
            }
            // Refreshes the summary once after the rebuild, so it shows nobody marked.
            AvisarElegidos();

            // Las últimas horas anotadas en esta orden
            MhAnotadas.Clear();
            // Only the last six entries are listed; entries still running show "trabajando ahora"
            // instead of hours.
            foreach (var h in m.M.Horas.TakeLast(6))
                MhAnotadas.Add($"{h.Inicio:dd-MM} · {h.Trabajador}" +
                    $"{(h.Etapa.Length > 0 ? " · " + NombreEtapaTaller(h.Etapa) : "")} · " +
                    $"{(h.EnCurso ? "trabajando ahora" : Horas(h.Horas))}{(h.AMano ? " (a mano)" : "")}");
            MzHorasAbierto = true;
        }

        // Avisa a la vista de todo lo que depende de las personas marcadas
        private void AvisarElegidos()
        {
            OnPropertyChanged(nameof(MhHayElegidos));
            OnPropertyChanged(nameof(MhSinElegidos));
            OnPropertyChanged(nameof(MhTotal));
            OnPropertyChanged(nameof(MhTrabajador));
            OnPropertyChanged(nameof(MhHoras));
        }

        [RelayCommand]
        private void HorasParaTodos()
        {
            // Requires a positive number; the trimmed text is copied as typed, not the parsed
            // value.
            if (!InvComun.LeerNumero(MhHorasTodos, out var h) || h <= 0)
            { MhError = "Escribe las horas para copiarlas a todos."; return; }
            // Each copy fires the row handler, which refreshes MhTotal.
            foreach (var p in MhElegidos) p.HorasTxt = MhHorasTodos.Trim();
            MhError = "";
        }

        // Se saca desde el resumen de arriba, sin desmarcar casilla por casilla
        public void QuitarElegido(PersonaHorasRow p) => p.Elegido = false;

        [RelayCommand]
        private void CerrarMzHoras() => MzHorasAbierto = false;
    }
}
