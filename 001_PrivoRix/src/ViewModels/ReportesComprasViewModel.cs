using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;

namespace PrivoRix.ViewModels
{
    /// <summary>Una fila del cuadro «MES POR AÑO» (3 años).</summary>
    public class FilaComparativoCompras
    {
        /// <summary>
        /// Month name, or the label of the totals row when EsTotal is set.
        /// </summary>
        public string Mes { get; init; } = "";
        /// <summary>
        /// Values arrive already formatted as text; the three columns are three consecutive years.
        /// </summary>
        public string Anio1 { get; init; } = "";
        public string Anio2 { get; init; } = "";
        public string Anio3 { get; init; } = "";
        public bool EsTotal { get; init; }
    }

    /// <summary>Una fila de los cuadros por «% RECUPERADO» y «% NO RECUPERADO» (nombre → monto).</summary>
    public class FilaDosColumnas
    {
        public string Nombre { get; init; } = "";
        public string Monto { get; init; } = "";
        /// <summary>
        /// Marks the closing total row so the view can style it differently.
        /// </summary>
        public bool EsTotal { get; init; }
    }
}
