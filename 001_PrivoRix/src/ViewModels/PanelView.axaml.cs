/*
 * Defines row types for a daily timeline panel. EventoJornada turns its Hecho and Activo flags
 * into footer text, brushes and opacity. PasoJornada holds numbered steps whose title or text may
 * be empty.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public class EventoJornada
    {
        public string Clave { get; init; } = "";
        public string Titulo { get; init; } = "";
        public string Hora { get; init; } = "";
        public bool Hecho { get; init; }
        public bool Activo { get; init; }

        /// <summary>
        /// Pie checks Hecho first, while Fondo and Tinta check Activo first, so an event that is
        /// both shows its Hora on blue.
        /// </summary>
        public string Pie => Hecho ? Hora : (Activo ? "Toca para marcar" : "—");
        public Avalonia.Media.IBrush Fondo =>
            Activo ? new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#0067C0")) : (Hecho ? Paleta.FondoVerde : Paleta.FondoGris);
        public Avalonia.Media.IBrush Tinta =>
            Activo ? Avalonia.Media.Brushes.White : (Hecho ? Paleta.Verde : Paleta.Gris);
        /// <summary>
        /// Only events that are neither done nor active are dimmed.
        /// </summary>
        public double Opacidad => (!Hecho && !Activo) ? 0.75 : 1.0;
    }

    public class PasoJornada
    {
        public int Numero { get; init; }
        public string Titulo { get; init; } = "";
        public string Texto { get; init; } = "";

        /// <summary>
        /// Both strings default to "", so these stay false unless a value is given.
        /// </summary>
        public bool TieneTitulo => Titulo.Length > 0;
        public bool TieneTexto => Texto.Length > 0;
    }
}
