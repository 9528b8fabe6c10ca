/*
 * Builds in code the visual for one alias as a grey pill holding a trimmed text and a small button
 * that forgets the alias. The shared static template makes a fresh pill for each item, whose
 * bindings read Texto and PuedeOlvidarse from that item, while the button's command comes from the
 * enclosing UserControl's data context.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ProductosView : UserControl
    {
        /// <summary>
        /// Both template arguments are ignored, because every binding inside resolves later against
        /// the item set as DataContext.
        /// </summary>
        public static readonly FuncDataTemplate<object> PlantillaAlias =
            new FuncDataTemplate<object>((_, _) => CrearPastillaAlias());

        public ProductosView()
        {
            InitializeComponent();
        }

        private static Control CrearPastillaAlias()
        {
            var texto = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 420,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Texto"));

            var icono = new PathIcon
            {
                Width = 8,
                Height = 8
            };
            // The resource lookup is observable, so the icon geometry arrives once the pill joins
            // a tree where IconQuitar resolves.
            icono.Bind(PathIcon.DataProperty, icono.GetResourceObservable("IconQuitar"));

            var botonOlvidar = new Button
            {
                Width = 18,
                Height = 18,
                Padding = new Avalonia.Thickness(0),
                Content = icono
            };
            botonOlvidar.Classes.Add("close-btn");
            // When PuedeOlvidarse is false the button is hidden and the pill shows only its text.
            botonOlvidar.Bind(Avalonia.Visual.IsVisibleProperty, new Binding("PuedeOlvidarse"));
            ToolTip.SetTip(botonOlvidar, "Olvidar este nombre: la próxima factura con este texto preguntará a qué producto va");
            // The pill's DataContext is the alias item, so the command is searched on the nearest
            // UserControl ancestor instead.
            botonOlvidar.Bind(Button.CommandProperty, new Binding("DataContext.OlvidarAliasCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // A pathless binding passes the pill's own DataContext, the alias item, as the command
            // parameter.
            botonOlvidar.Bind(Button.CommandParameterProperty, new Binding());

            var contenido = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4
            };
            contenido.Children.Add(texto);
            contenido.Children.Add(botonOlvidar);

            var pastilla = new Border
            {
                Margin = new Avalonia.Thickness(0, 2, 6, 2),
                Padding = new Avalonia.Thickness(8, 3, 4, 3),
                Child = contenido
            };
            pastilla.Classes.Add("pill");
            pastilla.Classes.Add("gris");

            return pastilla;
        }
    }
}
