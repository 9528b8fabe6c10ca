/*
 * Sizes and wires up the sales screen around the view model's cart. The view listens to cart
 * changes and to each line's quantity, price and discount changes. Those events are coalesced into
 * one posted column-width recalculation, which sizes each numeric column from its widest bold text
 * and then decides whether the "codigo" column still fits. The constructor adapts the sheet to the
 * scroller's size, closes suggestions on clicks outside the search area, and maps keys in the
 * search and RUT boxes to view-model calls. OnDataContextChanged moves the cart subscription to
 * the new view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.ComponentModel;
namespace PrivoRix.Views;
public partial class VentasSuperView : UserControl
{
    public const double TamanoNumero = 18d;
    private const double Holgura = 34d;
    private VentasViewModel? _vm;
    /// <summary>
    /// True while a recalculation is queued, so repeated requests before it runs post only one.
    /// </summary>
    private bool _ajustePendiente;

    private void AlCambiarCarro(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_vm != null)
        {
            foreach (var l in _vm.Carro)
            {
                // Every collection change re-walks the whole cart, so removing before adding keeps
                // each line subscribed once.
                l.PropertyChanged -= AlCambiarLinea;
                l.PropertyChanged += AlCambiarLinea;
            }
        }
        PedirAjusteColumnas();
    }

    private void AlCambiarLinea(object? sender, PropertyChangedEventArgs e)
    {
        // Only these three properties request a recalculation; any other property change is
        // ignored.
        if (e.PropertyName is "Cantidad" or "PrecioUnitario" or "DescuentoPct") PedirAjusteColumnas();
    }

    private void PedirAjusteColumnas()
    {
        if (_ajustePendiente) return;
        _ajustePendiente = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before the pass runs, so a request raised during AjustarColumnas
            // queues another pass.
            _ajustePendiente = false;
            AjustarColumnas();
        });
    }

    public void AjustarColumnas()
    {
        if (_vm == null) return;
        double interior = CarroGridSuper.Bounds.Width;
        // A zero width, before the grid is laid out, counts as non-compact.
        bool compacto = interior > 0 && interior < 700;
        var tipo = new Typeface(FontFamily, FontStyle.Normal, FontWeight.Bold, FontStretch.Normal);
        var cl = System.Globalization.CultureInfo.GetCultureInfo("es-CL");
        // Returns the widest non-empty text measured at 15pt bold plus 28, never below piso. With
        // a widest stock text of 60, it gives Max(82, 88) = 88. An empty cart gives piso.
        double Mid(Func<ItemCarro, string?> txt, int piso)
        {
            double mejor = 0;
            foreach (var it in _vm.Carro)
            {
                var t = txt(it);
                if (string.IsNullOrEmpty(t)) continue;
                var f = new FormattedText(t, cl, FlowDirection.LeftToRight, tipo, 15, null);
                if (f.Width > mejor) mejor = f.Width;
            }
            return Math.Max(piso, mejor + 28);
        }
        foreach (var c in CarroGridSuper.Columns)
        {
            var tag = c.Tag as string;
            double ideal;
            // The actions column gets a fixed width, 80 compact or 102 otherwise, and loses its
            // header text when compact.
            if (tag == "acciones") { c.Header = compacto ? "" : "Acciones"; int a = compacto ? 80 : 102; c.MinWidth = a; c.Width = new DataGridLength(a); continue; }
            ideal = tag switch
            {
                "stock"    => Mid(i => i.StockTexto, 82),
                "cantidad" => Mid(i => i.CantidadTexto, compacto ? 66 : 80),
                "precio"   => Mid(i => i.PrecioTexto, compacto ? 92 : 106),
                "subtotal" => Mid(i => i.SubtotalRapido, compacto ? 104 : 128),
                _          => -1
            };
            if (ideal > 0)
            {
                c.MinWidth = Math.Ceiling(ideal);
                // Width is only replaced when it differs from the new value by more than half a
                // pixel.
                if (Math.Abs(c.Width.Value - Math.Ceiling(ideal)) > .5) c.Width = new DataGridLength(Math.Ceiling(ideal));
            }
        }
        double disponible = interior - 4;
        if (disponible <= 0) return;
        var lider = CarroGridSuper.Columns.FirstOrDefault(c => c.Tag as string == "codigo");
        if (lider == null) return;
        double resto = CarroGridSuper.Columns.Where(c => c.Tag as string is "acciones" or "stock" or "cantidad" or "precio" or "subtotal").Sum(c => c.Width.Value);
        // "codigo" stays visible only if at least 110 remain after the other tagged columns and 64
        // more. For example, with disponible 600 and resto 420, 116 remains, so it shows, and its
        // width is Clamp(50, 64, 96) = 64.
        lider.IsVisible = (disponible - resto - 64) >= 110;
        double ancho = Math.Clamp(disponible - resto - 130, 64, 96);
        if (Math.Abs(lider.Width.Value - ancho) > .5) lider.Width = new DataGridLength(ancho);
    }
    public double AnchoColumna(string encabezado) =>
        CarroGridSuper.Columns.FirstOrDefault(c => c.Tag as string == encabezado)?.ActualWidth ?? 0;
    public void MostrarSugerencia(ResultadoBusqueda r)
    {
        ListaSugerenciasSuper.ScrollIntoView(r);
    }

    public VentasSuperView()
    {
        InitializeComponent();
        DesplazadorSuper.PropertyChanged += (_, e) =>
        {
            if (e.Property == BoundsProperty && DesplazadorSuper.Bounds.Height > 0)
            {
                // The sheet follows the scroller's height minus 24, never below 540. The third
                // column is 306 wide under 1050 and 324 otherwise.
                HojaSuper.Height = Math.Max(540, DesplazadorSuper.Bounds.Height - 24);
                int panelIdeal = DesplazadorSuper.Bounds.Width < 1050 ? 306 : 324;
                if (Math.Abs(HojaSuper.ColumnDefinitions[2].Width.Value - panelIdeal) > .5) HojaSuper.ColumnDefinitions[2].Width = new GridLength(panelIdeal);
            }
        };
        // A grid resize goes through the same coalesced request as cart changes.
        CarroGridSuper.PropertyChanged += (_, e) => { if (e.Property == BoundsProperty) PedirAjusteColumnas(); };
        BuscadorSuper.LayoutUpdated += (_, __) =>
            CajaSugerenciasSuper.Width = Math.Max(420, BuscadorSuper.Bounds.Width);
        AddHandler(InputElement.PointerPressedEvent, (_, e) =>
        {
            // Tunnel routing lets this run before the pressed child handles the press. Presses
            // inside the search box or suggestion box leave the suggestions open.
            if (DataContext is not VentasViewModel vm || !vm.MostrarResultados) return;
            if (e.Source is Visual v &&
                (v == BuscadorSuper || BuscadorSuper.IsVisualAncestorOf(v)
                 || v == CajaSugerenciasSuper || CajaSugerenciasSuper.IsVisualAncestorOf(v))) return;
            vm.CerrarSugerencias();
        }, RoutingStrategies.Tunnel);
        // Enter en el buscador agrega lo escrito (o la sugerencia elegida); las flechas recorren
        // las sugerencias.
        BuscadorSuper.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (DataContext is not VentasViewModel vm) return;
            switch (e.Key)
            {
                // Arrows are consumed only while suggestions are shown; otherwise they reach the
                // box normally.
                case Key.Up when vm.MostrarResultados: vm.MoverSugerencia(-1); e.Handled = true; break;
                case Key.Down when vm.MostrarResultados: vm.MoverSugerencia(1); e.Handled = true; break;
                case Key.Enter: vm.AgregarPorTexto(); e.Handled = true; break;
            }
        }, RoutingStrategies.Tunnel);
        // Enter en el RUT busca el cliente (y ofrece crearlo); al salir del campo solo se busca.
        RutBoxSuper.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || DataContext is not VentasViewModel vm) return;
            // quick is true on Enter and false when focus leaves.
            vm.BuscarPorRut(quick: true);
            e.Handled = true;
        };
        RutBoxSuper.LostFocus += (_, __) =>
            (DataContext as VentasViewModel)?.BuscarPorRut(quick: false);
    }

    /// <summary>F4 y el cambio a esta vista llevan el foco al buscador.</summary>
    public void EnfocarBuscador() =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() => { BuscadorSuper.Focus(); BuscadorSuper.SelectAll(); });

    /// <summary>El carro de la venta avisa aquí para reajustar el ancho de las columnas.</summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detaches from the previous view model's cart before switching, so the old cart stops
        // triggering recalculations.
        if (_vm != null) _vm.Carro.CollectionChanged -= AlCambiarCarro;
        _vm = DataContext as VentasViewModel;
        if (_vm == null) return;
        _vm.Carro.CollectionChanged += AlCambiarCarro;
        // A synthetic Reset hooks lines already in the cart and schedules the first recalculation.
        AlCambiarCarro(null, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
    }

    /// <summary>Clic en una sugerencia: la agrega y devuelve el foco al buscador.</summary>
    private void AgregarSugerenciaSuper_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: ResultadoBusqueda r } && DataContext is VentasViewModel vm)
        {
            vm.AgregarResultado(r);
            // The search text is cleared before the suggestions close and focus returns to the
            // box.
            vm.Buscar = "";
            vm.CerrarSugerencias();
            e.Handled = true;
            EnfocarBuscador();
        }
    }
}
