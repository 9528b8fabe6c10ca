/*
 * Forwards taps and toggles from the floor-plan view to the TablesViewModel held in DataContext,
 * and builds the checklist group card in code. Each handler reads its table or row from the
 * sender's DataContext or Tag, and does nothing unless both the sender and the view model have the
 * expected types. The card is a tree of Avalonia controls whose properties bind by path name to
 * whatever object becomes its DataContext. Each item row inside it is built by
 * ConstruirItemChecklist through a data template for ChecklistItemRow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PlantaView : UserControl
{
    public PlantaView() => InitializeComponent();

    private void OnCircleTapped(object? sender, TappedEventArgs e)
    {
        if (sender is Border { DataContext: Models.Table tb } && DataContext is TablesViewModel vm)
            vm.SelectTabla(tb);
        // The tap is marked handled even when nothing was selected, so it stops here instead of
        // bubbling to ancestor handlers.
        e.Handled = true;
    }

    private void OnAlAbrirCheck(object? sender, RoutedEventArgs e)
    {
        // The table comes from the toggle's Tag, not its DataContext, and CanExecute is checked
        // first so a disabled command is never run.
        if (sender is ToggleButton { Tag: Models.Table tb } tgl
            && DataContext is TablesViewModel vm && vm.AbrirChecklistCommand.CanExecute(tb))
            vm.AbrirChecklistCommand.Execute(tb);
    }

    private void OnAlCheckBorrar(object? sender, RoutedEventArgs e)
    {
        // OnBorrar is optional on the row; when it is null the click does nothing.
        if (sender is Control { DataContext: ChecklistItemRow row } && row.OnBorrar is { } borrar)
            borrar();
    }

    // Tarjeta de un grupo de checklist: icono circular, titulo, detalle opcional,
    // estado a la derecha y, debajo, la lista de items del grupo.
    private static Control ConstruirGrupoChecklist()
    {
        var tarjeta = new Border
        {
            CornerRadius = new CornerRadius(Separacion, Separacion, Separacion, Separacion),
            Padding = new Thickness(Separacion, 8, Separacion, 8),
            Margin = new Thickness(0, 0, 0, 6),
        };
        // The ! indexer turns each property into a binding target; paths such as Fondo resolve
        // against the card's DataContext once one is set.
        tarjeta[!Border.BackgroundProperty] = new Binding("Fondo");
        tarjeta[!Visual.OpacityProperty] = new Binding("Opacidad");

        var contenido = new StackPanel { Spacing = 6 };
        tarjeta.Child = contenido;

        var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        contenido.Children.Add(cabecera);

        // A radius of 18, half the 36 width and height, makes the border a circle; the right
        // margin of 12 spaces it from the texts.
        var circulo = new Border
        {
            Width = 36,
            Height = 36,
            CornerRadius = new CornerRadius(18, 18, 18, 18),
            Margin = new Thickness(0, 0, 12, 0),
        };
        circulo[!Border.BackgroundProperty] = new Binding("ColorIcono");
        cabecera.Children.Add(circulo);

        var icono = new PathIcon
        {
            Width = 18,
            Height = 18,
            Foreground = new ImmutableSolidColorBrush(Colors.White),
        };
        icono[!PathIcon.DataProperty] = new Binding("Icono");
        circulo.Child = icono;

        var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        Grid.SetColumn(textos, 1);
        cabecera.Children.Add(textos);

        var titulo = new TextBlock { FontWeight = FontWeight.Bold };
        titulo[!TextBlock.TextProperty] = new Binding("Titulo");
        textos.Children.Add(titulo);

        var detalle = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        detalle.Classes.Add("label");
        detalle[!TextBlock.TextProperty] = new Binding("Detalle");
        // When TieneDetalle is false the detail line is hidden and takes no layout space.
        detalle[!Visual.IsVisibleProperty] = new Binding("TieneDetalle");
        textos.Children.Add(detalle);

        var estado = new TextBlock { FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(estado, 2);
        estado[!TextBlock.TextProperty] = new Binding("Estado");
        estado[!TextBlock.ForegroundProperty] = new Binding("ColorEstado");
        cabecera.Children.Add(estado);

        // The left margin of 48 is the circle's 36 plus its 12 margin, so items line up under the
        // title column.
        var items = new ItemsControl
        {
            Margin = new Thickness(48, 0, 0, 0),
            ItemTemplate = new FuncDataTemplate<ChecklistItemRow>((_, _) => ConstruirItemChecklist()),
        };
        items[!ItemsControl.ItemsSourceProperty] = new Binding("Items");
        // When TieneItems is false the list is hidden and adds no space below the header.
        items[!Visual.IsVisibleProperty] = new Binding("TieneItems");
        contenido.Children.Add(items);

        return tarjeta;
    }
}
