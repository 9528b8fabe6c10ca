namespace PrivoRix.ViewModels;

// DibujarProyeccion, que los filtros de la proyección nombran: arma la serie mensual desde el
// año y mes elegidos, la proyecta seis meses con Holt y deja el gráfico, el texto y, en modo
// experto, el nivel y la tendencia del modelo.
public partial class ReporteResumenGeneralViewModel
{
    private const int MesesProyeccion = 6;

    private void DibujarProyeccion()
    {
        var hoy = DateTime.Today;
        // Con el año anterior incluido la serie parte en su enero y el mes de inicio no se elige.
        DesdeMesHabilitado = !IncluirAnioAnterior;
        int anioBase = AnioProy > 0 ? AnioProy : Anio;
        int anioInicio = IncluirAnioAnterior ? anioBase - 1 : anioBase;
        int mesInicio = IncluirAnioAnterior ? 1 : MesProySel?.Numero ?? 1;

        var serie = SerieContinuaDesde(_historico, anioBase, anioInicio, mesInicio, hoy.Year, hoy.Month);
        var holt = ProyectarHolt(serie.Datos, serie.AnioInicio, serie.MesInicio, MesesProyeccion);

        GraficoProyeccion = new Grafico
        {
            Tipo = TipoGrafico.Linea,
            Titulo = "Proyección de ventas",
            EsMoneda = true,
            Etiquetas = holt.Etiquetas,
            Series =
            {
                new SerieGrafico { Nombre = "Ventas", Color = "#36A2EB", Valores = serie.Datos },
                new SerieGrafico { Nombre = "Proyección", Color = "#FF9F40", Punteada = true,
                                   Valores = holt.Ajustado.Concat(holt.Pronostico).ToList() },
            },
        };
        ProyTexto = holt.Texto + (serie.ExcluidoMesEnCurso ? "\n(El mes en curso no entra: todavía no termina.)" : "");

        MuestraExperto = ModoExperto;
        if (!ModoExperto) { GraficoProyExperto = null; ExpNivel = ExpTrend = ExpAccel = ""; return; }
        var etiquetas = holt.Etiquetas.Take(holt.Niveles.Count).ToList();
        GraficoProyExperto = new Grafico
        {
            Tipo = TipoGrafico.Linea,
            Titulo = "Nivel y tendencia del modelo",
            EsMoneda = true,
            Etiquetas = etiquetas,
            Series =
            {
                new SerieGrafico { Nombre = "Nivel", Color = "#4BC0C0", Valores = holt.Niveles },
                new SerieGrafico { Nombre = "Tendencia", Color = "#9966FF", Valores = holt.Tendencias },
            },
        };
        double tend = holt.Tendencias.Count > 0 ? holt.Tendencias[^1] : 0;
        double tendPrev = holt.Tendencias.Count > 1 ? holt.Tendencias[^2] : tend;
        ExpNivel = Plata(holt.Niveles.Count > 0 ? holt.Niveles[^1] : 0);
        ExpTrend = Plata(tend) + " / mes";
        ExpAccel = Plata(tend - tendPrev) + " / mes²";
    }
}
