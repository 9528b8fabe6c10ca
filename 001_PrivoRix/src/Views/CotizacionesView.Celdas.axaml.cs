/*
 * Builds the code-behind of the quotations view. The constructor listens to the view model,
 * refreshing the marked chips when the type or medium changes and focusing the modal editor when
 * it opens. ClickChip produces click handlers for the chips of the Enviar bar. The Celda methods
 * build row cells in code, and each binds by property name to that row's data context. The brush
 * helpers return warning colours.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class CotizacionesView : UserControl
{
    public CotizacionesView()
    {
        InitializeComponent();

        // Refrescar los iconos pill (email/imprimir + SII/FACTURABLE) al
        // cambiar medio o tipo.
        if (DataContext is PrivoRix.ViewModels.CotizacionesViewModel vm)
        {
            // The handler is attached only if DataContext already holds a CotizacionesViewModel
            // when the constructor runs; a view model assigned later gets no subscription here.
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "TipoElegido" || e.PropertyName == "MedioElegido")
                    RefrescarMarcados();
                // El campo del modal pide foco al abrir.
                if (e.PropertyName == "ModalAbierto" && vm.ModalAbierto)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        ModalEdicion.Focus());
            };
        }
    }

    /* Alterna la selección de un chip del bar Enviar. Para el tipo: activa
       el valor o lo limpia si ya estaba activo. Para el medio: clic al mismo
       medio no hace nada. */
    private EventHandler<RoutedEventArgs> ClickChip(string valor, bool esTipo) => (_, _) =>
    {
        // Each call returns a new delegate that captures valor and esTipo, so one factory serves
        // every chip.
        if (DataContext is not CotizacionesViewModel vm) return;
        if (esTipo && vm.ModoSii) return;  // ModoSii bloquea el cambio de tipo
        if (esTipo)
        {
            // Worked case: with TipoElegido "A", clicking "A" sets "" and clicking "B" sets "B".
            vm.TipoElegido = vm.TipoElegido == valor ? "" : valor;
            return;
        }
        // The setter is skipped when the medium is unchanged, so a repeat click on the active
        // medium assigns nothing.
        if (vm.MedioElegido != valor) vm.MedioElegido = valor;
    };

    /// <summary>
    /// Each call creates a new brush. Colours are #AARRGGBB, so the leading 33 is an alpha of
    /// 51/255, about 20% opacity.
    /// </summary>
    private static IBrush BrushAvisoFondo() => new SolidColorBrush(Color.Parse("#33F59E0B"));

    private static IBrush BrushAvisoTexto() => new SolidColorBrush(Color.Parse("#FF92400E"));

    private static IBrush BrushAvisoBorde() => new SolidColorBrush(Color.Parse("#40F59E0B"));

    private static IBrush BrushAvisoTextoClaro() => new SolidColorBrush(Color.Parse("#FFFCD34D"));

    // Celda con la casilla de selección de la fila.
    private static Control CeldaSeleccion()
    {
        var check = new CheckBox
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            MinHeight = 18,
            Padding = new Thickness(0),
            Margin = new Thickness(0)
        };
        // The path "Seleccionada" resolves against the row object that is the cell's DataContext.
        check.Bind(CheckBox.IsCheckedProperty, new Binding("Seleccionada"));
        return check;
    }

    // Celda de estado: pill coloreada según el estado o texto plano.
    private static Control CeldaEstado()
    {
        // A Panel lays its children over the same area, so MostrarPill and SinPill decide which of
        // the two text versions is visible.
        var panel = new Panel
        {
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        var pill = new Border();
        pill.Classes.Add("pill");
        pill.Bind(Visual.IsVisibleProperty, new Binding("MostrarPill"));
        // The background and foreground both come from Estado through converters, so the pill's
        // colours follow the state value.
        pill.Bind(Border.BackgroundProperty, new Binding("Estado") { Converter = Converters.EstadoBg });

        var textoPill = new TextBlock { FontWeight = FontWeight.Bold };
        textoPill.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
        textoPill.Bind(TextBlock.ForegroundProperty, new Binding("Estado") { Converter = Converters.EstadoFg });
        pill.Child = textoPill;
        panel.Children.Add(pill);

        var textoPlano = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        textoPlano.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
        textoPlano.Bind(Visual.IsVisibleProperty, new Binding("SinPill"));
        panel.Children.Add(textoPlano);

        return panel;
    }

    // Celda de acciones: Ver / Editar y Anular.
    private static Control CeldaAcciones()
    {
        var acciones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(6, 0, 6, 0)
        };

        var editar = new Button { Padding = new Thickness(6, 3, 6, 3) };
        editar.Classes.Add("icono");
        editar.Classes.Add("plano");
        editar.Classes.Add("accion-editar");
        // An empty Binding binds Tag to the whole row object, which makes the row reachable from
        // the button.
        editar.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(editar, "Ver / Editar");
        // If there is no current application, or the resource is missing or is not a Geometry,
        // Data is null and the icon draws nothing.
        editar.Content = new PathIcon
        {
            Data = Application.Current?.FindResource("IconEditar") as Geometry,
            Width = 14,
            Height = 14
        };
        acciones.Children.Add(editar);

        var anular = new Button { Padding = new Thickness(6, 3, 6, 3) };
        anular.Classes.Add("icono");
        anular.Classes.Add("plano");
        anular.Classes.Add("accion-anular");
        anular.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(anular, "Anular");
        // The delete button is shown only when the row's PuedeAnular is true.
        anular.Bind(Visual.IsVisibleProperty, new Binding("PuedeAnular"));
        var iconoAnular = new PathIcon
        {
            Data = Application.Current?.FindResource("IconBasurero") as Geometry,
            Width = 14,
            Height = 14
        };
        // A resource observable, unlike a one-time lookup, updates the foreground whenever the
        // TextoPeligro resource changes, for example on a theme switch.
        iconoAnular.Bind(PathIcon.ForegroundProperty, iconoAnular.GetResourceObservable("TextoPeligro"));
        anular.Content = iconoAnular;
        acciones.Children.Add(anular);

        return acciones;
    }
}
