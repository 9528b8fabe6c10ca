using System.Globalization;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;

namespace PrivoRix.Services;

/// <summary>
/// Cilindros de gas en arriendo: cada cilindro con su código único, sus movimientos (ingreso,
/// arriendo, retorno, reingreso, baja), el semáforo del plazo, los cargos (arriendo mensual por
/// mes o fracción, atraso por día y llenada), las garantías en custodia, las reglas de cobro
/// (general y por cliente) y el traspaso de los cargos a una nota de venta.
/// Tablas cil_cilindros, cil_movimientos, cil_reglas, cil_precios, cil_cargos y cil_garantias.
/// </summary>
public static partial class CilindrosService
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private const string FormatoFecha = "yyyy-MM-dd HH:mm:ss";
    /// <summary>Rama de los clientes y productos de la app Gescom Cilindros.</summary>
    private const string Rama = "cilindros";

    // ---------------------------------------------------------------- catálogos

    /// <summary>Acciones de flujo: clave, nombre y para qué sirve.</summary>
    public static readonly (string Clave, string Nombre, string Ayuda)[] Acciones =
    {
        ("ingreso", "Ingreso", "Un cilindro que entra por primera vez (nuevo o comprado): queda disponible en la empresa."),
        ("arriendo", "Arriendo", "Sale lleno a un cliente: empieza a correr el plazo y se cobran la llenada y la garantía."),
        ("retorno", "Retorno", "El cliente lo devuelve: se cierra el arriendo, se cobra el atraso si lo hubo y queda vacío."),
        ("reingreso", "Reingreso", "Un cilindro vacío vuelve lleno a la bodega, listo para arrendarse de nuevo."),
        ("baja", "Baja", "Se da de baja (perdido, dañado o vendido): deja de contarse."),
    };

    /// <summary>Cuándo se le factura al cliente: clave y nombre.</summary>
    public static readonly (string Clave, string Nombre)[] ModosFacturacion =
    {
        ("arriendo", "Al arrendar"),
        ("retorno", "Al devolver el cilindro"),
        ("mensual", "Mensual"),
    };

    public enum Luz { Ninguna, Verde, Amarilla, Roja }

    public static string NombreEstado(string estado) => estado switch
    {
        "disponible" => "Disponible",
        "arrendado" => "Arrendado",
        "vacio" => "Vacío",
        "eliminado" => "Eliminado",
        _ => estado,
    };

    public static string NombreMovimiento(string tipo)
        => Acciones.FirstOrDefault(a => a.Clave == tipo).Nombre ?? tipo;

    public static string NombreEstadoGarantia(string estado) => estado switch
    {
        "por_cobrar" => "Por cobrar",
        "cobrada" => "Cobrada (en custodia)",
        "por_devolver" => "Por devolver",
        "devuelta" => "Devuelta",
        "retenida" => "Retenida",
        "anulada" => "Anulada",
        _ => estado,
    };

    // ---------------------------------------------------------------- tipos

    public sealed record TipoGas(long Id, string Nombre, string Codigo, string Prefijo, double PrecioProducto)
    {
        public override string ToString() => Nombre;
    }

    public sealed record Cilindro(long Id, string Codigo, long ProductoId, string Gas, string Estado, long ClienteId,
        string Cliente, DateTime? Salida, string Notas)
    {
        /// <summary>Días que lleva fuera (solo arrendado).</summary>
        public int Dias { get; init; }
        /// <summary>Plazo más gracia del cliente: pasado esto, hay atraso.</summary>
        public int Limite { get; init; }
        public int DiasAtraso => Math.Max(0, Dias - Limite);
        public Luz Luz { get; init; }
    }

    public sealed record Movimiento(long Id, long CilindroId, string Codigo, string Gas, string Tipo, DateTime Fecha,
        long ClienteId, string Cliente, string Usuario, string Notas, string Retira);

    public sealed record ResultadoMov(string Codigo, string Mensaje, bool Ok);

    public sealed record Cargo(long Id, long CilindroId, string Codigo, string Gas, long ClienteId, string Cliente,
        string Tipo, DateTime Desde, DateTime Hasta, double Cantidad, double Monto, string Estado, long? VentaId);

    public sealed record Garantia(long Id, long CilindroId, string Codigo, string Gas, long ClienteId, string Cliente,
        double Monto, string Estado, DateTime Fecha, string Medio, DateTime? CobradaEn, DateTime? DevueltaEn,
        string DevueltaMedio, string Notas, string Usuario, long MovimientoId);

    /// <summary>Un arriendo de un cilindro, de la salida al retorno (Hasta null: sigue allá).</summary>
    public sealed record Estadia(string Cliente, DateTime Desde, DateTime? Hasta, int Dias, string Retiro, string Entrego,
        string Devolvio, string Recibio, string Nota, double Garantia, string GarantiaEstado, double Cobrado);

    public sealed class Traza
    {
        public required Cilindro C { get; init; }
        public List<Estadia> Estadias { get; init; } = new();
        /// <summary>Del más nuevo al más antiguo.</summary>
        public List<Movimiento> Movimientos { get; init; } = new();
        public int Clientes { get; init; }
        public int DiasFuera { get; init; }
        public double Cobrado { get; init; }
    }

    public sealed record ClienteCombo(long Id, string Nombre, string Rut);

    // ---------------------------------------------------------------- utilidades

    private static string Texto(object? v) => Convert.ToString(v, Inv) ?? "";
    private static long Id(object? v) => v is null ? 0 : Convert.ToInt64(v, Inv);
    private static double Num(object? v) => v is null ? 0 : Convert.ToDouble(v, Inv);
    private static double? NumN(object? v) => v is null ? null : Convert.ToDouble(v, Inv);
    private static DateTime? Fecha(object? v)
        => DateTime.TryParse(Texto(v), Inv, DateTimeStyles.None, out var d) ? d : null;
    private static string Ahora() => DateTime.Now.ToString(FormatoFecha, Inv);
    private static string Usuario() => Session.NombreCompleto.Trim().Length > 0 ? Session.NombreCompleto.Trim() : Session.Usuario;

    /// <summary>Lo leído por el escáner: sin espacios y en mayúsculas.</summary>
    public static string NormalizarCodigo(string? codigo)
        => new string((codigo ?? "").Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray()).ToUpperInvariant();

    /// <summary>Prefijo de los códigos de un gas: sus tres primeras letras o números, sin tildes
    /// («Oxígeno» → «OXI»).</summary>
    public static string PrefijoDe(string nombre)
    {
        var p = new string(BusquedaTexto.SinTildes(nombre).ToUpperInvariant().Where(char.IsLetterOrDigit).Take(3).ToArray());
        return p.Length > 0 ? p : "CIL";
    }

    /// <summary>El siguiente código libre del prefijo: «OXI-000001», «OXI-000002»…</summary>
    public static string SiguienteCodigo(SqliteConnection cn, string prefijo)
    {
        var max = 0L;
        foreach (var r in Db.Query(cn, "SELECT codigo FROM cil_cilindros WHERE codigo LIKE $p", ("$p", prefijo + "-%")))
            if (long.TryParse(Texto(r["codigo"]).Substring(prefijo.Length + 1), NumberStyles.None, Inv, out var n) && n > max)
                max = n;
        return prefijo + "-" + (max + 1).ToString("D6", Inv);
    }

    /// <summary>Medios de pago activos con que se puede cobrar o devolver una garantía.</summary>
    public static List<string> MediosDePago()
    {
        using var cn = Db.Open();
        return Db.Query(cn, "SELECT tipo FROM medios_de_pago WHERE activado = 1 ORDER BY id")
            .Select(r => Texto(r["tipo"]).Trim())
            .Where(t => t.Length > 0 && t.ToUpperInvariant() is not ("ABONOS" or "ANULADO" or "PUNTOS"))
            .ToList();
    }

    public static bool EsEfectivo(string? medio) => string.Equals((medio ?? "").Trim(), "EFECTIVO", StringComparison.OrdinalIgnoreCase);

    /// <summary>Medio electrónico: tarjeta de débito o crédito.</summary>
    public static bool EsTarjeta(string? medio)
    {
        var m = BusquedaTexto.SinTildes(medio);
        return m.Contains("tarjeta") || m.Contains("debito") || m.Contains("credito");
    }

    /// <summary>Hay un turno de caja donde anotar el efectivo (el del usuario o el de la sucursal).</summary>
    public static bool HayCajaAbierta()
    {
        using var cn = Db.Open();
        return CajaService.AbiertaParaCobro(cn) is not null;
    }

    /// <summary>Anota en la caja abierta el efectivo de una garantía (ingreso al cobrar, egreso al
    /// devolver). Sin caja abierta no se anota.</summary>
    private static void AnotarEnCaja(SqliteConnection cn, string medio, bool esIngreso, string detalle, double monto)
    {
        if (!EsEfectivo(medio) || monto <= 0) return;
        if (CajaService.AbiertaParaCobro(cn) is { } caja)
            CajaService.AgregarMovimiento(caja.Id, esIngreso, detalle, monto);
    }

    // ---------------------------------------------------------------- clientes

    /// <summary>Condición SQL: el cliente (alias de la tabla clientes) es de la rama dada en $rama.</summary>
    public static string FiltroClientesRama(string alias)
        => $"(',' || REPLACE(IFNULL({alias}.ramas, ''), ' ', '') || ',') LIKE ('%,' || $rama || ',%')";

    /// <summary>Clientes activos para los combos (solo los de la rama si se pide).</summary>
    public static List<ClienteCombo> ClientesParaCombo(bool soloRama)
    {
        using var cn = Db.Open();
        return Db.Query(cn, $@"SELECT c.id, c.razon_social, c.rut FROM clientes c
                               WHERE IFNULL(c.borrado, 0) = 0 AND IFNULL(c.razon_social, '') <> '' AND IFNULL(c.estado, '') <> 'Inactivo'
                                 {(soloRama ? "AND " + FiltroClientesRama("c") : "")}
                               ORDER BY c.razon_social", ("$rama", Rama))
            .Select(r => new ClienteCombo(Id(r["id"]), Texto(r["razon_social"]).Trim(), Texto(r["rut"]).Trim()))
            .ToList();
    }

    /// <summary>El cliente con ese RUT (sin mirar puntos ni guion), o null.</summary>
    public static (long Id, string Nombre)? ClientePorRut(string? rut)
    {
        var clave = new string((rut ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (clave.Length < 2) return null;
        using var cn = Db.Open();
        var r = Db.Query(cn, @"SELECT id, razon_social FROM clientes
                               WHERE REPLACE(REPLACE(REPLACE(UPPER(IFNULL(rut, '')), '.', ''), '-', ''), ' ', '') = $r
                                 AND IFNULL(borrado, 0) = 0 ORDER BY id LIMIT 1", ("$r", clave)).FirstOrDefault();
        return r is null ? null : (Id(r["id"]), Texto(r["razon_social"]));
    }

    /// <summary>Deja al cliente compartido con la rama (lo ven Gescom y la app de la rama).</summary>
    public static void CompartirCliente(long clienteId, string rama)
    {
        if (clienteId <= 0 || string.IsNullOrWhiteSpace(rama)) return;
        using var cn = Db.Open();
        var ramas = (Db.Scalar<string>(cn, "SELECT IFNULL(ramas, '') FROM clientes WHERE id = $id", ("$id", clienteId)) ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
        if (ramas.Contains(rama.Trim())) return;
        ramas.Add(rama.Trim());
        Db.Execute(cn, "UPDATE clientes SET ramas = $r WHERE id = $id", ("$r", string.Join(",", ramas)), ("$id", clienteId));
    }

    /// <summary>Crea un cliente de la rama Cilindros. Devuelve su id o el error.</summary>
    public static (long Id, string? Error) CrearCliente(string rut, string nombre, string giro, string direccion,
        string comuna, string telefono, string email, string contacto)
    {
        string T(string? s) => (s ?? "").Trim();
        if (T(nombre).Length == 0) return (0, "Escribe el nombre o la razón social.");
        var rutLimpio = "";
        if (T(rut).Length > 0)
        {
            if (!ClienteSii.RutValido(rut)) return (0, "El RUT no es válido (revisa el dígito verificador).");
            rutLimpio = ClienteSii.RutLimpio(rut);
            if (ClientePorRut(rutLimpio) is { } ya) return (0, $"Ese RUT ya está registrado como «{ya.Nombre}».");
        }
        using var cn = Db.Open();
        Db.Execute(cn, @"INSERT INTO clientes (rut, razon_social, giro, direccion, comuna, telefono, email, contacto, estado, ramas)
                         VALUES ($r, $n, $g, $d, $c, $t, $e, $k, 'Activo', $rama)",
            ("$r", rutLimpio), ("$n", T(nombre)), ("$g", T(giro)), ("$d", T(direccion)), ("$c", T(comuna)),
            ("$t", T(telefono)), ("$e", T(email)), ("$k", T(contacto)), ("$rama", Rama));
        return (Db.LastInsertId(cn), null);
    }

    // ---------------------------------------------------------------- tipos de gas

    /// <summary>Tipos de gas: los productos de la rama Cilindros y los que ya tienen cilindros.</summary>
    public static List<TipoGas> TiposGas(SqliteConnection cn)
        => Db.Query(cn, @"SELECT p.id, p.nombre, IFNULL(p.codigo, '') AS codigo, IFNULL(p.precio_venta, 0) AS precio
                            FROM productos p
                           WHERE IFNULL(p.borrado, 0) = 0
                             AND ((IFNULL(p.rama, '') = $rama AND p.activo = 1)
                                  OR EXISTS (SELECT 1 FROM cil_cilindros c WHERE c.producto_id = p.id AND IFNULL(c.borrado, 0) = 0))
                           ORDER BY p.nombre", ("$rama", Rama))
            .Select(r => new TipoGas(Id(r["id"]), Texto(r["nombre"]), Texto(r["codigo"]), PrefijoDe(Texto(r["nombre"])), Num(r["precio"])))
            .ToList();

    /// <summary>Crea el tipo de gas como producto de la rama Cilindros (sin inventario), con su
    /// arriendo mensual como precio. Devuelve su id o el error.</summary>
    public static (long Id, string? Error) CrearTipoGas(string nombre, string codigo, double valorMensual)
    {
        nombre = (nombre ?? "").Trim();
        codigo = (codigo ?? "").Trim().ToUpperInvariant();
        if (nombre.Length == 0) return (0, "Escribe el nombre del gas.");
        if (valorMensual < 0) return (0, "El valor mensual no puede ser negativo.");
        using var cn = Db.Open();
        if (TiposGas(cn).Any(t => string.Equals(t.Nombre.Trim(), nombre, StringComparison.OrdinalIgnoreCase)))
            return (0, $"Ya existe el tipo de gas «{nombre}».");
        if (codigo.Length == 0) codigo = "GAS-" + PrefijoDe(nombre);
        if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE UPPER(codigo) = $c AND IFNULL(borrado, 0) = 0", ("$c", codigo)) > 0)
            return (0, $"El código «{codigo}» ya lo usa otro producto.");
        using var tx = cn.BeginTransaction();
        var categoria = Db.Scalar<long>(cn, "SELECT IFNULL(MIN(id), 0) FROM categorias WHERE nombre = 'Cilindros' AND IFNULL(borrado, 0) = 0");
        if (categoria == 0)
        {
            Db.Execute(cn, "INSERT INTO categorias (nombre, rama) VALUES ('Cilindros', $rama)", ("$rama", Rama));
            categoria = Db.LastInsertId(cn);
        }
        Db.Execute(cn, @"INSERT INTO productos (codigo, categoria_id, nombre, manejainventario, precio_venta, activo, rama)
                         VALUES ($c, $k, $n, 0, $v, 1, $rama)",
            ("$c", codigo), ("$k", categoria), ("$n", nombre), ("$v", valorMensual), ("$rama", Rama));
        var id = Db.LastInsertId(cn);
        tx.Commit();
        return (id, null);
    }

    // ---------------------------------------------------------------- reglas y valores

    /// <summary>Regla vigente (todo resuelto): plazo, gracia, atraso por día, facturación, día de
    /// facturación y crédito autorizado.</summary>
    public sealed record Regla(int PlazoDias, int DiasGracia, double AtrasoDia, string Facturacion, int DiaFacturacion, double? Credito);

    /// <summary>Regla tal como está guardada: lo vacío (null) sigue a la general.</summary>
    public sealed record ReglaGuardada(int? PlazoDias, int? DiasGracia, double? AtrasoDia, string? Facturacion,
        int? DiaFacturacion, double? Credito, string Notas);

    /// <summary>Valores de un gas (general o de un cliente): arriendo mensual, atraso por día,
    /// llenada y garantía. null = no fijado.</summary>
    public sealed record ValoresGas(double? Valor, double? Atraso, double? Llenada, double? Garantia)
    {
        public bool Vacio => Valor is null && Atraso is null && Llenada is null && Garantia is null;
    }

    /// <summary>La regla de fábrica, cuando aún no se guarda la general.</summary>
    public static readonly Regla Inicial = new(30, 0, 0, "mensual", 1, null);

    /// <summary>Clave de la regla de un cliente: su uuid, que es el mismo en todos los equipos.</summary>
    public static string ClaveCliente(SqliteConnection cn, long clienteId)
    {
        var uuid = Db.Scalar<string>(cn, "SELECT IFNULL(uuid, '') FROM clientes WHERE id = $id", ("$id", clienteId)) ?? "";
        return "cliente:" + (uuid.Length > 0 ? uuid : clienteId.ToString(Inv));
    }

    private static string ClaveProducto(SqliteConnection cn, long productoId)
    {
        var uuid = Db.Scalar<string>(cn, "SELECT IFNULL(uuid, '') FROM productos WHERE id = $id", ("$id", productoId)) ?? "";
        return "producto:" + (uuid.Length > 0 ? uuid : productoId.ToString(Inv));
    }

    private static string ClaveRegla(SqliteConnection cn, long? clienteId)
        => clienteId is { } c && c > 0 ? ClaveCliente(cn, c) : "general";

    /// <summary>La regla guardada con esa clave («general» o la de un cliente), o null.</summary>
    public static ReglaGuardada? LeerRegla(SqliteConnection cn, string clave)
    {
        var r = Db.Query(cn, @"SELECT plazo_dias, dias_gracia, atraso_dia, facturacion, dia_facturacion, credito, notas
                                 FROM cil_reglas WHERE clave = $c AND IFNULL(borrado, 0) = 0 ORDER BY id DESC LIMIT 1",
            ("$c", clave)).FirstOrDefault();
        if (r is null) return null;
        int? Entero(object? v) => v is null ? null : Convert.ToInt32(v, Inv);
        return new ReglaGuardada(Entero(r["plazo_dias"]), Entero(r["dias_gracia"]), NumN(r["atraso_dia"]),
            Texto(r["facturacion"]).Length > 0 ? Texto(r["facturacion"]) : null, Entero(r["dia_facturacion"]),
            NumN(r["credito"]), Texto(r["notas"]));
    }

    public static ReglaGuardada? LeerReglaCliente(long clienteId)
    {
        using var cn = Db.Open();
        return LeerRegla(cn, ClaveCliente(cn, clienteId));
    }

    /// <summary>La regla que se aplica: la del cliente, y lo que ésta no fija, la general (o la inicial).</summary>
    public static Regla ReglaDe(SqliteConnection cn, long? clienteId)
    {
        var g = LeerRegla(cn, "general");
        var gen = new Regla(g?.PlazoDias ?? Inicial.PlazoDias, g?.DiasGracia ?? Inicial.DiasGracia, g?.AtrasoDia ?? Inicial.AtrasoDia,
            g?.Facturacion ?? Inicial.Facturacion, g?.DiaFacturacion ?? Inicial.DiaFacturacion, null);
        if (clienteId is not { } id || id <= 0) return gen;
        var c = LeerRegla(cn, ClaveCliente(cn, id));
        if (c is null) return gen;
        return new Regla(c.PlazoDias ?? gen.PlazoDias, c.DiasGracia ?? gen.DiasGracia, c.AtrasoDia ?? gen.AtrasoDia,
            c.Facturacion ?? gen.Facturacion, c.DiaFacturacion ?? gen.DiaFacturacion, c.Credito);
    }

    /// <summary>Guarda la regla general (clienteId null) o la de un cliente. Error o null.</summary>
    public static string? GuardarRegla(long? clienteId, ReglaGuardada r)
    {
        if (r.PlazoDias is < 1 or > 3650) return "El plazo va de 1 a 3.650 días.";
        if (r.DiasGracia is < 0 or > 365) return "Los días de gracia van de 0 a 365.";
        if (r.AtrasoDia is < 0 || r.Credito is < 0) return "Los montos no pueden ser negativos.";
        if (r.DiaFacturacion is < 1 or > 28) return "El día de facturación va de 1 a 28.";
        if (r.Facturacion is { } f && ModosFacturacion.All(m => m.Clave != f)) return "Elige cuándo se factura.";
        if (clienteId is null && r.PlazoDias is null) return "La regla general necesita el plazo.";
        using var cn = Db.Open();
        var clave = ClaveRegla(cn, clienteId);
        var pars = new (string, object?)[]
        {
            ("$c", clave), ("$p", r.PlazoDias), ("$g", r.DiasGracia), ("$a", r.AtrasoDia), ("$f", r.Facturacion),
            ("$d", r.DiaFacturacion), ("$cr", clienteId is null ? null : r.Credito), ("$n", (r.Notas ?? "").Trim()),
        };
        if (Db.Execute(cn, @"UPDATE cil_reglas SET plazo_dias = $p, dias_gracia = $g, atraso_dia = $a, facturacion = $f,
                                    dia_facturacion = $d, credito = $cr, notas = $n, borrado = 0
                              WHERE clave = $c", pars) == 0)
            Db.Execute(cn, @"INSERT INTO cil_reglas (clave, plazo_dias, dias_gracia, atraso_dia, facturacion, dia_facturacion, credito, notas)
                             VALUES ($c, $p, $g, $a, $f, $d, $cr, $n)", pars);
        return null;
    }

    /// <summary>Los valores guardados de un gas para el cliente (o los generales con null).</summary>
    public static ValoresGas ValoresGuardados(SqliteConnection cn, long? clienteId, long productoId)
    {
        var r = Db.Query(cn, @"SELECT valor, valor_atraso, valor_llenada, valor_garantia FROM cil_precios
                                WHERE clave = $c AND IFNULL(borrado, 0) = 0 ORDER BY id DESC LIMIT 1",
            ("$c", ClaveRegla(cn, clienteId) + "|" + ClaveProducto(cn, productoId))).FirstOrDefault();
        return r is null ? new ValoresGas(null, null, null, null)
            : new ValoresGas(NumN(r["valor"]), NumN(r["valor_atraso"]), NumN(r["valor_llenada"]), NumN(r["valor_garantia"]));
    }

    /// <summary>Guarda los valores de un gas (general con null, o de un cliente). Error o null.</summary>
    public static string? GuardarValores(long? clienteId, long productoId, ValoresGas v)
    {
        if (v.Valor < 0 || v.Atraso < 0 || v.Llenada < 0 || v.Garantia < 0) return "Los montos no pueden ser negativos.";
        using var cn = Db.Open();
        var clave = ClaveRegla(cn, clienteId) + "|" + ClaveProducto(cn, productoId);
        var pars = new (string, object?)[] { ("$c", clave), ("$v", v.Valor), ("$a", v.Atraso), ("$l", v.Llenada), ("$g", v.Garantia) };
        if (Db.Execute(cn, @"UPDATE cil_precios SET valor = $v, valor_atraso = $a, valor_llenada = $l, valor_garantia = $g, borrado = 0
                              WHERE clave = $c", pars) == 0)
            Db.Execute(cn, "INSERT INTO cil_precios (clave, valor, valor_atraso, valor_llenada, valor_garantia) VALUES ($c, $v, $a, $l, $g)", pars);
        return null;
    }

    public static double? PrecioGuardado(SqliteConnection cn, long? clienteId, long productoId) => ValoresGuardados(cn, clienteId, productoId).Valor;
    public static double? AtrasoGuardado(SqliteConnection cn, long? clienteId, long productoId) => ValoresGuardados(cn, clienteId, productoId).Atraso;
    public static double? LlenadaGuardada(SqliteConnection cn, long? clienteId, long productoId) => ValoresGuardados(cn, clienteId, productoId).Llenada;
    public static double? GarantiaGuardada(SqliteConnection cn, long? clienteId, long productoId) => ValoresGuardados(cn, clienteId, productoId).Garantia;

    private static bool EsCliente(long? clienteId) => clienteId is { } c && c > 0;

    /// <summary>Arriendo mensual que se cobra: el del cliente, si no el general, si no el precio del producto.</summary>
    public static double PrecioMensual(SqliteConnection cn, long? clienteId, long productoId)
        => (EsCliente(clienteId) ? PrecioGuardado(cn, clienteId, productoId) : null)
           ?? PrecioGuardado(cn, null, productoId)
           ?? Db.Scalar<double>(cn, "SELECT IFNULL(precio_venta, 0) FROM productos WHERE id = $id", ("$id", productoId));

    /// <summary>Atraso por día: el del gas para el cliente, si no el de su regla, si no el del gas
    /// general, si no el de la regla general.</summary>
    public static double AtrasoPorDia(SqliteConnection cn, long? clienteId, long productoId)
    {
        if (EsCliente(clienteId))
        {
            if (AtrasoGuardado(cn, clienteId, productoId) is { } a) return a;
            if (LeerRegla(cn, ClaveCliente(cn, clienteId!.Value))?.AtrasoDia is { } ar) return ar;
        }
        return AtrasoGuardado(cn, null, productoId) ?? ReglaDe(cn, null).AtrasoDia;
    }

    /// <summary>Lo que se cobra por llenar el cilindro al arrendarlo (0: no se cobra).</summary>
    public static double ValorLlenada(SqliteConnection cn, long? clienteId, long productoId)
        => (EsCliente(clienteId) ? LlenadaGuardada(cn, clienteId, productoId) : null) ?? LlenadaGuardada(cn, null, productoId) ?? 0;

    /// <summary>La garantía por cilindro (0: sin garantía).</summary>
    public static double ValorGarantia(SqliteConnection cn, long? clienteId, long productoId)
        => (EsCliente(clienteId) ? GarantiaGuardada(cn, clienteId, productoId) : null) ?? GarantiaGuardada(cn, null, productoId) ?? 0;

    /// <summary>Garantía por cilindro de cada gas que la lleva, para el cliente dado (o la general).</summary>
    public static List<(string Gas, double Garantia)> GarantiasPorGas(long? clienteId)
    {
        using var cn = Db.Open();
        return TiposGas(cn).Select(t => (t.Nombre, ValorGarantia(cn, clienteId, t.Id))).Where(x => x.Item2 > 0).ToList();
    }
}
