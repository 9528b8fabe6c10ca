using System.Collections.ObjectModel;
using Avalonia.Controls;

namespace PrivoRix.ViewModels;

/// <summary>
/// Bloque de categoría (o de obra) con sus recordatorios, como un bloque de calendario:
/// cabecera de color y debajo las notas.
///
/// Son pocos, así que un ItemsControl sencillo manda en vez del nivel de agrupación de la rejilla.
/// </summary>
public sealed class GrupoRecordatorios
{
    /// <summary>Sin categoría ni obra: no hace falta su cabecera.</summary>
    public bool VerTitulo => Titulo.Length > 0;
    /// <summary>
    /// An empty title hides the header through VerTitulo.
    /// </summary>
    public string Titulo { get; init; } = "";
    public ColorWidget Color { get; init; } = ColorWidget.Todos[1];
    /// <summary>
    /// The collection itself never changes, so bindings stay attached while items are added or
    /// removed.
    /// </summary>
    public ObservableCollection<ItemRecordatorio> Items { get; } = new();
}
