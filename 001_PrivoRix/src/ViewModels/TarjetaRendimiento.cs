/*
 * Holds init-only display values for one card (title, reading text, optional chart, empty-state
 * text, target) and derives the flags a view binds to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public class TarjetaRendimiento
    {
        public string Titulo { get; init; } = "";
        public string Lectura { get; init; } = "";
        public Grafico? Grafico { get; init; }
        public string Vacio { get; init; } = "Sin datos en el período.";
        public string Destino { get; init; } = "";
        /// <summary>
        /// True only when a chart is set and its HayDatos is true; a null chart gives false, so
        /// SinDatos becomes true.
        /// </summary>
        public bool HayGrafico => Grafico is { HayDatos: true };
        public bool SinDatos => !HayGrafico;
        public bool TieneDestino => Destino.Length > 0;
    }
}
