using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

// Las piezas de cada fila de las pestañas del plan maestro: el rótulo a la izquierda (250 de ancho,
// igual que el encabezado de las semanas) y una celda por semana (106 de ancho mínimo, con 6 de
// margen derecho, igual que la clase "sem" del encabezado).
public partial class MrpIIView
{
    private static Panel? PanelSemanas() => new StackPanel { Orientation = Orientation.Horizontal };

    private static Control? CeldaSemana()
    {
        var t = new TextBlock();
        t.Classes.Add("sem");
        t.Bind(TextBlock.TextProperty, new Binding("."));
        return t;
    }

    private static Panel? PanelEncabezadoPlan() => PanelSemanas();
    private static Control? CeldaEncabezadoPlan() => CeldaSemana();
    private static Panel? PanelEncabezadoMateriales() => PanelSemanas();
    private static Control? CeldaEncabezadoMateriales() => CeldaSemana();
    private static Panel? PanelEncabezadoCapacidad() => PanelSemanas();
    private static Control? CeldaEncabezadoCapacidad() => CeldaSemana();

    private static TextBlock Enlazado(string ruta, double tam = 12, bool negrita = false, string? clase = null)
    {
        var t = new TextBlock { FontSize = tam, TextWrapping = TextWrapping.Wrap };
        if (negrita) t.FontWeight = FontWeight.SemiBold;
        if (clase != null) t.Classes.Add(clase);
        t.Bind(TextBlock.TextProperty, new Binding(ruta));
        return t;
    }

    // Una fila: el rótulo y las celdas de la semana.
    private static Grid Fila(Control rotulo, IDataTemplate celda)
    {
        var celdas = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(PanelSemanas),
            ItemTemplate = celda,
        };
        celdas.Bind(ItemsControl.ItemsSourceProperty, new Binding("Celdas"));
        Grid.SetColumn(celdas, 1);
        rotulo.Margin = new Thickness(0, 0, 10, 0);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("250,*"),
            Margin = new Thickness(0, 0, 14, 8),
            Children = { rotulo, celdas }
        };
    }

    private Control FilaPlan()
    {
        var estrategia = new ComboBox { DisplayMemberBinding = new Binding("Nombre"), MinWidth = 180, Margin = new Thickness(0, 4, 0, 0) };
        estrategia.Bind(ItemsControl.ItemsSourceProperty, new Binding("EstrategiasOpciones"));
        estrategia.Bind(Avalonia.Controls.Primitives.SelectingItemsControl.SelectedItemProperty, new Binding("Estrategia") { Mode = BindingMode.TwoWay });
        var rotulo = new StackPanel { Children = { Enlazado("Nombre", 13, true), Enlazado("Linea", 11, clase: "hint"), estrategia } };

        return Fila(rotulo, new FuncDataTemplate<PlanCelda>((_, _) =>
        {
            var caja = new TextBox { TextAlignment = TextAlignment.Right };
            caja.Classes.Add("pm-celda");
            caja.Bind(TextBox.TextProperty, new Binding("Texto") { Mode = BindingMode.TwoWay });
            caja.Bind(TextBox.BackgroundProperty, new Binding("Fondo"));
            caja.Bind(ToolTip.TipProperty, new Binding("Ayuda"));
            return new StackPanel
            {
                MinWidth = 106, Margin = new Thickness(0, 0, 6, 0),
                Children = { caja, Enlazado("Detalle", 10.5, clase: "hint") }
            };
        }));
    }

    private static Control FilaMaterial()
    {
        var rotulo = new StackPanel { Children = { Enlazado("Nombre", 13, true), Enlazado("Detalle", 11, clase: "hint") } };
        return Fila(rotulo, new FuncDataTemplate<MaterialCelda>((_, _) =>
        {
            var proyectado = Enlazado("ProyectadoTxt", 12.5, true);
            proyectado.TextAlignment = TextAlignment.Center;
            proyectado.Bind(TextBlock.ForegroundProperty, new Binding("Fg"));
            var mov = Enlazado("Movimiento", 10.5, clase: "hint");
            mov.TextAlignment = TextAlignment.Center;
            var pedir = Enlazado("PedirTxt", 10.5, true);
            pedir.TextAlignment = TextAlignment.Center;
            pedir.Bind(Visual.IsVisibleProperty, new Binding("HayPedir"));
            return new StackPanel { MinWidth = 106, Margin = new Thickness(0, 0, 6, 0), Children = { proyectado, mov, pedir } };
        }));
    }

    private static Control FilaCapacidad()
    {
        var punto = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center };
        punto.Bind(Border.BackgroundProperty, new Binding("Pincel"));
        var rotulo = new StackPanel
        {
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Children = { punto, Enlazado("Centro", 13, true) } },
                Enlazado("Detalle", 11, clase: "hint")
            }
        };
        return Fila(rotulo, new FuncDataTemplate<CapacidadCelda>((_, _) =>
        {
            var uso = Enlazado("UsoTxt", 12.5, true);
            uso.TextAlignment = TextAlignment.Center;
            uso.Bind(TextBlock.ForegroundProperty, new Binding("Fg"));
            var horas = Enlazado("HorasTxt", 10.5, clase: "hint");
            horas.TextAlignment = TextAlignment.Center;
            var celda = new Border
            {
                MinWidth = 106, Margin = new Thickness(0, 0, 6, 0), CornerRadius = new CornerRadius(6), Padding = new Thickness(4),
                Child = new StackPanel { Children = { uso, horas } }
            };
            celda.Bind(Border.BackgroundProperty, new Binding("Fondo"));
            return celda;
        }));
    }

    private static Control CeldaColoreada(string texto, string color, HorizontalAlignment alineacion = HorizontalAlignment.Left)
    {
        var t = Enlazado(texto, 12, true);
        t.TextWrapping = TextWrapping.NoWrap;
        t.Margin = new Thickness(8, 0, 8, 0);
        t.VerticalAlignment = VerticalAlignment.Center;
        t.HorizontalAlignment = alineacion;
        t.Bind(TextBlock.ForegroundProperty, new Binding(color));
        return t;
    }

    private static Control CeldaMargen() => CeldaColoreada("Margen", "MargenFg", HorizontalAlignment.Right);
    private static Control CeldaEstado() => CeldaColoreada("EstadoTxt", "EstadoFg");
    private static Control CeldaError() => CeldaColoreada("Error", "ErrorFg", HorizontalAlignment.Right);

    private static Control CeldaLinea()
    {
        var punto = new Border { Width = 10, Height = 10, CornerRadius = new CornerRadius(5), VerticalAlignment = VerticalAlignment.Center };
        punto.Bind(Border.BackgroundProperty, new Binding("Pincel"));
        var nombre = Enlazado("Linea", 12, true);
        nombre.VerticalAlignment = VerticalAlignment.Center;
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new Thickness(8, 0, 8, 0), Children = { punto, nombre } };
    }
}
