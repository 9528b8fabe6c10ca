/*
 * Builds, in code, the visual card for one draggable tool in the process panel: a bordered
 * two-column grid with an icon on the left and texts on the right. Every part is bound to
 * properties of the card's data context (Figura, Sigla, Color, Nombre, Detalle and visibility
 * flags), so one card definition serves any tool item. The icon shows either a figure with its
 * initials or a coloured circle, depending on the TieneFigura and EsCirculo flags. Whether the
 * texts appear depends on MostrarNombres on the data context of the nearest enclosing UserControl.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.Common;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class ProcesoView : UserControl
    {
        // Tarjeta de una herramienta arrastrable del panel de procesos.
        private static Control CrearTarjetaHerramienta()
        {
            var tarjeta = new Border();
            // These style classes let selectors that match dd-fuente or herramienta apply to every
            // card built here.
            tarjeta.Classes.Add("dd-fuente");
            tarjeta.Classes.Add("herramienta");
            // An empty Binding binds Tag to the whole data context, so code reading Tag gets the
            // tool item itself rather than one of its properties.
            tarjeta.Bind(Control.TagProperty, new Binding());
            tarjeta.Cursor = new Cursor(StandardCursorType.Hand);
            tarjeta.CornerRadius = new CornerRadius(8, 8, 8, 8);
            tarjeta.Padding = new Thickness(4, 5, 4, 5);
            tarjeta.Margin = new Thickness(0, 0, 0, 4);
            // A Transparent brush, unlike a null background, makes the whole card hit-testable for
            // pointer input, not only its painted children.
            tarjeta.Background = Brushes.Transparent;
            tarjeta.Bind(ToolTip.TipProperty, new Binding("Descripcion"));

            var rejilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*")
            };
            tarjeta.Child = rejilla;

            // Icono: figura con sigla o círculo de color.
            var icono = new Panel
            {
                Width = 40,
                Height = 26,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // No column is set, so the icon sits in column 0, whose Auto width follows the fixed
            // 40-pixel panel.
            rejilla.Children.Add(icono);

            // The figure and its initials share one Panel and both follow TieneFigura, while the
            // circle follows EsCirculo; if both flags are true they overlap, and if neither is
            // true the icon area stays empty.
            var figura = new FiguraIso();
            icono.Children.Add(figura);
            figura.Bind(FiguraIso.FiguraProperty, new Binding("Figura"));
            figura.Bind(Visual.IsVisibleProperty, new Binding("TieneFigura"));
            figura.Bind(FiguraIso.RellenoProperty, new Binding("Relleno"));
            figura.Bind(FiguraIso.TrazoProperty, new Binding("Color"));
            figura.Grosor = 1.6;

            var siglaFigura = new TextBlock();
            icono.Children.Add(siglaFigura);
            siglaFigura.Bind(TextBlock.TextProperty, new Binding("Sigla"));
            siglaFigura.Bind(Visual.IsVisibleProperty, new Binding("TieneFigura"));
            siglaFigura.Bind(TextBlock.ForegroundProperty, new Binding("Color"));
            siglaFigura.FontWeight = FontWeight.Bold;
            siglaFigura.FontSize = 11;
            siglaFigura.HorizontalAlignment = HorizontalAlignment.Center;
            siglaFigura.VerticalAlignment = VerticalAlignment.Center;

            var circulo = new Border();
            icono.Children.Add(circulo);
            circulo.Bind(Visual.IsVisibleProperty, new Binding("EsCirculo"));
            circulo.Width = 24;
            circulo.Height = 24;
            // A radius of 12 is half the 24-pixel width and height, which turns the border into a
            // circle.
            circulo.CornerRadius = new CornerRadius(12, 12, 12, 12);
            circulo.Bind(Border.BackgroundProperty, new Binding("Color"));

            var siglaCirculo = new TextBlock();
            circulo.Child = siglaCirculo;
            siglaCirculo.Bind(TextBlock.TextProperty, new Binding("Sigla"));
            // The text is fixed white because the circle's background already uses the bound
            // Color.
            siglaCirculo.Foreground = Brushes.White;
            siglaCirculo.FontWeight = FontWeight.Bold;
            siglaCirculo.FontSize = 11;
            siglaCirculo.HorizontalAlignment = HorizontalAlignment.Center;
            siglaCirculo.VerticalAlignment = VerticalAlignment.Center;

            // Textos: nombre y detalle opcional.
            var textos = new StackPanel();
            rejilla.Children.Add(textos);
            Grid.SetColumn(textos, 1);
            textos.Margin = new Thickness(8, 0, 0, 0);
            textos.VerticalAlignment = VerticalAlignment.Center;
            // The relative source walks up to the first UserControl ancestor and reads
            // MostrarNombres from its DataContext, so one view-level value shows or hides the
            // texts on all cards at once.
            textos.Bind(Visual.IsVisibleProperty, new Binding("DataContext.MostrarNombres")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });

            var nombre = new TextBlock();
            textos.Children.Add(nombre);
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            nombre.FontSize = 12;
            nombre.FontWeight = FontWeight.SemiBold;
            // Ellipsis trimming keeps long names inside the star-sized column instead of widening
            // the card.
            nombre.TextTrimming = TextTrimming.CharacterEllipsis;

            var detalle = new TextBlock();
            textos.Children.Add(detalle);
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            detalle.FontSize = 10;
            detalle.Classes.Add("hint");
            detalle.Bind(Visual.IsVisibleProperty, new Binding("TieneDetalle"));
            detalle.TextTrimming = TextTrimming.CharacterEllipsis;

            return tarjeta;
        }
    }
}
