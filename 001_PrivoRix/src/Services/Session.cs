using System.Linq;

namespace PrivoRix.Services;

/// <summary>Sesión del usuario en memoria mientras la app está abierta.</summary>
public static class Session
{
    /// <summary>Huella (SHA-256) del RUT de la empresa que trae Industria sin prenderla en
    /// la base: se reconoce por su RUT, no por un interruptor escrito en la base.</summary>
    private const string HuellaIndustria = "6d081e7cd3d3a82026cbe9700e7a9accb4195855ba9b3a2fe704e79cad611040";

    /// <summary>Prefijo de la clave con que el comprador apaga un área o pantalla en los módulos.</summary>
    public const string PrefijoOculta = "oculta_";

    public static long UserId { get; set; }
    /// <summary>La línea «Cilindros».</summary>
    public static bool EsAppCilindros { get; set; }
    /// <summary>La línea «Etiquetas».</summary>
    public static bool EsAppLabel { get; set; }
    /// Rol del usuario: 1=Administrador
    /// siempre entra y puede todo.
    public static long RoleId { get; set; }  // ==1 ⇒ administrador
    public static long SucursalId { get; set; }
    public static bool DebeCambiarClave { get; set; }
    public static string Usuario { get; set; } = "";
    public static string NombreCompleto { get; set; } = "";
    public static string SucursalNombre { get; set; } = "";
    /// <summary>Flags de permiso: lo que el rol del usuario tiene visible.</summary>
    public static System.Collections.Generic.HashSet<string> Flags { get; } = new();
    /// <summary>Nombre del rol del usuario: el vendedor rechaza algunos flags aunque
    /// estén activos.</summary>
    public static string RolNombre { get; set; } = "";
    /// <summary>Flags que el rol «Vendedor» nunca tiene, aunque su rol los traiga activos:
    /// configuración de productos, crear productos y cambiar precios, cifras del inicio,
    /// auditoría y cobranza. El administrador conserva todo.</summary>
    private static readonly System.Collections.Generic.HashSet<string> NegadoAlVendedor =
        new(System.StringComparer.OrdinalIgnoreCase)
        {
            "cfg_productos",
            "crear_producto", "cambiar_precio",
            "inicio_cifras",
            "auditoria_ver",
            "cobranza_ver", "cobranza_pagar", "cobranza_prefacturar",
        };

