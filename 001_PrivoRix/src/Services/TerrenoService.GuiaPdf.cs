using PrivoRix.Data;
using Microsoft.Data.Sqlite;
using static PrivoRix.ViewModels.InvComun;

namespace PrivoRix.Services;

public static partial class TerrenoService
{
    /// <summary>PDF de una guía de terreno (guía de despacho interna de obra o recepción de material): los datos de la
    /// empresa, rut de cada una, cliente con rut/obra/orden de compra, líneas con cantidades, observación y condición de
    /// entrega; cajón de firma del que entrega y del que recibe; magen y cuerpo en HOJA TAMAÑO CARTA.</summary>
    public static Pdf GuiaPdf(Guia g)
    {
        using var cn = Db.Open();                                     // la hoja es carta 612×792: la observación y las líneas se envuelven a la ANCHURA (si no, sale de la hoja) y lo que no cabe se anuncia, nunca se corta
        var e = Db.Query(cn, "SELECT nombre, nombre_fantasia, rut, giro, direccion, fono, email FROM config_empresa WHERE id = 1").First();
        var p = new Pdf();
        const double izq = 40, der = 572;
        double y = 46, ancho;
        string Dat(string c) => S(e[c]);

        p.Texto(izq, y, (Dat("nombre_fantasia").Length > 0 ? Dat("nombre_fantasia") : Dat("nombre")).ToUpperInvariant(), 13, true);
        p.Texto(der, y, g.TipoTexto.ToUpperInvariant(), 15, true, align: 2);
        y += 17;
        p.Texto(izq, y, Dat("nombre") + " · RUT " + Dat("rut"), 8.5, color: "#555555");
        p.Texto(der, y, "N° " + g.Numero, 13, true, "#0067B8", 2);
        y += 12;
        p.Texto(izq, y, string.Join(" · ", new[] { Dat("direccion"), Dat("fono"), Dat("email") }.Where(x => x.Length > 0)), 8.5, color: "#555555");

        // Filas doble columna (cliente, obra, ...): el título SIEMPRE va y el texto se encoge uno o dos puntos (con suelo) para caber.
        void Valor(double x, string txt, double ancho)
        {
            double f = 9.5, min = 7.5;
            while (f > min && p.Medir(txt, f) > ancho) f -= 0.5;
            // If the text still does not fit at the smallest size, only the first wrapped line is
            // printed. Separator characters are trimmed from its end so the cut does not end on a
            // dangling dot or comma.
            string shown = p.Medir(txt, f) <= ancho ? txt : ((p.Envolver(txt, ancho, f).FirstOrDefault() ?? "").TrimEnd(' ', '·', ',', '-') /* corte duro en ancho muy angosto: sin elipsis, el recorte es obvio */);
            // Smaller text is pushed down by half the size it lost, so it stays vertically centred
            // in the 19-point row.
            p.Texto(x, y + 5.5 + (9.5 - f) / 2, shown, f);
        }
        void Fila(string r1, string v1, string r2, string v2)
        {
            p.Rect(izq, y, 128, 19, "#F6F8FA"); p.Texto(izq + 6, y + 5.5, r1, 8, true, "#333333");
            p.Rect(izq + 128, y, 178, 19); Valor(izq + 134, v1, 168);
            var xsa = izq + 306;
            if (r2.Length == 0)
            {
                // With no right-hand pair, a white box is drawn over the value cell already drawn
                // at line 44. The value then spans to the right margin, keeping the row as wide as
                // the table.
                p.Rect(izq + 128, y, (der - (izq + 128)), 19, "#FFFFFF");   // una columna: que cubra hasta donde llega la tabla, siempre
                Valor(izq + 134, v1, (der - (izq + 128)) - 10);
                y += 19;
                return;
            }
            p.Rect(xsa, y, 96, 19, "#F6F8FA"); p.Texto(xsa + 6, y + 5.5, r2, 8, true, "#333333");
            p.Rect(xsa + 96, y, der - xsa - 96, 19);   // hasta el borde, incluida la columna de precio
            Valor(xsa + 96 + 6, v2, der - xsa - 96 - 10);
            y += 19;
        }
        // Cuadro de firma: entregado / recibido.
        void Caja(double x, string titulo, string nombre, string rut, string fecha)
        {
            // ancho must be assigned before the first call. It is set only just before the
            // signature boxes at line 176.
            p.Rect(x, y, ancho, 17, "#E8EEF5");
            p.Texto(x + 6, y + 4.5, titulo, 8.5, true, "#1B2A3A");
            p.Rect(x, y + 17, ancho, 78);
            p.Texto(x + 8, y + 26, "Nombre: " + nombre);
            p.Texto(x + 8, y + 42, "RUT: " + rut);
            p.Texto(x + 8, y + 58, "Firma:");
            p.Texto(x + 8, y + 76, "Fecha: " + fecha);
        }

        // This line shares y with the address line above and is right-aligned, so both sit on one
        // baseline.
        p.Texto(der, y, "Fecha " + g.Fecha.ToString("dd-MM-yyyy") + " · " + (g.EsVenta ? "Venta por facturar" : g.Motivo), 9, color: "#444444", align: 2);
        y += 18;

        if (g.Tipo.Length > 0)
        {
            // quién entrega hoy: comprobante.sucursal_id ya no significa origen para traslados.
            var bodegaOrigen = g.Comprobante > 0
                ? Db.Scalar<string>(cn, "SELECT s.nombre FROM traslados_detalle t JOIN sucursales s ON s.id = t.sucursal_origen_id WHERE t.comprobante_id = $c LIMIT 1", ("$c", g.Comprobante)) ?? "" : "";
            if (g.EsTraslado)
            {
                Fila("BODEGA DE ORIGEN", bodegaOrigen, "COMPROBANTE", g.Comprobante > 0 ? "N° " + g.Comprobante : "");
                Fila("BODEGA DE DESTINO", g.Destinatario, "CIUDAD", g.Ciudad);
                Fila("DIRECCIÓN DE DESTINO", g.Direccion, "", "");
            }
            else
            {
                Fila("CLIENTE", g.Destinatario, "RUT", g.Rut);
                Fila("DIRECCIÓN DE ENTREGA", g.Direccion, "CIUDAD", g.Ciudad);
            }
            Fila("CHOFER", g.Transportista, "RUT CHOFER", g.ChoferRut);
            Fila("PATENTE DEL VEHÍCULO", g.Patente.Length > 0 ? g.Patente : g.Vehiculo, "", "");
        }
        else
        {
            Fila("CLIENTE / EMPRESA", g.Destinatario, "RUT", g.Rut);
            Fila("OBRA / PROYECTO", g.Obra, "N° O.C.", g.OrdenCompra);
            Fila("DIRECCIÓN DE ENTREGA", g.Direccion, "CIUDAD", g.Ciudad);
            Fila("CONTACTO", g.Contacto, "TELÉFONO", g.ContactoFono);
            Fila("RESPONSABLE RECEPCIÓN", g.Recibe, "FECHA ENTREGA", g.FechaEntrega?.ToString("dd-MM-yyyy") ?? "");
            Fila("QUIÉN LA LLEVA", g.Transportista, "VEHÍCULO", g.Vehiculo);
        }

        // Líneas: columnas adaptables al ANCHO de la página (la tabla siempre llega al borde derecho). La del plan de internación
        // y la guía de traslado no tienen cantidad × precio: Aux1/Aux2 son columnas libres.
        y += 12;
        // A sale always shows prices. A transfer never does. Other guides show prices only to
        // users with the terr_costos permission.
        bool conPrecios = g.EsVenta || (!g.EsTraslado && Session.HasPerm("terr_costos"));
        const double xCant = 40;      // 35 de ancho: "1.000,00" mide ~28 en Arial 9 y la columna se comía la descripción
        const double xDesc = 110;     // el material parte junto al cantidad, no a la mitad de la fila
        // Without prices, both the price and total columns collapse to the right margin, so the
        // description gets the full width.
        double xPU = conPrecios ? 420 : 572, xTot = conPrecios ? 496 : 572;   // precio y valor se alinean a la derecha
        p.Rect(40, y, 532, 19, "#E8EEF5"); p.Texto(xCant + 35, y + 5.5, "CANTIDAD", 8.5, true, "#1B2A3A", 1);
        p.Texto(xDesc + 6, y + 5.5, "DESCRIPCIÓN / MATERIAL", 8.5, true, "#1B2A3A");
        if (conPrecios) { p.Texto(xTot - 6, y + 5.5, "PRECIO", 8.5, true, "#1B2A3A", 2); p.Texto(der - 6, y + 5.5, "VALOR", 8.5, true, "#1B2A3A", 2); }
        y += 19;
        foreach (var l in g.Lineas)
        {
            // The description wraps to the width left before the price column, or before the
            // margin when there are no prices.
            var descL = p.Envolver((l.Codigo.Length > 0 ? l.Codigo + " · " : "") + l.Descripcion, xPU - xDesc - 12, 9);
            // Each row is at least 18 points tall, plus 10.5 points per wrapped line. For example,
            // three lines give 7 + 31.5 = 38.5.
            var altura = Math.Max(18, 7 + 10.5 * descL.Count);
            // 560 leaves room below for remarks, delivery condition and signatures on one letter
            // page; the three 17-point total rows, when drawn, take their room from it. Rows past
            // it are replaced by a single notice, and the loop stops there.
            if (y + altura > (conPrecios && g.Neto > 0 ? 560 - 3 * 17 : 560))
            {
                // El detalle no cabe en la hoja: no se recorta en silencio.
                p.Texto(xDesc + 6, y + 5, "… (continúa: la guía tiene más líneas de las que caben en la hoja)", 8.5, color: "#777777");
                y += 18;
                break;
            }
            p.Rect(40, y, 532, altura);
            p.Linea(xDesc, y, xDesc, y + altura);
            if (conPrecios)
            { p.Linea(xPU, y, xPU, y + altura); p.Linea(xTot, y, xTot, y + altura); }
            p.Texto(xCant + 35, y + 5, ((l.Cantidad.ToString("#,##0.###", Cl) + " " + l.Unidad).Trim()), 9, align: 1);
            var dy = y + 5;
            foreach (var d in descL) { p.Texto(xDesc + 6, dy, d, 9); dy += 10.5; }
            if (conPrecios)
            {
                p.Texto(xTot - 6, y + 5, l.NetoUnitario > 0 ? "$" + N0(l.NetoUnitario) : "", 9, align: 2);
                p.Texto(der - 6, y + 5, l.Neto > 0 ? "$" + N0(l.Neto) : "", 9, align: 2);
            }
            y += altura;
        }
        // Totales: base imponible, IVA y total cuando es venta con precio.
        if (conPrecios && g.Neto > 0)
        {
            // VAT is 19% of the net amount, rounded to whole pesos. For example, a net of 10,000
            // gives 1,900 VAT and a total of 11,900.
            double iva = Math.Round(g.Neto * 0.19);
            foreach (var (et, v, st) in new[] { ("TOTAL NETO", g.Neto, false), ("IVA", iva, false), ("TOTAL", g.Neto + iva, true) })
            {
                p.Rect(xPU, y, xTot - xPU, 17, "#F6F8FA");
                p.Texto(xTot - 6, y + 4.5, et, 8.5, true, "#333333", 2);
                p.Rect(xTot, y, der - xTot, 17);
                p.Texto(der - 6, y + 4.5, "$" + N0(v), 9.5, st, align: 2);
                y += 17;
            }
        }

        // Observación (envuelta al ancho) y condición de entrega con la marca, como en la referencia.
        y += 12;
        p.Rect(40, y, 532, 17, "#E8EEF5");
        p.Texto(izq + 6, y + 4.5, "OBSERVACIONES GENERALES", 8.5, true, "#1B2A3A");
        y += 17;
        var lot = p.Envolver(g.Observacion, 518, 9.5);
        // The remarks box is at least 34 points tall and grows by 12 points per wrapped line.
        int otA = Math.Max(34, 10 + 12 * lot.Count);
        p.Rect(40, y, 532, otA);
        double otY = y + 6;
        foreach (var l in lot) { p.Texto(47, otY, l, 9.5); otY += 12; }
        y += otA;
        p.Rect(40, y, 532, 22);
        p.Texto(izq + 7, y + 7, "CONDICIÓN DE ENTREGA:", 8.5, true, "#333333");
        double cdx = 172;
        foreach (var (code, et) in new[] { ("CONFORME", "Conforme"), ("OBSERVACIONES", "Conforme con observaciones"), ("RECHAZADA", "Rechazado") })
        {
            // Only the box whose code equals Condicion is filled. An empty or unknown condition
            // leaves all three boxes empty.
            p.Rect(cdx, y + 6, 10, 10, g.Condicion == code ? "#1B2A3A" : null, "#333333", 0.8);
            p.Texto(cdx + 15, y + 7, et, 9, g.Condicion == code, align: 0);
            // Each next box is placed after the measured width of the previous label, plus room
            // for the box itself, so labels of any length do not overlap.
            cdx += 22 + p.Medir(et, 9, g.Condicion == code) + 14;
        }
        y += 34;

        // 2 cajas de firma: entregó el chofer o quien la despacha, recibió el cliente. Ancho derivado de la
        // hoja: las cajas van seguidas en los márgenes 40..572.
        ancho = (der - izq) / 2.0;
        // When EntregadoPor is empty, the driver fills the box along with the driver's RUT. An
        // explicitly named deliverer gets an empty RUT, because the driver's RUT would not be
        // theirs.
        Caja(izq, "ENTREGADO POR", g.EntregadoPor.Length > 0 ? g.EntregadoPor : g.Transportista, g.EntregadoPor.Length > 0 ? "" : g.ChoferRut, g.Fecha.ToString("dd-MM-yyyy"));
        double x2 = 40 + ancho; Caja(x2, "RECIBIDO POR", g.RecibidoPor, g.RecibidoRut, g.RecibidoEn?.ToString("dd-MM-yyyy") ?? "");
        y += 104;

        if (g.Anulada) p.Texto(40, y + 4, "GUÍA ANULADA", 14, true, "#C0392B");
        // The footer is at a fixed y of 760, near the bottom of the 792-point page, whatever
        // height the content above reached.
        p.Texto(40, 760, g.EsVenta ? "Documento interno: acompaña la carga y queda por facturar. No reemplaza la guía de despacho electrónica del SII."
                                   : "Documento interno de traslado: no constituye venta ni reemplaza la guía de despacho electrónica del SII.", 8, color: "#666666");
        return p;
    }

