/*
 * Backs a screen for creating, editing and deactivating packs: products stored in productos with
 * es_pack = 1, whose contents sit in productos_pack_detalle. Picking a row in the list, or opening
 * the editor, loads that pack's fields and component rows. The search box adds non-pack products
 * as components, and every change to a component's quantity or price recomputes the displayed
 * cost, price and margin through the AlCambiar callback. Guardar validates the editor, writes the
 * product row, replaces its whole composition in one transaction and then reloads the list.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>Fila de la tabla de packs (listado).</summary>
public class PackRow
{
    /// <summary>
    /// Componentes holds the number of detail rows counted in CargarPacks, not a quantity total.
    /// </summary>
    public long Id { get; set; }
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public double Precio { get; set; }
    public int Componentes { get; set; }
}

/// <summary>Componente de un pack en edición (columnas editables Cantidad y Precio).</summary>
public partial class CompPackRow : ObservableObject
{
    /// <summary>
    /// ComponenteId is the key AgregarComponente uses to merge repeated picks of the same product
    /// into one row.
    /// </summary>
    public long ComponenteId { get; set; }
    public string Codigo { get; set; } = "";
    public string Nombre { get; set; } = "";
    public double CostoUnit { get; set; }
    public double PrecioUnit { get; set; }
    [ObservableProperty] private double _cantidad = 1;
    [ObservableProperty] private double _precio;

    /// <summary>
    /// Cost side of the row, rounded to cents; for example, Cantidad 2 × CostoUnit 1500.4 gives
    /// 3000.8.
    /// </summary>
    public double Subtotal => Math.Round(Cantidad * CostoUnit, 2);
    /// <summary>
    /// Price side of the row, using the editable Precio rather than PrecioUnit, which keeps the
    /// price the row was loaded with.
    /// </summary>
    public double SubtotalPrecio => Math.Round(Cantidad * Precio, 2);

    /// <summary>
    /// Set by PacksViewModel when the row enters its Componentes collection, so that rows built
    /// outside that collection never notify the pack totals.
    /// </summary>
    public Action? AlCambiar;
    /// <summary>
    /// AlCambiar runs first so the pack totals are refreshed before this row's own subtotal
    /// notifications.
    /// </summary>
    partial void OnCantidadChanged(double value)
    {
        AlCambiar?.Invoke();
        OnPropertyChanged(nameof(Subtotal));
        OnPropertyChanged(nameof(SubtotalPrecio));
    }
    partial void OnPrecioChanged(double value)
    {
        AlCambiar?.Invoke();
        OnPropertyChanged(nameof(SubtotalPrecio));
    }
    /// <summary>
    /// Exposes the protected base notifier so other code can raise notifications for this row.
    /// </summary>
    public new void OnPropertyChanged(string nombre) => base.OnPropertyChanged(nombre);
}

// Resultado de búsqueda para armar el pack: ResultadoBusqueda de VentasViewModel.Filas.cs.

/// <summary>
/// Packs / combos (BR-20 / RN-12). Equivalente a frmpacks.fm: al crear un producto con es_pack=1
/// (sin manejo de inventario) se arma la lista de componentes con cantidad y precio editables.
/// Costo del pack = Σ cantidad × costo promedio de cada componente.
/// </summary>
public partial class PacksViewModel : ViewModelBase
{
    public ObservableCollection<PackRow> Packs { get; } = new();
    public ObservableCollection<CompPackRow> Componentes { get; } = new();
    public ObservableCollection<ResultadoBusqueda> Resultados { get; } = new();

    [ObservableProperty] private PackRow? _packSel;
    [ObservableProperty] private long _editId;
    [ObservableProperty] private string _editCodigo = "";
    [ObservableProperty] private string _editNombre = "";
    [ObservableProperty] private string _editPrecio = "";
    [ObservableProperty] private bool _editActivo = true;
    [ObservableProperty] private string _buscar = "";
    [ObservableProperty] private ResultadoBusqueda? _resultadoSel;
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private bool _modalAbierto;

    /// <summary>
    /// EditId 0 marks an unsaved pack, both here and in Guardar and Desactivar.
    /// </summary>
    public string TituloEditor => EditId != 0 ? $"Editar pack \"{EditNombre}\"" : "Nuevo pack";

    /// <summary>
    /// The summed subtotals are rounded to whole pesos and formatted with es-CL grouping, so
    /// 12345.6 shows as "$12.346".
    /// </summary>
    public string CostoComponentesTexto =>
        "$" + Math.Round(Componentes.Sum(c => c.Subtotal)).ToString("N0", Clp);

    public string PrecioPackTexto =>
        "$" + Math.Round(Componentes.Sum(c => c.SubtotalPrecio)).ToString("N0", Clp);

    /// <summary>
    /// The margin compares the typed sale price (EditPrecio), not the sum of component prices,
    /// against the component cost; unparseable text counts as 0.
    /// </summary>
    public string MargenTexto
    {
        get
        {
            double costo = Componentes.Sum(c => c.Subtotal);
            double precio = ParseNum(EditPrecio) ?? 0;
            return "$" + Math.Round(precio - costo).ToString("N0", Clp);
        }
    }

    public PacksViewModel()
    {
        // Si los componentes cambian (agregar, quitar o editar cantidad/precio), recalcular
        // totales del pack.
        Componentes.CollectionChanged += (_, e) =>
        {
            // Rows added after construction get the callback here, so quantity and price edits
            // reach NotificarTotales; removals and Clear still refresh the totals through the call
            // below.
            if (e.NewItems != null)
                foreach (var item in e.NewItems)
                    ((CompPackRow)item).AlCambiar = NotificarTotales;
            NotificarTotales();
        };
        // Reads the database during construction, so the pack list is filled as soon as the view
        // model exists.
        CargarPacks();
    }

    private void NotificarTotales()
    {
        OnPropertyChanged(nameof(CostoComponentesTexto));
        OnPropertyChanged(nameof(PrecioPackTexto));
        OnPropertyChanged(nameof(MargenTexto));
    }

    /// <summary>
    /// Lists only active packs ordered by name, so a pack deactivated by Desactivar drops out on
    /// the next reload.
    /// </summary>
    private void CargarPacks()
    {
        using var cn = Db.Open();
        Packs.Clear();
        foreach (var r in Db.Query(cn, @"
            SELECT p.id, p.codigo, p.nombre, p.precio_venta,
                   (SELECT COUNT(*) FROM productos_pack_detalle d WHERE d.pack_id = p.id) AS n
              FROM productos p WHERE p.es_pack = 1 AND p.activo = 1 ORDER BY p.nombre"))
            Packs.Add(new PackRow
            {
                Id = (long)r["id"], Codigo = (string)r["codigo"], Nombre = (string)r["nombre"],
                Precio = Convert.ToDouble(r["precio_venta"]),
                Componentes = Convert.ToInt32(r["n"])
            });
    }

    public void AgregarComponente(ResultadoBusqueda r)
    {
        // A product already in the pack gets its quantity raised by one instead of a second row.
        var c = Componentes.FirstOrDefault(x => x.ComponenteId == r.Id);
        if (c != null) c.Cantidad += 1;
        else Componentes.Add(new CompPackRow
        {
            ComponenteId = r.Id, Codigo = r.Codigo, Nombre = r.Nombre,
            CostoUnit = r.Precio, PrecioUnit = r.Stock, Precio = r.Stock
        });
        // Clearing Buscar also empties Resultados through OnBuscarChanged.
        Buscar = "";
        Estado = "";
    }

    [RelayCommand]
    private void QuitarComponente(CompPackRow? c)
    {
        if (c != null)
        {
            Componentes.Remove(c);
            NotificarTotales();
        }
    }

    [RelayCommand]
    private void Nuevo()
    {
        LimpiarEditor();
        ModalAbierto = true;
    }

    private void LimpiarEditor()
    {
        PackSel = null;
        EditId = 0;
        EditCodigo = "";
        EditNombre = "";
        EditPrecio = "";
        EditActivo = true;
        Componentes.Clear();
        Buscar = "";
        Estado = "";
        OnPropertyChanged(nameof(TituloEditor));
    }

    /// <summary>Abre la ventana de edición para un pack de la tabla.</summary>
    public void Editar(PackRow fila)
    {
        // Si la fila ya estaba seleccionada, dispara la carga manualmente.
        if (PackSel != fila) PackSel = fila;
        else OnPackSelChanged(fila);
        // Resetting Buscar empties any search results left over from a previous edit.
        Buscar = "";
        ModalAbierto = true;
    }

    [RelayCommand]
    private void CerrarModal()
    {
        ModalAbierto = false;
        // Clearing the selection lets the same row trigger OnPackSelChanged again the next time it
        // is chosen.
        PackSel = null;
        Buscar = "";
        Estado = "";
    }

    [RelayCommand]
    private void Guardar()
    {
        // The flag is set before validating so every early return below shows its message as an
        // error; only the success path clears it.
        EstadoEsError = true;
        string codigo = EditCodigo.Trim();
        string nombre = EditNombre.Trim();
        if (codigo.Length == 0) { Estado = "El código del pack es obligatorio."; return; }
        if (nombre.Length == 0) { Estado = "El nombre del pack es obligatorio."; return; }
        double? precio = ParseNum(EditPrecio);
        // The price text goes through ParseNum, so "12.990,5" and "12990.5" are both read as
        // 12990.5; zero or negative values are refused.
        if (precio == null || precio <= 0) { Estado = "Precio de venta no válido."; return; }
        if (Componentes.Count == 0) { Estado = "Agrega al menos un componente."; return; }
        if (Componentes.Any(c => c.Cantidad <= 0)) { Estado = "Hay componentes con cantidad cero."; return; }

        using var cn = Db.Open();
        // Excludes the pack's own row, so re-saving a pack with an unchanged code does not count
        // as a duplicate.
        long dup = Db.Scalar<long>(cn, "SELECT COUNT(*) FROM productos WHERE codigo = $c AND id <> $id",
            ("$c", codigo), ("$id", EditId));
        if (dup > 0) { Estado = $"Ya existe otro producto con el código {codigo}."; return; }

        // The pack cost stored in costo_promedio is the sum of row subtotals rounded to four
        // decimals.
        double costo = Math.Round(Componentes.Sum(c => c.Subtotal), 4);

        using var tx = cn.BeginTransaction();
        // New packs are always written with manejainventario 0 and es_pack 1; updates leave both
        // columns untouched.
        if (EditId == 0)
        {
            Db.Execute(cn, @"
                INSERT INTO productos (codigo, nombre, precio_venta, es_pack, manejainventario,
                    costo_promedio, activo)
                VALUES ($c, $n, $p, 1, 0, $cp, $a)",
                ("$c", codigo), ("$n", nombre), ("$p", precio), ("$cp", costo),
                ("$a", EditActivo ? 1 : 0));
            // The new id is captured before the detail rows are written, because those rows need
            // it as pack_id.
            EditId = Db.LastInsertId(cn);
        }
        else
        {
            Db.Execute(cn, @"
                UPDATE productos SET codigo = $c, nombre = $n, precio_venta = $p,
                    costo_promedio = $cp, activo = $a, updated_at = datetime('now','localtime')
                WHERE id = $id",
                ("$c", codigo), ("$n", nombre), ("$p", precio), ("$cp", costo),
                ("$a", EditActivo ? 1 : 0), ("$id", EditId));
        }

        // Reemplazar composición.
        Db.Execute(cn, "DELETE FROM productos_pack_detalle WHERE pack_id = $id", ("$id", EditId));
        // The composition is deleted and rewritten in full rather than diffed, so removed
        // components disappear and duplicates cannot build up.
        foreach (var c in Componentes)
            Db.Execute(cn, "INSERT INTO productos_pack_detalle (pack_id, componente_id, cantidad) VALUES ($p, $c, $q)",
                ("$p", EditId), ("$c", c.ComponenteId), ("$q", c.Cantidad));
        // If any statement throws before this commit, disposing the transaction rolls it back.
        tx.Commit();

        // The count is taken before CargarPacks and the later state changes, for the success
        // message.
        int total = Componentes.Count;
        CargarPacks();
        OnPropertyChanged(nameof(TituloEditor));
        ModalAbierto = false;
        PackSel = null;
        EstadoEsError = false;
        Estado = $"Pack \"{nombre}\" guardado ({total} componentes).";
    }

    [RelayCommand]
    private void Desactivar()
    {
        // Only a pack that already exists can be deactivated; the es_pack = 1 filter keeps the
        // update from touching ordinary products.
        if (EditId == 0) return;
        using var cn = Db.Open();
        Db.Execute(cn, "UPDATE productos SET activo = 0 WHERE id = $id AND es_pack = 1",
            ("$id", EditId));
        LimpiarEditor();
        CargarPacks();
        ModalAbierto = false;
        EstadoEsError = false;
        Estado = "Pack desactivado (deja de aparecer en ventas).";
    }

    /// <summary>
    /// Runs when PackSel changes to a row, or when Editar calls it directly; a null selection from
    /// CerrarModal or LimpiarEditor loads nothing.
    /// </summary>
    partial void OnPackSelChanged(PackRow? value)
    {
        if (value == null) return;
        using var cn = Db.Open();
        EditId = value.Id;
        EditCodigo = value.Codigo;
        EditNombre = value.Nombre;
        // The stored price is shown rounded to a whole number; a price of zero or less leaves the
        // box empty, which Guardar then rejects.
        EditPrecio = value.Precio > 0 ? Math.Round(value.Precio).ToString("0") : "";
        EditActivo = true;

        // Clear and each Add raise CollectionChanged, which wires AlCambiar and refreshes the
        // totals; the row's price starts at the product's current sale price.
        Componentes.Clear();
        foreach (var d in Db.Query(cn, @"
            SELECT d.componente_id, d.cantidad, p.codigo, p.nombre, p.costo_promedio, p.precio_venta
              FROM productos_pack_detalle d JOIN productos p ON p.id = d.componente_id
             WHERE d.pack_id = $id", ("$id", value.Id)))
            Componentes.Add(new CompPackRow
            {
                ComponenteId = (long)d["componente_id"],
                Codigo = (string)d["codigo"],
                Nombre = (string)d["nombre"],
                CostoUnit = Convert.ToDouble(d["costo_promedio"]),
                PrecioUnit = Convert.ToDouble(d["precio_venta"]),
                Precio = Convert.ToDouble(d["precio_venta"]),
                Cantidad = Convert.ToDouble(d["cantidad"])
            });

        Estado = "";
        OnPropertyChanged(nameof(TituloEditor));
    }

    /// <summary>
    /// The margin depends on the typed price, so the totals refresh on every keystroke.
    /// </summary>
    partial void OnEditPrecioChanged(string value) => NotificarTotales();

    partial void OnBuscarChanged(string value)
    {
        // Búsqueda de componentes: nombre o código, solo productos normales (no packs — evita
        // anidamiento para que el stock de la venta sea calculable en un solo nivel).
        Resultados.Clear();
        string f = value.Trim();
        // Fewer than two characters after trimming leaves the result list empty without querying.
        if (f.Length < 2) return;
        using var cn = Db.Open();
        foreach (var r in Db.Query(cn, @"
            SELECT p.id, p.codigo, p.nombre, p.costo_promedio, p.precio_venta
              FROM productos p
             WHERE p.activo = 1 AND p.es_pack = 0
               AND (p.codigo LIKE '%' || $f || '%' OR p.nombre LIKE '%' || $f || '%')
             ORDER BY p.nombre LIMIT 20", ("$f", f)))
            Resultados.Add(new ResultadoBusqueda
            {
                Id = (long)r["id"], Codigo = (string)r["codigo"], Nombre = (string)r["nombre"],
                Precio = Convert.ToDouble(r["costo_promedio"]),
                Stock = Convert.ToDouble(r["precio_venta"])
            });
    }

    /// <summary>
    /// Returns null for empty or unparseable text. With both separators present the dot is taken as
    /// grouping ("1.234,5" becomes 1234.5); with only a comma it becomes the decimal point ("12,5"
    /// becomes 12.5).
    /// </summary>
    private static double? ParseNum(string s)
    {
        s = s.Trim();
        if (s.Length == 0) return null;
        if (s.Contains('.') && s.Contains(','))
            s = s.Replace(".", "").Replace(",", ".");
        else if (s.Contains(','))
            s = s.Replace(",", ".");
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)
            ? d : null;
    }

    /// <summary>
    /// es-CL formats N0 with a dot as the thousands separator, used by every displayed total.
    /// </summary>
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");
}
