/*
 * Builds one row for a list of favorites in code: a bordered two-column grid with a title button
 * and a star button. All bindings are paths on the row's data context, which must supply Clave,
 * Titulo, EsFavorito and NoEsFavorito. Both buttons share the class accion-favorito and carry
 * Clave in Tag.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using PrivoRix.ViewModels;
using Avalonia;
using Avalonia.Interactivity;
namespace PrivoRix.Views
{
    public partial class ReporteAnalisisCostosView : UserControl
    {
        private static Control CrearFilaFavorito()
        {
            var borde = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(8, 5, 8, 5)
            };
            // Binding to the resource observable instead of looking it up once keeps the bottom
            // line in step if LineaSuave changes or appears later.
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto")
            };
            borde.Child = grid;

            var botonEnlace = new Button();
            botonEnlace.Classes.Add("enlace");
            botonEnlace.Classes.Add("accion-favorito");
            botonEnlace.Bind(Control.TagProperty, new Binding("Clave"));
            botonEnlace.Bind(ToolTip.TipProperty, new Binding("Clave"));

            var titulo = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            botonEnlace.Content = titulo;
            grid.Children.Add(botonEnlace);

            var botonEstrella = new Button();
            Grid.SetColumn(botonEstrella, 1);
            botonEstrella.Classes.Add("chev");
            botonEstrella.Classes.Add("accion-favorito");
            botonEstrella.Bind(Control.TagProperty, new Binding("Clave"));

            // The Panel stacks both stars in one spot, and their bound visibility flags decide
            // which one shows.
            var panel = new Panel();

            var estrellaLlena = new TextBlock
            {
                Text = "★",
                FontSize = 16,
                Foreground = new ImmutableSolidColorBrush(0xFFFFC107)
            };
            estrellaLlena.Bind(Visual.IsVisibleProperty, new Binding("EsFavorito"));
            panel.Children.Add(estrellaLlena);

            var estrellaVacia = new TextBlock
            {
                Text = "★",
                FontSize = 16,
                Opacity = 0.35
            };
            estrellaVacia.Bind(Visual.IsVisibleProperty, new Binding("NoEsFavorito"));
            panel.Children.Add(estrellaVacia);

            botonEstrella.Content = panel;
            grid.Children.Add(botonEstrella);

            return borde;
        }
    }
}
