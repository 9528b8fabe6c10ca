/*
 * Builds one sensor card entirely in code, with every displayed value bound to properties of the
 * inherited data context, so the card holds no state of its own and the same builder serves any
 * sensor item. The card is a Panel holding two overlapping buttons: a full-size edit button whose
 * content is the bordered sheet with header, value, recent-sample line and notes, and a small
 * history button pinned to its bottom-left corner. Both buttons bind Tag to the item itself, so a
 * click on either can be traced back to its sensor.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using Gescom.Core;
using PrivoRix.Controls;

namespace PrivoRix.Views;

public partial class SensoresView : UserControl
{
    // Tarjeta de un sensor: botón de edición con la ficha completa y,
    // superpuesto abajo a la izquierda, el acceso a historial y estado.
    private static Control CrearTarjetaSensor()
    {
        // Panel puts all children in the same cell, so the history button added later is drawn on
        // top of the edit button; the right and bottom margin spaces neighbouring cards.
        var tarjeta = new Panel { Margin = new Thickness(0, 0, 10, 10) };

        var botonEditar = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
        };
        botonEditar.Classes.Add("plano");
        botonEditar.Classes.Add("opcion");
        botonEditar.Classes.Add("se-editar");
        // A Binding with no path binds to the data context itself, so Tag holds the whole sensor
        // item rather than one of its properties.
        botonEditar.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(botonEditar, "Clic para cambiar el sensor");
        // Binding opacity on the button rather than the border dims the whole card, history button
        // excluded.
        botonEditar.Bind(Visual.OpacityProperty, new Binding("Opacidad"));
        tarjeta.Children.Add(botonEditar);

        // Only the top edge has thickness, so ColorEstado shows as a 4-pixel stripe; the same
        // brush also colours the status dot and text.
        var marco = new Border
        {
            Padding = new Thickness(14, 12, 14, 12),
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(0, 4, 0, 0),
        };
        marco.Classes.Add("card");
        marco.Bind(Border.BorderBrushProperty, new Binding("ColorEstado"));
        botonEditar.Content = marco;

        var cuerpo = new StackPanel { Spacing = 7 };
        marco.Child = cuerpo;

        // Cabecera: icono, nombre y estado
        var cabecera = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        cuerpo.Children.Add(cabecera);

        var fondoIcono = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(11),
            VerticalAlignment = VerticalAlignment.Top,
        };
        fondoIcono.Bind(Border.BackgroundProperty, new Binding("FondoIcono"));
        cabecera.Children.Add(fondoIcono);

        var icono = new PathIcon { Width = 18, Height = 18 };
        icono.Bind(PathIcon.DataProperty, new Binding("Icono"));
        icono.Bind(TemplatedControl.ForegroundProperty, new Binding("Color"));
        fondoIcono.Child = icono;

        var titulos = new StackPanel { Margin = new Thickness(10, 0, 8, 0) };
        Grid.SetColumn(titulos, 1);
        cabecera.Children.Add(titulos);

        // Wrapping plus MaxLines 2 with CharacterEllipsis caps a long name at two lines, ending in
        // an ellipsis.
        var nombre = new TextBlock
        {
            FontWeight = FontWeight.Bold,
            FontSize = 13.5,
            TextWrapping = TextWrapping.Wrap,
            MaxLines = 2,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));
        titulos.Children.Add(nombre);

        var subtitulo = new TextBlock { FontSize = 11 };
        subtitulo.Classes.Add("hint");
        // Runs let type and location bind separately inside one TextBlock, joined by the fixed " ·
        // " separator.
        var tipo = new Run();
        tipo.Bind(Run.TextProperty, new Binding("Tipo"));
        subtitulo.Inlines.Add(tipo);
        subtitulo.Inlines.Add(new Run(" · "));
        var ubicacion = new Run();
        ubicacion.Bind(Run.TextProperty, new Binding("Ubicacion"));
        subtitulo.Inlines.Add(ubicacion);
        titulos.Children.Add(subtitulo);

        var insignia = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Top,
        };
        Grid.SetColumn(insignia, 2);
        insignia.Bind(Border.BackgroundProperty, new Binding("FondoEstado"));
        cabecera.Children.Add(insignia);

        var filaEstado = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        insignia.Child = filaEstado;

        var punto = new Ellipse
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        punto.Bind(Shape.FillProperty, new Binding("ColorEstado"));
        filaEstado.Children.Add(punto);

        var estado = new TextBlock { FontSize = 11, FontWeight = FontWeight.SemiBold };
        estado.Bind(TextBlock.TextProperty, new Binding("EstadoTexto"));
        estado.Bind(TextBlock.ForegroundProperty, new Binding("ColorEstado"));
        filaEstado.Children.Add(estado);

        // Valor actual con su unidad
        var filaValor = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        cuerpo.Children.Add(filaValor);

        var valor = new TextBlock
        {
            FontSize = 28,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Bottom,
        };
        valor.Bind(TextBlock.TextProperty, new Binding("ValorTexto"));
        valor.Bind(TextBlock.ForegroundProperty, new Binding("Color"));
        filaValor.Children.Add(valor);

        var unidad = new TextBlock { FontSize = 13, VerticalAlignment = VerticalAlignment.Center };
        unidad.Bind(TextBlock.TextProperty, new Binding("Unidad"));
        unidad.Classes.Add("label");
        filaValor.Children.Add(unidad);

        // Últimas muestras
        var linea = new MiniLinea { Height = 46 };
        linea.Bind(MiniLinea.ValoresProperty, new Binding("Historial"));
        linea.Bind(MiniLinea.MinimoProperty, new Binding("Minimo"));
        linea.Bind(MiniLinea.MaximoProperty, new Binding("Maximo"));
        linea.Bind(MiniLinea.ColorProperty, new Binding("Color"));
        linea.Bind(MiniLinea.EscalonProperty, new Binding("EsBinario"));
        cuerpo.Children.Add(linea);

        // Shown only while SinDatos is true; its text comes from TextoSinDatos.
        var sinDatos = new TextBlock { FontSize = 11 };
        sinDatos.Bind(TextBlock.TextProperty, new Binding("TextoSinDatos"));
        sinDatos.Classes.Add("hint");
        sinDatos.Bind(Visual.IsVisibleProperty, new Binding("SinDatos"));
        cuerpo.Children.Add(sinDatos);

        var vinculo = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        vinculo.Bind(Visual.IsVisibleProperty, new Binding("TieneVinculo"));
        var prefijoVinculo = new Run { Text = "Unido a: " };
        // GetResourceObservable keeps the prefix brush following later changes to the TextoTenue
        // resource, such as a theme switch, instead of reading it once.
        prefijoVinculo.Bind(TextElement.ForegroundProperty, prefijoVinculo.GetResourceObservable("TextoTenue"));
        vinculo.Inlines.Add(prefijoVinculo);
        var nombreVinculo = new Run { FontWeight = FontWeight.SemiBold };
        nombreVinculo.Bind(Run.TextProperty, new Binding("Vinculo"));
        vinculo.Inlines.Add(nombreVinculo);
        cuerpo.Children.Add(vinculo);

        var detalle = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
        detalle.Classes.Add("label");
        cuerpo.Children.Add(detalle);

        var aviso = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap };
        aviso.Bind(TextBlock.TextProperty, new Binding("Aviso"));
        // The warning colour tracks the TextoPeligro resource the same way, and the line stays
        // hidden unless TieneAviso is true.
        aviso.Bind(TextBlock.ForegroundProperty, aviso.GetResourceObservable("TextoPeligro"));
        aviso.Bind(Visual.IsVisibleProperty, new Binding("TieneAviso"));
        cuerpo.Children.Add(aviso);

        var ultimaLectura = new TextBlock { FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Right };
        ultimaLectura.Bind(TextBlock.TextProperty, new Binding("UltimaLectura"));
        ultimaLectura.Classes.Add("hint");
        cuerpo.Children.Add(ultimaLectura);

        // Acceso a la ficha: en vivo, historial, estado y datos técnicos
        var botonFicha = new Button
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8, 0, 0, 6),
            Padding = new Thickness(5),
        };
        botonFicha.Classes.Add("plano");
        botonFicha.Classes.Add("se-ficha");
        // Same empty-path binding as the edit button, so both buttons carry the same sensor item
        // in Tag.
        botonFicha.Bind(Control.TagProperty, new Binding());
        ToolTip.SetTip(botonFicha, "Ver el sensor: en vivo, su historial, su estado y sus datos técnicos");
        tarjeta.Children.Add(botonFicha);

        var contenidoFicha = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        botonFicha.Content = contenidoFicha;

        var iconoTendencia = new PathIcon { Width = 12, Height = 12 };
        // The icon geometry is looked up once at build time: with no Application or no
        // IconTendencia resource, Data stays unset and only the text shows, and the as cast leaves
        // it null if the resource is not a Geometry.
        if (Application.Current != null && Application.Current.TryFindResource("IconTendencia", out var geometria))
            iconoTendencia.Data = geometria as Geometry;
        contenidoFicha.Children.Add(iconoTendencia);

        contenidoFicha.Children.Add(new TextBlock { Text = "Historial y estado", FontSize = 11 });

        // The returned Panel has no data context of its own; its bindings resolve against whatever
        // context it inherits where it is placed.
        return tarjeta;
    }
}
