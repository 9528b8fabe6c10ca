namespace PrivoRix.ViewModels;

/// <summary>Forma en que se dibuja un Grafico (Controls.LienzoGrafico).</summary>
public enum TipoGrafico
{
    Barras,
    BarrasHorizontales,
    BarrasAgrupadas,
    BarrasApiladas,
    Columnas,
    ColumnasApiladas,
    Linea,
    Area,
    Torta,
    Dona,

    // Otros nombres con que el código escribe los mismos tipos.
    Line = Linea,
    Pie = Torta,
    Donut = Dona,
}
