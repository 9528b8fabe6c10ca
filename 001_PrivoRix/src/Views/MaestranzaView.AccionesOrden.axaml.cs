/*
 * Builds the row of icon buttons for one order, laid out side by side in a horizontal panel. Each
 * button gets its style classes, an icon looked up from resources, and a tooltip that is either
 * fixed text or bound. Most buttons also have their visibility bound to a boolean on the current
 * data context, so the set shown changes with that object's state.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class MaestranzaView : UserControl
    {
        private Control CrearAccionesOrden()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };

            var ficha = CrearBotonAccion("IconConsulta", 14, "fila", "mz-ficha");
            ToolTip.SetTip(ficha, "Abrir la ficha de la orden");
            panel.Children.Add(ficha);

            // The extra class "verde", like "rojo" on the anular button, sits beside the shared
            // "fila" class and the per-button "mz-" class.
            var siguiente = CrearBotonAccion("IconChevronDer", 13, "fila", "verde", "mz-siguiente");
            siguiente.Bind(ToolTip.TipProperty, new Binding("TextoSiguiente"));
            siguiente.Bind(Visual.IsVisibleProperty, new Binding("PuedeAvanzar"));
            panel.Children.Add(siguiente);

            var horas = CrearBotonAccion("IconReloj", 14, "fila", "mz-horas");
            ToolTip.SetTip(horas, "Anotar horas y producción");
            // horas and material both bind to EnFabricacion, so they always appear and hide
            // together.
            horas.Bind(Visual.IsVisibleProperty, new Binding("EnFabricacion"));
            panel.Children.Add(horas);

            var material = CrearBotonAccion("IconCaja", 14, "fila", "mz-material");
            ToolTip.SetTip(material, "Retirar material para esta orden");
            material.Bind(Visual.IsVisibleProperty, new Binding("EnFabricacion"));
            panel.Children.Add(material);

            var informe = CrearBotonAccion("IconDocumentoTexto", 14, "fila", "mz-informe");
            ToolTip.SetTip(informe, "Informe técnico (PDF)");
            panel.Children.Add(informe);

            var guia = CrearBotonAccion("IconCamion", 14, "fila", "mz-guia");
            guia.Bind(ToolTip.TipProperty, new Binding("TextoGuia"));
            guia.Bind(Visual.IsVisibleProperty, new Binding("PuedeGuia"));
            panel.Children.Add(guia);

            var reabrir = CrearBotonAccion("IconHistorial", 14, "fila", "mz-reabrir");
            ToolTip.SetTip(reabrir, "Reabrir: volver a fabricación");
            reabrir.Bind(Visual.IsVisibleProperty, new Binding("PuedeReabrir"));
            panel.Children.Add(reabrir);

            var anular = CrearBotonAccion("IconAnular", 14, "fila", "rojo", "mz-anular");
            ToolTip.SetTip(anular, "Anular");
            anular.Bind(Visual.IsVisibleProperty, new Binding("PuedeAnular"));
            panel.Children.Add(anular);

            return panel;
        }

        /// <summary>
        /// The params array lets each caller pass any number of style classes.
        /// </summary>
        private Button CrearBotonAccion(string icono, double tamano, params string[] clases)
        {
            var boton = new Button();
            boton.Classes.AddRange(clases);
            // An empty Binding binds Tag to the button's own DataContext, so each button carries
            // the object of the row it sits in.
            boton.Bind(Control.TagProperty, new Binding());
            boton.Content = new PathIcon
            {
                Data = this.FindResource(icono) as Geometry,
                Width = tamano,
                Height = tamano
            };
            return boton;
        }
    }
}
