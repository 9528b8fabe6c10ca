using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Vista: variedades × días. Tocar en la rejilla una fila de ANOTADO abre su edición.
public partial class CostoCalidadView : UserControl
{
    // La fila seleccionada de la rejilla, si es de ANOTADO, se edita al tocarla.
    private void EngancharEdicionAnotado(DataGrid rejilla)
    {
        // Each call adds another handler, so hooking the same grid twice runs Editar twice per
        // tap.
        rejilla.Tapped += (_, _) =>
        {
            // Taps on other rows, or without this view model, do nothing.
            if (rejilla.SelectedItem is PartidaCalidadRow row && row.EsAnotado
                && DataContext is CostoCalidadViewModel vm)
                vm.Editar(row);
        };
    }
}
