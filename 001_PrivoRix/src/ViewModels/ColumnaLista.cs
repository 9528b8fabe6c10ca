using CommunityToolkit.Mvvm.ComponentModel;

namespace PrivoRix.ViewModels;

/// <summary>
/// Una columna de una lista: su clave, su etiqueta, el tipo de campo y, para los menús, sus
/// opciones.
/// </summary>
public record ColumnaLista(string Clave, string Etiqueta, TipoCampoWeb Tipo = TipoCampoWeb.Texto,
    string[]? Opciones = null);
