/*
 * Runs the price lookup screen. Search text is queried against SQLite, and each matching product
 * becomes a PrecioItem carrying its effective price, branch stock and a photo mark; Enter or a
 * scanned code can promote one item to the hero view. Every query ends in Destacar, Avisar and
 * PedirFotos. PedirFotos serves photos from a static cache shared by all instances under
 * FotosLock, loads the missing ones on a background task, and hands each bitmap back to the UI
 * thread through AplicarFoto. Avisar must follow any change to Resultados, because the computed
 * display flags are not refreshed on their own.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Un producto tal como se ve en el listado de la consulta de precios. El cliente
// solo lee el precio en pantalla y pasa al siguiente: no se arma un ticket.
public partial class PrecioItem : ObservableObject
{
    /// <summary>
    /// Starts as null and is filled later by AplicarFoto on the UI thread, either from the cache or
    /// once the background load finishes.
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private Bitmap? _imagen;

    /// <summary>
    /// Set only by Destacar, which marks at most one row (the one at IndiceActivo) and clears every
    /// other.
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private bool _activa;

    public long Id { get; init; }
    public double PrecioNormal { get; init; }
    /// <summary>
    /// Effective price. Consultar uses the offer price only when it is positive and lower than a
    /// positive normal price; otherwise it uses the normal price.
    /// </summary>
    public double Precio { get; init; }
    public string Codigo { get; init; } = "";
    public string Nombre { get; init; } = "";
    public string Categoria { get; init; } = "";
    public bool ManejaInventario { get; init; }
    public double Stock { get; init; }
    /// <summary>
    /// Either "imageId|uploaded_at" of the first visible image or empty when the product has none.
    /// PedirFotos compares it with the cached mark to spot a replaced photo.
    /// </summary>
    public string MarcaFoto { get; init; } = "";

    // La foto llega después, en segundo plano; al llegar se avisa que ya hay imagen.
    public bool TieneImagen => Imagen is not null;

    partial void OnImagenChanged(Bitmap? value) => OnPropertyChanged(nameof(TieneImagen));

    public bool EnOferta => Precio > 0 && PrecioNormal > 0 && Precio < PrecioNormal;
    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");
    /// <summary>
    /// Rounds first, then groups with the es-CL separator, so 1990.6 becomes "$ 1.991". Math.Round
    /// uses banker's rounding, so 2.5 becomes 2.
    /// </summary>
    public string PrecioTexto => "$ " + Math.Round(Precio).ToString("N0", Cl);
    public string PrecioNormalTexto => "$ " + Math.Round(PrecioNormal).ToString("N0", Cl);
    /// <summary>
    /// Division is safe because EnOferta requires PrecioNormal &gt; 0. Example: Precio 750 and
    /// PrecioNormal 1000 give 1 - 0.75 = 0.25, which prints as "OFERTA -25%".
    /// </summary>
    public string OfertaTexto => EnOferta ? "OFERTA -" + Math.Round((1 - Precio / PrecioNormal) * 100).ToString("0", Cl) + "%" : "";
    public string CodigoTexto => Codigo.Length == 0 ? "—" : Codigo;
    public bool TieneCodigo => Codigo.Length > 0;
    public bool TieneCategoria => Categoria.Length > 0;

    /// <summary>
    /// At most one of the three stock flags is true, and all three are false when inventory is not
    /// managed. For example 0 is out of stock, 4.5 is low and 5 is fine.
    /// </summary>
    public bool StockAgotado => ManejaInventario && Stock <= 0;
    public bool StockBajo => ManejaInventario && Stock > 0 && Stock < 5;
    public bool StockOk => ManejaInventario && Stock >= 5;
    public bool SinControlInventario => !ManejaInventario;

    /// <summary>
    /// Up to two decimals with a comma, for example 2.5 prints as "2,5" and 3 prints as "3".
    /// </summary>
    public string StockCantidad => Stock.ToString("0.##", Cl);
    /// <summary>
    /// Also yields "Disponible" when inventory is not managed, since both earlier flags are false
    /// then.
    /// </summary>
    public string StockEtiqueta => StockAgotado ? "Sin stock" : (StockBajo ? "Bajo" : "Disponible");
}

// Consulta de precios: el cartel HERO con foto y precio grande del elegido, y el
// listado de sugerencias con miniatura. Las fotos se piden en segundo plano
// y se aplican al llegar, sin frenar al cliente.
public partial class ConsultaPreciosViewModel : ViewModelBase, IRefrescable
{
    // Máximo de coincidencias que se muestran.
    private const int Tope = 50;
    /// <summary>
    /// Adding or clearing rows does not refresh the computed flags; Avisar has to be called
    /// afterwards.
    /// </summary>
    public ObservableCollection<PrecioItem> Resultados { get; } = new();

    // ---- HERO (cartel del elegido) ---------------------------------------
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    [global::CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedForAttribute("ModoHero", new string[] { "MostrarLista", "MostrarVacio", "PuedeVolverALista" })]
    private PrecioItem? _destacado;

    /// <summary>
    /// Every change runs OnBuscarChanged, so setting this from code also triggers a query or a
    /// reset.
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private string _buscar = "";

    /// <summary>
    /// Holds the query text that returned nothing or failed. It is empty otherwise.
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    [global::CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedForAttribute("MostrarLista", new string[] { "MostrarVacio", "MostrarSinResultados" })]
    private string _sinResultados = "";

    /// <summary>
    /// -1 means no row is highlighted, which is the case whenever Resultados is empty.
    /// </summary>
    [global::CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private int _indiceActivo = -1;

    public bool ModoHero => Destacado is not null;
    public bool MostrarSinResultados => SinResultados.Length > 0 && Destacado is null;
    public bool MostrarLista => Destacado is null && Resultados.Count > 0;
    public bool MostrarVacio => Destacado is null && Resultados.Count == 0 && SinResultados.Length == 0;
    /// <summary>
    /// The back button appears only when there is more than one result to return to.
    /// </summary>
    public bool PuedeVolverALista => Destacado is not null && Resultados.Count > 1;

    // Texto del contador y del botón de volver. Se notifican desde Avisar(),
    // que corre cada vez que cambia Resultados.
    public string TextoSugerencias => Resultados.Count == 1
        ? "1 coincidencia — pulsa Enter para ver el detalle"
        : $"{Resultados.Count.ToString("N0", Cl)} sugerencias";
    public string TextoVolver => $"Ver {Resultados.Count.ToString("N0", Cl)} sugerencias";

    private static readonly CultureInfo Cl = CultureInfo.GetCultureInfo("es-CL");

    // Fotos ya decodificadas, por producto y marca: no se vuelven a pedir a la
    // base. Pasado FotosMax se descartan las más antiguas.
    private static readonly object FotosLock = new();
    /// <summary>
    /// Keyed by product id. The mark is stored so a changed photo is reloaded. A null bitmap, from
    /// a failed decode or empty data, is cached too and is not retried until the mark changes.
    /// </summary>
    private static readonly Dictionary<long, (string marca, Bitmap? bmp)> Fotos = new();
    /// <summary>
    /// Insertion order used for eviction. A cache hit does not move an id, so the oldest loaded id
    /// is evicted first.
    /// </summary>
    private static readonly Queue<long> FotosOrden = new();
    /// <summary>
    /// Ids whose load is already running, so that two calls never request the same photo twice.
    /// </summary>
    private static readonly HashSet<long> FotosEnCurso = new();
    private const int AnchoFoto = 300;
    private const int FotosMax = 300;

    public ConsultaPreciosViewModel()
    {
    }

    // Vuelve a consultar lo buscado y conserva el elegido si sigue en la lista.
    public void Refrescar()
    {
        if (Buscar.Trim().Length == 0) return;
        // Captured before Consultar, because Consultar clears Destacado.
        long? destacadoId = Destacado?.Id;
        Consultar(Buscar.Trim(), false);
        // Destacado is already null at this point, so if the product left the results the hero
        // stays cleared and the list shows. If it is still present, the fresh item object becomes
        // the hero.
        if (destacadoId is not null)
            Destacado = Resultados.FirstOrDefault(r => r.Id == destacadoId) ?? Destacado;
    }

    public void Aceptar()
    {
        string q = Buscar.Trim();
        if (q.Length == 0) { return; }
        // Six or more digits are treated as a scanned code. For example "7801234" takes the
        // scanner path and may open the hero directly, while "12345" does not.
        if (q.Length >= 6 && q.All(char.IsDigit)) { Consultar(q, true); return; }

        // With the list visible, Enter opens the highlighted row, or the first row if the index is
        // out of range.
        if (Destacado is null && Resultados.Count > 0)
        {
            int idx = IndiceActivo >= 0 && IndiceActivo < Resultados.Count ? IndiceActivo : 0;
            Elegir(Resultados[idx]);
            return;
        }
        // In hero mode, or when the list is empty, Enter runs the query again instead.
        Consultar(q, false);
    }

    public void Mover(int delta)
    {
        if (Destacado is not null || Resultados.Count == 0) { return; }
        // Clamps to the list bounds. With 5 rows at index 4, +1 stays at 4; from -1, +1 reaches 0.
        Destacar(Math.Max(0, Math.Min(Resultados.Count - 1, IndiceActivo + delta)));
    }

    [global::CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
    public void Elegir(PrecioItem item)
    {
        if (item is null) { return; }
        Destacado = item;
        // Applies a cached photo to the hero right away, or starts its load if it is missing.
        PedirFotos(new[] { item });
    }

    [global::CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
    private void VolverALista()
    {
        Destacado = null;
        // Restores the previous highlight, or the first row if none was set.
        Destacar(IndiceActivo < 0 ? 0 : IndiceActivo);
    }

    [global::CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
    public void Limpiar()
    {
        Buscar = "";
        Vaciar();
    }

    private void Vaciar()
    {
        Resultados.Clear();
        Destacado = null;
        SinResultados = "";
        IndiceActivo = -1;
        Avisar();
    }

    private void Destacar(int indice)
    {
        // Callers pass indices already within range; an empty list forces -1.
        IndiceActivo = Resultados.Count == 0 ? -1 : indice;
        for (int i = 0; i < Resultados.Count; i++) { Resultados[i].Activa = i == IndiceActivo; }
    }

    // Las propiedades calculadas que dependen de Resultados se notifican a mano.
    private void Avisar()
    {
        // The Destacado attributes notify some of these flags already, but TextoSugerencias and
        // TextoVolver are refreshed only here.
        OnPropertyChanged(nameof(MostrarLista));
        OnPropertyChanged(nameof(MostrarVacio));
        OnPropertyChanged(nameof(MostrarSinResultados));
        OnPropertyChanged(nameof(PuedeVolverALista));
        OnPropertyChanged(nameof(TextoSugerencias));
        OnPropertyChanged(nameof(TextoVolver));
    }

    private void Consultar(string q, bool escaner)
    {
        // La imagen no se trae en esta consulta, solo su marca (id y fecha de
        // subida); las fotos se piden aparte.
        Resultados.Clear();
        // Leaves hero mode before the new rows arrive.
        Destacado = null;
        SinResultados = "";

        try
        {
            using SqliteConnection cn = Db.Open();
            // Returns a condition over the code and name columns plus its parameter list, which
            // the following lines extend.
            var (cond, pars) = BusquedaTexto.Condicion(q, "p.codigo", "p.nombre");
            // If the normalized code is empty, a value that no code can contain is bound instead,
            // because LIKE '%' || '' || '%' would match every product.
            string codigo = BusquedaTexto.SinTildes(q).Replace(" ", "").Replace("-", "");
            // Código sin espacios ni guiones, para comparar contra p.codigo.
            pars.Add(("$cod", codigo.Length == 0 ? "\0sin-codigo" : codigo));
            pars.Add(("$exacto", BusquedaTexto.SinTildes(q)));
            // Stock is read for the current session branch; a product with no inventory row gets
            // 0.
            pars.Add(("$suc", Session.SucursalId));

            // Only active, undeleted products are returned. Exact code matches sort first, then by
            // name, capped at Tope rows. The foto column is the mark of the first non-empty,
            // undeleted image, not the image data itself.
            string sql = $@"
                SELECT p.id, p.codigo, p.nombre, p.precio_venta, p.precio_oferta,
                       p.manejainventario, p.es_pack,
                       IFNULL(c.nombre, '') AS categoria,
                       IFNULL((SELECT i.stock FROM inventarios i
                                WHERE i.producto_id = p.id AND i.sucursal_id = $suc), 0) AS stock,
                       IFNULL((SELECT pi.id || '|' || pi.uploaded_at FROM productos_imagenes pi
                                WHERE pi.producto_id = p.id AND pi.imagen_base64 <> '' AND pi.borrado = 0
                                ORDER BY pi.orden, pi.id LIMIT 1), '') AS foto
                  FROM productos p
                  LEFT JOIN categorias c ON c.id = p.categoria_id
                 WHERE p.activo = 1 AND p.borrado = 0
                   AND (({cond})
                        OR REPLACE(REPLACE(LOWER(p.codigo), ' ', ''), '-', '') LIKE '%' || $cod || '%')
                 ORDER BY CASE WHEN LOWER(p.codigo) = $exacto THEN 0 ELSE 1 END, p.nombre
                 LIMIT {Tope}";

            foreach (var r in Db.Query(cn, sql, pars.ToArray()))
            {
                // NULL prices become 0, so a product with no price shows "$ 0" and is never on
                // offer.
                double normal = Convert.ToDouble(r["precio_venta"] ?? 0);
                double oferta = Convert.ToDouble(r["precio_oferta"] ?? 0);
                Resultados.Add(new PrecioItem
                {
                    Id = Convert.ToInt64(r["id"]),
                    Codigo = Convert.ToString(r["codigo"]) ?? "",
                    Nombre = Convert.ToString(r["nombre"]) ?? "",
                    Categoria = Convert.ToString(r["categoria"]) ?? "",
                    PrecioNormal = normal,
                    Precio = oferta > 0 && normal > 0 && oferta < normal ? oferta : normal,
                    // Los packs no llevan control de stock propio: un stock 0
                    // no es un agotado de verdad.
                    ManejaInventario = Convert.ToInt64(r["manejainventario"]) == 1 && Convert.ToInt64(r["es_pack"]) != 1,
                    Stock = Convert.ToDouble(r["stock"] ?? 0),
                    MarcaFoto = Convert.ToString(r["foto"]) ?? ""
                });
            }
        }
        catch (Exception ex)
        {
            Bitacora.Escribir("CONSULTA DE PRECIOS", ex);
            // Errors are logged and shown like an empty result for the query text.
            SinResultados = q;
            Avisar();
            return;
        }

        if (Resultados.Count == 0)
        {
            SinResultados = q;
            IndiceActivo = -1;
            Avisar();
            return;
        }

        // Highlights the first row and notifies before the photos are requested, so the list
        // appears without waiting for images.
        Destacar(0);
        Avisar();

        PedirFotos(Resultados);

        if (!escaner) { return; }

        // Coincidencia exacta por código: ir directo al detalle.
        PrecioItem? exacto = Resultados.FirstOrDefault(x => string.Equals(x.Codigo.Trim(), q, StringComparison.OrdinalIgnoreCase));
        // The trimmed code is compared to the query ignoring case. If no code matches exactly, a
        // single result is opened anyway.
        if (exacto is not null)
        {
            Elegir(exacto);
        }
        else if (Resultados.Count == 1)
        {
            Elegir(Resultados[0]);
        }
    }

    private void PedirFotos(IEnumerable<PrecioItem> items)
    {
        // Solo se piden las fotos que faltan o cuya marca cambió; las demás
        // salen del caché.
        var faltan = new List<(long id, string marca)>();
        // The cache is static and is also written by background tasks, so every access is locked.
        lock (FotosLock)
        {
            foreach (var it in items)
            {
                // Products without a photo are skipped and keep a null Imagen.
                if (it.MarcaFoto.Length == 0) { continue; }
                if (Fotos.TryGetValue(it.Id, out var en) && en.marca == it.MarcaFoto)
                {
                    // This runs on the caller's thread, so a cached photo is applied immediately.
                    AplicarFoto(it.Id, en.bmp);
                }
                else if (FotosEnCurso.Add(it.Id))
                {
                    // Add returns false when a load is already running for this id. That row still
                    // gets its photo, because AplicarFoto matches rows by id when the running load
                    // finishes.
                    faltan.Add((it.Id, it.MarcaFoto));
                }
            }
        }
        if (faltan.Count == 0) { return; }

        // One connection serves the whole batch, loading photos one by one.
        Task.Run(() =>
        {
            try
            {
                using SqliteConnection cn = Db.Open();
                foreach (var (id, marca) in faltan)
                {
                    Bitmap? bmp = null;
                    try
                    {
                        // Reads by product id. The cache records the mark captured in the batch,
                        // so a photo replaced in the meantime is reloaded on a later call.
                        string? b64 = Db.Scalar<string>(cn, @"
                            SELECT imagen_base64 FROM productos_imagenes
                             WHERE producto_id = $p AND imagen_base64 <> '' AND borrado = 0
                             ORDER BY orden, id LIMIT 1", ("$p", id));
                        if (b64 is not null) { bmp = Imagenes.Decodificar(b64, AnchoFoto); }
                    }
                    catch (Exception exF)
                    {
                        Bitacora.Escribir("FOTO CONSULTA DE PRECIOS", exF);
                    }

                    lock (FotosLock)
                    {
                        FotosEnCurso.Remove(id);
                        // Only new ids are queued, so reloading an id keeps a single queue entry.
                        // Beyond 300 ids the oldest are dropped, for example the 301st new id
                        // evicts the first one queued.
                        if (!Fotos.ContainsKey(id)) { FotosOrden.Enqueue(id); }
                        Fotos[id] = (marca, bmp);
                        while (FotosOrden.Count > FotosMax) { Fotos.Remove(FotosOrden.Dequeue()); }
                    }
                    // Resultados and Imagen are bound to the view, so they are updated on the UI
                    // thread. A photo that arrives after the search has changed is applied only if
                    // its product is still listed.
                    Dispatcher.UIThread.Post(() => AplicarFoto(id, bmp));
                }
            }
            catch (Exception ex)
            {
                // If the batch fails, for example when opening the connection, the in-flight marks
                // are cleared so a later call can retry.
                lock (FotosLock) { foreach (var (id, _) in faltan) { FotosEnCurso.Remove(id); } }
                Bitacora.Escribir("FOTOS CONSULTA DE PRECIOS", ex);
            }
        });
    }

    private void AplicarFoto(long productoId, Bitmap? bmp)
    {
        foreach (var r in Resultados)
            if (r.Id == productoId) r.Imagen = bmp;
        // The hero may be a separate object from the list rows, so it is updated as well.
        if (Destacado is not null && Destacado.Id == productoId) Destacado.Imagen = bmp;
    }

    // Consulta mientras se teclea, recién cuando el texto ya es plausible:
    // al menos 4 dígitos para un código, o 3 caracteres para un nombre.
    partial void OnBuscarChanged(string value)
    {
        string q = value.Trim();
        if (q.Length == 0) { Vaciar(); return; }
        bool soloDigitos = q.All(char.IsDigit);
        // Digits need four characters and anything else needs three. For example "123" waits,
        // while "caf" triggers a query.
        if (q.Length < (soloDigitos ? 4 : 3)) { return; }
        Consultar(q, false);
    }
}
