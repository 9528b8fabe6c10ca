#pragma warning disable 1591

namespace PrivoRix.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Controls.Documents;
    using Avalonia.Data;
    using Avalonia.Layout;
    using Avalonia.Media;
    
    
    /// <summary>
    /// BalanceoView
    /// </summary>
    public partial class BalanceoView : Avalonia.Controls.UserControl {
        private partial class XamlClosure_18 {

            public static object Build_2(IServiceProvider serviceProvider) {
                return new WrapPanel();
            }

            public static object Build_3(IServiceProvider serviceProvider) {
                Border tarjeta = new Border();
                tarjeta.CornerRadius = new CornerRadius(9D, 9D, 9D, 9D);
                tarjeta.Padding = new Thickness(4D, 3D, 4D, 3D);
                tarjeta.Margin = new Thickness(0D, 0D, 6D, 6D);
                tarjeta.Bind(Border.BackgroundProperty, tarjeta.GetResourceObservable("FondoSuave"));
                tarjeta.Bind(Border.BorderBrushProperty, tarjeta.GetResourceObservable("LineaSuave"));
                tarjeta.BorderThickness = new Thickness(1D, 1D, 1D, 1D);
                tarjeta.Bind(ToolTip.TipProperty, new Binding("Nombre")
                    {
                        StringFormat = "Máquina: {0}"
                    });

                StackPanel contenido = new StackPanel();
                tarjeta.Child = contenido;
                contenido.Orientation = Orientation.Horizontal;
                contenido.Spacing = 5D;

                Button botonAnterior = new Button();
                contenido.Children.Add(botonAnterior);
                botonAnterior.Classes.Add("plano");
                botonAnterior.Classes.Add("ba-izq");
                botonAnterior.Bind(Control.TagProperty, new Binding());
                botonAnterior.Padding = new Thickness(5D, 0D, 5D, 0D);
                botonAnterior.Bind(Visual.IsVisibleProperty, new Binding("PuedeMover"));
                ToolTip.SetTip(botonAnterior, "Pasar al puesto anterior");
                TextBlock flechaAnterior = new TextBlock();
                botonAnterior.Content = flechaAnterior;
                flechaAnterior.Text = "◀";
                flechaAnterior.FontSize = 10D;

                Border punto = new Border();
                contenido.Children.Add(punto);
                punto.Width = 9D;
                punto.Height = 9D;
                punto.CornerRadius = new CornerRadius(5D, 5D, 5D, 5D);
                punto.Bind(Border.BackgroundProperty, new Binding("ColorEstado"));
                punto.VerticalAlignment = VerticalAlignment.Center;
                punto.Margin = new Thickness(3D, 0D, 0D, 0D);

                TextBlock texto = new TextBlock();
                contenido.Children.Add(texto);
                texto.VerticalAlignment = VerticalAlignment.Center;
                texto.FontSize = 12D;
                Run codigo = new Run();
                codigo.Bind(Run.TextProperty, new Binding("Codigo"));
                codigo.FontWeight = FontWeight.SemiBold;
                texto.Inlines.Add(codigo);
                Run separador = new Run();
                separador.Text = "  ";
                texto.Inlines.Add(separador);
                Run estado = new Run();
                estado.Bind(Run.TextProperty, new Binding("Estado"));
                estado.Bind(TextElement.ForegroundProperty, new Binding("ColorEstado"));
                texto.Inlines.Add(estado);

                Button botonSiguiente = new Button();
                contenido.Children.Add(botonSiguiente);
                botonSiguiente.Classes.Add("plano");
                botonSiguiente.Classes.Add("ba-der");
                botonSiguiente.Bind(Control.TagProperty, new Binding());
                botonSiguiente.Padding = new Thickness(5D, 0D, 5D, 0D);
                botonSiguiente.Bind(Visual.IsVisibleProperty, new Binding("PuedeMover"));
                ToolTip.SetTip(botonSiguiente, "Pasar al puesto siguiente");
                TextBlock flechaSiguiente = new TextBlock();
                botonSiguiente.Content = flechaSiguiente;
                flechaSiguiente.Text = "▶";
                flechaSiguiente.FontSize = 10D;

                return tarjeta;
            }
        }
    }
}

#pragma warning restore 1591
