using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>Cilindros: el maestro, los movimientos, los cargos, las garantías, la trazabilidad y
/// el traspaso a facturación.</summary>
public static partial class CilindrosService
{
    // ---------------------------------------------------------------- cilindros

    private const string SelectCilindro = @"
        SELECT c.id, c.codigo, IFNULL(c.producto_id, 0) AS producto_id, IFNULL(p.nombre, '') AS gas, c.estado,
               IFNULL(c.cliente_id, 0) AS cliente_id, IFNULL(cl.razon_social, '') AS cliente, c.salida, IFNULL(c.notas, '') AS notas
          FROM cil_cilindros c
          LEFT JOIN productos p ON p.id = c.producto_id
          LEFT JOIN clientes cl ON cl.id = c.cliente_id";

    /// <summary>Cilindro con sus días fuera y la luz del semáforo según la regla de su cliente.</summary>
    private static Cilindro LeerCilindro(SqliteConnection cn, Dictionary<string, object?> r, Dictionary<long, Regla> reglas)
    {
        var c = new Cilindro(Id(r["id"]), Texto(r["codigo"]), Id(r["producto_id"]), Texto(r["gas"]), Texto(r["estado"]),
            Id(r["cliente_id"]), Texto(r["cliente"]), Fecha(r["salida"]), Texto(r["notas"]));
        if (c.Estado != "arrendado" || c.Salida is not { } salida) return c;
        if (!reglas.TryGetValue(c.ClienteId, out var regla)) reglas[c.ClienteId] = regla = ReglaDe(cn, c.ClienteId);
        var dias = Math.Max(0, (DateTime.Today - salida.Date).Days);
        var limite = regla.PlazoDias + regla.DiasGracia;
        // Amarilla en el último décimo del plazo (al menos los dos últimos días).
        var aviso = Math.Max(2, regla.PlazoDias / 10);
        var luz = dias > limite ? Luz.Roja : limite - dias <= aviso ? Luz.Amarilla : Luz.Verde;
        return c with { Dias = dias, Limite = limite, Luz = luz };
    }

