/*
 * Builds the ranking report table in code: a header row, then for each employee a summary row, a
 * block of article rows that can be opened or closed, and a separator. The header and every row
 * share the column layout "110, *, 80, 100, 90, 110", so cells line up vertically. GenerarFilas
 * reads Resultado and rebuilds the whole panel. Each toggle button flips its employee's Expandido
 * flag and calls GenerarFilas again, so the open or closed state lives on the model objects and
 * survives each rebuild. A separate template factory builds a bound version of the article row.
 */
using Avalonia.Controls;
using PrivoRix.Models;

namespace PrivoRix.Views;

// Code-behind de la vista de reporte: construye las filas del ranking dinámicamente.
// Se hace en C# (no en XAML) porque el ItemsControl dentro del DataTemplate resultaba
// en blanco aunque los datos estuvieran bien cargados.
public partial class ReporteRankingVendedorView : UserControl
{
    // Construye la fila de encabezado una sola vez.
    private void ConstruirEncabezado()
    {
        // Clearing first keeps repeated calls from stacking duplicate header cells.
        grdEncabezado.Children.Clear();
        var gris = (Avalonia.Media.IBrush)this.FindResource("TextoTenue")!;
        AgregarCelda(grdEncabezado, 0, "Empleado", gris, negrita: true);
        // Column 1 has no heading because in employee rows it holds the expand/collapse button.
        AgregarCelda(grdEncabezado, 1, "", gris, negrita: true);
        // Numeric columns 2 to 5 are right-aligned so the figures line up under their headings.
        AgregarCelda(grdEncabezado, 2, "Cant. Ped.", gris, negrita: true, der: true);
        AgregarCelda(grdEncabezado, 3, "Imp. Ped.", gris, negrita: true, der: true);
        AgregarCelda(grdEncabezado, 4, "Cant. Falt.", gris, negrita: true, der: true);
        AgregarCelda(grdEncabezado, 5, "Imp. Falt.", gris, negrita: true, der: true);
    }

