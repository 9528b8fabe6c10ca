/*
 * Runs the product screen's side tree of categories and subcategories. It creates, renames, hides,
 * deletes and moves tree nodes, and it keeps the supplier-code rows of the product form. Deleting
 * takes two steps: ArbolPedirEliminar counts what will be affected, stores the node and opens a
 * confirmation, and ArbolEliminar acts on that stored node. Deletions are soft (activo = 0,
 * borrado = 1) and run inside one transaction. Any products left behind are reassigned to a
 * «Generales» category or subcategory, which is looked up or created when needed. After each
 * database change the screen reloads in this order: Maestros.CargarTodo, RecargarCombos,
 * CargarArbol, then Cargar.
 */
using System;
using System.Linq;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels
{
    /// <summary>Maestros → Productos. La ficha bajo el grid, como en las otras pantallas.</summary>
    public partial class ProductosViewModel : ViewModelBase
    {
        /// Nombre de la categoría y de la subcategoría fijas que atrapan a los productos sin clasificar.
        /// Se crean solas la primera vez que hacen falta.
        public const string NombreGenerales = "Generales";

        /// <summary>La confirmación para eliminar un nodo del árbol está abierta.</summary>
        [ObservableProperty] private bool _arbolEliminarAbierto;
        /// <summary>
        /// Node waiting for confirmation. ArbolPedirEliminar sets it and ArbolEliminar or
        /// ArbolNoEliminar clears it, so the confirm command needs no parameter.
        /// </summary>
        private ArbolNodo? _nodoAEliminar;

        // ── Árbol lateral: categorías › subcategorías ───────────────────────────────────────────

        /// <summary>Mostrar también los inactivos.</summary>
        [ObservableProperty] private bool _mostrarInactivos;

        /// <summary>Producto seleccionado.</summary>
        [ObservableProperty] private Producto? _seleccionado;
        /// <summary>
        /// Selected tree node. After a move, MoverSubcategoriaACategoria points it at the moved
        /// subcategory.
        /// </summary>
        [ObservableProperty] private ArbolNodo? _nodoSel;
        [ObservableProperty] private bool _arbolExpandido;
        private const string PrefArbolVisible = "productos_arbol_visible";

        [ObservableProperty] private long _editId;
        [ObservableProperty] private ComboItem? _editCategoria;
        [ObservableProperty] private ComboItem? _editSubcategoria;
        [ObservableProperty] private ComboItem? _editUnidad;
        [ObservableProperty] private DateTime? _editOfertaHasta;
        [ObservableProperty] private bool _editIvaExento;
        [ObservableProperty] private bool _editEsPack;
        [ObservableProperty] private bool _editEsDelivery;
        [ObservableProperty] private bool _editOcultoVentas;
        [ObservableProperty] private bool _modoCatalogoGeneral;   // producto.modo_catalogo
        private bool _cargandoGeneral;
        [ObservableProperty] private bool _estadoEsError;
        [ObservableProperty] private Bitmap? _imagenActual;
        [ObservableProperty] private bool _modalFichaAbierto;
        [ObservableProperty] private bool _modalMoverAbierto;
        [ObservableProperty] private ComboItem? _moverSubcategoriaSel;

        private readonly double _iva;
        private bool _calculando;
        private bool _cargandoFicha;
        private bool _refrescandoCombos;

        /// <summary>ID sentinel: el producto aún no se guardó.</summary>
        public const long IdAgregar = -1;

        // Categoría/subcategoría visibles en la ficha antes del cambio (para revertir si cancela).
        private ComboItem? _catPrevia;
        private ComboItem? _subPrevia;

        /// <summary>La tilde "Marcar" del encabezado de la grilla.</summary>
        [ObservableProperty] private bool _marcaGlobal;
        private bool _marcandoTodas;

        /// <summary>Extensiones admitidas para las fotos de producto.</summary>
        public const string ExtensionesFoto = "jpg,jpeg,png";

        // ── Ajuste de precios desde Excel ──────────
        /// <summary>La ventana de «Ajustar precios» está abierta.</summary>
        [ObservableProperty] private bool _modalPreciosAbierto;
        /// <summary>Hay un Excel listo para aplicar.</summary>
        [ObservableProperty] private bool _puedeAplicarPrecios;

        private PreciosExcelService.Borrador? _borradorPrecios;

        // ── TRAMOS — descuentos por volumen ─────────────────────────────────────────────────────
        [ObservableProperty] private bool _tramosAbierto;

        /// <summary>Índice de la lista de precios cuyos tramos se editan.</summary>
        [ObservableProperty] private int _listaTramoIdx;

        private bool _perdidaConfirmada;

        // Pestaña activa de la ficha.
        [ObservableProperty] private int _pestanaFicha;

        // ── Árbol lateral: acciones de categoría y subcategoría ─────────────────────────────────

        private static CatRow FilaCategoria(SqliteConnection cn, long id)
        {
            // Reads one category fresh from the database. First() throws if the id no longer
            // exists. The activo and venta_online flags are integers where only 1 means true, and
            // a null descripcion becomes an empty string.
            var r = Db.Query(cn, "SELECT id, nombre, descripcion, activo, venta_online, modo_catalogo FROM categorias WHERE id = $id",
                ("$id", id)).First();
            return new CatRow
            {
                Id = id,
                Nombre = (string)r["nombre"],
                Descripcion = Convert.ToString(r["descripcion"]) ?? "",
                Activa = Convert.ToInt64(r["activo"]) == 1,
                VentaOnline = Convert.ToInt64(r["venta_online"]) == 1,
                ModoCatalogo = Convert.ToInt64(r["modo_catalogo"]) == 1,
            };
        }

        private static CatRow FilaSubcategoria(SqliteConnection cn, long id)
        {
            // The join supplies the parent category's name. A subcategory whose categoria_id
            // matches no category returns no row, so First() throws.
            var r = Db.Query(cn, @"SELECT s.id, s.categoria_id, s.nombre, s.descripcion, s.activo, s.venta_online, s.modo_catalogo, c.nombre AS categoria
                                FROM subcategorias s JOIN categorias c ON c.id = s.categoria_id WHERE s.id = $id",
                ("$id", id)).First();
            return new CatRow
            {
                Id = id,
                CategoriaId = (long)r["categoria_id"],
                Categoria = (string)r["categoria"],
                Nombre = (string)r["nombre"],
                Descripcion = Convert.ToString(r["descripcion"]) ?? "",
                Activa = Convert.ToInt64(r["activo"]) == 1,
                VentaOnline = Convert.ToInt64(r["venta_online"]) == 1,
                ModoCatalogo = Convert.ToInt64(r["modo_catalogo"]) == 1,
            };
        }

        [RelayCommand]
        private void ArbolNuevaCategoria() => Maestros.NuevaCategoria();

        [RelayCommand]
        private void ArbolNuevaSubcategoria(ArbolNodo? n)
        {
            if (n is null || n.EsTodos) return;
            Maestros.NuevaSubcategoriaDe(n.CategoriaId);
        }

        [RelayCommand]
        private void ArbolRenombrar(ArbolNodo? n)
        {
            if (n is null || n.EsTodos) return;
            using var cn = Db.Open();
            // The dialog gets a row reread from the database rather than the tree node's cached
            // values, so it edits the current name and flags.
            if (n.EsSubcategoria) Maestros.EditarSubcategoria(FilaSubcategoria(cn, n.SubcategoriaId));
            else Maestros.EditarCategoria(FilaCategoria(cn, n.CategoriaId));
        }

        [RelayCommand]
        private void ArbolOcultar(ArbolNodo? n)
        {
            if (n is null || n.EsTodos) return;
            using var cn = Db.Open();
            // The toggle works on the freshly read activo value. The status line is then written
            // as a hide message.
            if (n.EsSubcategoria) Maestros.ToggleSubcategoria(FilaSubcategoria(cn, n.SubcategoriaId));
            else Maestros.ToggleCategoria(FilaCategoria(cn, n.CategoriaId));
            Estado = $"«{n.Nombre}» quedó oculta. Para volver a verla: Maestros → Categorías → activar.";
            EstadoEsError = false;
        }

        [RelayCommand]
        private void ArbolPedirEliminar(ArbolNodo? n)
        {
            if (n is null || n.EsTodos) return;
            using var cn = Db.Open();
            _nodoAEliminar = n;
            if (n.EsSubcategoria)
            {
                // For a subcategory, the message says how many products will move to «Generales»
                // of the same category, which matches EliminarSubcategoria.
                long k = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE subcategoria_id = $s",
                    ("$s", n.SubcategoriaId));
                string cat = Db.Scalar<string>(cn, "SELECT nombre FROM categorias WHERE id = $c",
                    ("$c", n.CategoriaId)) ?? "";
                ArbolEliminarTexto = k == 0
                    ? $"¿Eliminar la subcategoría «{n.Nombre}»? No tiene productos."
                    : $"La subcategoría «{n.Nombre}» tiene {k} producto(s). Pasarán a {cat} → {NombreGenerales}. Ningún producto se borra. ¿Eliminar?";
            }
            else
            {
                // Only subcategories not already soft-deleted are counted. Products are counted by
                // categoria_id, whatever subcategory they are in.
                long subs = Db.Scalar<long>(cn,
                    "SELECT COUNT(*) FROM subcategorias WHERE categoria_id = $c AND IFNULL(borrado, 0) = 0",
                    ("$c", n.CategoriaId));
                long prods = Db.Scalar<long>(cn,
                    "SELECT COUNT(*) FROM productos WHERE categoria_id = $c", ("$c", n.CategoriaId));
                ArbolEliminarTexto = subs == 0 && prods == 0
                    ? $"¿Eliminar la categoría «{n.Nombre}»? Está vacía."
                    : $"La categoría «{n.Nombre}» tiene {subs} subcategoría(s) y {prods} producto(s). " +
                      $"Los productos pasarán a {NombreGenerales} → {NombreGenerales} y las subcategorías se eliminan. Ningún producto se borra. ¿Eliminar?";
            }
            // Nothing has been changed yet; the database is only touched once the user confirms
            // through ArbolEliminar.
            ArbolEliminarAbierto = true;
        }

        [RelayCommand]
        private void ArbolNoEliminar() { ArbolEliminarAbierto = false; _nodoAEliminar = null; }

        [RelayCommand]
        private void ArbolEliminar()
        {
            // The pending node is captured and cleared before any work, so a second confirm finds
            // null and does nothing.
            var n = _nodoAEliminar;
            ArbolEliminarAbierto = false;
            _nodoAEliminar = null;
            if (n is null) return;
            int m;
            // The connection is disposed before the reload calls that follow.
            using (var cn = Db.Open())
                m = n.EsSubcategoria ? EliminarSubcategoria(cn, n.SubcategoriaId) : EliminarCategoria(cn, n.CategoriaId);
            Maestros.CargarTodo();
            RecargarCombos();
            CargarArbol();
            Cargar();
            EstadoEsError = false;
            // m is the number of products reassigned. When it is 0 (empty node, or a «Generales»
            // that was kept) only the deletion is reported.
            Estado = $"«{n.Nombre}» eliminada." + (m > 0 ? $" {m} producto(s) pasaron a {NombreGenerales}." : "");
        }

        /// <summary>Id de «Generales» dentro de una categoría, creándola activa si hace falta.</summary>
        public static long SubcategoriaGenerales(SqliteConnection cn, long categoriaId)
        {
            // Finds a non-deleted «Generales» in the given category, preferring an active row and
            // then the lowest id. IFNULL turns "none found" into 0. Example: rows 7 (inactive) and
            // 12 (active) give 12.
            long id = Db.Scalar<long>(cn,
                "SELECT IFNULL((SELECT id FROM subcategorias WHERE categoria_id = $c AND nombre = $n AND IFNULL(borrado, 0) = 0 ORDER BY activo DESC, id LIMIT 1), 0)",
                ("$c", categoriaId), ("$n", NombreGenerales));
            if (id > 0)
            {
                // A hidden «Generales» is reactivated so that products moved into it stay visible.
                // The activo = 0 condition leaves an active row untouched.
                Db.Execute(cn, "UPDATE subcategorias SET activo = 1, updated_at = datetime('now','localtime') WHERE id = $id AND activo = 0", ("$id", id));
                return id;
            }
            Db.Execute(cn,
                "INSERT INTO subcategorias (categoria_id, nombre, descripcion, activo) VALUES ($c, $n, 'Productos sin subcategoría', 1)",
                ("$c", categoriaId), ("$n", NombreGenerales));
            // Returns the id of the row just inserted on this same connection.
            return Db.LastInsertId(cn);
        }

        /// <summary>Id de la categoría «Generales», creándola activa si hace falta.</summary>
        public static long CategoriaGenerales(SqliteConnection cn)
        {
            // Same lookup as SubcategoriaGenerales, but across all categories by name. It prefers
            // an active row, then the lowest id, and 0 means none.
            long id = Db.Scalar<long>(cn,
                "SELECT IFNULL((SELECT id FROM categorias WHERE nombre = $n AND IFNULL(borrado, 0) = 0 ORDER BY activo DESC, id LIMIT 1), 0)",
                ("$n", NombreGenerales));
            if (id > 0)
            {
                Db.Execute(cn, "UPDATE categorias SET activo = 1, updated_at = datetime('now','localtime') WHERE id = $id AND activo = 0", ("$id", id));
                return id;
            }
            Db.Execute(cn, "INSERT INTO categorias (nombre, descripcion, activo) VALUES ($n, 'Productos sin categoría', 1)", ("$n", NombreGenerales));
            return Db.LastInsertId(cn);
        }

        /// <summary>Borrado lógico de la subcategoría. Sus productos pasan a «Generales» de la MISMA
        /// categoría. Devuelve cuántos se movieron.</summary>
        public static int EliminarSubcategoria(SqliteConnection cn, long subcategoriaId)
        {
            // Moving the products and marking the subcategory deleted commit together. The
            // «Generales» lookup or insert runs inside the same transaction.
            using var tx = cn.BeginTransaction();
            long cat = Db.Scalar<long>(cn, "SELECT categoria_id FROM subcategorias WHERE id = $s", ("$s", subcategoriaId));
            int n = 0;
            // An empty subcategory is deleted directly, without creating or reactivating a
            // «Generales».
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE subcategoria_id = $s", ("$s", subcategoriaId)) > 0)
            {
                long grales = SubcategoriaGenerales(cn, cat);
                // When the subcategory being deleted is itself «Generales», it is left in place
                // and 0 is returned. The commit keeps any reactivation already made by
                // SubcategoriaGenerales.
                if (grales != subcategoriaId)
                    n = Db.Execute(cn, "UPDATE productos SET subcategoria_id = $g, updated_at = datetime('now','localtime') WHERE subcategoria_id = $s",
                        ("$g", grales), ("$s", subcategoriaId));
                else { tx.Commit(); return 0; } // no borrar «Generales» mientras tenga productos.
            }
            // Soft delete: the row stays, marked borrado = 1 and inactive.
            Db.Execute(cn, "UPDATE subcategorias SET activo = 0, borrado = 1, updated_at = datetime('now','localtime') WHERE id = $s", ("$s", subcategoriaId));
            tx.Commit();
            return n;
        }

        /// <summary>Borra la categoría: sus productos pasan a «Generales › Generales», sus
        /// subcategorías se borran. Devuelve cuántos productos se movieron.</summary>
        public static int EliminarCategoria(SqliteConnection cn, long categoriaId)
        {
            using var tx = cn.BeginTransaction();
            int n = 0;
            // A category with no products skips the «Generales» lookup entirely.
            if (Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE categoria_id = $c", ("$c", categoriaId)) > 0)
            {
                long grales = CategoriaGenerales(cn);
                // CategoriaGenerales may already have reactivated the row; the commit keeps that.
                if (grales == categoriaId) { tx.Commit(); return 0; } // no borrar «Generales» mientras tenga productos.
                long g = SubcategoriaGenerales(cn, grales);
                // Every product of the category goes to «Generales › Generales», whatever
                // subcategory it had before.
                n = Db.Execute(cn, "UPDATE productos SET categoria_id = $gc, subcategoria_id = $gs, updated_at = datetime('now','localtime') WHERE categoria_id = $c",
                    ("$gc", grales), ("$gs", g), ("$c", categoriaId));
            }
            // Its subcategories are soft-deleted after their products have already been moved out.
            // Subcategories already deleted keep their old updated_at.
            Db.Execute(cn, "UPDATE subcategorias SET activo = 0, borrado = 1, updated_at = datetime('now','localtime') WHERE categoria_id = $c AND IFNULL(borrado, 0) = 0", ("$c", categoriaId));
            Db.Execute(cn, "UPDATE categorias SET activo = 0, borrado = 1, updated_at = datetime('now','localtime') WHERE id = $c", ("$c", categoriaId));
            tx.Commit();
            return n;
        }

        /// <summary>Pasa la subcategoría, con todos sus productos, a otra categoría.</summary>
        public void MoverSubcategoriaACategoria(long subcategoriaId, long categoriaId)
        {
            // movidos counts products whose categoria_id was rewritten; the names are read only
            // for the status message.
            int movidos;
            string sub, cat;
            using (var cn = Db.Open())
            {
                // Returns silently, with no status change, if the subcategory is already in that
                // category or the target id is not positive. A missing subcategory makes Scalar
                // return 0, which never matches a positive id.
                if (Db.Scalar<long>(cn, "SELECT categoria_id FROM subcategorias WHERE id = $s", ("$s", subcategoriaId)) == categoriaId
                    || categoriaId <= 0) return;
                sub = Db.Scalar<string>(cn, "SELECT nombre FROM subcategorias WHERE id = $s", ("$s", subcategoriaId)) ?? "";
                cat = Db.Scalar<string>(cn, "SELECT nombre FROM categorias WHERE id = $c", ("$c", categoriaId)) ?? "";
                // The transaction begins after the name lookups, so only the two updates are
                // atomic.
                using var tx = cn.BeginTransaction();
                Db.Execute(cn, "UPDATE subcategorias SET categoria_id = $c, updated_at = datetime('now','localtime') WHERE id = $s",
                    ("$c", categoriaId), ("$s", subcategoriaId));
                // Products follow their subcategory, so their category always matches the
                // subcategory's new parent.
                movidos = Db.Execute(cn, "UPDATE productos SET categoria_id = $c, updated_at = datetime('now','localtime') WHERE subcategoria_id = $s",
                    ("$c", categoriaId), ("$s", subcategoriaId));
                tx.Commit();
            }
            Maestros.CargarTodo();
            RecargarCombos();
            CargarArbol();
            Cargar();
            // After the reload, the target category is expanded and the moved subcategory
            // selected. If the node is not found, NodoSel keeps its value.
            var nodoCat = Arbol.FirstOrDefault(x => x.CategoriaId == categoriaId);
            if (nodoCat != null) nodoCat.Expandido = true;
            NodoSel = nodoCat?.Hijos.FirstOrDefault(h => h.SubcategoriaId == subcategoriaId) ?? NodoSel;
            EstadoEsError = false;
            Estado = $"«{sub}» pasó a «{cat}» con {movidos} producto(s).";
        }

        // ── Códigos por proveedor ────────────────────────────────────────────────────────────────

        public bool HayCodigosProveedor => CodigosProveedor.Count > 0;

        private void CargarProveedoresCodigo()
        {
            // If loading suppliers fails, the list becomes empty and the combo shows nothing.
            try { _proveedoresCodigo = PrivoRix.Services.PrototipoCompras.Proveedores(); }
            catch { _proveedoresCodigo = new(); }   // sin proveedores todavía: el combo queda vacío
        }

        /// <summary>Fila del grid de códigos con su lista de proveedores.</summary>
        private CodigoProveedorFila Fila(PrivoRix.Services.PrototipoCompras.Proveedor? p, string codigo)
        {
            // Every row shares one supplier list. A supplier missing from it, matched by Rut, is
            // added, and the row's Proveedor is taken from that list so the combo finds it.
            // Example: a stored code from Rut X that is not in the list adds X first.
            if (p != null && !_proveedoresCodigo.Any(x => x.Rut == p.Rut)) _proveedoresCodigo.Add(p);
            return new CodigoProveedorFila
            {
                Proveedores = _proveedoresCodigo,
                Proveedor = p == null ? null : _proveedoresCodigo.First(x => x.Rut == p.Rut),
                Codigo = codigo,
            };
        }

        /// <summary>
        /// Reloads the shared supplier list, then rebuilds the rows from the codes stored for
        /// productoId.
        /// </summary>
        private void CargarCodigosProveedor(long productoId)
        {
            CargarProveedoresCodigo();
            CodigosProveedor.Clear();
            try
            {
                using var cn = Db.Open();
                // A supplier with an empty name is shown by its Rut.
                foreach (var c in PrivoRix.Services.PrototipoCompras.CodigosDe(cn, productoId))
                    CodigosProveedor.Add(Fila(
                        new PrivoRix.Services.PrototipoCompras.Proveedor(c.Rut, c.Nombre.Length > 0 ? c.Nombre : c.Rut),
                        c.Codigo));
            }
            catch { /* sin producto todavía: la ficha arranca sin códigos */ }
            // Raised even when loading failed, so the view sees the emptied list.
            OnPropertyChanged(nameof(HayCodigosProveedor));
        }

        private void LimpiarCodigosProveedor()
        {
            CargarProveedoresCodigo();
            CodigosProveedor.Clear();
            OnPropertyChanged(nameof(HayCodigosProveedor));
        }

        [RelayCommand]
        private void AgregarCodigoProveedor()
        {
            // Supplier list is loaded only if empty, so rows already shown keep the same shared
            // instance.
            if (_proveedoresCodigo.Count == 0) CargarProveedoresCodigo();
            // A blank row with no supplier and an empty code, for the user to fill in.
            CodigosProveedor.Add(Fila(null, ""));
            OnPropertyChanged(nameof(HayCodigosProveedor));
        }
    }
}
