/*
 * Runs the SPC panel of the quality view model. CargarSpc rebuilds the chart rows from SpcService
 * for D and H, recounts the KPIs, restores the selection and refreshes the chart text and signal
 * list. The fix, release and reaction commands call the service and then reload with CargarSpc, so
 * the list, KPIs and signals stay consistent. The signal dialog keeps its row in _senal.
 * AtenderActual records that signal and can also record the point's other signals. SenalConNc also
 * prefills a new nonconformity and keeps the signal id in _senalParaNc until VincularNcConSenal
 * links the two.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class CalidadViewModel : ViewModelBase
{
    // --- SPC ---

    private void CargarSpc()
    {
        // The rows are recreated on each load, so the selection is remembered by PuntoId rather
        // than by row instance.
        var sel = CartaSpcSel?.C.PuntoId;
        CartasSpc.Clear();
        foreach (var c in SpcService.Cartas(D, H)) CartasSpc.Add(new CartaSpcRow { C = c });
        SinCartasSpc = CartasSpc.Count == 0;

        KpiSpcEnControl = CartasSpc.Count(c => c.C.Estado == "En control").ToString();
        // Charts still learning are left out of the signal count. The learning count only includes
        // charts with at least one subgroup.
        KpiSpcConSenales = CartasSpc.Count(c => c.C.SenalesRecientes > 0 && !c.C.Aprendiendo).ToString();
        KpiSpcAprendiendo = CartasSpc.Count(c => c.C.Aprendiendo && c.C.Subgrupos.Count > 0).ToString();

        // Falls back to the first row, or to null when there are no charts.
        CartaSpcSel = CartasSpc.FirstOrDefault(c => c.C.PuntoId == sel) ?? CartasSpc.FirstOrDefault();
        MostrarCartaSpc();
        CargarSenalesSpc();
    }

    private void CargarSenalesSpc()
    {
        SenalesSpc.Clear();
        // With VerSenalesAtendidas off, it requests open signals with no date bounds. With it on,
        // it passes D and H.
        var senales = SpcService.Senales(!VerSenalesAtendidas, VerSenalesAtendidas ? D : null, VerSenalesAtendidas ? H : null);
        foreach (var s in senales) SenalesSpc.Add(new SenalSpcRow { S = s });
        // In the attended view the list can mix open and attended signals, so only the open ones
        // are counted. Otherwise the full list count is used.
        KpiSpcAbiertas = (VerSenalesAtendidas ? senales.Count(s => s.EstaAbierta) : senales.Count).ToString();
        SinSenalesSpc = SenalesSpc.Count == 0;
    }

    private void MostrarCartaSpc()
    {
        CartaSpc = CartaSpcSel?.C;
        ReaccionSpc = CartaSpc?.Reaccion ?? "";
        // Has three branches. With no subgroups the text is empty when there is no chart, or a
        // no-measurements note. With subgroups but no limits L it reports how many are still
        // missing. Otherwise it describes the limits to three decimals and the distinct signalled
        // points with their rule names. For example, 25 subgroups, limits not fixed and no signals
        // also appends the suggestion to fix the limits.
        CartaSpcLectura = CartaSpc is { Subgrupos.Count: > 0 } c
            ? c.L is { } l
                ? $"{(l.Tipo == "I-MR" ? "Valores individuales" : $"Promedios de {l.N} piezas por orden")} · líme" +
                  $"tes de control {l.Lci.ToString("0.###", InvComun.Cl)} a {l.Lcs.ToString("0.###", InvComun.Cl)} {c.Unidad}" +
                  (l.Fijos ? $" (fijos desde el {l.FijadoEn:dd-MM-yyyy}{(l.FijadoNombre.Length > 0 ? ", " + l.FijadoNombre : "")})" : " (calculados con el período)") +
                  (c.Senales.Count > 0
                      ? $" · {c.Senales.Select(s => s.Indice).Distinct().Count()} punto(s) con señal: {string.Join(", ", c.Senales.Select(s => s.Regla).Distinct().Select(r => SpcService.NombreRegla(r).ToLowerInvariant()))}."
                      : " · sin señales: el proceso se comporta como siempre.") +
                  (!l.Fijos && c.Subgrupos.Count >= 20 && c.Senales.Count == 0
                      ? " Si este tramo es lo normal, fija los límites: lo que venga se comparará contra él."
                      : "")
                : $"Con {c.Subgrupos.Count} órdenes medidas todavía no se puede saber qué es lo normal: faltan {c.Faltan}. Mientras, solo se revisa la tolerancia."
            : CartaSpc == null
                ? ""
                : "Aún no hay medidas de este punto en el período.";
        // These properties are computed from the chart, so their change is raised by hand.
        foreach (var p in new[] { nameof(CartaSpcElegida), nameof(PuedeFijarSpc), nameof(PuedeSoltarSpc) }) OnPropertyChanged(p);
    }

    [RelayCommand]
    private void FijarLimitesSpc()
    {
        // c is captured before CargarSpc, so the message below uses the subgroup count from before
        // the reload.
        var c = CartaSpc;
        if (c == null) return;
        // Falls back to the user name when the full name is empty.
        var quien = Session.NombreCompleto.Length > 0 ? Session.NombreCompleto : Session.Usuario;
        var err = SpcService.Fijar(c.PuntoId, D, H, quien);
        if (err != null) { Aviso(err, true); return; }
        CargarSpc();
        // Fewer than 20 subgroups shows the message with the flag set to true.
        Aviso(c.Subgrupos.Count < 20
            ? $"Límites fijados con {c.Subgrupos.Count} órdenes. Lo recomendado son {20} o más: revísalos cuando haya más medidas."
            : "Límites fijados: desde ahora cada medida se compara contra este tramo.", c.Subgrupos.Count < 20);
    }

    [RelayCommand]
    private void SoltarLimitesSpc()
    {
        var c = CartaSpc;
        if (c == null) return;
        SpcService.Soltar(c.PuntoId);
        CargarSpc();
        Aviso("Los límites se vuelven a calcular con el período que estés mirando.");
    }

    [RelayCommand]
    private void GuardarReaccionSpc()
    {
        var c = CartaSpc;
        if (c == null) return;
        SpcService.GuardarReaccion(c.PuntoId, ReaccionSpc);
        CargarSpc();
        Aviso("Plan de reacción guardado: se muestra en la terminal cuando aparece una señal.");
    }

    public bool SenalTieneReaccion => SenalReaccion.Length > 0;
    public bool SenalHayOtras => SenalOtras > 0;

    public void AbrirSenal(SenalSpcRow r)
    {
        _senal = r;
        SenalTitulo = r.Regla;
        SenalDetalle = r.S.Detalle + ". " + r.Significa;
        SenalReaccion = r.S.Reaccion;
        SenalAccion = "";
        SenalError = "";
        SenalQuien = Session.NombreCompleto.Length > 0 ? Session.NombreCompleto : Session.Usuario;
        // Counts the point's other signals returned by Senales(true). Linking them defaults to on.
        SenalOtras = SpcService.Senales(true).Count(s => s.PuntoId == r.S.PuntoId && s.Id != r.S.Id);
        SenalTodasDelPunto = true;
        OnPropertyChanged(nameof(SenalTieneReaccion));
        OnPropertyChanged(nameof(SenalHayOtras));
        SenalAbierta = true;
    }

    [RelayCommand] private void CerrarSenal() => SenalAbierta = false;

    /// <summary>Guarda la señal actual como atendida. Devuelve false si había algo mal.</summary>
    private bool AtenderActual()
    {
        var r = _senal; if (r == null) return false;
        var err = SpcService.Atender(r.S.Id, SenalAccion, SenalQuien);
        if (err != null) { SenalError = err; return false; }
        // The bulk update only runs after the current signal was accepted, and only when linking
        // is on and there are other signals.
        if (SenalTodasDelPunto && SenalOtras > 0) SpcService.AtenderTodasDelPunto(r.S.PuntoId, SenalAccion, SenalQuien);
        return true;
    }

    [RelayCommand]
    private void GuardarSenal()
    {
        if (!AtenderActual()) return;
        SenalAbierta = false;
        CargarSpc();
        Aviso("Señal atendida.");
    }

    /// <summary>Registra una no conformidad ligada a esta señal, ya preparada.</summary>
    [RelayCommand]
    private void SenalConNc()
    {
        var r = _senal; if (r == null) return;
        // Text with fewer than three non-blank characters is replaced by a default action.
        if (SenalAccion.Trim().Length < 3) SenalAccion = "Se registró una no conformidad para analizar la causa";
        if (!AtenderActual()) return;
        SenalAbierta = false;
        CargarSpc();

        NuevaNc();
        // The id is held until the nonconformity is saved, when VincularNcConSenal uses it.
        _senalParaNc = r.S.Id;
        // A null OrdenId becomes 0. If no order matches, the current selection is kept. The stage
        // works the same way.
        NcOrdenSel = OrdenesNc.FirstOrDefault(o => o.Id == (r.S.OrdenId ?? 0)) ?? NcOrdenSel;
        var etapaId = CalidadService.Puntos().FirstOrDefault(p => p.Id == r.S.PuntoId)?.EtapaId ?? 0;
        NcEtapaSel = EtapasNc.FirstOrDefault(e => e.Id == etapaId) ?? NcEtapaSel;
        NcMotivo = "Proceso fuera de control";
        NcDescripcion = r.S.Detalle + ". " + r.Significa;
        NcAccion = Acciones.FirstOrDefault(x => x.Valor == "ACEPTADO") ?? NcAccion;
    }

    /// <summary>Si la NC que se acaba de guardar salía de una señal, las enlaza.</summary>
    private void VincularNcConSenal(long? ncId)
    {
        // The pending id is cleared before linking, so it is used only once. A null ncId just
        // clears it and reloads.
        if (_senalParaNc is not { } sid) return;
        _senalParaNc = null;
        if (ncId is { } nid) SpcService.VincularNc(sid, nid);
        CargarSpc();
    }
}
