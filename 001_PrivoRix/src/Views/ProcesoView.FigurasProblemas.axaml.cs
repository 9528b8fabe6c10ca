/*
 * Builds in code the item templates a process view uses to show shapes and problems. The two data
 * templates each call a static factory that creates a new control tree, and every item-specific
 * value in that tree comes from a binding to the item being shown. That lets one template serve
 * any item that has the bound property names. Theme colours are read through resource observables,
 * so they follow the active theme. The panel template lets a list lay its items out in rows that
 * wrap.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.Controls;
using PrivoRix.Modelos;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views {
    public partial class ProcesoView : UserControl {
        public ProcesoView() { InitializeComponent(); }

        /// <summary>
        /// The builder lambdas ignore both of their arguments, the item and the name scope.
        /// Bindings in the returned control resolve against the DataContext that the items control
        /// assigns.
        /// </summary>
        internal static readonly FuncDataTemplate<object> PlantillaFigura = new((_, _) => CrearFilaFigura());
        internal static readonly FuncDataTemplate<object> PlantillaProblema = new((_, _) => CrearTarjetaProblema());
        /// <summary>
        /// Each use creates a new WrapPanel, so every list that uses this template gets its own
        /// panel.
        /// </summary>
        internal static readonly FuncTemplate<Panel?> PlantillaPanelEnvoltura = new(() => new WrapPanel());

        private static Control CrearFilaFigura() {
            var fila = new Grid {
                ColumnDefinitions = new ColumnDefinitions("42,*"),
                Margin = new Thickness(0, 0, 0, 5)
            };

            var figura = new FiguraIso {
                Width = 34,
                Height = 20,
                Grosor = 1.3,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            figura.Bind(FiguraIso.FiguraProperty, new Binding("Figura"));
            // The resource observable looks the key up from this control upward and pushes a new
            // value when the resource changes. The fill therefore updates when the theme switches.
            figura.Bind(FiguraIso.RellenoProperty, figura.GetResourceObservable("FondoSuave"));
            figura.Bind(FiguraIso.TrazoProperty, figura.GetResourceObservable("TextoTenue"));
            fila.Children.Add(figura);

            var textos = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // Column 1 is the star column, so long descriptions wrap within the space left after
            // the figure.
            Grid.SetColumn(textos, 1);

            var nombre = new TextBlock {
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold
            };
            nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
            textos.Children.Add(nombre);

            var descripcion = new TextBlock {
                FontSize = 10.5,
                TextWrapping = TextWrapping.Wrap
            };
            descripcion.Classes.Add("label");
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            textos.Children.Add(descripcion);

            fila.Children.Add(textos);
            return fila;
        }

        private static Control CrearTarjetaProblema() {
            var tarjeta = new Border {
                Padding = new Thickness(12, 9, 12, 9),
                CornerRadius = new CornerRadius(12),
                Margin = new Thickness(0, 0, 4, 8),
                BorderThickness = new Thickness(3, 0, 0, 0)
            };
            tarjeta.Classes.Add("card");
            tarjeta.Bind(Border.BorderBrushProperty, new Binding("Color"));

            var contenido = new StackPanel { Spacing = 4 };

            var cabecera = new StackPanel {
                Orientation = Orientation.Horizontal,
                Spacing = 7
            };

            var insignia = new Border {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(6, 0, 6, 0)
            };
            insignia.Bind(Border.BackgroundProperty, new Binding("ColorFondo"));

            var severidad = new TextBlock {
                FontSize = 9.5,
                FontWeight = FontWeight.Bold
            };
            severidad.Bind(TextBlock.TextProperty, new Binding("Severidad"));
            // The same Color drives both the card stripe and the severity text. ColorFondo gives
            // the badge its background.
            severidad.Bind(TextBlock.ForegroundProperty, new Binding("Color"));
            insignia.Child = severidad;
            cabecera.Children.Add(insignia);

            var titulo = new TextBlock {
                FontWeight = FontWeight.SemiBold,
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 250
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            cabecera.Children.Add(titulo);

            contenido.Children.Add(cabecera);

            var detalle = new TextBlock {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap
            };
            detalle.Classes.Add("label");
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            contenido.Children.Add(detalle);

            var arreglar = new Button {
                HorizontalAlignment = HorizontalAlignment.Right,
                Content = new TextBlock {
                    Text = "Arreglar",
                    FontSize = 12
                }
            };
            arreglar.Classes.Add("chico");
            arreglar.Classes.Add("pr-arreglar");
            // A Binding with no path binds Tag to the DataContext itself. Code handling the click
            // can then read the problem from the sender's Tag.
            arreglar.Bind(Control.TagProperty, new Binding());
            // The button is hidden for problems whose TieneArreglo is false.
            arreglar.Bind(Visual.IsVisibleProperty, new Binding("TieneArreglo"));
            contenido.Children.Add(arreglar);

            tarjeta.Child = contenido;
            return tarjeta;
        }
    }
}
