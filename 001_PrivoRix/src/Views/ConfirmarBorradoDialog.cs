using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views;

/// <summary>Pregunta antes de borrar. Se abre con ShowDialog&lt;bool&gt;: true solo si se
/// confirma; «Cancelar» o cerrar la ventana dan false.</summary>
public class ConfirmarBorradoDialog : Window
{
    public ConfirmarBorradoDialog()
    {
        Title = "Confirmar";
        Width = 400; SizeToContent = SizeToContent.Height; CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var borrar = new Button { Content = "Sí, borrar", Padding = new Thickness(14, 6) };
        borrar.Classes.Add("accent");
        borrar.Click += (_, _) => Close(true);
        var cancelar = new Button { Content = "Cancelar", IsCancel = true, IsDefault = true, Padding = new Thickness(14, 6) };
        cancelar.Click += (_, _) => Close(false);
        Content = new StackPanel
        {
            Margin = new Thickness(22, 18), Spacing = 12,
            Children =
            {
                new TextBlock { Text = "¿Seguro que quieres borrarlo?", FontSize = 16, FontWeight = FontWeight.SemiBold },
                new TextBlock { Text = "Esta acción no se puede deshacer.", TextWrapping = TextWrapping.Wrap, Opacity = 0.75 },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancelar, borrar } },
            }
        };
    }
}
