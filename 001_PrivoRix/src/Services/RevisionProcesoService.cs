using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.Services;

/// <summary>
/// Lo que el dueño tiene que mirar del camino de fabricación: no las cifras puestas una por una,
/// sino lo que NO calza. Una receta a la que le falta un pasito, una máquina que pide más de lo que
/// dan las horas, un control sin rango, etapas que nadie sabe hacer, unidades que no casan.
///
/// Cada hallazgo trae qué hacer y, cuando puede, el sitio donde se arregla: al tocarlo el editor se
/// abre ahí mismo y el dueño corrige sin perder lo que ya había puesto.
///
/// Solo MIRA. No toca una fila: deja al dueño la decisión.
/// </summary>
public static class RevisionProcesoService
{
    /// <summary>Cómo de grave. Error: el camino no se puede programar bien ni costear. Advertencia: se
    /// puede fabricar pero el costo o los plazos van a salir mal. Dato: no es error, es información útil.</summary>
    public const string Error = "ERROR", Advertencia = "ADVERTENCIA", Dato = "DATO";

    /// <summary>La sección del editor donde se corrige: al tocar el hallazgo el editor se abre en esa
    /// sección con esa fila terminada.</summary>
    public const string AccMaquina = "MAQUINA", AccTiempo = "TIEMPO", AccReceta = "RECETA",
        AccProductos = "PRODUCTOS", AccControl = "CONTROL", AccProveedor = "PROVEEDOR",
        AccHabilidades = "HABILIDADES", AccTareas = "TAREAS", AccNinguna = "";

    /// <summary>Cada cosa a mirar. Orden: lo que descuadra antes de lo que informa. EtapaId/ProductoId
    /// dicen dónde corregir; sin ellos el hallazgo es solo un aviso del camino entero.</summary>
    public sealed record Hallazgo(string Nivel, string Titulo, string Detalle, string Accion,
        long? EtapaId = null, long? ProductoId = null, long? CentroId = null, long? PuntoId = null)
    {
        /// <summary>
        /// Any severity that is not Error or Advertencia sorts last, after warnings.
        /// </summary>
        public int Orden => Nivel switch { Error => 0, Advertencia => 1, _ => 2 };
    }

