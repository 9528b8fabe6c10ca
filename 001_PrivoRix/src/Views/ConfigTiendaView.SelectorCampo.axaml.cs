/*
 * Builds the data templates that the store configuration view uses for web fields, groups and
 * lists. A selector holds one template for each field kind, registered under a string key. Groups
 * and lists get their own typed templates. Each template calls a builder that creates a new
 * control.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ConfigTiendaView : UserControl
{
    /// <summary>
    /// Each call returns a new selector with its own seven entries.
    /// </summary>
    private static SelectorCampoWeb CrearSelectorCampo()
    {
        var selector = new SelectorCampoWeb();
        // The lambdas ignore the item passed in, so every field of one kind gets a control built
        // the same way.
        selector.Plantillas.Add("texto", new FuncDataTemplate<CampoWeb>((campo, _) => CrearPlantillaTexto()));
        selector.Plantillas.Add("slider", new FuncDataTemplate<CampoWeb>((campo, _) => CrearPlantillaSlider()));
        selector.Plantillas.Add("multilinea", new FuncDataTemplate<CampoWeb>((campo, _) => CrearPlantillaMultilinea()));
        selector.Plantillas.Add("html", new FuncDataTemplate<CampoWeb>((campo, _) => CrearPlantillaHtml()));
        selector.Plantillas.Add("bool", new FuncDataTemplate<CampoWeb>((campo, _) => CrearPlantillaBool()));
        selector.Plantillas.Add("opcion", new FuncDataTemplate<CampoWeb>((campo, _) => CrearPlantillaOpcion()));
        selector.Plantillas.Add("imagen", new FuncDataTemplate<CampoWeb>((campo, _) => CrearPlantillaImagen()));
        return selector;
    }

    private static IDataTemplate CrearPlantillaGrupo()
    {
        return new FuncDataTemplate<GrupoWeb>((grupo, _) => CrearContenidoGrupo());
    }

    private static IDataTemplate CrearPlantillaLista()
    {
        return new FuncDataTemplate<ListaWeb>((lista, _) => CrearContenidoLista());
    }
}
