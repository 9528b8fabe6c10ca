using System.Globalization;

namespace PrivoRix.Services
{
    /// <summary>
    /// Un registro Modbus a consultar. La <b>función</b> se infiere de la dirección: 40001-49999 son
    /// holding registers (función 0x03) y 30001-39999 input registers (0x04); 1-9999 se toma como
    /// desplazamiento directo con la función 0x03.
    /// <c>Palabras</c> = palabras de 16 bits consecutivas que se leen a partir de esa dirección.
    /// </summary>
    public readonly record struct RegistroModbus(byte Unidad, byte Funcion, ushort Direccion, int Palabras)
    {
        /// <summary>
        /// Interpreta textos como "40001", "2:30005" o "40010x2" (unidad opcional delante de ':',
        /// sufijo "x2" para leer dos palabras).
        /// </summary>
        public static bool TryParse(string texto, out RegistroModbus r)
        {
            r = default;
            string s = (texto ?? "").Trim().ToLowerInvariant();
            if (s.Length == 0)
                return false;

            byte unidad = 1;
            // Text with more than one ':' is not split off here, and the later integer parse
            // rejects it.
            string[] partes = s.Split(':');
            if (partes.Length == 2)
            {
                if (!byte.TryParse(partes[0], out unidad))
                    return false;
                s = partes[1];
            }

            int palabras = 1;
            // The suffix is removed before the number is parsed, so "40010x2" reads two words
            // starting at 40010.
            if (s.EndsWith("x2"))
            {
                palabras = 2;
                s = s.Substring(0, s.Length - 2);
            }

            // Zero and negative numbers are rejected, and invariant culture keeps parsing
            // independent of locale.
            if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int numero) || numero <= 0)
                return false;

            byte funcion;
            int direccion;
            if (numero >= 40001 && numero <= 49999)
            {
                funcion = 3;
                // Example: "40010" gives offset 9, so 40001 maps to offset 0.
                direccion = numero - 40001;
            }
            else if (numero >= 30001 && numero <= 39999)
            {
                funcion = 4;
                direccion = numero - 30001;
            }
            else if (numero <= 9999)
            {
                funcion = 3;
                // Unlike the ranges above, the number is used as the offset without subtracting
                // one.
                direccion = numero;
            }
            else
            {
                // Values from 10000 to 30000 and above 49999 are rejected.
                return false;
            }

            // The offset is at most 9998 here, so the cast cannot overflow.
            r = new RegistroModbus(unidad, funcion, (ushort)direccion, palabras);
            return true;
        }
    }
}
