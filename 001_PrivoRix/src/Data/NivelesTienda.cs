using Microsoft.Data.Sqlite;

namespace PrivoRix.Data;

/// <summary>
/// Modo catálogo con los tres niveles de verdad:
///
/// · <b>Producto</b>: su marca, el interruptor que ya había.
/// · <b>Subcategoría</b>: «toda la subcategoría está en modo catálogo», y así se lee al entrar ahí.
/// · <b>Categoría</b>: «todo el árbol está en modo catálogo», y así se lee.
/// · <b>General</b>: toda la tienda — la clave que ya mandaba, hecha fila propia.
///
/// <para>
/// Si una categoría o subcategoría manda, el producto hereda lo que dicen sus padres. Por eso
/// <see cref="DeArriba"/>: pura, sobre los datos del sitio.
/// </para>
/// </summary>
public static class NivelesTienda
{
    /// <summary><c>tienda_web_contenido.clave</c>: «1» = toda la tienda en modo catálogo. La de siempre.</summary>
    public const string ClaveGeneral = "catalogo.modo_catalogo";

    /// <summary><c>ui_prefs.clave</c>: las marcas viejas de <c>config</c> ya pasaron a bit propio. Se marca la primera vez que corre.</summary>
    public const string MarcaMigracion = "modo_catalogo_migrado";

    /// <summary>La nota cuando manda el general.</summary>
    public const string NotaGeneral = "Toda la tienda está en modo catálogo (Productos → Modo catálogo)";

    /// <summary>
    /// Qué manda sobre un producto, por sus padres. <paramref name="categoria"/> y
    /// <paramref name="subcategoria"/> son <c>null</c> si no se sabe quién es; un nivel
    /// <c>null</c> no manda.
    /// </summary>
    public static Mando DeArriba(bool general, Nivel? categoria, Nivel? subcategoria)
    {
        bool ventaBloqueada = false; string notaVenta = "";
        // Category is checked before subcategory, so when both lack Venta Online the note names
        // the category.
        if (categoria is { } cat && !cat.VentaOnline)
        { ventaBloqueada = true; notaVenta = $"La categoría «{cat.Nombre}» no tiene Venta Online: enciéndela ahí primero."; }
        else if (subcategoria is { } sub && !sub.VentaOnline)
        { ventaBloqueada = true; notaVenta = $"La subcategoría «{sub.Nombre}» no tiene Venta Online: enciéndela ahí primero."; }

        bool catManda = false; string notaCat = "";
        // The whole-shop setting wins the note over category and subcategory, but forcing the mode
        // stays a yes/no either way. Only the first match explains why.
        if (general) { catManda = true; notaCat = "Toda la tienda está en modo catálogo (Productos → Modo catálogo)."; }
        else if (categoria is { } c && c.ModoCatalogo) { catManda = true; notaCat = $"La categoría «{c.Nombre}» está en modo catálogo: todo lo que tiene adentro también."; }
        else if (subcategoria is { } s && s.ModoCatalogo) { catManda = true; notaCat = $"La subcategoría «{s.Nombre}» está en modo catálogo: todos sus productos también."; }

        // The shared Libre instance is returned when no parent forces anything, so callers can
        // compare against it without allocating.
        if (!ventaBloqueada && !catManda) return Mando.Libre;
        return new Mando(ventaBloqueada, notaVenta, catManda, notaCat);
    }

    /// <summary>
    /// La etiqueta de la columna «Se ve en la tienda», una sola vez para todos los cuadros.
    /// Devuelve la etiqueta, el nombre de la clase y la nota — <b>tres valores separados a
    /// propósito</b>, para no atarlo a Avalonia; el pincel lo arma quien la muestra.
    /// </summary>
    public static (string Etiqueta, string Clase, string Nota) EstadoProducto(bool general, bool ventaOnline, bool modoCatalogo, Nivel? categoria, Nivel? subcategoria)
    {
        // A product without its own Venta Online gets three empty strings, even if a parent would
        // force catalogue mode. An empty Clase means no brush.
        if (!ventaOnline) return ("", "", "");

        // Sin Venta Online propia no hay etiqueta. Todo lo demás es lo de
        // <see cref="DeArriba"/> tal cual: categoría y subcategoría mandan igual que el general.
        Mando mando = DeArriba(general, categoria, subcategoria);
        // A blocked parent hides the product before catalogue mode is considered. A hidden product
        // never shows as "Catálogo".
        if (mando.VentaOnlineBloqueada)
            return ("No se ve", "gris", mando.NotaVentaOnline);
        // The product's own flag and a forced parent both lead here. The parent's note is used
        // only when the parent forced it, otherwise the product's own text.
        if (mando.ModoCatalogoEfectivo(modoCatalogo))
            return ("Catálogo", "ambar",
                mando.ModoCatalogoForzado ? mando.NotaModoCatalogo : "Este producto está en modo catálogo: se ve con su precio y se consulta por WhatsApp.");
        return ("En venta", "verde", "Se ve y se vende en la tienda en línea.");
    }

    /// <summary>El general de hoy. <paramref name="cn"/> es el que ya anda por la base del sitio.</summary>
    public static bool General(SqliteConnection cn)
        => Db.Scalar<string>(cn, "SELECT valor FROM tienda_web_contenido WHERE clave = $c AND borrado = 0",
               ("$c", ClaveGeneral)) == "1";

