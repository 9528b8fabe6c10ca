using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>Una casilla del panel «Filtrar por»: el filtro de categoría o el de obra.</summary>
public sealed partial class FichaRecordatorio : ObservableObject
{
    public string Clave { get; init; } = "";
    public string Nombre { get; init; } = "";
    /// <summary>Clave del recurso con la geometría del icono.</summary>
    public string Icono { get; init; } = "IconCalendario";
    public ColorWidget Color { get; init; } = ColorWidget.Todos[1];

    /// <summary>La geometría del icono, resuelta contra los recursos de la aplicación.</summary>
    public Geometry? Geometria
    {
        get
        {
            object? recurso = null;
            // The geometry is looked up again on every read. It is null when there is no running
            // application, the key is missing, or the resource is not a Geometry.
            return Application.Current?.TryGetResource(Icono, null, out recurso) == true
                ? recurso as Geometry : null;
        }
    }

    /// <summary>
    /// The generated property raises change notifications for the count shown on the entry.
    /// </summary>
    [ObservableProperty] private int _cuenta;

    [ObservableProperty] private bool _elegida;
}
