using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Apoyos de la carga demo que usan las demás piezas: proveedores, unidades y clientes por su
/// nombre (se crean si faltan) y el avance de una orden por las etapas de su camino.
/// </summary>
public static partial class DemoIndustria
{
    // Id del proveedor por su razón social; si no está, se da de alta sin RUT.
    private static long ProveedorId(SqliteConnection cn, string nombre)
    {
        var id = Db.Scalar<long?>(cn, "SELECT id FROM proveedores WHERE razon_social = $n ORDER BY id LIMIT 1", ("$n", nombre));
        if (id is long ya) return ya;
        Db.Execute(cn, "INSERT INTO proveedores (rut, razon_social) VALUES ('', $n)", ("$n", nombre));
        return Db.LastInsertId(cn);
    }

    // Id de la unidad por su abreviatura (un, kg, lt, m); si no está, se crea con su nombre.
    private static long Uid(SqliteConnection cn, string abreviatura)
    {
        var nombre = abreviatura switch { "un" => "Unidad", "kg" => "Kilo", "lt" => "Litro", "m" => "Metro", _ => abreviatura };
        var id = Db.Scalar<long>(cn,
            "SELECT IFNULL((SELECT id FROM unidades WHERE lower(abreviatura) = lower($a) OR lower(nombre) = lower($n) LIMIT 1), 0)",
            ("$a", abreviatura), ("$n", nombre));
        if (id > 0) return id;
        Db.Execute(cn, "INSERT INTO unidades (nombre, abreviatura) VALUES ($n, $a)", ("$n", nombre), ("$a", abreviatura));
        return Db.LastInsertId(cn);
    }

    // Id del cliente por su razón social; si no está, se da de alta sin RUT.
    private static long ClienteId(string nombre)
    {
        using var cn = Db.Open();
        var id = Db.Scalar<long?>(cn, "SELECT id FROM clientes WHERE razon_social = $n ORDER BY id LIMIT 1", ("$n", nombre));
        if (id is long ya) return ya;
        Db.Execute(cn, "INSERT INTO clientes (rut, razon_social) VALUES ('', $n)", ("$n", nombre));
        return Db.LastInsertId(cn);
    }

    /// <summary>
    /// Hace las primeras <paramref name="etapas"/> etapas del camino de la orden (todas si son más),
    /// una tras otra desde <paramref name="inicio"/> y dentro de la jornada: cada etapa la trabaja un
    /// operario por lo que dice el estándar del producto para el lote (±20 %), y con
    /// <paramref name="conControles"/> se anotan al terminarla sus controles de calidad, con algún
    /// rechazo. Devuelve cuándo terminó la última etapa hecha.
    /// </summary>
    internal static DateTime TerminarOrdenDemo(long ordenId, Producto p, double lote, DateTime inicio, int etapas, bool conControles)
    {
        using var cn = Db.Open();
        var camino = PerfilesFabricaService.EtapasDeOrden(cn, ordenId, FabricaService.Etapas(cn, true));
        var ops = FabricaService.Operarios(cn, true).Select(o => o.Id).ToList();
        var puntos = conControles ? CalidadService.Puntos(cn, null, true) : new List<CalidadService.Punto>();
        long productoId = ProductoId(cn, p.Cod);
        // La semilla sale de la orden: la misma carga da los mismos tiempos y las mismas medidas.
        var rnd = new Random((int)(ordenId % int.MaxValue));
        var t = LocalHora(inicio);
        var termino = inicio;
        int k = 0;
        foreach (var e in camino.Take(Math.Max(0, etapas)))
        {
            // Sin operarios no hay quién anote el reloj: la etapa se da por hecha sin tiempo.
            if (ops.Count == 0) { OK(FabricaService.TerminarEtapa(ordenId, e.Id, false, t), "Terminar " + e.Nombre); continue; }
            long op = ops[(int)((ordenId + k++) % ops.Count)];
            double estandar = RendimientoService.MinutosPreparacion(cn, e.Id)
                              + lote * RendimientoService.MinutosPorUnidad(cn, e.Id, productoId);
            // Una etapa sin estándar (un taller externo, por ejemplo) igual toma su rato.
            double minutos = Math.Round(Math.Max(10, estandar) * (0.8 + rnd.NextDouble() * 0.4), 1);
            OK(FabricaService.Empezar(ordenId, e.Id, new[] { op }, t).Error, "Empezar " + e.Nombre);
            var fin = t.AddMinutes(minutos);
            OK(FabricaService.TerminarEtapa(ordenId, e.Id, false, fin), "Terminar " + e.Nombre);

            foreach (var pc in puntos.Where(x => x.EtapaId == e.Id))
            {
                // Una de cada doce medidas cae fuera de su rango: son las no conformidades de la demo.
                bool fuera = rnd.NextDouble() < 1.0 / 12;
                double? valor = null;
                bool? siNo = null;
                if (pc.EsMedida)
                {
                    var (mi, ma, _) = CalidadService.RangoPara(cn, pc.Id, productoId);
                    double lo = mi ?? (ma is { } m1 ? m1 * 0.9 : 0), hi = ma ?? (mi is { } m2 ? m2 * 1.1 : 1);
                    double ancho = Math.Max(hi - lo, 0.01);
                    valor = Math.Round(fuera
                        ? (rnd.NextDouble() < 0.5 && mi != null ? lo - ancho * (0.05 + rnd.NextDouble() * 0.15) : hi + ancho * (0.05 + rnd.NextDouble() * 0.15))
                        : lo + ancho * (0.1 + rnd.NextDouble() * 0.8), 2);
                }
                else siNo = !fuera;
                CalidadService.InspeccionarYRevisar(ordenId, pc.Id, valor, siNo, "", op, fin);
            }
            termino = fin;
            t = LocalHora(fin);
        }
        return termino;
    }
}
