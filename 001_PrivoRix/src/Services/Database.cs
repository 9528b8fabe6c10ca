using System;
using System.IO;
using Microsoft.Data.Sqlite;
using PrivoRix.Services;

namespace PrivoRix.Services
{
    public class Database
    {
        private static string ObtenerRutaDB()
        {
            // Apunta a /data del proyecto
            string carpetaProyecto = AppDomain.CurrentDomain.BaseDirectory;
            // Normalizar rutas de Windows (\) a Linux (/)
            string? rutaRaiz = Directory.GetParent(carpetaProyecto)?.Parent?.Parent?.Parent?.FullName?.Replace("\\", "/");

            // If any level has no parent, rutaRaiz is null and Path.Combine throws. RutaArchivo
            // turns that into "".
            string carpetaData = Path.Combine(rutaRaiz!, "data").Replace("\\", "/");
            string rutaDB = Path.Combine(carpetaData, "gescom.db").Replace("\\", "/");

            if (!Directory.Exists(carpetaData))
                Directory.CreateDirectory(carpetaData);

            return rutaDB;
        }

        private static string ObtenerStringConexion()
        {
            string ruta = ObtenerRutaDB();
            bool existe = File.Exists(ruta);
            // A missing file only shows the dialog, and the connection string is still returned.
            if (!existe)
            {
                var dialog = new PrivoRix.Views.DiagnosticoDialog(
                    "Base de Datos No Encontrada",
                    "No se encontró la base de datos en:\n" + ruta,
                    "cp src/gescom.db /data/gescom.db", "08A.png", 157
                );
                dialog.ShowDialog(null);
            }
            
            string conexion = $"Data Source={ruta}";
            return conexion;
        }

        /// <summary>
        /// Ruta absoluta del archivo de base de datos (/data/gescom.db del proyecto).
        /// Útil para copias de seguridad desde el programa.
        /// </summary>
        public static string RutaArchivo()
        {
            try { return ObtenerRutaDB(); }
            catch { return ""; }
        }
    }
}
