using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// La casilla de correo de la empresa para recibir DTE (la que reenvían los proveedores): cuántos
/// archivos esperan y retirarlos. Los XML del SII se importan al tiro como facturas de compra
/// (quedan en la Bandeja de facturas); los PDF y las fotos se guardan en la carpeta de la casilla
/// para leerlos desde Facturas. Cada archivo tomado se da por listo en la casilla, bien o mal.
/// </summary>
public static class BuzonFacturas
{
    private const string PrefDireccion = "casilla_facturas_direccion";

    /// <summary>Lo que dejó un retiro de la casilla.</summary>
    /// <param name="Archivos">Cuántos archivos se tomaron de la casilla.</param>
    /// <param name="NoLeidas">Cuántos de ellos no se pudieron leer (ni importar ni guardar).</param>
    /// <param name="Quedan">Cuántos siguen esperando en la casilla.</param>
    /// <param name="Texto">El resumen para el usuario ("" si no se tomó nada).</param>
    /// <param name="Error">El error de la casilla que cortó el retiro, si lo hubo.</param>
    public sealed record Resultado(int Archivos, int Importadas, int Guardados, int NoLeidas, int Quedan, string Texto, string? Error);

    /// <summary>La dirección de la casilla vista la última vez en este equipo ("" si nunca se vio).</summary>
    public static string DireccionRecordada()
    {
        try { return Prefs.GetTexto(PrefDireccion, ""); }
        catch { return ""; }
    }

    /// <summary>La carpeta donde quedan los PDF y las fotos que llegan a la casilla.</summary>
    public static string Carpeta =>
        Path.Combine(Path.GetDirectoryName(Db.DbPath) ?? ".", "casilla");

    /// <summary>
    /// Cuántos archivos esperan en la casilla y su dirección; si no se pudo preguntar, el motivo
    /// (y la dirección recordada).
    /// </summary>
    public static (int SinLeer, string Direccion, string? Error) Consultar()
    {
        var (pendientes, direccion, _, error) = NubeService.BuzonTomar(soloContar: true);
        if (error != null) return (0, DireccionRecordada(), error);
        Recordar(direccion);
        return (pendientes, direccion, null);
    }

    /// <summary>
    /// Retira hasta <paramref name="maximo"/> archivos de la casilla: importa los XML, guarda el
    /// resto y avisa a la casilla que cada uno quedó listo. <paramref name="avance"/> recibe cuántos
    /// van y cuántos se esperan.
    /// </summary>
    public static Resultado Retirar(string usuario, Action<int, int>? avance, int maximo)
    {
        int archivos = 0, importadas = 0, repetidas = 0, guardados = 0, noLeidas = 0, quedan = 0;
        string? error = null;
        for (int i = 0; i < Math.Max(1, maximo); i++)
        {
            var (pendientes, direccion, archivo, err) = NubeService.BuzonTomar(soloContar: false);
            if (err != null) { error = err; break; }
            Recordar(direccion);
            quedan = pendientes;
            if (archivo is null) { quedan = 0; break; }
            archivos++;
            avance?.Invoke(archivos, archivos + Math.Max(0, pendientes - 1));
            var (ok, nota, importada, repetida, guardado) = Procesar(archivo, usuario);
            if (!ok) noLeidas++;
            if (importada) importadas++;
            if (repetida) repetidas++;
            if (guardado) guardados++;
            try { NubeService.BuzonListo(archivo.Id, ok, nota); }
            catch (Exception e) { Bitacora.Escribir("Casilla: marcar listo", e); }
            quedan = Math.Max(0, pendientes - 1);
        }
        if (archivos > 0 && error == null)
        {
            // Lo que queda se cuenta al final: mientras se leía pudieron llegar más.
            var (pend, _, _, errCuenta) = NubeService.BuzonTomar(soloContar: true);
            if (errCuenta == null) quedan = pend;
        }

        var partes = new List<string>();
        if (importadas > 0) partes.Add(importadas == 1 ? "entró 1 factura" : $"entraron {importadas} facturas");
        if (repetidas > 0) partes.Add(repetidas == 1 ? "1 ya estaba" : $"{repetidas} ya estaban");
        if (guardados > 0) partes.Add(guardados == 1
            ? "1 PDF o foto quedó en la carpeta de la casilla para leerlo en Facturas"
            : $"{guardados} PDF o fotos quedaron en la carpeta de la casilla para leerlos en Facturas");
        if (noLeidas > 0) partes.Add(noLeidas == 1 ? "1 archivo no se pudo leer" : $"{noLeidas} archivos no se pudieron leer");
        string texto = archivos == 0 ? "" : "Casilla: " + string.Join(", ", partes) + ".";
        if (error != null) texto = (texto + " No se pudo seguir leyendo la casilla: " + error).Trim();
        return new Resultado(archivos, importadas, guardados, noLeidas, quedan, texto, error);
    }

    private static void Recordar(string direccion)
    {
        if (direccion.Length == 0) return;
        try { if (DireccionRecordada() != direccion) Prefs.SetTexto(PrefDireccion, direccion); }
        catch { }
    }

    /// <summary>Un archivo de la casilla: el XML se importa; el resto se guarda para leerlo en Facturas.</summary>
    private static (bool Ok, string Nota, bool Importada, bool Repetida, bool Guardado) Procesar(NubeService.ArchivoBuzon a, string usuario)
    {
        string nombre = NombreSeguro(a.Nombre);
        bool esXml = nombre.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                     || a.Tipo.Contains("xml", StringComparison.OrdinalIgnoreCase);
        try
        {
            if (esXml)
            {
                var tmp = Path.Combine(Path.GetTempPath(), "gescom-casilla-" + a.Id + ".xml");
                File.WriteAllBytes(tmp, a.Contenido);
                try
                {
                    var r = FacturaCompraService.Importar(new[] { tmp });
                    if (r.Importados > 0) return (true, "importada por " + usuario, true, false, false);
                    if (r.Duplicados > 0) return (true, "ya estaba", false, true, false);
                    return (false, "no es una factura", false, false, false);
                }
                finally { try { File.Delete(tmp); } catch { } }
            }
            Directory.CreateDirectory(Carpeta);
            var ruta = Path.Combine(Carpeta, nombre);
            for (int i = 2; File.Exists(ruta); i++)
                ruta = Path.Combine(Carpeta, $"{Path.GetFileNameWithoutExtension(nombre)} ({i}){Path.GetExtension(nombre)}");
            File.WriteAllBytes(ruta, a.Contenido);
            return (true, "guardado en el equipo", false, false, true);
        }
        catch (Exception e)
        {
            Bitacora.Escribir("Casilla: leer " + nombre, e);
            return (false, e.Message, false, false, false);
        }
    }

    private static string NombreSeguro(string nombre)
    {
        var n = Path.GetFileName((nombre ?? "").Trim());
        foreach (var c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        return n.Length > 0 ? n : "archivo";
    }
}