    /// <summary>Revisa un camino. Devuelve los hallazgos ya ordenados.
    /// Las fechas se comparan con el formato yyyy-MM-dd que guarda SQLite.</summary>
    public static List<Hallazgo> Revisar(long perfilId, DateTime? hoy = null)
    {
        var h = new List<Hallazgo>();
        // Hoy y los 30 días hacia atrás: la carga que se le está pidiendo a la máquina. Las cantidades
        // del camino son por día; las órdenes son por pedido, así que hay que repartirlas antes de
        // comparar, en 22 días de planta.
        var hoy2 = (hoy ?? DateTime.Today).Date;
        // The date is formatted with the invariant culture so it compares as text with the
        // yyyy-MM-dd prefix stored in the orders table.
        var desde = hoy2.AddDays(-30).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var pasos = EditorProcesoService.Pasos(perfilId);

        using var cn = Db.Open();

        // With no steps there is nothing else to check. Every later finding depends on the steps,
        // so the method returns this single finding.
        if (pasos.Count == 0)
        {
            h.Add(new(Error, "El camino no tiene etapas",
                "Agrega la primera etapa con «+».", AccNinguna));
            return h;
        }

        // Cuánto demora cada etapa de cada producto: para mirar carga y para las habilidades ya no
        // hay que abrir cada etapa.
        var estandares = Db.Query(cn,
            "SELECT etapa_id, producto_id, minutos FROM fabrica_estandar")
            .Select(r => (etapa: Convert.ToInt64(r["etapa_id"]),
                          producto: Convert.ToInt64(r["producto_id"]),
                          minutos: Convert.ToDouble(r["minutos"])))
            .ToList();
        var productos = PerfilesFabricaService.ProductosDe(perfilId);
        // With no skills recorded anywhere, the per-step skill warning is skipped. This avoids
        // flagging every step on a plant that does not use skills.
        var hayHabilidades = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_habilidades") > 0;

        // --- Cada etapa por dentro: lo que le falta ---
        foreach (var s in pasos)
        {
            var e = s.Etapa;

            if (s.Centro is null)
                h.Add(new(Advertencia, $"«{e.Nombre}» no tiene máquina ni puesto",
                    "Sin máquina no se programa con su capacidad real ni se mide su OEE.",
                    AccMaquina, EtapaId: e.Id));
            else
            {
                if (!s.Centro.Activo)
                    h.Add(new(Error, $"«{e.Nombre}» usa una máquina inactiva ({s.Centro.Nombre})",
                        "Elige otra máquina o vuelve a activar esa.", AccMaquina,
                        EtapaId: e.Id, CentroId: s.Centro.Id));
                if (s.Centro.EsExterno && s.Centro.ProveedorId is null)
                    h.Add(new(Error, $"«{e.Nombre}» se hace afuera pero no tiene proveedor",
                        $"Indica quién hace «{s.Centro.Nombre}» (Máquinas y puestos).",
                        AccProveedor, EtapaId: e.Id, CentroId: s.Centro.Id));
            }

            // A per-product time counts only if every product has a positive time for this step.
            // If even one product is missing its time, the step falls back to its own standard
            // time.
            bool tieneTiempo = productos.Count > 0 &&
                               productos.All(pr => estandares.Any(x => x.etapa == e.Id && x.producto == pr.ProductoId && x.minutos > 0));
            // Steps done outside the plant are exempt, since their time is not planned here.
            if (e.MinEstandar <= 0 && !tieneTiempo && s.Centro?.EsExterno != true)
                h.Add(new(Advertencia, $"«{e.Nombre}» no tiene tiempo",
                    "Sin tiempo estándar no hay costo de mano de obra ni programación. Anota cuántos minutos toma por unidad.",
                    AccTiempo, EtapaId: e.Id));

            // Sin tareas la pauta queda muda: en la etapa se ve el nombre y chao.
            if (s.Tareas.Count == 0)
                h.Add(new(Dato, $"«{e.Nombre}» no tiene tareas",
                    "En la planta se verá solo el nombre de la etapa. Agrega el paso a paso para que cualquiera lo haga igual.",
                    AccTareas, EtapaId: e.Id));

            // Un control con mínimo mayor que máximo no aprueba nada: mejor avisar antes de programar un lote.
            foreach (var c in s.Controles.Where(c => c.EsMedida))
            {
                // An inverted range makes every measurement fail. The continue skips the no-range
                // check, which could not apply anyway because both limits are set.
                if (c.Minimo is double mn && c.Maximo is double mx && mn > mx)
                {
                    h.Add(new(Error, $"El control «{c.Nombre}» tiene el mínimo mayor que el máximo",
                        $"{N(mn)} a {N(mx)} {c.Unidad}: ninguna medida podría aprobar.", AccControl,
                        EtapaId: e.Id, PuntoId: c.Id));
                    continue;
                }
                // Una medida sin rango no dice nada: ni apruebo ni rechazo.
                if (c.Minimo is null && c.Maximo is null)
                    h.Add(new(Error, $"El control «{c.Nombre}» no tiene rango",
                        "Una medida necesita su mínimo o su máximo para saber si aprueba.", AccControl,
                        EtapaId: e.Id, PuntoId: c.Id));
            }

            // Nadie sabe hacerla por su cuenta: si falta el especialista, la etapa para. No se avisa en
            // las etapas que se hacen afuera.
            if (hayHabilidades &&
                Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_habilidades WHERE etapa_id = $e AND nivel >= 2",
                    ("$e", e.Id)) == 0 &&
                s.Centro?.EsExterno != true)
                h.Add(new(Advertencia, $"Nadie sabe hacer «{e.Nombre}» solo",
                    "No hay ningún operario autónomo ni instructor en esta etapa: si falta el aprendiz, la etapa para.",
                    AccHabilidades, EtapaId: e.Id));
        }

        // --- El camino en su conjunto: cuellos de botella ---
        if (productos.Count == 0)
            h.Add(new(Advertencia, "Ningún producto usa este camino",
                "Asígnale sus productos: así sus órdenes pasan por estas etapas.", AccProductos));