    /// <summary>Carga a la obra lo que se compró a proveedor con destino a ella: si el producto maneja inventario se descuenta
    /// del stock de la sucursal con su movimiento de kardex, y queda registrado como costo directo de ESA obra al precio neto pagado.</summary>
    public static string? CargarCompraAObra(long obraId, string documento, IReadOnlyList<(long ProductoId, double Cantidad, double Neto)> lineas, DateTime? fecha = null)
    {
        using var cn = Db.Open();
        var o = Obra(cn, obraId);
        // An obra marked ANULADA is treated the same as one that does not exist, so nothing is
        // charged to it.
        if (o == null || o.Estado == "ANULADA") return "La obra ya no existe.";
        long suc = Session.SucursalId;
        using var tr = cn.BeginTransaction();
        // Lines with zero or negative quantity are skipped. An unknown product is skipped silently
        // as well, so the function can return null even when some lines were not charged.
        foreach (var (pid, cant, neto) in lineas.Where(l => l.Cantidad > 0))
        {
            var p = Db.Query(cn, "SELECT nombre, manejainventario FROM productos WHERE id = $p", ("$p", pid)).FirstOrDefault();
            if (p == null) continue;
            // Only products that track inventory lower the branch stock and write a kardex entry.
            // The expense row is written for every product either way.
            if (L(p["manejainventario"]) == 1) { SumarStock(cn, pid, suc, -cant); Kardex(cn, pid, suc, "OBRA " + o.Codigo + " · " + documento, "OBRA", obraId, 0, cant, neto); }
            // Queda como gasto MATERIAL de su centro de costo (obra_gastos guarda producto_id y cantidad): así el resultado por obra y la estructura de costos lo incluyen como material.
            Db.Execute(cn, @"INSERT INTO obra_gastos (obra_id, fecha, tipo, descripcion, proveedor, documento, monto, producto_id, cantidad, sucursal_id, usuario_id)
                             VALUES ($o, $f, 'MATERIAL', $d, 'Compra directa', $doc, $m, $pr, $c, $s, $u)", ("$o", obraId), ("$f", F(fecha ?? DateTime.Today)), ("$d", S(p["nombre"])),
                       ("$doc", documento), ("$m", Math.Round(cant * neto, 2)), ("$pr", pid), ("$c", Math.Round(cant, 4)), ("$s", suc), ("$u", Usuario));
        }
        // All lines are committed together, after the loop.
        tr.Commit();
        return null;
    }

