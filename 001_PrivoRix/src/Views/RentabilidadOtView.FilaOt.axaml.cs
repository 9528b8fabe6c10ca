/*
 * Builds, in code rather than markup, the visual row used for each work order in the profitability
 * view: a bordered six-column grid whose text blocks and progress bar all bind by property name to
 * whatever object becomes the row's data context. Colours come from two sources: theme brushes
 * looked up by resource key, and a MargenColor value supplied by the row data. No state is kept
 * between calls, so each call returns a fresh, independent control tree.
 */
namespace PrivoRix.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

public partial class RentabilidadOtView : UserControl
{
  /// <summary>
  /// Static, so it depends on no instance state; the bindings only resolve once the returned Border
  /// gets a DataContext, typically inherited from an items host.
  /// </summary>
  private static Control CrearFilaOt()
  {
    // Only the bottom edge has thickness, so stacked rows share a single one-pixel separator
    // instead of doubled lines.
    var fila = new Border
    {
      BorderThickness = new Thickness(0, 0, 0, 1),
      Padding = new Thickness(10, 6, 10, 6)
    };
    // Binding to the resource observable rather than reading the brush once keeps the separator in
    // step if the "BotonBorde" resource changes, for example on a theme switch.
    fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("BotonBorde"));

    // The first column takes all remaining width, so the description absorbs resizing while the
    // numeric columns stay aligned across rows.
    var grid = new Grid
    {
      ColumnDefinitions = new ColumnDefinitions("*,90,120,120,130,160")
    };
    fila.Child = grid;

    var descripcionPanel = new StackPanel
    {
      Margin = new Thickness(4, 0, 4, 0),
      VerticalAlignment = VerticalAlignment.Center
    };
    Grid.SetColumn(descripcionPanel, 0);

    var descripcion = new TextBlock
    {
      FontWeight = FontWeight.SemiBold,
      TextWrapping = TextWrapping.Wrap
    };
    descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
    descripcionPanel.Children.Add(descripcion);

    var advertencia = new TextBlock
    {
      FontSize = 11
    };
    advertencia.Bind(TextBlock.TextProperty, new Binding("Advertencia"));
    // The warning line collapses entirely when TieneAdvertencia is false, so rows without a
    // warning show only the description.
    advertencia.Bind(Visual.IsVisibleProperty, new Binding("TieneAdvertencia"));
    advertencia.Bind(TextBlock.ForegroundProperty, advertencia.GetResourceObservable("TextoAdvertencia"));
    descripcionPanel.Children.Add(advertencia);

    grid.Children.Add(descripcionPanel);

    var cantidad = new TextBlock
    {
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(4, 0, 4, 0)
    };
    Grid.SetColumn(cantidad, 1);
    cantidad.Bind(TextBlock.TextProperty, new Binding("Cantidad"));
    grid.Children.Add(cantidad);

    var importe = new TextBlock
    {
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(4, 0, 4, 0)
    };
    Grid.SetColumn(importe, 2);
    importe.Bind(TextBlock.TextProperty, new Binding("Importe"));
    grid.Children.Add(importe);

    var coste = new TextBlock
    {
      FontSize = 12,
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(4, 0, 4, 0)
    };
    Grid.SetColumn(coste, 3);
    coste.Bind(TextBlock.TextProperty, new Binding("Coste"));
    // The "label" class lets shared styles restyle the cost column apart from its siblings.
    coste.Classes.Add("label");
    grid.Children.Add(coste);

    var margen = new TextBlock
    {
      FontWeight = FontWeight.SemiBold,
      HorizontalAlignment = HorizontalAlignment.Right,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(4, 0, 4, 0)
    };
    Grid.SetColumn(margen, 4);
    margen.Bind(TextBlock.TextProperty, new Binding("Margen"));
    margen.Bind(TextBlock.ForegroundProperty, new Binding("MargenColor"));
    grid.Children.Add(margen);

    var margenPanel = new StackPanel
    {
      Orientation = Orientation.Horizontal,
      Spacing = 8,
      Margin = new Thickness(10, 0, 4, 0),
      VerticalAlignment = VerticalAlignment.Center
    };
    Grid.SetColumn(margenPanel, 5);

    // Fixed 90 by 6 track; the bar inside is measured in pixels against this width.
    var barraFondo = new Border
    {
      Width = 90,
      Height = 6,
      CornerRadius = new CornerRadius(3),
      VerticalAlignment = VerticalAlignment.Center
    };
    barraFondo.Bind(Border.BackgroundProperty, barraFondo.GetResourceObservable("BotonBorde"));

    var barra = new Border
    {
      HorizontalAlignment = HorizontalAlignment.Left,
      CornerRadius = new CornerRadius(3)
    };
    // AnchoBarra is an absolute width, so a value of 45 fills half the track; left alignment makes
    // the fill grow from the left edge.
    barra.Bind(Layoutable.WidthProperty, new Binding("AnchoBarra"));
    barra.Bind(Border.BackgroundProperty, barra.GetResourceObservable("TextoExito"));
    barraFondo.Child = barra;
    margenPanel.Children.Add(barraFondo);

    var margenPorcentaje = new TextBlock
    {
      FontSize = 12,
      FontWeight = FontWeight.SemiBold
    };
    margenPorcentaje.Bind(TextBlock.TextProperty, new Binding("MargenPorcentaje"));
    // Shares MargenColor with the margin amount so both readings change colour together.
    margenPorcentaje.Bind(TextBlock.ForegroundProperty, new Binding("MargenColor"));
    margenPanel.Children.Add(margenPorcentaje);

    grid.Children.Add(margenPanel);

    return fila;
  }
}
