using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PrivoRix.Controls
{
    /// <summary>
    /// Base de las áreas de dibujo propio: colores tomados de los recursos del
    /// tema activo, texto formateado y acortado para que quepa, y zonas
    /// sensibles con su acción.
    /// </summary>
    public abstract class DibujoBase : Control
    {
        /// <summary>
        /// Number and text formatting use Chilean Spanish whatever the system culture is.
        /// </summary>
        protected static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
        /// <summary>
        /// Clickable rectangles paired with an action name; subclasses fill and read it.
        /// </summary>
        protected readonly List<(Rect r, string accion)> Zonas = new();

        protected DibujoBase()
        {
            ClipToBounds = true;
            // Los recursos y el pincel resuelven según el tema ACTIVO: sin esto,
            // CLARO↔OSCURO no se notan hasta el siguiente pintado casual.
            ActualThemeVariantChanged += (_, _) => InvalidateVisual();
        }

        /// <summary>Al pasar el mouse, la punta dice el texto de la zona sensible que hay debajo.</summary>
        protected override void OnPointerMoved(Avalonia.Input.PointerEventArgs e)
        {
            base.OnPointerMoved(e);
            var p = e.GetPosition(this);
            string? texto = null;
            // La última zona agregada es la que quedó dibujada encima.
            for (int i = Zonas.Count - 1; i >= 0 && texto == null; i--)
                if (Zonas[i].r.Contains(p)) texto = Zonas[i].accion;
            if (!Equals(ToolTip.GetTip(this), texto))
                ToolTip.SetTip(this, texto);
        }

        // Recurso del tema activo; si no existe o no es pincel, el de reserva.
        protected IBrush Recurso(string clave, IBrush d)
            => this.TryFindResource(clave, ActualThemeVariant, out var v) && v is IBrush b ? b : d;

        protected IBrush Tinta => Recurso("TextoPrincipal", Brushes.Black);
        protected IBrush Tenue => Recurso("TextoTenue", Brushes.Gray);
        protected IBrush Guia => Recurso("LineaSuave", Brushes.LightGray);
        /// <summary>
        /// Unlike the others, this fallback builds a new brush on every read.
        /// </summary>
        protected IBrush Superficie => Recurso("SuperficieSuave", new SolidColorBrush(Color.Parse("#F3F4F6")));
        protected bool Oscuro => ActualThemeVariant == ThemeVariant.Dark;

        protected static FormattedText Texto(string t, double tam, IBrush c, bool bold = false)
            => new(t, Cl, FlowDirection.LeftToRight,
                   new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.SemiBold : FontWeight.Normal),
                   tam, c);

        /// <summary>
        /// An unparseable hex string falls back to SteelBlue instead of throwing.
        /// </summary>
        protected static Color Col(string hex)
            => Color.TryParse(hex, out var c) ? c : Colors.SteelBlue;

        protected static IBrush Pincel(string hex, double op = 1) => new SolidColorBrush(Col(hex), op);

        /// <summary>Texto acortado para que entre en el ancho dado (con «…»).</summary>
        protected static FormattedText Cabe(string t, double tam, IBrush c, double ancho, bool negrita = false)
        {
            var t0 = Texto(t, tam, c, negrita);
            // Strings of two characters or fewer come back whole even when they overflow, since
            // cutting one would leave a single character plus the ellipsis.
            if (t0.Width <= ancho || t.Length <= 2) return t0;
            // Search bounds: at least one character kept, at most Length-1, since the full string
            // is already known not to fit.
            int lo = 1, hi = t.Length - 1;
            FormattedText? mejor = null;
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                // Trailing spaces are trimmed before the ellipsis so it sits against the last
                // visible character.
                var prueba = Texto(t[..mid].TrimEnd() + "…", tam, c, negrita);
                // Width grows with the prefix length, so binary search works: on a fit, keep it
                // and try longer; otherwise shorten.
                if (prueba.Width <= ancho) { mejor = prueba; lo = mid + 1; }
                else hi = mid - 1;
            }
            // When not even one character plus the ellipsis fits, that shortest form is still
            // returned, so the result may be wider than the width asked for.
            return mejor ?? Texto(t[..1] + "…", tam, c, negrita);
        }

        /// <summary>Duración formateada por Services.FabricaService.</summary>
        protected static string Horas(double minutos) => PrivoRix.Services.FabricaService.Duracion(minutos);
    }

    /// <summary>
    /// Grabador de órdenes de dibujo: las guarda en orden y las reproduce
    /// sobre el DrawingContext que se le pase.
    /// </summary>
    public sealed class Grabacion
    {
        /// <summary>
        /// The closures capture their arguments, so replay uses the objects passed at recording
        /// time in the same order.
        /// </summary>
        private readonly List<Action<DrawingContext>> _ops = new();

        public void DrawRectangle(IBrush? b, IPen? p, Rect r, double rx = 0, double ry = 0)
            => _ops.Add(dc => dc.DrawRectangle(b, p, r, rx, ry));

        public void FillRectangle(IBrush b, Rect r)
            => _ops.Add(dc => dc.FillRectangle(b, r));

        public void DrawLine(IPen p, Point a, Point z)
            => _ops.Add(dc => dc.DrawLine(p, a, z));

        public void DrawText(FormattedText t, Point p)
            => _ops.Add(dc => dc.DrawText(t, p));

        public void DrawGeometry(IBrush? b, IPen? p, Geometry g)
            => _ops.Add(dc => dc.DrawGeometry(b, p, g));

        public void Reproducir(DrawingContext dc)
        {
            // Replay does not clear the list, so the same recording can be played any number of
            // times.
            foreach (var op in _ops) op(dc);
        }

        public int Cuantas => _ops.Count;
    }
}
