using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Ventas con zoom (la forma entera se agranda, con scroll 2D) y buscador de
/// clientes. El cuerpo de abajo se ajusta al alto visible para que nunca
/// desaparezca.
/// </summary>
public partial class VentasView : UserControl
{
    // El carrito es la columna derecha, de ancho fijo.
    private const double AnchoCarrito = 340;

    // El zoom no se persiste globalmente: cada usuario tiene el suyo,
    // guardado por id de sesión.
    private static string ZoomKey => "ventas_zoom_" + Session.UserId;
    // Modo de venta por usuario.
    private static string VistaKey => "ventas_vista_" + Session.UserId;
    private static string VistaVersionKey => "ventas_vista_version_" + Session.UserId;

    public static bool SupermercadoTrasActualizar = true;

    private const double ZoomMin = 0.8;
    private const double ZoomMax = 1.6;
    private const double ZoomPaso = 0.1;

    private double _zoom;
    private VentasViewModel _vm;

    /// <summary>
    /// Al salir del precio de una línea del carro se le da formato.
    /// </summary>
    private void PrecioLineaSale(object sender, FocusChangedEventArgs e)
    {
        if (sender is TextBox box && box.DataContext is ItemCarro item)
            item.FormatearPrecio();
    }

    /// <summary>
    /// La grilla usa el ancho de la vista más el carrito para elegir cuántas
    /// columnas de miniaturas caben, y el lado de la foto sale del ancho útil.
    /// </summary>
    private void AjustarGrilla()
    {
        if (_vm == null) return;
        double w = ScrollMiniaturas.Bounds.Width;
        // Before the first layout the width is zero, and no columns would fit.
        if (w <= 0) return;
        double ancho = w + AnchoCarrito;

        // Thresholds are compared against the view width plus the fixed cart width, so a 700 px
        // grid counts as 1040 and gets 4 columns.
        int cols = ancho > 1200 ? 6 : ancho > 900 ? 4 : ancho > 600 ? 3 : 2;
        _vm.ColumnasMiniaturas = cols;
        // Photo side is the usable width split per column, minus a 12 px and a 30 px margin,
        // floored at 60. Example: w = 700, cols = 4 gives floor(688 / 4 - 30) = 142.
        _vm.LadoFotoMiniatura = Math.Max(60, Math.Floor((w - 12) / cols - 30));
    }

    private void AplicarZoom(bool guardar = false)
    {
        ZoomCaja.LayoutTransform = new ScaleTransform(_zoom, _zoom);
        ZoomLabel.Text = Math.Round(_zoom * 100) + "%";
        if (guardar)
            Prefs.Set(ZoomKey, _zoom);
        AjustarAlto();
    }

    /// <summary>
    /// La hoja ocupa el alto visible (descontado el zoom) para que el cuerpo
    /// de abajo nunca quede fuera de la pantalla.
    /// </summary>
    private void AjustarAlto()
    {
        double alto = Desplazador.Bounds.Height;
        if (alto <= 0) return;
        // Bounds are in screen units while the sheet is scaled, so dividing by the zoom gives
        // layout units. At 500 high and zoom 1.25 the result 360 is raised to the 700 minimum.
        Hoja.Height = Math.Max(700, alto / _zoom - 40);
    }

    private void ZoomMas(object sender, RoutedEventArgs e)
    {
        // Rounding to one decimal keeps repeated steps from drifting (0.1 is not exact in binary),
        // and the clamp keeps the zoom within 0.8 to 1.6.
        _zoom = Math.Clamp(Math.Round((_zoom + ZoomPaso) * 10) / 10, ZoomMin, ZoomMax);
        AplicarZoom(true);
    }

    private void ZoomMenos(object sender, RoutedEventArgs e)
    {
        _zoom = Math.Clamp(Math.Round((_zoom - ZoomPaso) * 10) / 10, ZoomMin, ZoomMax);
        AplicarZoom(true);
    }

    private void ZoomRestablecer(object sender, RoutedEventArgs e)
    {
        _zoom = 1;
        AplicarZoom(true);
    }

    private void DesplazadorCambio(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.BoundsProperty)
            AjustarAlto();
    }

    /// <summary>
    /// Un toque fuera del buscador y de sus sugerencias las cierra.
    /// </summary>
    private void TocarFueraDelBuscador(object sender, PointerPressedEventArgs e)
    {
        // Nothing to do when the list is closed or in the supermarket view.
        if (DataContext is not VentasViewModel vm || !vm.MostrarResultados || vm.VistaSuper)
            return;

        if (e.Source is Visual origen)
        {
            // Taps on the search box, the suggestion box or anything inside either must not close
            // the list.
            if (origen == BuscadorBox || BuscadorBox.IsVisualAncestorOf(origen)
                || origen == CajaSugerencias || CajaSugerencias.IsVisualAncestorOf(origen))
                return;
        }
        vm.CerrarSugerencias();
    }

    private void AlAbrirSugerencias(object sender, EventArgs e)
    {
        // The popup is sized in unscaled units, so the search box width is multiplied by the zoom
        // to match its on-screen width, never below 320.
        CajaSugerencias.Width = Math.Max(320, BuscadorBox.Bounds.Width * _zoom);
    }

    private void RutBoxTecla(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not VentasViewModel vm)
            return;
        vm.BuscarPorRut(true);
        // Marking Enter handled keeps it from also triggering other key handlers.
        e.Handled = true;
    }

    private void RutBoxSale(object sender, FocusChangedEventArgs e)
    {
        (DataContext as VentasViewModel)?.BuscarPorRut(false);
    }

    private void ClienteTocado(object sender, TappedEventArgs e)
    {
        if (DataContext is VentasViewModel vm && ListaClientes.SelectedItem is ClienteItem cliente)
            vm.ElegirClienteCommand.Execute(cliente);
    }

    private void ScrollMiniaturasCambio(object sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == Visual.BoundsProperty)
            AjustarGrilla();
    }

    /// <summary>
    /// Al acercarse al final de la grilla se piden más miniaturas.
    /// </summary>
    private void OnScrollMiniaturas(object sender, ScrollChangedEventArgs e)
    {
        if (DataContext is not VentasViewModel vm || !vm.HayMasMiniaturas)
            return;
        var scroll = ScrollMiniaturas;
        // More thumbnails are requested once the visible bottom is within 300 units of the content
        // end, before the user reaches it.
        if (scroll.Offset.Y + scroll.Viewport.Height >= scroll.Extent.Height - 300)
            vm.CargarMasMiniaturas();
    }

    private void BuscadorRapidoTecla(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || DataContext is not VentasViewModel vm)
            return;
        vm.AgregarPorTexto();
        e.Handled = true;
        // Focus goes back to the quick search so the next product can be typed right away.
        EnfocarBuscadorRapido();
    }

    private void VolverAlBuscadorRapido(object sender, RoutedEventArgs e)
    {
        EnfocarBuscadorRapido();
    }

    private void LimpiarEstado(object sender, RoutedEventArgs e)
    {
        if (_vm != null)
            _vm.Estado = "";
    }
}
