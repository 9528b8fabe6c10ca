/*
 * Builds the view for each CampoWeb by mapping its Tipo to a string key and using the template
 * stored under that key in Plantillas.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Avalonia.Metadata;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    /// <summary>
    /// Elige la vista de un campo web por su <see cref="TipoCampoWeb"/>.
    /// </summary>
    public class SelectorCampoWeb : IDataTemplate
    {
        /// <summary>
        /// Filled from the markup content; its keys must match the strings produced in Build.
        /// </summary>
        [Content]
        public Dictionary<string, IDataTemplate> Plantillas { get; } = new Dictionary<string, IDataTemplate>();

        public bool Match(object data) => data is CampoWeb;

        public Control? Build(object? param)
        {
            if (param is not CampoWeb campo) return null;

            // A Numero field that is not a slider, and any other type, gets the texto key.
            var clave = campo.Tipo switch
            {
                TipoCampoWeb.Multilinea => "multilinea",
                TipoCampoWeb.Html => "html",
                TipoCampoWeb.Bool => "bool",
                TipoCampoWeb.Opcion => "opcion",
                TipoCampoWeb.Imagen => "imagen",
                TipoCampoWeb.Numero when campo.EsSlider => "slider",
                _ => "texto",
            };
            // A missing key falls back to texto; if texto is missing too, the indexer throws
            // KeyNotFoundException.
            return Plantillas.TryGetValue(clave, out var plantilla) ? plantilla.Build(param) : Plantillas["texto"].Build(param);
        }
    }
}
