/*
 * Builds the cell contents for this view's data grids and passes a selected incident or meter row
 * to the EnergiaSeguridadViewModel. Each template factory returns a FuncDataTemplate whose
 * controls bind to the row object that the grid supplies as the cell's data context. The grids
 * themselves and the click handling are wired up outside these methods, and the row-opening
 * helpers do nothing until a view model is the DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class EnergiaSeguridadView : UserControl
{
    private void InitializeComponent() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Does nothing when there is no selection, the selected item is not an IncidenteRow, or the
    /// DataContext is not the expected view model.
    /// </summary>
    private void AbrirIncidenteSeleccionado(DataGrid gridIncidentes)
    {
        if (gridIncidentes.SelectedItem is IncidenteRow fila && DataContext is EnergiaSeguridadViewModel vm)
            vm.AbrirIncidente(fila);
    }

    private void AbrirMedidorSeleccionado(DataGrid gridMedidores)
    {
        if (gridMedidores.SelectedItem is MedidorRow fila && DataContext is EnergiaSeguridadViewModel vm)
            vm.AbrirMedidor(fila);
    }

    /// <summary>
    /// Both paths are binding paths resolved on each row, so rutaColor must name a brush-compatible
    /// property rather than a literal colour. Alignment is only overridden when a value is passed,
    /// leaving the TextBlock default otherwise.
    /// </summary>
    private static FuncDataTemplate<object> CeldaTexto(string rutaTexto, string rutaColor, bool seminegrita = false, HorizontalAlignment? horizontal = null)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var texto = new TextBlock
            {
                Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            texto.Bind(TextBlock.TextProperty, new Binding(rutaTexto));
            texto.Bind(TextBlock.ForegroundProperty, new Binding(rutaColor));
            if (seminegrita)
                texto.FontWeight = FontWeight.SemiBold;
            if (horizontal.HasValue)
                texto.HorizontalAlignment = horizontal.Value;
            return texto;
        });
    }

    private static FuncDataTemplate<object> CeldaBotonLecturas()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var boton = new Button
            {
                Padding = new Thickness(8, 3, 8, 3),
                Margin = new Thickness(4, 2, 4, 2),
                Content = new TextBlock { Text = "Lecturas", FontSize = 11.5 }
            };
            boton.Classes.Add("azul");
            boton.Classes.Add("es-med");
            // An empty Binding takes the whole data context, so Tag holds the row object and a
            // click can find out which row the button belongs to.
            boton.Bind(Control.TagProperty, new Binding());
            return boton;
        });
    }

    /// <summary>
    /// This is an instance method because FindResource searches from this view's resources upward.
    /// Static CeldaTexto needs no such lookup.
    /// </summary>
    private FuncDataTemplate<object> CeldaBotonAbrirIncidente()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var boton = new Button
            {
                Padding = new Thickness(7, 3, 7, 3),
                Margin = new Thickness(4, 2, 4, 2),
                Content = new PathIcon
                {
                    Data = this.FindResource("IconEditar") as Geometry,
                    Width = 12,
                    Height = 12
                }
            };
            boton.Classes.Add("icono");
            boton.Classes.Add("plano");
            boton.Classes.Add("es-inc");
            boton.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(boton, "Abrir");
            return boton;
        });
    }

    private FuncDataTemplate<object> CeldaBotonQuitarLectura()
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var boton = new Button
            {
                Padding = new Thickness(6, 2, 6, 2),
                Margin = new Thickness(4, 2, 4, 2),
                Content = new PathIcon
                {
                    Data = this.FindResource("IconQuitar") as Geometry,
                    Width = 11,
                    Height = 11
                }
            };
            boton.Classes.Add("icono");
            boton.Classes.Add("plano");
            // The es-quitar-l class sets this button apart from the es-inc and es-med buttons,
            // which otherwise share the same Tag setup.
            boton.Classes.Add("es-quitar-l");
            boton.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(boton, "Quitar (fue un error)");
            return boton;
        });
    }
}
