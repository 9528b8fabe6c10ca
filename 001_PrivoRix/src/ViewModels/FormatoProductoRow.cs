/*
 * Product row whose Formato is observable and editable, while Id, Nombre and Original are fixed
 * when created.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrivoRix.Services;
namespace PrivoRix.ViewModels;
public partial class FormatoProductoRow : ObservableObject
{
    public long Id { get; init; }
    [ObservableProperty] private string _formato = "";
    public string Nombre { get; init; } = "";
    public string Original { get; init; } = "";
}
