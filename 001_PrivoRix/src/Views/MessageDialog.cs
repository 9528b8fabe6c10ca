using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

/// <summary>Aviso simple: título, mensaje y «Aceptar». Se abre con ShowDialog&lt;bool&gt; y
/// devuelve true al aceptar (false si se cierra la ventana).</summary>
public class MessageDialog : Window
{
    public MessageDialog(string titulo, string mensaje)
    {
        Title = titulo;
        Width = 420; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var aceptar = new Button { Content = "Aceptar", IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right, Padding = new Thickness(16, 6) };
        aceptar.Click += (_, _) => Close(true);
        Content = new StackPanel
        {
            Margin = new Thickness(22, 18), Spacing = 12,
            Children =
            {
                new TextBlock { Text = titulo, FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap },
                new TextBlock { Text = mensaje, TextWrapping = TextWrapping.Wrap },
                aceptar,
            }
        };
    }
}