    /// <summary>HH programadas contra HH realizadas por obra y trabajador en un rango:
    /// lo programado expande el plan día a día con la jornada;
    /// lo real son las jornadas cerradas. Días programados sin registro = ausencia candidata.</summary>
    public static HhProgramadoReal HhProgramadoContraReal(DateTime desde, DateTime hasta, long obraId = 0)
    {
        // Swapping the ends accepts a reversed range instead of returning nothing; only the dates
        // count, so the time of day on either end does not matter.
        if (hasta.Date < desde.Date) (desde, hasta) = (hasta, desde);
        var pars = RecordatoriosService.ParametrosDeHh();
        var obras = new Dictionary<long, HhComparada>();
        var personas = new Dictionary<long, HhComparada>();
        var progDias = new Dictionary<long, HashSet<DateTime>>();
        var realDias = new Dictionary<long, HashSet<DateTime>>();
        using var cn = Db.Open();
        var nombresObra = Obras(cn).ToDictionary(o => o.Id, o => o.Codigo.Length > 0 ? o.Codigo + " · " + o.Nombre : o.Nombre);
        var trab = Trabajadores(cn).ToDictionary(t => t.Id);
        // Lo programado: el plan por días, también los SOLICITADOS (se pintan igual que los programados en el parrillero).
        foreach (var pl in PlanCompleto().Where(x => EstadoDe(x) is EstadoPlan.Programado or EstadoPlan.Solicitado && x.Fecha != null
                                                     && (obraId == 0 || x.ObraId == obraId)))
        {
            DateTime inicio = pl.Fecha!.Value.Date, fin = (pl.Hasta ?? pl.Fecha!.Value).Date;
            // The walk starts at the later of the plan's first day and the range start, and stops
            // at the earlier of the plan's last day and the range end. A plan from the 3rd to the
            // 10th asked for the 5th to the 20th counts the 5th through the 10th: six days.
            for (var dia = inicio > desde.Date ? inicio : desde.Date; dia <= fin && dia <= hasta.Date; dia = dia.AddDays(1))
            {
                bool ord = pars.EsOrdinario(dia);
                double jornadaOrd = ord ? pars.Jornada : 0;
                // On a non-ordinary day the whole jornada counts as extra, and the plan's extra
                // hours are added on top of it. Negative extra hours are floored at zero so they
                // cannot reduce the total.
                double jornadaExc = (ord ? 0 : pars.Jornada) + Math.Max(pl.HorasExtra, 0);
                var o = Obra(obras, pl.ObraId.GetValueOrDefault());
                // Unnamed headcount adds hours to the obra only, times Personas. It adds no cost,
                // because there is no worker and so no ValorHh, and no per-person row or
                // programmed days.
                if (pl.Personal.Count == 0)                         // cupo sin nombrar: hay gente comprometida, pero no a quién
                { o.ProgOrd += jornadaOrd * pl.Personas; o.ProgExt += jornadaExc * pl.Personas; }
                else foreach (var tid in pl.Personal)
                {
                    // Extra hours are costed at ValorHh times FactorExtra. A worker missing from
                    // the list still adds hours, but at zero cost.
                    double costo = trab.TryGetValue(tid, out var tr) ? tr.ValorHh * (jornadaOrd + jornadaExc * pars.FactorExtra) : 0;
                    o.ProgOrd += jornadaOrd; o.ProgExt += jornadaExc; o.CostoProg += costo;
                    var pp = Persona(personas, tid);
                    pp.ProgOrd += jornadaOrd; pp.ProgExt += jornadaExc; pp.CostoProg += costo;
                    // A HashSet keeps a day counted once per worker, even when two plans overlap
                    // on it. DiasProg is therefore distinct days, while the hour totals still add
                    // up every plan.
                    if (!progDias.TryGetValue(tid, out var d)) progDias[tid] = d = new();
                    d.Add(dia);
                }
            }
        }
        // Lo real.
        foreach (var j in Jornadas(cn, desde, hasta, obraId).Where(x => x.Horas > 0))
        {
            var o = Obra(obras, j.ObraId);
            o.RealOrd += j.HorasOrdinarias; o.RealExt += j.HorasExtra; o.CostoReal += j.Costo;
            var pp = Persona(personas, j.TrabajadorId);
            pp.RealOrd += j.HorasOrdinarias; pp.RealExt += j.HorasExtra; pp.CostoReal += j.Costo;
            if (!realDias.TryGetValue(j.TrabajadorId, out var d)) realDias[j.TrabajadorId] = d = new();
            d.Add(j.Entrada.Date);
        }
        // Días programados sin marca de entrada: ausencia probable (el que marcó estuvo presente).
        var conMarcas = Marcaciones(cn, desde, hasta.AddDays(1), 0, 0, 100000).Where(m => m.Tipo == "ENTRADA").GroupBy(m => m.TrabajadorId)
            .ToDictionary(g => g.Key, g => g.Select(m => m.Momento.Date).ToHashSet());
        foreach (var (tid, hh) in personas)
        {
            var prog = progDias.TryGetValue(tid, out var d) ? d : new HashSet<DateTime>();
            var real = realDias.TryGetValue(tid, out var d2) ? d2 : new HashSet<DateTime>();
            var marcas = conMarcas.TryGetValue(tid, out var d3) ? d3 : new HashSet<DateTime>();
            hh.DiasProg = prog.Count; hh.DiasReal = real.Count;
            // Future programmed days are excluded, since nobody could have marked them yet. A day
            // is judged by a clock-in mark, not by a closed jornada.
            hh.DiasSinMarcar = prog.Count(dia => dia <= DateTime.Today && !marcas.Contains(dia));
        }
        foreach (var x in obras.Values.Concat(personas.Values))
        { x.ProgOrd = Math.Round(x.ProgOrd, 2); x.ProgExt = Math.Round(x.ProgExt, 2); x.RealOrd = Math.Round(x.RealOrd, 2); x.RealExt = Math.Round(x.RealExt, 2); x.CostoProg = Math.Round(x.CostoProg); x.CostoReal = Math.Round(x.CostoReal); }
        // Obras are sorted by total workload (programmed plus real), so the busiest come first.
        // Persons are sorted by name.
        return new HhProgramadoReal(obras.Values.OrderByDescending(o => o.Prog + o.Real).ToList(), personas.Values.OrderBy(x => x.Nombre).ToList());

        // La fila de una obra (0 = Despensa) o de una persona, creada la primera vez que aparece.
        HhComparada Obra(Dictionary<long, HhComparada> d, long id) => d.TryGetValue(id, out var x) ? x
            : d[id] = new HhComparada(id, nombresObra.TryGetValue(id, out var n) ? n : Despensa, "");
        HhComparada Persona(Dictionary<long, HhComparada> d, long id) => d.TryGetValue(id, out var x) ? x
            : d[id] = new HhComparada(id, trab.TryGetValue(id, out var t) ? t.Nombre : "", t?.Cargo ?? "");
    }

    /// <summary>Insumos de un vehículo o equipo: cantidad, costo neto, cada cuántos km u horas se reponen y el plan de mantención al que pertenecen.</summary>
    public static List<InsumoVeh> Insumos(SqliteConnection cn, long vehiculoId) => Db.Query(cn,
        @"SELECT i.*, IFNULL(p.nombre,'') AS plan FROM terr_veh_insumos i LEFT JOIN terr_veh_planes p ON p.id = i.plan_id
                        WHERE i.vehiculo_id = $v ORDER BY i.id", ("$v", vehiculoId)).Select(r => new InsumoVeh(
        L(r["id"]), L(r["vehiculo_id"]), S(r["tipo"]), S(r["descripcion"]), D(r["cantidad"]), D(r["costo_neto"]),
        D(r["cada_km"]), D(r["cada_horas"]), Ln(r["plan_id"]), S(r["plan"]), S(r["nota"]))).ToList();
}
