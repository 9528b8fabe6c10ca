/*
 * Lists active, non-deleted products twice, as a single-choice "keep" column and a multi-choice
 * "delete" column, and merges the checked duplicates into the kept product. Each column has its
 * own search term, and every row shows that product's stock summed over the active branch. Each
 * row calls back into the view model through AlMarcar when its check changes: keep rows clear the
 * other keep checks, and delete rows recompute the select-all flag. Cargar rebuilds a whole list
 * from the database and can re-check rows by id, which lets Refrescar keep selections across
 * reloads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels
{
    public partial class DuplicadoRow : ObservableObject
    {
        // Solo en la columna "Eliminar": al marcarla se resalta la fila
        internal bool ResaltaMarcada;
        /// <summary>
        /// Cargar assigns this only after restoring the initial check, so checks restored from a
        /// previous selection do not fire the callback.
        /// </summary>
        internal Action<DuplicadoRow>? AlMarcar;

        /// <summary>
        /// Changing Marcado also raises a change for FondoFila, so the row highlight follows the
        /// check.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(FondoFila))]
        private bool _marcado;
        public long Id { get; init; }
        public string Codigo { get; init; } = "";
        public string Nombre { get; init; } = "";
        public double Stock { get; init; }
        /// <summary>
        /// Formats with thousands grouping and at most two decimals, using the InvComun.Cl culture.
        /// </summary>
        public string StockTexto => Stock.ToString("#,##0.##", InvComun.Cl);

        private static readonly IBrush FondoMarcada =
            new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Color.Parse("#330D6EFD"));
        /// <summary>
        /// UnsetValue leaves the row's default background, so only checked rows in the delete
        /// column get the translucent brush.
        /// </summary>
        public object FondoFila => (ResaltaMarcada && Marcado) ? FondoMarcada : Avalonia.AvaloniaProperty.UnsetValue;

        /// <summary>
        /// Runs after every change of Marcado, whether it comes from a click, MarcarTodas or
        /// AlMarcarMantener.
        /// </summary>
        partial void OnMarcadoChanged(bool value) => AlMarcar?.Invoke(this);
    }

    public partial class ProductosDuplicadosViewModel : ViewModelBase, IRefrescable
    {
        /// <summary>
        /// Start of the grace period during which Refrescar does nothing.
        /// </summary>
        private DateTime _abiertaEn;

        public string SucursalActiva => Session.SucursalNombre.Length > 0 ? $"(Sucursal activa: {Session.SucursalNombre})" : "";

        [ObservableProperty] private bool _marcaGlobal;
        /// <summary>
        /// Guard flag, true only while RevisarMarcaGlobal is writing MarcaGlobal.
        /// </summary>
        private bool _marcandoTodas;

        // Sustitutivo del MsgBox de VB6 (mensajes + confirmación)
        public DialogoInv Dialogo { get; } = new();

        [ObservableProperty] private string _buscarMantener = "";
        [ObservableProperty] private string _buscarEliminar = "";
        [ObservableProperty] private List<DuplicadoRow> _mantener = new();
        [ObservableProperty] private List<DuplicadoRow> _eliminar = new();

        /// <summary>
        /// These are the terms last applied by a search, kept apart from the text boxes, so a
        /// refresh reuses the active filter and ignores text that was typed but never searched.
        /// </summary>
        private string _terminoMantener = "";
        private string _terminoEliminar = "";

        public ProductosDuplicadosViewModel()
        {
            // Carga inicial: TODOS (igual que VB6). Stock total de la sucursal activa.
            Mantener = Cargar("", esMantener: true, null);
            // Both columns start with every product, because the search terms are empty.
            Eliminar = Cargar("", esMantener: false, null);
            _abiertaEn = DateTime.Now;
        }

        public void Refrescar()
        {
            // Skips while a dialog is open or during the first 2 seconds after opening; for
            // example, a refresh 1.5 s after construction does nothing.
            if (Dialogo.Abierto || (DateTime.Now - _abiertaEn).TotalSeconds < 2) return;
            // Checked ids are captured before reloading, because Cargar creates new row objects
            // and the old checks would otherwise be lost.
            var marc1 = Mantener.Where(f => f.Marcado).Select(f => f.Id).ToHashSet();
            var marc2 = Eliminar.Where(f => f.Marcado).Select(f => f.Id).ToHashSet();
            Mantener = Cargar(_terminoMantener, true, marc1);
            Eliminar = Cargar(_terminoEliminar, false, marc2);
            // The reloaded delete list may hold fewer checked rows than before, so the select-all
            // flag is recomputed.
            RevisarMarcaGlobal();
        }

        // Marcar todas (solo columna Eliminar; la columna Mantener es de selección única)
        public void MarcarTodas(bool marcar)
        {
            // Each row's callback already calls RevisarMarcaGlobal, so it runs once per row; the
            // final call also covers an empty list.
            foreach (var f in Eliminar) f.Marcado = marcar;
            RevisarMarcaGlobal();
        }

        public void RevisarMarcaGlobal()
        {
            // Without this guard, unchecking one row in a fully checked list would set MarcaGlobal
            // to false, and OnMarcaGlobalChanged would then uncheck every row.
            _marcandoTodas = true;
            try
            {
                int total = Eliminar.Count;
                // An empty list gives false, so the select-all box is never shown checked with
                // nothing to check.
                MarcaGlobal = total > 0 && Eliminar.Count(f => f.Marcado) == total;
            }
            finally { _marcandoTodas = false; }
        }

        partial void OnMarcaGlobalChanged(bool value)
        {
            // Only a change made by the user through the select-all box is propagated to the rows.
            if (_marcandoTodas) return;
            MarcarTodas(value);
        }

        /// <summary>
        /// A new search passes no previous checks, so checks in that column are dropped; the
        /// select-all flag depends only on the delete column and is not recomputed here.
        /// </summary>
        [RelayCommand] private void BuscarEnMantener() { _terminoMantener = BuscarMantener.Trim(); Mantener = Cargar(_terminoMantener, true, null); }
        [RelayCommand] private void BuscarEnEliminar() { _terminoEliminar = BuscarEliminar.Trim(); Eliminar = Cargar(_terminoEliminar, false, null); RevisarMarcaGlobal(); }

        private List<DuplicadoRow> Cargar(string term, bool esMantener, HashSet<long>? marcados)
        {
            var lista = new List<DuplicadoRow>();
            try
            {
                using var c = Db.Open();
                // IFNULL turns a product with no inventory rows in the branch into stock 0, and an
                // empty $t matches every product; otherwise the term is matched as a substring of
                // the code or the name.
                foreach (var r in Db.Query(c, @"
                SELECT p.id, p.codigo, p.nombre,
                       IFNULL((SELECT SUM(i.stock) FROM inventarios i
                                WHERE i.producto_id = p.id AND i.sucursal_id = $s), 0) AS total_stock
                  FROM productos p
                 WHERE p.activo = 1 AND p.borrado = 0
                   AND ($t = '' OR p.codigo LIKE '%' || $t || '%' OR p.nombre LIKE '%' || $t || '%')
                 ORDER BY p.nombre",
                    ("$s", global::PrivoRix.Services.Session.SucursalId), ("$t", term)))
                {
                    var fila = new DuplicadoRow
                    {
                        Id = Convert.ToInt64(r["id"]),
                        Codigo = Convert.ToString(r["codigo"]) ?? "",
                        Nombre = Convert.ToString(r["nombre"]) ?? "",
                        Stock = Convert.ToDouble(r["total_stock"]),
                        ResaltaMarcada = !esMantener,
                    };
                    // Comparing with true also covers a null set, which leaves every row
                    // unchecked.
                    if (marcados?.Contains(fila.Id) == true) fila.Marcado = true;
                    fila.AlMarcar = esMantener ? AlMarcarMantener : _ => RevisarMarcaGlobal();
                    lista.Add(fila);
                }
            }
            catch (Exception ex) { Dialogo.Avisar(ex.Message); }
            // On a database error the message is shown and the rows read before the failure are
            // returned, possibly none.
            return lista;
        }

        // Selección única: al marcar uno, desmarca los demás de la columna Mantener
        private void AlMarcarMantener(DuplicadoRow fila)
        {
            // Unchecking the other rows fires this callback for them, and it returns here at once
            // because they are now unchecked.
            if (!fila.Marcado) return;
            foreach (var otra in Mantener.Where(f => !ReferenceEquals(f, fila) && f.Marcado))
                otra.Marcado = false;
        }

        // Clic en filas (equivalente a los On_Entervisiblecheck / On_Keydownvisiblecheck)
        public void ClicMantener(DuplicadoRow fila) => fila.Marcado = true;          // solo se puede marcar
        public void ClicEliminar(DuplicadoRow fila) => fila.Marcado = !fila.Marcado; // alterna

        // --- Eliminar / fusionar seleccionados ---------------------------------
        [RelayCommand]
        private void EliminarSeleccionados()
        {
            // Single choice makes at most one keep row checked, so the first checked one is the
            // kept product.
            var keep = Mantener.FirstOrDefault(f => f.Marcado);
            if (keep is null) { Dialogo.Avisar("Seleccione el producto que se mantiene"); return; }
            var aEliminar = Eliminar.Where(f => f.Marcado).ToList();
            if (aEliminar.Count == 0) { Dialogo.Avisar("Seleccione al menos un producto a eliminar"); return; }
            // Both columns come from the same query, so the same product can be checked on both
            // sides.
            if (aEliminar.Any(d => d.Id == keep.Id))
            { Dialogo.Avisar("El producto a mantener no puede estar también entre los productos a eliminar."); return; }

            // Ids are copied into plain values so the confirmation callback does not depend on row
            // objects that a later reload replaces.
            var ids = aEliminar.Select(d => d.Id).ToList();
            var keepId = keep.Id;
            Dialogo.Confirmar("Productos Duplicados",
                "¿Seguro de fusionar/eliminar los productos seleccionados?\n\n" +
                $"Se mantiene: {keep.Codigo} · {keep.Nombre}\n" +
                $"Se eliminan: {aEliminar.Count} producto(s)\n\n" +
                "El STOCK de cada sucursal se sumará al producto que se mantiene, en esa misma sucursal.",
                () =>
                {
                    // A non-null result is an error message; the lists and checks are then left as
                    // they were.
                    var msg = FusionProductosService.Fusionar(keepId, ids);
                    if (msg != null) { Dialogo.Avisar(msg); return; }
                    Dialogo.Avisar("Duplicados eliminados y stock fusionado");
                    // Both search boxes and the applied terms are cleared, so the reload shows
                    // every product with nothing checked.
                    BuscarMantener = ""; BuscarEliminar = ""; _terminoMantener = ""; _terminoEliminar = "";
                    Mantener = Cargar("", true, null);
                    Eliminar = Cargar("", false, null);
                    RevisarMarcaGlobal();
                }, "Aceptar", "Cancelar", true);
        }
    }
}
