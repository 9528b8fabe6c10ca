using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Controls;
using PrivoRix.ViewModels;
using UserControl = Avalonia.Controls.UserControl;

namespace PrivoRix.Views;

/// <summary>
/// Habilidades — pivot interactivo por habilidad y por turno: quién está
/// habilitado, quién entrena y quién cubre cada turno. Columnas de personas
/// + paneles de turnos anclados a la izquierda.
/// </summary>
public partial class HabilidadesView : UserControl
{
    /// <summary>Panel horizontal para las listas de chips.</summary>
    internal static readonly FuncTemplate<Panel?> PanelChips =
        new(() => new StackPanel { Orientation = Orientation.Horizontal });

    /// <summary>
    /// Teclado: ↵ edita el turno seleccionado · F9 "blindar" (las habilidades
    /// vitales de los turnos con riesgo) · Ctrl+C copia el resumen del turno ·
    /// Ctrl+B baraja entrenamientos (repite para otra combinación) · F5 recalcula.
    /// </summary>
    public HabilidadesView()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because the named grid and scroll viewers only exist
        // once the XAML is loaded.
        Hermanadas(this.FindControl<DataGrid>("TurnosGrid")!);
        KeyDown += (_, e) =>
        {
            // Keys do nothing until the DataContext is the view model.
            if (DataContext is not HabilidadesViewModel vm) return;
            // HasFlag also matches when other modifiers are held, so Ctrl+Shift+C still copies.
            var ctrl = e.KeyModifiers.HasFlag(KeyModifiers.Control);
            // Enter is consumed even with no selected shift.
            if (e.Key == Key.Enter) { if (vm.TurnoSel != null) vm.EditarTurnoCommand.Execute(vm.TurnoSel); e.Handled = true; }
            else if (e.Key == Key.F9) { vm.BlindarCommand.Execute(null); e.Handled = true; }
            else if (ctrl && e.Key == Key.C && vm.TurnoSel != null) { vm.CopiarTurnoCommand.Execute(vm.TurnoSel); e.Handled = true; }
            else if (ctrl && e.Key == Key.B) { vm.AleatorizarCommand.Execute(null); e.Handled = true; }
            else if (e.Key == Key.F5) { vm.RecalcularCommand.Execute(null); e.Handled = true; }
        };
    }
    /// <summary>
    /// Sincroniza el desplazamiento de las tres rejillas y, con doble clic en un
    /// turno, lo abre en el editor.
    /// </summary>
    /// <param name="tt">la rejilla de turnos.</param>
    private void Hermanadas(DataGrid tt)
    {
        // Las tres rejillas (enc|celdas|nombres) se mueven con bucle de guarda.
        var celdas = this.FindControl<ScrollViewer>("TablaScroll");
        var nombres = this.FindControl<ScrollViewer>("NombresScroll");
        var enc = this.FindControl<ScrollViewer>("EncScroll");
        // Setting one viewer's Offset raises ScrollChanged on that viewer, which would push the
        // offset back and loop; this flag makes the handlers ignore the changes they cause
        // themselves.
        var moviendo = false;

        celdas.ScrollChanged += (_, _) =>
        {
            if (moviendo) return;
            moviendo = true;
            // The header follows only the horizontal offset and the names only the vertical one,
            // so each stays pinned on its other axis.
            enc.Offset = new Vector(celdas.Offset.X, 0);
            nombres.Offset = new Vector(0, celdas.Offset.Y);
            moviendo = false;
        };
        nombres.ScrollChanged += (_, _) =>
        {
            if (moviendo) return;
            moviendo = true;
            // Keep the cells' horizontal position and take only the vertical offset from the
            // names.
            celdas.Offset = new Vector(celdas.Offset.X, nombres.Offset.Y);
            moviendo = false;
        };
        enc.ScrollChanged += (_, _) =>
        {
            if (moviendo) return;
            moviendo = true;
            // Keep the cells' vertical position and take only the horizontal offset from the
            // header.
            celdas.Offset = new Vector(enc.Offset.X, celdas.Offset.Y);
            moviendo = false;
        };

        // Acts on the selected row, not on the point tapped; without a selection nothing opens.
        tt.DoubleTapped += (_, _) =>
        {
            if (tt.SelectedItem is TurnoRow tr && DataContext is HabilidadesViewModel vm)
                vm.EditarTurno(tr);
        };
    }
}

/// <summary>Chip de una persona en la lista de un turno: franja de color, nombre, etiqueta y la casilla «Exige».</summary>
internal class HabChip : StackPanel
{
    public HabChip()
    {
        // The fixed width keeps chips the same size, so a long name wraps to two lines and then
        // ends in an ellipsis.
        Width = 118;
        Spacing = 3;
        Margin = new Thickness(0, 0, 4, 8);
        Children.Add(new Border
        {
            Height = 4, CornerRadius = new CornerRadius(2),
            [!Border.BackgroundProperty] = new Binding("Diana"),
        });
        Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Nombre"), FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap, MaxLines = 2,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,   // puntos suspensivos si aprieta
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center,
        });
        Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Tag"),
            [!TextBlock.ForegroundProperty] = new Binding("FgTag"), FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        // IsChecked binds two-way by default, so ticking the box writes Exige back to the item.
        Children.Add(new CheckBox
        {
            [!ToggleButton.IsCheckedProperty] = new Binding("Exige"), Content = "Exige", FontSize = 11.5,
            HorizontalAlignment = HorizontalAlignment.Center,
            [ToolTip.TipProperty] = "Solo empieza quien está habilitado (aprendiz o más)",
        });
    }
}

/// <summary>Fila de una persona: avatar, nombre y «puesto · sabe …».</summary>
internal class HabFila : Grid
{
    public HabFila()
    {
        Height = 38;
        Margin = new Thickness(0, 0, 8, 4);
        ColumnDefinitions = new ColumnDefinitions("Auto,*");
        // The 32-pixel avatar fits inside the 38-pixel row height.
        Children.Add(new Avatar
        {
            Tamano = 32,
            [!Avatar.FotoProperty] = new Binding("Foto"),
            [!Avatar.InicialesProperty] = new Binding("Iniciales"),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        });

        var texto = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Spacing = 1 };
        Grid.SetColumn(texto, 1);
        texto.Children.Add(new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Nombre"), FontWeight = FontWeight.SemiBold,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        });
        var detalle = new TextBlock
        {
            FontSize = 11.5,
            TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
        };
        detalle.Classes.Add("label");
        // Builds e.g. Puesto "Cabo", Sabe "radio" into "Cabo · sabe radio".
        detalle.Inlines!.Add(new Run { [!Run.TextProperty] = new Binding("Puesto") });
        detalle.Inlines.Add(new Run(" · sabe "));
        detalle.Inlines.Add(new Run { [!Run.TextProperty] = new Binding("Sabe") });
        texto.Children.Add(detalle);
        Children.Add(texto);
    }
}
