/*
 * Loads the view's XAML and, outside design mode, starts its view model's asynchronous load once
 * the control is loaded. It also exposes a shared template that draws a rounded badge whose text
 * and colors all come from bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.Views;

public partial class AuditoriasView : UserControl
{
    /// <summary>
    /// Both lambda arguments are ignored, so each badge gets its values only through bindings
    /// against the item's data context.
    /// </summary>
    public static readonly FuncDataTemplate<object> BadgeTemplate =
        new FuncDataTemplate<object>((_, _) => BuildBadge());

    public AuditoriasView()
    {
        AvaloniaXamlLoader.Load(this);

        if (!Design.IsDesignMode)
        {
            // Skipped in the designer so previewing does not trigger data loading.
            Loaded += OnLoaded;
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ViewModels.AuditoriasViewModel vm)
        {
            // The task is discarded, so the handler returns without waiting for loading.
            _ = vm.LoadAsync();
        }
    }

    private static Control BuildBadge()
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(8, 1, 8, 1),
            Margin = new Thickness(8, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        // The path is resolved by name at runtime on whatever object is the badge's data context.
        border.Bind(Border.BackgroundProperty, new Binding("BadgeBackground"));

        var text = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 12
        };
        text.Bind(TextBlock.TextProperty, new Binding("BadgeText"));
        text.Bind(TextBlock.ForegroundProperty, new Binding("BadgeForeground"));

        border.Child = text;
        return border;
    }
}
