using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ReporteComprasProveedorProductoView : UserControl
    {
        // Celda numérica de la fila (alineada como número).
        private TextBlock CrearCeldaImporte()
        {
            var texto = new TextBlock();
            texto.Classes.Add("cpp");
            texto.Classes.Add("num");
            texto.Bind(TextBlock.TextProperty, new Binding("Importe"));
            return texto;
        }

        // Celda de texto de la fila.
        private TextBlock CrearCeldaDocumento()
        {
            var texto = new TextBlock();
            texto.Classes.Add("cpp");
            texto.Bind(TextBlock.TextProperty, new Binding("Documento"));
            return texto;
        }

        // Botón de la fila que abre el documento; lleva la fila en el Tag.
        private Button CrearBotonDocumento()
        {
            var boton = new Button();
            boton.Classes.Add("icono");
            boton.Classes.Add("fila");
            boton.Classes.Add("cpp-doc");
            // A binding with no path makes the Tag the row's own data context, so the click
            // handler can read the whole row from the button.
            boton.Bind(Control.TagProperty, new Binding());
            // Rows without a document hide the button entirely.
            boton.Bind(IsVisibleProperty, new Binding("TieneDocumento"));
            ToolTip.SetTip(boton, "Ver el documento (PDF)");
            // If the resource is missing or is not a Geometry, "as" gives null and the button
            // shows no icon.
            boton.Content = new PathIcon
            {
                Data = this.FindResource("IconBuscar") as Geometry,
                Width = 13,
                Height = 13
            };
            return boton;
        }
    }
}
