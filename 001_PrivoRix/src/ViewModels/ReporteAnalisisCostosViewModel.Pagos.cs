/*
 * Holds one document's billed and owed amounts and its month, and groups documents per supplier
 * into a block whose totals are summed from its list on every read. Each amount has a text form
 * for display.
 */
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.ViewModels
{
    public class PagoDocumento
    {
        public string DocId       { get; init; } = "";
        public string Proveedor   { get; init; } = "";
        public string NumDoc      { get; init; } = "";
        public int    Mes         { get; init; }
        public double Facturado   { get; init; }
        public double Adeudado    { get; init; }
        /// <summary>
        /// Months outside 1 to 12, including the default 0, give an empty name instead of indexing
        /// out of range; month 3 reads entry 2 of MesesNombres.
        /// </summary>
        public string MesNombre   => Mes is >= 1 and <= 12
                                      ? ReporteAnalisisCostosViewModel.MesesNombres[Mes - 1] : "";
        public string FacturadoTexto => InvComun.N0(Facturado);
        public string AdeudadoTexto  => InvComun.N0(Adeudado);
    }

    public class PagoProveedorBloque
    {
        public string       Proveedor      { get; init; } = "";
        public List<PagoDocumento> Documentos { get; init; } = new();
        /// <summary>
        /// Recomputed from Documentos on each read, so an empty list gives 0 and later list changes
        /// show without caching.
        /// </summary>
        public double       TotalFacturado => Documentos.Sum(d => d.Facturado);
        public double       TotalAdeudado  => Documentos.Sum(d => d.Adeudado);
        public string TotalFacturadoTexto  => InvComun.N0(TotalFacturado);
        public string TotalAdeudadoTexto   => InvComun.N0(TotalAdeudado);
    }
}
