/*
 * Code-behind for the foreman's field screen, covering three flows: logging workshop hours and
 * output, running workshop orders (withdraw material, finish, dispatch, issue the guide, reopen,
 * void), and material requisitions through two approval stages. Each handler checks the dialog's
 * fields, calls a static TerrenoService method that returns an error text or null, then calls
 * Cargar to reload the lists and Aviso to report the outcome. Dialogs pass state to their save
 * commands through fields: _mzId, _revId and _rechazoReqId hold the record being worked on, and
 * _productosGuia maps each product label shown to its id. Confirmar wraps the irreversible steps
 * in a callback that runs only after the user accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using Avalonia.Media;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>Gestión en terreno (capataz): maestro de trabajadores, obras, horas de maestranza, partes diarios y guías de despacho.</summary>
public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>Anotar horas de maestranza de uno o varios trabajadores a la vez.</summary>
    [RelayCommand] private void GuardarMzHoras()
    {
        // Nothing can be saved without at least one selected person, so the empty case stops
        // before any validation or writing.
        if (MhElegidos.Count == 0) { MhError = "Elige a quiénes trabajaron (puedes marcar a varios)."; return; }
        // validar todo antes de grabar, para no dejar la mitad anotada
        var filas = new List<(PersonaHorasRow persona, double horas, double cant)>();
        // Blank text counts as 0. For example, hours "" and output "5" give h = 0 and cant = 5,
        // which is accepted. Any invalid row returns before the first write.
        foreach (PersonaHorasRow p in MhElegidos)
        {
            double h = 0, cant = 0;
            // Both 0 and 24 are allowed. An hours value of 0 then needs some output to pass the
            // next checks.
            if (p.HorasTxt.Trim().Length > 0 && (!InvComun.LeerNumero(p.HorasTxt, out h) || h < 0 || h > 24)) { MhError = $"Las horas de {p.Nombre} van de 0 a 24."; return; }
            if (p.CantidadTxt.Trim().Length > 0 && (!InvComun.LeerNumero(p.CantidadTxt, out cant) || cant <= 0)) { MhError = $"Lo producido por {p.Nombre} es un número mayor que 0."; return; }
            // Both values blank or zero means the person was selected with nothing to record, so
            // the user must fill in a value or remove them.
            if (h <= 0 && cant <= 0) { MhError = $"Anota las horas de {p.Nombre} (o lo que produjo), o quítalo de la lista."; return; }
            filas.Add((p, h, cant));
        }
        // With no date chosen, everything is recorded for today.
        DateTime fecha = MhFecha ?? DateTime.Today;
        // Hours and output are saved as separate calls per person. A service error stops the loop
        // and still calls Cargar, so rows already saved appear on screen with the error.
        foreach (var (p, h, cant) in filas)
        {
            if (h > 0)
            {
                // A person with no stage selected is saved with an empty stage value.
                var r = Services.TerrenoService.AnotarHorasMaestranza(_mzId, p.TrabajadorId, fecha, h, MhNota, p.Etapa?.Valor ?? "");
                if (r.Error != null) { MhError = $"{p.Nombre}: {r.Error}"; Cargar(); return; }
            }
            if (cant > 0)
            {
                var r = Services.TerrenoService.AnotarProduccion(_mzId, p.TrabajadorId, fecha, MhPieza, cant, MhNota);
                if (r.Error != null) { MhError = $"{p.Nombre}: {r.Error}"; Cargar(); return; }
            }
        }
        MzHorasAbierto = false;
        Cargar();
        // The total only adds hours. For example, three people with 8, 8 and 0 hours give 16 in
        // the message. A single person with 0 hours gets the output-only message.
        double total = filas.Sum(f => f.horas);
        Aviso(filas.Count == 1
            ? (total > 0 ? "Horas anotadas: ya están en el costo de la obra como mano de obra de maestranza." : "Producción anotada.")
            : $"Anotadas las horas de {filas.Count} personas ({TerrenoComun.Horas(total)} en total): ya están en el costo de la obra.", false);
    }


    /// <summary>
    /// Runs only for orders that allow material loading. It rebuilds the label-to-id map from
    /// active products (a NULL activo counts as active), keyed "codigo · nombre" without regard to
    /// case. A repeated label keeps the last product read. It also stores the order id for
    /// GuardarMzMaterial.
    /// </summary>
    public void AbrirMaterialMaestranza(OrdenMaestranzaRow m)
    {
        if (!m.PuedeCargar) return;
        Combos();   // bodegueros y el catálogo de materiales que refresca el maestro
        using (var cn = Db.Open())
        {
            _productosGuia = new(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Db.Query(cn, "SELECT id, codigo, nombre FROM productos WHERE IFNULL(activo,1) = 1 ORDER BY nombre"))
                _productosGuia[$"{r["codigo"]} · {r["nombre"]}"] = Convert.ToInt64(r["id"]);
        }
        ProductosGuia = _productosGuia.Keys.ToList();
        OnPropertyChanged(nameof(ProductosGuia));
        _mzId = m.M.Id;
        MzMaterialTitulo = "Material para " + m.NumeroTxt + " · " + m.Descripcion;
        // The dialog starts on the first active worker. GuardarMzMaterial rejects any choice whose
        // Id is 0 or less.
        MmTrabajador = TrabajadoresActivos[0]; MmProducto = ""; MmCantidad = ""; MmError = "";
        MzMaterialAbierto = true;
    }
    [RelayCommand] private void CerrarMzMaterial() => MzMaterialAbierto = false;
    [RelayCommand] private void GuardarMzMaterial()
    {
        if (MmTrabajador == null || MmTrabajador.Id <= 0) { MmError = "Elige quién retira."; return; }
        // Only a label from the list is accepted (trimmed, any case). Unlike requisitions, free
        // text is refused here.
        if (!_productosGuia.TryGetValue(MmProducto.Trim(), out long prod)) { MmError = "Elige el material de la lista."; return; }
        if (!InvComun.LeerNumero(MmCantidad, out double cant) || cant <= 0) { MmError = "Indica la cantidad."; return; }
        var r = Services.TerrenoService.RetirarParaMaestranza(_mzId, MmTrabajador.Id, prod, cant);
        if (r.Error != null) { MmError = r.Error; return; }
        // Product and quantity are cleared, but the worker and the open dialog are kept, so
        // several withdrawals can be logged in a row.
        MmProducto = ""; MmCantidad = ""; MmError = "";
        Cargar();   // la fila de la orden sube su contador
        Aviso("Material retirado: salió de la bodega y quedó en el costo de la obra. Puedes anotar otro o cerrar.", false);
    }


    // ── Órdenes de maestranza ─────────────────────────────────────────
    public void PedirTerminarMaestranza(OrdenMaestranzaRow m)
    {
        if (!m.PuedeTerminar) return;
        // When the order has work in progress (EnCurso > 0), the question warns that this work
        // will be closed.
        Confirmar("¿Las piezas de " + m.NumeroTxt + " quedaron fabricadas? La orden pasa a «lista para despacho»" + (m.M.EnCurso > 0 ? " y se cierra el trabajo que está en curso." : "."), "Terminar",
            () => { string? e = Services.TerrenoService.TerminarOrdenMaestranza(m.M.Id); Cargar(); Aviso(e ?? m.NumeroTxt + " terminada: lista para despachar a la obra.", e != null); });
    }
    public void PedirDespacharMaestranza(OrdenMaestranzaRow m)
    {
        if (!m.PuedeDespachar) return;
        Confirmar($"¿Despachar las piezas de {m.NumeroTxt} a {m.Obra}? Se abre la guía de despacho ya llena.", "Despachar",
            () => { string? e = Services.TerrenoService.DespacharMaestranza(m.M.Id); Cargar();
                // Only a successful dispatch opens the prefilled dispatch guide for the order.
                if (e != null) Aviso(e, true); else { Aviso(m.NumeroTxt + " despachada a la obra.", false); AbrirGuiaDeMaestranza(m); } });
    }
    private void AbrirGuiaDeMaestranza(OrdenMaestranzaRow m)
    {
        // Each piece becomes one guide line with its description and quantity, sent as a transfer
        // to the order's site.
        AbrirGuia(m.M.ObraId, m.M.Piezas.Select(p => (p.Descripcion, p.Cantidad)).ToList(), "Traslado a obra");
        GObservacion = $"Piezas de maestranza · OM N° {m.M.Numero}";
        // Stored so the guide issued next can be linked back to this order.
        _maestranzaDeLaGuia = m.M.Id;   // al emitirla, la orden queda con su número de guía
    }
    public void GuiaDeMaestranza(OrdenMaestranzaRow m)
    {
        // An order that already has a guide opens its PDF. A dispatched order without one opens a
        // new guide. In any other state, nothing happens.
        if (m.ConGuia) { string? e = Services.TerrenoService.AbrirGuiaPdf(m.M.GuiaId!.Value); if (e != null) Aviso(e, true); }
        else if (m.FaltaGuia) AbrirGuiaDeMaestranza(m);   // ya despachada pero aún sin su guía: se emite ahora
    }
    public void ReabrirMaestranza(OrdenMaestranzaRow m)
    {
        if (!m.PuedeReabrir) return;
        // Reopening, unlike finishing or voiding, runs with no confirmation step.
        string? e = Services.TerrenoService.ReabrirMaestranza(m.M.Id);
        Cargar(); Aviso(e ?? m.NumeroTxt + " volvió a fabricación.", e != null);
    }
    public void PedirAnularMaestranza(OrdenMaestranzaRow m)
    {
        if (!m.PuedeAnular) return;
        Confirmar("¿Anular " + m.NumeroTxt + "?", "Anular",
            () => { string? e = Services.TerrenoService.AnularMaestranza(m.M.Id); Cargar(); Aviso(e ?? "Orden anulada.", e != null); });
    }


    // ── Requisiciones de materiales (Área Terreno). ─────────────────────
    public bool PuedeOperaciones => Session.HasPerm("terr_req_op");
    public bool PuedeGerencia => Session.HasPerm("terr_req_gg");

    /// <summary>
    /// Reads through the caller's open connection and rebuilds every row with the user's current
    /// permissions. Each of the four counters counts requisitions in exactly one state.
    /// </summary>
    private void CargarRequisiciones(SqliteConnection cn, DateTime d, DateTime h, long obra)
    {
        var lista = Services.TerrenoService.Requisiciones(cn, d, h, obra, 0);
        Requisiciones.Clear();
        foreach (var q in lista)
            Requisiciones.Add(new RequisicionRow { Q = q, PuedeEditar = PuedeEditar, PuedeOperaciones = PuedeOperaciones, PuedeGerencia = PuedeGerencia });
        KReqPendientes = lista.Count(q => q.Estado == "SOLICITADA").ToString();
        KReqConFalta = lista.Count(q => q.Estado == "EN_OPERACIONES").ToString();
        KReqAtrasadas = lista.Count(q => q.Estado == "EN_GERENCIA").ToString();
        KReqEntregadas = lista.Count(q => q.Estado == "APROBADA").ToString();
        string ce = Services.TerrenoService.CorreoGerencia();
        // An empty stored address switches the label to a warning.
        CorreoGerenciaTxt = ce.Length > 0 ? "Correo del gerente general: " + ce : "Falta el correo del gerente general";
    }
    [RelayCommand] private void EditarCorreoGerencia() { CorreoGerencia = Services.TerrenoService.CorreoGerencia(); CorreoError = ""; CorreoAbierto = true; }
    [RelayCommand] private void CerrarCorreo() => CorreoAbierto = false;
    [RelayCommand] private void GuardarCorreo()
    {
        // Any one of the three requisition permissions is enough to change the address.
        if (!PuedeEditar && !PuedeOperaciones && !PuedeGerencia) { CorreoError = "Cambiar el correo pide el permiso «Registrar y corregir (oficina)»."; return; }
        string? e = Services.TerrenoService.GuardarCorreoGerencia(CorreoGerencia);
        if (e != null) { CorreoError = e; return; }
        CorreoAbierto = false;
        Cargar();
    }

    [RelayCommand] private void NuevaRequisicion()
    {
        if (!PuedeEditar) { Aviso("Crear requisiciones pide el permiso «Registrar y corregir (oficina)».", true); return; }
        // Reloads combos so products added since the screen opened can be chosen.
        Combos();   // por si el maestro de productos se llenó desde entonces
        SolicitantesCombo = TerrenoComun.ComboTrabajadores(true, "(Elige quién solicita)"); OnPropertyChanged(nameof(SolicitantesCombo));
        using (var cn = Db.Open())
        {
            _productosGuia = new(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Db.Query(cn, "SELECT id, codigo, nombre FROM productos WHERE IFNULL(activo,1) = 1 ORDER BY nombre"))
                _productosGuia[$"{r["codigo"]} · {r["nombre"]}"] = Convert.ToInt64(r["id"]);
            // Suppliers with an empty business name are left out of the list.
            ProveedoresReq = Db.Query(cn, "SELECT razon_social FROM proveedores WHERE IFNULL(activo,1) = 1 AND razon_social <> '' ORDER BY razon_social").Select(r => Convert.ToString(r["razon_social"]) ?? "").ToList();
        }
        OnPropertyChanged(nameof(ProveedoresReq));
        ProductosGuia = _productosGuia.Keys.ToList();
        OnPropertyChanged(nameof(ProductosGuia));
        QFecha = DateTime.Today; QRequerida = DateTime.Today.AddDays(1); QObservacion = ""; QError = "";
        // The site defaults to the one in the screen filter, or else to the first active site. The
        // requester defaults to the filtered worker with Id > 0, or else to the first entry.
        QObra = ObrasVigentes.FirstOrDefault(o => o.Id == (ObraFiltro?.Id ?? 0)) ?? ObrasVigentes[0];
        QSolicitante = SolicitantesCombo.FirstOrDefault(o => o.Id == (TrabajadorFiltro?.Id ?? 0) && o.Id > 0) ?? SolicitantesCombo[0];
        QLineas.Clear();
        // A new form starts with three blank lines. AgregarLineaReq adds more.
        for (int i = 0; i < 3; i++) QLineas.Add(new LineaReqNueva());
        ReqAbierta = true;
    }
    [RelayCommand] private void AgregarLineaReq() => QLineas.Add(new LineaReqNueva());
    [RelayCommand] private void CerrarReq() => ReqAbierta = false;
    [RelayCommand] private void GuardarReq()
    {
        // A requester is required only when a site is chosen, because deliveries record
        // withdrawals under that person's name.
        if (QObra?.Id > 0 && (QSolicitante == null || QSolicitante.Id <= 0))
        { QError = "Elige quién solicita: al entregar, los retiros quedan a su nombre."; return; }
        var lineas = new List<(long? ProductoId, string Desc, double Cantidad, string Prov)>();
        var obraLinea = new Dictionary<int, long>();   // líneas que van a otra obra
        // Lines with a blank product are skipped, so unused blank rows do not block saving.
        foreach (var x in QLineas.Where(x => x.Producto.Trim().Length > 0))
        {
            if (!InvComun.LeerNumero(x.CantidadTxt, out double cant) || cant <= 0) { QError = "Indica la cantidad de " + x.Producto + "."; return; }
            // The key is the position the line is about to take in lineas, not in QLineas. For
            // example, a blank first row followed by a line for another site gives key 0.
            if (x.Obra is { Id: > 0 } po && po.Id != (QObra?.Id ?? 0)) obraLinea[lineas.Count] = po.Id;
            // A label found in the map is sent as a product id with no description. Any other text
            // is sent as a free description with a null id.
            lineas.Add(_productosGuia.TryGetValue(x.Producto.Trim(), out long pid) ? (pid, "", cant, x.Proveedor) : (null, x.Producto.Trim(), cant, x.Proveedor));
        }
        var (id, num, e) = Services.TerrenoService.CrearRequisicion(QFecha ?? DateTime.Today, QRequerida, QObra?.Id, QSolicitante?.Id, QObservacion, lineas, false, obraLinea);
        if (e != null) { QError = e; return; }
        ReqAbierta = false;
        // After saving, the view switches to tab 5.
        Cargar(); Pestania = 5;
        string? r = Services.TerrenoService.AbrirRequisicionPdf(id);
        // A null result from opening the PDF means success, so the creation message is shown.
        // Otherwise the PDF error is shown as an error.
        Aviso(r ?? $"Petición N° {num} creada: ahora la revisa el gerente de operaciones. El listado en PDF quedó en {Carpetas.DescargasNombre}.", r != null);
    }

    public void VerRequisicion(RequisicionRow q)
    {
        string? e = Services.TerrenoService.AbrirRequisicionPdf(q.Q.Id);
        if (e != null) Aviso(e, true);
    }
    public void PedirEntregarDeBodega(RequisicionRow q)
    {
        if (!q.PuedeEntregarBodega) return;
        Confirmar($"¿Entregar de la bodega el pedido {q.NumeroTxt} de {q.Solicitante}? Los materiales salen ahora y quedan en el costo de {q.Obra}.", "Entregar",
            () => { var (n, e) = Services.TerrenoService.EntregarPedidoDeBodega(q.Q.Id); Cargar();
                if (e != null) { Aviso(e, true); return; }
                Aviso($"Pedido entregado: {n} material{(n == 1 ? "" : "es")} salieron de la bodega.", false);
                // The guide offer is a second confirmation, shown only after a successful
                // delivery. The guide lists only lines linked to a product. The withdrawal key
                // (site, today, requester or 0) is stored only when the requisition has a site
                // with Id > 0.
                Confirmar("¿Emitir la guía de despacho de esta entrega?", "Emitir guía",
                    () => { AbrirGuia(q.Q.ObraId, q.Q.Lineas.Where(l => l.ProductoId is > 0).Select(l => ((string, double))(l.Codigo + " · " + l.Descripcion, l.Cantidad)).ToList(), "Traslado a obra"); if (q.Q.ObraId is { } o && o > 0) _retirosDeLaGuia = (o, DateTime.Today, q.Q.SolicitanteId ?? 0); }); });
    }
    public void GenerarListado(RequisicionRow q)
    {
        if (!q.PuedeListado) return;
        string? e = Services.TerrenoService.GenerarListadoRequisicion(q.Q.Id);
        Cargar();
        if (e != null) { Aviso(e, true); return; }
        string? r = Services.TerrenoService.AbrirRequisicionPdf(q.Q.Id);
        Aviso(r ?? "Listado de la requisición " + q.NumeroTxt + " generado: ahora la revisa el gerente operativo.", r != null);
    }
    public void PedirAprobarRequisicion(RequisicionRow q)
    {
        if (!q.PuedeAprobar) return;
        // The state picks the stage. EN_OPERACIONES takes the first filter and emails management.
        // Any other state approves as management and creates purchase orders.
        if (q.Q.Estado == "EN_OPERACIONES")
            Confirmar("¿Aprobar la requisición " + q.NumeroTxt + " (primer filtro)? Pasa al gerente general y se le avisa por correo.", "Aprobar",
                () => { string? e = Services.TerrenoService.AprobarRequisicionOperaciones(q.Q.Id, ""); Cargar();
                        if (e != null) Aviso(e, true); else Aviso("Aprobada en el primer filtro. " + AvisarAGerencia(q.Q.Id), false); });
        else
            Confirmar("¿Aprobar la requisición " + q.NumeroTxt + "? Se genera la orden de compra de todo lo pedido, una por proveedor.", "Aprobar",
                () => { var (num, lentos, e) = Services.TerrenoService.AprobarRequisicionGerencia(q.Q.Id, ""); Cargar();
                        if (e != null) { Aviso(e, true); return; }
                        // An empty order number means no purchase order was created. Extra notes
                        // in lentos are added after it.
                        Aviso((num.Length > 0 ? "Requisición aprobada. Orden de compra " + num + " generada en borrador (Compras → Órdenes de compra)." : "Requisición aprobada. No se generó orden de compra: no tiene materiales del maestro de productos.")
                            + (lentos.Count > 0 ? " " + string.Join(" ", lentos) : ""), false); });
    }

    /// <summary>Manda el PDF de la requisición al correo de gerencia.</summary>
    private string AvisarAGerencia(long id)
    {
        // Any failure becomes a message returned as text, so the approval still reports success
        // along with the email problem.
        try
        {
            string para = Services.TerrenoService.CorreoGerencia();
            if (para.Length == 0) return "No se avisó por correo: falta el correo del gerente general (botón de esta pestaña).";
            using var cn = Db.Open();
            // Loads the requisition by id alone. If none is found, the text is empty and no email
            // is sent.
            var r = Services.TerrenoService.Requisiciones(cn, id: id).FirstOrDefault();
            if (r == null) return "";
            // The PDF is written to a free path in the folders helper, then sent as the email
            // attachment.
            string ruta = Carpetas.RutaLibre($"Requisición de materiales {r.Numero}", ".pdf");
            System.IO.File.WriteAllBytes(ruta, Services.TerrenoService.RequisicionPdf(r).Generar());
            var (asunto, cuerpo) = Services.TerrenoService.CorreoRequisicion(r);
            return EnviarCorreo(para, asunto, cuerpo, ruta);
        }
        catch (Exception ex) { return "No se pudo preparar el correo: " + ex.Message; }
    }
    [RelayCommand] private void CerrarRev() => RevAbierta = false;
    [RelayCommand] private void MarcarTodoRev() { foreach (var x in RevItems) x.Aprobar = true; }
    [RelayCommand] private void DesmarcarTodoRev() { foreach (var x in RevItems) x.Aprobar = false; }
    [RelayCommand] private void GuardarRev()
    {
        // Sends one decision (approve flag and note) per item, together with the overall note. The
        // result is the new state, the order number and the lentos notes.
        var (res, num, lentos, err) = Services.TerrenoService.RevisarRequisicion(_revId, RevItems.Select(i => (i.Id, i.Aprobar, i.Obs)).ToList(), RevObservacion);
        if (err != null) { RevError = err; return; }
        RevAbierta = false;
        Cargar();
        // The approval is partial only when items are mixed: some approved and some not.
        bool parcial = RevItems.Any(i => !i.Aprobar) && RevItems.Any(i => i.Aprobar);
        string msg;
        // RECHAZADA, EN_GERENCIA and any other result each get their own message. Only EN_GERENCIA
        // sends the email to management.
        if (res == "RECHAZADA") msg = "Petición rechazada: quedó anotado el porqué.";
        else if (res == "EN_GERENCIA") msg = (parcial ? "Aprobada en parte en el primer filtro. " : "Aprobada en el primer filtro. ") + AvisarAGerencia(_revId);
        else msg = (parcial ? "Petición aprobada en parte. " : "Petición aprobada. ")
            + (num.Length > 0 ? "Orden de compra " + num + " generada en borrador (Compras → Órdenes de compra)." : "No se generó orden de compra: no tiene materiales del maestro de productos.")
            + (lentos.Count > 0 ? " " + string.Join(" ", lentos) : "");
        Aviso(msg, false);
    }
    public void PedirRechazarRequisicion(RequisicionRow q)
    {
        if (!q.PuedeRechazar) return;
        // Stores the id for GuardarRechazoReq and resets the dialog before opening it.
        _rechazoReqId = q.Q.Id; RechazoReqMotivo = ""; RechazoReqError = ""; RechazoReqAbierto = true;
    }
    [RelayCommand] private void CerrarRechazoReq() => RechazoReqAbierto = false;
    [RelayCommand] private void GuardarRechazoReq()
    {
        // The reason is passed as typed. An error keeps the dialog open with the message shown.
        string? e = Services.TerrenoService.RechazarRequisicion(_rechazoReqId, RechazoReqMotivo);
        if (e != null) { RechazoReqError = e; return; }
        RechazoReqAbierto = false;
        Cargar();
        Aviso("Requisición rechazada.", false);
    }
}
