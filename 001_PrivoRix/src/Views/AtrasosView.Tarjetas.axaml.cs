/*
 * Builds in code the panel and item templates for the card lists of the view. The item template
 * ignores its arguments and binds each control by property name to the data context the card
 * inherits. Any item that exposes Color, Foto, Iniciales, Nombre, Estado, Detalle, Aviso and
 * TieneAviso therefore fills a card.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Threading;
using Microsoft.Data.Sqlite;
using PrivoRix.Controls;
using PrivoRix.Services;

namespace PrivoRix.Views
{
    public partial class AtrasosView : UserControl
    {
        public AtrasosView() => InitializeComponent();

        /// <summary>Panel de las listas de tarjetas: rejilla uniforme alineada arriba.</summary>
        private static ITemplate<Panel?> CrearPanelTarjetas() =>
            new FuncTemplate<Panel?>(() => new UniformGrid { VerticalAlignment = VerticalAlignment.Top });

        /// <summary>Tarjeta de un atraso: avatar, nombre con estado coloreado, detalle y aviso.</summary>
        private static IDataTemplate CrearPlantillaTarjeta() =>
            new FuncDataTemplate<object>((_, _) =>
            {
                // Only the top border is 3 thick, so the brush bound to Color below shows as a
                // coloured stripe along the top of the card.
                var tarjeta = new Border
                {
                    Padding = new Thickness(12, 10, 12, 10),
                    CornerRadius = new CornerRadius(12),
                    Margin = new Thickness(0, 0, 10, 10),
                    BorderThickness = new Thickness(0, 3, 0, 0)
                };
                tarjeta.Classes.Add("card");
                tarjeta.Bind(Border.BorderBrushProperty, new Binding("Color"));

                var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
                tarjeta.Child = grid;

                var avatar = new Avatar
                {
                    Tamano = 40,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(0, 0, 10, 0)
                };
                avatar.Bind(Avatar.FotoProperty, new Binding("Foto"));
                avatar.Bind(Avatar.InicialesProperty, new Binding("Iniciales"));
                grid.Children.Add(avatar);

                var textos = new StackPanel { Spacing = 2 };
                Grid.SetColumn(textos, 1);
                grid.Children.Add(textos);

                var nombre = new Run();
                nombre.Bind(Run.TextProperty, new Binding("Nombre"));
                var estado = new Run();
                estado.Bind(Run.TextProperty, new Binding("Estado"));
                // The same Color value that paints the top stripe also colours the status text, so
                // both always match.
                estado.Bind(TextElement.ForegroundProperty, new Binding("Color"));
                // Name, separator and status share one bold line as inlines, which lets the status
                // Run carry its own foreground.
                var titulo = new TextBlock
                {
                    FontWeight = FontWeight.Bold,
                    Inlines = new InlineCollection { nombre, new Run(" · "), estado }
                };
                textos.Children.Add(titulo);

                var detalle = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
                detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
                detalle.Classes.Add("label");
                textos.Children.Add(detalle);

                var aviso = new TextBlock
                {
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                };
                aviso.Bind(TextBlock.TextProperty, new Binding("Aviso"));
                aviso.Bind(Visual.IsVisibleProperty, new Binding("TieneAviso"));
                // A dynamic resource keeps the warning colour in step if the TextoPeligro resource
                // changes while the view is shown.
                aviso[!TextBlock.ForegroundProperty] = new DynamicResourceExtension("TextoPeligro");
                textos.Children.Add(aviso);

                return tarjeta;
            });
    }
}