    /// <summary>Todos los cilindros, eliminados incluidos (con <paramref name="soloRama"/>, solo los
    /// de gases de la rama Cilindros), ordenados por código.</summary>
    public static List<Cilindro> Cilindros(bool soloRama = false)
    {
        using var cn = Db.Open();
        var reglas = new Dictionary<long, Regla>();
        return Db.Query(cn, SelectCilindro + @"
             WHERE IFNULL(c.borrado, 0) = 0" + (soloRama ? " AND (p.id IS NULL OR IFNULL(p.rama, '') = $rama)" : "") + @"
             ORDER BY c.codigo", ("$rama", Rama))
            .Select(r => LeerCilindro(cn, r, reglas)).ToList();
    }

    private static Cilindro? CilindroPorCodigo(SqliteConnection cn, string codigo)
    {
        var r = Db.Query(cn, SelectCilindro + " WHERE c.codigo = $c AND IFNULL(c.borrado, 0) = 0 LIMIT 1", ("$c", codigo)).FirstOrDefault();
        return r is null ? null : LeerCilindro(cn, r, new());
    }

    // ---------------------------------------------------------------- movimientos

    /// <summary>
    /// Registra un movimiento del cilindro leído. Ingreso: lo crea disponible con su gas. Arriendo:
    /// sale al cliente (cobra la llenada y deja la garantía, cobrada con <paramref name="garantiaMedio"/>
    /// o por cobrar). Retorno: vuelve vacío (cierra el arriendo y su atraso; la garantía cobrada
    /// queda por devolver). Reingreso: el vacío vuelve lleno. Baja: deja de contarse.
    /// </summary>
    public static ResultadoMov Mover(string codigo, string accion, long? clienteId, long? gasId, string? nota,
        DateTime? fecha = null, string? garantiaMedio = null, string? retira = null)
    {
        var cod = NormalizarCodigo(codigo);
        if (cod.Length == 0) return new ResultadoMov(codigo, "Falta el código.", false);
        if (Acciones.All(a => a.Clave != accion)) return new ResultadoMov(cod, "Elige la acción.", false);
        var cuando = fecha ?? DateTime.Now;
        var usuario = Usuario();
        nota = (nota ?? "").Trim();
        retira = (retira ?? "").Trim();
        try
        {
            using var cn = Db.Open();
            var c = CilindroPorCodigo(cn, cod);
            if (accion == "ingreso")
            {
                if (c != null) return new ResultadoMov(cod, $"Ya existe ({NombreEstado(c.Estado).ToLowerInvariant()}, {c.Gas}).", false);
                if (gasId is not { } gas || gas <= 0) return new ResultadoMov(cod, "Elige el tipo de gas del cilindro nuevo.", false);
                using var tx = cn.BeginTransaction();
                Db.Execute(cn, @"INSERT INTO cil_cilindros (codigo, producto_id, estado, notas, creado_en)
                                 VALUES ($c, $p, 'disponible', '', $f)", ("$c", cod), ("$p", gas), ("$f", cuando.ToString(FormatoFecha, Inv)));
                var nuevo = Db.LastInsertId(cn);
                InsertarMovimiento(cn, nuevo, "ingreso", cuando, null, usuario, nota, "");
                tx.Commit();
                return new ResultadoMov(cod, "Ingreso registrado: queda disponible.", true);
            }
            if (c == null) return new ResultadoMov(cod, "No existe ese cilindro: regístralo primero con «Ingreso».", false);
            if (c.Estado == "eliminado") return new ResultadoMov(cod, "Está dado de baja.", false);
            switch (accion)
            {
                case "arriendo":
                {
                    if (clienteId is not { } cli || cli <= 0) return new ResultadoMov(cod, "Elige el cliente que se lo lleva.", false);
                    if (c.Estado == "arrendado") return new ResultadoMov(cod, $"Ya está arrendado a {c.Cliente}: primero regístralo como «Retorno».", false);
                    if (c.Estado == "vacio") return new ResultadoMov(cod, "Está vacío: primero regístralo como «Reingreso» (lleno).", false);
                    using var tx = cn.BeginTransaction();
                    Db.Execute(cn, "UPDATE cil_cilindros SET estado = 'arrendado', cliente_id = $cl, salida = $f WHERE id = $id",
                        ("$cl", cli), ("$f", cuando.ToString(FormatoFecha, Inv)), ("$id", c.Id));
                    var mov = InsertarMovimiento(cn, c.Id, "arriendo", cuando, cli, usuario, nota, retira);
                    var llenada = ValorLlenada(cn, cli, c.ProductoId);
                    if (llenada > 0)
                        InsertarCargo(cn, c.Id, cli, mov, "llenada", cuando.Date, cuando.Date, 1, llenada);
                    var garantia = ValorGarantia(cn, cli, c.ProductoId);
                    var aviso = "";
                    if (garantia > 0)
                    {
                        var cobrada = !string.IsNullOrWhiteSpace(garantiaMedio);
                        Db.Execute(cn, @"INSERT INTO cil_garantias (cilindro_id, cliente_id, movimiento_id, monto, estado, fecha, medio, cobrada_en,
                                                                    devuelta_medio, notas, usuario)
                                         VALUES ($c, $cl, $m, $mo, $e, $f, $me, $ce, '', '', $u)",
                            ("$c", c.Id), ("$cl", cli), ("$m", mov), ("$mo", garantia), ("$e", cobrada ? "cobrada" : "por_cobrar"),
                            ("$f", cuando.ToString(FormatoFecha, Inv)), ("$me", cobrada ? garantiaMedio!.Trim() : ""),
                            ("$ce", cobrada ? cuando.ToString(FormatoFecha, Inv) : null), ("$u", usuario));
                        if (cobrada) AnotarEnCaja(cn, garantiaMedio!, true, "Garantía cilindro " + cod, garantia);
                        aviso = cobrada ? $" Garantía {Pesos(garantia)} cobrada." : $" Garantía {Pesos(garantia)} por cobrar.";
                    }
                    tx.Commit();
                    var nombre = Db.Scalar<string>(cn, "SELECT razon_social FROM clientes WHERE id = $id", ("$id", cli)) ?? "";
                    return new ResultadoMov(cod, $"Arrendado a {nombre}.{aviso}", true);
                }
                case "retorno":
                {
                    if (c.Estado != "arrendado") return new ResultadoMov(cod, $"No está arrendado ({NombreEstado(c.Estado).ToLowerInvariant()}).", false);
                    using var tx = cn.BeginTransaction();
                    // Los cargos del arriendo quedan al día hasta la vuelta (el atraso se cierra aquí).
                    var arriendo = UltimoArriendo(cn, c.Id);
                    if (arriendo is { } a) CargosDeEstadia(cn, c.Id, c.ProductoId, c.ClienteId, a.Id, a.Fecha, cuando);
                    Db.Execute(cn, "UPDATE cil_cilindros SET estado = 'vacio', cliente_id = NULL, salida = NULL WHERE id = $id", ("$id", c.Id));
                    InsertarMovimiento(cn, c.Id, "retorno", cuando, c.ClienteId, usuario, nota, retira);
                    if (arriendo is { } a2)
                    {
                        Db.Execute(cn, "UPDATE cil_garantias SET estado = 'por_devolver' WHERE movimiento_id = $m AND estado = 'cobrada'", ("$m", a2.Id));
                        Db.Execute(cn, "UPDATE cil_garantias SET estado = 'anulada' WHERE movimiento_id = $m AND estado = 'por_cobrar'", ("$m", a2.Id));
                    }
                    tx.Commit();
                    var fuera = Math.Max(0, (cuando.Date - (c.Salida ?? cuando).Date).Days);
                    return new ResultadoMov(cod, $"Retorno de {c.Cliente} después de {fuera} día(s): queda vacío.", true);
                }
                case "reingreso":
                {
                    if (c.Estado != "vacio")
                        return new ResultadoMov(cod, c.Estado == "arrendado" ? $"Está arrendado a {c.Cliente}: primero «Retorno»." : "Ya está disponible.", false);
                    using var tx = cn.BeginTransaction();
                    Db.Execute(cn, "UPDATE cil_cilindros SET estado = 'disponible' WHERE id = $id", ("$id", c.Id));
                    InsertarMovimiento(cn, c.Id, "reingreso", cuando, null, usuario, nota, "");
                    tx.Commit();
                    return new ResultadoMov(cod, "Reingreso registrado: queda disponible.", true);
                }
                default: // baja
                {
                    using var tx = cn.BeginTransaction();
                    long? cliente = null;
                    if (c.Estado == "arrendado")
                    {
                        // Se pierde en manos del cliente: el arriendo se cobra hasta hoy y la garantía queda para retenerla.
                        cliente = c.ClienteId;
                        if (UltimoArriendo(cn, c.Id) is { } a) CargosDeEstadia(cn, c.Id, c.ProductoId, c.ClienteId, a.Id, a.Fecha, cuando);
                    }
                    Db.Execute(cn, "UPDATE cil_cilindros SET estado = 'eliminado', cliente_id = NULL, salida = NULL WHERE id = $id", ("$id", c.Id));
                    InsertarMovimiento(cn, c.Id, "baja", cuando, cliente, usuario, nota, "");
                    tx.Commit();
                    return new ResultadoMov(cod, "Dado de baja.", true);
                }
            }
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("Cilindros: mover " + accion, ex);
            return new ResultadoMov(cod, "No se pudo registrar: " + ex.Message, false);
        }
    }

    private static string Pesos(double v) => "$" + Math.Round(v).ToString("#,##0", System.Globalization.CultureInfo.GetCultureInfo("es-CL"));

    private static long InsertarMovimiento(SqliteConnection cn, long cilindroId, string tipo, DateTime fecha, long? clienteId,
        string usuario, string notas, string retira)
    {
        Db.Execute(cn, @"INSERT INTO cil_movimientos (cilindro_id, tipo, fecha, cliente_id, usuario, notas, retira)
                         VALUES ($c, $t, $f, $cl, $u, $n, $r)",
            ("$c", cilindroId), ("$t", tipo), ("$f", fecha.ToString(FormatoFecha, Inv)), ("$cl", clienteId),
            ("$u", usuario), ("$n", notas), ("$r", retira));
        return Db.LastInsertId(cn);
    }

    private static (long Id, DateTime Fecha)? UltimoArriendo(SqliteConnection cn, long cilindroId)
    {
        var r = Db.Query(cn, @"SELECT id, fecha FROM cil_movimientos WHERE cilindro_id = $c AND tipo = 'arriendo' AND IFNULL(borrado, 0) = 0
                                ORDER BY fecha DESC, id DESC LIMIT 1", ("$c", cilindroId)).FirstOrDefault();
        return r is null || Fecha(r["fecha"]) is not { } f ? null : (Id(r["id"]), f);
    }

    private const string SelectMovimiento = @"
        SELECT m.id, m.cilindro_id, IFNULL(c.codigo, '') AS codigo, IFNULL(p.nombre, '') AS gas, m.tipo, m.fecha,
               IFNULL(m.cliente_id, 0) AS cliente_id, IFNULL(cl.razon_social, '') AS cliente, IFNULL(m.usuario, '') AS usuario,
               IFNULL(m.notas, '') AS notas, IFNULL(m.retira, '') AS retira
          FROM cil_movimientos m
          JOIN cil_cilindros c ON c.id = m.cilindro_id
          LEFT JOIN productos p ON p.id = c.producto_id
          LEFT JOIN clientes cl ON cl.id = m.cliente_id";

    private static Movimiento LeerMovimiento(Dictionary<string, object?> r) => new(Id(r["id"]), Id(r["cilindro_id"]),
        Texto(r["codigo"]), Texto(r["gas"]), Texto(r["tipo"]), Fecha(r["fecha"]) ?? DateTime.MinValue, Id(r["cliente_id"]),
        Texto(r["cliente"]), Texto(r["usuario"]), Texto(r["notas"]), Texto(r["retira"]));

    /// <summary>Movimientos entre dos días (ambos incluidos), del más nuevo al más antiguo; filtra por
    /// texto (código, cliente, usuario, notas, quién retira), por cilindro y por cliente.</summary>
    public static List<Movimiento> Movimientos(DateTime desde, DateTime hasta, string? buscar = null, long? cilindroId = null, long? cliente = null)
    {
        using var cn = Db.Open();
        var b = (buscar ?? "").Trim();
        return Db.Query(cn, SelectMovimiento + @"
             WHERE IFNULL(m.borrado, 0) = 0 AND substr(m.fecha, 1, 10) BETWEEN $d AND $h
               AND ($cil IS NULL OR m.cilindro_id = $cil) AND ($cli IS NULL OR m.cliente_id = $cli)
               AND ($b = '' OR c.codigo LIKE '%' || $b || '%' OR cl.razon_social LIKE '%' || $b || '%'
                    OR m.usuario LIKE '%' || $b || '%' OR m.notas LIKE '%' || $b || '%' OR m.retira LIKE '%' || $b || '%')
             ORDER BY m.fecha DESC, m.id DESC",
                ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)),
                ("$cil", cilindroId), ("$cli", cliente), ("$b", b))
            .Select(LeerMovimiento).ToList();
    }

