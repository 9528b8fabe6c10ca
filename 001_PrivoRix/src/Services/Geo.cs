using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Services
{
    // Punto y caja rectangular en lat/lng (grados).
    public readonly record struct GeoPunto(double Lat, double Lng);
    public readonly record struct GeoCaja(double Sur, double Oeste, double Norte, double Este)
    {
        // Diagonal de la caja en grados.
        public double Diagonal => Math.Sqrt(Math.Pow(Norte - Sur, 2) + Math.Pow(Este - Oeste, 2));
        public GeoPunto Centro => new((Sur + Norte) / 2, (Oeste + Este) / 2);

        // Amplía la caja un porcentaje (r = 0.1 → 10 % por lado), según sus dimensiones actuales.
        public GeoCaja Ampliar(double r)
        {
            // The margin scales with the box's own size. A box 2° tall with r = 0.1 gains 0.2° on
            // the south and north sides, and a negative r shrinks the box.
            double dy = (Norte - Sur) * r, dx = (Este - Oeste) * r;
            return new(Sur - dy, Oeste - dx, Norte + dy, Este + dx);
        }

        // True si el punto cae dentro de la caja (bordes incluidos).
        public bool Contiene(GeoPunto p) => p.Lat >= Sur && p.Lat <= Norte && p.Lng >= Oeste && p.Lng <= Este;

        // Caja envolvente de un montón de puntos. Si no hay ninguno, no hay caja.
        public static GeoCaja? De(IEnumerable<GeoPunto> puntos)
        {
            // The points are materialised once because the sequence is read four times below.
            var l = puntos.ToList();
            if (l.Count == 0) return null;
            return new GeoCaja(l.Min(p => p.Lat), l.Min(p => p.Lng), l.Max(p => p.Lat), l.Max(p => p.Lng));
        }
    }
}