        foreach (var pr in productos)
        {
            var rid = ProduccionService.RecetaActiva(cn, pr.ProductoId);
            if (rid is null)
                h.Add(new(Advertencia, $"«{pr.Producto}» no tiene receta",
                    "Sin receta no se descuentan los insumos ni se sabe su costo.",
                    AccReceta, ProductoId: pr.ProductoId));
            else
            {
                var insumos = ProduccionService.Insumos(cn, rid.Value);
                foreach (var i in insumos)
                {
                    // The product itself is left out of the search, so only a loop through a
                    // different input is reported as circular.
                    if (i.InsumoId != pr.ProductoId &&
                        ProduccionService.UsaAlProducto(cn, i.InsumoId, pr.ProductoId, null))
                        h.Add(new(Error, $"Receta circular en «{pr.Producto}»",
                            $"«{i.Nombre}» lleva, en su propia receta, a «{pr.Producto}»: no se puede fabricar ninguno de los dos.",
                            AccReceta, ProductoId: pr.ProductoId));
                    // Sin costo se calcula como si no existiera, así que el margen sale más alto de lo que es.
                    if (ProduccionService.RecetaActiva(cn, i.InsumoId) is null && i.CostoUnit <= 0)
                        h.Add(new(Advertencia, $"«{i.Nombre}» no tiene costo",
                            $"El costo de «{pr.Producto}» sale incompleto. Anota cuánto cuesta el insumo.",
                            AccReceta, ProductoId: pr.ProductoId));
                    // Masa con cuenta, o volúmenes con masa: la unidad de la receta y la del insumo no casan.
                    if (i.UnidadReceta.Length > 0 && i.Unidad.Length > 0 &&
                        Tipo(i.UnidadReceta) != Tipo(i.Unidad))
                        h.Add(new(Advertencia, $"Unidades que no calzan en «{pr.Producto}»",
                            $"La receta pide «{i.Nombre}» en {i.UnidadReceta} y el insumo se maneja en {i.Unidad}: revisa la cantidad o la unidad.",
                            AccReceta, ProductoId: pr.ProductoId));
                }

                // La receta sale por cada unidad del producto: la suma de la masa de los insumos es el peso
                // de la unidad. Si los insumos, aun todos pasados a kilos, suman menos que una unidad del
                // producto, hay masa que no está: el agua de la receta es el caso clásico.
                // Se avisa, no se corrige.
                var uProd = RendimientoService.UnidadDe(cn, pr.ProductoId);
                // The mass-balance check runs only when the product and every input are measured
                // by mass, so all of them can be turned into kilos. An empty input list would sum
                // to zero, so the count test skips that case.
                if (Tipo(uProd) == "masa" && insumos.Count > 0 &&
                    insumos.All(i => Tipo(i.Unidad) == "masa"))
                {
                    double masa = insumos.Sum(i => AKilos(i.Cantidad, i.Unidad));
                    double unKg = AKilos(1, uProd);
                    // The 3% margin allows for rounding in the recipe. For example, a 1 kg unit
                    // whose inputs total 0.95 kg is flagged, while 0.98 kg is not. A zero total is
                    // skipped, since it means the quantities were never filled in, not that mass
                    // is missing.
                    if (masa > 0 && masa < unKg * 0.97)
                        h.Add(new(Advertencia, $"En «{pr.Producto}» sale más de lo que entra",
                            $"Por cada {N(unKg)} kg de producto entran {N(masa)} kg de insumos. Si se agrega agua u otro ingrediente, súmalo a la receta; si no, revisa las cantidades o el rendimiento.",
                            AccReceta, ProductoId: pr.ProductoId));
                }
            }
        }

        // Only in-house, active machines with hours per day count toward capacity. External work
        // and inactive machines cannot be measured in hours.
        var cargas = pasos
            .Where(p => p.Centro is { EsExterno: false, Activo: true } && p.Centro.HorasDia > 0)
            .Select(p =>
            {
                // El tiempo estándar promedio de esta etapa entre sus productos: lo que demora hacer una unidad.
                double minEt = productos
                    .Select(pr => estandares.FirstOrDefault(x => x.etapa == p.Etapa.Id && x.producto == pr.ProductoId).minutos)
                    .Where(m => m > 0).DefaultIfEmpty(p.Etapa.MinEstandar).Average();
                // A step with no time at all counts as unlimited, and it is dropped on the next
                // line. This keeps it from being picked as the bottleneck. For example, 8 h a day
                // at 4 minutes per unit gives 8 × 60 / 4 = 120 units a day.
                return (p,
                        unidadesAlDia: minEt > 0 ? p.Centro!.HorasDia * 60.0 / minEt : double.PositiveInfinity);
            })
            .Where(x => !double.IsInfinity(x.unidadesAlDia))
            .ToList();

