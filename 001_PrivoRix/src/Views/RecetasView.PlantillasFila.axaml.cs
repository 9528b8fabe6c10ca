/*
 * Builds the row cell templates for the recipes view in code and links the view model's focus
 * request to the ingredient search box. Each template is a static factory that binds its controls
 * to properties of the row item (cost, status, description, toggle text). The action and remove
 * buttons bind Tag to the row item itself and differ only by style classes. Icons come from
 * application resources through Icono.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class RecetasView : UserControl
    {
        public RecetasView()
        {
            // InitializeComponent has to run first, because FindControl only finds controls that
            // the loaded markup has created.
            InitializeComponent();

            // If no control is named BuscadorInsumo, no focus handling is wired up at all.
            var buscadorInsumo = this.FindControl<TextBox>("BuscadorInsumo");
            if (buscadorInsumo != null)
            {
                // The view model can arrive after construction, so the subscription waits for each
                // DataContext change instead of reading DataContext here.
                this.DataContextChanged += (_, _) =>
                {
                    // Any other DataContext type is ignored, so the box never takes focus
                    // automatically.
                    if (DataContext is RecetasViewModel vm)
                        vm.PropertyChanged += (_, e) =>
                        {
                            // Only the notification matters; the property's value is never read,
                            // so each PropertyChanged raised for PedirFocoBuscador requests focus
                            // again. Post queues the focus call on the UI thread to run after the
                            // current notification returns.
                            if (e.PropertyName == nameof(RecetasViewModel.PedirFocoBuscador))
                                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                                    buscadorInsumo.Focus());
                        };
                };
            }
        }

        // Importe alineado a la derecha, con color según su valor
        public static readonly FuncDataTemplate<object> PlantillaCosto = new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("CostoTexto"),
            [!TextBlock.ForegroundProperty] = new Binding("CostoColor"),
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0)
        });

        // Cartel de estado con fondo y texto coloreados
        public static readonly FuncDataTemplate<object> PlantillaEstado = new((_, _) => new Border
        {
            Classes = { "pill" },
            [!Border.BackgroundProperty] = new Binding("EstadoFondo"),
            Margin = new Thickness(6, 0, 6, 0),
            Child = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("EstadoTexto"),
                [!TextBlock.ForegroundProperty] = new Binding("EstadoColor")
            }
        });

        // Botones de acción de cada receta: editar, alternar y ver el árbol de niveles
        public static readonly FuncDataTemplate<object> PlantillaAcciones = new((_, _) => new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 4,
            Margin = new Thickness(4, 2, 4, 2),
            Children =
            {
                new Button
                {
                    // The empty Binding() sets Tag to the whole row item, so code that handles the
                    // button can tell which recipe was clicked. The classes mark the button's role
                    // and style.
                    Classes = { "azul", "accion-editar" },
                    [!Control.TagProperty] = new Binding(),
                    Padding = new Thickness(8, 3, 8, 3),
                    [ToolTip.TipProperty] = "Editar receta",
                    Content = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 5,
                        Children =
                        {
                            new PathIcon { Data = Icono("IconEditar"), Width = 12, Height = 12 },
                            new TextBlock { Text = "Editar", FontSize = 11.5 }
                        }
                    }
                },
                new Button
                {
                    Classes = { "plano", "accion-alternar" },
                    [!Control.TagProperty] = new Binding(),
                    Padding = new Thickness(8, 3, 8, 3),
                    Content = new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("TextoActivar"),
                        FontSize = 11.5
                    }
                },
                new Button
                {
                    Classes = { "plano", "accion-arbol" },
                    [!Control.TagProperty] = new Binding(),
                    Padding = new Thickness(8, 3, 8, 3),
                    [!Visual.IsVisibleProperty] = new Binding("TieneSemielaborados"),
                    [ToolTip.TipProperty] = "Ver todos los niveles: semielaborados y materias primas con su costo",
                    Content = new TextBlock { Text = "Árbol", FontSize = 11.5 }
                }
            }
        });

        /// <summary>
        /// A plain description cell, slightly padded so it lines up with the other row cells.
        /// </summary>
        public static readonly FuncDataTemplate<object> PlantillaTexto = new((_, _) => new TextBlock
        {
            [!TextBlock.TextProperty] = new Binding("Descripcion"),
            FontSize = 12,
            Padding = new Thickness(4, 2, 4, 2)
        });

        // Botón redondo para quitar una línea
        public static readonly FuncDataTemplate<object> PlantillaQuitar = new((_, _) => new Button
        {
            Classes = { "icono", "rojo", "quitar-linea" },
            [!Control.TagProperty] = new Binding(),
            Padding = new Thickness(6, 4, 6, 4),
            CornerRadius = new CornerRadius(16),
            HorizontalAlignment = HorizontalAlignment.Center,
            [ToolTip.TipProperty] = "Quitar",
            Content = new PathIcon { Data = Icono("IconBasurero"), Width = 12, Height = 12 }
        });

        /// <summary>
        /// Returns null when there is no current Application, the key is missing, or the resource
        /// is not a Geometry. The PathIcon then gets no Data and draws nothing.
        /// </summary>
        private static Geometry? Icono(string clave) =>
            Application.Current?.FindResource(clave) as Geometry;
    }
}
