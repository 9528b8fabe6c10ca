/*
 * Row models for inventory screens: one editable consolidated stock row and two read-only movement
 * rows. Numbers and dates are formatted through InvComun helpers, so XAML binds to ready-made
 * strings. Only ConsolidadoRow raises change notifications. Its derived texts refresh when Stock,
 * PrecioVenta or Editando change through their generated properties.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace PrivoRix.ViewModels
{
    // ─── Helpers compartidos ──────────────────────────────────────────────────
    public partial class ConsolidadoRow : ObservableObject
    {
        public long   ProductoId   { get; init; }
        public long   SucursalId   { get; init; }
        public double CostoPromedio{ get; init; }
        public double StockMinimo  { get; init; }
        // Estado de edición
        public bool NoEditando => !Editando;

        /// <summary>
        /// Changing Stock also notifies StockTexto, Subtotal, SubtotalTexto and Alerta, because all
        /// four are computed from it. CostoPromedio and StockMinimo are init-only, so they need no
        /// notification.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(StockTexto), nameof(Subtotal), nameof(SubtotalTexto), nameof(Alerta))]
        private double _stock;

        // Textos pre-formateados para el XAML compilado (evita converters de tipo específico)
        public string StockTexto     => InvComun.N2(Stock);
        public string CostoTexto     => InvComun.N2(CostoPromedio);
        /// <summary>
        /// Zero or negative stock gives a subtotal of 0. For example, stock -3 at cost 10 yields 0,
        /// not -30.
        /// </summary>
        public double Subtotal     => Stock > 0 ? CostoPromedio * Stock : 0;
        public string SubtotalTexto=> InvComun.N0(Subtotal);
        public string PrecioTexto  => InvComun.N2(PrecioVenta);
        /// <summary>
        /// Zero or negative stock is checked first. The minimum applies only when StockMinimo is
        /// positive: stock 4 with minimum 5 gives "BAJO MÍNIMO", while stock 4 with minimum 0 gives
        /// "OK".
        /// </summary>
        public string Alerta       => Stock <= 0 ? "SIN STOCK"
                                    : StockMinimo > 0 && Stock < StockMinimo ? "BAJO MÍNIMO"
                                    : "OK";
        /// <summary>
        /// Editando notifies NoEditando, so display and edit bindings switch together.
        /// </summary>
        [ObservableProperty, NotifyPropertyChangedFor(nameof(NoEditando))] private bool   _editando;
        [ObservableProperty]                                  private string _productoEdit = "";
        [ObservableProperty]                                  private string _stockEdit    = "";
        [ObservableProperty, NotifyPropertyChangedFor(nameof(PrecioTexto))]   private double _precioVenta;
        [ObservableProperty]                                  private string _precioEdit   = "";
        [ObservableProperty]                                  private string _producto = "";

        public string Sucursal    { get; init; } = "";
        public string Categoria   { get; init; } = "";
        public string Subcategoria{ get; init; } = "";
        public string Codigo      { get; init; } = "";
        public string Unidad      { get; init; } = "";
    }

    public class MovProductoRow
    {
        public string FechaTexto => InvComun.FechaHora(Fecha);
        public string Fecha     { get; init; } = "";
        public string Operacion { get; init; } = "";
        public string Entrada   { get; init; } = "";
        public string Salida    { get; init; } = "";
        /// <summary>
        /// The flag compares against the literal dash, so any other text, empty included, counts as
        /// an entry.
        /// </summary>
        public bool   HayEntrada => Entrada != "-";
        public bool   HaySalida  => Salida  != "-";
        public string Costo   { get; init; } = "";
        public string TipoDoc { get; init; } = "";
        public string NumDoc  { get; init; } = "";
        public string Usuario { get; init; } = "";
    }
    public class KardexDetalleRow
    {
        public DateTime FechaOrden  { get; init; }
        public double   EntradaNum  { get; init; }
        public double   SalidaNum   { get; init; }
        public string   FechaHora   { get; init; } = "";
        public string   Operacion   { get; init; } = "";
        public string   Sucursal    { get; init; } = "";
        public string   Codigo      { get; init; } = "";
        public string   Producto    { get; init; } = "";
        /// <summary>
        /// The numeric amount becomes text via NumOGuion, and HayEntrada and HaySalida then test
        /// that text against "-".
        /// </summary>
        public string Entrada => InvComun.NumOGuion(EntradaNum);
        public string Salida  => InvComun.NumOGuion(SalidaNum);
        public bool   HayEntrada => Entrada != "-";
        public bool   HaySalida  => Salida  != "-";
        public string TipoDoc       { get; init; } = "";
        public string NumDoc        { get; init; } = "";
        public string Usuario       { get; init; } = "";
    }
}