        if (cargas.Count > 0)
        {
            // The step with the fewest units per day sets how much the whole route can produce.
            var cuello = cargas.MinBy(x => x.unidadesAlDia);
            var pedidoAlDia = 0.0;
            var ids = productos.Select(p => p.ProductoId).ToList();
            // With no products, nothing can be counted as ordered, and the IN list would come out
            // empty. Only product ids from the profile, all numbers, are put into the SQL text.
            if (ids.Count > 0)
                pedidoAlDia = Db.Scalar<double?>(cn,
                    $@"SELECT SUM(d.cantidad_pedida) FROM produccion_ordenes o JOIN produccion_ordenes_detalle d ON d.orden_id = o.id
                                                      WHERE IFNULL(o.borrado,0) = 0 AND o.estado <> 'ANULADO' AND substr(o.fecha,1,10) >= $d AND d.producto_id IN ({string.Join(",", ids)})",
                    ("$d", desde)) is { } sum ? sum / 22.0 : 0; // repartido en los 22 días de planta del mes
            // The small margin keeps an order that matches capacity exactly, apart from
            // floating-point noise, from being reported as a shortfall.
            if (pedidoAlDia > cuello.unidadesAlDia * 1.0001)
                h.Add(new(Advertencia, $"«{cuello.p.Etapa.Nombre}» no alcanza lo que se pide",
                    $"Con {cuello.p.Centro!.Nombre} ({N(cuello.p.Centro.HorasDia)} h al día) salen unas {N(cuello.unidadesAlDia)} al día y se están pidiendo {N(pedidoAlDia)}. Suma horas, un turno o una segunda máquina.",
                    AccMaquina, EtapaId: cuello.p.Etapa.Id, CentroId: cuello.p.Centro.Id));
            else
                h.Add(new(Dato, $"El paso que limita es «{cuello.p.Etapa.Nombre}»",
                    $"Hasta unas {N(cuello.unidadesAlDia)} al día con {cuello.p.Centro!.Nombre}" +
                    (pedidoAlDia > 0 ? $"; se piden {N(pedidoAlDia)} al día: alcanza." : "."),
                    "", EtapaId: cuello.p.Etapa.Id));
        }

        // The sort is stable, so findings of the same severity keep the order in which they were
        // found.
        return h.OrderBy(x => x.Orden).ToList();
    }

    // Kg y g son masa; l, ml, cc y m3 son volumen; todo lo demás, pieza contada.
    private static readonly HashSet<string> Masa = new(StringComparer.OrdinalIgnoreCase)
    { "kg", "g", "gr", "kilo", "kilos", "gramo", "gramos", "kgs" };
    private static readonly HashSet<string> Volumen = new(StringComparer.OrdinalIgnoreCase)
    { "lt", "l", "ml", "litro", "litros", "cc", "m3" };
    /// <summary>
    /// Units are trimmed and compared without regard to case. Any unit not listed, including an
    /// empty one, counts as a counted piece.
    /// </summary>
    private static string Tipo(string u) =>
        Masa.Contains(u.Trim()) ? "masa" : Volumen.Contains(u.Trim()) ? "volumen" : "cuenta";

    /// <summary>
    /// Anything that is not a gram spelling is taken as kilos already. So 500 g becomes 0.5, and 2
    /// kg stays 2.
    /// </summary>
    private static double AKilos(double cantidad, string u) =>
        u.Trim().ToLowerInvariant() is "g" or "gr" or "gramo" or "gramos" ? cantidad / 1000.0 : cantidad;

    // Para los textos: el separador con formato local (coma chilena).
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// Values of 100 and above are shown without decimals, and smaller ones with up to one decimal.
    /// </summary>
    private static string N(double v) => v.ToString(v >= 100 ? "#,##0" : "#,##0.#", Cl);
}
