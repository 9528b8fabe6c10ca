/*
 * Builds two cell templates for a view: a rounded status chip bound to EstadoFondo, EstadoTexto
 * and EstadoColor, and a thumbnail button bound to Miniatura that is visible only when TieneFoto
 * is true. Each template calls a static factory, so every cell gets new controls bound to that
 * cell's data context. A separate helper opens the platform file picker for a single image and
 * returns its local path.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace PrivoRix.Views;

public partial class TerrenoView : UserControl
{
    /// <summary>Chip coloreado con el estado de la fila.</summary>
    internal static readonly FuncDataTemplate<object> PlantillaEstado =
        new FuncDataTemplate<object>((_, _) => CrearChipEstado());

    /// <summary>Miniatura de la foto; al pulsarla se ve la foto.</summary>
    internal static readonly FuncDataTemplate<object> PlantillaMiniatura =
        new FuncDataTemplate<object>((_, _) => CrearMiniatura());

    private static Control CrearChipEstado() => new Border
    {
        [!Border.BackgroundProperty] = new Binding("EstadoFondo"),
        CornerRadius = new CornerRadius(9),
        Padding = new Thickness(8, 2, 8, 2),
        Margin = new Thickness(6, 0, 6, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("EstadoTexto"),
            [!TextBlock.ForegroundProperty] = new Binding("EstadoColor"),
            FontSize = 11,
            FontWeight = FontWeight.SemiBold,
        },
    };

    /// <summary>
    /// Tag is bound to the row object itself through an empty-path binding. The border clips the
    /// UniformToFill image to a rounded 72 by 48 frame, cropping any overflow.
    /// </summary>
    private static Control CrearMiniatura() => new Button
    {
        Classes = { "plano", "in-foto" },
        [!Control.TagProperty] = new Binding(),
        [!Visual.IsVisibleProperty] = new Binding("TieneFoto"),
        Padding = new Thickness(0),
        Margin = new Thickness(6, 3, 6, 3),
        [ToolTip.TipProperty] = "Ver la foto",
        Content = new Border
        {
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Width = 72,
            Height = 48,
            Child = new Image
            {
                [!Image.SourceProperty] = new Binding("Miniatura"),
                Stretch = Stretch.UniformToFill,
            },
        },
    };
}

/// <summary>Elige una foto del disco. Devuelve su ruta, o null si se cancela.</summary>
public static class TerrenoFotos
{
    public static async Task<string?> Elegir(Visual desde)
    {
        // GetTopLevel returns null when the visual is not attached to a window. With no storage
        // provider, the method returns null, just as it does on cancel.
        var top = TopLevel.GetTopLevel(desde);
        var sp = top?.StorageProvider;
        if (sp == null) return null;

        var r = await sp.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Elegir una foto",
            AllowMultiple = false,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Imágenes")
                { Patterns = new[] { "*.jpg", "*.jpeg", "*.png", "*.heic", "*.webp" } },
            },
        });
        // An empty result means the picker was cancelled. TryGetLocalPath may also give null when
        // the file has no local path, so callers see null in both cases.
        return r.Count == 0 ? null : r[0].TryGetLocalPath();
    }
}
