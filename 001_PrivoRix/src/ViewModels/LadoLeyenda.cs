namespace PrivoRix.ViewModels;

/// <summary>Dónde va la leyenda de un Grafico (Controls.LienzoGrafico): arriba, o en una columna a la derecha.</summary>
public enum LadoLeyenda
{
    Arriba,
    Derecha,
}
