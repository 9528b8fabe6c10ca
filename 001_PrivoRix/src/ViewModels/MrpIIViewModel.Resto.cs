using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class MrpIIViewModel
{
    private const int NSemanas = 8;

    // Valor de la semana s, o 0 si el arreglo no la trae.
    private static double A(double[] v, int s) => s < v.Length ? v[s] : 0;

    /// Rehace toda la pantalla: el plan, los materiales, la capacidad, el ritmo, la plata y el pronóstico.
    [RelayCommand]
    private void Calcular()
    {
        _cargando = true;
        try
        {
            var hoy = DateTime.Today;
            var sem = Enumerable.Range(0, NSemanas).ToList();
            var semanas = MrpIIService.Semanas(hoy, NSemanas);
            Encabezados = semanas.Select(s => "Sem. " + s.ToString("dd-MM")).ToList();
            OnPropertyChanged(nameof(Encabezados));
            var elegida = SemanaLanzar?.Id;
            SemanasCombo = semanas.Select((s, i) => new ComboItem(i, "la semana del " + s.ToString("dd-MM"))).ToList();
            OnPropertyChanged(nameof(SemanasCombo));
            SemanaLanzar = SemanasCombo.FirstOrDefault(c => c.Id == elegida) ?? SemanasCombo.FirstOrDefault();

            var plan = MrpIIService.PlanMaestro(hoy, Session.SucursalId, NSemanas, ConPronostico);
            Plan.Clear();
            foreach (var f in plan)
                Plan.Add(new PlanFila
                {
                    F = f,
                    AlCambiarEstrategia = CambiarEstrategia,
                    Celdas = sem.Select(s => new PlanCelda
                    {
                        ProductoId = f.ProductoId, Semana = s,
                        Demanda = A(f.Demanda, s), Ordenado = A(f.Ordenado, s),
                        Fijado = s < f.Fijado.Length && f.Fijado[s], PlanInicial = A(f.Plan, s),
                        Pronostico = A(f.PronosticoSemanas, s), PronosticoSemana = A(f.PronosticoSemanas, s),
                        Pedido = A(f.Pedido, s), Restante = A(f.PronosticoRestante, s), Anticipo = A(f.Anticipo, s),
                        Proyectado = f.EsParaStock && s < f.Proyectado.Length ? f.Proyectado[s] : null,
                        Estrategia = f.Estrategia, MetodoPronostico = f.MetodoPronostico,
                        Texto = PlanCelda.Q(A(f.Plan, s)),
                    }).ToList(),
                });

            var mats = MrpIIService.Materiales(hoy, Session.SucursalId, NSemanas, ConPronostico);
            Materiales.Clear();
            foreach (var m in mats)
                Materiales.Add(new MaterialFila
                {
                    F = m,
                    Celdas = sem.Select(s => new MaterialCelda
                    {
                        Proyectado = A(m.Proyectado, s), Bruta = A(m.Bruta, s), Recepcion = A(m.Recepciones, s),
                        Pedir = A(m.Pedir, s), Minimo = m.Minimo,
                    }).ToList(),
                });

            var cap = MrpIIService.Capacidad(hoy, Session.SucursalId, NSemanas, ConPronostico);
            Capacidad.Clear();
            foreach (var c in cap)
                Capacidad.Add(new CapacidadFila
                {
                    F = c,
                    Celdas = sem.Select(s => new CapacidadCelda { Horas = A(c.Requerido, s), Uso = c.Uso(s) }).ToList(),
                });
            GraficoCapacidad = cap.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.Linea,
                Titulo = "Capacidad",
                Subtitulo = "Uso de cada centro por semana (100 % = su jornada)",
                EsMoneda = false, Sufijo = " %", LineaReferencia = 100, RotuloReferencia = "100 %", LeyendaAbajo = true,
                Etiquetas = Encabezados,
                Series = cap.Select(c => new SerieGrafico { Nombre = c.Centro, Color = c.Color, Valores = sem.Select(c.Uso).ToList() }).ToList(),
            };

            var rit = MrpIIService.Ritmo(hoy, Session.SucursalId, ConPronostico);
            Ritmo.Clear();
            foreach (var r in rit) Ritmo.Add(new RitmoFila { R = r });
            RitmoVacio = Ritmo.Count == 0;
            var conTakt = rit.Where(r => r.Takt is not null && r.Cuello is not null).ToList();
            GraficoRitmo = conTakt.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasAgrupadas,
                Titulo = "Takt",
                Subtitulo = "Minutos por unidad: cada cuánto debe salir una (takt) y lo que tarda la etapa más lenta",
                EsMoneda = false, Sufijo = " min", LeyendaAbajo = true,
                Etiquetas = conTakt.Select(r => r.Linea).ToList(),
                Series =
                {
                    new SerieGrafico { Nombre = "Takt", Color = "#0078D4", Valores = conTakt.Select(r => Math.Round(r.Takt!.Value, 1)).ToList() },
                    new SerieGrafico { Nombre = "Etapa más lenta", Color = "#D35400", Valores = conTakt.Select(r => Math.Round(r.Ciclo, 1)).ToList() },
                },
            };

            var fin = MrpIIService.Finanzas(hoy, Session.SucursalId, NSemanas, ConPronostico);
            Finanzas.Clear();
            foreach (var s in fin) Finanzas.Add(new FinanzasFila { S = s });
            GraficoFinanzas = fin.Count == 0 ? null : new Grafico
            {
                Tipo = TipoGrafico.BarrasAgrupadas,
                Titulo = "Plan financiero",
                Subtitulo = "Venta, costo y compras a pagar de cada semana",
                LeyendaAbajo = true,
                Etiquetas = fin.Select(s => s.Semana.ToString("dd-MM")).ToList(),
                Series =
                {
                    new SerieGrafico { Nombre = "Venta", Color = "#27AE60", Valores = fin.Select(s => s.Venta).ToList() },
                    new SerieGrafico { Nombre = "Costo", Color = "#E67E22", Valores = fin.Select(s => s.Costo).ToList() },
                    new SerieGrafico { Nombre = "Compras", Color = "#2E86C1", Valores = fin.Select(s => s.Compras).ToList() },
                },
            };

            KpiProducir = plan.Count(f => f.Plan.Any(x => x > 0)).ToString();
            KpiPorLanzar = plan.Sum(f => sem.Count(s => s < f.Plan.Length && s < f.Ordenado.Length && f.PorLanzar(s) > 0)).ToString();
            KpiFaltan = mats.Count(m => m.PrimeraFalta >= 0).ToString();
            KpiSobrecarga = cap.Count(c => sem.Any(s => c.Uso(s) > 100)).ToString();
            var margen = fin.Sum(s => s.Margen);
            KpiMargen = (margen < 0 ? "−$" : "$") + InvComun.N0(Math.Abs(margen));

            CargarPronosticos(plan);
            Estado = "";
            EstadoEsError = false;
        }
        catch (Exception ex)
        {
            Estado = "No se pudo calcular el plan: " + ex.Message;
            EstadoEsError = true;
        }
        finally
        {
            _cargando = false;
        }
    }

    /// El detalle del producto elegido en la pestaña Pronóstico: su historia con el pronóstico,
    /// por qué salió así, cómo le fue a cada método y cuánto se vende cada mes.
    private void MostrarPronostico()
    {
        if (PronosticoSel is not { } p)
        {
            PronosticoVista = null;
            GraficoMeses = null;
            PronosticoLectura = "";
            PronosticoComparacion = "";
            return;
        }
        var (hist, _) = PronosticoService.Detalle(p.F.ProductoId, DateTime.Today, NSemanas, p.F.EsParaStock);
        PronosticoVista = hist is null ? null : new PronosticoService.Vista(p.Producto, p.F.Unidad, hist, p.R);
        PronosticoLectura = p.Lectura;
        var probados = p.R.ErrorPorMetodo.Where(kv => kv.Value is not null).OrderBy(kv => kv.Value).ToList();
        PronosticoComparacion = probados.Count == 0 ? ""
            : "Error de cada método probado: " + string.Join(" · ",
                probados.Select(kv => $"{PronosticoService.Nombre(kv.Key)} {kv.Value!.Value.ToString("0", InvComun.Cl)} %"));
        GraficoMeses = p.R.Indices is { Length: >= 13 } ix ? new Grafico
        {
            Titulo = "Cuánto se vende cada mes",
            EsMoneda = false, Sufijo = " %", LineaReferencia = 100, SinLeyenda = true,
            Etiquetas = Enumerable.Range(1, 12).Select(m => InvComun.Cl.DateTimeFormat.GetAbbreviatedMonthName(m)).ToList(),
            Series = { new SerieGrafico { Nombre = "Mes", Color = "#2E86C1", Valores = Enumerable.Range(1, 12).Select(m => Math.Round(ix[m] * 100)).ToList() } },
        } : null;
    }
}
