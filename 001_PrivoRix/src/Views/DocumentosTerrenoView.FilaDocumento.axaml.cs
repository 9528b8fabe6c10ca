/*
 * Builds in code the visual template for one row of a documents list: a bordered grid with a
 * numbered circle, stacked texts, an optional tag and a strip of row action buttons. Every
 * displayed value comes from a binding against the row's DataContext, so one template serves any
 * item the list supplies. Colors are taken as resource observables, so they follow changes to
 * those resources without rebuilding the row. Each action button carries its own class name and
 * the row item, so the action and the item can both be read from the button alone.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class DocumentosTerrenoView : UserControl
    {
        // constructor: el de DocumentosTerrenoView.Constructor.axaml.cs (con los manejadores de clic y Enter)

        private Control CrearFilaDocumento()
        {
            var fila = new Border
            {
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(2, 9, 2, 9)
            };
            // Only a bottom border of 1 is set, so stacked rows show a single divider line between
            // them.
            fila.Bind(Border.BorderBrushProperty, fila.GetResourceObservable("LineaSuave"));

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"),
                ColumnSpacing = 12
            };
            fila.Child = grid;

            // Número de orden en un círculo
            var circulo = new Border
            {
                Width = 28,
                Height = 28,
                CornerRadius = new CornerRadius(14),
                VerticalAlignment = VerticalAlignment.Top
            };
            // The circle has no Grid.SetColumn call, so it stays in the default column 0.
            circulo.Bind(Border.BackgroundProperty, circulo.GetResourceObservable("AcentoSuave"));
            var numero = new TextBlock
            {
                FontSize = 12,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            numero.Bind(TextBlock.TextProperty, new Binding("Numero"));
            numero.Bind(TextBlock.ForegroundProperty, numero.GetResourceObservable("Acento"));
            circulo.Child = numero;
            grid.Children.Add(circulo);

            // Textos del documento
            var textos = new StackPanel
            {
                Spacing = 3,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(textos, 1);

            var categoria = new TextBlock { FontSize = 11 };
            categoria.Bind(TextBlock.TextProperty, new Binding("Categoria"));
            // Hiding the category when TieneCategoria is false keeps an empty line and its 3-unit
            // spacing from pushing the title down.
            categoria.Bind(Visual.IsVisibleProperty, new Binding("TieneCategoria"));
            categoria.Classes.Add("label");
            textos.Children.Add(categoria);

            var titulo = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap
            };
            titulo.Bind(TextBlock.TextProperty, new Binding("Titulo"));
            textos.Children.Add(titulo);

            var descripcion = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                LineHeight = 19,
                Opacity = 0.88
            };
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            descripcion.Bind(Visual.IsVisibleProperty, new Binding("TieneDescripcion"));
            textos.Children.Add(descripcion);
            grid.Children.Add(textos);

            // Etiqueta
            var etiqueta = new Border
            {
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(9, 3, 9, 3),
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(etiqueta, 2);
            // The tag is hidden entirely when TieneEtiqueta is false, so the Auto column collapses
            // to zero width.
            etiqueta.Bind(Visual.IsVisibleProperty, new Binding("TieneEtiqueta"));
            etiqueta.Bind(Border.BackgroundProperty, etiqueta.GetResourceObservable("SuperficieSuave"));
            var textoEtiqueta = new TextBlock { FontSize = 11.5 };
            textoEtiqueta.Bind(TextBlock.TextProperty, new Binding("Etiqueta"));
            etiqueta.Child = textoEtiqueta;
            grid.Children.Add(etiqueta);

            // Acciones de la fila
            var acciones = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Top
            };
            Grid.SetColumn(acciones, 3);
            // This binds to the DataContext of the enclosing ItemsControl, the list's own context,
            // not the row item, so the actions are shown or hidden for all rows together.
            acciones.Bind(Visual.IsVisibleProperty, new Binding("DataContext.PuedeEditar")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });

            var iconoSubir = CrearIcono("IconChevron", 11);
            // The up and down buttons share one chevron geometry; rotating it 180 degrees turns it
            // into the up arrow, while the down button uses it unrotated.
            iconoSubir.RenderTransform = TransformOperations.Parse("rotate(180deg)");
            acciones.Children.Add(CrearBotonFila("ln-subir", "Subir", iconoSubir));

            acciones.Children.Add(CrearBotonFila("ln-bajar", "Bajar", CrearIcono("IconChevron", 11)));

            acciones.Children.Add(CrearBotonFila("ln-editar", "Editar", CrearIcono("IconEditar", 13)));

            var iconoQuitar = CrearIcono("IconBasurero", 13);
            // Only the delete icon gets the TextoPeligro brush, marking it apart from the other
            // actions.
            iconoQuitar.Bind(PathIcon.ForegroundProperty, iconoQuitar.GetResourceObservable("TextoPeligro"));
            acciones.Children.Add(CrearBotonFila("ln-quitar", "Eliminar", iconoQuitar));

            grid.Children.Add(acciones);

            return fila;
        }

        private Button CrearBotonFila(string clase, string tip, PathIcon icono)
        {
            var boton = new Button();
            boton.Classes.Add("fila");
            boton.Classes.Add(clase);
            // A Binding with no path binds Tag to the DataContext itself, so each button holds the
            // row item it belongs to.
            boton.Bind(Control.TagProperty, new Binding());
            ToolTip.SetTip(boton, tip);
            boton.Content = icono;
            return boton;
        }

        private PathIcon CrearIcono(string clave, double tamano)
        {
            // The resource is looked up from this view; if it is not a Geometry, the as cast
            // leaves Data null and the icon shows nothing.
            return new PathIcon
            {
                Data = this.FindResource(clave) as Geometry,
                Width = tamano,
                Height = tamano
            };
        }
    }
}
