using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Metadata;
using PrivoRix.ViewModels;
using System.Collections.Generic;

namespace PrivoRix.Views;

/// <summary>
/// Selector de la plantilla de un <see cref="CampoWeb"/> según su <see cref="TipoCampoWeb"/>:
/// las plantillas se declaran como <c>DataTemplate</c>s (la clave es el tipo, en minúscula)
/// y el selector elige la que corresponde a cada campo.
/// </summary>
public class SelectorCampoWeb : IDataTemplate
{
    /// <summary>
    /// Diccionario de plantillas por tipo (clave en minúscula: "texto", "multilinea", "bool",
    /// "opcion", "slider", "imagen", "html"). Se puebla desde el XAML.
    /// </summary>
    [Content]
    public Dictionary<string, IDataTemplate> Plantillas { get; } = new();

    /// <summary>
    /// Only CampoWeb items are offered to Build, so other data falls through to other templates.
    /// </summary>
    public bool Match(object data) => data is CampoWeb;

    public Control Build(object param)
    {
        if (param is not CampoWeb campo) return null;

        // El tipo determina la clave; un NUMERO con la marca de barra se pinta como deslizador.
        string clave = campo.Tipo switch
        {
            TipoCampoWeb.Multilinea => "multilinea",
            TipoCampoWeb.Html => "html",
            TipoCampoWeb.Bool => "bool",
            TipoCampoWeb.Opcion => "opcion",
            TipoCampoWeb.Imagen => "imagen",
            TipoCampoWeb.Numero when campo.EsSlider => "slider",
            _ => "texto",
        };

        // Unknown kinds or missing templates fall back to plain text. Keys use the default
        // case-sensitive comparer, so they must be lowercase. Without a "texto" entry the indexer
        // throws KeyNotFoundException.
        if (!Plantillas.TryGetValue(clave, out var plantilla))
            plantilla = Plantillas["texto"];

        // The chosen template receives the field itself as its data context.
        return plantilla.Build(param);
    }
}
