namespace PrivoRix.ViewModels;

// Cliente elegible en el filtro del informe; la lista muestra su nombre.
public sealed record ClienteOpcion(long Id, string Nombre)
{
    /// <summary>
    /// The filter list shows this text for each option.
    /// </summary>
    public override string ToString() => Nombre;
}

// Barra de un mes en el gráfico del informe.
public sealed record BarraMes(string Mes, string Compras, string Monto, double Alto, string Ayuda);

// Barra de una categoría, con su parte del total.
public sealed record BarraCategoria(string Nombre, string Monto, string Pct, double Ancho);
