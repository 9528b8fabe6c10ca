using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Platform.Storage;

namespace PrivoRix.Views;

public partial class DocumentosTerrenoView : UserControl
{
    public DocumentosTerrenoView() => InitializeComponent();

    // Escape cierra lo que esté abierto arriba sin salirse de la pantalla.
    private void OnCampoKeyDown(object? sender, KeyEventArgs e)
    {
        // Every other key passes through untouched.
        if (e.Key != Key.Escape) return;
        // Handled is set only when the view model reports it closed something, so an Escape with
        // nothing open keeps bubbling to outer handlers.
        if (DataContext is ViewModels.DocumentosTerrenoViewModel vm && vm.CerrarLoDeArriba()) e.Handled = true;
    }

    // El rótulo de la columna "Paso": cuando lo que se edita es un protocolo, el nombre pasa a ser
    // "Nombre del estado de avance (como se elige en las obras)" y la etiqueta de sus renglones
    // pasa de "Título del paso" a "Ítem".
    public static readonly IValueConverter RotuloNombre = new FuncValueConverter<bool, string>(esProtocolo =>
        esProtocolo ? "Nombre del estado de avance (como se elige en las obras)" : "Título del procedimiento");

    /// <summary>
    /// Bound to the same protocol flag as RotuloNombre; false keeps the procedure wording for line
    /// labels.
    /// </summary>
    public static readonly IValueConverter RotuloLinea = new FuncValueConverter<bool, string>(esProtocolo =>
        esProtocolo ? "Ítem" : "Título del paso");
}
