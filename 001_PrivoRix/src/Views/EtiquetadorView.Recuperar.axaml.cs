/*
 * Builds in code the visual row for one recoverable item: a two-column grid whose left side shows
 * a title and subtitle bound by name to the row's data context, and whose right side holds a
 * "Recuperar" button tagged with style classes. Its text comes from whatever object becomes its
 * DataContext.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.Templates;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using Gescom.Services;
using Gescom.ViewModels;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using UglyToad.PdfPig;
using Avalonia;
using System.ComponentModel.Design;
using Avalonia.VisualTree;
using PrivoRix.Views;

namespace PrivoRix.Views;

public partial class EtiquetadorView : UserControl
{
    private static Control BuildRecuperarItem()
    {
        // The star column takes the remaining width so long text trims with an ellipsis, while the
        // auto column sizes to fit the button.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions
            {
                new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                new ColumnDefinition(new GridLength(0, GridUnitType.Auto))
            },
            Margin = new Thickness(0, 4, 0, 4)
        };

        var textos = new StackPanel
        {
            Spacing = 1,
            VerticalAlignment = VerticalAlignment.Center
        };
        grid.Children.Add(textos);

        var titulo = new TextBlock
        {
            FontWeight = Avalonia.Media.FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // The path resolves against the inherited DataContext, which needs a property named
        // Titulo.
        titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
        textos.Children.Add(titulo);

        var detalle = new TextBlock
        {
            FontSize = 11.5,
            Opacity = 0.8,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        detalle.Bind(TextBlock.TextProperty, new Binding("Subtitulo"));
        textos.Children.Add(detalle);

        var recuperar = new Button
        {
            Margin = new Thickness(10, 0, 0, 0),
            Content = new TextBlock { Text = "Recuperar" }
        };
        // Without this the button would default to column 0 and overlap the texts.
        Grid.SetColumn(recuperar, 1);
        // Style selectors match these class names to give the button its look.
        recuperar.Classes.Add("vivo");
        recuperar.Classes.Add("verde");
        recuperar.Classes.Add("recuperar");
        grid.Children.Add(recuperar);

        return grid;
    }
}
