#pragma warning disable 1591

namespace PrivoRix.Views {
    using System;
    using Avalonia;
    using Avalonia.Controls;
    using Avalonia.Data;
    using Avalonia.Data.Core;
    using Avalonia.Layout;
    using Avalonia.Markup.Xaml.MarkupExtensions;
    using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
    using Avalonia.Media;
    using CompiledAvaloniaXaml;
    using PrivoRix.ViewModels;
    
    /// <summary>
    /// MainView
    /// </summary>
    public partial class MainView : Avalonia.Controls.UserControl {
        
        private partial class XamlClosure_141 {
            
            private static CompiledBindingExtension CreateInpcBinding(IPropertyInfo property) {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }
            
            private static CompiledBindingExtension CreateCommandBinding() {
                return new CompiledBindingExtension(new CompiledBindingPathBuilder()
                    .Ancestor(typeof(UserControl), 0)
                    .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                    .TypeCast<MainViewModel>()
                    .Property(XamlIlHelpers.crsv(), PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                    .Build());
            }
            
            public static object Build_11(IServiceProvider serviceProvider) {
                Grid grid = new Grid();
                grid.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                };
                grid.Margin = new Thickness(16.0, 3.0, 0.0, 3.0);
                
                StackPanel texts = new StackPanel();
                grid.Children.Add(texts);
                texts.VerticalAlignment = VerticalAlignment.Center;
                texts.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                
                TextBlock title = new TextBlock();
                texts.Children.Add(title);
                title.Bind(TextBlock.TextProperty, CreateInpcBinding(XamlIlHelpers.crsp()));
                title.TextWrapping = TextWrapping.Wrap;
                title.FontSize = 12.5;
                
                TextBlock detail = new TextBlock();
                texts.Children.Add(detail);
                detail.Bind(TextBlock.TextProperty, CreateInpcBinding(XamlIlHelpers.crsr()));
                detail.FontSize = 11.0;
                detail.Opacity = 0.7;
                detail.TextWrapping = TextWrapping.Wrap;
                
                Button openButton = new Button();
                grid.Children.Add(openButton);
                Grid.SetColumn(openButton, 1);
                openButton.Classes.Add("azul");
                openButton.Padding = new Thickness(9.0, 3.0, 9.0, 3.0);
                openButton.VerticalAlignment = VerticalAlignment.Center;
                openButton.Bind(Visual.IsVisibleProperty, CreateInpcBinding(XamlIlHelpers.crst()));
                openButton.Bind(Button.CommandProperty, CreateCommandBinding());
                openButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Build()));
                ToolTip.SetTip(openButton, "Abrir la ficha del producto");
                
                TextBlock caption = new TextBlock();
                openButton.Content = caption;
                caption.Text = "Ficha";
                caption.FontSize = 11.5;
                
                return grid;
            }
            
            public static object Build_12(IServiceProvider serviceProvider) {
                Grid grid = new Grid();
                grid.ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)),
                    new ColumnDefinition(new GridLength(0.0, GridUnitType.Auto))
                };
                grid.Margin = new Thickness(16.0, 3.0, 0.0, 3.0);
                
                StackPanel texts = new StackPanel();
                grid.Children.Add(texts);
                texts.VerticalAlignment = VerticalAlignment.Center;
                texts.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                
                TextBlock title = new TextBlock();
                texts.Children.Add(title);
                title.Bind(TextBlock.TextProperty, CreateInpcBinding(XamlIlHelpers.crsp()));
                title.TextWrapping = TextWrapping.Wrap;
                title.FontSize = 12.5;
                
                TextBlock detail = new TextBlock();
                texts.Children.Add(detail);
                detail.Bind(TextBlock.TextProperty, CreateInpcBinding(XamlIlHelpers.crsr()));
                detail.FontSize = 11.0;
                detail.Opacity = 0.7;
                detail.TextWrapping = TextWrapping.Wrap;
                
                Button openButton = new Button();
                grid.Children.Add(openButton);
                Grid.SetColumn(openButton, 1);
                openButton.Classes.Add("azul");
                openButton.Padding = new Thickness(9.0, 3.0, 9.0, 3.0);
                openButton.VerticalAlignment = VerticalAlignment.Center;
                openButton.Bind(Visual.IsVisibleProperty, CreateInpcBinding(XamlIlHelpers.crst()));
                openButton.Bind(Button.CommandProperty, CreateCommandBinding());
                openButton.Bind(Button.CommandParameterProperty, new CompiledBindingExtension(new CompiledBindingPathBuilder().Build()));
                ToolTip.SetTip(openButton, "Abrir la ficha del producto");
                
                TextBlock caption = new TextBlock();
                openButton.Content = caption;
                caption.Text = "Ficha";
                caption.FontSize = 11.5;
                
                return grid;
            }
            
            public static object Build_13(IServiceProvider serviceProvider) {
                StackPanel row = new StackPanel();
                row.Orientation = Orientation.Horizontal;
                row.Spacing = 8.0;
                row.Margin = new Thickness(0.0, 1.0, 0.0, 1.0);
                row.Bind(Visual.OpacityProperty, CreateInpcBinding(XamlIlHelpers.crui()));
                
                TextBlock marker = new TextBlock();
                row.Children.Add(marker);
                marker.Bind(TextBlock.TextProperty, CreateInpcBinding(XamlIlHelpers.cruk()));
                marker.FontSize = 11.5;
                marker.Width = 12.0;
                marker.Bind(TextBlock.ForegroundProperty, marker.GetResourceObservable("Acento"));
                
                TextBlock label = new TextBlock();
                row.Children.Add(label);
                label.Bind(TextBlock.TextProperty, CreateInpcBinding(XamlIlHelpers.crun()));
                label.FontSize = 11.5;
                
                return row;
            }
        }
    }
}
