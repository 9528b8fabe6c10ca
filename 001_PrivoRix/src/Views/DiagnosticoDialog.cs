using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace PrivoRix.Views;

/// <summary>
/// Diagnóstico de un problema al abrir: qué pasó, el comando que lo arregla (para copiarlo)
/// y el código del diagnóstico. La imagen de ayuda se muestra si viene entre los recursos.
/// </summary>
public class DiagnosticoDialog : Window
{
    public DiagnosticoDialog(string titulo, string mensaje, string comando, string imagen, int codigo)
    {
        Title = titulo;
        Width = 520; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var cuerpo = new StackPanel { Margin = new Thickness(22, 18), Spacing = 12 };
        cuerpo.Children.Add(new TextBlock { Text = titulo, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap });
        cuerpo.Children.Add(new SelectableTextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap });
        // La imagen es opcional: si no está entre los recursos, el diálogo sale sin ella.
        try
        {
            var uri = new System.Uri("avares://Gescom/Assets/" + imagen);
            if (imagen.Length > 0 && AssetLoader.Exists(uri))
                cuerpo.Children.Add(new Image { Source = new Bitmap(AssetLoader.Open(uri)), MaxHeight = 220 });
        }
        catch { }
        if (comando.Length > 0)
        {
            cuerpo.Children.Add(new TextBlock { Text = "Para arreglarlo:", Opacity = 0.75 });
            cuerpo.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.Parse("#14000000")), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 8),
                Child = new SelectableTextBlock { Text = comando, FontFamily = new FontFamily("Menlo,Consolas,monospace"), TextWrapping = TextWrapping.Wrap },
            });
        }
        var cerrar = new Button { Content = "Cerrar", IsDefault = true, IsCancel = true, Padding = new Thickness(16, 6) };
        cerrar.Click += (_, _) => Close();
        var pie = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        pie.Children.Add(new TextBlock { Text = "Diagnóstico " + codigo, Opacity = 0.5, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        Grid.SetColumn(cerrar, 1);
        pie.Children.Add(cerrar);
        cuerpo.Children.Add(pie);
        Content = cuerpo;
    }
}
