using PrivoRix.Data;

namespace PrivoRix.Services;

public static partial class SopService
{
    /// <summary>
    /// Las horas de planta que pide la producción acordada de cada mes que viene (todas las
    /// familias), contra las horas que dan los centros propios en un mes. La producción de la
    /// familia se reparte entre sus productos según su mezcla; cada producto pide, por unidad, los
    /// minutos estándar de cada etapa de su perfil que tiene centro propio.
    /// </summary>
    public static Capacidad CapacidadPlan(IReadOnlyList<Familia> plan, DateTime hoy)
    {
        var meses = Meses(hoy.Date).Where(m => m >= Mes(hoy.Date)).ToList();
        var horas = new double[meses.Count];
        using var cn = Db.Open();
        var etapas = FabricaService.Etapas(cn);
        var etCentro = IndustriaService.CentroDeEtapas(cn);
        var centros = IndustriaService.Centros(cn).Where(c => !c.EsExterno).ToDictionary(c => c.Id);
        foreach (var f in plan)
        {
            // Horas por unidad de la familia: la mezcla pondera a cada producto.
            double porUnidad = 0;
            foreach (var (prod, peso) in f.Mezcla)
            {
                var ets = PerfilesFabricaService.PerfilDeProducto(cn, prod) is long prf
                    ? PerfilesFabricaService.EtapasDePerfil(cn, prf, etapas) : etapas;
                foreach (var e in ets)
                    if (etCentro.TryGetValue(e.Id, out long cid) && centros.ContainsKey(cid))
                        porUnidad += peso * RendimientoService.MinutosPorUnidad(cn, e.Id, prod) / 60.0;
            }
            foreach (var m in f.Futuros)
            {
                int i = meses.IndexOf(m.Mes);
                if (i >= 0) horas[i] += m.Produccion * porUnidad;
            }
        }
        // Un mes tiene 52/12 semanas.
        double horasMes = centros.Values.Sum(c => c.HorasSemana) * 52.0 / 12.0;
        return new Capacidad(meses, horas.Select(h => Math.Round(h, 1)).ToList(), horasMes);
    }
}