    // Construye las filas de empleados con sus artículos desplegables.
    private void GenerarFilas()
    {
        var pnl = this.pnlFilas;
        // If the named panel is not available, nothing is built.
        if (pnl == null) return;
        // Each call rebuilds from scratch, which lets the toggle handler call this method again
        // without duplicating rows.
        pnl.Children.Clear();
        var resultado = vm.Resultado;
        // With no result loaded, the panel stays empty after the clear.
        if (resultado == null) return;
        var colTenue = (Avalonia.Media.IBrush)this.FindResource("TextoTenue")!;
        var colOscuro = (Avalonia.Media.IBrush)this.FindResource("TextoOscuro")!;

        foreach (var e in resultado.Empleados)
        {
            // --- Fila del empleado ---
            var gridEmp = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110, *, 80, 100, 90, 110"),
                Margin = new Avalonia.Thickness(0, 4, 0, 4),
                Height = 36,
            };
            // The employee name goes in the fixed 110-wide first column.
            AgregarCelda(gridEmp, 0, e.NombreEmpleado, colOscuro, negrita: true);
            var btnToggle = new Button
            {
                Width = 24, Height = 24, Padding = new Avalonia.Thickness(0),
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Background = Avalonia.Media.Brushes.Transparent,
                BorderThickness = new Avalonia.Thickness(0),
                FontSize = 11,
                Content = e.Expandido ? "^" : "v",
            };
            // The lambda captures this employee. Flipping Expandido and rebuilding redraws the
            // arrow ("^" when open, "v" when closed) and shows or hides that employee's articles.
            btnToggle.Click += (_, _) => { e.Expandido = !e.Expandido; GenerarFilas(); };
            Grid.SetColumn(btnToggle, 1);
            gridEmp.Children.Add(btnToggle);
            AgregarCelda(gridEmp, 2, e.DisplayCantPedidos, colOscuro, der: true);
            AgregarCelda(gridEmp, 3, e.DisplayImpTotal, colOscuro, der: true);
            AgregarCelda(gridEmp, 4, e.DisplayCantFaltantes, colOscuro, der: true);
            // Only the pending-amount column is bold, which matches the article rows below.
            AgregarCelda(gridEmp, 5, e.DisplayImpTotalFaltantes, colOscuro, der: true, negrita: true);
            pnl.Children.Add(gridEmp);

            // --- Bloque de detalle: artículos ---
            var gridArt = new ItemsControl();
            if (e.Expandido)
            {
                foreach (var a in e.Articulos)
                {
                    var fila = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("110, *, 80, 100, 90, 110"),
                        Margin = new Avalonia.Thickness(0, 2, 0, 2),
                        Height = 30,
                    };
                    // Article rows leave column 0 empty, so article names sit under the toggle
                    // column, indented from the employee name.
                    AgregarCelda(fila, 1, a.NombreArticulo, colTenue);
                    AgregarCelda(fila, 2, a.DisplayCantidad, colTenue, der: true);
                    AgregarCelda(fila, 3, a.DisplayImporte, colTenue, der: true);
                    AgregarCelda(fila, 4, a.DisplayCantidadPendiente, colTenue, der: true);
                    AgregarCelda(fila, 5, a.DisplayImportePendiente, colTenue, der: true, negrita: true);
                    gridArt.Items.Add(fila);
                }
            }
            // The detail block is added even when collapsed and empty, so each employee adds three
            // children: summary row, detail block and separator.
            pnl.Children.Add(gridArt);
            pnl.Children.Add(new Avalonia.Controls.Separator { Margin = new Avalonia.Thickness(0, 4, 0, 4) });
        }
    }

    // Plantilla de la fila de artículo: borde superior suave y seis columnas enlazadas.
    private static Avalonia.Controls.Templates.FuncDataTemplate<object> CrearPlantillaArticulo()
    {
        // Both factory arguments are ignored. Each cell gets its text from bindings against the
        // data context of the generated item.
        return new Avalonia.Controls.Templates.FuncDataTemplate<object>((_, _) =>
        {
            var borde = new Border
            {
                BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
                Padding = new Avalonia.Thickness(0, 4, 0, 4),
            };
            // GetResourceObservable keeps the brush bound to the resource, so the border follows
            // later changes to LineaSuave instead of keeping a one-time value.
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110, *, 80, 100, 90, 110"),
            };
            borde.Child = grid;

            // The article code sits in column 0 and is trimmed with an ellipsis when it is wider
            // than 110.
            var txtCodigo = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("CodigoArticulo"),
                FontSize = 12,
                TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            };
            txtCodigo.Bind(TextBlock.ForegroundProperty, txtCodigo.GetResourceObservable("TextoTenue"));
            grid.Children.Add(txtCodigo);

            // Unlike the code, the name wraps. Its right margin of 8 keeps it off the amount in
            // column 2.
            var txtNombre = new TextBlock
            {
                [!TextBlock.TextProperty] = new Avalonia.Data.Binding("NombreArticulo"),
                FontSize = 12,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Margin = new Avalonia.Thickness(0, 0, 8, 0),
            };
            Grid.SetColumn(txtNombre, 1);
            grid.Children.Add(txtNombre);

            grid.Children.Add(CrearCeldaDerecha(2, "DisplayCantidad", negrita: false));
            grid.Children.Add(CrearCeldaDerecha(3, "DisplayImporte", negrita: false));
            grid.Children.Add(CrearCeldaDerecha(4, "DisplayCantidadPendiente", negrita: false));
            // Bold is used only for the pending amount, as in GenerarFilas.
            grid.Children.Add(CrearCeldaDerecha(5, "DisplayImportePendiente", negrita: true));

            return borde;
        });
    }

    /// <summary>
    /// Builds a 12-point TextBlock bound to the given property. For example, (5,
    /// "DisplayImportePendiente", true) gives a SemiBold cell in the last column.
    /// </summary>
    private static TextBlock CrearCeldaDerecha(int columna, string propiedad, bool negrita)
    {
        var txt = new TextBlock
        {
            [!TextBlock.TextProperty] = new Avalonia.Data.Binding(propiedad),
            FontSize = 12,
        };
        // No alignment is set here. It is left to whatever style targets the "der" class.
        txt.Classes.Add("der");
        if (negrita)
            txt.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        Grid.SetColumn(txt, columna);
        return txt;
    }
}
