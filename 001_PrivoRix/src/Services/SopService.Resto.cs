using PrivoRix.Data;

namespace PrivoRix.Services;

public static partial class SopService
{
    /// <summary>
    /// El plan de cada familia (los productos con receta agrupados por su categoría) en los meses de
    /// <see cref="Meses"/>. Los meses pasados muestran lo que se vendió y se produjo de verdad, y el
    /// error de lo que se había fijado. Desde el mes en curso: la demanda fijada o, si no, el promedio
    /// de los 3 meses cerrados anteriores; la producción fijada o, si no, la que deja el stock en el
    /// objetivo (la cobertura en días de la demanda del mes). El stock se proyecta desde el de hoy;
    /// del mes en curso solo cuenta lo que falta vender y producir.
    /// </summary>
    public static List<Familia> Plan(long sucursalId, DateTime hoy)
    {
        var dia = hoy.Date;
        var actual = Mes(dia);
        var meses = Meses(dia);
        var fisico = InventarioIndustriaService.Disponibles(sucursalId, dia).ToDictionary(d => d.ProductoId, d => d.Fisico);
        using var cn = Db.Open();
        var productos = Fabricados(cn);
        var demanda = DemandaReal(cn, meses[0], actual.AddMonths(1));
        var producido = ProduccionReal(cn, meses[0], actual.AddMonths(1));
        var fijados = new Dictionary<(string, string), (double? Dem, double? Pro)>();
        foreach (var r in Db.Query(cn, "SELECT familia, mes, demanda, produccion FROM fabrica_sop WHERE IFNULL(borrado,0) = 0 AND mes >= $d",
                     ("$d", M(meses[0]))))
            fijados[((Convert.ToString(r["familia"]) ?? "").Trim().ToLowerInvariant(), Convert.ToString(r["mes"]) ?? "")] =
                (r["demanda"] != null ? Convert.ToDouble(r["demanda"]) : null, r["produccion"] != null ? Convert.ToDouble(r["produccion"]) : null);
        var coberturas = Db.Query(cn, "SELECT familia, cobertura_dias FROM fabrica_sop_familias WHERE IFNULL(borrado,0) = 0")
            .ToDictionary(r => Convert.ToString(r["familia"]) ?? "", r => Convert.ToDouble(r["cobertura_dias"]));

        var plan = new List<Familia>();
        foreach (var g in productos.GroupBy(p => p.Familia).OrderBy(g => g.Key, StringComparer.CurrentCulture))
        {
            var ids = g.Select(p => p.Id).ToList();
            var clave = g.Key.Trim().ToLowerInvariant();
            double Dem(DateTime m) => ids.Sum(id => demanda.GetValueOrDefault((id, M(m))));
            double Pro(DateTime m) => ids.Sum(id => producido.GetValueOrDefault((id, M(m))));
            double Venta(DateTime m) => g.Sum(p => demanda.GetValueOrDefault((p.Id, M(m))) * p.Neto);

            // La mezcla es la parte de cada producto en lo vendido de la ventana; sin ventas, partes iguales.
            var porProducto = ids.ToDictionary(id => id, id => meses.Where(m => m <= actual).Sum(m => Math.Max(0, demanda.GetValueOrDefault((id, M(m))))));
            var total = porProducto.Values.Sum();
            var mezcla = ids.ToDictionary(id => id, id => total > 0 ? porProducto[id] / total : 1.0 / ids.Count);
            var unidad = g.GroupBy(p => p.Unidad).OrderByDescending(u => u.Count()).First().Key;
            var precio = g.Sum(p => mezcla[p.Id] * p.Neto);
            double stockHoy = g.Where(p => p.ControlaStock).Sum(p => fisico.GetValueOrDefault(p.Id));
            var cobertura = coberturas.TryGetValue(clave, out var c) ? c : CoberturaPorDefecto;
            var pronostico = Enumerable.Range(1, 3).Sum(i => Math.Max(0, Dem(actual.AddMonths(-i)))) / 3;

            var filas = new List<MesSop>();
            var stock = stockHoy;
            foreach (var m in meses)
            {
                var fx = fijados.GetValueOrDefault((clave, M(m)));
                double? demReal = m <= actual ? Dem(m) : null;
                double? proReal = m <= actual ? Pro(m) : null;
                if (m < actual)
                {
                    filas.Add(new MesSop
                    {
                        Mes = m, EsPasado = true, DemandaReal = demReal, ProduccionReal = proReal,
                        Demanda = fx.Dem ?? demReal ?? 0, DemandaFijada = fx.Dem.HasValue,
                        Produccion = fx.Pro ?? proReal ?? 0, ProduccionFijada = fx.Pro.HasValue,
                        Venta = Venta(m),
                        // El error de lo acordado: cuánto se alejó de lo que de verdad se vendió.
                        Error = fx.Dem is { } acordado && demReal is > 0 ? Math.Abs(acordado - demReal.Value) / demReal.Value : null,
                    });
                    continue;
                }
                var dem = fx.Dem ?? pronostico;
                var objetivo = dem / DateTime.DaysInMonth(m.Year, m.Month) * cobertura;
                var demFalta = m == actual ? Math.Max(0, dem - (demReal ?? 0)) : dem;
                var hecho = m == actual ? proReal ?? 0 : 0;
                var pro = fx.Pro ?? hecho + Math.Max(0, objetivo + demFalta - stock);
                var inicio = stock;
                stock = inicio + Math.Max(0, pro - hecho) - demFalta;
                filas.Add(new MesSop
                {
                    Mes = m, EsPasado = false, DemandaReal = demReal, ProduccionReal = proReal,
                    Demanda = dem, DemandaFijada = fx.Dem.HasValue, Produccion = pro, ProduccionFijada = fx.Pro.HasValue,
                    StockInicio = inicio, StockFin = stock, Objetivo = objetivo,
                    Venta = m == actual ? Venta(m) : 0,
                });
            }
            plan.Add(new Familia(g.Key, ids, unidad, precio, cobertura, stockHoy, mezcla, filas));
        }
        return plan;
    }
}
