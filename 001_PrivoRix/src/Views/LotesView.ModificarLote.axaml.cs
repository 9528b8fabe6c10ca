/*
 * Handles the lot list's interactions and builds item rows in code. Handlers take the row's object
 * from the sender's Tag or DataContext, and act only when this control's DataContext is a
 * LotesViewModel. Text boxes update the lot's pack count or an item's modification type. A
 * dialog's accepted result is sent to one of three view-model operations. CrearFilaItem makes a
 * four-column row whose text and Tag come from bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using PrivoRix.Views.Dialogs;
using System;

namespace PrivoRix.Views;

public partial class LotesView : UserControl
{
    public LotesView()
    {
        InitializeComponent();
    }

    void OnToggleExpand(object? s, PointerPressedEventArgs e)
    {
        if (DataContext is LotesViewModel vm && s is Border b)
            if (b.DataContext is LoteVM lv)
                vm.ToggleExpand(lv);
    }

    // Caja: se alimenta desde la última línea SUNAT de la pieza
    void OnCajaLeave(object? s, RoutedEventArgs e)
    {
        if (s is not TextBox tb || tb.Tag is not LoteVM lv) return;
        // Commas become dots and parsing uses the invariant culture, so "12,5" gives 12.5 on any
        // machine. Unparseable or empty text leaves the lot unchanged.
        if (double.TryParse((tb.Text ?? "").Trim().Replace(",", "."),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out double v))
        {
            lv.CantidadPacksLote = v;
            // Runs only after the new count is assigned, so the price reload sees that count.
            lv.CargarPreciosEditables();
        }
    }

    void OnModTipo(object? s, RoutedEventArgs e)
    {
        if (s is not TextBox tb || tb.Tag is not LoteItem li) return;
        var txt = (tb.Text ?? "").Trim().ToLower();
        // Only the first letter counts: "Fr" gives "fraccion", "caja" gives "caja", and anything
        // else, including empty text, falls back to "linea".
        var tipo = txt.StartsWith("f") ? "fraccion"
                 : txt.StartsWith("c") ? "caja"
                 : "linea";
        // An unchanged type skips the view-model call and leaves the typed text as it is.
        if (tipo == li.TipoMod) return;
        if (DataContext is LotesViewModel vm) vm.ModificarItemLote(li, tipo);
        // Rewrites whatever was typed as the canonical label for the chosen type.
        tb.Text = tipo == "fraccion" ? "FRACC." : tipo == "caja" ? "CAJA" : "CORRED.";
    }

    void OnModificarLote(object? s, RoutedEventArgs e)
    {
        if (s is not Button btn || btn.Tag is not LoteVM lv) return;
        if (DataContext is not LotesViewModel vm) return;
        var numRaw = lv.Lote.Numero; // guardo el valor crudo de DB para el borrador
        var dlg = new ModificarLoteDialog(lv.NumeroStr, lv.Lote.Descripcion ?? "",
            vm.ListaPreciosInvNombre, lv.CliTelefono);

        // Runs when the dialog closes. Cancelled dialogs do nothing. "cambiar" and "reemplazar"
        // pick their operations, and any other value updates the lot with the edited prices.
        dlg.Closed += async (_, _) =>
        {
            if (!dlg.Aceptado) return;
            try
            {
                if (dlg.Operacion == "cambiar")
                    await vm.CambiarActivoAPendientesAsync(lv);
                else if (dlg.Operacion == "reemplazar")
                    await vm.ReemplazarLoteAsync(lv, dlg.PiezaReemplazo, dlg.MotivoReemplazo, dlg.Precios);
                else
                    await vm.ActualizarLoteAsync(lv, dlg.Precios);
            }
            catch (Exception ex) { vm.StatusText = "⚠ " + ex.Message; }
        };
        // The dialog is not modal. Its owner is null when the top level is not a Window.
        dlg.Show(TopLevel.GetTopLevel(this) as Window);
    }

    // Fila de un ítem del lote: nombre, detalle (con nota tenue), importe y botón quitar
    Border CrearFilaItem(string rutaNombre, string rutaDetalle, string rutaNota, string rutaImporte)
    {
        // Only a bottom border is drawn, so stacked rows read as separated lines.
        var fila = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 5, 0, 5)
        };
        // Bound to the resource observable, so the brush follows resource or theme changes.
        fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("BotonBorde"));

        // Columns: name sized to content, detail filling the rest, then amount and remove button.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto") };
        fila.Child = grid;

        var nombre = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        nombre[!TextBlock.TextProperty] = new Binding(rutaNombre);
        grid.Children.Add(nombre);

        var detalle = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        Grid.SetColumn(detalle, 1);
        var runDetalle = new Run();
        runDetalle[!Run.TextProperty] = new Binding(rutaDetalle);
        detalle.Inlines!.Add(runDetalle);
        // A two-space run separates the detail from the dimmed note.
        detalle.Inlines.Add(new Run { Text = "  " });
        var runNota = new Run();
        runNota[!Run.TextProperty] = new Binding(rutaNota);
        runNota.Bind(TextElement.ForegroundProperty, runNota.GetResourceObservable("TextoTenue"));
        detalle.Inlines.Add(runNota);
        grid.Children.Add(detalle);

        var importe = new TextBlock
        {
            Margin = new Thickness(10, 0, 10, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(importe, 2);
        importe[!TextBlock.TextProperty] = new Binding(rutaImporte);
        grid.Children.Add(importe);

        var quitar = new Button { Padding = new Thickness(6, 2, 6, 2) };
        Grid.SetColumn(quitar, 3);
        quitar.Classes.Add("icono");
        quitar.Classes.Add("plano");
        quitar.Classes.Add("lo-qcons");
        // An empty Binding sets Tag to the row's own DataContext item, so the button carries the
        // item it belongs to.
        quitar[!Control.TagProperty] = new Binding();
        quitar.Content = new PathIcon
        {
            Data = this.FindResource("IconQuitar") as Geometry,
            Width = 11,
            Height = 11
        };
        grid.Children.Add(quitar);

        return fila;
    }
}
