/*
 * Code-behind for the collections view. It routes every button click in the view through one
 * bubbling handler that finds the clicked button and acts on its style classes and Tag. Summary
 * rows scroll to their client block, and document rows select a document and open its detail.
 * Invoice and contact icons open a MenuEnvio for the selected document, and another class scrolls
 * to the top. Escape closes an open detail, and the detail panel receives focus once ModalAbierto
 * becomes true.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using System;
using System.Linq;
using TsBtn = Avalonia.Controls.Button;

namespace PrivoRix.Views;

/// <summary>
/// Cobranza: pulsar una fila-resumen lleva a su apartado;
/// los iconos de cada factura / contacto abren su MenuEnvio. Los clics van por
/// RoutedEvent en el control. Escape con detalle abierto lo cierra.
/// </summary>
public partial class CobranzaView : UserControl
{
    public CobranzaView()
    {
        InitializeComponent();

        var scroll = this.FindControl<ScrollViewer>("ScrollPagina")!;
        var bloques = this.FindControl<ItemsControl>("ListaBloques")!;

        this.AddHandler(TsBtn.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual origen) return;
            // The click source may be an icon or text inside a button, so the walk starts at the
            // source itself and climbs to the nearest button.
            var btn = origen.GetSelfAndVisualAncestors().OfType<TsBtn>().FirstOrDefault();

            if (btn is null || DataContext is not CobranzaViewModel vm) return;

            if (btn.Classes.Contains("fila-resumen") && btn.Tag is ClienteCobrarRow r)
            {
                // el botón del resumen está en XAML; el del apartado se materializa tarde
                var bloque = vm.Bloques.FirstOrDefault(b => b.Cliente == r.Cliente);
                if (bloque is null) return;
                // The block's position in vm.Bloques is used as the container index in
                // ListaBloques; when no container exists for that index, the null-conditional call
                // skips scrolling.
                int i = vm.Bloques.IndexOf(bloque);
                bloques.ContainerFromIndex(i)?.BringIntoView();
                return;
            }

            if (btn.Classes.Contains("fila-doc") && btn.Tag is DocumentoCobrarRow d)
            {
                // The command gets a null parameter, so the clicked row reaches it only through
                // DocumentoSel, which must be set first.
                vm.DocumentoSel = d;
                vm.AbrirDetalleCommand.Execute(null);
                return;
            }

            if (btn.Classes.Contains("factura-envio"))
            {
                // With no selected document, no menu opens and the click continues to the
                // remaining class checks.
                var doc = vm.DocumentoSel;
                if (doc is not null)
                {
                    MenuEnvio.Mostrar(btn, new OpcionesEnvio
                    {
                        TextoVer = "Ver factura",
                        Ver = vm.TieneFacturaSii ? vm.VerFacturaSii : null,
                        Telefonos = EnvioDocumento.Telefonos(doc.TelefonosCli),
                        WhatsApp = tel => vm.CobrarPorWhatsApp(doc, tel),
                        Llamar = doc.HayTelefonos,
                        Email = doc.Email,
                        Correo = servicio => vm.CobrarPorCorreo(doc, servicio)
                    });
                    return;
                }
            }

            if (btn.Classes.Contains("contacto-tel") || btn.Classes.Contains("contacto-correo"))
            {
                var doc = vm.DocumentoSel;
                if (doc is not null)
                {
                    // The phone icon turns on WhatsApp and calling. The mail icon leaves both off
                    // and offers the mail action only when doc.HayEmail is true.
                    bool conTel = btn.Classes.Contains("contacto-tel");
                    MenuEnvio.Mostrar(btn, new OpcionesEnvio
                    {
                        Telefonos = EnvioDocumento.Telefonos(doc.TelefonosCli),
                        WhatsApp = conTel ? tel => vm.CobrarPorWhatsApp(doc, tel) : null,
                        Llamar = conTel,
                        Email = doc.Email,
                        Correo = doc.HayEmail ? servicio => vm.CobrarPorCorreo(doc, servicio) : null
                    });
                    return;
                }
            }

            if (btn.Classes.Contains("volver-arriba")) scroll.ScrollToHome();

        }, RoutingStrategies.Bubble);

        this.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Only Escape while ModalAbierto is true is acted on, and marking it handled stops it
            // from bubbling further.
            if (e.Key != Key.Escape || DataContext is not CobranzaViewModel { ModalAbierto: true } vm) return;

            vm.CerrarDetalleCommand.Execute(null);
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        this.DataContextChanged += (_, _) =>
        {
            if (DataContext is not CobranzaViewModel vm) return;

            vm.PropertyChanged += (_, e) =>
            {
                // Focus is queued on the UI thread instead of being called inline, so it runs
                // after the current property-change handling finishes.
                if (e.PropertyName == nameof(CobranzaViewModel.ModalAbierto) && vm.ModalAbierto)
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => ModalDetalle.Focus());
            };
        };
    }
}
