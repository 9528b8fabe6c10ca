using System.Data;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class GestionTerrenoViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // ── Maestranza ──────────────────────────────────────────────────────

    /// <summary>Anota las horas (y/o lo producido) de cada persona elegida en la orden de maestranza:
    /// las horas van al costo de la obra como mano de obra de maestranza.</summary>
    [RelayCommand]
    private void GuardarMzHoras()
    {
        if (MhElegidos.Count == 0) { MhError = "Elige a quiénes trabajaron (puedes marcar a varios)."; return; }
        // Every chosen person is checked before anything is saved, so a typing error in any row
        // stops the whole batch with nothing written.
        var lineas = new System.Collections.Generic.List<(PersonaHorasRow P, double H, double Pz)>();
        foreach (var p in MhElegidos)
        {
            double h = 0, pz = 0;
            // Blank hours count as 0. That is accepted only if the same person has output, as the
            // check below requires.
            if (p.HorasTxt.Trim().Length > 0 && (!InvComun.LeerNumero(p.HorasTxt, out h) || h < 0 || h > 24)) { MhError = $"Las horas de {p.Nombre} van de 0 a 24."; return; }
            if (p.CantidadTxt.Trim().Length > 0 && (!InvComun.LeerNumero(p.CantidadTxt, out pz) || pz <= 0)) { MhError = $"Lo producido por {p.Nombre} es un número mayor que 0."; return; }
            if (h <= 0 && pz <= 0) { MhError = $"Anota las horas de {p.Nombre} (o lo que produjo), o quítalo de la lista."; return; }
            lineas.Add((p, h, pz));
        }
        var fecha = MhFecha ?? DateTime.Today;
        foreach (var (p, h, pz) in lineas)
        {
            if (h > 0)
            {
                var err = TerrenoService.AnotarHorasMaestranza(_mzId, p.TrabajadorId, fecha, h, MhNota, p.Etapa?.Valor ?? "").Msg;
                // Rows for earlier people are already saved when a later one fails, so the screen
                // is reloaded to show them before stopping.
                if (err != null) { MhError = $"{p.Nombre}: {err}"; Cargar(); return; }
            }
            if (pz > 0)
            {
                var err = TerrenoService.AnotarProduccion(_mzId, p.TrabajadorId, fecha, MhPieza, pz, MhNota).Msg;
                if (err != null) { MhError = $"{p.Nombre}: {err}"; Cargar(); return; }
            }
        }
        MzHorasAbierto = false;
        Cargar();
        var horas = lineas.Sum(l => l.H);
        Aviso(lineas.Count == 1
            ? (horas > 0 ? "Horas anotadas: ya están en el costo de la obra como mano de obra de maestranza." : "Producción anotada.")
            : $"Anotadas las horas de {lineas.Count} personas ({TerrenoComun.Horas(horas)} en total): ya están en el costo de la obra.", false);
    }

    /// <summary>Abrir el modal de material sobre una orden. Necesita poder cargarse.</summary>
    public void AbrirMaterialMaestranza(OrdenMaestranzaRow m)
    {
        // Actions not allowed for the row's state return without any message.
        if (!m.PuedeCargar) return;
        Combos();
        using var cn = Db.Open();
        // The list is rebuilt on every opening. If two products have the same label, the later one
        // replaces the earlier.
        _productosGuia = new(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Db.Query(cn, "SELECT id, codigo, nombre FROM productos WHERE IFNULL(activo,1) = 1 ORDER BY nombre"))
            _productosGuia[$"{p["codigo"]} · {p["nombre"]}"] = Convert.ToInt64(p["id"]);
        ProductosGuia = _productosGuia.Keys.ToList();
        OnPropertyChanged(nameof(ProductosGuia));
        _mzId = m.M.Id;
        MzMaterialTitulo = $"Material para {m.NumeroTxt} · {m.Descripcion}";
        MmTrabajador = TrabajadoresActivos[0];
        MmProducto = ""; MmCantidad = ""; MmError = "";
        MzMaterialAbierto = true;
    }

    [RelayCommand]
    private void CerrarMzMaterial() => MzMaterialAbierto = false;

    /// <summary>Saca el material de la bodega y lo anota al costo de la obra.
    /// El modal queda abierto para anotar otro retiro.</summary>
    [RelayCommand]
    private void GuardarMzMaterial()
    {
        // A worker with Id 0 or no worker at all counts as not chosen.
        if (MmTrabajador is not { Id: > 0 }) { MmError = "Elige quién retira."; return; }
        // Only an exact entry from the list is accepted, as "code · name", trimmed and ignoring
        // case. Free text is rejected.
        if (!_productosGuia.TryGetValue(MmProducto.Trim(), out var prodId)) { MmError = "Elige el material de la lista."; return; }
        if (!InvComun.LeerNumero(MmCantidad, out var cant) || cant <= 0) { MmError = "Indica la cantidad."; return; }
        var err = TerrenoService.RetirarParaMaestranza(_mzId, MmTrabajador.Id, prodId, cant).Msg;
        if (err != null) { MmError = err; return; }
        // Product and quantity are cleared, but the worker is kept so the same person can record
        // another withdrawal.
        MmProducto = ""; MmCantidad = ""; MmError = "";
        Cargar();
        Aviso("Material retirado: salió de la bodega y quedó en el costo de la obra. Puedes anotar otro o cerrar.", false);
    }

    public void PedirTerminarMaestranza(OrdenMaestranzaRow m)
    {
        if (!m.PuedeTerminar) return;
        Confirmar($"¿Las piezas de {m.NumeroTxt} quedaron fabricadas? La orden pasa a «lista para despacho»" + (m.M.EnCurso > 0 ? " y se cierra el trabajo que está en curso." : "."), "Terminar", () =>
        {
            var err = TerrenoService.TerminarOrdenMaestranza(m.M.Id);
            Cargar();
            Aviso(err ?? $"{m.NumeroTxt} terminada: lista para despachar a la obra.", err != null);
        });
    }

    public void PedirDespacharMaestranza(OrdenMaestranzaRow m)
    {
        if (!m.PuedeDespachar) return;
        Confirmar($"¿Despachar las piezas de {m.NumeroTxt} a {m.Obra}? Se abre la guía de despacho ya llena.", "Despachar", () =>
        {
            var err = TerrenoService.DespacharMaestranza(m.M.Id);
            Cargar();
            // The delivery note opens only after a successful dispatch, using the row captured
            // before the reload.
            if (err != null) { Aviso(err, true); return; }
            Aviso($"{m.NumeroTxt} despachada a la obra.", false);
            AbrirGuiaDeMaestranza(m);
        });
    }

    /// <summary>Abrir una guía nueva de despacho ya llena con lo de esta orden: a
    /// la obra, con las piezas, y recordando la orden de la que salió.</summary>
    private void AbrirGuiaDeMaestranza(OrdenMaestranzaRow m)
    {
        AbrirGuia(m.M.ObraId, m.M.Piezas.Select(p => (p.Descripcion, p.Cantidad)).ToList(), "Traslado a obra");
        GObservacion = $"Piezas de maestranza · OM N° {m.M.Numero}";
        _maestranzaDeLaGuia = m.M.Id;
    }

    public void GuiaDeMaestranza(OrdenMaestranzaRow m)
    {
        // An order with a delivery note opens its PDF. One still missing a note opens a new
        // pre-filled one. Any other order does nothing.
        if (m.ConGuia) { var e = TerrenoService.AbrirGuiaPdf(m.M.GuiaId!.Value); if (e != null) Aviso(e, true); }
        else if (m.FaltaGuia) AbrirGuiaDeMaestranza(m);
    }

    public void ReabrirMaestranza(OrdenMaestranzaRow m)
    {
        if (!m.PuedeReabrir) return;
        // Reopening has no confirmation step, unlike finishing and cancelling.
        var err = TerrenoService.ReabrirMaestranza(m.M.Id);
        Cargar();
        Aviso(err ?? $"{m.NumeroTxt} volvió a fabricación.", err != null);
    }

    public void PedirAnularMaestranza(OrdenMaestranzaRow m)
    {
        if (!m.PuedeAnular) return;
        Confirmar($"¿Anular {m.NumeroTxt}?", "Anular", () =>
        {
            var err = TerrenoService.AnularMaestranza(m.M.Id);
            Cargar();
            Aviso(err ?? "Orden anulada.", err != null);
        });
    }


    // ── Reportes ────────────────────────────────────────────────────────
    /// <summary>La producción del período: grilla por operario, tarjetas y gráficos
    /// (comparativo en barras y una curva por operario), bajo el filtro de obra y operario.</summary>
    private void CargarProduccion(SqliteConnection cn, DateTime d, DateTime h, long obra, long trab)
    {
        var todas = TerrenoService.Produccion(cn, d, h, obra, trab);
        // Si lo producido empieza más de una semana después del inicio, el período parte ahí.
        if (todas.Count > 0 && d < todas[0].Fecha.AddDays(-7)) d = todas[0].Fecha;

        // El selector de piezas sale de lo que se ha producido, no del catálogo entero.
        var piezas = (new[] { TodasLasPiezas }).Concat(todas.Select(p => p.Pieza).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x)).ToList();
        // The list is replaced only when its contents change, so a reload does not reset the
        // chosen piece.
        if (!piezas.SequenceEqual(PiezasFiltro))
        {
            _armandoPiezas = true;
            var mantener = PiezaFiltro;
            PiezasFiltro = piezas;
            OnPropertyChanged(nameof(PiezasFiltro));
            // The chosen piece is kept if it still appears in the list. Otherwise the filter goes
            // back to all pieces.
            PiezaFiltro = piezas.Contains(mantener) ? mantener : TodasLasPiezas;
            _armandoPiezas = false;
        }
        // Con una pieza elegida, la grilla, las tarjetas y los gráficos cuentan solo esa pieza.
        var filas = PiezaFiltro == TodasLasPiezas ? todas
            : todas.Where(p => string.Equals(p.Pieza, PiezaFiltro, StringComparison.OrdinalIgnoreCase)).ToList();

        // This uses d after it was moved to the first production, so hours before that date are
        // not counted.
        var horasD = TerrenoService.HorasTallerPorDia(cn, d, h, obra, trab);
        var cargos = TerrenoService.Trabajadores(cn, soloActivos: false).ToDictionary(t => t.Id, t => t.Cargo);
        var medio = d.AddDays((h - d).TotalDays / 2);
        // This is the total after the piece filter. For example, a worker with 30 of 120 shows 25
        // %.
        var totalPz = filas.Sum(p => p.Cantidad); // para el % de cada operario del total

        ProduccionFilas.Clear();
        var grilla = new List<ProduccionRow>();
        foreach (var g in filas.GroupBy(p => p.TrabajadorId))
        {
            // Sus horas de taller en el período, día por día.
            var hs = horasD.Where(x => x.Trab == g.Key).ToList();
            double sobre(System.Func<DateTime, bool> t) => hs.Where(x => t(x.Fecha)).Sum(x => x.Horas);
            // Tendencia compares workshop hours, not pieces, in the second half of the period
            // against the first. For example, 10 h then 15 h gives +50 %. It stays empty if either
            // half has no hours.
            double mitad1 = sobre(f => f < medio), mitad2 = sobre(f => f >= medio);
            var cuantas = g.Sum(p => p.Cantidad);
            grilla.Add(new ProduccionRow
            {
                Trabajador = g.First().Trabajador,
                Cargo = cargos.TryGetValue(g.Key, out var ca) ? ca : "",
                Piezas = cuantas,
                // Por pieza: la más hecha primero.
                Detalle = string.Join(" · ", g.GroupBy(p => p.Pieza, StringComparer.OrdinalIgnoreCase).OrderByDescending(x => x.Sum(p => p.Cantidad)).Select(x => $"{TerrenoComun.Cant(x.Sum(p => p.Cantidad))} {x.Key}")),
                Dias = g.Select(p => p.Fecha.Date).Distinct().Count(),
                Obras = g.Select(p => p.ObraId).Distinct().Count(),
                Horas = Math.Round(hs.Sum(x => x.Horas), 2),
                Tendencia = mitad1 > 0 && mitad2 > 0 ? Math.Round((mitad2 - mitad1) * 100 / mitad1, 0) : null,
                // Su parte del total
                ParteTxt = totalPz > 0 ? (cuantas * 100 / totalPz).ToString("0", InvComun.Cl) + " %" : "—",
            });
        }
        // The grid is ordered by pieces, while the comparison chart is ordered by pieces per hour.
        foreach (var r in grilla.OrderByDescending(f => f.Piezas))
            ProduccionFilas.Add(r);

        // Las tarjetas de arriba.
        var totalPzP = grilla.Sum(f => f.Piezas);
        KPrTotal = TerrenoComun.Cant(totalPzP);
        KPrOperarios = grilla.Count.ToString();
        var totalHP = grilla.Sum(f => f.Horas);
        // Pieces from workers without hours count in the total but add no hours. For example, 120
        // pieces over 40 h shows 3.00.
        KPrPorHora = totalHP > 0 ? (totalPzP / totalHP).ToString("0.00", InvComun.Cl) : "—";
        // El mejor por hora, solo entre quienes tienen horas de taller
        var mejor = grilla.Where(f => f.Horas > 0).OrderByDescending(f => f.PorHora).FirstOrDefault();
        KPrMejor = mejor?.Trabajador ?? "—";
        KPrMejorSub = mejor != null ? $"{mejor.PorHoraTxt} piezas por hora" : "";

        // Comparativo y curvas de producción. Según el período cabe cada tramo en
        // ticks sin amontonar: por día (hasta 3 semanas), por semana (hasta ~4 meses)
        // o por mes; y lo mismo el eje de la curva.
        var diasPeriodo = (h.Date - d.Date).Days + 1;
        // Week buckets start on Monday: (DayOfWeek + 6) % 7 is the number of days since Monday.
        // For example, a Wednesday (3) goes back 2 days and a Sunday (0) goes back 6.
        System.Func<DateTime, DateTime> tramo =
            diasPeriodo <= 21 ? f => f.Date
            : diasPeriodo <= 124 ? f => f.Date.AddDays(-(((int)f.DayOfWeek + 6) % 7))
            : f => new DateTime(f.Year, f.Month, 1);
        System.Func<DateTime, string> etiqueta =
            diasPeriodo <= 21 ? f => f.ToString("dd-MM")
            : diasPeriodo <= 124 ? f => "sem. " + f.ToString("dd-MM")
            : f => f.ToString("MM-yyyy");
        var tramos = new List<DateTime>();
        // The first bucket is the one that contains d, so it may start before d. The step must
        // match the bucket size used in tramo, or the curve values would fall outside the labels.
        for (var t = tramo(d); t <= h.Date; t = diasPeriodo <= 21 ? t.AddDays(1) : diasPeriodo <= 124 ? t.AddDays(7) : t.AddMonths(1))
            tramos.Add(t);

        var qhg = PiezaFiltro == TodasLasPiezas ? "piezas" : PiezaFiltro;
        // Only the top ColoresSeries.Length workers by pieces get a curve and their own colour.
        // The rest are drawn grey in the comparison chart.
        var top = filas.GroupBy(p => p.TrabajadorId).OrderByDescending(g => g.Sum(p => p.Cantidad)).Take(ColoresSeries.Length).ToList();
        var colorDe = new Dictionary<string, string>(); // un operario, un color: en el comparativo y en las curvas
        // Colours are keyed by name, so two workers with the same name share the first one's
        // colour.
        for (int i = 0; i < top.Count; i++) colorDe.TryAdd(top[i].First().Trabajador, ColoresSeries[i]);
        // A curve needs at least two buckets. With no rows or a single bucket there is no line
        // chart.
        GraficoCurvas = filas.Count == 0 || tramos.Count < 2 ? null : new Grafico
        {
            Tipo = TipoGrafico.Linea,
            Titulo = "Curvas de producción por operario",
            Subtitulo = $"{char.ToUpper(qhg[0])}{qhg[1..]} producidas por " + (diasPeriodo <= 21 ? "día" : diasPeriodo <= 124 ? "semana" : "mes"),
            EsMoneda = false,
            Leyenda = true, // las curvas llevan leyenda; el comparativo se lee por los nombres
            Etiquetas = tramos.Select(etiqueta).ToList(),
            Series = top.Select((g, k) => new SerieGrafico
            {
                Nombre = g.First().Trabajador, Color = ColoresSeries[k], RadioPunto = 3,
                Valores = tramos.Select(t => (double)g.Where(p => tramo(p.Fecha) == t).Sum(p => p.Cantidad)).ToList(),
            }).ToList(),
        };
        GraficoComparativo = grilla.Count == 0 ? null : new Grafico
        {
            Tipo = TipoGrafico.BarrasHorizontales,
            Titulo = "Comparativo entre operarios",
            Subtitulo = "Piezas por hora de taller en el período",
            EsMoneda = false,
            SinLeyenda = true,
            DecimalesCortos = 2,
            Etiquetas = grilla.OrderByDescending(f => f.PorHora).Select(f => f.Trabajador).ToList(),
            Series = new List<SerieGrafico> { new SerieGrafico
            {
                // Labels, values and colours are each sorted by PorHora in the same way. A stable
                // sort keeps ties in the same order, so the three lists stay aligned bar by bar.
                Nombre = "Piezas por hora", Color = "#0078D4",
                Valores = grilla.OrderByDescending(f => f.PorHora).Select(f => Math.Round(f.PorHora, 2)).ToList(),
                Colores = grilla.OrderByDescending(f => f.PorHora).Select(f => colorDe.TryGetValue(f.Trabajador, out var c) ? c : "#8E8E93").ToList(),
            } },
        };
    }

    public bool PuedeOperaciones => Session.HasPerm("terr_req_op");
    public bool PuedeGerencia => Session.HasPerm("terr_req_gg");
}
