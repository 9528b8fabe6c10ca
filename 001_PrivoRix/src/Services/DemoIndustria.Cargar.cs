/*
 * Seeds a demo industrial plant through one SQLite connection and returns a one-line summary of
 * what was created. The industry descriptors from Rubros() drive a long loop that, for each one,
 * inserts its catalogue, stock, purchases, recipes, work centres, stages with tasks, routing
 * profiles, operators and quality points, then backdated finished orders and a few orders left in
 * progress. After the loop, shared steps add root causes to recent nonconformities, invoice old
 * finished orders inside an opened and closed cash register, place products in a warehouse, and
 * create indirect costs, kanban cards, MRP strategies and purchase orders. Later steps look up
 * rows created earlier, either through per-industry dictionaries or by product code, so the order
 * of the sections matters. The last seeding steps each run in their own try/catch, so one failure
 * only prints a console message.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrivoRix.Services;

/// <summary>
/// Carga una planta demo con rubros de industria distintos, para recorrer el módulo completo
/// del Taller: recetas, talleres externos, etapas con tareas y operarios, órdenes, calidad,
/// facturación y caja.
/// </summary>
public static partial class DemoIndustria
{
    /// <summary>Carga la planta demo. Devuelve un resumen para mostrar.</summary>
    public static string Cargar(DateTime? ahoraOpcional = null)
    {
        // An optional clock lets callers pin the demo to a chosen moment. `hoy` is the midnight
        // anchor for every backdated date below.
        var ahora = ahoraOpcional ?? DateTime.Now;
        var hoy = ahora.Date;
        // A fixed seed gives the same random sequence on every run, so the same calls in the same
        // order produce the same dates, lots and quantities.
        var rnd = new Random(20261009);
        // This single connection is used for all raw SQL and every LastInsertId read, and it is
        // disposed when the method returns.
        using var cn = PrivoRix.Data.Db.Open();

        // Only the company row with id 1 is rewritten. If that row is absent, the statement
        // changes nothing.
        PrivoRix.Data.Db.Execute(cn, @"UPDATE config_empresa SET nombre = 'Torrenex Demo Industria', nombre_fantasia = 'Demo Industria', rut = '11.111.111-1',
                         giro = 'Fabricación y servicios industriales (demostración)', direccion = 'Av. Industrial 1000, Osorno', ciudad_sii = 'OSORNO',
                         fono = '+56 64 200 0000', email = 'demo@planta-demo.example', iva = 0.19, validar_stock = 0,
                         modulos = 'tienda,produccion,crm,ot,fabrica,despiece,obras,industria' WHERE id = 1");
        Prefs.SetTexto("modulos_consola", "1");

        // `ordenes` counts the nine backdated finished orders per industry. `enPlanta` counts the
        // orders deliberately left open.
        int ordenes = 0, enPlanta = 0;
        // The same array is walked again in the kanban and strategy sections. Those sections look
        // products up by code, because `ids` exists only inside this loop.
        var rubros = Rubros();

        // ---- 1. Catálogo, inventario y etapas de cada rubro ----
        foreach (var r in rubros)
        {
            PrivoRix.Data.Db.Execute(cn, "INSERT INTO categorias (nombre, descripcion) VALUES ($n, 'Demo Industria')",
                [("$n", r.Nombre)]);
            // LastInsertId must run right after its INSERT on the same connection, or it returns
            // the wrong row.
            var cat = PrivoRix.Data.Db.LastInsertId(cn);

            // Maps each product code of this industry, both inputs and finished goods, to its row
            // id. Recipes, lots and stock updates all resolve codes through it.
            var ids = new Dictionary<string, long>();
            foreach (var i in r.Insumos)
            {
                // The supplier is resolved before the product insert; the returned id is not used
                // here.
                ProveedorId(cn, i.Proveedor);
                // costo_promedio is cost plus 19 percent, rounded to 2 decimals: a cost of 1000
                // stores 1190. Inputs carry no sale price.
                PrivoRix.Data.Db.Execute(cn, @"INSERT INTO productos (codigo, nombre, unidad_id, categoria_id, costo, costo_promedio, precio_venta, manejainventario, venta_online, activo)
                                 VALUES ($c, $n, $u, $cat, $co, $cp, 0, 1, 0, 1)",
                    [("$c", i.Cod), ("$n", i.Nombre), ("$u", Uid(cn, i.Unidad)), ("$cat", cat), ("$co", i.Costo), ("$cp", Math.Round(i.Costo * 1.19, 2))]);
                ids[i.Cod] = PrivoRix.Data.Db.LastInsertId(cn);
                // Each input starts with a provisional stock of 100000 so that the simulated
                // orders can consume it. The stock section near the end of the loop replaces it
                // with figures sized to the recipes.
                PrivoRix.Data.Db.Execute(cn, "INSERT INTO inventarios (producto_id, sucursal_id, stock) VALUES ($p, $s, 100000) ON CONFLICT (producto_id, sucursal_id) DO UPDATE SET stock = 100000",
                    [("$p", ids[i.Cod]), ("$s", Session.SucursalId)]);
            }

            // Compras a cada proveedor (alimenta el costo promedio de los insumos).
            foreach (var g in r.Insumos.GroupBy(i => i.Proveedor))
            {
                // Each purchase invoice buys 10 units of every input from that supplier, matching
                // the fixed quantity in the detail rows. For inputs costing 500 and 1200: neto
                // 17000, iva 3230, total 20230.
                var neto = g.Sum(i => i.Costo * 10);
                PrivoRix.Data.Db.Execute(cn, @"INSERT INTO compras_factura (fecha, rut_proveedor, razon_social_prov, folio, monto_neto, iva, total, pago, sucursal_id)
                                 VALUES ($f, '', $r, $fo, $n, $iv, $t, 'PAGADO', $s)",
                    [("$f", hoy.AddDays(-rnd.Next(25, 45)).ToString("yyyy-MM-dd", Inv)), ("$r", g.Key),
                     ("$fo", rnd.Next(10000, 99999).ToString(Inv)), ("$n", neto),
                     ("$iv", Math.Round(neto * 0.19)), ("$t", Math.Round(neto * 1.19)), ("$s", Session.SucursalId)]);
                var cid = PrivoRix.Data.Db.LastInsertId(cn);
                foreach (var i in g)
                    PrivoRix.Data.Db.Execute(cn, "INSERT INTO compras_factura_detalle (compra_id, producto_id, descripcion, cantidad) VALUES ($c, $p, $d, 10)",
                        [("$c", cid), ("$p", ids[i.Cod]), ("$d", i.Nombre)]);
            }

            // Productos terminados con costo calculado de su receta.
            foreach (var p in r.Productos)
            {
                // Recipe cost is the sum of quantity times input cost. A code missing from the
                // inputs adds 0. Example: (A, 2) at 300 plus (B, 0.5) at 1000 gives 1100.
                var costo = p.Receta.Sum(c => c.Item2 * (r.Insumos.FirstOrDefault(i => i.Cod == c.Item1)?.Costo ?? 0));
                PrivoRix.Data.Db.Execute(cn, @"INSERT INTO productos (codigo, nombre, unidad_id, categoria_id, costo, costo_promedio, precio_venta, manejainventario, venta_online, activo)
                                 VALUES ($c, $n, $u, $cat, $co, $cp, $pv, 1, 0, 1)",
                    [("$c", p.Cod), ("$n", p.Nombre), ("$u", Uid(cn, p.Unidad)), ("$cat", cat),
                     ("$co", Math.Round(costo)), ("$cp", Math.Round(costo * 1.19)), ("$pv", p.Precio)]);
                ids[p.Cod] = PrivoRix.Data.Db.LastInsertId(cn);

                // Every recipe code must already be in `ids`, which holds because inputs are
                // inserted first; otherwise the lookup throws KeyNotFoundException.
                OK(ProduccionService.GuardarReceta(null, ids[p.Cod], "Receta de demostración", true,
                    p.Receta.Select(c => (ids[c.Item1], c.Item2, (string)null)).ToList(), 1, null, null, null).Item2, "Receta " + p.Nombre);
            }

            // Centros de trabajo: máquinas con su disponibilidad y, cuando corresponde,
            // talleres externos con plazo y proveedor.
            var centros = new Dictionary<string, long>();
            foreach (var ce in r.Centros)
            {
                // GuardarCentro returns the new id and a message. The id is kept by name for stage
                // assignment and maintenance plans.
                var (cid, m) = IndustriaService.GuardarCentro(null, ce.Nombre, ce.Tipo, ce.Horas, ce.Dias, ce.CostoHora, ce.Color, true);
                OK(m, "Centro " + ce.Nombre);
                centros[ce.Nombre] = cid;
                // Only EXTERNO centres receive supplier, outside cost and turnaround days.
                if (ce.Tipo == "EXTERNO")
                    OK(IndustriaService.GuardarDatosExternos(cid, ProveedorId(cn, ce.Proveedor), ce.CostoExterno, ce.DiasExterno), "Externo " + ce.Nombre);
            }

            // Etapas operativas, con tiempo de preparación en las que usan una máquina.
            var etapaId = new Dictionary<string, long>();
            var prepDe = new Dictionary<string, double>();
            foreach (var e in r.Etapas)
            {
                // Stages on a MAQUINA centre get a setup value of 10 + 5 × (0..6), that is 10 to
                // 40 in steps of 5; other stages get 0. First throws if the stage names a centre
                // this industry lacks.
                var prep = e.Centro != null && r.Centros.First(c => c.Nombre == e.Centro).Tipo == "MAQUINA"
                    ? 10 + 5 * rnd.Next(0, 7) : 0;
                prepDe[e.Nombre] = prep;
                OK(FabricaService.GuardarEtapa(null, e.Nombre, e.Color, true, "", null, prep), "Etapa " + e.Nombre);
                // GuardarEtapa does not hand back the id here, so the id is taken from the first
                // active stage with that name.
                etapaId[e.Nombre] = FabricaService.Etapas(true).First(x => x.Nombre == e.Nombre).Id;
                if (e.Centro != null) OK(IndustriaService.AsignarCentro(etapaId[e.Nombre], centros[e.Centro]), "Centro de " + e.Nombre);

                // A stage with no task list receives one default task with two subtasks.
                foreach (var (tNom, subs) in e.Tareas ?? [("Revisar la orden y los materiales", new[] { "Revisar cantidades", "Dejar el puesto limpio" })])
                {
                    // Tarea con sus subtareas.
                    var (tid, mt) = PerfilesFabricaService.GuardarTareaId(null, etapaId[e.Nombre], null, tNom, 5, true);
                    OK(mt, "Tarea " + tNom);
                    foreach (var sNom in subs)
                        OK(PerfilesFabricaService.GuardarTareaId(null, etapaId[e.Nombre], tid, sNom, 3, true).Item2, "Subtarea " + sNom);
                }
            }

            // Perfiles de fabricación con su ruta de etapas, y el rendimiento de cada
            // etapa según el producto.
            var perfilId = new Dictionary<string, long>();
            foreach (var (pNom, pEtapas) in r.Perfiles)
            {
                // The route keeps the stage order given in the profile and maps each name to its
                // stage id.
                var (pid, m) = PerfilesFabricaService.GuardarPerfil(null, pNom, r.Color, true, pEtapas.Select(x => etapaId[x]).ToList());
                OK(m, "Perfil " + pNom);
                perfilId[pNom] = pid;
            }
            foreach (var p in r.Productos)
            {
                OK(PerfilesFabricaService.AsignarProducto(perfilId[p.Perfil], ids[p.Cod]), "Perfil de " + p.Nombre);
                // Per-product run time is the stage base times the product factor: 12 × 1.5 = 18.
                // Stages with MinBase 0 get no row.
                foreach (var e in r.Etapas.Where(e => e.MinBase > 0))
                    RendimientoService.GuardarPorProducto(etapaId[e.Nombre], ids[p.Cod], Math.Round(e.MinBase * p.Factor, 2));
            }

            // Instrucción de trabajo en la tarea del rubro y sus operarios.
            var tareasRubro = PerfilesFabricaService.Tareas(cn, null, true).Where(t => t.Nombre.StartsWith("Revisar la orden") || t.Nombre == "Dosificar" || t.Nombre == "Envasar y rotular").ToList();
            // The work instruction goes to the first task named exactly this. If no such task is
            // found, none is saved.
            var primera = tareasRubro.FirstOrDefault(t => t.Nombre == "Revisar la orden y los materiales");
            if (primera != null) PerfilesFabricaService.GuardarInstruccion(primera.Id, r.Instruccion.Item2, null);
            foreach (var (op, registro) in r.Operarios) OK(FabricaService.GuardarOperario(null, op, registro, true), "Operario " + op);
            // Holds the ids of every active operator returned, not only this industry's. Later
            // steps pick from it by index.
            var ops = FabricaService.Operarios(true).Where(o => o.Activo).Select(o => o.Id).ToList();

            // Puntos de control de calidad de cada etapa, con su tolerancia.
            var clientes = r.Clientes.Select(ClienteId).ToList();
            foreach (var pc in r.Calidad)
                OK(CalidadService.GuardarPunto(null, etapaId[pc.Etapa], pc.Nombre, pc.Tipo, pc.Unidad, pc.Min, pc.Max, true), "Punto " + pc.Nombre);

            // ---- 2. Órdenes terminadas en los últimos 35 días => la capacidad se toma de datos reales ----
            var puntosRubro = CalidadService.Puntos(null, true).Where(p => r.Etapas.Any(e => e.Nombre == p.Etapa)).ToList();
            // Maintenance plans start 20 to 49 days ago.
            foreach (var (maq, nom, tipo, horas) in r.Mantenciones)
                OK(IndustriaService.GuardarPlan(null, centros[maq], nom, tipo, horas, hoy.AddDays(-rnd.Next(20, 50)), true), "Plan " + nom);
            // Nine orders are spread over about 35 days with day offset -35 + round(k × 30 / 8)
            // plus 0 or 1. k = 0 lands 35 or 34 days ago, k = 4 lands 20 days ago, and k = 8 lands
            // 5 or 4 days ago. Products rotate by k modulo their count.
            for (int k = 0; k < 9; k++)
            {
                var p = r.Productos[k % r.Productos.Length];
                // Lot size is uniform between LoteMin and LoteMax, rounded to a whole number.
                var lote = Math.Round(p.LoteMin + rnd.NextDouble() * (p.LoteMax - p.LoteMin));
                // Each order starts between 08:00 and 08:49 on its day.
                var dia = hoy.AddDays(-35 + (int)Math.Round(k * 30.0 / 8) + rnd.Next(0, 2)).AddHours(8).AddMinutes(rnd.Next(0, 50));
                var fecha = LocalHora(dia);
                var (id, _, m1) = ProduccionService.CrearOrden(clientes[k % clientes.Count], fecha.Date.AddDays(3),
                    [(ids[p.Cod], lote)], "Pedido de " + r.Clientes[k % r.Clientes.Length], $"{10 + rnd.Next(0, 7):00}:00");
                OK(m1, "Orden");
                // created_at is set 20 hours before the simulated start, so the order is created
                // before work on it begins.
                PrivoRix.Data.Db.Execute(cn, "UPDATE produccion_ordenes SET created_at = $c WHERE id = $o",
                    [("$c", fecha.AddHours(-20).ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$o", id)]);
                // The returned DateTime is taken as the moment the order finished. It drives
                // terminada_en, scrap dates and lot dates.
                var termino = TerminarOrdenDemo(id, p, lote, fecha, 99, true);
                OK(ProduccionService.Terminar(id, null).Item1, "Terminar orden");
                // Overwriting terminada_en after Terminar keeps the stored finish equal to the
                // simulated one.
                PrivoRix.Data.Db.Execute(cn, "UPDATE produccion_ordenes SET terminada_en = $t WHERE id = $o",
                    [("$t", termino.ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$o", id)]);

                // Merma detectada en algunas órdenes de lotes grandes.
                if (p.LoteMin >= 10 && rnd.NextDouble() < 0.3)
                {
                    // Scrap is 2 to 7 percent of the lot and at least 1: a lot of 200 at 4.5
                    // percent gives 9.
                    var m = Math.Max(1, Math.Round(lote * (0.02 + rnd.NextDouble() * 0.05)));
                    // Stock is raised by the scrap quantity before the scrap is recorded.
                    PrivoRix.Data.Db.Execute(cn, "UPDATE inventarios SET stock = stock + $q WHERE producto_id = $p AND sucursal_id = $s",
                        [("$q", m), ("$p", ids[p.Cod]), ("$s", Session.SucursalId)]);
                    var (mid, _, m2) = MermasService.Registrar(termino.Date, ids[p.Cod], m, rnd.NextDouble() < 0.5 ? "QUEMADO" : "ROTURA", null, "Detectada al terminar la orden", id, null);
                    // The scrap row is backdated only when Registrar returned no message.
                    if (m2 == null)
                        PrivoRix.Data.Db.Execute(cn, "UPDATE produccion_mermas SET fecha = $f WHERE id = $m",
                            [("$f", termino.ToString("yyyy-MM-dd HH:mm:ss", Inv)), ("$m", mid)]);
                }

                // Lote del producto terminado mientras siga vigente, con los consumos
                // sugeridos de los lotes de insumos disponibles.
                if (p.VenceDias > 0 && termino.Date.AddDays(p.VenceDias) >= hoy)
                {
                    var lt = LotesService.GuardarLote(null, "PRODUCTO", ids[p.Cod], id, "", termino.Date, termino.Date.AddDays(p.VenceDias), lote, "", "").Item1;
                    foreach (var s in LotesService.SugerirConsumos(id))
                    {
                        var pick = s.Disponibles.FirstOrDefault();
                        // Each suggested consumption takes the first available input lot. Quantity
                        // is min(balance, max(0.1, needed rounded to 2 decimals)). A need of 0.04
                        // becomes 0.1, and a balance of 0.05 caps it at 0.05.
                        if (pick != null) LotesService.AgregarConsumo(lt, pick.Id, Math.Min(pick.Saldo, Math.Max(0.1, Math.Round(s.Necesario, 2))));
                    }
                }
                ordenes++;

                // Lotes de los primeros insumos en los rubros con productos que vencen; en
                // algunos rubros el primero queda retenido esperando el análisis.
                if (k == 0 && r.Productos.Any(x => x.VenceDias > 0))
                    foreach (var i in r.Insumos.Take(3))
                    {
                        // Inputs measured in kg or lt expire in 4 to 119 days; any other unit gets
                        // no expiry.
                        var l = LotesService.GuardarLote(null, "INSUMO", ids[i.Cod], null, "", hoy.AddDays(-40),
                                  i.Unidad is "kg" or "lt" ? hoy.AddDays(rnd.Next(4, 120)) : null, 2000, i.Proveedor, "").Item1;
                        // `is ... or ...` binds tighter than `&&`, so the hold applies to the
                        // first input of the four named industries only.
                        if (i == r.Insumos[0] && r.Nombre is "Quesería" or "Conservas" or "Cecinas" or "Chocolatería")
                            LotesService.Retener(l, "Esperando el análisis de laboratorio del proveedor");
                    }
            }

            // ====== Orden del día, con su primera etapa hecha ======
            var rutaLarga = r.Perfiles[0].Item2;
            var p1 = r.Productos[0];
            // Today's order is due tomorrow with a lot of LoteMin + 1. Its simulated work begins
            // six hours ago.
            var o1 = ProduccionService.CrearOrden(clientes[0], hoy.AddDays(1), [(ids[p1.Cod], Math.Round(p1.LoteMin + 1))], "Pedido de " + r.Clientes[0], "12:00").Item1;
            TerminarOrdenDemo(o1, p1, Math.Round(p1.LoteMin + 1), LocalHora(ahora.AddHours(-6)), 1, true);
            // The next stage is the first one in r.Etapas order that appears in the long route,
            // not necessarily the route's first step.
            var siguiente = r.Etapas.First(e => rutaLarga.Contains(e.Nombre));

            // ====== Variedad en el taller: más pedidos en distintos estados ======
            var p2 = r.Productos[Math.Min(1, r.Productos.Length - 1)];
            ProduccionService.CrearOrden(clientes[1 % clientes.Count], hoy.AddDays(3), [(ids[p2.Cod], Math.Round(p2.LoteMax * 0.8))], "Pedido de " + r.Clientes[1 % r.Clientes.Length], "16:00");
            var pAtr = r.Productos[^1];    // el último producto: se queda atrasado
            // Due yesterday, so this order is shown overdue.
            var o3 = ProduccionService.CrearOrden(clientes[2 % clientes.Count], hoy.AddDays(-1), [(ids[pAtr.Cod], Math.Round(pAtr.LoteMin))], "Pedido de " + r.Clientes[2 % r.Clientes.Length], "11:00").Item1;
            var rutaCorta = r.Perfiles.First(x => x.Item1 == pAtr.Perfil).Item2;
            // Passes the short route length minus 2, at least 1: a five-stage route gives 3, a
            // two-stage route gives 1.
            TerminarOrdenDemo(o3, pAtr, Math.Round(pAtr.LoteMin), LocalHora(hoy.AddDays(-3).AddHours(9)), Math.Max(1, rutaCorta.Length - 2), true);
            // Counts the three orders created above, including the one whose result is not
            // checked.
            enPlanta += 3;

            // Una orden que pasa por un taller externo.
            var ext = r.Etapas.FirstOrDefault(e => e.Centro != null && r.Centros.First(c => c.Nombre == e.Centro).Tipo == "EXTERNO");
            if (ext != null)
            {
                var cExt = r.Centros.First(c => c.Nombre == ext.Centro);
                // Picks the first product whose profile route contains the external stage; First
                // throws if there is none.
                var pExt = r.Productos.First(q => r.Perfiles.First(x => x.Item1 == q.Perfil).Item2.Contains(ext.Nombre));
                var perfilExt = r.Perfiles.First(x => x.Item1 == pExt.Perfil).Item2;
                // A turnaround of up to 2 days counts as on time. The order is then due tomorrow,
                // starts 5 days ago and is expected back yesterday; otherwise it is due in 3 days,
                // starts 2 days ago and is expected tomorrow.
                var plazoOk = cExt.DiasExterno <= 2;
                var o4 = ProduccionService.CrearOrden(clientes[1 % clientes.Count], hoy.AddDays(plazoOk ? 1 : 3),
                             [(ids[pExt.Cod], Math.Round(pExt.LoteMin + 1))], "Pedido de " + r.Clientes[1 % r.Clientes.Length], "15:00").Item1;
                var inicio = LocalHora(hoy.AddDays(plazoOk ? -5 : -2).AddHours(8));
                // IndexOf gives the external stage's position in the route: 0 when it is the first
                // step.
                var listo = TerminarOrdenDemo(o4, pExt, Math.Round(pExt.LoteMin + 1), inicio, Array.IndexOf(perfilExt, ext.Nombre), true);
                // Se envía al taller cuando terminan las etapas previas.
                var envio = listo.Date < hoy.AddDays(plazoOk ? -1 : 0) ? listo : hoy.AddDays(plazoOk ? -2 : 0).AddHours(9);
                OK(SubcontratosService.Enviar(o4, etapaId[ext.Nombre], cExt.Proveedor, cExt.CostoExterno,
                    plazoOk ? hoy.AddDays(-1) : hoy.AddDays(1),
                    "guía " + rnd.Next(5000, 5999),
                    plazoOk ? "Logo en el pecho izquierdo, hilo blanco" : "",
                    envio).Item2,
                    "Enviar ahora " + ext.Nombre);
                enPlanta++;
            }

            // La orden nueva arranca: hoy, con el operario que le toca.
            if (siguiente.Centro == null || r.Centros.First(c => c.Nombre == siguiente.Centro).Tipo != "EXTERNO")
                OK(FabricaService.Empezar(o1, etapaId[siguiente.Nombre], [ops[1 % ops.Count]], ahora.AddMinutes(-35)).Item1, "Empezar ahora");

            // Tiempos muertos en cada máquina, con motivos clasificados; la limpieza y el
            // cambio de formato quedan como paradas planificadas.
            foreach (var ce in r.Centros.Where(c => c.Tipo != "EXTERNO"))
                for (int i = 0; i < 3; i++)
                {
                    var ini = LocalHora(hoy.AddDays(-rnd.Next(1, 30)).AddHours(8 + rnd.Next(0, 8)).AddMinutes(rnd.Next(0, 50)));
                    var motivo = IndustriaService.MotivosParada[rnd.Next(IndustriaService.MotivosParada.Count())];
                    IndustriaService.RegistrarParada(centros[ce.Nombre], ini, ini.AddMinutes(rnd.Next(15, 120)),
                        motivo, motivo is "Limpieza" or "Cambio de formato", "");
                }
            // For Imprenta an open stop (null end) begins 50 minutes ago. This requires a centre
            // named "Prensa offset", or the dictionary lookup throws.
            if (r.Nombre == "Imprenta")
            {
                // En curso: la prensa está detenida.
                var rep = centros["Prensa offset"];
                IndustriaService.RegistrarParada(rep, ahora.AddMinutes(-50), null, "Falla mecánica", false, "Se cortó la correa del alimentador");
            }

            // Mantenciones hechas de los planes activos.
            foreach (var pl in IndustriaService.Planes(null).Where(p => p.Activo).Skip(1))
                IndustriaService.RegistrarMantencion(pl.CentroId, pl.Id, hoy.AddDays(-rnd.Next(2, 10)), "",
                    rnd.Next(20, 90), rnd.Next(5, 40) * 1000);

            // Stock con números reales para el MRP.
            foreach (var i in r.Insumos)
            {
                // For inputs absent from a recipe, FirstOrDefault yields a default tuple with
                // quantity 0, so that product adds nothing. Quantity 2 with lots from 10 to 30
                // adds 2 × 20 = 40.
                var necesario = r.Productos.Sum(p => p.Receta.FirstOrDefault(x => x.Item1 == i.Cod).Item2 * (p.LoteMin + p.LoteMax) / 2);
                // Algunos insumos entran escasos para forzar alguna orden de compra.
                var stock = Math.Round(necesario * (rnd.NextDouble() < 0.3 ? 0.2 : 1.5 + rnd.NextDouble()), i.Unidad == "un" ? 0 : 1);
                PrivoRix.Data.Db.Execute(cn, "UPDATE inventarios SET stock = $s WHERE producto_id = $p AND sucursal_id = $su",
                    [("$s", stock), ("$p", ids[i.Cod]), ("$su", Session.SucursalId)]);
                // The minimum stock is half the computed need, using the same rounding rule.
                PrivoRix.Data.Db.Execute(cn, "UPDATE productos SET stock_minimo = $m WHERE id = $p",
                    [("$m", Math.Round(necesario * 0.5, i.Unidad == "un" ? 0 : 1)), ("$p", ids[i.Cod])]);
            }
        }

        // ---- 3. Causa raíz y acciones de las no conformidades de los últimos 60 días ----
        var ncs = CalidadService.NoConformidades(hoy.AddDays(-60), hoy, false).OrderBy(n => n.Fecha).ToList();
        // Each template holds the chain of whys, the root cause, its category, the cause map by
        // category, and the actions with their owners.
        var causas = new (string[], string, string, Dictionary<string, IReadOnlyList<string>>, (string, string)[])[]
        {
            (new[] { "La medida quedó fuera de tolerancia", "El equipo se desajustó durante el turno", "La fijación tenía juego", "Nadie revisa la fijación al empezar" },
             "No se revisa la fijación del equipo al inicio del turno", "MAQUINA",
             new Dictionary<string, IReadOnlyList<string>>
             {
                 ["MAQUINA"] = new[] { "fijación con juego", "desgaste" },
                 ["METODO"] = new[] { "sin revisión al inicio" },
                 ["MANO_OBRA"] = new[] { "operario nuevo" }
             },
             new[] { ("Apretar y marcar la fijación", "Jefe de planta"), ("Agregar «revisar fijación» a las tareas de la etapa", "Calidad") }),
            (new[] { "La terminación salió con defectos", "El material venía con humedad", "El lote estuvo en el patio", "No hay lugar techado para recibir" },
             "El material se recibe y queda a la intemperie", "MATERIAL",
             new Dictionary<string, IReadOnlyList<string>>
             {
                 ["MATERIAL"] = new[] { "humedad del lote" },
                 ["MEDIO"] = new[] { "lluvia", "sin bodega techada" },
                 ["MEDICION"] = new[] { "no se mide humedad al recibir" }
             },
             new[] { ("Habilitar zona techada de recepción", "Bodega"), ("Medir humedad al recibir cada lote", "Calidad") })
        };
        for (int n = 0; n < Math.Min(ncs.Count, 12); n++)
        {
            var nc = ncs[n];
            // Templates alternate by position: even entries use the fixture case, odd entries use
            // the humidity case.
            var causa = causas[n % causas.Length];
            CalidadService.GuardarCausa(nc.Id, causa.Item1, causa.Item2, causa.Item3, causa.Item4);
            foreach (var (accion, responsable) in causa.Item5)
                CalidadService.AgregarAccion(nc.Id, accion, responsable, nc.Fecha.Date.AddDays(7));
            var acciones = CalidadService.AccionesDe(nc.Id);
            // By n % 4: 3 completes only the first action; 2 completes all actions without
            // verifying; 0 and 1 complete and verify, and close only cases older than 10 days
            // using the last action text.
            if (n % 4 == 3)
                CalidadService.MarcarAccion(acciones[0].Id, true, nc.Fecha.AddDays(2));
            else
            {
                foreach (var ac in acciones)
                    CalidadService.MarcarAccion(ac.Id, true, nc.Fecha.AddDays(3));
                if (n % 4 != 2)
                {
                    CalidadService.VerificarNc(nc.Id, true, "Sin repeticiones desde la acción");
                    if (nc.Fecha < hoy.AddDays(-10))
                        CalidadService.EstandarizarYCerrar(nc.Id, causa.Item5[^1].Item1);
                }
            }
        }

        // ---- 4. Entrega y facturación de las órdenes terminadas, con la caja del día ----
        var porFacturar = PrivoRix.Data.Db.Query(cn, @"SELECT id, cliente_id, substr(IFNULL(terminada_en, fecha),1,10) AS term FROM produccion_ordenes WHERE estado = 'TERMINADO' AND cliente_id IS NOT NULL
                                          AND venta_id IS NULL AND substr(fecha,1,10) < $d ORDER BY fecha",
            [("$d", hoy.AddDays(-5).ToString("yyyy-MM-dd", Inv))]);
        // Invoice folios start at 5001, one per group.
        int folio = 5001, facturadas = 0;
        // The cash register is opened only when there is something to invoice, and it is closed
        // under the same condition below.
        if (porFacturar.Count > 0)
            OK(CajaService.Abrir(0), "Abrir caja");
        // Groups by client and by week of age, with the days truncated to whole weeks: 6 days → 0,
        // 10 or 13 days → 1.
        foreach (var grupo in porFacturar.GroupBy(f => (Convert.ToInt64(f["cliente_id"]), (int)((hoy - Termino(f)).TotalDays / 7))))
        {
            var ordenesGrupo = grupo.Select(f => Convert.ToInt64(f["id"])).ToList();
            foreach (var oid in ordenesGrupo)
                ProduccionService.RegistrarEntrega(oid, "Recepción", "11.111.111-1", true);
            // The folio is consumed even when invoicing fails.
            var doc = (folio++).ToString(Inv);
            var (ventaId, error) = ProduccionService.Facturar(grupo.Key.Item1, doc, ordenesGrupo);
            if (error != null)
                OK(error, "Facturar");
            else
            {
                facturadas += ordenesGrupo.Count;
                // The sale date is the day after the latest finish in the group, capped at
                // yesterday: a finish yesterday would give today, so it becomes yesterday.
                var dv = grupo.Max(f => Termino(f)).AddDays(1);
                if (dv >= hoy) dv = hoy.AddDays(-1);
                var fechaVenta = dv.ToString("yyyy-MM-dd", Inv) + " 16:00:00";
                PrivoRix.Data.Db.Execute(cn, "UPDATE ventas SET fecha = $f WHERE id = $v",
                    [("$f", fechaVenta), ("$v", ventaId)]);
                // Sale movements whose doc_ref_id equals the folio number receive the same
                // backdated time.
                PrivoRix.Data.Db.Execute(cn, "UPDATE inventario_movimientos SET fecha = $f WHERE tipo = 'VENTA' AND doc_ref_id = $n",
                    [("$f", fechaVenta), ("$n", long.Parse(doc, Inv))]);
            }
        }
        if (porFacturar.Count > 0)
        {
            var caja = CajaService.Abierta(cn);
            if (caja != null)
                OK(CajaService.Cerrar(caja.Id, CajaService.Resumen(cn, caja.Id).EfectivoEsperado), "Cerrar caja");
        }

        // ---- 5. Bodega con ubicaciones y los productos ubicados ----
        BodegaService.Generar(Session.SucursalId, "A, B, C", 6, 3, "Bodega de materiales");
        // Placement rotates through these locations by index. An empty list would make the modulo
        // below divide by zero.
        var ubicaciones = BodegaService.Ubicaciones(Session.SucursalId, false).Select(u => u.Id).ToList();
        int ubicados = 0;
        foreach (var pb in BodegaService.Productos(Session.SucursalId, "").Where(x => x.SinUbicar > 0).Take(40))
        {
            // Every fourth product places only half its unplaced quantity, truncated to three
            // decimals: 7.5 gives 3.75. A quantity that truncates to 0 is skipped, but the counter
            // still advances.
            var cant = Math.Floor(pb.SinUbicar * (ubicados % 4 == 3 ? 0.5 : 1) * 1000) / 1000;
            if (cant > 0)
                BodegaService.Ubicar(Session.SucursalId, pb.ProductoId, ubicaciones[ubicados % ubicaciones.Count], cant);
            ubicados++;
        }

        // ---- 6. Costos indirectos de la planta ----
        IndirectosService.Guardar(null, "Arriendo de la planta", 3200000, "COSTO_DIRECTO", true);
        IndirectosService.Guardar(null, "Supervisión y jefatura", 2400000, "HORAS_HOMBRE", true);
        IndirectosService.Guardar(null, "Electricidad de máquinas", 1100000, "HORAS_MAQUINA", true);
        IndirectosService.Guardar(null, "Mantención y repuestos", 650000, "HORAS_MAQUINA", true);
        IndirectosService.Guardar(null, "Seguros y contabilidad", 480000, "UNIDADES", true);

        // ---- 7. Tarjetas Kanban de compra y de fabricación, con su uso reciente ----
        int kanban = 0;
        // Cards are created only for these five industries.
        foreach (var rk in rubros.Where(x => x.Nombre is "Metalmecánica" or "Panadería y pastelería" or "Productos de limpieza" or "Mueblería" or "Cervecería artesanal"))
            foreach (var (cod, tipo) in new[] { (rk.Insumos[0].Cod, "COMPRAR"), (rk.Productos[0].Cod, "FABRICAR") })
            {
                // With `is ... or ...` binding before `&&`, Metalmecánica and Mueblería get only
                // the purchase card.
                if (tipo == "FABRICAR" && rk.Nombre is "Metalmecánica" or "Mueblería") continue;
                // Products are looked up by code because the per-industry `ids` is out of scope. A
                // result of 0 or less is treated as not found.
                var pid = PrivoRix.Data.Db.Scalar<long>(cn, "SELECT id FROM productos WHERE codigo = $c", [("$c", cod)]);
                if (pid <= 0) continue;
                // Purchase cards hold 50; production cards hold the rounded minimum lot, at least
                // 5.
                var cant = tipo == "COMPRAR" ? 50 : Math.Max(5, Math.Round(rk.Productos[0].LoteMin));
                var (kid, km) = KanbanService.Guardar(null, pid, cant, 4, tipo, tipo == "COMPRAR" ? "Bodega de materiales" : "Sala de despacho", tipo == "COMPRAR" ? 5 : 1, true);
                // A card whose save returns a message is skipped and not counted.
                if (km != null) continue;
                kanban++;
                // Each card is emptied 30 and 5 hours ago. Every second counted card is then
                // replenished today.
                KanbanService.Vaciar(kid, null, ahora.AddHours(-30));
                KanbanService.Vaciar(kid, null, ahora.AddHours(-5));
                if (kanban % 2 == 0)
                    KanbanService.Reponer(kid, hoy);
            }

        // ---- 8. Estrategia de producción de cada rubro para el MRP ----
        foreach (var ru in rubros)
        {
            // Make-to-order for the listed industries, assemble-to-order for Mueblería, and
            // make-to-stock for all others.
            var estrategia = ru.Nombre switch
            {
                "Metalmecánica" or "Ventanas de aluminio y PVC" or "Imprenta" or "Confección textil" => "MTO",
                "Mueblería" => "ATO",
                _ => "MTS"
            };
            foreach (var p in ru.Productos)
            {
                var pid = PrivoRix.Data.Db.Scalar<long>(cn, "SELECT id FROM productos WHERE codigo = $c", [("$c", p.Cod)]);
                if (pid <= 0) continue;
                MrpIIService.FijarEstrategia(pid, estrategia);
                // Make-to-stock products get a minimum of the rounded minimum lot, at least 1,
                // unless a minimum is already set.
                if (estrategia == "MTS")
                    PrivoRix.Data.Db.Execute(cn, "UPDATE productos SET stock_minimo = $m WHERE id = $p AND IFNULL(stock_minimo,0) = 0",
                        [("$m", Math.Max(1, Math.Round(p.LoteMin))), ("$p", pid)]);
            }
        }

        // Órdenes de compra sugeridas por el MRP; la mitad queda enviada.
        var ocs = OrdenesCompraService.GenerarDesdeMrp(IndustriaService.Materiales(14, false, Session.SucursalId, hoy), hoy).Item1;
        // The index-based Where marks list positions 0, 2, 4 and so on as sent.
        foreach (var oc in OrdenesCompraService.Lista(false).Where((o, i) => i % 2 == 0))
            OrdenesCompraService.MarcarEnviada(oc.Id);

        // Each remaining step runs in its own try/catch, so a failure prints a message and the
        // following steps still run in this order.
        try { CargarInocuidad(cn, ahora); }
        catch (Exception ex) { Console.WriteLine("Inocuidad de la demo: " + ex.Message); }
        try { CargarFase4(cn, ahora); }
        catch (Exception ex) { Console.WriteLine("Fase 4 de la demo: " + ex.Message); }
        try { CargarPersonasYMejora(cn, ahora); }
        catch (Exception ex) { Console.WriteLine("Personas y mejora de la demo: " + ex.Message); }
        try { SembrarTurnosYHabilidades(cn, ahora); }
        catch (Exception ex) { Console.WriteLine("Turnos y habilidades de la demo: " + ex.Message); }
        try { SembrarPersonalPlanta(cn); }
        catch (Exception ex) { Console.WriteLine("Personal de la demo: " + ex.Message); }
        try { CompletarEtapaDeMermas(cn); }
        catch (Exception ex) { Console.WriteLine("Mermas de la demo: " + ex.Message); }
        try { CorregirEntregasDeMuestra(cn); }
        catch (Exception ex) { Console.WriteLine("Entregas de la demo: " + ex.Message); }

        try { CargarSensores(cn, ahora); }
        catch (Exception ex) { Console.WriteLine("Sensores de la demo: " + ex.Message); }

        // Los sensores del informe y la historia de sus lecturas
        try { SembrarSensores(cn); }
        catch (Exception ex) { Console.WriteLine("Sensores de la demo: " + ex.Message); }
        try { SembrarHistoriaSensores(cn, ahora, 30); }
        catch (Exception ex) { Console.WriteLine("Historia de los sensores de la demo: " + ex.Message); }

        // Empties the whole sync_cola table once seeding is done.
        PrivoRix.Data.Db.Execute(cn, "DELETE FROM sync_cola");   // sin nube en la demo
        // Products, stages, centres and profiles are counted across their entire tables, not only
        // the rows added here.
        return $"{rubros.Length} rubros · {ordenes} órdenes terminadas · {enPlanta} en la planta · " +
               $"{PrivoRix.Data.Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos")} productos · " +
               $"{PrivoRix.Data.Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_etapas")} etapas · " +
               $"{PrivoRix.Data.Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_centros")} centros · " +
               $"{PrivoRix.Data.Db.Scalar<long>(cn, "SELECT COUNT(*) FROM fabrica_perfiles")} perfiles · " +
               $"{ocs} órdenes de compra · " +
               $"{facturadas} órdenes facturadas";

        // Parses the yyyy-MM-dd `term` column. Both the weekly grouping and the sale date depend
        // on it.
        DateTime Termino(Dictionary<string, object> fila) =>
            DateTime.ParseExact(Convert.ToString(fila["term"], Inv), "yyyy-MM-dd", Inv);
    }
}
