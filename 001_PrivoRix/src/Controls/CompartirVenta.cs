using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using PrivoRix.Services;

namespace PrivoRix.Controls;

/// <summary>Mandar un documento al cliente: archivo, WhatsApp o correo.
/// Un solo lugar para los tres, para que todas las pantallas ofrezcan lo mismo.
/// El archivo se genera con los mismos datos que se imprimen.
/// El mensaje nunca se arma aca, viene de EnvioDocumento.</summary>
public static class CompartirVenta
{
    private static DocumentoVenta.Venta? Leer(long ventaId) => DocumentoVenta.Leer(ventaId);

    /// <summary>El documento como archivo aparte. Devuelve la ruta, o null y por qué falló.</summary>
    public static Task<(string? ruta, string nombre)> ArchivoAsync(long ventaId)
        => DocumentoVenta.ArchivoAsync(ventaId);

    /// <summary>Teléfonos y correo del cliente, tal como están en la ficha (puede venir más de uno).</summary>
    public static (List<string> tel, string email) Contacto(long clienteId)
    {
        // A missing or unknown client gives empty contacts instead of querying.
        if (clienteId <= 0) return (new List<string>(), "");
        try
        {
            using var cn = Data.Db.Open();
            var r = Data.Db.Query(cn,
                "SELECT IFNULL(telefono,'') AS t, IFNULL(email,'') AS e FROM clientes WHERE id = $id",
                ("$id", clienteId)).FirstOrDefault();
            // A missing row or a database error gives no phone numbers and an empty email, so the
            // menu still opens.
            return r is null
                ? (new List<string>(), "")
                : (EnvioDocumento.Telefonos(r["t"] as string), (r["e"] as string ?? "").Trim());
        }
        catch { return (new List<string>(), ""); }
    }

    /// <summary>Abre la carpeta del archivo con él seleccionado.</summary>
    public static void MostrarEnCarpeta(string ruta)
    {
        try
        {
            // On macOS "open -R" reveals the file in Finder. On Windows, explorer /select opens
            // the folder with the file selected. Other systems do nothing.
            if (OperatingSystem.IsMacOS()) Process.Start("open", new[] { "-R", ruta });
            else if (OperatingSystem.IsWindows()) Process.Start("explorer.exe", "/select,\"" + ruta + "\"");
        }
        catch (Exception ex) { Bitacora.Escribir("CompartirVenta: mostrar en carpeta", ex); }
    }

    /// <summary>Descargar / WhatsApp (cada teléfono) / correo, más &ldquo;Ver documento&rdquo; si
    /// se entrega. Es el menú de enviar.</summary>
    /// <param name="ver">Si se indica, la opción &ldquo;Ver documento&rdquo; abre lo propio
    /// de quien llama.</param>
    /// <param name="textoVer">Rótulo de esa opción, para no mentir: a veces es descargar.</param>
    public static OpcionesEnvio Opciones(long ventaId, Action<string, bool> avisar, string? textoVer = null, Func<Task>? ver = null)
    {
        // The sale and the contacts are read once when the menu is built. Each action uses that
        // snapshot.
        var v = Leer(ventaId);
        var (tels, email) = Contacto(v?.ClienteId ?? 0);
        return new OpcionesEnvio
        {
            TextoVer = textoVer ?? "Ver documento",
            Ver = ver,
            Descargar = async () =>
            {
                var (ruta, nombre) = await ArchivoAsync(ventaId);
                // On failure, the second value holds the reason shown to the user.
                if (ruta is null) { avisar(nombre ?? "No se pudo descargar.", true); return; }
                MostrarEnCarpeta(ruta);
                avisar("Guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta), false);
            },
            Telefonos = tels,
            WhatsApp = async tel =>
            {
                var (ruta, nombreDoc, _, mensaje) = await PreparadoAsync();
                if (ruta is not null) avisar(EnvioDocumento.WhatsApp(tel, mensaje, ruta), false);
            },
            Email = email,
            Correo = async servicio =>
            {
                var (ruta, nombreDoc, asunto, mensaje) = await PreparadoAsync();
                if (ruta is not null) avisar(EnvioDocumento.Correo(servicio, email, asunto, mensaje, ruta), false);
            },
        };

        // The file is generated again for each WhatsApp or email action. Subject and message come
        // from EnvioDocumento, so every screen sends the same text.
        async Task<(string? ruta, string nombreDoc, string asunto, string mensaje)> PreparadoAsync()
        {
            var (ruta, nombre) = await ArchivoAsync(ventaId);
            if (ruta is null) { avisar(nombre ?? "No se pudo preparar el documento.", true); return (null, "", "", ""); }
            var nombreDoc = EnvioDocumento.NombreDocumento(v?.Tipo ?? "", v?.Folio ?? "", ventaId);
            var (asunto, mensaje) = EnvioDocumento.MensajeDocumento(v?.Cliente ?? "", nombreDoc, v?.Total ?? 0);
            return (ruta, nombreDoc, asunto, mensaje);
        }
    }

    public static void Mostrar(Control ancla, long ventaId, Action<string, bool> avisar)
        => MenuEnvio.Mostrar(ancla, Opciones(ventaId, avisar));
}
