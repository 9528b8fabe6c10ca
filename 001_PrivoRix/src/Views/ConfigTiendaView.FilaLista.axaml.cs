/*
 * Builds in code one row of an editable list: four value columns, each a Panel holding alternative
 * editors, followed by move and remove buttons. Editor values bind to the row item. Visibility
 * flags come from the enclosing ItemsControl's data context, and commands come from the enclosing
 * UserControl's. The constructor also ensures the SQLite table EstilosProducto has an Ocultar
 * column.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PrivoRix.Services;

namespace PrivoRix.Views;

public partial class ConfigTiendaView : UserControl
{
    public ConfigTiendaView()
    {
        InitializeComponent();
        using var comando = DbService.Connection.CreateCommand();
        comando.CommandText = "PRAGMA table_info(EstilosProducto)";
        using (var lector = comando.ExecuteReader())
        {
            while (lector.Read()) if (lector.GetString(1)=="Ocultar") return;
        }
        using var alter = DbService.Connection.CreateCommand();
        // Through the DEFAULT, existing rows read 0 for the new column.
        alter.CommandText = "ALTER TABLE EstilosProducto ADD COLUMN Ocultar INTEGER DEFAULT 0";
        alter.ExecuteNonQuery();
    }

    /// <summary>
    /// Resolves against the data context of the nearest ItemsControl in the logical tree, which is
    /// the list's object rather than the row item. Flags such as Col1EsTexto therefore apply to
    /// every row alike.
    /// </summary>
    private static Binding DeLista(string propiedad) => new Binding("DataContext." + propiedad)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(ItemsControl),
            Tree = TreeType.Logical
        }
    };

    /// <summary>
    /// Same lookup, but it stops at the nearest UserControl to reach the view's data context, where
    /// the move and remove commands are read.
    /// </summary>
    private static Binding DeVista(string propiedad) => new Binding("DataContext." + propiedad)
    {
        RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
        {
            AncestorType = typeof(UserControl),
            Tree = TreeType.Logical
        }
    };

    /// <summary>
    /// The value binds to the row item and visibility to a list-level flag. A fixed height of 64
    /// with top alignment leaves room for a few wrapped lines.
    /// </summary>
    private static TextBox CrearTextoMultilinea(string propiedad, string visible)
    {
        var texto = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 64,
            VerticalContentAlignment = VerticalAlignment.Top
        };
        texto.Bind(TextBox.TextProperty, new Binding(propiedad));
        texto.Bind(IsVisibleProperty, DeLista(visible));
        return texto;
    }

    private static TextBox CrearTexto(string propiedad, string visible)
    {
        var texto = new TextBox();
        texto.Bind(TextBox.TextProperty, new Binding(propiedad));
        texto.Bind(IsVisibleProperty, DeLista(visible));
        return texto;
    }

    /// <summary>
    /// A null contenido leaves the box unlabelled, as in columns 1 and 2. Columns 3 and 4 pass
    /// "Sí".
    /// </summary>
    private static CheckBox CrearMarca(string propiedad, string visible, string? contenido)
    {
        var marca = new CheckBox();
        marca.Bind(CheckBox.IsCheckedProperty, new Binding(propiedad));
        if (contenido != null) marca.Content = contenido;
        marca.Bind(IsVisibleProperty, DeLista(visible));
        return marca;
    }

    private static Button CrearBotonMover(string tip, string comando, string flecha)
    {
        var boton = new Button { Padding = new Avalonia.Thickness(7, 5, 7, 5) };
        ToolTip.SetTip(boton, tip);
        boton.Bind(Button.CommandProperty, DeVista(comando));
        // A Binding without a path passes the row item itself, so the command receives the entry
        // to move.
        boton.Bind(Button.CommandParameterProperty, new Binding());
        boton.Content = new TextBlock { Text = flecha, FontSize = 11 };
        return boton;
    }

    private Control CrearFilaLista()
    {
        // The first column is fixed at 190 and the fourth at 90. The second and third split the
        // remaining width 1:2, and the buttons take their content size.
        var fila = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("190,*,2*,90,Auto"),
            Margin = new Avalonia.Thickness(0, 0, 0, 6)
        };

        // The editors overlap in one Panel, and their list flags decide which one shows. They
        // write to the same row properties, Texto1 or Marca1.
        var columna1 = new Panel();
        Grid.SetColumn(columna1, 0);
        columna1.Children.Add(CrearTexto("Texto1", "Col1EsTexto"));
        var opciones = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        opciones.Bind(ItemsControl.ItemsSourceProperty, DeLista("Col1Opciones"));
        // The chosen string is written to Texto1, the same property the text box edits, so the
        // value carries over between modes.
        opciones.Bind(ComboBox.SelectedItemProperty, new Binding("Texto1"));
        opciones.Bind(IsVisibleProperty, DeLista("Col1EsLista"));
        opciones.ItemTemplate = new FuncDataTemplate<string>((opcion, _) => CrearElementoOpcion(opcion));
        columna1.Children.Add(opciones);
        columna1.Children.Add(CrearMarca("Marca1", "Col1EsMarca", null));
        fila.Children.Add(columna1);

        var columna2 = new Panel { Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        Grid.SetColumn(columna2, 1);
        columna2.Bind(IsVisibleProperty, DeLista("Col2Visible"));
        columna2.Children.Add(CrearTexto("Texto2", "Col2EsTexto"));
        // The single-line and multiline boxes share Texto2, so either mode edits one value.
        columna2.Children.Add(CrearTextoMultilinea("Texto2", "Col2EsMultilinea"));
        columna2.Children.Add(CrearMarca("Marca2", "Col2EsMarca", null));
        fila.Children.Add(columna2);

        var columna3 = new Panel { Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        Grid.SetColumn(columna3, 2);
        columna3.Bind(IsVisibleProperty, DeLista("Col3Visible"));
        columna3.Children.Add(CrearTexto("Texto3", "Col3EsTexto"));
        columna3.Children.Add(CrearTextoMultilinea("Texto3", "Col3EsMultilinea"));
        columna3.Children.Add(CrearMarca("Marca3", "Col3EsMarca", "Sí"));
        fila.Children.Add(columna3);

        var columna4 = new Panel { Margin = new Avalonia.Thickness(8, 0, 0, 0) };
        Grid.SetColumn(columna4, 3);
        columna4.Bind(IsVisibleProperty, DeLista("Col4Visible"));
        columna4.Children.Add(CrearTexto("Texto4", "Col4EsTexto"));
        columna4.Children.Add(CrearMarca("Marca4", "Col4EsMarca", "Sí"));
        fila.Children.Add(columna4);

        var botones = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Avalonia.Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top
        };
        Grid.SetColumn(botones, 4);
        botones.Children.Add(CrearBotonMover("Subir", "SubirCommand", "▲"));
        botones.Children.Add(CrearBotonMover("Bajar", "BajarCommand", "▼"));

        var quitar = new Button { Padding = new Avalonia.Thickness(7, 5, 7, 5) };
        quitar.Classes.Add("icono");
        ToolTip.SetTip(quitar, "Quitar");
        // Only the remove button depends on PuedeQuitar. Both move buttons carry no visibility
        // binding.
        quitar.Bind(IsVisibleProperty, DeLista("PuedeQuitar"));
        quitar.Bind(Button.CommandProperty, DeVista("QuitarCommand"));
        quitar.Bind(Button.CommandParameterProperty, new Binding());
        // The lookup starts from this view. If IconBasurero is absent or not a Geometry, the as
        // cast leaves Data null.
        var icono = new PathIcon
        {
            Data = this.FindResource("IconBasurero") as Geometry,
            Width = 14,
            Height = 14
        };
        // Binding to the resource observable, instead of reading the value once, lets the colour
        // follow later changes to TextoPeligro.
        icono.Bind(PathIcon.ForegroundProperty, icono.GetResourceObservable("TextoPeligro"));
        quitar.Content = icono;
        botones.Children.Add(quitar);
        fila.Children.Add(botones);

        return fila;
    }
}
