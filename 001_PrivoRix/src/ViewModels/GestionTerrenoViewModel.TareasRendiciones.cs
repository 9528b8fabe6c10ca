/*
 * Loads every tab of the field office for a date range and an optional site or worker filter, then
 * offers dialogs to create, finish, void or reopen tasks, enter expense reports and approve or
 * reject them, and close or reopen sites. Cargar fills the observable collections and the K
 * summary texts from the service queries. Every action that changes data calls Cargar again and
 * then Aviso with the service's error or a success text. Each dialog has an opening method that
 * sets private ids and photo fields, and the matching save command reads them, so a dialog must be
 * opened before it is saved. Choosing an expense photo sends it to the AI reader in the background
 * and copies what it reads into the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// La oficina del terreno: el centro de costo por obra (¿gano o pierdo en esta obra?), la
// revisión de gastos y la lectura automática de los documentos, las tareas del día a día y la
// eficiencia en las horas.
public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// True while an expense image is loaded, either the stored one or one just chosen.
    /// </summary>
    public bool RHayFoto => RFotoImg != null;

    // ---------- Datos ----------
    [RelayCommand]
    void Cargar()
    {
        if (_cargando) return;        // hay recargas en cadena; no se apilan
        try
        {
            using var cn = Db.Open();
            // With no start date the range begins on 1 January 2000, and with no end date it stops
            // today, so an empty filter shows nearly all history.
            var desde = Desde ?? new DateTime(2000, 1, 1);
            var hasta = Hasta ?? DateTime.Today;
            // Zero means "no filter" for both the site and the worker, and the queries below
            // receive it that way.
            long obra = ObraFiltro?.Id ?? 0, tra = TrabajadorFiltro?.Id ?? 0;

            // ===== El centro de costo de cada obra
            Centros.Clear();
            if (VerCostos)
            {
                // With a site filter only that site's center is kept, but centers flagged
                // Principal always stay.
                var centros = TerrenoService.CentrosDeCosto(cn, desde, hasta, MostrarTodas)
                    .Where(c => obra == 0 || c.ObraId == obra || c.Principal).ToList();
                foreach (var c in centros) Centros.Add(new CentroCostoRow { C = c, PuedeEditar = PuedeEditar });

                // The totals are summed over the filtered list, so the figures match the rows on
                // screen.
                double ingresos = centros.Sum(c => c.Ingresos), costos = centros.Sum(c => c.Costos);
                KIngresos = TerrenoComun.Pesos(ingresos);
                KCostos = TerrenoComun.Pesos(costos);
                KUtilidad = TerrenoComun.Pesos(ingresos - costos);
                // For example, income 1,000,000 and costs 750,000 give 250,000 × 100 / 1,000,000 =
                // 25, shown as "25 % de margen". With no income the division is skipped and a text
                // is shown instead.
                KMargen = ingresos > 0 ? ((ingresos - costos) * 100 / ingresos).ToString("0.#", InvComun.Cl) + " % de margen" : "sin ingresos en el período";
                int perdida = centros.Count(c => !c.Principal && c.Utilidad < 0);
                // The first count leaves out Principal and finished centers, while the loss count
                // leaves out only Principal ones, so a finished site with a loss still counts as
                // "con pérdida".
                KCentros = centros.Count(c => !c.Principal && !c.Terminada) + (perdida == 1 ? " · 1 con pérdida" : perdida > 0 ? $" · {perdida} con pérdida" : " · todas con utilidad");
            }

            // ===== Tareas
            var tareas = TerrenoService.Tareas(cn, desde, hasta, obra, tra, "", false);
            Tareas.Clear();
            foreach (var t in tareas) Tareas.Add(new TareaRow { T = t, PuedeEditar = PuedeEditar });
            KTareasAbiertas = tareas.Count(t => t.Abierta).ToString();
            // Overdue is judged against today's date rather than the end of the range, and only
            // open tasks are counted.
            KTareasAtrasadas = tareas.Count(t => t.Abierta && t.Atrasada(DateTime.Today)).ToString();
            var terminadas = tareas.Where(t => t.Estado == "TERMINADA").ToList();
            KTareasTerminadas = terminadas.Count.ToString();
            double estimadas = terminadas.Sum(t => t.HorasEstimadas), reales = terminadas.Sum(t => t.HorasReales);
            // Estimated over real hours of finished tasks: 8 estimated and 10 real give 80 %, and
            // above 100 % means the work took less than planned. If either sum is zero, a dash is
            // shown.
            KCumplimiento = estimadas > 0 && reales > 0 ? (estimadas * 100 / reales).ToString("0", InvComun.Cl) + " %" : "—";

            // ===== Cuánto rinde cada uno
            Ranking.Clear();
            var ranking = TerrenoService.RankingEficiencia(cn, desde, hasta);
            foreach (var e in ranking) Ranking.Add(new EficienciaRow { E = e });
            // The first entry not flagged PocosDatos becomes the best worker, so the result
            // depends on the order the service returns.
            var mejor = ranking.FirstOrDefault(e => !e.PocosDatos);
            KMejor = mejor?.Trabajador ?? "—";

            // ===== Rendiciones
            var rend = TerrenoService.Rendiciones(cn, desde, hasta, "", tra, obra == 0 ? -1 : obra);
            // The query above receives -1 rather than 0 when no site is chosen, unlike the other
            // queries in this method.
            Rendiciones.Clear();
            // The right to review comes from VerCostos, not from PuedeEditar.
            foreach (var r in rend) Rendiciones.Add(new RendicionRow { R = r, PuedeRevisar = VerCostos });
            KPorRevisar = rend.Count(r => r.Estado == "POR_REVISAR").ToString();
            KMontoPorRevisar = TerrenoComun.Pesos(rend.Where(r => r.Estado == "POR_REVISAR").Sum(r => r.Total));
            // The pending amount sums Total, while the approved amount sums Costo.
            KAprobado = TerrenoComun.Pesos(rend.Where(r => r.Estado == "APROBADA").Sum(r => r.Costo));

            // ===== Guías despachadas
            Guias.Clear();
            // The guide list gets neither the site nor the worker filter, only the date range.
            foreach (var g in TerrenoService.Guias(cn, desde, hasta, 0)) Guias.Add(new GuiaRow { G = g, PuedeEditar = PuedeEditar });

            // The remaining tabs share the open connection and the range. An exception in any
            // section jumps to the catch, and the sections after it are not reloaded.
            CargarRequisiciones(cn, desde, hasta, obra);
            CargarMaestranza(cn, desde, hasta, obra, tra);
            CargarProduccion(cn, desde, hasta, obra, tra);
            CargarTaller(cn, desde, hasta, obra);
        }
        catch (Exception ex) { Aviso("Error al cargar: " + ex.Message, true); }
    }

    // Horas estimadas: vacío = 0 (sin registrar); escrito mal = -1 (no se confunde con vacío)
    static double Num(string t) => t.Trim().Length == 0 ? 0 : (InvComun.LeerNumero(t, out var v) ? v : -1);

    // ---------- Centros de costo: cerrar o reabrir una obra ----------
    public void PedirTerminarObra(CentroCostoRow c)
    {
        if (!c.PuedeTerminar) return;
        // Only the callback, which runs if the user confirms, changes the state. A non-null e is
        // the error text and is shown as an error; otherwise the success text is shown.
        Confirmar($"¿Marcar la obra {c.Centro} como terminada? Saldrá del cuadro de centros de costo activos (con «Mostrar todas» se sigue viendo).", "Terminada",
            () => { var e = TerrenoService.FijarEstadoObra(c.C.ObraId, true); Cargar(); Aviso(e ?? c.Centro + " quedó terminada.", e != null); });
    }
    public void ReabrirObra(CentroCostoRow c)
    {
        if (!c.PuedeReabrir) return;
        // Reopening needs no confirmation. It still reloads before it reports, so the row moves
        // back among the active centers.
        var e = TerrenoService.FijarEstadoObra(c.C.ObraId, false);
        Cargar();
        Aviso(e ?? c.Centro + " volvió a estar activa.", e != null);
    }

    // Obras y trabajadores de la planificación (incluye la opción sin obra / nadie)
    void Combos()
    {
        // The lists are rebuilt each time a dialog opens, and the dialogs fall back to their first
        // entry as the default choice.
        ObrasVigentes = TerrenoComun.ComboObras(true, "Despensa (sin obra)");
        // The properties are set directly, so the change notification is raised by hand.
        OnPropertyChanged(nameof(ObrasVigentes));
        TrabajadoresActivos = TerrenoComun.ComboTrabajadores(true, "(Nadie en particular)");
        OnPropertyChanged(nameof(TrabajadoresActivos));
        // Los cargos que la plataforma conoce: para pedir tareas de «soldadura» sin nombrar a quién
        var cargos = new List<string> { "" };
        // The empty string first means no role. Roles are taken from active workers, with blanks
        // dropped, duplicates removed and the rest sorted.
        cargos.AddRange(TerrenoService.Trabajadores(true).Select(t => t.Cargo).Where(c => c.Length > 0).Distinct().OrderBy(c => c));
        CargosCombo = cargos;
        OnPropertyChanged(nameof(CargosCombo));
    }

    // ---------- Tarea ----------
    [RelayCommand]
    void NuevaTarea()
    {
        if (!PuedeEditar) { Aviso("Asignar tareas pide el permiso «Registrar y corregir (oficina)».", true); return; }
        Combos();
        // A null id makes GuardarTarea send no id, which the service treats as a new task.
        _tareaId = null;
        TareaTitulo = "Nueva tarea";
        // The site comes from the current filter. With no match the first entry is used.
        TObra = ObrasVigentes.FirstOrDefault(o => o.Id == (ObraFiltro?.Id ?? 0)) ?? ObrasVigentes[0];
        // The Id > 0 test stops a missing worker filter (0) from picking a zero-id entry, so the
        // first entry is used instead.
        TTrabajador = TrabajadoresActivos.FirstOrDefault(o => o.Id == (TrabajadorFiltro?.Id ?? 0) && o.Id > 0) ?? TrabajadoresActivos[0];
        TTitulo = ""; TDetalle = ""; TFecha = DateTime.Today; THoras = ""; TError = "";
        TCargo = "";
        TareaAbierta = true;
    }

    public void EditarTarea(TareaRow t)
    {
        if (!t.PuedeAbrir) return;
        Combos();
        _tareaId = t.T.Id;
        TareaTitulo = "Tarea · " + t.T.Asignada;
        TCargo = t.T.Cargo;
        TObra = ObrasVigentes.FirstOrDefault(o => o.Id == (t.T.ObraId ?? 0)) ?? ObrasVigentes[0];
        TTrabajador = TrabajadoresActivos.FirstOrDefault(o => o.Id == t.T.TrabajadorId) ?? TrabajadoresActivos[0];
        TTitulo = t.T.Titulo; TDetalle = t.T.Detalle; TFecha = t.T.Fecha;
        // Zero estimated hours shows as an empty box, which Num turns back into 0 when saving.
        THoras = t.T.HorasEstimadas > 0 ? TerrenoComun.Cant(t.T.HorasEstimadas) : "";
        TError = ""; TareaAbierta = true;
    }

    [RelayCommand]
    void CerrarTarea() => TareaAbierta = false;

    [RelayCommand]
    void GuardarTarea()
    {
        double h = Num(THoras);
        // Num gives -1 for unparsable text, which is rejected here. An empty box passes as 0.
        if (h < 0) { TError = "Las horas estimadas son un número."; return; }
        // A missing date becomes today, and a missing worker is sent as 0.
        var (_, err) = TerrenoService.GuardarTarea(_tareaId, TObra?.Id, TTrabajador?.Id ?? 0, TTitulo, TDetalle, TFecha ?? DateTime.Today, h, TCargo);
        if (err != null) { TError = err; return; }
        TareaAbierta = false;
        Cargar();
        // After the reload the view switches to tab index 1.
        Pestania = 1;
        Aviso("Tarea guardada: se ve en el teléfono de quien corresponde.");
    }

    [RelayCommand]
    void AnularTarea()
    {
        // Works only on a task opened with EditarTarea. For a new task the id is null and nothing
        // happens.
        if (_tareaId is not long id) return;
        var err = TerrenoService.AnularTarea(id);
        if (err != null) { TError = err; return; }
        TareaAbierta = false;
        Cargar();
        Aviso("Tarea anulada.");
    }

    [RelayCommand]
    void ReabrirTarea()
    {
        if (_tareaId is not long id) return;
        var err = TerrenoService.ReabrirTarea(id);
        if (err != null) { TError = err; return; }
        TareaAbierta = false;
        Cargar();
        Aviso("Tarea reabierta.");
    }

    // Terminar directo de la plataforma (quien la dejó la terminó y no llenó las horas)
    public void PedirTerminar(TareaRow t)
    {
        if (!t.PuedeTerminar) return;
        _terminarId = t.T.Id;
        TerminarTitulo = t.T.Titulo;
        // If the task was started, the hours elapsed since Inicio are proposed. Otherwise the
        // estimate is proposed, or an empty box when there is none.
        FHoras = t.T.Inicio is null ? (t.T.HorasEstimadas > 0 ? TerrenoComun.Cant(t.T.HorasEstimadas) : "")
                 : TerrenoComun.Cant(TerrenoService.HorasCorridas(t.T, null));
        FNota = ""; FError = "";
        Combos();
        FPideQuien = t.T.TrabajadorId == 0;       // nadie la tomó antes: se le pregunta quién cumplió
        // Starts on the first worker in the list.
        FQuien = TrabajadoresActivos[0];
        TerminarAbierto = true;
    }

    [RelayCommand]
    void CerrarTerminar() => TerminarAbierto = false;

    [RelayCommand]
    void GuardarTerminar()
    {
        double h = Num(FHoras);
        // Unlike the task form, zero is refused here, so a blank box (0) also gets this message.
        if (h <= 0) { FError = "Indica cuántas horas tomó."; return; }
        var err = TerrenoService.TerminarTarea(_terminarId, h, FNota, null, FQuien?.Id ?? 0);
        if (err != null) { FError = err; return; }
        TerminarAbierto = false;
        Cargar();
        Aviso("Tarea terminada.");
    }

    // ---------- Rendición de gasto ----------
    [RelayCommand]
    void NuevaRendicion()
    {
        if (!PuedeEditar) { Aviso("Ingresar una rendición desde la oficina pide el permiso «Registrar y corregir (oficina)».", true); return; }
        Combos();
        _rendId = null;
        RendTitulo = "Rendir un gasto";
        REditable = true;
        RTrabajador = TrabajadoresActivos.FirstOrDefault(o => o.Id == (TrabajadorFiltro?.Id ?? 0) && o.Id > 0) ?? TrabajadoresActivos[0];
        RObra = ObrasVigentes.FirstOrDefault(o => o.Id == (ObraFiltro?.Id ?? 0)) ?? ObrasVigentes[0];
        RFecha = DateTime.Today; RTipo = "Otro"; RDocumento = "Boleta";
        RProveedor = RRut = RFolio = RNeto = RIva = RTotal = RNota = RError = RLectura = "";
        // The photo and origin are reset to MANUAL with zero confidence, so a hand-entered expense
        // is saved that way unless an AI reading replaces them.
        _rFoto = null; _rFotoNueva = false; RFotoImg = null; _rOrigen = "MANUAL"; _rConfianza = 0;
        RendAbierta = true;
    }

    public void AbrirRendicion(RendicionRow r)
    {
        Combos();
        var x = r.R;
        _rendId = x.Id;
        RendTitulo = "Gasto de " + x.Trabajador + " · " + TerrenoService.NombreEstadoRendicion(x.Estado);
        // Editing is allowed only while the expense is pending and the user has either permission.
        // Approved or rejected expenses open read-only.
        REditable = x.Estado == "POR_REVISAR" && (PuedeEditar || VerCostos);
        // If the worker is no longer active, an item is built from the stored id and name so the
        // record still shows its own values.
        RTrabajador = TrabajadoresActivos.FirstOrDefault(o => o.Id == x.TrabajadorId) ?? new ComboItem(x.TrabajadorId, x.Trabajador);
        // The first entry is used only when the record has no site at all.
        RObra = ObrasVigentes.FirstOrDefault(o => o.Id == (x.ObraId ?? 0)) ?? (x.ObraId is long oid ? new ComboItem(oid, x.Obra) : ObrasVigentes[0]);
        RFecha = x.Fecha; RTipo = x.Tipo; RDocumento = x.Documento;
        RProveedor = x.Proveedor; RRut = x.Rut; RFolio = x.Folio;
        RNeto = x.Neto > 0 ? InvComun.N0(x.Neto) : ""; RIva = x.Iva > 0 ? InvComun.N0(x.Iva) : "";
        RTotal = InvComun.N0(x.Total); RNota = x.Nota;
        RError = x.Estado == "RECHAZADA" ? "Rechazada: " + x.Motivo : "";
        RLectura = x.Origen == "IA" ? "Leído por la IA con " + (x.Confianza * 100).ToString("0", InvComun.Cl) + " % de confianza: revisa los datos contra la foto." : "";
        // The stored photo is loaded only when one exists. _rFotoNueva stays false so saving does
        // not send it again.
        _rFoto = x.ConFoto ? TerrenoService.FotoRendicion(x.Id) : null;
        _rFotoNueva = false;
        RFotoImg = TerrenoComun.Imagen(_rFoto);
        _rOrigen = x.Origen; _rConfianza = x.Confianza;
        RendAbierta = true;
    }

    [RelayCommand]
    void CerrarRend() => RendAbierta = false;

    [RelayCommand]
    void VerFotoRend() => TerrenoComun.VerFoto(_rFoto, "Gasto rendido");

    // Se eligió la foto: se muestra y se le pregunta a la IA qué dice el documento
    public async void FijarFotoRend(string ruta)
    {
        var bytes = TerrenoComun.PrepararFoto(ruta);
        // A null result from PrepararFoto means the file could not be read, and the form keeps its
        // previous photo.
        if (bytes == null) { RError = "No se pudo leer esa imagen."; return; }
        _rFoto = bytes; _rFotoNueva = true;
        RFotoImg = TerrenoComun.Imagen(bytes);
        RError = "";
        RLeyendo = true;
        RLectura = "Leyendo el documento con la IA…";
        // The AI call runs through Task.Run and is awaited, with RLeyendo set while it is pending.
        var (g, err) = await Task.Run(() => TerrenoService.LeerGastoConIa(bytes, "image/jpeg"));
        RLeyendo = false;
        if (g is null)
        {
            // When the reading fails, the new photo stays in place and the fields keep their
            // values for manual entry.
            RLectura = "No se pudo leer con la IA (" + (err ?? "sin respuesta") + "). Completa los datos a mano.";
            return;
        }
        AplicarLectura(g);
    }

    void AplicarLectura(TerrenoService.GastoLeido g)
    {
        RTipo = g.Tipo; RDocumento = g.Documento;
        RProveedor = g.Proveedor; RRut = g.Rut; RFolio = g.Folio;
        // The date is replaced only if one was read. Amounts of zero become empty boxes.
        if (g.Fecha is DateTime f) RFecha = f;
        RNeto = g.Neto > 0 ? InvComun.N0(g.Neto) : "";
        RIva = g.Iva > 0 ? InvComun.N0(g.Iva) : "";
        RTotal = g.Total > 0 ? InvComun.N0(g.Total) : "";
        // Origin and confidence are saved with the record, which is why a reopened record shows
        // the AI note.
        _rOrigen = "IA"; _rConfianza = g.Confianza;
        // The cost is written with three decimals in invariant culture, so 0.0042 appears as
        // "0.004".
        RLectura = "Leído por la IA (" + (g.Confianza * 100).ToString("0", InvComun.Cl) + " % de confianza" +
                   (g.CostoUsd > 0 ? ", costo US$" + g.CostoUsd.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) : "") +
                   "). Revisa los datos antes de guardar.";
    }

    [RelayCommand]
    void GuardarRend()
    {
        double n = Num(RNeto), i = Num(RIva), t = Num(RTotal);
        // Same rule as for tasks: empty means 0 and unparsable text (-1) is refused.
        if (n < 0 || i < 0 || t < 0) { RError = "Los montos son números."; return; }
        // Photo bytes are sent only when a new photo was chosen in this dialog. Otherwise null is
        // sent.
        var (_, err) = TerrenoService.GuardarRendicion(_rendId, RTrabajador?.Id ?? 0, RObra?.Id,
            RFecha ?? DateTime.Today, RTipo, RProveedor, RRut, RDocumento, RFolio, n, i, t,
            _rFotoNueva ? _rFoto : null, _rOrigen, _rConfianza, RNota);
        if (err != null) { RError = err; return; }
        RendAbierta = false;
        Cargar();
        // After the reload the view switches to tab index 3.
        Pestania = 3;
        Aviso("Gasto guardado: queda por revisar.");
    }

    public void Aprobar(RendicionRow r)
    {
        if (!r.PorRevisar) return;
        var err = TerrenoService.AprobarRendicion(r.R.Id);
        Cargar();
        // The amount and center in the message come from the row as it was before the reload.
        Aviso(err ?? $"Gasto aprobado: {TerrenoComun.Pesos(r.R.Costo)} al costo de {r.R.Centro}.", err != null);
    }

    public void PedirRechazar(RendicionRow r)
    {
        if (!r.PorRevisar) return;
        // The id is kept until GuardarRechazo sends it with the reason.
        _rechazoId = r.R.Id;
        RechazoMotivo = ""; RechazoError = "";
        RechazoAbierto = true;
    }

    [RelayCommand]
    void CerrarRechazo() => RechazoAbierto = false;

    [RelayCommand]
    void GuardarRechazo()
    {
        var err = TerrenoService.RechazarRendicion(_rechazoId, RechazoMotivo);
        // An error from the service keeps the dialog open and shows the error there.
        if (err != null) { RechazoError = err; return; }
        RechazoAbierto = false;
        Cargar();
        Aviso("Gasto rechazado: el trabajador verá el motivo.");
    }

    public void ReabrirRendicion(RendicionRow r)
    {
        // Only rows flagged PuedeReabrir can go back to review.
        if (!r.PuedeReabrir) return;
        var err = TerrenoService.ReabrirRendicion(r.R.Id);
        Cargar();
        Aviso(err ?? "El gasto volvió a «por revisar».", err != null);
    }

    // Emitir una guía de despacho nueva desde el terreno
    [RelayCommand]
    void NuevaGuia()
    {
        if (!PuedeEditar) { Aviso("Emitir guías pide el permiso «Registrar y corregir (oficina)».", true); return; }
        // Opens the guide editor with no existing guide, an empty item list and empty text.
        AbrirGuia(null, Array.Empty<(string, double)>(), "");
    }
}