    /// <summary>Un usuario con rol «Vendedor» que no es el administrador (RoleId=1).</summary>
    public static bool EsVendedor => RoleId != 1 &&
        string.Equals(QuitarTildes(RolNombre.Trim()), "vendedor", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>¿Este flag es de los que el vendedor nunca tiene? Los de la lista y los
    /// de reportes (rep_*).</summary>
    public static bool NegadoVendedor(string flag) =>
        NegadoAlVendedor.Contains(flag) || flag.StartsWith("rep_",
            System.StringComparison.OrdinalIgnoreCase);

    private static string QuitarTildes(string s)
    {
        // FormD splits accented letters into a base letter plus a combining mark, and the marks
        // are then dropped, so "Vendédor" compares equal to "vendedor".
        string f = s.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new System.Text.StringBuilder(f.Length);
        foreach (char c in f)
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) !=
                System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>La caja sin montos: el flag se aplica a todos menos al administrador.</summary>
    public static bool CajaSinMontos => RoleId != 1 && Flags.Contains("caja_sin_montos");

    /// <summary>El administrador lo puede todo; los demás, lo que su rol trae, salvo lo que
    /// se le niega al vendedor.</summary>
    public static bool HasPerm(string flag) =>
        RoleId == 1 || Flags.Contains(flag) && (!EsVendedor || !NegadoVendedor(flag));

    /// <summary>Módulos que solo se prenden desde la consola.</summary>
    public static readonly string[] SoloConsola =
        { "fabrica", "despiece", "obras", "terreno", "sin_pos", "bandeja", "industria", "inventario_avanzado", "bodega_ubicaciones", "etiquetas", "puntos" };

    /// <summary>Catálogo de módulos: clave, nombre y descripción.</summary>
    public static readonly (string, string, string)[] Modulos =
    {
        ("tienda", "Tienda en línea", "Configuración de la tienda, pedidos online y hasta 4 fotos por producto."),
        ("produccion", "Producción", "Recetas, órdenes de producción por cliente y prefactura."),
        ("crm", "Geo Clientes + CRM", "Geo Clientes, Tareas y Actividades del menú Clientes."),
        ("ot", "Órdenes de Trabajo", "Órdenes de Trabajo, Costos de OT y Rentabilidad Servicio Técnico."),
        ("fabrica", "Producción · Fábrica", "Etapas de producción, tablero de planta, mano de obra y costo real de cada orden."),
        ("despiece", "Producción · Despiece y corte", "Recetas de varios niveles, despiece por producto, optimizador de corte de barras y planchas, y retazos."),
        ("obras", "Obras", "Construcción: presupuesto por partidas con su análisis de precios, avance, carta Gantt, estados de pago, gastos y libro de obra."),
        ("terreno", "Terreno", "Cuadrillas en obras: llegada del personal con foto y geocerca, estados de avance por obra, inconvenientes, retiro de material por trabajador, costo real por obra y flota de vehículos."),
        ("cilindros", "Cilindros de gas", "Arriendo y control de cilindros: código único, escaneo, semáforo de plazo, cobro mensual y por atraso, reglas por cliente y traspaso a facturación."),
        ("sin_pos", "Sin punto de venta", "Oculta del menú la venta de mostrador, las cotizaciones de mostrador y el cierre de caja (la facturación sigue disponible)."),
        ("bandeja", "Bandeja de facturas", "Las facturas de compra entran por una sola pantalla y pasan al inventario real: lo reconocido se aprueba de una vez."),
        ("puntos", "Puntos por compra", "Programa de fidelización: inscripción con autorización del cliente (Ley 21.719), puntos por forma de pago, canje como descuento, saldo en cada compra e informe de compras y tendencias."),
        ("etiquetas", "Etiquetas y código de barras", "Etiquetas de productos con precio y código de barras (EAN-13 o Code 128), de lotes con su vencimiento y de pallets, en impresora térmica de etiquetas o en hojas carta autoadhesivas; y un lector que reconoce cualquier código."),
        ("bodega_ubicaciones", "Bodega con ubicaciones", "Dónde está cada producto (pasillo, estante, nivel): ubicar lo que llega, mover, retirar para producir o despachar, y lo que queda sin ubicar."),
        ("inventario_avanzado", "Inventario avanzado", "Stock disponible (lo reservado para órdenes, lo producido por entregar y lo retenido por calidad o vencido), clasificación ABC y rotación del inventario."),
        ("industria", "Industria", "Producción avanzada: tablero de la planta, perfiles y rutas, tareas con instrucciones, centros de trabajo, programación con capacidad, materiales (MRP), subcontratación, calidad, lotes y trazabilidad, OEE, mantenimiento, diagramas y análisis."),
    };

    /// <summary>
    /// Industria brings labels, located storage and advanced inventory with it, even if their own
    /// keys are off.
    /// </summary>
    public static bool EtiquetasActivo() =>
        ModuloActivo("etiquetas") || IndustriaActiva();

    public static bool BodegaActiva() =>
        ModuloActivo("bodega_ubicaciones") || IndustriaActiva();

    public static bool InventarioAvanzadoActivo() =>
        ModuloActivo("inventario_avanzado") || IndustriaActiva();

    public static bool TerrenoActivo() =>
        ModulosActivos().Contains("terreno");

    /// <summary>El módulo sin punto de venta: apaga la venta de mostrador.</summary>
    public static bool SinPuntoDeVenta() =>
        ModulosActivos().Contains("sin_pos");

    public static bool ObrasActivo() =>
        ModulosActivos().Contains("obras");

    public static bool DespieceActivo()
    {
        // Despiece y corte va con producción: sin producción no hay a quién pedirle el corte.
        var mods = ModulosActivos();
        // Cutting also needs Producción to be on, so the key "despiece" alone does nothing.
        return mods.Contains("despiece") && mods.Contains("produccion");
    }
    public static bool IndustriaActiva()
    {
        // Industria va sobre fábrica: se prende con su módulo o por el RUT de la empresa.
        return FabricaActiva() && (ModuloActivo("industria") || EsEmpresaIndustria(RutEmpresa()));
    }

    /// <summary>¿Es este RUT el de la empresa con Industria? Se compara la huella del RUT
    /// limpio (solo letras y dígitos, en mayúsculas).</summary>
    public static bool EsEmpresaIndustria(string rut)
    {
        // Dots, hyphens and spaces are dropped and letters uppercased, so differently formatted
        // entries of the same tax ID give the same digest. A null tax ID becomes empty and is
        // rejected below.
        string limpio = new string((rut ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        // Anything shorter than seven letters or digits is taken as no tax ID at all, so it is
        // never hashed.
        if (limpio.Length < 7) return false;
        string huella = System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("gescom-industria|" + limpio)));
        // Only the hex digest is compared, so the tax ID itself never appears in the source; the
        // comparison ignores case because ToHexString returns uppercase.
        return huella.Equals(HuellaIndustria, System.StringComparison.OrdinalIgnoreCase);
    }

    public static bool EsEmpresaNordavan() => EsEmpresaIndustria(RutEmpresa());

    private static string RutEmpresa()
    {
        try
        {
            using var cn = PrivoRix.Data.Db.Open();
            return PrivoRix.Data.Db.Scalar<string>(cn, "SELECT rut FROM config_empresa WHERE id = 1") ?? "";
        }
        catch
        {
            // A read failure returns an empty tax ID, which EsEmpresaIndustria rejects, so the
            // company is then not recognised.
            return "";
        }
    }

    public static bool FabricaActiva()
    {
        // Fábrica: el flag solo-consola más producción.
        var mods = ModulosActivos();
        return mods.Contains("fabrica") && mods.Contains("produccion");
    }

    /// <summary>Los módulos de la tienda los decide la consola.</summary>
    public static bool ModulosLosMandaLaConsola => Prefs.GetTexto("modulos_consola", "") == "1";

    /// <summary>Tienda en línea: si la consola manda los módulos, solo con su módulo prendido.</summary>
    public static bool TiendaActiva => !ModulosLosMandaLaConsola || ModuloActivo("tienda");

    /// <summary>Fotos por producto: hasta 4 con la tienda, 1 sin ella.</summary>
    public static int MaxFotosProducto => TiendaActiva ? 4 : 1;

    public static bool ModuloActivo(string clave) => ModulosActivos().Contains(clave);

    public static System.Collections.Generic.HashSet<string> ModulosActivos()
    {
        try
        {
            using var cn = PrivoRix.Data.Db.Open();
            // Each call opens the database again; callers that check several modules at once
            // should read the set once and reuse it.
            return ModulosDesde(PrivoRix.Data.Db.Scalar<string>(cn, "SELECT modulos FROM config_empresa WHERE id = 1"));
        }
        catch
        {
            // If the database can't be read, no module counts as enabled and no area counts as
            // hidden.
            return new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>La lista de módulos prendidos, leída de su texto separado por comas.</summary>
    public static System.Collections.Generic.HashSet<string> ModulosDesde(string texto)
        => new(
            (texto ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
                .Select(x => x.ToLowerInvariant()),
            System.StringComparer.OrdinalIgnoreCase);

    /// <summary>La clave de un nombre: minúsculas, sin tildes y con
    /// guiones bajos en vez de espacios y puntuación.</summary>
    public static string ClaveArea(string titulo)
    {
        // Accents are removed before non-ASCII characters are replaced, so "Configuración" becomes
        // "configuracion" instead of "configuraci_n".
        string s = QuitarTildes((titulo ?? "").Trim()).ToLowerInvariant();
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (char c in s)
            sb.Append(System.Char.IsAsciiLetterOrDigit(c) ? c : '_');
        string clave = sb.ToString();
        while (clave.Contains("__")) clave = clave.Replace("__", "_");
        return clave.Trim('_');
    }

    /// <summary>¿Está oculta esta área? Mira las compuertas que el
    /// comprador apagó entre los módulos.
    /// El inicio y la configuración se quedan siempre: desde ahí se vuelven a prender.</summary>
    public static bool AreaOculta(string titulo, System.Collections.Generic.ISet<string> modulos = null)
    {
        string clave = ClaveArea(titulo);
        // An empty title, the home screen and settings are never hidden, so the gates can always
        // be switched back on from there.
        if (clave.Length == 0 || clave == "inicio" || clave == "configuracion") return false;
        var mods = modulos ?? ModulosActivos();
        // The area is hidden if its own key or any equivalent key carries the hide prefix, e.g.
        // "Caja" is hidden by either "oculta_caja" or "oculta_cierre_de_caja".
        return Equivalentes(clave).Any(c => mods.Contains(PrefijoOculta + c));
    }

    private static System.Collections.Generic.IEnumerable<string> Equivalentes(string clave)
    {
        yield return clave;
        switch (clave)
        {
            // Maps an area title to an older key that may already be stored among the modules, so
            // either key hides it.
            case "caja": yield return "cierre_de_caja"; break;
            case "lista_de_clientes": yield return "listado"; break;
        }
    }

    /// <summary>¿Está oculta esta pantalla de esta área? Por orden: la anidada
    /// (área__pantalla) y la que se apagó en cualquier área.</summary>
    public static bool PantallaOculta(string area, string pantalla, System.Collections.Generic.ISet<string> modulos = null)
    {
        string p = ClaveArea(pantalla);
        if (p.Length == 0) return false;
        var mods = modulos ?? ModulosActivos();
        string a = ClaveArea(area);
        foreach (string sp in Equivalentes(p))
        {
            // A screen hidden inside one area matches keys shaped "oculta_<area>__<screen>", using
            // the equivalent keys of both the area and the screen.
            if (a.Length > 0 && Equivalentes(a).Any(ea => mods.Contains(PrefijoOculta + ea + "__" + sp))) return true;
            // The home and settings screens can only be hidden nested inside an area, never by a
            // bare key, so they stay reachable to switch things back on.
            if (sp == "inicio" || sp == "configuracion") continue;
            if (mods.Contains(PrefijoOculta + sp)) return true;
        }
        return false;
    }

    /// <summary>
    /// EsAppCilindros and EsAppLabel are left unchanged by Clear.
    /// </summary>
    public static void Clear()
    {
        UserId = 0;
        Usuario = "";
        NombreCompleto = "";
        RoleId = 0;
        SucursalId = 0;
        SucursalNombre = "";
        RolNombre = "";
        DebeCambiarClave = false;
        // Flags is a get-only set, so it is emptied in place rather than replaced.
        Flags.Clear();
    }
}
