/*
 * Sets up the detail panel control and supplies a template producing a uniform grid whose column
 * count comes from bound data.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Styling;

namespace PrivoRix.Views;

public partial class PanelDetalle : UserControl
{
    public PanelDetalle()
    {
        InitializeComponent();
    }

    private static ITemplate<Panel?> CreateColumnasPanel()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            var grid = new UniformGrid();
            // Resolved against the grid's inherited data context, so columns follow its Columnas
            // value.
            grid.Bind(UniformGrid.ColumnsProperty, new Binding("Columnas"));
            return grid;
        });
    }
}
