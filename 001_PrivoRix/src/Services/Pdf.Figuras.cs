namespace PrivoRix.Services;

public sealed partial class Pdf
{
    /// <summary>
    /// Una figura de diagrama de flujo (norma ISO 5807: TERMINAL, DATOS, PROCESO, PREDEFINIDO,
    /// DECISION, DOCUMENTO, CONECTOR) en el cuadro de esquina (x, y) y tamaño w × h, con el mismo
    /// contorno que dibuja el editor (<see cref="FigurasIso"/>).
    /// </summary>
    public void Figura(string tipo, double x, double y, double w, double h, string? relleno, string? borde = null, double grosor = 1)
    {
        if (relleno == null && borde == null) return;
        var s = Hoja;
        Pintura(s, relleno, borde, grosor);
        Camino(s, FigurasIso.Contorno(tipo, x, y, w, h).Select(t => t.Op switch
        {
            'M' or 'L' => new Tramo(t.Op, t.P[0], t.P[1]),
            'C' => new Tramo('C', t.P[4], t.P[5], t.P[0], t.P[1], t.P[2], t.P[3]),
            _ => new Tramo('Z', 0, 0),
        }));
        s.Append(Operador(relleno, borde)).Append(" Q\n");
        // Las barras interiores del proceso predefinido van con el color del borde.
        var barras = FigurasIso.Interiores(tipo, x, y, w, h);
        if (barras.Count > 0 && borde != null)
            foreach (var (x1, y1, x2, y2) in barras) Linea(x1, y1, x2, y2, borde, grosor);
    }
}
