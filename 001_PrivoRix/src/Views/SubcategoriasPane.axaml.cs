/*
 * Sets up the Tabla grid so inactive CatRow rows get the "Deposito" class.
 */
using Avalonia.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class SubcategoriasPane : UserControl
    {
        public SubcategoriasPane()
        {
            InitializeComponent();

            Tabla.MakeReadOnlyCellsSelectable();
            Tabla.RowTheme(
                classify: f => f is CatRow { Inactiva: true } ? "Deposito" : null,
                floreo: "Saltos");
            // Tapping a CatRow row opens it for editing in the CategoriasViewModel.
            Tabla.OnRowTapped(o => { if (o is CatRow f) (DataContext as CategoriasViewModel)?.EditarSubcategoria(f); });
        }
    }
}
