using Avalonia.Media;
using PrivoRix.Services;
using System;
using System.Linq;

namespace PrivoRix.ViewModels
{
    /// <summary>Modo de falla: columnas de FMEA (S, O, D, NPR) con el número coloreado por riesgo y la acción correctiva si hay.</summary>
    public class AmfeRow
    {
        public AmfeService.Fila F {get;init;} = null!;
        /// <summary>
        /// Empty product or stage is skipped, so a single value shows without a separator.
        /// </summary>
        public string Donde=>string.Join(" · ",new[]{F.Producto,F.Etapa}.Where(x=>x.Length>0));
        public string Modo=>F.Modo;
        public string Efecto=>F.Efecto;
        public string Causa=>F.Causa;
        public string Sod=>$"{F.S} · {F.O} · {F.D}";
        public string Npr=>F.Npr.ToString();
        /// <summary>
        /// Any risk other than "Alto" or "Medio", including empty, shows green.
        /// </summary>
        public IBrush NprFg=>F.Riesgo is "Alto"?Paleta.Rojo:F.Riesgo is "Medio"?Paleta.Ambar:Paleta.Verde;
        public string Accion=>F.Accion.Length>0?F.Accion+(F.Responsable.Length>0?" ("+F.Responsable+")":""):"—";
        /// <summary>
        /// Reduction is integer percent, truncated: NPR 200 to 50 gives "50 (75 % menos)". Max(1,
        /// …) avoids division by zero when the NPR is 0.
        /// </summary>
        public string Despues=>F.Npr2 is int n1?$"{n1} ({(F.Npr-n1)*100/Math.Max(1,F.Npr)} % menos)":"—";
        /// <summary>
        /// A closed entry shows "Cerrado" even if it is marked priority.
        /// </summary>
        public string Estado=>!F.Abierto?"Cerrado":F.Prioritario?"Actuar":"Abierto";
        public IBrush EstadoFg=>F.Abierto?(F.Prioritario?Paleta.Rojo:Paleta.Ambar):Paleta.Gris;
    }
}