    /// <summary>
    /// El general de hoy por su cuenta, con su propia conexión. Si no se puede leer, no manda.
    /// </summary>
    public static bool General()
    {
        // Any failure opening or reading the database is treated as the whole-shop setting being
        // off.
        try { using SqliteConnection cn = Db.Open(); return General(cn); }
        catch { return false; }
    }

    /// <summary>Los niveles de un producto al cargarlo, para que el cuadro los pinte juntos.</summary>
    public static Nivel? Categoria(SqliteConnection cn, long? id)
        => Fila(cn, "categorias", id);

    /// <summary>
    /// Same lookup as Categoria, against the subcategorias table.
    /// </summary>
    public static Nivel? Subcategoria(SqliteConnection cn, long? id)
        => Fila(cn, "subcategorias", id);

    /// <remarks>
    /// El nombre de la tabla entra a pelo porque sale de ACÁ, jamás del usuario, y una tabla
    /// no se parametriza en SQLite.
    /// </remarks>
    private static Nivel? Fila(SqliteConnection cn, string tabla, long? id)
    {
        // A null, zero or negative id never queries the database and reads as "no level", so it
        // never forces anything.
        if (id is null or <= 0) return null;
        var r = Db.Query(cn, $"SELECT nombre, venta_online, modo_catalogo FROM {tabla} WHERE id = $id", ("$id", id));
        // A missing row is treated like an unknown parent.
        if (r.Count == 0) return null;
        // Only the stored value 1 counts as on. Any other number reads as off, and a null name
        // becomes an empty string in the notes.
        return new Nivel(
            Nombre: Convert.ToString(r[0]["nombre"]) ?? "",
            VentaOnline: Convert.ToInt64(r[0]["venta_online"]) == 1,
            ModoCatalogo: Convert.ToInt64(r[0]["modo_catalogo"]) == 1);
    }

    /// <summary>
    /// Una vez por instalación, pasa a bit propio lo que las claves <c>cat_catalog_mode_</c>,
    /// <c>subcat_catalog_mode_</c> y <c>prod_catalog_mode_</c> de <c>config</c> declaraban «1».
    /// Devuelve cuántas filas tocó; <c>-1</c> si ya estaba hecha. Solo enciende: no apaga nada.
    /// <para>
    /// La marca va <b>dentro</b> de la transacción, para que un corte a la mitad se reintente
    /// entero.
    /// </para>
    /// </summary>
    public static int MigrarDesdeConfig(SqliteConnection cn)
    {
        // Any stored value counts as done, even one that is not "1". The check reads only that the
        // key exists.
        if (Db.Scalar<string>(cn, "SELECT valor FROM ui_prefs WHERE clave = $c", ("$c", MarcaMigracion)) is not null)
            return -1;

        int n = 0;
        // The returned count is the sum of rows changed in all three tables, so -1 can only mean
        // the migration was already done.
        using var tx = cn.BeginTransaction();
        // Category, subcategory and product keys are migrated in one pass. An existing true bit is
        // never turned off, so rerunning only reports rows that were still 0. For example,
        // "cat_catalog_mode_12" = "1" sets category 12.
        foreach (var (tabla, prefijo) in new[] { ("categorias", "cat_catalog_mode_"), ("subcategorias", "subcat_catalog_mode_"), ("productos", "prod_catalog_mode_") })
        {
            // Una clave que no matchea con ningún id existente simplemente no aporta nada.
            n += Db.Execute(cn, $"""
                UPDATE {tabla} SET modo_catalogo = 1
                 WHERE modo_catalogo = 0
                   AND id IN (SELECT CAST(substr(clave, {prefijo.Length + 1}) AS INTEGER) FROM config
                               WHERE substr(clave, 1, {prefijo.Length}) = '{prefijo}' AND trim(valor) = '1')
                """);
        }
        // The mark is written inside the same transaction as the updates, so a crash before Commit
        // leaves neither the mark nor the updates, and the next run redoes everything. The upsert
        // keeps a rerun from failing on an existing mark.
        Db.Execute(cn, "INSERT INTO ui_prefs (clave, valor) VALUES ($c, '1') ON CONFLICT (clave) DO UPDATE SET valor = '1'", ("$c", MarcaMigracion));
        tx.Commit();
        return n;
    }

    /// <summary>Un nivel como lo lee <see cref="DeArriba"/>.</summary>
    public readonly record struct Nivel(string Nombre, bool VentaOnline, bool ModoCatalogo);

    /// <summary>
    /// Qué manda por arriba de un producto, y por qué.
    /// <para>
    /// Son dos preguntas separadas a propósito: si la venta online está bloqueada por un padre,
    /// y si el modo catálogo está forzado por un padre. <c>ModoCatalogoForzado</c> llega
    /// <c>true</c> también con el <b>general</b> encendido.
    /// </para>
    /// </summary>
    public sealed record Mando(
        bool VentaOnlineBloqueada, string NotaVentaOnline,
        bool ModoCatalogoForzado, string NotaModoCatalogo)
    {
        /// <summary>No manda nada.</summary>
        public static readonly Mando Libre = new(false, "", false, "");

        /// <summary>Lo que la tilde propia tiene derecho a estar en pie. <paramref name="propia"/> es lo que marca el producto.</summary>
        public bool VentaOnlineEfectiva(bool propia) => propia && !VentaOnlineBloqueada;

        /// <summary>Lo mismo, en la otra dirección: el padre enciende aunque el propio no lo esté.</summary>
        public bool ModoCatalogoEfectivo(bool propio) => propio || ModoCatalogoForzado;
    }
}
