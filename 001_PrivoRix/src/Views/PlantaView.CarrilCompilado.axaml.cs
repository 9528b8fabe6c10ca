/*
 * Builds, in code, the visual tree for one column of the plant view and binds every varying value
 * to properties of the inherited data context. The column holds two alternative layouts. The
 * collapsed one is a narrow centred stack with a colour strip, a motor icon, a status pill and the
 * name turned sideways. The expanded one is a header row above a scrollable list of cards.
 * Expandida decides which layout is visible. The service provider passed to Build_9 is captured
 * and handed on to Build_10 and Build_11, which build the list's panel and each card.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views {
    public partial class PlantaView : UserControl {
        private partial class XamlClosure_190 {
            /// <summary>
            /// Each call returns a fresh Border that has no data of its own. Because every changing
            /// value is bound relative to the data context, the same builder serves every column
            /// item.
            /// </summary>
            public static object Build_9(IServiceProvider serviceProvider)
            {
                var columna = new Border();
                columna.Classes.Add("columna");
                // BindClass adds the "destino" style class while the bound Destino value is true
                // and removes it when that value is false.
                columna.BindClass("destino", new Binding("Destino"), null);
                columna.Bind(Layoutable.WidthProperty, new Binding("Width"));
                columna.CornerRadius = new CornerRadius(12);
                columna.Bind(Border.BackgroundProperty, new Binding("Background"));
                columna.Bind(Decorator.PaddingProperty, new Binding("Padding"));
                columna.Bind(ToolTip.TipProperty, new Binding("Nombre"));

                var contenido = new Grid();
                columna.Child = contenido;
                // Row 0 takes the height of its content and row 1 takes whatever is left. This
                // gives the ScrollViewer in row 1 a bounded height, which it needs in order to
                // scroll.
                contenido.RowDefinitions = new RowDefinitions("Auto,*");

                var plegada = new StackPanel();
                contenido.Children.Add(plegada);
                Grid.SetRow(plegada, 0);
                // Spans both rows so this stack can use the whole column height. It never overlaps
                // the header or list because its visibility is bound to !Expandida and theirs to
                // Expandida, so exactly one layout shows at a time.
                Grid.SetRowSpan(plegada, 2);
                plegada.Spacing = Separacion;
                // The leading "!" is Avalonia's negation binding syntax, so this stack is visible
                // exactly when Expandida is false.
                plegada.Bind(Visual.IsVisibleProperty, new Binding("!Expandida"));
                plegada.HorizontalAlignment = HorizontalAlignment.Center;

                var cintaPlegada = new Border();
                plegada.Children.Add(cintaPlegada);
                cintaPlegada.Height = 4.0;
                cintaPlegada.Width = 28.0;
                cintaPlegada.CornerRadius = new CornerRadius(2);
                cintaPlegada.Bind(Border.BackgroundProperty, new Binding("CintaFija"));

                var circuloPlegada = new Border();
                plegada.Children.Add(circuloPlegada);
                circuloPlegada.Width = 32.0;
                circuloPlegada.Height = 32.0;
                // A corner radius of 16 is half of the 32 by 32 size, which turns the border into
                // a circle around the icon.
                circuloPlegada.CornerRadius = new CornerRadius(16);
                circuloPlegada.Bind(Border.BackgroundProperty, new Binding("CintaMotor"));
                circuloPlegada.HorizontalAlignment = HorizontalAlignment.Center;

                var iconoPlegada = new PathIcon();
                circuloPlegada.Child = iconoPlegada;
                iconoPlegada.Bind(PathIcon.DataProperty, new Binding("GeometriaMotor"));
                iconoPlegada.Width = 17.0;
                iconoPlegada.Height = 17.0;
                iconoPlegada.Bind(TemplatedControl.ForegroundProperty, new Binding("CintaFija"));

                var pillPlegada = new Border();
                plegada.Children.Add(pillPlegada);
                pillPlegada.Classes.Add("pill");
                pillPlegada.HorizontalAlignment = HorizontalAlignment.Center;

                var textoPill = new TextBlock();
                pillPlegada.Child = textoPill;
                textoPill.Bind(TextBlock.TextProperty, new Binding("CintaTexto"));

                var giro = new LayoutTransformControl();
                plegada.Children.Add(giro);
                giro.HorizontalAlignment = HorizontalAlignment.Center;
                // LayoutTransformControl applies the rotation before layout, unlike a render
                // transform. The name turned by 90 degrees therefore takes up vertical space equal
                // to its text length, and the stack grows downward instead of the text overlapping
                // the elements above it.
                giro.LayoutTransform = new RotateTransform { Angle = 90 };

                var textoVertical = new TextBlock();
                giro.Child = textoVertical;
                textoVertical.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                textoVertical.FontWeight = FontWeight.Bold;
                textoVertical.FontSize = 14.0;

                var cabecera = new StackPanel();
                contenido.Children.Add(cabecera);
                Grid.SetRow(cabecera, 0);
                cabecera.Spacing = 7.0;
                // The bottom margin uses the same Separacion value as the collapsed stack's
                // spacing, so the gap between the header and the card list matches that layout's
                // gaps.
                cabecera.Margin = new Thickness(2.0, 0.0, 2.0, Separacion);
                cabecera.Bind(Visual.IsVisibleProperty, new Binding("Expandida"));

                var cinta = new Border();
                cabecera.Children.Add(cinta);
                cinta.Height = 4.0;
                cinta.CornerRadius = new CornerRadius(2);
                cinta.Bind(Border.BackgroundProperty, new Binding("CintaFija"));

                var filaCabecera = new Grid();
                cabecera.Children.Add(filaCabecera);
                // The circle and the pill keep their natural widths, and the star column gives the
                // title whatever width remains. That is where the title's wrapping and trimming
                // take effect.
                filaCabecera.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto");

                var circulo = new Border();
                filaCabecera.Children.Add(circulo);
                circulo.Width = 32.0;
                circulo.Height = 32.0;
                circulo.CornerRadius = new CornerRadius(16);
                circulo.Bind(Border.BackgroundProperty, new Binding("CintaMotor"));
                circulo.Margin = new Thickness(0.0, 0.0, 9.0, 0.0);

                var icono = new PathIcon();
                circulo.Child = icono;
                icono.Bind(PathIcon.DataProperty, new Binding("GeometriaMotor"));
                icono.Width = 17.0;
                icono.Height = 17.0;
                icono.Bind(TemplatedControl.ForegroundProperty, new Binding("CintaFija"));

                var titulo = new TextBlock();
                filaCabecera.Children.Add(titulo);
                Grid.SetColumn(titulo, 1);
                titulo.Bind(TextBlock.TextProperty, new Binding("Nombre"));
                titulo.FontWeight = FontWeight.Bold;
                titulo.FontSize = 14.0;
                titulo.VerticalAlignment = VerticalAlignment.Center;
                titulo.TextTrimming = TextTrimming.CharacterEllipsis;
                titulo.TextWrapping = TextWrapping.Wrap;
                // A long name first wraps onto a second line. Any text that still does not fit is
                // cut off with an ellipsis instead of growing the header further.
                titulo.MaxLines = 2;

                var pill = new Border();
                filaCabecera.Children.Add(pill);
                Grid.SetColumn(pill, 2);
                pill.Classes.Add("pill");
                pill.VerticalAlignment = VerticalAlignment.Center;

                var textoEstado = new TextBlock();
                pill.Child = textoEstado;
                textoEstado.Bind(TextBlock.TextProperty, new Binding("CintaTexto"));

                var desplazamiento = new ScrollViewer();
                contenido.Children.Add(desplazamiento);
                Grid.SetRow(desplazamiento, 1);
                // With Auto, the vertical scrollbar appears only when the hint and the cards are
                // taller than row 1.
                desplazamiento.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                desplazamiento.Bind(Visual.IsVisibleProperty, new Binding("Expandida"));

                var lista = new StackPanel();
                desplazamiento.Content = lista;

                var aviso = new TextBlock();
                lista.Children.Add(aviso);
                // The hint text is fixed, and only its visibility is bound, to LaneVacia.
                aviso.Text = "Suelta aquí una orden";
                aviso.Classes.Add("label");
                aviso.HorizontalAlignment = HorizontalAlignment.Center;
                aviso.TextAlignment = TextAlignment.Center;
                aviso.TextWrapping = TextWrapping.Wrap;
                aviso.Margin = new Thickness(0.0, 14.0, 0.0, 14.0);
                aviso.Bind(Visual.IsVisibleProperty, new Binding("LaneVacia"));

                var tarjetas = new ItemsControl();
                lista.Children.Add(tarjetas);
                tarjetas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Tarjetas"));
                // ItemsControl calls this template when it needs a panel for its items. The
                // template calls Build_10 with the captured service provider and casts the result
                // to Panel.
                tarjetas.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel?)Build_10(serviceProvider));
                // This template is used for items of type TarjetaPlantaRow. The item argument is
                // ignored, so whatever Build_11 returns must get its values from bindings to the
                // data context it receives as a generated item.
                tarjetas.ItemTemplate = new FuncDataTemplate<TarjetaPlantaRow>((tarjeta, _) => (Control)Build_11(serviceProvider));

                // Only the outer Border is returned, and every element built above hangs beneath
                // it.
                return columna;
            }
        }
    }
}
