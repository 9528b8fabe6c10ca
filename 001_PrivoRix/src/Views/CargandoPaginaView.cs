using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

/// <summary>Lo que se ve mientras una página se arma en segundo plano: su título y una barra.</summary>
public class CargandoPaginaView : UserControl
{
    public CargandoPaginaView()
    {
        var titulo = new TextBlock { FontSize = 20, FontWeight = FontWeight.SemiBold };
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        Content = new StackPanel
        {
            Margin = new Thickness(8), Spacing = 14, MaxWidth = 420,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Children =
            {
                titulo,
                new ProgressBar { IsIndeterminate = true, Height = 4, MinHeight = 4 },
                new TextBlock { Text = "Cargando la pantalla…", Opacity = 0.6 },
            }
        };
    }
}
