/*
 * Builds the pieces for the grid columns of the HACCP view: a tap handler that opens the selected
 * hazard row, and cell templates for coloured text, an icon button that opens a row, a close
 * button that can be hidden, and a check box. Each template factory returns a FuncDataTemplate
 * whose lambda creates a new control for every cell. Binding paths in these templates resolve
 * against that row's item. Both button templates put the row item in Tag, so the row can be read
 * back from the button.
 */
#nullable disable
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class HaccpView : global::Avalonia.Controls.UserControl
{
    /// <summary>
    /// The returned handler keeps a reference to the grid it was built for, so each grid needs its
    /// own handler.
    /// </summary>
    private EventHandler<TappedEventArgs> CrearAbrirPeligro(DataGrid t)
    {
        return (sender, e) =>
        {
            // Taps do nothing when no row is selected, when the selection is not a PeligroRow, or
            // when the DataContext is not a HaccpViewModel.
            if (t.SelectedItem is PeligroRow fila && DataContext is HaccpViewModel vm)
                vm.AbrirPeligro(fila);
        };
    }

    private static FuncDataTemplate<object> PlantillaTextoColor(string rutaTexto, string rutaColor, HorizontalAlignment? alineacion = null)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding(rutaTexto));
            texto.Bind(TextBlock.ForegroundProperty, new Binding(rutaColor));
            texto.FontWeight = FontWeight.SemiBold;
            texto.Margin = new Thickness(8, 0, 8, 0);
            // When alineacion is null, the TextBlock keeps its default horizontal alignment.
            if (alineacion.HasValue)
                texto.HorizontalAlignment = alineacion.Value;
            texto.VerticalAlignment = VerticalAlignment.Center;
            return texto;
        });
    }

    private FuncDataTemplate<object> PlantillaBotonAbrir(string clase)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var boton = new Button();
            boton.Classes.Add("icono");
            boton.Classes.Add("plano");
            boton.Classes.Add(clase);
            // A Binding with no path binds Tag to the whole row item.
            boton.Bind(Control.TagProperty, new Binding());
            boton.Padding = new Thickness(7, 3, 7, 3);
            boton.Margin = new Thickness(4, 2, 4, 2);
            ToolTip.SetTip(boton, "Abrir");
            boton.Content = new PathIcon
            {
                Data = this.FindResource("IconEditar") as Geometry,
                Width = 12,
                Height = 12
            };
            return boton;
        });
    }

    private static FuncDataTemplate<object> PlantillaBotonCerrar(string rutaVisible)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var boton = new Button();
            boton.Classes.Add("azul");
            boton.Classes.Add("hc-desv");
            boton.Bind(Control.TagProperty, new Binding());
            boton.Padding = new Thickness(8, 3, 8, 3);
            boton.Margin = new Thickness(4, 2, 4, 2);
            // The button is shown or hidden by the row property at rutaVisible.
            boton.Bind(Visual.IsVisibleProperty, new Binding(rutaVisible));
            boton.Content = new TextBlock
            {
                Text = "Cerrar",
                FontSize = 11.5
            };
            return boton;
        });
    }

    private static FuncDataTemplate<object> PlantillaCasilla(string rutaMarcado)
    {
        return new FuncDataTemplate<object>((_, _) =>
        {
            var casilla = new CheckBox();
            casilla.Bind(ToggleButton.IsCheckedProperty, new Binding(rutaMarcado));
            casilla.HorizontalAlignment = HorizontalAlignment.Center;
            return casilla;
        });
    }
}
