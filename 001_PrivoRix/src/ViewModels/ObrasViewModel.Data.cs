/*
 * Fills the project view model's summary figures, budget-line list, Gantt data and critical-path
 * text from ObrasService and RutaCriticaService, and runs the dialog that creates or edits one
 * budget line with its price-analysis rows. CargarPartidas rebuilds Partidas, the combo lists and
 * the Gantt, and keeps that Gantt in _ganttBase so PrevisualizarGantt can derive previews from it
 * without recalculating the route. AbrirNuevaPartida and EditarPartida reset the P* fields, the
 * Apu rows and the predecessor options before the dialog opens, and every Apu row re-runs
 * Recalcular on any property change. GuardarPartida saves the line first, then its predecessors,
 * then reloads the sheet. _partidaId is the shared state between these steps: null means a new
 * line, and it is set once a save succeeds.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.Views;
using Microsoft.Data.Sqlite;
using SkiaSharp;
using UglyToad.PdfPig;

namespace PrivoRix.ViewModels;

public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // -- ficha --
    private void CargarResumen()
    {
        if (Obra is null) return;
        // Every money label below goes through P, which puts "$" in front of InvComun.N0's output.
        string P(double v) => "$" + InvComun.N0(v);
        var r = ObrasService.Calcular(Obra.Id);
        RContrato = P(r.Contrato);
        RContratoDetalle = r.ContratoAdicionales > 0
            ? $"incluye {P(r.ContratoAdicionales)} de adicionales · costo directo {P(r.CostoDirecto)}"
            : $"costo directo {P(r.CostoDirecto)}";
        // Si hay avance físico registrado en terreno, el avance se mide por los lugares ejecutados.
        (double Pct, int Hechos, int Total)? m;
        // The connection is opened only for AvanceFisico and disposed right after. A null result
        // means no field progress is recorded, so the percentage falls back to r.AvancePct from
        // the service calculation.
        using (var cn = Db.Open()) m = AvanceFisico(cn, Obra.Id);
        SeMideEnTerreno = m is not null;
        var pct = m?.Pct ?? r.AvancePct;
        // When there is no percentage at all, the label shows a dash and RAvanceValor becomes 0,
        // so the progress bar reads empty.
        RAvance = pct is null ? "—" : pct.Value.ToString("0.0", InvComun.Cl) + " %";
        RAvanceValor = pct ?? 0;
        RAvanzado = m is not null
            ? $"{m.Value.Hechos} de {m.Value.Total} lugares ejecutados en terreno"
            : P(r.ValorAvanzado) + " ejecutado";
        RCobrado = P(r.Cobrado);
        RCobradoDetalle = $"por cobrar {P(r.PorCobrar)} · retenido {P(r.Retenido)}";
        RGastado = P(r.Gastado);
        RMargen = P(r.MargenActual);
        RMargenFg = r.MargenActual < 0 ? Paleta.Rojo : Paleta.Verde;
        // The day shown is capped at the term. For example, 130 elapsed days of 120 reads "Día 120
        // de 120 (atrasada 10 días)". A term of zero or less shows "Sin plazo".
        RPlazo = r.DiasPlazo > 0
            ? $"Día {Math.Min(r.DiasTranscurridos, r.DiasPlazo)} de {r.DiasPlazo}" + (r.DiasTranscurridos > r.DiasPlazo ? $" (atrasada {r.DiasTranscurridos - r.DiasPlazo} días)" : "")
            : "Sin plazo";
        RPlazoValor = r.PlazoPct ?? 0;
        // The warning appears only while Estado is "EN_EJECUCION" and the term percentage exceeds
        // progress by more than 15 points, e.g. 60 % of term against 40 % progress. Otherwise, a
        // zero contract asks for budget lines, and anything else leaves the text empty.
        RAlerta = r.PlazoPct is double pp && pct is double pa && pp - pa > 15 && Obra.Estado == "EN_EJECUCION"
            ? $"Ojo: va el {pp:0} % del plazo y el {pa:0} % del avance."
            : r.Contrato == 0 ? "La obra aún no tiene partidas: agrégalas en la pestaña Presupuesto." : "";
        // Clearing first keeps repeated loads from duplicating rows.
        PorTipo.Clear();
        foreach (var (tipo, presup, gast) in r.PorTipo)
            PorTipo.Add(new TipoResumenRow { Tipo = tipo, Presupuestado = presup, Gastado = gast });
    }

    // ---- Plazo contractual: diagrama de Gantt y ruta crítica ----

    /// <summary>El diagrama de Gantt de la obra; lo dibuja la vista.</summary>
    public GanttDatos? Gantt { get; private set; }

    // Carga las partidas del presupuesto, sus totales, el Gantt y la ruta crítica.
    // Sin plazos las partidas igual están; solo falta el cuadro.
    private void CargarPartidas()
    {
        if (Obra is null) return;
        var lista = ObrasService.Partidas(Obra.Id);
        Partidas.Clear();
        // A line has subpartidas when another line's trimmed Item starts with its Item plus a dot,
        // e.g. "2.1" under "2". A blank Item never counts as a parent. Each line scans the whole
        // list.
        foreach (var p in lista)
            Partidas.Add(new PartidaRow
            {
                P = p,
                TieneSubpartidas = lista.Any(x => x.Item.Trim().StartsWith(p.Item.Trim() + ".", StringComparison.Ordinal) && p.Item.Trim().Length > 0),
            });
        // las partidas que existen, para elegirlas en las listas
        PartidasCombo = lista.Select(p => new ComboItem(p.Id, (p.Item + " " + p.Descripcion).Trim())).ToList();
        // Id 0 is the "no line" option, placed ahead of the same items as PartidasCombo.
        PartidasComboOpcional = new List<ComboItem> { new(0, "(Sin partida: gasto general de la obra)") }.Concat(PartidasCombo).ToList();
        // Raised explicitly so bindings pick up the newly assigned lists.
        OnPropertyChanged(nameof(PartidasCombo)); OnPropertyChanged(nameof(PartidasComboOpcional));
        PresupuestoTotal = $"Partidas: {lista.Count} · costo directo ${InvComun.N0(lista.Sum(p => p.CostoDirecto))} · GG {Obra.GgPct:0.#} % · utilidad {Obra.UtilPct:0.#} % · contrato neto ${InvComun.N0(lista.Sum(p => p.Total))}";
        var totalNeto = lista.Sum(p => p.Total);
        var convPrecio = lista.Count(p => p.Apu.Count > 0);
        KPartidas = lista.Count.ToString();
        KPartidasSub = lista.Count == 0 ? "Agrega la primera con «Nueva partida»"
            : convPrecio == lista.Count ? "todas con análisis de precio"
            : convPrecio == 0 ? "con precio puesto a mano"
            : $"{convPrecio} con análisis de precio";
        KCosto = "$" + InvComun.N0(lista.Sum(p => p.CostoDirecto));
        KGg = $"{Obra.GgPct:0.#} %";
        KUtil = $"{Obra.UtilPct:0.#} %";
        KContrato = "$" + InvComun.N0(totalNeto);
        // The net total is multiplied by 1.19 for the "con IVA" figure, so a net 1,000,000 shows
        // 1,190,000 con IVA. A zero total shows nothing.
        KContratoSub = totalNeto > 0 ? "$" + InvComun.N0(Math.Round(totalNeto * 1.19)) + " con IVA" : "";

        var cpm = RutaCriticaService.DeObra(Obra.Id);
        // Critical flags and float are shown only if at least one line has predecessors. Otherwise
        // every row gets Critica false and Holgura null.
        var conDependencias = cpm.Partidas.Values.Any(r => r.Predecesoras.Count > 0);
        // Only lines with both start and end dates become rows. A line missing from cpm gets no
        // critical flag, null predecessors and no conflict.
        Gantt = new GanttDatos(
            Obra.Inicio, Obra.Termino,
            lista.Where(p => p.Inicio is not null && p.Fin is not null).Select(p =>
            {
                var r = cpm.Partidas.GetValueOrDefault(p.Id);
                return new GanttFila(
                    (p.Item + " " + p.Descripcion).Trim(), p.Inicio!.Value, p.Fin!.Value, p.AvancePct ?? 0,
                    p.Id,
                    Critica: conDependencias && (r?.Critica ?? false), Holgura: conDependencias ? r?.Holgura : null,
                    Predecesoras: r?.Predecesoras, Conflicto: r?.Conflicto is not null);
            }).ToList(),
            conDependencias);

        // Ruta crítica como texto + errores en claro.
        var nombres = lista.ToDictionary(p => p.Id, p => string.IsNullOrWhiteSpace(p.Item) ? p.Descripcion : p.Item);
        var conflictos = cpm.Partidas.Values.Where(r => r.Conflicto is not null).ToList();
        HayConflictosRuta = conflictos.Count > 0;
        // The text is chosen in order. An error with no computed end date shows only the error. No
        // dependencies shows a hint. Otherwise it shows the route joined by arrows and the end
        // date, then appends any error and the first conflict as warnings.
        RutaCriticaTexto = cpm.Error is not null && !cpm.Termino.HasValue ? cpm.Error
            : !conDependencias ? "Para ver la ruta crítica, indica en cada partida de cuáles depende (Presupuesto → editar → «Empieza después de»)."
            : $"Ruta crítica: {string.Join(" → ", cpm.Ruta.Select(r => nombres.GetValueOrDefault(r.Id, "?")))} · la obra termina el {cpm.Termino:dd-MM-yyyy}"
            + (cpm.Error is not null ? ". ⚠ " + cpm.Error : ".")
            + (conflictos.Count > 0 ? $" ⚠ {conflictos.Count} {(conflictos.Count == 1 ? "partida empieza" : "partidas empiezan")} antes de que termine lo anterior: {conflictos[0].Conflicto}" : "");
        // Keeping the computed Gantt lets each preview start from the loaded state instead of
        // stacking on earlier previews.
        _ganttBase = Gantt;
        OnPropertyChanged(nameof(Gantt));
        OnPropertyChanged(nameof(SinPlazos));
    }

    /// <summary>
    /// Vista previa: muestra en el Gantt el avance de una partida antes de guardar nada.
    /// No recalcula la ruta: mantiene la última ruta calculada.
    /// </summary>
    private void PrevisualizarGantt(long partidaId, double pct)
    {
        if (_ganttBase is null) return;
        // The record with-expressions change only the matching row's Avance. Every other row and
        // the route flags are reused as they are.
        Gantt = _ganttBase with
        {
            Filas = _ganttBase.Filas.Select(f => f.Id == partidaId ? f with { Avance = pct } : f).ToList(),
        };
        OnPropertyChanged(nameof(Gantt));
    }

    /// <summary>«Reprogramar según la ruta»: cada partida empieza lo antes posible, la duración no se toca.</summary>
    [RelayCommand]
    private void ReprogramarRuta()
    {
        if (Obra is null) return;
        if (!PuedeEditar) { AvisoFicha("Reprogramar pide el permiso «Presupuesto, avance y gastos».", true); return; }
        // Reprogramar returns how many lines it moved. RecargarFicha then reloads so the Gantt
        // shows the new dates.
        var n = RutaCriticaService.Reprogramar(Obra.Id);
        RecargarFicha();
        AvisoFicha(n == 0 ? "No había partidas que reprogramar."
            : $"Se movieron {n} {(n == 1 ? "partida" : "partidas")} a su inicio más temprano (con su misma duración).", false);
    }

    // ---- Editar partida (con precio unitario o análisis de precio explicado) ----
    public bool HayOtrasPartidas => PredecesorasOpciones.Count > 0;

    private void CargarPredecesoras(long? partidaId)
    {
        PredecesorasOpciones.Clear();
        if (Obra is null) return;
        // For a new line, long.MinValue excludes no real id. For an edited line, the line itself
        // is left out so it cannot be chosen as its own predecessor.
        long excluir = partidaId ?? long.MinValue;
        List<long> marcadas;
        using (var cn = Db.Open())
            marcadas = partidaId is { } pid ? RutaCriticaService.Predecesoras(cn, Obra.Id).GetValueOrDefault(pid) ?? new List<long>() : new List<long>();
        foreach (var p in Partidas.Select(r => r.P).Where(p => p.Id != excluir))
            PredecesorasOpciones.Add(new PredecesoraOpcion { Id = p.Id, Nombre = (p.Item + " " + p.Descripcion).Trim(), Marcada = marcadas.Contains(p.Id) });
        OnPropertyChanged(nameof(HayOtrasPartidas));
    }

    /// <summary>
    /// This is true when there is no Gantt or it has no rows. The lifted comparison on null yields
    /// false, and the negation turns that into true.
    /// </summary>
    public bool SinPlazos => !(Gantt?.Filas?.Count > 0);

    private void Recalcular()
    {
        if (Obra is null) return;
        double directo = Apu.Sum(a => a.Cantidad * a.Costo);
        // With GG 20 and utilidad 10 the factor is 1.3, so a direct cost of 1000 per unit rounds
        // to a unit price of 1300.
        double factor = 1 + (Obra.GgPct + Obra.UtilPct) / 100;
        // A non-empty manual price that parses overrides the computed one. Text that fails to
        // parse is ignored here, and GuardarPartida reports it as an error.
        double? manual = PPrecioManualTxt.Trim().Length > 0 && InvComun.LeerNumero(PPrecioManualTxt, out var mm) ? mm : null;
        double unit = manual ?? Math.Round(directo * factor, 0);
        InvComun.LeerNumero(PCantidadTxt, out var cant);
        PCalculo = $"Costo directo ${InvComun.N0(directo)} por {PUnidad}"
            + (manual is null ? $" × {factor.ToString("0.###", InvComun.Cl)} (GG + utilidad) = precio unitario ${InvComun.N0(unit)}" : $" · precio unitario fijado a mano ${InvComun.N0(unit)}")
            + $" · total ${InvComun.N0(unit * cant)}";
    }

    private ApuEditRow NuevaApu(string tipo = "Materiales", long? producto = null)
    {
        var fila = new ApuEditRow { TiposNombres = TiposNombres, Tipo = tipo, ProductoId = producto };
        // Any edit in a row recalculates, so PCalculo stays current while typing.
        fila.PropertyChanged += (_, _) => Recalcular();
        return fila;
    }

    [RelayCommand] private void NuevaPartida() => AbrirNuevaPartida(null);

    /// <summary>Subpartida: se numera bajo el Item del padre y se abre como nueva.</summary>
    public void NuevaSubpartida(PartidaRow padre) => AbrirNuevaPartida(padre);

    private void AbrirNuevaPartida(PartidaRow? padre)
    {
        if (Obra is null) return;
        if (!PuedeEditar) { AvisoFicha("Editar el presupuesto pide el permiso «Presupuesto, avance y gastos».", true); return; }
        _partidaId = null;
        // Las partidas adicionales no entran en la numeración.
        PartidaTitulo = padre is null ? "Nueva partida" : "Nueva subpartida de la " + padre.Item + " · " + padre.P.Descripcion;
        // SiguienteItem gets the Items of non-additional lines and, for a subpartida, the parent's
        // Item.
        PItem = ObrasService.SiguienteItem(Partidas.Where(p => !p.P.Adicional).Select(p => p.P.Item), padre?.Item);
        PDescripcion = ""; PUnidad = "m2"; PCantidadTxt = "1";
        PInicio = Obra.Inicio; PFin = Obra.Termino; PAdicional = false; PPrecioManualTxt = "";
        // One blank analysis row is added to start from. ElegirMaterialApu later replaces a blank
        // row like this one.
        Apu.Clear(); Apu.Add(NuevaApu()); PartidaError = ""; BuscarMaterialApu = "";
        CargarPredecesoras(null);
        Recalcular(); PartidaAbierta = true;
    }

    public void EditarPartida(PartidaRow fila)
    {
        if (!PuedeEditar) { AvisoFicha("Editar el presupuesto pide el permiso «Presupuesto, avance y gastos».", true); return; }
        var p = fila.P;
        _partidaId = p.Id;
        PartidaTitulo = "Partida " + p.Item;
        PItem = p.Item; PDescripcion = p.Descripcion; PUnidad = p.Unidad;
        PCantidadTxt = p.Cantidad.ToString("0.####", InvComun.Cl);
        PInicio = p.Inicio; PFin = p.Fin; PAdicional = p.Adicional;
        // A null manual price becomes empty text, meaning the price comes from the analysis.
        PPrecioManualTxt = p.PrecioManual?.ToString("0.##", InvComun.Cl) ?? "";
        Apu.Clear();
        foreach (var l in p.Apu)
        {
            // Stored type codes are turned into display names with NombreTipo. GuardarPartida maps
            // the names back to codes through ObrasService.Tipos.
            var linea = NuevaApu(ObrasService.NombreTipo(l.Tipo), l.ProductoId);
            linea.Descripcion = l.Descripcion; linea.Unidad = l.Unidad;
            linea.CantidadTxt = l.Cantidad.ToString("0.####", InvComun.Cl);
            linea.CostoTxt = l.CostoUnit.ToString("0.##", InvComun.Cl);
            Apu.Add(linea);
        }
        PartidaError = ""; BuscarMaterialApu = "";
        CargarPredecesoras(p.Id);
        Recalcular(); PartidaAbierta = true;
    }

    [RelayCommand] private void AgregarApu() { Apu.Add(NuevaApu(Apu.LastOrDefault()?.Tipo ?? "Materiales")); Recalcular(); }
    public void QuitarApu(ApuEditRow a) { Apu.Remove(a); Recalcular(); }

    [RelayCommand] private void CerrarPartida() => PartidaAbierta = false;

    /// <summary>Elige un material de la lista de sugerencias y lo agrega como línea del análisis.</summary>
    public void ElegirMaterialApu(SugerenciaMov s)
    {
        using var cn = Db.Open();
        var fila = NuevaApu("Materiales", s.Id);
        fila.Descripcion = s.Nombre; fila.Unidad = s.Unidad; fila.CantidadTxt = "1";
        // The suggested cost is ProduccionService.CostoNeto for the product, rounded to 2
        // decimals.
        fila.CostoTxt = Math.Round(ProduccionService.CostoNeto(cn, s.Id), 2).ToString("0.##", InvComun.Cl);
        // The first row with a blank description is removed before the new one is added, so the
        // starter row does not linger.
        var vacia = Apu.FirstOrDefault(x => x.Descripcion.Trim().Length == 0);
        if (vacia is not null) Apu.Remove(vacia);
        Apu.Add(fila); BuscarMaterialApu = ""; SugerenciasApu.Clear(); Recalcular();
    }

    private static void Sugerir(string texto, ObservableCollection<SugerenciaMov> destino)
    {
        destino.Clear();
        var t = texto.Trim();
        if (t.Length == 0) return;
        using var cn = Db.Open();
        // The query returns active products whose code or name contains the text, exact code
        // matches first and then by name, 10 at most. The unit uses a non-empty abbreviation, else
        // the unit name, else empty. The text goes in as parameter $t.
        foreach (var r in Db.Query(cn,
            "SELECT p.id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad\n" +
            "                                          FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id\n" +
            "                                         WHERE p.activo = 1 AND (p.codigo LIKE '%' || $t || '%' OR p.nombre LIKE '%' || $t || '%')\n" +
            "                                         ORDER BY (p.codigo = $t) DESC, p.nombre LIMIT 10", ("$t", t)))
            destino.Add(new SugerenciaMov { Id = Convert.ToInt64(r["id"]), Codigo = Convert.ToString(r["codigo"]) ?? "", Nombre = Convert.ToString(r["nombre"]) ?? "", Unidad = Convert.ToString(r["unidad"]) ?? "" });
    }

    [RelayCommand]
    private void GuardarPartida()
    {
        if (Obra is null) return;
        if (!InvComun.LeerNumero(PCantidadTxt, out var cant)) { PartidaError = "La cantidad debe ser un número."; return; }
        double? manual = null;
        if (PPrecioManualTxt.Trim().Length > 0)
        {
            if (!InvComun.LeerNumero(PPrecioManualTxt, out var mn)) { PartidaError = "El precio a mano debe ser un número (o déjalo vacío)."; return; }
            manual = mn;
        }
        // Rows with neither a description nor a cost are dropped. Each display name maps back to
        // its code via Tipos (Item2 is the name, Item1 the code), and a name with no match becomes
        // "OTRO".
        var apu = Apu.Where(a => a.Descripcion.Trim().Length > 0 || a.Costo > 0).Select(a => new ObrasService.LineaApu(
            ObrasService.Tipos.FirstOrDefault(t => t.Item2 == a.Tipo).Item1 ?? "OTRO", a.ProductoId, a.Descripcion, a.Unidad, a.Cantidad, a.Costo)).ToList();
        // A line needs either analysis rows or a manual price before anything is saved.
        if (apu.Count == 0 && manual is null) { PartidaError = "Agrega el análisis de precio (qué lleva 1 unidad) o fija el precio unitario a mano."; return; }
        var (id, err) = ObrasService.GuardarPartida(_partidaId, Obra.Id, PItem, PDescripcion, PUnidad, cant, manual, PAdicional, PInicio, PFin, apu);
        if (err is not null) { PartidaError = err; return; }
        // Storing the id before saving predecessors means a retry after a predecessor error
        // updates this line instead of creating another.
        _partidaId = id;
        var perr = RutaCriticaService.GuardarPredecesoras(id, PredecesorasOpciones.Where(o => o.Marcada).Select(o => o.Id).ToList());
        // The line itself is already saved at this point, so the sheet reloads while the dialog
        // stays open showing the predecessor error.
        if (perr is not null) { PartidaError = perr; RecargarFicha(); return; }
        PartidaAbierta = false; RecargarFicha();
        AvisoFicha($"Partida «{PDescripcion.Trim()}» guardada.", false);
    }

    public void EliminarPartida(PartidaRow fila)
    {
        if (!PuedeEditar) { AvisoFicha("Editar el presupuesto pide el permiso «Presupuesto, avance y gastos».", true); return; }
        var err = ObrasService.EliminarPartida(fila.P.Id);
        // The sheet reloads only on success. The notice shows either the error, flagged as one, or
        // the confirmation.
        if (err is null) RecargarFicha();
        AvisoFicha(err ?? $"Partida «{fila.P.Descripcion}» eliminada.", err is not null);
    }
}
