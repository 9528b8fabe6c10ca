using System;
using System.IO;

namespace PrivoRix.Services;

/// <summary>El pitido del lector, fabricado por cálculo, sin archivos de sonido.</summary>
public static class BeepLector
{
    /// <summary>Tasa de muestreo: 44100 puntos por segundo, la calidad estándar de un WAV.</summary>
    public const int Tasa = 44100;

    public const double Hz = 2700.0;
    public const double Segundos = 0.14;

    /// <summary>Las muestras del pitido en enteros de 16 bits.</summary>
    public static short[] Pcm()
    {
        // At 44100 points per second, 0.14 s gives 6174 samples.
        int n = (int)Math.Round(Tasa * Segundos);          // 6174 puntos (140,0 ms)
        // 6 ms fade in and out so the tone starts and stops without a click.
        int rampa = (int)Math.Round(Tasa * 0.006);         // 265 puntos (6 ms de subida y de bajada)
        var pcm = new short[n];
        for (int i = 0; i < n; i++)
        {
            double t = 2 * Math.PI * Hz * i / Tasa;
            // Only odd harmonics at 1, 1/3 and 1/5 are used, which gives an approximate square
            // wave with rounded edges.
            double onda = Math.Sin(t) + Math.Sin(3 * t) / 3 + Math.Sin(5 * t) / 5; // la forma cuadrada con aristas redondeadas
            // The envelope rises linearly from 0 at the first sample and falls to 0 at the last,
            // and stays at 1 in between.
            double envolvente = Math.Min(1.0, Math.Min((double)i / rampa, (n - 1 - i) / (double)rampa));
            pcm[i] = (short)Math.Round(onda * envolvente * 0.8 * 32767);          // el 80 % del rango
        }
        return pcm;
    }

    /// <summary>Los bytes del archivo WAV: cabecera RIFF de 44 bytes y los datos tras ella.</summary>
    public static byte[] Wav()
    {
        short[] pcm = Pcm();
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        // The RIFF size counts everything after this field: 36 header bytes plus the data. For
        // 6174 samples that is 36 + 12348 = 12384.
        w.Write("RIFF"u8); w.Write(36 + pcm.Length * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);        // PCM, mono
        // The byte rate is the rate times 2 bytes, 88200. The block align of 2 is valid only while
        // the data stays mono and 16-bit.
        w.Write(Tasa); w.Write(Tasa * 2); w.Write((short)2); w.Write((short)16);     // 88200 B/s, 2 bytes por muestra, 16 bits
        w.Write("data"u8); w.Write(pcm.Length * 2);
        foreach (short s in pcm) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}
