using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using PrivoRix.Views;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PrivoRix.ViewModels;

// Miembros propios de piezas que quedan fuera del build por repetir otros (ver Gescom.csproj).
public partial class TablerosViewModel
{
    // ── de TablerosViewModel.Ejecucion.cs (pieza fuera del build: repite miembros de TablerosViewModel.Eventos.cs, TablerosViewModel.Columnas.cs) ──
        // --- columna "obras" ----------------------------------

        private List<ColumnaTablero> Obras_(SqliteConnection cn)
        {
            var cols = new List<ColumnaTablero>
            {
                Col("PRESUPUESTO", "En presupuesto", "gris"),
                Col("EN_EJECUCION", "En ejecución", "azul"),
                Col("TERMINADA", "Terminada", "verde"),
            };
            // Open issues and live workshop orders are counted once for all works, and a work with
            // none gets 0 through TryGetValue below.
            var abiertosPorObra = TerrenoService.Inconvenientes(cn, 0, "ABIERTO").GroupBy(i => i.ObraId).ToDictionary(g => g.Key, g => g.Count());
            var tallerPorObra = TerrenoService.OrdenesMaestranza(cn).Where(m => m.Viva)
                .GroupBy(m => m.ObraId).ToDictionary(g => g.Key, g => g.Count());
            var obras = TerrenoService.Obras(cn).Where(o => o.Estado != "ANULADA");

            foreach (var o in obras)
            {
                // A state outside these three columns lands in "En ejecución".
                var col = cols.FirstOrDefault(c => c.Clave == o.Estado) ?? cols[1];
                var ejec = TerrenoService.EjecutadoObra(cn, o.Id);
                var total = ejec.Sum(x => x.Total);
                var hechas = ejec.Sum(x => x.Hechos);
                // For example, 30 done of 40 gives 75.0. A total of 0 gives -1, meaning nothing to
                // count, which leaves Derecha empty and shows "—" in the detail.
                var pct = total > 0 ? Math.Round(hechas * 100.0 / total, 1) : -1;
                var abiertos = abiertosPorObra.TryGetValue(o.Id, out var ab) ? ab : 0;
                var taller = tallerPorObra.TryGetValue(o.Id, out var ta) ? ta : 0;

                // The detail is built only when the card is opened, from values read during this
                // load, so it shows the data as it was at that moment.
                var o2 = o;
                col.Tarjetas.Add(new TarjetaTablero
                {
                    Titulo = o.Nombre,
                    Detalle = (o.Cliente.Length > 0 ? o.Cliente : o.Codigo)
                              + (o.MontoContrato > 0 ? " · " + Plata(o.MontoContrato) : ""),
                    Icono = "IconEdificio",
                    Pct = pct,
                    Derecha = pct >= 0 ? N0(pct) + " %" : "",
                    Chip = abiertos > 0 ? $"{abiertos} inconveniente{(abiertos == 1 ? "" : "s")}" : (taller > 0 ? $"{taller} en taller" : ""),
                    ChipColor = abiertos > 0 ? "rojo" : "ambar",
                    Clave = o.Id,
                    Columna = col.Clave,
                    HacerDetalle = () => Ficha(o2.Nombre,
                        $"{o2.Codigo} · {o2.Cliente} · {ObrasService.NombreEstado(o2.Estado)}", "IconEdificio", "azul",
                        new()
                        {
                            FichaWidget.Hacer(pct >= 0 ? N0(pct) + " %" : "—", "Avance", "IconTendencia", "verde"),
                            FichaWidget.Hacer(abiertos.ToString(), "Inconvenientes", "IconAlerta", "rojo"),
                            FichaWidget.Hacer(taller.ToString(), "Órdenes en taller", "IconPortapapelesAjustes", "ambar"),
                            FichaWidget.Hacer(o2.MontoContrato > 0 ? Plata(o2.MontoContrato) : "—", "Contrato", "IconReciboDinero", "azul"),
                        },
                        ejec.OrderBy(x => x.Pct).Select(x =>
                        {
                            var piso = x.Hechos == 0 ? "Sin partir" : (x.Hechos < x.Total ? "En curso" : "Terminada");
                            return new ItemDetalle
                            {
                                Titulo = x.Nombre,
                                Subtitulo = $"{x.Hechos} de {x.Total} ejecutados" + (x.Ultima != null ? $" · último {x.Ultima:dd-MM} por {x.UltimoQuien}" : ""),
                                Pct = x.Pct,
                                Derecha = N0(x.Pct) + " %",
                                Icono = "IconListaVinetas",
                                Etiqueta = piso,
                                Color = x.Hechos == 0 ? "gris" : (x.Hechos < x.Total ? "azul" : "verde"),
                            };
                        }).ToList(),
                        destino: "Ejecutado de la obra", destinoTexto: "Abrir lo ejecutado"),
                });
            }
            return cols;
        }