    // ---------------------------------------------------------------- cargos

    private static void InsertarCargo(SqliteConnection cn, long cilindroId, long clienteId, long movimientoId, string tipo,
        DateTime desde, DateTime hasta, double cantidad, double monto)
        => Db.Execute(cn, @"INSERT INTO cil_cargos (cilindro_id, cliente_id, movimiento_id, tipo, desde, hasta, cantidad, monto, estado, creado_en)
                            VALUES ($c, $cl, $m, $t, $d, $h, $q, $mo, 'pendiente', $f)",
            ("$c", cilindroId), ("$cl", clienteId), ("$m", movimientoId), ("$t", tipo),
            ("$d", desde.ToString("yyyy-MM-dd", Inv)), ("$h", hasta.ToString("yyyy-MM-dd", Inv)),
            ("$q", cantidad), ("$mo", Math.Round(monto)), ("$f", Ahora()));

    /// <summary>
    /// Cargos que faltan de un arriendo hasta <paramref name="hasta"/>: el arriendo mensual por
    /// cada mes o fracción desde la salida, y el atraso por cada día pasado el plazo y la gracia.
    /// Devuelve cuántos creó.
    /// </summary>
    private static int CargosDeEstadia(SqliteConnection cn, long cilindroId, long productoId, long clienteId, long movimientoId,
        DateTime salida, DateTime hasta)
    {
        int creados = 0;
        var inicio = salida.Date;
        var fin = hasta.Date;
        var hechos = Db.Query(cn, "SELECT tipo, desde, hasta FROM cil_cargos WHERE movimiento_id = $m AND IFNULL(borrado, 0) = 0",
            ("$m", movimientoId));
        var mensual = PrecioMensual(cn, clienteId, productoId);
        if (mensual > 0)
        {
            var yaDesde = hechos.Where(h => Texto(h["tipo"]) == "arriendo").Select(h => Texto(h["desde"])).ToHashSet();
            for (int i = 0; inicio.AddMonths(i) <= fin; i++)
            {
                var d = inicio.AddMonths(i);
                if (yaDesde.Contains(d.ToString("yyyy-MM-dd", Inv))) continue;
                InsertarCargo(cn, cilindroId, clienteId, movimientoId, "arriendo", d, inicio.AddMonths(i + 1).AddDays(-1), 1, mensual);
                creados++;
            }
        }
        var regla = ReglaDe(cn, clienteId);
        var vence = inicio.AddDays(regla.PlazoDias + regla.DiasGracia);
        var porDia = AtrasoPorDia(cn, clienteId, productoId);
        if (fin > vence && porDia > 0)
        {
            var ultimo = hechos.Where(h => Texto(h["tipo"]) == "atraso").Select(h => Fecha(h["hasta"])).Where(f => f != null)
                .Select(f => f!.Value.Date).DefaultIfEmpty(vence).Max();
            var desde = (ultimo > vence ? ultimo : vence).AddDays(1);
            if (desde <= fin)
            {
                var dias = (fin - desde).Days + 1;
                InsertarCargo(cn, cilindroId, clienteId, movimientoId, "atraso", desde, fin, dias, dias * porDia);
                creados++;
            }
        }
        return creados;
    }

