using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.ViewModels;
using System;
using System.IO;

namespace PrivoRix.Views;

public partial class ProductosView : UserControl
{
    public ProductosView()
    {
        InitializeComponent();
        this.Loaded += ProductosView_Loaded;
        this.Unloaded += ProductosView_Unloaded;
    }

    private async void ProductosView_Loaded(object? sender, RoutedEventArgs e)
    {
        // Diferir la inicialización hasta que el primer frame haya sido pintado.
        // Render a Job dispara después del dispatch del input queue — y el
        // siguiente frame ya está mostrado (skeletons). Si el VM ya está
        // inicializado, este handler no hace nada.
        await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Background priority runs this after input and rendering, so the first frame paints
            // before InicializarAsync starts. NecesitaInicializacion stops a later Loaded from
            // loading the data again.
            if (DataContext is ProductosViewModel vm && vm.NecesitaInicializacion)
                await vm.InicializarAsync();
        }, DispatcherPriority.Background);

        // Loaded fires on every attach, and Unloaded removes this handler, so only one stays
        // registered at a time. It is added only after initialization finishes.
        HookMouseUpTunnel();
    }

    private void ProductosView_Unloaded(object? sender, RoutedEventArgs e)
    {
        UnhookMouseUpTunnel();
    }

    // Al soltar el botón del ratón en cualquier parte, cerrar un ComboBox abierto.
    // Así el usuario no tiene que hacer click primero en el ComboBox.
    private void HookMouseUpTunnel()
    {
        // Tunnel routing reaches this view before the released element, so a child that handles
        // the release cannot stop the lists from closing.
        AddHandler(
            InputElement.PointerReleasedEvent,
            OnGlobalPointerReleased,
            Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    private void UnhookMouseUpTunnel()
    {
        // The event and handler must match the AddHandler call exactly, or each reattach adds
        // another handler.
        RemoveHandler(
            InputElement.PointerReleasedEvent,
            OnGlobalPointerReleased);
    }

    private void OnGlobalPointerReleased(object? sender, Avalonia.Input.PointerReleasedEventArgs e)
    {
        if (CategoriaCombo?.IsDropDownOpen == true)
            CategoriaCombo.IsDropDownOpen = false;
        if (EditCategoriaCombo?.IsDropDownOpen == true)
            EditCategoriaCombo.IsDropDownOpen = false;
    }

    // Delega el cálculo de margen al VM — los handlers se mantienen sólo
    // para que los bindings del XAML no rompan compilación.
    private void PrecioCostoBox_LostFocus(object? sender, RoutedEventArgs e) { }
    private void PrecioVentaBox_LostFocus(object? sender, RoutedEventArgs e) { }
    private void PrecioCostoBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e) { }
    private void PrecioVentaBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e) { }

    /// <summary>Selecciona todo el texto al entrar a un campo numérico (Precio Costo, Stock, etc.).</summary>
    private void NumBox_GotFocus(object? sender, RoutedEventArgs e)
        => AproCampoSel.SelectAllOnGotFocus(sender);

    /// <summary>Selecciona todo el texto al entrar a la NavigatingTextBox.</summary>
    private void NavigatingTextBox_GotFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox tb) tb.SelectAll();
    }

    /// <summary>Selecciona todo el texto al entrar a la NavigatingNumericUpDown.</summary>
    private void NavigatingNumericUpDown_GotFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is NavigatingNumericUpDown nud) nud.SelectAll();
    }

    private void VerImagen_Click(object? sender, RoutedEventArgs e)
    {
        // Nothing happens when no product is being edited, the image path is empty, or no file
        // exists at that path.
        if (DataContext is not ProductosViewModel vm || vm.ProductoEditando == null) return;
        var prod = vm.ProductoEditando;
        if (string.IsNullOrEmpty(prod.Imagen) || !File.Exists(prod.Imagen)) return;

        var win = new Window
        {
            Title = $"Imagen: {prod.Nombre}",
            Width = 400, Height = 350,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = true,
            Content = new Image { Source = new Avalonia.Media.Imaging.Bitmap(prod.Imagen), Stretch = Avalonia.Media.Stretch.Uniform, Margin = new Avalonia.Thickness(10) }
        };
        // The cast throws if the view's root is not a Window. ShowDialog is not awaited, so the
        // click handler returns while the dialog stays open.
        win.ShowDialog((Window)this.VisualRoot!);
    }

    private void AplicarTransporte_Click(object? sender, RoutedEventArgs e)
    {
        // The button's DataContext is its presentation row. Any other sender is ignored.
        if ((sender as Button)?.DataContext is not PresentacionViewModel pres) return;
        pres.RecalcularPrecioDesdeTransporte();
        // El recálculo corre dentro de PRBuilder tras este click — necesitamos
        // esperar al RRC del panel slide actual, no la lista de presentaciones
        // (que no refleja los decimales del slide activo).
        if (DataContext is ProductosViewModel pvm)
            _ = pvm.FlashearPanelProductoActivoAsync();
    }

    /// <summary>Celda con una casilla centrada, sin relleno ni margen.</summary>
    private Control CrearCeldaCheck(IBinding marcado)
    {
        var check = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MinHeight = 18,
            Padding = new Thickness(0),
            Margin = new Thickness(0)
        };
        check.Bind(ToggleButton.IsCheckedProperty, marcado);
        return check;
    }

    /// <summary>Celda con un icono de OK y otro de quitar, cada uno visible según su binding.</summary>
    private Control CrearCeldaIconoEstado(IBinding visibleOk, IBinding visibleQuitar)
    {
        // A Panel stacks its children in the same spot, so if both visibility bindings are true,
        // the two icons draw on top of each other.
        var panel = new Panel { HorizontalAlignment = HorizontalAlignment.Center };

        // If the IconOk key is not found, Data is null and no icon is drawn.
        var iconoOk = new PathIcon
        {
            Data = this.FindResource("IconOk") as Geometry,
            Width = 13,
            Height = 13
        };
        // Binding to the resource observable, rather than reading it once, lets the colour follow
        // theme or resource changes.
        iconoOk.Bind(TemplatedControl.ForegroundProperty, iconoOk.GetResourceObservable("TextoExito"));
        iconoOk.Bind(Visual.IsVisibleProperty, visibleOk);
        panel.Children.Add(iconoOk);

        var iconoQuitar = new PathIcon
        {
            Data = this.FindResource("IconQuitar") as Geometry,
            Width = 11,
            Height = 11
        };
        iconoQuitar.Bind(TemplatedControl.ForegroundProperty, iconoQuitar.GetResourceObservable("TextoPeligro"));
        iconoQuitar.Bind(Visual.IsVisibleProperty, visibleQuitar);
        panel.Children.Add(iconoQuitar);

        return panel;
    }

    /// <summary>Celda con una píldora coloreada (verde, ámbar o gris), con tooltip y texto.</summary>
    private Control CrearCeldaPildora(IBinding esVerde, IBinding esAmbar, IBinding esGris,
        IBinding visible, IBinding tooltip, IBinding texto)
    {
        var pildora = new Border();
        pildora.Classes.Add("pill");
        // Each class is toggled on its own, and nothing here prevents two colours being set at
        // once.
        pildora.BindClass("verde", esVerde, null);
        pildora.BindClass("ambar", esAmbar, null);
        pildora.BindClass("gris", esGris, null);
        pildora.Bind(Visual.IsVisibleProperty, visible);
        pildora.HorizontalAlignment = HorizontalAlignment.Center;
        pildora.Bind(ToolTip.TipProperty, tooltip);

        var textBlock = new TextBlock();
        pildora.Child = textBlock;
        textBlock.Bind(TextBlock.TextProperty, texto);

        return pildora;
    }
}
