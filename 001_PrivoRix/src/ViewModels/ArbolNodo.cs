/*
 * Node of a tree of categories and subcategories, plus an "all" node; the node's kind is derived
 * from its flags and ids, and Hijos holds child nodes.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Models;

namespace PrivoRix.ViewModels;

public partial class ArbolNodo : ObservableObject
{
    [ObservableProperty] private bool _expandido;
    [ObservableProperty] private bool _seleccionado;

    public bool EsTodos { get; init; }
    public long CategoriaId { get; init; }
    public long SubcategoriaId { get; init; }
    /// <summary>
    /// A node counts as a category only when it is not the "all" node and has no subcategory id.
    /// </summary>
    public bool EsCategoria => !EsTodos && SubcategoriaId == 0;
    public bool EsSubcategoria => SubcategoriaId != 0;
    public string Nombre { get; init; } = "";
    public ObservableCollection<ArbolNodo> Hijos { get; } = new();
}
