namespace PrivoRix.Services;

/// <summary>
/// Code 128: los anchos de barras y espacios de un texto (conjunto B, o C cuando el texto son solo
/// dígitos en número par) y su dibujo en un PDF. Los módulos para las etiquetas los arma
/// <see cref="EtiquetasService.ModulosCode128"/> a partir de <see cref="Anchos"/>.
/// </summary>
public static class Code128
{
    // Los 107 símbolos: anchos de barra, espacio, barra, espacio, barra, espacio (el de parada lleva
    // una barra más). Cada símbolo suma 11 módulos; la parada, 13.
    private static readonly string[] Patrones =
    {
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    };

    private const int InicioB = 104, InicioC = 105, Parada = 106;

    /// <summary>Los valores de los símbolos: inicio, datos y dígito verificador (sin la parada).</summary>
    public static List<int> Valores(string texto)
    {
        var t = texto ?? "";
        var valores = new List<int>();
        // Solo dígitos y en número par: de a dos por símbolo (conjunto C), la mitad de ancho.
        if (t.Length >= 2 && t.Length % 2 == 0 && t.All(char.IsAsciiDigit))
        {
            valores.Add(InicioC);
            for (int i = 0; i < t.Length; i += 2) valores.Add((t[i] - '0') * 10 + (t[i + 1] - '0'));
        }
        else
        {
            valores.Add(InicioB);
            // El conjunto B cubre el ASCII imprimible; lo demás sale como '-'.
            foreach (var ch in t) valores.Add((ch >= 32 && ch <= 126 ? ch : '-') - 32);
        }
        // Verificador: el inicio más cada valor por su posición, módulo 103.
        long suma = valores[0];
        for (int i = 1; i < valores.Count; i++) suma += (long)valores[i] * i;
        valores.Add((int)(suma % 103));
        return valores;
    }

    /// <summary>Los anchos (en módulos) de barras y espacios alternados, empezando por una barra,
    /// del código completo: inicio, datos, verificador y parada.</summary>
    public static IEnumerable<int> Anchos(string texto)
    {
        foreach (var v in Valores(texto).Append(Parada))
            foreach (var c in Patrones[v])
                yield return c - '0';
    }

    /// <summary>
    /// Dibuja las barras en la caja (x, y, ancho, alto) del PDF, centradas y con 10 módulos de
    /// margen blanco a cada lado.
    /// </summary>
    public static void Dibujar(Pdf pdf, string texto, double x, double y, double ancho, double alto)
    {
        var anchos = Anchos(texto).ToList();
        int modulos = anchos.Sum();
        const int zona = 10;
        double m = ancho / (modulos + 2 * zona);
        double cx = x + zona * m;
        bool barra = true;
        foreach (var a in anchos)
        {
            if (barra) pdf.Rect(cx, y, a * m, alto, "#000000");
            cx += a * m;
            barra = !barra;
        }
    }
}
