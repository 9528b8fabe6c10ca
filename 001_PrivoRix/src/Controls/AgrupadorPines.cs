using System;
using System.Collections.Generic;

namespace PrivoRix.Controls;

/// <summary>
/// Agrupa puntos de pantalla cercanos: cada punto entra al primer grupo cuyo centro quede a
/// menos del radio; si no hay, abre uno. El centro de un grupo es el promedio de sus puntos.
/// </summary>
public static class AgrupadorPines
{
    /// <summary>Un grupo: su centro y los índices de los puntos que lo forman.</summary>
    public sealed record Grupo(double X, double Y, List<int> Miembros);

    public static List<Grupo> Agrupar(IReadOnlyList<(double X, double Y)> puntos, double radio)
    {
        var grupos = new List<(double SumaX, double SumaY, double X, double Y, List<int> Miembros)>();
        // Rejilla de celdas del tamaño del radio: un punto solo mira los grupos de su celda y las vecinas.
        var celdas = new Dictionary<(long, long), List<int>>();
        double r2 = radio * radio;
        for (int i = 0; i < puntos.Count; i++)
        {
            var (x, y) = puntos[i];
            long cx = (long)Math.Floor(x / radio), cy = (long)Math.Floor(y / radio);
            int elegido = -1;
            double mejor = double.MaxValue;
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                {
                    if (!celdas.TryGetValue((cx + dx, cy + dy), out var enCelda)) continue;
                    foreach (var g in enCelda)
                    {
                        double d = Math.Pow(grupos[g].X - x, 2) + Math.Pow(grupos[g].Y - y, 2);
                        if (d <= r2 && d < mejor) { mejor = d; elegido = g; }
                    }
                }
            if (elegido < 0)
            {
                grupos.Add((x, y, x, y, new List<int> { i }));
                var clave = (cx, cy);
                if (!celdas.TryGetValue(clave, out var lista)) celdas[clave] = lista = new List<int>();
                lista.Add(grupos.Count - 1);
            }
            else
            {
                // El grupo queda registrado en la celda donde nació aunque su centro se corra un poco.
                var g = grupos[elegido];
                g.Miembros.Add(i);
                g.SumaX += x;
                g.SumaY += y;
                g.X = g.SumaX / g.Miembros.Count;
                g.Y = g.SumaY / g.Miembros.Count;
                grupos[elegido] = g;
            }
        }
        var resultado = new List<Grupo>(grupos.Count);
        foreach (var g in grupos) resultado.Add(new Grupo(g.X, g.Y, g.Miembros));
        return resultado;
    }
}
