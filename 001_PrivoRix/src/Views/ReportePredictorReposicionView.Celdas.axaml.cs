/*
 * Builds, in code, the cell controls for three report columns: contacts, products and quantities.
 * Each factory returns a new control whose content comes only from bindings to the current row's
 * properties, so one factory can serve every row. In the contact cell, the call, WhatsApp and
 * email chips carry their URLs and appear only when the matching boolean is true. Plain-text phone
 * and dash fallbacks fill the cell otherwise. The constructor only loads the markup half of this
 * partial class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PrivoRix.Views
{
    /// <summary>
    /// Vista de contenido para el Predictor de Reposición.
    /// </summary>
    public partial class ReportePredictorReposicionView : UserControl
    {
        public ReportePredictorReposicionView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The WrapPanel, capped at 300 wide, lets chips flow onto extra lines. Which children show
        /// depends on four bound flags on the row: TieneTelefono, TelefonoSoloTexto, TieneEmail and
        /// SinContacto.
        /// </summary>
        private static Control CrearCeldaContacto()
        {
            var panel = new WrapPanel
            {
                Margin = new Thickness(6, 3, 6, 3),
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 300
            };

            var llamar = new Button();
            llamar.Classes.Add("chip");
            llamar.Classes.Add("llamar");
            // No click handler is attached here. The button carries its target URL only in Tag,
            // next to the abrir-url style class.
            llamar.Classes.Add("abrir-url");
            llamar.Bind(Control.TagProperty, new Binding("TelUrl"));
            llamar.Bind(Visual.IsVisibleProperty, new Binding("TieneTelefono"));
            ToolTip.SetTip(llamar, "Llamar");
            var llamarTexto = new TextBlock();
            llamarTexto.Bind(TextBlock.TextProperty, new Binding("Telefono"));
            llamar.Content = llamarTexto;
            panel.Children.Add(llamar);

            var whatsApp = new Button();
            whatsApp.Classes.Add("chip");
            whatsApp.Classes.Add("wa");
            whatsApp.Classes.Add("abrir-url");
            whatsApp.Bind(Control.TagProperty, new Binding("WhatsAppUrl"));
            // This uses the same flag as the call chip, so the two phone chips always appear or
            // hide together.
            whatsApp.Bind(Visual.IsVisibleProperty, new Binding("TieneTelefono"));
            ToolTip.SetTip(whatsApp, "WhatsApp");
            whatsApp.Content = new TextBlock { Text = "WhatsApp" };
            panel.Children.Add(whatsApp);

            var telefonoTexto = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.6,
                Margin = new Thickness(0, 0, 4, 0)
            };
            telefonoTexto.Bind(TextBlock.TextProperty, new Binding("Telefono"));
            // Shows the number as plain, non-clickable text. It is governed by its own flag, read
            // separately from TieneTelefono.
            telefonoTexto.Bind(Visual.IsVisibleProperty, new Binding("TelefonoSoloTexto"));
            panel.Children.Add(telefonoTexto);

            var email = new Button();
            email.Classes.Add("chip");
            email.Classes.Add("email");
            email.Classes.Add("abrir-url");
            email.Bind(Control.TagProperty, new Binding("EmailUrl"));
            email.Bind(Visual.IsVisibleProperty, new Binding("TieneEmail"));
            ToolTip.SetTip(email, "Enviar email");
            var emailTexto = new TextBlock();
            emailTexto.Bind(TextBlock.TextProperty, new Binding("Email"));
            email.Content = emailTexto;
            panel.Children.Add(email);

            var sinContacto = new TextBlock
            {
                Text = "-",
                FontSize = 11,
                Opacity = 0.6
            };
            // The dash appears only when SinContacto is true. Nothing here ties the flags
            // together, so the row object alone decides which combination is visible.
            sinContacto.Bind(Visual.IsVisibleProperty, new Binding("SinContacto"));
            panel.Children.Add(sinContacto);

            return panel;
        }

        /// <summary>
        /// This builds a two-line cell: a wrapping description above a smaller, dimmer detail line.
        /// </summary>
        private static Control CrearCeldaProducto()
        {
            var panel = new StackPanel
            {
                Margin = new Thickness(6, 3, 6, 3),
                VerticalAlignment = VerticalAlignment.Center
            };

            var descripcion = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap
            };
            descripcion.Bind(TextBlock.TextProperty, new Binding("Descripcion"));
            panel.Children.Add(descripcion);

            var detalle = new TextBlock
            {
                FontSize = 11,
                Opacity = 0.6
            };
            detalle.Bind(TextBlock.TextProperty, new Binding("Detalle"));
            panel.Children.Add(detalle);

            return panel;
        }

        private static Control CrearCeldaNumero()
        {
            // The quantity is bold and right-aligned. Cantidad is bound with no format string set
            // here, so it shows its default text form.
            var texto = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(6, 0, 6, 0)
            };
            texto.Bind(TextBlock.TextProperty, new Binding("Cantidad"));
            return texto;
        }
    }
}
