using System.Globalization;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Estándar vs. real: qué debió costar cada orden según los estándares del sistema
/// (mermas, máquina, subcontrato, otros) y qué costó de verdad, causa por causa.
/// Los minutos estándar de cada etapa salen de <see cref="RendimientoService.EstandarOrdenEtapa"/>.
/// </summary>
public static class CostoEstandarService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Tarifa estándar: el promedio de operarios activos con costo cargado
    /// (la misma que usa el costeo de producción al vender).</summary>
    public static double TarifaEstandar(Microsoft.Data.Sqlite.SqliteConnection cn) =>
        Db.Scalar<double>(cn,
            "SELECT IFNULL(AVG(costo_hora), 0) FROM fabrica_operarios WHERE activo = 1 AND costo_hora > 0");

    /// <summary>Una orden cruzada estándar vs. real, ya desglosada por causa.</summary>
    /// <param name="PorCausa">Diferencia (real − estándar) de cada causa; positivo = sobrecosto.</param>
    public sealed record Orden(
        long OrdenId, long Numero, DateTime Terminada, string Cliente, string Productos,
        double Valor, double Estandar, double Real,
        IReadOnlyDictionary<string, double> PorCausa, int EtapasSinEstandar)
    {
        public double Diferencia => Math.Round(Real - Estandar, 0);
        /// <summary>
        /// Null when the standard is 0, so the view can show no percentage rather than divide by
        /// zero.
        /// </summary>
        public double? DiferenciaPct => Estandar > 0 ? Diferencia / Estandar * 100.0 : null;

        /// <summary>Margen contra el valor de venta con el costo estándar (referencia).</summary>
        public double MargenEstandar => Valor > 0 ? (Valor - Estandar) / Valor * 100.0 : 0;
        /// <summary>Margen contra el valor de venta con el costo real.</summary>
        public double MargenReal => Valor > 0 ? (Valor - Real) / Valor * 100.0 : 0;

        /// <summary>
        /// Causes of 0.5 or less are ignored, so savings and rounding noise are never named as the
        /// main cause. With no overrun it shows "—".
        /// </summary>
        public string CausaPrincipal =>
            PorCausa.Where(c => c.Value > 0.5).OrderByDescending(c => c.Value)
                .Select(c => c.Key).FirstOrDefault() ?? "—";
    }

    /// <summary>Agregado del periodo por producto (o combinación de productos).</summary>
    public sealed record PorProducto(string Producto, int Ordenes, double Estandar, double Real)
    {
        public double Diferencia => Real - Estandar;
        public double? Pct => Estandar > 0 ? Diferencia / Estandar * 100.0 : null;
    }

    /// <summary>Causas del sobrecosto/ahorro, en el orden del reporte.</summary>
    public static readonly string[] Causas =
        [ "Mermas", "Eficiencia de mano de obra", "Tarifa de mano de obra", "Máquina", "Subcontrato", "Otros gastos" ];

    /// <summary>Órdenes terminadas en el periodo, cruzadas entre estándar y real.</summary>
    public static List<Orden> Periodo(DateTime desde, DateTime hasta)
    {
        using var cn = Db.Open();
        // Dates are compared as the first ten characters of the "yyyy-MM-dd" text, so both ends of
        // the range are whole days and included.
        var ids = Db.Query(cn, @"SELECT id FROM produccion_ordenes WHERE IFNULL(borrado,0) = 0 AND estado = 'TERMINADO'
                                   AND substr(terminada_en,1,10) BETWEEN $d AND $h ORDER BY terminada_en DESC",
            new("$d", desde.ToString("yyyy-MM-dd", Inv)), new("$h", hasta.ToString("yyyy-MM-dd", Inv)))
            .Select(r => Convert.ToInt64(r["id"])).ToList();

        var res = new List<Orden>();
        foreach (var id in ids)
        {
            // Orders with no cost record are left out, so the list can be shorter than the ids
            // found.
            var o = DeOrden(cn, id);
            if (o != null) res.Add(o);
        }
        return res;
    }

    /// <summary>Una orden cruzada. Null si no hay costo de la orden.</summary>
    public static Orden? DeOrden(long ordenId)
    {
        using var cn = Db.Open();
        return DeOrden(cn, ordenId);
    }

    private static Orden? DeOrden(Microsoft.Data.Sqlite.SqliteConnection cn, long ordenId)
    {
        // The cost is looked up before the header, so orders without a cost never hit the header
        // query.
        var c = FabricaService.Costo(ordenId, null);
        if (c == null) return null;     // sin costo: no hay nada real que comparar

        var cab = Db.Query(cn, @"SELECT o.numero, IFNULL(o.terminada_en, o.fecha) AS t,
                                      (SELECT GROUP_CONCAT(p.nombre, ' · ') FROM produccion_ordenes_detalle d JOIN productos p ON p.id = d.producto_id WHERE d.orden_id = o.id) AS productos
                                 FROM produccion_ordenes o WHERE o.id = $o",
            ("$o", ordenId)).First();

        double tarifaEst = TarifaEstandar(cn);
        var etapas = FabricaService.Etapas(cn);
        var centroDe = IndustriaService.CentroDeEtapas(cn);
        var centros = IndustriaService.Centros(cn).ToDictionary(c => c.Id);
        var productos = PerfilesFabricaService.EtapasDeOrden(cn, ordenId, etapas);

        double merma = Db.Scalar<double>(cn,
            "SELECT IFNULL(SUM(cantidad * costo_unit), 0) FROM produccion_mermas WHERE orden_id = $o AND estado = 'VIGENTE' AND IFNULL(borrado,0) = 0",
            ("$o", ordenId));

        double manoObraEst = 0, manoObraReal = 0, eficiencia = 0, tarifa = 0;
        double maquinaEst = 0, maquinaReal = 0;
        int sinEstandar = 0;

        foreach (var e in productos)
        {
            // A nivel etapa se suman todos los operarios que trabajaron en ella
            var de = c.Tiempos.Where(t => t.Etapa == e.Nombre).ToList();
            double minutos = de.Sum(t => t.Minutos);
            double costoHora = de.Sum(t => t.Costo);
            double estandar = RendimientoService.EstandarOrdenEtapa(cn, ordenId, e.Id);

            var centro = centroDe.TryGetValue(e.Id, out long centroId) && centros.TryGetValue(centroId, out var cen) ? cen : null;
            // External centres are skipped here, so their time adds no labour or machine cost;
            // they are costed as subcontracts further down.
            if (centro?.EsExterno == true) continue;

            manoObraReal += costoHora;

            // An unset standard or a zero standard rate makes the standard equal the actual labour
            // cost, so the stage adds nothing to efficiency or rate. It is counted as lacking a
            // standard only if time was logged.
            if (estandar <= 0 || tarifaEst <= 0)
            {
                if (minutos > 0) sinEstandar++;
                manoObraEst += costoHora;       // sin estándar: el estándar es lo que costó
            }
            else
            {
                // The split is exact: efficiency plus rate equals actual cost minus standard cost
                // for the stage. Example: standard 60 min, actual 90 min costing 1,800, rate
                // 1,000/h gives a standard of 1,000, efficiency of 500 and rate of 300.
                manoObraEst += estandar / 60.0 * tarifaEst;
                // Eficiencia: minutos de más (o de menos) contra el estándar, a tarifa estándar.
                eficiencia += (minutos - estandar) / 60.0 * tarifaEst;
                // Tarifa: lo que costaron los minutos reales contra la tarifa estándar.
                tarifa += costoHora - minutos / 60.0 * tarifaEst;
            }

            // Máquina: el costo es por centro, NO por operario; se toma el operario con más minutos.
            if (centro != null && centro.CostoHora > 0)
            {
                // Machine time is the busiest operator's total, not the sum, because several
                // operators can share one centre at once. Example: operators with 40 and 25
                // minutes give 40 machine minutes, not 65. With no time rows the value is 0.
                double minutosReales = de.GroupBy(t => t.Operario).Select(g => g.Sum(t => t.Minutos)).DefaultIfEmpty(0).Max();
                // With no stage standard the base is the actual machine time, so the machine
                // variance for that stage is 0.
                double minutosBase = estandar > 0 ? estandar : minutosReales;   // base: estándar de la etapa o tiempo real
                maquinaEst += minutosBase / 60.0 * centro.CostoHora;
                maquinaReal += minutosReales / 60.0 * centro.CostoHora;
            }
        }

        // Subcontrato: cada línea contra lo que el centro cobra (centros.costo_externo).
        // Si el centro no dejó tarifa externa, el estándar es el costo mismo de la línea.
        var subcontratos = SubcontratosService.DeOrden(cn, ordenId);
        double subReal = subcontratos.Sum(s => s.Costo);
        double subEst = subcontratos.Sum(s =>
            centroDe.TryGetValue(s.EtapaId, out long cid) && centros.TryGetValue(cid, out var cen) && cen.CostoExterno > 0
                ? cen.CostoExterno : s.Costo);

        // Only expenses with a positive Id are counted.
        double otrosReal = c.OtrosCostos.Where(x => x.Id > 0).Sum(x => x.Monto);

        // Each cause is rounded on its own, so the causes can differ from Diferencia by a few
        // units of rounding.
        var porCausa = new Dictionary<string, double>
        {
            ["Mermas"] = Math.Round(merma, 0),
            ["Eficiencia de mano de obra"] = Math.Round(eficiencia, 0),
            ["Tarifa de mano de obra"] = Math.Round(tarifa, 0),
            ["Máquina"] = Math.Round(maquinaReal - maquinaEst, 0),
            ["Subcontrato"] = Math.Round(subReal - subEst, 0),
            ["Otros gastos"] = Math.Round(otrosReal, 0),
        };

        // Scrap and other expenses appear only in the actual total, so their full amounts count as
        // overrun. Materials sit on both sides and never cause a gap.
        double estandarTotal = c.Materiales + manoObraEst + maquinaEst + subEst;
        double realTotal = c.Materiales + merma + manoObraReal + maquinaReal + subReal + otrosReal;

        return new Orden(
            ordenId, Convert.ToInt64(cab["numero"]),
            DateTime.TryParse(Convert.ToString(cab["t"], Inv), Inv, DateTimeStyles.None, out var t) ? t : DateTime.Today,
            c.Cliente, Convert.ToString(cab["productos"]) ?? "",
            c.Valor, Math.Round(estandarTotal, 0), Math.Round(realTotal, 0),
            porCausa, sinEstandar);
    }

    /// <summary>Agrupa las órdenes por producto (o combinación de productos).</summary>
    public static List<PorProducto> ResumenPorProducto(IEnumerable<Orden> ordenes)
    {
        // Orders are grouped by their exact joined product text, so the same products in a
        // different order form a separate group.
        return ordenes.GroupBy(o => o.Productos).Select(g => new PorProducto(
            g.Key, g.Count(), g.Sum(o => o.Estandar), g.Sum(o => o.Real)))
            .OrderByDescending(p => p.Diferencia).ToList();
    }
}
