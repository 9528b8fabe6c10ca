using QRCoder;

namespace PrivoRix.Services;

/// <summary>Código QR: la matriz de módulos de un texto (QRCoder) y su dibujo en un PDF.</summary>
public static class CodigoQr
{
    /// <summary>
    /// La matriz del código, sin el margen blanco: [fila, columna], true = módulo negro.
    /// <paramref name="version"/> fija la versión (1 a 40); -1 elige la menor en que cabe el texto.
    /// Corrección de errores M (15 %).
    /// </summary>
    public static bool[,] Matriz(string texto, int version = -1)
    {
        using var datos = QRCodeGenerator.GenerateQrCode(texto ?? "", QRCodeGenerator.ECCLevel.M,
            requestedVersion: version);
        int n = 21 + 4 * (datos.Version - 1);
        // La matriz de QRCoder trae el margen blanco alrededor; se deja fuera.
        int borde = (datos.ModuleMatrix.Count - n) / 2;
        var m = new bool[n, n];
        for (int f = 0; f < n; f++)
            for (int c = 0; c < n; c++)
                m[f, c] = datos.ModuleMatrix[f + borde][c + borde];
        return m;
    }

    /// <summary>Dibuja el código en un cuadrado de lado <paramref name="lado"/> con la esquina
    /// superior izquierda en (x, y); los módulos negros seguidos de una fila van en un solo rectángulo.</summary>
    public static void Dibujar(Pdf pdf, string texto, double x, double y, double lado)
    {
        var m = Matriz(texto);
        int n = m.GetLength(0);
        double mod = lado / n;
        for (int f = 0; f < n; f++)
            for (int c = 0; c < n; )
            {
                if (!m[f, c]) { c++; continue; }
                int k = c;
                while (k < n && m[f, k]) k++;
                pdf.Rect(x + c * mod, y + f * mod, (k - c) * mod, mod, "#000000");
                c = k;
            }
    }
}
