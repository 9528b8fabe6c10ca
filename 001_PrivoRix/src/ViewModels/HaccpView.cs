/*
 * These classes wrap HaccpService records as display rows, turning raw values into text and
 * picking brushes from Paleta for colour cues. Each row receives one record through an init
 * property and computes every other property when it is read. None of them raise change
 * notifications except BpmRow, which is observable and editable, and whose two flags are kept from
 * both being true by change hooks.
 */
using System;

namespace PrivoRix.ViewModels
{
    public class PeligroRow
    {
        public Services.HaccpService.Peligro P { get; init; } = null!;
        public string Etapa => P.Etapa;
        public string Producto => P.Producto.Length > 0 ? P.Producto : "Todos";
        public string Tipo => Services.HaccpService.NombreTipo(P.Tipo);
        public string Peligro => P.Texto;
        public string Riesgo => $"{P.Severidad} × {P.Probabilidad} = {P.Riesgo}";
        public Avalonia.Media.IBrush RiesgoFg => P.EsSignificativo ? Paleta.Rojo : Paleta.Gris;
        /// <summary>
        /// EsPcc is nullable: null means the question is still unanswered, shown as "Falta
        /// responder" in amber rather than as yes or no.
        /// </summary>
        public string EsPcc => P.EsPcc == true ? "PCC" : P.EsPcc == false ? "No" : "Falta responder";
        public Avalonia.Media.IBrush EsPccFg => P.EsPcc == true ? Paleta.Rojo : P.EsPcc == false ? Paleta.Gris : Paleta.Ambar;
        /// <summary>
        /// Prefers the linked point name, falls back to the control measure, and shows a dash when
        /// both are empty.
        /// </summary>
        public string Control => P.Punto.Length > 0 ? P.Punto
            : (P.MedidaControl.Length > 0 ? P.MedidaControl : "—");
    }

    public class PccRow
    {
        public Services.HaccpService.ResumenPcc R { get; init; } = null!;
        public string Etapa => R.P.Etapa;
        public string Punto => R.P.Nombre;
        public string Limite => R.P.RangoTxt;
        public string Peligro => R.P.PccPeligro.Length > 0 ? R.P.PccPeligro : "—";
        public string Frecuencia => R.P.PccFrecuencia;
        public string Accion => R.P.PccAccion;
        public string Registros => R.Registros.ToString();
        public string Fuera => R.Fuera.ToString();
        /// <summary>
        /// Red as soon as one out-of-limit reading exists; zero keeps the normal text brush.
        /// </summary>
        public Avalonia.Media.IBrush FueraFg => R.Fuera > 0 ? Paleta.Rojo : Paleta.Texto;
        /// <summary>
        /// A null last date means the point has no readings yet.
        /// </summary>
        public string Ultimo => R.Ultimo is DateTime t ? t.ToString("dd-MM HH:mm") : "sin registros";
    }

    public class DesviacionRow
    {
        public Services.HaccpService.Desviacion D { get; init; } = null!;
        public string Fecha => D.Fecha.ToString("dd-MM HH:mm");
        public string Punto => D.Punto;
        public string Orden => D.Numero is long n ? $"N° {n}" : "—";
        public string Producto => D.Producto.Length > 0 ? D.Producto : "—";
        public string Detalle => D.Detalle;
        public string Lotes => D.Lotes.Length > 0 ? D.Lotes : "—";
        /// <summary>
        /// Closed deviations show only the first phrase of the disposition name: text before any
        /// colon, then before any parenthesis, trimmed and lowercased, so "Destruir (lote):
        /// detalle" becomes "destruir".
        /// </summary>
        public string Estado => D.EstaAbierta
            ? "Abierta · producto retenido"
            : "Cerrada · "
              + Services.HaccpService.NombreDisposicion(D.Disposicion)
                  .Split(':')[0].Split('(')[0].Trim().ToLowerInvariant();
        public Avalonia.Media.IBrush EstadoFg => D.EstaAbierta ? Paleta.Rojo : Paleta.Verde;
        public bool Abierta => D.EstaAbierta;
        /// <summary>
        /// Empty for open deviations, since cause, action and person exist only once closed.
        /// </summary>
        public string Cierre => D.EstaAbierta ? "" : $"{D.Causa} → {D.Accion} ({D.Quien})";
    }

    // ── Fila editable de la lista de verificación ───────────────────────
    public partial class BpmRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public Services.HaccpService.ItemBpm I { get; init; } = null!;
        // tri-estado: cumple, no cumple o sin anotar
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _cumple;
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool _noCumple;
        [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string _observacion = "";
        public string Area => I.Area;
        public string Item => I.Item + (I.Frecuencia == "SEMANAL" ? " (semanal)" : "");
        public string Quien { get; init; } = "";
        /// <summary>
        /// True when either flag is set.
        /// </summary>
        public bool Anotado => Cumple || NoCumple;
        partial void OnCumpleChanged(bool value) { if (value) NoCumple = false; }
        partial void OnNoCumpleChanged(bool value) { if (value) Cumple = false; }
    }

    public class CumplimientoRow
    {
        public Services.HaccpService.CumplimientoArea C { get; init; } = null!;
        public string Area => C.Area;
        public string Pct => C.Pct is double p ? p.ToString("0", InvComun.Cl) + " %" : "—";
        /// <summary>
        /// 95 and above is green, 80 up to below 95 is amber, below 80 is red; for example 92 gives
        /// amber, and no percentage gives gray.
        /// </summary>
        public Avalonia.Media.IBrush PctFg => C.Pct is double p
            ? (p >= 95 ? Paleta.Verde : p >= 80 ? Paleta.Ambar : Paleta.Rojo)
            : Paleta.Gris;
        public string Detalle => $"{C.Cumple} de {C.Registros}";
    }

    public class RetiroHaccpRow
    {
        public Services.HaccpService.Retiro R { get; init; } = null!;
        public string Numero => $"N° {R.Numero}";
        public string Tipo => R.Tipo == "REAL" ? "Retiro real" : "Simulacro";
        public string Lote => R.Lote + " · " + R.Producto;
        public string Fecha => R.Iniciado.ToString("dd-MM-yyyy HH:mm");
        /// <summary>
        /// A null duration means the recall has not finished.
        /// </summary>
        public string Tiempo => R.Minutos is double m
            ? Services.FabricaService.Duracion(m) : "en curso";
        /// <summary>
        /// Shows at most one decimal and drops a trailing zero, so 100.0 appears as "100 %".
        /// </summary>
        public string Ubicado => R.Pct is double p ? p.ToString("0.#", InvComun.Cl) + " %" : "—";
        /// <summary>
        /// A null approval means the recall is still running, shown in amber.
        /// </summary>
        public string Resultado => R.Aprobado is bool a
            ? (a ? "Aprobado" : "No cumple la meta")
            : "En curso";
        public Avalonia.Media.IBrush ResultadoFg => R.Aprobado is bool a
            ? (a ? Paleta.Verde : Paleta.Rojo) : Paleta.Ambar;
        public bool EnCurso => R.EnCurso;
    }
}
