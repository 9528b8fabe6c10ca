using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace PrivoRix.Services
{
    /// <summary>
    /// Cifrado de respaldos con clave escrita por un humano.
    /// Formato: "GESCOMC1" (8) + sal (16) + IV (16) + MAC-HMAC (32) + AES-256/CBC de lo demás.
    /// El MAC cubre el cuerpo cifrado y se comprueba antes de descifrar.
    /// </summary>
    public static class RespaldoCifrado
    {
        private static readonly byte[] Firma = Encoding.ASCII.GetBytes("GESCOMC1");
        /// <summary>
        /// The cost applies to each derivation, once per encryption or decryption.
        /// </summary>
        private const int Iteraciones = 200_000; // una sola vez al restaurar: fracción de segundo

        public static bool EsCifrado(string ruta)
        {
            try
            {
                using var fs = File.OpenRead(ruta);
                var cabecera = new byte[Firma.Length];
                // A file shorter than the 8-byte signature is treated as not encrypted.
                if (fs.Read(cabecera, 0, cabecera.Length) != cabecera.Length) return false;
                for (int i = 0; i < Firma.Length; i++)
                    if (cabecera[i] != Firma[i]) return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static void Cifrar(string origenPlano, string destino, string clave)
        {
            // A fresh salt per file means the same password yields different keys for each backup.
            var sal = RandomNumberGenerator.GetBytes(16);
            var (llaveAes, llaveMac) = DerivarLlaves(clave, sal);
            using var aes = Aes.Create();
            aes.KeySize = 256;
            aes.Key = llaveAes;
            aes.GenerateIV();
            // El cuerpo se cifra primero a un archivo aparte para calcular su
            // MAC; el destino se escribe después, cabecera y cuerpo.
            var cifrar = destino + ".parcial";
            try
            {
                using (var escritura = File.Create(cifrar))
                {
                    using (var crypto = aes.CreateEncryptor())
                    using (var cifrado = new CryptoStream(escritura, crypto, CryptoStreamMode.Write))
                    using (var lectura = File.OpenRead(origenPlano))
                        lectura.CopyTo(cifrado);
                }
                byte[] mac;
                using (var hmac = new HMACSHA256(llaveMac))
                using (var leerParcial = File.OpenRead(cifrar))
                    mac = hmac.ComputeHash(leerParcial);
                // The header is 8 + 16 + 16 + 32 = 72 bytes, written in the same order Descifrar
                // reads it.
                using (var salida = File.Create(destino))
                {
                    salida.Write(Firma, 0, Firma.Length);
                    salida.Write(sal, 0, sal.Length);
                    salida.Write(aes.IV, 0, aes.IV.Length);
                    salida.Write(mac, 0, mac.Length);
                    using (var leerParcial = File.OpenRead(cifrar))
                        leerParcial.CopyTo(salida);
                }
            }
            finally
            {
                // The intermediate ciphertext is removed even if writing the destination fails.
                if (File.Exists(cifrar)) File.Delete(cifrar);
            }
        }

        /// <summary>Null si quedó bien; si no, el motivo.</summary>
        public static string? Descifrar(string origenCifrado, string destinoPlano, string clave)
        {
            try
            {
                using var entrada = File.OpenRead(origenCifrado);
                var firma = new byte[Firma.Length];
                var sal = new byte[16];
                var iv = new byte[16];
                var mac = new byte[32];
                // A file shorter than the 72-byte header is rejected before any key is derived.
                if (entrada.Read(firma, 0, firma.Length) != firma.Length
                    || entrada.Read(sal, 0, sal.Length) != sal.Length
                    || entrada.Read(iv, 0, iv.Length) != iv.Length
                    || entrada.Read(mac, 0, mac.Length) != mac.Length)
                    return "El archivo no es un respaldo cifrado de Gescom.";
                var (llaveAes, llaveMac) = DerivarLlaves(clave, sal);
                // El MAC se calcula sobre el resto del archivo (el cuerpo
                // cifrado) y se compara en tiempo constante.
                byte[] huella;
                using (var hmac = new HMACSHA256(llaveMac))
                    huella = hmac.ComputeHash(entrada);
                if (!CryptographicOperations.FixedTimeEquals(mac, huella))
                    return "Clave incorrecta (o el archivo está dañado).";
                // Vuelve al comienzo del cuerpo para descifrarlo.
                entrada.Position = Firma.Length + sal.Length + iv.Length + mac.Length;
                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.Key = llaveAes;
                aes.IV = iv;
                using (var salida = File.Create(destinoPlano))
                using (var crypto = aes.CreateDecryptor())
                using (var cripto = new CryptoStream(entrada, crypto, CryptoStreamMode.Read))
                    cripto.CopyTo(salida);
                return null;
            }
            catch (System.Exception ex)
            {
                // A failure partway, such as a padding error, can leave a partial plaintext file,
                // which is deleted here.
                if (File.Exists(destinoPlano))
                {
                    try { File.Delete(destinoPlano); } catch { }
                }
                return "No se pudo descifrar el respaldo: " + ex.Message;
            }
        }

        // La llave AES y la del MAC salen de una sola derivación PBKDF2.
        private static (byte[] Aes, byte[] Mac) DerivarLlaves(string clave, byte[] sal)
        {
            using var kdf = new Rfc2898DeriveBytes(
                Encoding.UTF8.GetBytes(clave ?? ""), sal, Iteraciones, HashAlgorithmName.SHA256);
            // Consecutive GetBytes calls continue the same output: the first 32 bytes are the AES
            // key and the next 32 are the MAC key.
            return (kdf.GetBytes(32), kdf.GetBytes(32));
        }
    }
}
