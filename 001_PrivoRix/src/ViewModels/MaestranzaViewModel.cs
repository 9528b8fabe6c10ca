using Avalonia.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Data;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Maestranza del Terreno. La pantalla ordena su contenido en cinco pestañas:
/// órdenes, por etapa, revisiones, producción y análisis.
/// </summary>
public class MaestranzaViewModel : GestionTerrenoViewModel
{
    /// <summary>
    /// Tab indices are zero-based and follow the order listed in the summary; the selected-tab
    /// index is expected to match these values.
    /// </summary>
    public const int PestaniaOrdenes = 0;
    public const int PestaniaPorEtapa = 1;
    public const int PestaniaRevisiones = 2;
    public const int PestaniaProduccion = 3;
    public const int PestaniaAnalisis = 4;
}