    /// <summary>Genera los cargos que faltan hasta hoy (o la fecha dada) de todos los cilindros
    /// arrendados, según la regla de cada cliente. Devuelve cuántos creó.</summary>
    public static int GenerarCargosAlDia(DateTime? hasta = null)
    {
        var fin = hasta ?? DateTime.Today;
        using var cn = Db.Open();
        int creados = 0;
        using var tx = cn.BeginTransaction();
        foreach (var r in Db.Query(cn, @"SELECT id, IFNULL(producto_id, 0) AS producto_id, cliente_id FROM cil_cilindros
                                          WHERE estado = 'arrendado' AND cliente_id IS NOT NULL AND IFNULL(borrado, 0) = 0"))
        {
            var id = Id(r["id"]);
            if (UltimoArriendo(cn, id) is { } a)
                creados += CargosDeEstadia(cn, id, Id(r["producto_id"]), Id(r["cliente_id"]), a.Id, a.Fecha, fin);
        }
        tx.Commit();
        return creados;
    }

    /// <summary>Cargos por estado («pendiente», «traspasado», «anulado»; null: todos), cliente y
    /// período (por su fecha de inicio), del más nuevo al más antiguo.</summary>
    public static List<Cargo> Cargos(string? estado = null, long? clienteId = null, DateTime? desde = null, DateTime? hasta = null)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"
            SELECT g.id, g.cilindro_id, IFNULL(c.codigo, '') AS codigo, IFNULL(p.nombre, '') AS gas, g.cliente_id,
                   IFNULL(cl.razon_social, '') AS cliente, g.tipo, g.desde, g.hasta, g.cantidad, g.monto, g.estado, g.venta_id
              FROM cil_cargos g
              LEFT JOIN cil_cilindros c ON c.id = g.cilindro_id
              LEFT JOIN productos p ON p.id = c.producto_id
              LEFT JOIN clientes cl ON cl.id = g.cliente_id
             WHERE IFNULL(g.borrado, 0) = 0 AND ($e IS NULL OR g.estado = $e) AND ($cl IS NULL OR g.cliente_id = $cl)
               AND ($d IS NULL OR g.desde >= $d) AND ($h IS NULL OR g.desde <= $h)
             ORDER BY g.desde DESC, g.id DESC",
                ("$e", estado), ("$cl", clienteId),
                ("$d", desde?.ToString("yyyy-MM-dd", Inv)), ("$h", hasta?.ToString("yyyy-MM-dd", Inv)))
            .Select(r => new Cargo(Id(r["id"]), Id(r["cilindro_id"]), Texto(r["codigo"]), Texto(r["gas"]), Id(r["cliente_id"]),
                Texto(r["cliente"]), Texto(r["tipo"]), Fecha(r["desde"]) ?? DateTime.MinValue, Fecha(r["hasta"]) ?? DateTime.MinValue,
                Num(r["cantidad"]), Num(r["monto"]), Texto(r["estado"]), r["venta_id"] is null ? null : Id(r["venta_id"])))
            .ToList();
    }

