using PrivoRix.Data;

namespace PrivoRix.Services;

// El consolidador que el informe "Compras y tendencias" llama: las compras del período de los
// socios que autorizaron el análisis (o de uno solo), por mes, por categoría, por producto y por
// cliente, con su cadencia y la tendencia frente al período anterior.
public static partial class PuntosInformes
{
    public static TendenciasPuntos Calcular(DateTime desde, DateTime hasta, long clienteId)
    {
        desde = desde.Date; hasta = hasta.Date;
        var socios = Socios(desde, hasta);
        var autorizados = socios.Where(s => s.Analisis && (clienteId == 0 || s.ClienteId == clienteId)).ToList();
        int sinAutorizacion = clienteId == 0 ? socios.Count(s => !s.Analisis) : 0;

        // El período anterior, del mismo largo, para comparar las categorías.
        var dias = (hasta - desde).Days + 1;
        var antesHasta = desde.AddDays(-1);
        var antesDesde = antesHasta.AddDays(1 - dias);

        var clientes = new List<FilaTendencia>();
        var porMes = new SortedDictionary<string, (int Compras, double Monto)>(StringComparer.Ordinal);
        var catAhora = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var catAntes = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        var productos = new Dictionary<string, (HashSet<long> Ventas, double Monto)>(StringComparer.OrdinalIgnoreCase);

        // Los meses del período van todos, aunque no tengan compras.
        for (var m = new DateTime(desde.Year, desde.Month, 1); m <= hasta; m = m.AddMonths(1))
            porMes[m.ToString("yyyy-MM")] = (0, 0);

        using var con = Db.Open();
        foreach (var s in autorizados)
        {
            var ventas = Db.Query(con, $@"SELECT v.id, v.fecha, v.total FROM ventas v
                 WHERE {FiltroCompras("$c")} AND UPPER(TRIM(IFNULL(v.estado_documento, ''))) <> 'ANULADO'
                   AND date(v.fecha) BETWEEN $d AND $h ORDER BY v.fecha",
                ("$c", s.ClienteId), ("$d", desde.ToString("yyyy-MM-dd")), ("$h", hasta.ToString("yyyy-MM-dd")));
            var fechas = new List<DateTime>();
            double monto = 0;
            foreach (var v in ventas)
            {
                var f = Dia(v["fecha"]);
                double total = Convert.ToDouble(v["total"] ?? 0.0);
                fechas.Add(f); monto += total;
                var clave = f.ToString("yyyy-MM");
                var acc = porMes.GetValueOrDefault(clave);
                porMes[clave] = (acc.Compras + 1, acc.Monto + total);
            }

            SumarDetalle(con, s.ClienteId, desde, hasta, catAhora, productos);
            SumarDetalle(con, s.ClienteId, antesDesde, antesHasta, catAntes, null);

            var cada = Frecuencia(fechas);
            DateTime? ultima = fechas.Count > 0 ? fechas.Max() : null;
            DateTime? proxima = ultima.HasValue && cada.HasValue ? ultima.Value.AddDays(Math.Round(cada.Value)) : null;
            clientes.Add(new FilaTendencia(s.ClienteId, s.Nombre, s.Rut, fechas.Count, monto,
                fechas.Count > 0 ? monto / fechas.Count : 0, cada, ultima, proxima,
                proxima.HasValue && proxima.Value.Date < DateTime.Today));
        }

        var listaProductos = productos
            .Select(p => new ProductoCompras(p.Key, p.Value.Ventas.Count, p.Value.Monto))
            .OrderByDescending(p => p.Veces).ThenByDescending(p => p.Monto).Take(10).ToList();
        double totalCat = catAhora.Values.Sum();
        var categorias = catAhora
            .Select(c => new CategoriaCompras(c.Key, c.Value, totalCat > 0 ? c.Value / totalCat * 100 : 0))
            .OrderByDescending(c => c.Monto).ToList();

        // Un solo cliente: su cadencia; todos: la de cada uno, promediada.
        double? cadaDias = clienteId != 0
            ? clientes.FirstOrDefault()?.CadaDias
            : clientes.Where(c => c.CadaDias.HasValue).Select(c => c.CadaDias!.Value).DefaultIfEmpty().Average() is var prom && prom > 0 ? prom : null;
        DateTime? proximaGeneral = clientes.Where(c => c.Proxima.HasValue).Select(c => c.Proxima).OrderBy(p => p).FirstOrDefault();

        return new TendenciasPuntos
        {
            Compras = clientes.Sum(c => c.Compras),
            Monto = clientes.Sum(c => c.Monto),
            CadaDias = cadaDias,
            Proxima = proximaGeneral,
            Tendencia = TextoTendencia(catAhora, catAntes, listaProductos),
            SinAutorizacion = sinAutorizacion,
            Meses = porMes.Select(m => new MesCompras(
                MesesCortos[int.Parse(m.Key[5..]) - 1] + " " + m.Key[..4], m.Value.Compras, m.Value.Monto)).ToList(),
            Categorias = categorias,
            Productos = listaProductos,
            Clientes = clientes.OrderByDescending(c => c.Monto).ToList(),
        };
    }

    /// <summary>Suma lo comprado por un cliente en el rango, por categoría y (si se pide) por producto.</summary>
    private static void SumarDetalle(Microsoft.Data.Sqlite.SqliteConnection con, long clienteId, DateTime desde, DateTime hasta,
        Dictionary<string, double> categorias, Dictionary<string, (HashSet<long> Ventas, double Monto)>? productos)
    {
        var filas = Db.Query(con, $@"SELECT v.id AS venta_id, d.subtotal,
                   COALESCE(NULLIF(p.nombre, ''), NULLIF(d.descripcion, ''), 'Sin nombre') AS producto,
                   COALESCE(NULLIF(c.nombre, ''), 'Sin categoría') AS categoria
              FROM ventas v
              JOIN ventas_detalles d ON d.venta_id = v.id
              LEFT JOIN productos p ON p.id = d.producto_id
              LEFT JOIN categorias c ON c.id = p.categoria_id
             WHERE {FiltroCompras("$c")} AND UPPER(TRIM(IFNULL(v.estado_documento, ''))) <> 'ANULADO'
               AND date(v.fecha) BETWEEN $d AND $h",
            ("$c", clienteId), ("$d", desde.ToString("yyyy-MM-dd")), ("$h", hasta.ToString("yyyy-MM-dd")));
        foreach (var f in filas)
        {
            double sub = Convert.ToDouble(f["subtotal"] ?? 0.0);
            var cat = Convert.ToString(f["categoria"]) ?? "Sin categoría";
            categorias[cat] = categorias.GetValueOrDefault(cat) + sub;
            if (productos is null) continue;
            var nombre = Convert.ToString(f["producto"]) ?? "Sin nombre";
            if (!productos.TryGetValue(nombre, out var p)) p = (new HashSet<long>(), 0);
            p.Ventas.Add(Convert.ToInt64(f["venta_id"]));
            productos[nombre] = (p.Ventas, p.Monto + sub);
        }
    }
}