        // --- columna "inconvenientes" --------------------------

        private List<ColumnaTablero> Inconvenientes(SqliteConnection cn)
        {
            var cols = new List<ColumnaTablero>
            {
                Col("ABIERTO", "Abierto", "rojo"),
                Col("EN_GESTION", "En gestión", "ambar"),
                Col("RESUELTO", "Resuelto", "azul"),
                Col("VISADO", "Visado", "verde"),
            };
            // El seguimiento (la gestión) se lee de terr_inconvenientes:
            // se arma aparte.
            var gestion = Db.Query(cn, "SELECT id, IFNULL(gestion,'') AS g FROM terr_inconvenientes")
                .ToDictionary(r => Convert.ToInt64(r["id"]), r => Convert.ToString(r["g"]) ?? "");

            foreach (var i in TerrenoService.Inconvenientes(cn, ObraId(cn)))
            {
                var g = gestion.TryGetValue(i.Id, out var gg) ? gg : "";
                // The gestion value only splits each side. An open issue is "En gestión" only when
                // gestion says so, and a closed one is "Visado" only when gestion says so. A value
                // that does not fit the open flag is ignored, and an id missing from gestion reads
                // as empty.
                var clave = i.Abierto ? (g == "EN_GESTION" ? "EN_GESTION" : "ABIERTO")
                                      : (g == "VISADO" ? "VISADO" : "RESUELTO");
                // Una resuelta fuera del período no carga el tablero.
                if (!i.Abierto)
                {
                    // A closed issue with no resolution date is placed by the date it was
                    // reported.
                    var cuando = (i.ResueltoEn ?? i.Fecha).Date;
                    // The period bounds are inclusive, and open issues are shown whatever their
                    // date.
                    if (cuando < D || cuando > H) continue;
                }
                // First cannot fail, because clave is always one of the four column keys.
                var col = cols.First(c => c.Clave == clave);
                // Whole days from the report date to today. A report made today gives 0.
                var dias = (int)(DateTime.Today - i.Fecha.Date).TotalDays;
                var i2 = i;
                col.Tarjetas.Add(new TarjetaTablero
                {
                    Titulo = i.Descripcion,
                    Detalle = i.Obra + (i.Lugar.Length > 0 ? " · " + i.Lugar : ""),
                    Icono = i.ConFoto ? "IconImagen" : "IconAlerta",
                    // Lo que importa es el envejecimiento: cuántos días lleva sin cerrarse.
                    Derecha = i.Abierto ? $"{dias} d" : (i.ResueltoEn?.ToString("dd-MM") ?? ""),
                    Clave = i.Id,
                    Columna = clave,
                    Fecha = i.Fecha,
                    Chip = i.Abierto && dias > 7 ? "Más de una semana" : "",
                    ChipColor = "rojo",
                    HacerDetalle = () => Ficha(i2.Descripcion, $"{i2.Obra}{(i2.Lugar.Length > 0 ? " · " + i2.Lugar : "")}", "IconAlerta", i2.Abierto ? "rojo" : "verde",
                        new()
                        {
                            FichaWidget.Hacer(i2.Fecha.ToString("dd-MM"), "Informado", "IconCalendario", "azul"),
                            FichaWidget.Hacer($"{dias} d", i2.Abierto ? "Lleva abierto" : "Desde el aviso", "IconReloj", (i2.Abierto && dias > 7) ? "rojo" : "ambar"),
                            FichaWidget.Hacer(col.Nombre, "Estado", "IconOk", col.Color.Clave),
                        },
                        new()
                        {
                            new ItemDetalle { Titulo = "Quién informó", Subtitulo = i2.Trabajador.Length > 0 ? i2.Trabajador : "Sin indicar", Icono = "IconPersonaCirculo", Color = "azul" },
                            new ItemDetalle { Titulo = "Partida", Subtitulo = i2.Item.Length > 0 ? i2.Item : "Sin partida", Icono = "IconListaVinetas", Color = "gris" },
                            new ItemDetalle { Titulo = "Solución", Subtitulo = i2.Solucion.Length > 0 ? i2.Solucion : "Todavía sin solución", Icono = "IconOk", Color = i2.Solucion.Length > 0 ? "verde" : "gris", Etiqueta = i2.ResueltoEn is DateTime rr ? "Resuelto el " + rr.ToString("dd-MM-yyyy") : "" },
                        },
                        destino: "Inconvenientes", destinoTexto: "Abrir Inconvenientes"),
                });
            }
            return cols;
        }

