/*
 * Wraps instrument and calibration records from InstrumentosService as display rows, turning
 * dates, interval and location into text and choosing a status colour from Paleta; every property
 * rereads its wrapped record on each access.
 */
using Avalonia.Controls;
using Avalonia.Media;
using PrivoRix.Services;
using System.Linq;

namespace PrivoRix.ViewModels
{
    /// <summary>Una fila del expediente: un equipo de medición con su estado de vigencia calculado.</summary>
    public class InstrumentoRow
    {
        public InstrumentosService.Instrumento I {get;init;} = null!;
        public string Codigo=>I.Codigo;
        public string Nombre=>I.Nombre;
        public string Ubicacion=>I.Ubicacion.Length>0?I.Ubicacion:"—";
        public string Cada=>$"cada {I.CadaDias} días";
        public string Ultima=>I.Ultima?.ToString("dd-MM-yyyy")??"nunca";
        /// <summary>
        /// A missing next date shows "ya" rather than a blank.
        /// </summary>
        public string Proxima=>I.Proxima?.ToString("dd-MM-yyyy")??"ya";
        public string Estado=>I.Estado;
        /// <summary>
        /// Checks run in order, so an overdue instrument stays red even if Pronto is also set.
        /// </summary>
        public IBrush EstadoFg=>I.Vencido?Paleta.Rojo:I.Pronto?Paleta.Ambar:I.Activo?Paleta.Verde:Paleta.Gris;
    }
    /// <summary>Una fila del registro de calibraciones con el resultado traducido a texto.</summary>
    public class CalibracionRow
    {
        public InstrumentosService.Calibracion C {get;init;} = null!;
        public string Fecha=>C.Fecha.ToString("dd-MM-yyyy");
        /// <summary>
        /// When the lookup yields a null Texto, the raw result code is shown instead.
        /// </summary>
        public string Resultado=>InstrumentosService.Resultados.FirstOrDefault(r=>r.Codigo==C.Resultado).Texto??C.Resultado;
        /// <summary>
        /// Empty pieces are dropped before joining, so a zero cost or blank certificate leaves no
        /// stray separator.
        /// </summary>
        public string Detalle=>string.Join(" · ",new[]{C.Certificado.Length>0?"Certificado "+C.Certificado:"",C.Costo>0?"$"+InvComun.N0(C.Costo):"",C.Observacion,C.Quien}.Where(x=>x.Length>0));
    }
}