    /// <summary>Anula un cargo pendiente: no se cobrará. Error o null.</summary>
    public static string? AnularCargo(long id)
    {
        using var cn = Db.Open();
        var estado = Db.Scalar<string>(cn, "SELECT estado FROM cil_cargos WHERE id = $id", ("$id", id));
        if (estado is null) return "El cargo ya no existe.";
        if (estado != "pendiente") return "Solo se anula un cargo pendiente (este ya está " + estado + ").";
        Db.Execute(cn, "UPDATE cil_cargos SET estado = 'anulado' WHERE id = $id", ("$id", id));
        return null;
    }

    /// <summary>Pasa los cargos pendientes del cliente a una nota de venta (una línea por cargo, con
    /// el gas como producto) y los deja traspasados con su número. Devuelve la venta o el error.</summary>
    public static (long Id, string? Error) Traspasar(long clienteId)
    {
        var pendientes = Cargos("pendiente", clienteId).OrderBy(g => g.Desde).ThenBy(g => g.Codigo).ToList();
        if (pendientes.Count == 0) return (0, "Ese cliente no tiene cargos pendientes.");
        Dictionary<string, object?>? cli;
        Dictionary<long, long> gasDe;
        using (var cn = Db.Open())
        {
            cli = Db.Query(cn, "SELECT razon_social, rut FROM clientes WHERE id = $id", ("$id", clienteId)).FirstOrDefault();
            gasDe = Db.Query(cn, "SELECT id, IFNULL(producto_id, 0) AS producto_id FROM cil_cilindros")
                .ToDictionary(r => Id(r["id"]), r => Id(r["producto_id"]));
        }
        if (cli is null) return (0, "El cliente no existe.");
        var sinGas = pendientes.FirstOrDefault(g => gasDe.GetValueOrDefault(g.CilindroId) <= 0);
        if (sinGas != null) return (0, $"El cilindro {sinGas.Codigo} no tiene tipo de gas: no se puede facturar.");
        var lineas = pendientes.Select(g => new LineaVenta
        {
            ProductoId = gasDe[g.CilindroId],
            Nombre = g.Gas,
            Descripcion = g.Tipo switch
            {
                "atraso" => $"Atraso cilindro {g.Codigo} ({g.Cantidad:0} días, {g.Desde:dd-MM-yyyy} al {g.Hasta:dd-MM-yyyy})",
                "llenada" => $"Llenada cilindro {g.Codigo} ({g.Desde:dd-MM-yyyy})",
                _ => $"Arriendo cilindro {g.Codigo} ({g.Desde:dd-MM-yyyy} al {g.Hasta:dd-MM-yyyy})",
            },
            Cantidad = 1,
            PrecioUnitario = g.Monto,
        }).ToList();
        var ids = pendientes.Select(g => g.Id).ToList();
        var r = VentaService.Finalizar(lineas, "NOTA DE VENTA", "", null, "", clienteId,
            Texto(cli["razon_social"]), Texto(cli["rut"]), detalle: "Arriendo de cilindros", exigirCaja: false,
            antesDeConfirmar: (cn, ventaId) =>
            {
                foreach (var id in ids)
                    Db.Execute(cn, "UPDATE cil_cargos SET estado = 'traspasado', venta_id = $v WHERE id = $id AND estado = 'pendiente'",
                        ("$v", ventaId), ("$id", id));
            });
        return r.Error is not null ? (0, r.Error) : (r.VentaId, null);
    }

