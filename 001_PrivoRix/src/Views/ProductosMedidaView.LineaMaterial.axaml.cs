/*
 * Builds, in code, the row template for one material line of a made-to-measure product: a bordered
 * grid with a material picker, a formula box, a condition (option plus value) and a remove button.
 * Row fields bind to the line item itself, while the choice lists come from the enclosing view's
 * DataContext through DesdeVista.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using PrivoRix.Controls;

namespace PrivoRix.Views
{
    public partial class ProductosMedidaView : UserControl
    {
        public ProductosMedidaView()
        {
            InitializeComponent();
        }

        // Plantilla de una línea de material del producto a medida.
        public static IDataTemplate PlantillaLineaMaterial { get; } =
            new FuncDataTemplate<object>((_, _) => CrearLineaMaterial(), true);

        /// <summary>
        /// A row's DataContext is the line item, so lists owned by the view are reached by walking
        /// up to the nearest UserControl and reading its DataContext; for example, "Materiales"
        /// becomes "DataContext.Materiales".
        /// </summary>
        private static Binding DesdeVista(string ruta)
        {
            return new Binding("DataContext." + ruta)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        private static Control CrearLineaMaterial()
        {
            var borde = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(0, 6, 0, 6)
            };
            // Bound as a resource observable, so the border brush follows any later change to the
            // "LineaSuave" resource.
            borde.Bind(Border.BorderBrushProperty, borde.GetResourceObservable("LineaSuave"));

            var rejilla = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("3*,8,3*,8,2*,8,Auto")
            };
            borde.Child = rejilla;

            var selectorMaterial = new SelectorDeLista
            {
                Titulo = "Material",
                Vacio = "Material"
            };
            selectorMaterial.Bind(SelectorDeLista.ItemsSourceProperty, DesdeVista("Materiales"));
            // A relative path, so it resolves against the row's line item.
            selectorMaterial.Bind(SelectorDeLista.SelectedItemProperty, new Binding("Material"));
            rejilla.Children.Add(selectorMaterial);

            var formula = new TextBox
            {
                Watermark = "2*(ancho+alto)"
            };
            // Column 2 because column 1 is a gap.
            Grid.SetColumn(formula, 2);
            formula.Bind(TextBox.TextProperty, new Binding("Formula"));
            rejilla.Children.Add(formula);

            var condicion = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,6,*")
            };
            Grid.SetColumn(condicion, 4);
            ToolTip.SetTip(condicion, "Si este material va solo con una opción (por ejemplo, la pintura negra solo si color = Negro)");
            rejilla.Children.Add(condicion);

            var opcion = new ComboBox
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                PlaceholderText = "siempre"
            };
            opcion.Bind(ItemsControl.ItemsSourceProperty, DesdeVista("OpcionesCondicion"));
            // With no selection, the placeholder "siempre" is shown.
            opcion.Bind(ComboBox.SelectedItemProperty, new Binding("CondicionOpcion"));
            condicion.Children.Add(opcion);

            var valor = new TextBox
            {
                Watermark = "= valor"
            };
            Grid.SetColumn(valor, 2);
            valor.Bind(TextBox.TextProperty, new Binding("CondicionValor"));
            condicion.Children.Add(valor);

            var quitar = new Button
            {
                Content = new TextBlock { Text = "✕" }
            };
            Grid.SetColumn(quitar, 6);
            quitar.Classes.Add("plano");
            quitar.Classes.Add("pm-quitar-linea");
            // An empty-path binding puts the whole line item in Tag, tying the button to its own
            // row.
            quitar.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(quitar, "Quitar este material");
            rejilla.Children.Add(quitar);

            return borde;
        }
    }
}