    // ── de TablerosViewModel.Gantt.cs (pieza fuera del build: repite miembros de TablerosViewModel.Eventos.cs) ──
    /// <summary>Ordena por responsable · fecha y arma el Gantt de la semana.</summary>
    private void ArmarGantt(List<DateTime> dias)
    {
        GanttFilas.Clear();
        var cl = CultureInfo.GetCultureInfo("es-CL");
        // Any period from the day abbreviation is removed, and the first letter is capitalised.
        GanttDias = dias.Select(d => Mayus(d.ToString("ddd d", cl).Replace(".", ""))).ToList();
        OnPropertyChanged(nameof(GanttDias));
        if (dias.Count == 0) return;
        DateTime ini = dias.First().Date, fin = dias.Last().Date, hoy = DateTime.Today;
        // A este tablero solo entra lo que aparece en el programa semanal.
        long obraF = CalObra?.Id ?? 0;
        // listas (bloques) → color
        var listasColor = RecordatoriosService.Listas().ToDictionary(l => l.Id,
            l => ColorWidget.Buscar(l.Color) ?? ColorWidget.Todos[1]);
        // A task is kept when its span overlaps the week. It must start on or before the last day
        // and end on or after the first day. A missing Hasta means it ends on its start date. Only
        // public top-level items are kept, and an obra id of 0 means all works.
        var tareas = TerrenoService.PlanCompleto()
            .Where(r => !r.Privada && r.PadreId is null && r.Fecha is { } d && d.Date <= fin
                     && r.Hasta.GetValueOrDefault(d).Date >= ini
                     && (obraF == 0 || r.ObraId == obraF))
            .Where(r => FiltroKpi switch
            {
                "terminadas"   => r.Terminado,
                "nocumplidas"  => r.NoCumplida(hoy),
                "reprogramadas" => r.Reprogramada,
                _              => true
            })
            // sin responsable al final
            .OrderBy(r => r.Responsable.Length == 0)
            .ThenBy(r => r.Responsable)
            .ThenBy(r => r.Fecha)
            .ToList();
        // n numbers the activities without restarting in each group. Group rows are not counted.
        int n = 0;
        var paramHh = RecordatoriosService.ParametrosDeHh();
        GanttHh = tareas.Sum(t => t.Hh(paramHh).Total);
        GanttHhExtra = tareas.Sum(t => t.Hh(paramHh).Extraordinarias);
        // costo de la semana: las horas valorizadas con el mismo mapa de la consulta (sin valores, el campo sale vacío)
        var valoresHh = Session.HasPerm("terr_costos") ? TerrenoService.ValoresHh() : new Dictionary<long, double>();
        // Cost stays 0 without the terr_costos permission or without hour values. GanttHhTxt then
        // leaves the cost out.
        GanttCosto = valoresHh.Count == 0 ? 0 : tareas.Sum(t => TerrenoService.CostoProgramado(t, paramHh, valoresHh));
        OnPropertyChanged(nameof(GanttHhTxt));
        // GroupBy keeps the order in which each key first appears. Because of the sort above,
        // groups come out alphabetically by responsible person, and "Sin responsable" comes last.
        foreach (var g in tareas.GroupBy(r => r.Responsable.Length > 0 ? r.Responsable : "Sin responsable"))
        {
            GanttFilas.Add(new FilaGantt { EsGrupo = true, Grupo = g.Key.ToUpperInvariant() });
            foreach (var t in g)
            {
                n++;
                bool no = t.NoCumplida(hoy);
                string color;
                // verde cumplida; rojo vencida sin terminar; el programa y las tareas personales con color propio;
                // el resto el color de su lista
                if (t.Terminado) color = "#2E9E44";
                else if (no) color = "#D13438";
                else color = t.Tipo switch
                {
                    "PROGRAMA" => "#1C9AA0",
                    "TAREA_PERSONAL" => "#D48A00",
                    _ => (t.ListaId is { } lid && listasColor.TryGetValue(lid, out var lw) ? lw.Muestra as Avalonia.Media.ISolidColorBrush : null)?.Color.ToString() ?? "#0A6ED1"
                };
                // The filter above guarantees that Fecha has a value. With no Hasta, the bar
                // covers a single day.
                DateTime desde = t.Fecha!.Value.Date, hasta = (t.Hasta ?? desde).Date;
                // A task that runs past either edge of the week still gets a start or end cap on
                // the first or last visible day.
                GanttFilas.Add(new FilaGantt
                {
                    N = n, Fase = t.Fase, Zona = t.ZonaRecinto, Descripcion = t.Titulo, Responsable = t.Responsable,
                    ManoObra = t.ManoObra, Pct = t.Avance, Cumplio = t.Terminado ? "Sí" : (no ? "NC" : "—"),
                    CumplioFg = t.Terminado ? Paleta.Verde : (no ? Paleta.Rojo : Paleta.Gris),
                    Causa = string.Join(" · ", new[]
                    {
                        t.NcEmpresa ? t.CausaEmpresa : "",
                        t.NcMandante ? t.CausaMandante + " (mandante)" : "",
                        t.InconvenienteId is { } im && (t.NcEmpresa || t.NcMandante) ? "inconveniente N° " + im : ""
                    }.Where(x => x.Length > 0)),
                    Reprogramada = t.Reprogramada,
                    Tarjeta = new TarjetaTablero { RecordatorioId = t.Id, Titulo = t.Titulo },
                    Hh = t.Hh(paramHh).Total, HhExtra = t.Hh(paramHh).Extraordinarias,
                    Celdas = dias.Select(d => new CeldaGantt
                    {
                        Activa = d.Date >= desde && d.Date <= hasta,
                        Inicio = d.Date == desde || d.Date == ini,
                        Fin = d.Date == hasta || d.Date == fin,
                        Color = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(color))
                    }).ToList()
                });
            }
        }
    }

        // ===== Resumen: cumplimiento semanal y causas del período =====
    private void ArmarHistorial()
    {
        long obraF = CalObra?.Id ?? 0; DateTime hoy = DateTime.Today;
        // el programa semanal
        var enPlan = TerrenoService.PlanCompleto().Where(r => !r.Privada).ToList();
        // esta semana y sus 7 anteriores
        DateTime lunesSem = hoy.AddDays(-(((int)hoy.DayOfWeek + 6) % 7));
        var labels = new List<string>(); var vals = new List<double>(); var colores = new List<string>();
        // This covers eight weeks, the oldest first, and ends with the current one. lunesSem is
        // the Monday of this week. (DayOfWeek + 6) % 7 gives the days since Monday, so Sunday
        // gives 6.
        for (int i = 7; i >= 0; i--)
        {
            DateTime lu = lunesSem.AddDays(-7 * i), doS = lu.AddDays(6);
            var tarjetas = enPlan.Where(t => t.Fecha is { } f && f.Date <= doS.Date && t.Hasta.GetValueOrDefault(f).Date >= lu.Date
                && (obraF == 0 || t.ObraId == obraF)).ToList();
            // Math.Round rounds midpoints to the even number. For example, 5 done of 8 is 62.5,
            // which shows as 62.
            double pct = tarjetas.Count > 0 ? Math.Round(tarjetas.Count(r => r.Terminado) * 100.0 / tarjetas.Count) : 0;
            labels.Add(lu.ToString("dd-MM")); vals.Add(pct);
            // Gray marks a week with no activities, so it is not confused with a real 0 %.
            colores.Add(tarjetas.Count == 0 ? "#9A9AA2" : pct >= Meta ? "#2E9E44" : "#D13438");
        }
        GraficoSemanas = new Grafico { Tipo = TipoGrafico.Barras, EsMoneda = false, Sufijo = " %", SinLeyenda = true,
            Titulo = "Cumplimiento semanal", Subtitulo = $"% de actividades cumplidas · meta {Meta} %",
            Etiquetas = labels, LineaReferencia = Meta, RotuloReferencia = $"Meta {Meta} %",
            Series = new() { new SerieGrafico { Nombre = "Cumplimiento", Valores = vals, Colores = colores } } };
        // causas de no cumplimiento (empresa y mandante) en el período que se ve
        var frecuentes = RecordatoriosService.CausasEmpresa.Concat(RecordatoriosService.CausasMandante).ToList();
        // The causes come from _delPeriodo, not from the eight charted weeks. They are counted by
        // exact text, and the most frequent comes first.
        var causas = _delPeriodo.SelectMany(r => new[] { r.NcEmpresa ? r.CausaEmpresa : "", r.NcMandante ? r.CausaMandante : "" })
            .Where(c => c.Length > 0).GroupBy(c => c).OrderByDescending(g => g.Count()).ToList();
        // There is no chart when no causes are recorded.
        GraficoCausas = causas.Count == 0 ? null : new Grafico { Tipo = TipoGrafico.BarrasHorizontales, EsMoneda = false, SinLeyenda = true,
            Titulo = "Causas de no cumplimiento", Subtitulo = "En el período que se ve",
            Etiquetas = causas.Select(g => g.Key).ToList(), Series = new() { new SerieGrafico { Nombre = "Veces", Color = "#D13438", Valores = causas.Select(g => (double)g.Count()).ToList() } } };
    }

    // ── de TablerosViewModel.Cambios.cs (pieza fuera del build: repite miembros de TablerosViewModel.Indicadores.cs, TablerosViewModel.cs) ──
    partial void OnModoChanged(int value)
    {
        // The view flags depend on the mode, so each of them is notified again.
        foreach (var n in new[] { nameof(EsTablero), nameof(EsCalendario), nameof(EsRecordatorios),
                                  nameof(VerElegirTablero), nameof(VerAviso) })
            OnPropertyChanged(n);
        // The calendar is rebuilt whenever it becomes the active view, so it shows current data.
        if (value == 1)
            ArmarCalendario();
        if (value == 2)
        {
            // Recordatorios is notified before it loads, so the view binds to it first.
            OnPropertyChanged(nameof(Recordatorios));
            Recordatorios.Cargar();
        }
    }

    partial void OnEscalaChanged(string value)
    {
        foreach (var n in new[] { nameof(EsMes), nameof(EsSemana), nameof(EsDia), nameof(EsGantt), nameof(EsSemanaPlana), nameof(EsSemanaAgrupada) })
            OnPropertyChanged(n);
        // Any change of scale rebuilds the calendar.
        ArmarCalendario();
    }

    // El ancla se corre apenas para que caiga sobre un día que se ve
    partial void OnCincoDiasChanged(bool value)
    {
        foreach (var n in new[] { nameof(ColumnasCal), nameof(NombresDias), nameof(TextoDias) })
            OnPropertyChanged(n);
        if (value && Escala == "dia" && Ancla.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday)
            Ancla = Ancla.AddDays(Ancla.DayOfWeek == DayOfWeek.Saturday ? 2 : 1);
        ArmarCalendario();
    }

    partial void OnBarraAbiertaChanged(bool value) => OnPropertyChanged(nameof(AnchoBarra));

    partial void OnCumpleMetaChanged(bool value) => OnPropertyChanged(nameof(ColorCumplimiento));

    partial void OnFiltroKpiChanged(string? value)
    {
        OnPropertyChanged(nameof(FiltroKpiTxt));
        OnPropertyChanged(nameof(HayFiltroKpi));
        ArmarCalendario();
    }

    partial void OnEvFechaChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(EvPersonalTxt));
        OnPropertyChanged(nameof(EvCambioDia));
    }

    partial void OnEvCuadrillaChanged(PrivoRix.Models.ComboItem? value)
    {
        // This does nothing while an event is loading, so the stored personnel of that event is
        // kept. If reading the database fails, the list stays as it was.
        if (_evCargando || EvClase != "cuadrilla" || value is null) return;
        try
        {
            using var cn = Db.Open();
            ArmarPersonalEv(cn, value.Id, new List<long>());
        }
        catch { }
    }

    partial void OnEvAvanceChanged(double value)
    {
        OnPropertyChanged(nameof(EvColorAvance));
        OnPropertyChanged(nameof(EvAvanceTxt));
        // Each of the progress value and its text field updates the other, and this flag stops
        // that loop after a single pass.
        if (_sincronizandoAvance) return;
        _sincronizandoAvance = true;
        // The text is rounded to a whole percent, so a value of 42.6 shows as "43".
        EvAvanceNum = Math.Round(value).ToString("0");   // el número que muestra el valor recién fijado, sin pasar por su validación
        _sincronizandoAvance = false;
    }

    partial void OnEvEditandoChanged(bool value)
    {
        OnPropertyChanged(nameof(EvVerClases));
        OnPropertyChanged(nameof(EvPuedeQuitar));
        OnPropertyChanged(nameof(EvVerAsignar));
    }

    partial void OnEvAvanceNumChanged(string value)
    {
        if (_sincronizandoAvance) return;
        // A percent sign and surrounding spaces are ignored. Text that does not parse leaves the
        // progress value as it was, so a half-typed entry does not reset it.
        if (!InvComun.LeerNumero((value ?? "").Replace("%", "").Trim(), out var n)) return;
        _sincronizandoAvance = true;
        // The progress value is rounded and kept within 0 to 100, so "105%" gives 100 and "42.6"
        // gives 43.
        EvAvance = Math.Clamp(Math.Round(n), 0, 100);
        _sincronizandoAvance = false;
    }

    partial void OnEvCausaEmpresaRapidaChanged(string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        // The chosen text is combined with whatever is already in the field instead of replacing
        // it.
        EvCausaEmpresa = Sumar(EvCausaEmpresa, value);
        // The quick pick is cleared after the current change has finished. That way the same cause
        // can be picked again and is added again.
        Dispatcher.UIThread.Post(() => EvCausaEmpresaRapida = null);
    }

    partial void OnEvCausaMandanteRapidaChanged(string? value)
    {
        if (string.IsNullOrEmpty(value)) return;
        EvCausaMandante = Sumar(EvCausaMandante, value);
        Dispatcher.UIThread.Post(() => EvCausaMandanteRapida = null);
    }

    partial void OnEvObraChanged(PrivoRix.Models.ComboItem? value)
    {
        // Al cambiar la obra de una cuadrilla, sus partidas son las de la obra nueva
        if (EvClase == "cuadrilla" && !EvEsPlan) PartidasDeLaObra();
        // Los inconvenientes son de cada obra, y los que ya se eligieron pueden ser de la anterior
        if (!EvEsPlan && !_evCargando)
            InconvenientesDeLaObra(value is not null && value.Id > 0 ? value.Id : null, InconvenienteElegido());
    }

    partial void OnCalObraChanged(PrivoRix.Models.ComboItem? value) => ArmarCalendario();

    partial void OnEvHastaChanged(DateTime? value) => OnPropertyChanged(nameof(EvPersonalTxt));

    partial void OnElegidoChanged(DefTablero? value)
    {
        foreach (var o in Tableros)
            o.Elegido = o.Def == value;
        foreach (var n in new[] { nameof(Descripcion), nameof(Movible), nameof(VerObra), nameof(VerFechas), nameof(PuedeCalendario) })
            OnPropertyChanged(n);
        // A board that does not allow the calendar cannot stay in calendar mode, so the view falls
        // back to the board.
        if (!PuedeCalendario && Modo == 1) Modo = 0;
        // While the list of sites is rebuilt, the flag stops the site change from reloading. Only
        // one load then runs after the rebuild.
        if (_cargando) return;
        _cargando = true;
        ArmarObras(Obra?.Valor);
        _cargando = false;
        Cargar();
    }

    partial void OnObraChanged(OpcionFiltro? value)
    {
        if (!_cargando)
            Cargar();
    }

    /// <summary>
    /// Date changes made during a load do not trigger another load.
    /// </summary>
    partial void OnDesdeChanged(DateTime? value) { if (!_cargando) Cargar(); }

    partial void OnHastaChanged(DateTime? value) { if (!_cargando) Cargar(); }

    partial void OnAvisoChanged(string value) => OnPropertyChanged(nameof(VerAviso));

    partial void OnAgrupacionChanged(ComboItemTexto value)
    {
        foreach (var n in new[] { nameof(Agrupar), nameof(EsSemanaPlana), nameof(EsSemanaAgrupada), nameof(TituloGrupo) })
            OnPropertyChanged(n);
        ArmarCalendario();
    }

    partial void OnEvItemChanged(PrivoRix.Models.ComboItem? value)
    {
        if (value is not null && value.Id > 0 && !_evCargando)
        {
            // Quita la obra del título (hasta el separador), para que el título pase a nombrar la partida elegida
            EvTitulo = value.Nombre.Contains(" · ") ? value.Nombre[(value.Nombre.IndexOf(" · ", StringComparison.Ordinal) + " · ".Length)..] : value.Nombre;
            // The tower and floor from the previous work item are cleared, because its places may
            // not apply to the new one.
            EvTorre = ""; EvZonaNum = "";
        }
        // The place list is refreshed even when the item is cleared or while an event is loading.
        LugaresDeLaPartida();
    }

    // Al elegir un inconveniente de la lista, su texto se copia al campo vacío de la causa de la empresa (si está marcada)
    // y al del mandante (si está marcado).
    partial void OnEvInconvenienteChanged(PrivoRix.Models.ComboItem? value)
    {
        // Only items whose text is known are used, and nothing is copied while an event is
        // loading.
        if (_evCargando || value is null || value.Id <= 0 || !_evInconvTextos.TryGetValue(value.Id, out var txt)) return;
        // A cause that already holds text is left untouched.
        if (EvNcEmpresa && EvCausaEmpresa.Trim().Length == 0) EvCausaEmpresa = txt;
        if (EvNcMandante && EvCausaMandante.Trim().Length == 0) EvCausaMandante = txt;
    }

    partial void OnEvBuscarPersonaChanged(string? value) => FiltrarPersonal();

    partial void OnEvCuadrillaCargaChanged(PrivoRix.Models.ComboItem? value)
    {
        if (value is null || value.Id <= 0) return;
        MarcarCuadrilla(value.Id, false);
        // The picker is cleared after the crew is marked, so the same crew can be loaded a second
        // time.
        Dispatcher.UIThread.Post(() => EvCuadrillaCarga = null);
    }

    partial void OnEvHorasExtraTxtChanged(string value) => OnPropertyChanged(nameof(EvPersonalTxt));

    partial void OnEvLugarChanged(PrivoRix.Services.TerrenoService.LugarPartida? value)
    {
        if (_evCargando || value is null) return;
        EvTorre = value.Torre;
        // A floor of zero or less leaves the floor field empty.
        EvZonaNum = value.Piso > 0 ? value.Piso.ToString() : "";
    }

    partial void OnEvAvanceObraPctChanged(double value) => OnPropertyChanged(nameof(EvAvanceObraColor));

    partial void OnEvHechaChanged(bool value)
    {
        foreach (var n in new[] { nameof(EvTextoHecha), nameof(EvVerPartida), nameof(EvTituloFijo), nameof(EvPuedeQuitar) })
            OnPropertyChanged(n);
    }

    partial void OnSoloPlanChanged(bool value)
    {
        foreach (var n in new[] { nameof(TituloPagina), nameof(VerModos), nameof(PuedeEditarPlan), nameof(VerElegirTablero),
                                  nameof(VerCopiarSemana), nameof(EvPuedeQuitar) })
            OnPropertyChanged(n);
    }

    [RelayCommand] private void AbrirKpi(string k) => VerPlazoPlaneado(k);

    // ── de TablerosViewModel.CamposEvento.cs (pieza fuera del build: repite miembros de TablerosViewModel.Indicadores.cs, TablerosViewModel.Eventos.cs, TablerosViewModel.PlanCuadrilla.cs, TablerosViewModel.cs) ──
        // OnEvObraChanged y OnCalObraChanged de TablerosViewModel.CamposEvento.cs: otra forma de los de TablerosViewModel.Cambios.cs (arriba).
}