    // ---------------------------------------------------------------- garantías

    /// <summary>Garantías por estado (null: todas) y cliente, de la más nueva a la más antigua.</summary>
    public static List<Garantia> Garantias(string? estado = null, long? clienteId = null)
    {
        using var cn = Db.Open();
        return Db.Query(cn, @"
            SELECT g.id, g.cilindro_id, IFNULL(c.codigo, '') AS codigo, IFNULL(p.nombre, '') AS gas, g.cliente_id,
                   IFNULL(cl.razon_social, '') AS cliente, g.monto, g.estado, g.fecha, IFNULL(g.medio, '') AS medio, g.cobrada_en,
                   g.devuelta_en, IFNULL(g.devuelta_medio, '') AS devuelta_medio, IFNULL(g.notas, '') AS notas,
                   IFNULL(g.usuario, '') AS usuario, IFNULL(g.movimiento_id, 0) AS movimiento_id
              FROM cil_garantias g
              LEFT JOIN cil_cilindros c ON c.id = g.cilindro_id
              LEFT JOIN productos p ON p.id = c.producto_id
              LEFT JOIN clientes cl ON cl.id = g.cliente_id
             WHERE IFNULL(g.borrado, 0) = 0 AND ($e IS NULL OR g.estado = $e) AND ($cl IS NULL OR g.cliente_id = $cl)
             ORDER BY g.fecha DESC, g.id DESC", ("$e", estado), ("$cl", clienteId))
            .Select(r => new Garantia(Id(r["id"]), Id(r["cilindro_id"]), Texto(r["codigo"]), Texto(r["gas"]), Id(r["cliente_id"]),
                Texto(r["cliente"]), Num(r["monto"]), Texto(r["estado"]), Fecha(r["fecha"]) ?? DateTime.MinValue, Texto(r["medio"]),
                Fecha(r["cobrada_en"]), Fecha(r["devuelta_en"]), Texto(r["devuelta_medio"]), Texto(r["notas"]), Texto(r["usuario"]),
                Id(r["movimiento_id"])))
            .ToList();
    }

    private static Dictionary<string, object?>? LeerGarantia(SqliteConnection cn, long id)
        => Db.Query(cn, @"SELECT g.estado, g.monto, IFNULL(c.codigo, '') AS codigo FROM cil_garantias g
                          LEFT JOIN cil_cilindros c ON c.id = g.cilindro_id WHERE g.id = $id", ("$id", id)).FirstOrDefault();

    /// <summary>Cobra una garantía por cobrar: queda en custodia. Error o null.</summary>
    public static string? CobrarGarantia(long id, string medio)
    {
        if (string.IsNullOrWhiteSpace(medio)) return "Elige con qué paga.";
        using var cn = Db.Open();
        var g = LeerGarantia(cn, id);
        if (g is null) return "La garantía ya no existe.";
        if (Texto(g["estado"]) != "por_cobrar") return "Esa garantía no está por cobrar (" + NombreEstadoGarantia(Texto(g["estado"])).ToLowerInvariant() + ").";
        Db.Execute(cn, "UPDATE cil_garantias SET estado = 'cobrada', medio = $m, cobrada_en = $f, usuario = $u WHERE id = $id",
            ("$m", medio.Trim()), ("$f", Ahora()), ("$u", Usuario()), ("$id", id));
        AnotarEnCaja(cn, medio, true, "Garantía cilindro " + Texto(g["codigo"]), Num(g["monto"]));
        return null;
    }

    /// <summary>Devuelve al cliente una garantía cobrada. Error o null.</summary>
    public static string? DevolverGarantia(long id, string medio)
    {
        if (string.IsNullOrWhiteSpace(medio)) return "Elige cómo se devuelve.";
        using var cn = Db.Open();
        var g = LeerGarantia(cn, id);
        if (g is null) return "La garantía ya no existe.";
        if (Texto(g["estado"]) is not ("cobrada" or "por_devolver"))
            return "Solo se devuelve una garantía cobrada (ésta está " + NombreEstadoGarantia(Texto(g["estado"])).ToLowerInvariant() + ").";
        Db.Execute(cn, "UPDATE cil_garantias SET estado = 'devuelta', devuelta_en = $f, devuelta_medio = $m WHERE id = $id",
            ("$f", Ahora()), ("$m", medio.Trim()), ("$id", id));
        AnotarEnCaja(cn, medio, false, "Devolución garantía cilindro " + Texto(g["codigo"]), Num(g["monto"]));
        return null;
    }

    /// <summary>Retiene una garantía cobrada (el cilindro no volvió o volvió dañado). Error o null.</summary>
    public static string? RetenerGarantia(long id, string motivo)
    {
        if (string.IsNullOrWhiteSpace(motivo)) return "Escribe por qué se retiene.";
        using var cn = Db.Open();
        var g = LeerGarantia(cn, id);
        if (g is null) return "La garantía ya no existe.";
        if (Texto(g["estado"]) is not ("cobrada" or "por_devolver"))
            return "Solo se retiene una garantía cobrada (ésta está " + NombreEstadoGarantia(Texto(g["estado"])).ToLowerInvariant() + ").";
        Db.Execute(cn, @"UPDATE cil_garantias SET estado = 'retenida',
                                notas = TRIM(IFNULL(notas, '') || CASE WHEN IFNULL(notas, '') = '' THEN '' ELSE char(10) END || $n)
                          WHERE id = $id", ("$n", "Retenida: " + motivo.Trim()), ("$id", id));
        return null;
    }

    // ---------------------------------------------------------------- trazabilidad

    /// <summary>Toda la historia de un cilindro por su código exacto (eliminados incluidos), o null.</summary>
    public static Traza? Trazabilidad(string codigo)
    {
        var cod = NormalizarCodigo(codigo);
        if (cod.Length == 0) return null;
        using var cn = Db.Open();
        var c = CilindroPorCodigo(cn, cod);
        if (c is null) return null;
        var movs = Db.Query(cn, SelectMovimiento + " WHERE m.cilindro_id = $c AND IFNULL(m.borrado, 0) = 0 ORDER BY m.fecha DESC, m.id DESC",
            ("$c", c.Id)).Select(LeerMovimiento).ToList();
        var cargos = Db.Query(cn, "SELECT movimiento_id, monto FROM cil_cargos WHERE cilindro_id = $c AND estado <> 'anulado' AND IFNULL(borrado, 0) = 0",
            ("$c", c.Id));
        var garantias = Db.Query(cn, "SELECT movimiento_id, monto, estado FROM cil_garantias WHERE cilindro_id = $c AND IFNULL(borrado, 0) = 0",
            ("$c", c.Id));
        var estadias = new List<Estadia>();
        // Del más antiguo al más nuevo: cada arriendo se cierra con el retorno (o la baja) que le sigue.
        var orden = movs.AsEnumerable().Reverse().ToList();
        for (int i = 0; i < orden.Count; i++)
        {
            var a = orden[i];
            if (a.Tipo != "arriendo") continue;
            var cierre = orden.Skip(i + 1).FirstOrDefault(m => m.Tipo is "retorno" or "baja" or "arriendo");
            if (cierre?.Tipo == "arriendo") cierre = null;
            var hasta = cierre?.Fecha;
            var dias = Math.Max(0, ((hasta ?? DateTime.Now).Date - a.Fecha.Date).Days);
            var gar = garantias.FirstOrDefault(g => Id(g["movimiento_id"]) == a.Id);
            estadias.Add(new Estadia(a.Cliente, a.Fecha, hasta, dias, a.Retira, a.Usuario,
                cierre?.Tipo == "retorno" ? cierre.Retira : "", cierre?.Tipo == "retorno" ? cierre.Usuario : "",
                string.Join(" · ", new[] { a.Notas, cierre?.Notas ?? "" }.Where(n => n.Length > 0)),
                gar is null ? 0 : Num(gar["monto"]), gar is null ? "" : Texto(gar["estado"]),
                cargos.Where(g => Id(g["movimiento_id"]) == a.Id).Sum(g => Num(g["monto"]))));
        }
        estadias.Reverse();
        return new Traza
        {
            C = c,
            Estadias = estadias,
            Movimientos = movs,
            Clientes = estadias.Select(e => e.Cliente).Distinct().Count(),
            DiasFuera = estadias.Sum(e => e.Dias),
            Cobrado = cargos.Sum(g => Num(g["monto"])),
        };
    }
}
