using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.Services;

/// <summary>Las vistas del orden "Industria" (carta Gantt, currículum técnico), calculadas a partir
/// del registro: lo planificado/producido de <c>plan_produccion</c>, los lotes de cada etapa
/// (<c>etapa_lote</c>), el reloj de centros (<c>centro_evento</c>) y las fichas técnicas
/// (<c>etapas_ficha</c>).<para/>
/// No guarda nada: si falta un dato (un centro sin máquina del Gantt, etc.) la pantalla se lo
/// dice y ofrece la alternativa, sin inventar cifras.</summary>
public static partial class IndustriaService
{
    /// <summary>Rendimiento de un producto: lo pedido, lo producido y la merma.</summary>
    public sealed partial record Rinde
    {
        /// <summary>
        /// Units match Pedido and Producido; Pct ignores it. Pct is zero when nothing was ordered,
        /// so zero or negative Pedido never divides; 50 produced of 40 ordered gives 125.
        /// </summary>
        public double Merma { get; init; } = Merma;

        /// <summary>% cumplido.</summary>
        public double Pct => Pedido > 0 ? Producido / Pedido * 100 : 0;
    }
}
