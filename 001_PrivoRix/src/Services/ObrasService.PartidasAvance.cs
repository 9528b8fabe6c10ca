using Microsoft.Data.Sqlite;

namespace PrivoRix.Services
{
    //  OBRAS — servicio ( 11-jul-2026 Tarea 16 )
    //
    //  Las obras viven en su propio cuaderno sin tocar el resto de Gescom.
    //
    //  PRECIO DE LA PARTIDA en la EP: precio_manual de la partida, o la
    //  suma de su APU (precio de la línea × cantidad de la línea).
    //
    //  AVANCE: cada EP suma sólo el avance registrado hasta la fecha de
    //  corte que todavía no se haya cobrado — y nunca más del total de la
    //  partida. Así se pueden registrar EP parciales del mismo período
    //  («hasta el 15» y «hasta el 30») y al final vienen completitas.
    //
    //  RETENCIÓN: % acumulativo al total de la EP. Devolución de anticipo:
    //  en cada EP se descuenta la parte del anticipo proporcional a su
    //  monto, sin pasarse del anticipo pendiente.
    public static partial class ObrasService
    {
        public static (long Id, string? Error) GuardarPartida(long? id, long obraId, string item, string descripcion,
            string unidad, double cantidad, double? precioManual, bool adicional, DateTime? inicio, DateTime? fin,
            IReadOnlyList<LineaApu> apu)
        {
            descripcion = (descripcion ?? "").Trim();
            if (descripcion.Length < 2) return (0, "Escribe la descripción de la partida.");
            if (cantidad <= 0) return (0, "La cantidad debe ser mayor que 0.");
            if (precioManual.HasValue && precioManual.Value < 0) return (0, "El precio no puede ser negativo.");
            if (inicio.HasValue && fin.HasValue && fin.Value < inicio.Value)
                return (0, "El término de la partida no puede ser anterior a su inicio.");
            //  Sin costo, el margen de cada partida y el presupuesto del comparativo
            //  vendrían mentiras — no se guardan análisis a medias
            //  ( 11-jul-2026 ordenamiento del audit_obras ).
            var malo = apu.Select((a, i) => (a, i)).FirstOrDefault(x =>
                x.a.Descripcion.Trim().Length == 0 || x.a.Cantidad <= 0 || x.a.CostoUnit < 0 ||
                Tipos.All(t => t.Codigo != x.a.Tipo));
            // The reported line number is 1-based, to match what the user sees. Only the first bad
            // line is reported.
            if (malo.a != null) return (0, $"Análisis de precio, línea {malo.i + 1}: indica qué es, la cantidad (mayor que 0) y su costo.");

            using var cn = PrivoRix.Data.Db.Open();
            //  Si ya hay avance sobre la partida, la cantidad no puede bajar de
            //  lo avanzado — y NADA de esto se guarda hasta que pase este check
            //  ( 11-jul-2026 Security H11 ).
            if (id.HasValue && id.Value > 0)
            {
                double avanzado = PrivoRix.Data.Db.Scalar<double>(cn,
                    "SELECT IFNULL(SUM(cantidad),0) FROM obra_avances WHERE partida_id = $p",
                    ("$p", id));
                // Once the item has recorded advance, its quantity cannot drop below it. The 1e-9
                // tolerance keeps floating-point noise in the summed advance from rejecting an
                // equal quantity. This check runs before the transaction, so nothing is written if
                // it fails.
                if (cantidad + 1e-9 < avanzado)
                    return (0, $"Ya hay {avanzado.ToString("0.##", PrivoRix.ViewModels.InvComun.Cl)} {unidad} avanzados: la cantidad no puede ser menor.");
            }
            // The item update, the removal of its old cost lines and the insert of the new ones
            // commit together. The breakdown is always replaced as a whole, never merged.
            using var tx = cn.BeginTransaction();
            var p = new[] {
                ("$o", obraId), ("$it", (item ?? "").Trim()), ("$d", descripcion),
                ("$u", (unidad ?? "").Trim()), ("$c", Math.Round(cantidad, 4)),
                ("$pm", precioManual.HasValue ? Math.Round(precioManual.Value, 2) : null),
                ("$a", adicional ? 1 : 0),
                ("$fi", inicio == null ? null : F(inicio.Value)),
                ("$ff", fin == null ? null : F(fin.Value)),
                ("$i", (object)(id ?? 0))
            };
            if (id.HasValue && id.Value > 0)
            {
                PrivoRix.Data.Db.Execute(cn, @"UPDATE obra_partidas SET item = $it, descripcion = $d, unidad = $u, cantidad = $c, precio_manual = $pm, es_adicional = $a,
                             fecha_inicio = $fi, fecha_fin = $ff, updated_at = datetime('now','localtime') WHERE id = $i", p);
                // Old cost lines are deleted and then rebuilt from the list passed in. An empty
                // list therefore leaves the item with no breakdown.
                PrivoRix.Data.Db.Execute(cn, "DELETE FROM obra_apu WHERE partida_id = $i", ("$i", id));
            }
            else
            {
                // New items go 10 past the highest order in the job, or 10 for the first item,
                // which leaves room between positions.
                PrivoRix.Data.Db.Execute(cn, @"INSERT INTO obra_partidas (obra_id, item, descripcion, unidad, cantidad, precio_manual, es_adicional, fecha_inicio, fecha_fin, orden)
                             VALUES ($o, $it, $d, $u, $c, $pm, $a, $fi, $ff, (SELECT IFNULL(MAX(orden),0) + 10 FROM obra_partidas WHERE obra_id = $o))", p);
                id = PrivoRix.Data.Db.LastInsertId(cn);
            }
            foreach (var a in apu)
                PrivoRix.Data.Db.Execute(cn, @"INSERT INTO obra_apu (partida_id, tipo, producto_id, descripcion, unidad, cantidad, costo_unit) VALUES ($p, $t, $pr, $d, $u, $c, $cu)",
                    ("$p", id), ("$t", a.Tipo), ("$pr", a.ProductoId), ("$d", a.Descripcion.Trim()), ("$u", a.Unidad.Trim()),
                    ("$c", Math.Round(a.Cantidad, 4)), ("$cu", Math.Round(a.CostoUnit, 2)));
            tx.Commit();
            return (id.Value, null);
        }

        /// <summary>Sube o baja la partida en el orden de su grupo (sólo
        /// cambia la presentación, no cobra ni descuenta plata).</summary>
        public static void MoverPartida(long partidaId, int direccion)
        {
            using var cn = PrivoRix.Data.Db.Open();
            var dato = PrivoRix.Data.Db.Query(cn,
                "SELECT obra_id, es_adicional FROM obra_partidas WHERE id = $p", ("$p", partidaId)).FirstOrDefault();
            if (dato == null) return;
            //  Se reordena SÓLO dentro de su grupo (obra + tipo): si no, el
            //  índice saltaba al vecino de OTRO contrato y el UPDATE no movía
            //  nada (OB-🟠5 del audit_obras_4_jul_2026).
            var ids = PrivoRix.Data.Db.Query(cn,
                "SELECT id FROM obra_partidas WHERE obra_id = $o AND es_adicional = $a ORDER BY orden, id",
                ("$o", dato["obra_id"]), ("$a", dato["es_adicional"])).Select(r => Convert.ToInt64(r["id"])).ToList();
            // Only the sign of the direction matters, so an item moves one place at a time. An
            // unknown item, or a move past either end, does nothing.
            int i = ids.IndexOf(partidaId), j = i + Math.Sign(direccion);
            if (i < 0 || j < 0 || j >= ids.Count) return;
            (ids[i], ids[j]) = (ids[j], ids[i]);
            using var tx = cn.BeginTransaction();
            // The whole group is renumbered 10, 20, 30… rather than just swapping two values. Ties
            // and gaps left in the old order are cleared this way.
            for (int k = 0; k < ids.Count; k++)
                PrivoRix.Data.Db.Execute(cn, "UPDATE obra_partidas SET orden = $n, updated_at = datetime('now','localtime') WHERE id = $i",
                    ("$n", (k + 1) * 10), ("$i", ids[k]));
            tx.Commit();
        }

        public static string? EliminarPartida(long partidaId)
        {
            using var cn = PrivoRix.Data.Db.Open();
            // Items with advance or with lines in a payment statement are refused before anything
            // is changed. Voided statements still count here.
            if (PrivoRix.Data.Db.Scalar<long>(cn, "SELECT COUNT(*) FROM obra_avances WHERE partida_id = $p", ("$p", partidaId)) > 0)
                return "La partida tiene avance registrado: no se puede eliminar.";
            if (PrivoRix.Data.Db.Scalar<long>(cn, "SELECT COUNT(*) FROM obra_ep_detalle WHERE partida_id = $p", ("$p", partidaId)) > 0)
                return "La partida está en un estado de pago: no se puede eliminar.";
            //  Un gasto que había imputado a esta partida pasa a ninguna, no se
            //  pierde ni queda apuntando a una partida que ya no existe
            //  ( 11-jul-2026 Audit M-5 ).
            using var tx = cn.BeginTransaction();
            // Expenses, cost lines and the item are changed in one transaction, so a failure
            // leaves the item intact.
            PrivoRix.Data.Db.Execute(cn, "UPDATE obra_gastos SET partida_id = NULL WHERE partida_id = $p", ("$p", partidaId));
            PrivoRix.Data.Db.Execute(cn, "DELETE FROM obra_apu WHERE partida_id = $p", ("$p", partidaId));
            PrivoRix.Data.Db.Execute(cn, "DELETE FROM obra_partidas WHERE id = $p", ("$p", partidaId));
            tx.Commit();
            return null;
        }

        // ════════════════════════ AVANCE ════════════════════════

        public static List<Avance> Avances(long obraId)
        {
            using var cn = PrivoRix.Data.Db.Open();
            return PrivoRix.Data.Db.Query(cn,
                @"SELECT a.id, a.partida_id, p.item || ' ' || p.descripcion AS partida, p.unidad, a.fecha, a.cantidad, a.observaciones
                                FROM obra_avances a JOIN obra_partidas p ON p.id = a.partida_id WHERE a.obra_id = $o ORDER BY a.fecha DESC, a.id DESC",
                ("$o", obraId)).Select(r => new Avance(Convert.ToInt64(r["id"]), Convert.ToInt64(r["partida_id"]),
                    (Convert.ToString(r["partida"]) ?? "").Trim(), Convert.ToString(r["unidad"]) ?? "",
                    LeerFecha(r["fecha"]) ?? DateTime.Today, Convert.ToDouble(r["cantidad"]), Convert.ToString(r["observaciones"]) ?? "")).ToList();
        }

        private static double Cobrado(SqliteConnection cn, long partidaId)
        {
            // Voided statements are excluded, so voiding one frees its quantity to be billed
            // again.
            return PrivoRix.Data.Db.Scalar<double>(cn,
                @"SELECT IFNULL(SUM(d.cant_periodo),0) FROM obra_ep_detalle d JOIN obra_estados_pago e ON e.id = d.ep_id
                                 WHERE d.partida_id = $p AND e.estado <> 'ANULADO'", ("$p", partidaId));
        }

        public static double CobradoPartida(long partidaId)
        {
            using var cn = PrivoRix.Data.Db.Open();
            return Cobrado(cn, partidaId);
        }

        /// <summary>Registra avance (puede ser negativo para corregir). NO
        /// puede tocar una partida cobrada ni sobrepasar el total.</summary>
        public static string? RegistrarAvance(long obraId, long partidaId, DateTime fecha, double cantidad, string observaciones)
        {
            if (cantidad == 0 || double.IsNaN(cantidad)) return "Indica cuánto se avanzó (puede ser negativo para corregir).";
            if (fecha.Date > DateTime.Today) return "La fecha no puede ser futura.";
            using var cn = PrivoRix.Data.Db.Open();
            var obra = ObraPorId(cn, obraId);
            //  Con la obra caída ni un parte — sin esto, menos margen en una
            //  obra anulada ( 11-jul-2026 ordenamiento del audit_obras ).
            if (obra == null || obra.Anulada) return "La obra no existe o está anulada.";
            var pt = PrivoRix.Data.Db.Query(cn, "SELECT cantidad, unidad, descripcion FROM obra_partidas WHERE id = $p AND obra_id = $o",
                ("$p", partidaId), ("$o", obraId)).FirstOrDefault();
            if (pt == null) return "Elige la partida.";
            double total = Convert.ToDouble(pt["cantidad"]);
            double avanzado = PrivoRix.Data.Db.Scalar<double>(cn, "SELECT IFNULL(SUM(cantidad),0) FROM obra_avances WHERE partida_id = $p", ("$p", partidaId));
            string uni = Convert.ToString(pt["unidad"])!;
            // The three checks compare the running total after this entry: it may not exceed the
            // item quantity, fall below what is billed, or go negative. A negative entry is
            // allowed as a correction as long as all three hold.
            if (avanzado + cantidad > total + 1e-9)
                return $"«{pt["descripcion"]}» tiene {total.ToString("0.##", PrivoRix.ViewModels.InvComun.Cl)} {uni}: con esto quedaría en {(avanzado + cantidad).ToString("0.##", PrivoRix.ViewModels.InvComun.Cl)} {uni}. Si la obra creció, súbele la cantidad (o agrégala como adicional).";
            if (avanzado + cantidad < Cobrado(cn, partidaId) - 1e-9)
                return "No se puede bajar el avance de lo que ya se cobró en estados de pago.";
            if (avanzado + cantidad < -1e-9)
                return "El avance no puede quedar negativo.";
            PrivoRix.Data.Db.Execute(cn, "INSERT INTO obra_avances (obra_id, partida_id, fecha, cantidad, observaciones, usuario_id) VALUES ($o, $p, $f, $c, $ob, $u)",
                ("$o", obraId), ("$p", partidaId), ("$f", F(fecha)), ("$c", Math.Round(cantidad, 4)),
                ("$ob", (observaciones ?? "").Trim()), ("$u", Usuario));
            // The first advance on a job still in the budget state moves it to in-progress. Later
            // entries leave the state alone.
            if (obra.Estado == "PRESUPUESTO")
                PrivoRix.Data.Db.Execute(cn, "UPDATE obras SET estado = 'EN_EJECUCION', updated_at = datetime('now','localtime') WHERE id = $o", ("$o", obraId));
            return null;
        }

        public static string? EditarAvance(long avanceId, DateTime fecha, double cantidad, string observaciones)
        {
            if (cantidad == 0 || double.IsNaN(cantidad)) return "La cantidad no puede ser 0 (si no va, quítalo).";
            if (fecha.Date > DateTime.Today) return "La fecha no puede ser futura.";
            using var cn = PrivoRix.Data.Db.Open();
            var dato = PrivoRix.Data.Db.Query(cn, @"SELECT a.partida_id, p.cantidad AS total, p.unidad, p.descripcion FROM obra_avances a
                                JOIN obra_partidas p ON p.id = a.partida_id WHERE a.id = $i", ("$i", avanceId)).FirstOrDefault();
            if (dato == null) return "El avance no existe.";
            long paId = Convert.ToInt64(dato["partida_id"]);
            // The edited entry is left out of the sum, so the limits apply to the other entries
            // plus its new quantity.
            double otros = PrivoRix.Data.Db.Scalar<double>(cn, "SELECT IFNULL(SUM(cantidad),0) FROM obra_avances WHERE partida_id = $p AND id <> $i",
                ("$p", paId), ("$i", avanceId));
            double total = Convert.ToDouble(dato["total"]);
            if (otros + cantidad > total + 1e-9)
                return $"«{dato["descripcion"]}» tiene {total.ToString("0.##", PrivoRix.ViewModels.InvComun.Cl)} {dato["unidad"]}: con esto quedaría en {(otros + cantidad).ToString("0.##", PrivoRix.ViewModels.InvComun.Cl)}.";
            if (otros + cantidad < Cobrado(cn, paId) - 1e-9)
                return "No se puede bajar el avance de lo que ya se cobró en estados de pago.";
            if (otros + cantidad < -1e-9)
                return "El avance no puede quedar negativo.";
            PrivoRix.Data.Db.Execute(cn, "UPDATE obra_avances SET fecha = $f, cantidad = $c, observaciones = $o, updated_at = datetime('now','localtime') WHERE id = $i",
                ("$f", F(fecha)), ("$c", Math.Round(cantidad, 4)), ("$o", (observaciones ?? "").Trim()), ("$i", avanceId));
            return null;
        }

        public static string? QuitarAvance(long avanceId)
        {
            using var cn = PrivoRix.Data.Db.Open();
            var dato = PrivoRix.Data.Db.Query(cn, "SELECT partida_id, cantidad FROM obra_avances WHERE id = $i", ("$i", avanceId)).FirstOrDefault();
            if (dato == null) return null;
            long paId = Convert.ToInt64(dato["partida_id"]);
            //  El total del avance de la partida queda así:
            double totalActual = PrivoRix.Data.Db.Scalar<double>(cn,
                "SELECT IFNULL(SUM(cantidad),0) FROM obra_avances WHERE partida_id = $p AND id <> $i",
                ("$p", paId), ("$i", avanceId));
            // The entry may only be removed if the remaining advance still covers what was billed.
            // An entry that is already gone is reported as success.
            if (totalActual < Cobrado(cn, paId) - 1e-9)
                return "Ese avance ya se cobró en un estado de pago: anula primero el estado de pago.";
            PrivoRix.Data.Db.Execute(cn, "DELETE FROM obra_avances WHERE id = $i", ("$i", avanceId));
            return null;
        }

        // ════════════════════════ ESTADO DE PAGO ════════════════════════

        public static EstadoPago Preparar(long obraId, DateTime fechaCorte)
        {
            using var cn = PrivoRix.Data.Db.Open();
            return Preparar(cn, obraId, fechaCorte);
        }

        private static EstadoPago Preparar(SqliteConnection cn, long obraId, DateTime fechaCorte)
        {
            var o = ObraPorId(cn, obraId)!;
            var partidas = Partidas(cn, obraId, fechaCorte);
            //  El % de avance y el saldo son los del contrato ENTERO (adicionales
            //  incluidos), no sólo los de esta ventana de cobro: si no, con
            //  períodos parciales el porcentaje sale falso y se puede cobrar de
            //  más ( 11-jul-2026 audit_obras — E-2/E-3 ).
            double totalContrato = Partidas(cn, obraId, null).Sum(p => p.Total);
            var lineas = partidas.Select(p =>
            {
                double cob = Cobrado(cn, p.Id);
                // Each line may bill only what is advanced by the cutoff, minus what non-void
                // statements already billed, and never past the item quantity. Example: quantity
                // 100, advanced 120 by the cutoff, billed 70, gives min(120,100) − 70 = 30. If
                // billed is already above that, the result is clamped to 0, not negative.
                return new LineaEp(p.Id, p.Item, p.Descripcion, p.Unidad, p.Cantidad, p.PrecioUnit, cob,
                    //  ¿Cuánto puede salir ahora? — lo avanzado a la fecha de
                    //  corte, menos lo cobrado, y JAMÁS más del total.
                    Math.Round(Math.Max(0, Math.Min(p.Avanzado, p.Cantidad) - cob), 4));
            }).ToList();
            double bruto = lineas.Sum(l => l.Monto);
            // Retention, repayment and VAT are rounded to whole units, while the gross keeps
            // whatever decimals the line amounts carry.
            double retencion = Math.Round(bruto * o.RetencionPct / 100.0, 0);
            //  Anticipo: se amortiza en proporción al monto de cada EP frente
            //  al total del contrato, sin pasarse del anticipo pendiente.
            double descontado = PrivoRix.Data.Db.Scalar<double>(cn,
                "SELECT IFNULL(SUM(anticipo_desc),0) FROM obra_estados_pago WHERE obra_id = $o AND estado <> 'ANULADO'", ("$o", obraId));
            double pendiente = o.Anticipo - descontado;
            // Repayment is the advance times this statement's gross over the contract total,
            // capped at what is still pending. Example: advance 1,000,000, contract 10,000,000,
            // gross 2,000,000 gives 200,000; if only 150,000 is pending, 150,000. A zero contract
            // total repays nothing and avoids dividing by zero.
            double anticipoDesc = totalContrato > 0
                ? Math.Round(Math.Min(Math.Max(0, pendiente), o.Anticipo * bruto / totalContrato), 0)
                : 0;
            double neto = bruto - retencion - anticipoDesc;
            double iva = Math.Round(neto * Iva(cn), 0);
            // The next number is one past the highest for this job, voided statements included, so
            // a voided number is not reused.
            long numero = PrivoRix.Data.Db.Scalar<long>(cn, "SELECT IFNULL(MAX(numero),0) + 1 FROM obra_estados_pago WHERE obra_id = $o", ("$o", obraId));
            return new EstadoPago(0, numero, fechaCorte, "EMITIDO", bruto, retencion, anticipoDesc, neto, iva, neto + iva, "", null, "", lineas, null, "", "", 0);
        }

        /// <summary>Emite el EP y cobra lo avanzado; deja las partidas así
        /// trabadas para que no se cobre lo mismo dos veces.</summary>
        public static (long Id, string? Error) EmitirEstadoPago(long obraId, DateTime fechaCorte, string observaciones)
        {
            if (fechaCorte.Date > DateTime.Today) return (0, "La fecha de corte no puede ser futura.");
            using var cn = PrivoRix.Data.Db.Open();
            var obra = ObraPorId(cn, obraId);
            if (obra == null || obra.Anulada) return (0, "La obra no existe o está anulada.");
            // The statement is computed on this connection before the transaction opens. Amounts
            // are then saved exactly as previewed, with no second calculation inside the
            // transaction.
            var ep = Preparar(cn, obraId, fechaCorte);
            // Statements with no new billable advance are refused. The check is on the gross
            // amount, before retention and repayment.
            if (ep.Monto <= 0) return (0, "No hay avance nuevo que cobrar a esa fecha: registra el avance primero.");
            using var tx = cn.BeginTransaction();
            PrivoRix.Data.Db.Execute(cn, @"INSERT INTO obra_estados_pago (obra_id, numero, fecha, estado, monto, retencion, anticipo_desc, neto, iva, total, observaciones, usuario_id)
                         VALUES ($o, $n, $f, 'EMITIDO', $m, $r, $a, $ne, $iv, $t, $ob, $u)",
                ("$o", obraId), ("$n", ep.Numero), ("$f", F(fechaCorte)), ("$m", ep.Monto), ("$r", ep.Retencion),
                ("$a", ep.AnticipoDesc), ("$ne", ep.Neto), ("$iv", ep.Iva), ("$t", ep.Total), ("$ob", (observaciones ?? "").Trim()), ("$u", Usuario));
            long epId = PrivoRix.Data.Db.LastInsertId(cn);
            // Only lines with quantity in this period get a detail row. Those rows are what
            // Cobrado sums later, so they lock that advance against being billed twice.
            foreach (var l in ep.Lineas.Where(l => l.Periodo > 0))
                PrivoRix.Data.Db.Execute(cn, @"INSERT INTO obra_ep_detalle (ep_id, partida_id, cant_anterior, cant_periodo, precio_unit, monto) VALUES ($e, $p, $a, $c, $pu, $m)",
                    ("$e", epId), ("$p", l.PartidaId), ("$a", l.Anterior), ("$c", l.Periodo), ("$pu", l.PrecioUnit), ("$m", l.Monto));
            tx.Commit();
            // The audit entry is written after the commit, so it is only recorded once the
            // statement is stored.
            ConsultaVentaService.Auditar("obras", "estado_pago", "obra", obraId,
                $"Obra {obra.Codigo}: estado de pago N° {ep.Numero} por ${PrivoRix.ViewModels.InvComun.N0(ep.Total)}", "info",
                new { obra.Codigo, ep.Numero, ep.Monto, ep.Retencion, ep.AnticipoDesc, ep.Total });
            return (epId, null);
        }

        public static List<EstadoPago> EstadosPago(long obraId)
        {
            using var cn = PrivoRix.Data.Db.Open();
            return EstadosPago(cn, obraId);
        }
    }
}
