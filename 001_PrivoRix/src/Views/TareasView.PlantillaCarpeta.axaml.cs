/*
 * Builds, in code, the visual tree that shows a TareaCarpeta as a folder button, with a coloured
 * badge holding an icon beside a trimmed name. Both static templates call the same factory. Every
 * binding is relative, so its values come from whichever TareaCarpeta becomes the button's
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace PrivoRix.Views;

public partial class TareasView : UserControl
{
    /// <summary>
    /// Both templates ignore their arguments, and each call builds a fresh button tree, so no
    /// controls are shared between items.
    /// </summary>
    private static readonly FuncDataTemplate<TareaCarpeta> PlantillaCarpeta1 =
        new FuncDataTemplate<TareaCarpeta>((_, _) => CrearBotonCarpeta());

    private static readonly FuncDataTemplate<TareaCarpeta> PlantillaCarpeta2 =
        new FuncDataTemplate<TareaCarpeta>((_, _) => CrearBotonCarpeta());

    private static Control CrearBotonCarpeta()
    {
        var boton = new Button();
        boton.Classes.Add("carpeta");
        // The "activa" style class turns on and off as the item's Activa value changes.
        boton.BindClass("activa", new Binding("Activa"), null);
        // A Binding with no path sets Tag to the data context itself, which is the bound
        // TareaCarpeta.
        boton[!Control.TagProperty] = new Binding();

        // Column 0 takes the badge's 24 width plus its 9 right margin, and column 1 gets the rest.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(1.0, GridUnitType.Star)
            }
        };

        var insignia = new Border
        {
            Width = 24.0,
            Height = 24.0,
            CornerRadius = new CornerRadius(7.0),
            Margin = new Thickness(0.0, 0.0, 9.0, 0.0)
        };
        insignia[!Border.BackgroundProperty] = new Binding("BadgeBrush");

        var icono = new PathIcon
        {
            Width = 12.0,
            Height = 12.0,
            Foreground = Brushes.White
        };
        icono[!PathIcon.DataProperty] = new Binding("BadgeGeometry");
        insignia.Child = icono;
        grid.Children.Add(insignia);

        // Text that overflows column 1 is cut and ends with an ellipsis.
        var nombre = new TextBlock
        {
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nombre, 1);
        nombre.Classes.Add("nombre");
        nombre[!TextBlock.TextProperty] = new Binding("Nombre");
        grid.Children.Add(nombre);

        boton.Content = grid;
        return boton;
    }
}
