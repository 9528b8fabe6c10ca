/*
 * Builds in code the row for one prediction: a border with a bottom rule around a three-column
 * grid holding the name, colored badges and a detail text. Every value comes from bindings by
 * property name, so it resolves against the data context the row receives.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class PredictorPedidosView : UserControl
{
    public PredictorPedidosView()
    {
        // Loads the view's XAML markup.
        InitializeComponent();
    }

    private partial class Plantillas
    {
        public static object CrearFilaPrediccion(IServiceProvider servicios)
        {
            var fila = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 3, 0, 3)
            };
            // Binding through the resource observable lets the line follow later changes to the
            // "LineaSuave" resource, such as a theme switch.
            fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("LineaSuave"));

            var rejilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*")
            };
            fila.Child = rejilla;

            var nombre = new TextBlock { FontSize = 13 };
            rejilla.Children.Add(nombre);
            Grid.SetColumn(nombre, 0);
            nombre[!TextBlock.TextProperty] = new Binding("Nombre");

            // A plain Panel stacks all four badges in one spot; only those whose flag is true are
            // visible.
            var insignias = new Panel { Margin = new Thickness(8, 0, 8, 0) };
            rejilla.Children.Add(insignias);
            Grid.SetColumn(insignias, 1);
            insignias.Children.Add(CrearInsignia("verde", "EsVerde"));
            insignias.Children.Add(CrearInsignia("azul", "EsAzul"));
            insignias.Children.Add(CrearInsignia("rojo", "EsRojo"));
            insignias.Children.Add(CrearInsignia("gris", "EsGris"));

            var detalle = new TextBlock
            {
                TextAlignment = TextAlignment.Right,
                TextWrapping = TextWrapping.Wrap
            };
            rejilla.Children.Add(detalle);
            Grid.SetColumn(detalle, 2);
            detalle[!TextBlock.TextProperty] = new Binding("Detalle");
            detalle.Classes.Add("sub");

            return fila;
        }

        /// <summary>
        /// Every badge shows the same "Etiqueta" text and differs only in color class and
        /// visibility flag.
        /// </summary>
        private static Border CrearInsignia(string color, string propiedadVisible)
        {
            var insignia = new Border();
            insignia.Classes.Add("badge");
            insignia.Classes.Add(color);
            insignia[!Visual.IsVisibleProperty] = new Binding(propiedadVisible);

            var texto = new TextBlock();
            insignia.Child = texto;
            texto[!TextBlock.TextProperty] = new Binding("Etiqueta");

            return insignia;
        }
    }
}
