/*
 * Builds the cell controls for three table columns (contact, summary and amount). Each control
 * binds to row properties by name, so it takes its values from whatever data context the row gives
 * it. In the contact cell, a set of boolean row properties decides which of its five children are
 * visible, so the cell changes per row without any code here. The buttons get no click handler in
 * this code. Each one stores its target URL in Tag and carries the abrir-url class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

namespace PrivoRix.Views
{
    public partial class ReporteClientesInactivosView : UserControl
    {
        /// <summary>
        /// All five children are always added to the panel, and visibility alone picks what shows.
        /// The Telefono text is bound twice: once as a button label and once as plain text.
        /// </summary>
        private static Control CrearCeldaContacto()
        {
            // MaxWidth 320 makes the chips wrap onto further lines instead of widening the column.
            var panel = new WrapPanel
            {
                Margin = new Thickness(6, 3, 6, 3),
                VerticalAlignment = VerticalAlignment.Center,
                MaxWidth = 320
            };

            var llamar = new Button();
            panel.Children.Add(llamar);
            llamar.Classes.Add("chip");
            llamar.Classes.Add("llamar");
            llamar.Classes.Add("abrir-url");
            // Tag holds the URL to open, while Content shows the number itself.
            llamar.Bind(Control.TagProperty, new Binding("UrlLlamada"));
            // The call and WhatsApp chips both depend on TieneTelefonoValido, and the plain text
            // below depends on TieneTelefonoNoValido. The phone therefore appears either as chips
            // or as dimmed text.
            llamar.Bind(Visual.IsVisibleProperty, new Binding("TieneTelefonoValido"));
            ToolTip.SetTip(llamar, "Llamar");
            var textoLlamar = new TextBlock();
            llamar.Content = textoLlamar;
            textoLlamar.Bind(TextBlock.TextProperty, new Binding("Telefono"));

            var whatsApp = new Button();
            panel.Children.Add(whatsApp);
            whatsApp.Classes.Add("chip");
            whatsApp.Classes.Add("wa");
            whatsApp.Classes.Add("abrir-url");
            whatsApp.Bind(Control.TagProperty, new Binding("UrlWhatsApp"));
            whatsApp.Bind(Visual.IsVisibleProperty, new Binding("TieneTelefonoValido"));
            ToolTip.SetTip(whatsApp, "Abrir en WhatsApp");
            whatsApp.Content = new TextBlock { Text = "WhatsApp" };

            var telefonoPlano = new TextBlock();
            panel.Children.Add(telefonoPlano);
            telefonoPlano.Bind(TextBlock.TextProperty, new Binding("Telefono"));
            telefonoPlano.FontSize = 11;
            telefonoPlano.Opacity = 0.6;
            telefonoPlano.Bind(Visual.IsVisibleProperty, new Binding("TieneTelefonoNoValido"));
            telefonoPlano.Margin = new Thickness(0, 0, 4, 0);

            var email = new Button();
            panel.Children.Add(email);
            email.Classes.Add("chip");
            email.Classes.Add("email");
            email.Classes.Add("abrir-url");
            // Same pattern as the phone chips: the URL goes in Tag and visibility follows
            // TieneEmail.
            email.Bind(Control.TagProperty, new Binding("UrlEmail"));
            email.Bind(Visual.IsVisibleProperty, new Binding("TieneEmail"));
            ToolTip.SetTip(email, "Enviar email");
            var textoEmail = new TextBlock();
            email.Content = textoEmail;
            textoEmail.Bind(TextBlock.TextProperty, new Binding("Email"));

            var sinContacto = new TextBlock();
            panel.Children.Add(sinContacto);
            sinContacto.Text = "-";
            sinContacto.FontSize = 11;
            sinContacto.Opacity = 0.6;
            // The dimmed dash shows only when the row reports SinContacto.
            sinContacto.Bind(Visual.IsVisibleProperty, new Binding("SinContacto"));

            return panel;
        }

        /// <summary>
        /// Resumen is shown wrapped, and ResumenCompleto is given as the tooltip so the full text
        /// is available on hover.
        /// </summary>
        private static Control CrearCeldaResumen()
        {
            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("Resumen"));
            texto.FontSize = 11.5;
            texto.Opacity = 0.7;
            texto.TextWrapping = TextWrapping.Wrap;
            texto.VerticalAlignment = VerticalAlignment.Center;
            texto.Margin = new Thickness(6, 3, 6, 3);
            texto.Bind(ToolTip.TipProperty, new Binding("ResumenCompleto"));
            return texto;
        }

        /// <summary>
        /// The amount arrives already formatted as ImporteTexto, and no converter is used. Right
        /// alignment keeps the values lined up within the column.
        /// </summary>
        private static Control CrearCeldaImporte()
        {
            var texto = new TextBlock();
            texto.Bind(TextBlock.TextProperty, new Binding("ImporteTexto"));
            texto.FontSize = 11.5;
            texto.HorizontalAlignment = HorizontalAlignment.Right;
            texto.VerticalAlignment = VerticalAlignment.Center;
            texto.Margin = new Thickness(6, 0, 6, 0);
            return texto;
        }
    }
}
