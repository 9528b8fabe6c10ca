/*
 * Builds the clickable rows of the client summary and routes clicks from every button inside the
 * view through one handler. The static template wraps each summary row in a button that carries
 * its `ClienteCobrarRow` in `Tag` and the `fila-resumen` class. The constructor listens for
 * `Button.ClickEvent` as it bubbles up and picks an action by the button's class: scroll to the
 * client's block, open a document's detail, show the sending menu, or scroll back to the top. It
 * also tracks the current view model so that focus moves to `ModalDetalle` each time
 * `ModalAbierto` becomes true.
 */
using System.Linq;
using PrivoRix.Controls;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;

namespace PrivoRix.Views;

public partial class CobranzaView : UserControl
{
    // Fila del Resumen: nombre del cliente y dos importes a la derecha (el último en negrita).
    public static FuncDataTemplate<ClienteCobrarRow> FilaResumenTemplate { get; } = new((_, _) =>
    {
        // The name trims with an ellipsis, so a long name is cut short instead of widening its
        // star column and pushing the amounts out.
        var nombre = new TextBlock
        {
            FontSize = 13,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(nombre, 0);
        nombre.Bind(TextBlock.TextProperty, new Binding("Nombre"));

        var pendiente = new TextBlock
        {
            FontSize = 13,
            TextAlignment = TextAlignment.Right
        };
        Grid.SetColumn(pendiente, 1);
        pendiente.Bind(TextBlock.TextProperty, new Binding("PendienteTexto"));

        var total = new TextBlock
        {
            FontSize = 13,
            TextAlignment = TextAlignment.Right,
            FontWeight = FontWeight.SemiBold
        };
        Grid.SetColumn(total, 2);
        total.Bind(TextBlock.TextProperty, new Binding("TotalTexto"));

        // The name takes whatever width is left, and each amount gets a fixed 130-pixel column, so
        // amounts line up across rows.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,130,130") };
        grid.Children.Add(nombre);
        grid.Children.Add(pendiente);
        grid.Children.Add(total);

        // The row is a button so that its click bubbles to the handler in the constructor, which
        // acts on this row.
        var boton = new Button
        {
            Background = Brushes.Transparent,
            CornerRadius = new CornerRadius(4),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(10, 7),
            Content = grid
        };
        // The click handler looks for this class to tell summary rows from the other buttons.
        boton.Classes.Add("fila-resumen");
        // A binding with no path sets `Tag` to the row itself, which is how the click handler gets
        // back the `ClienteCobrarRow`.
        boton.Bind(TagProperty, new Binding());
        return boton;
    });

    public CobranzaView()
    {
        InitializeComponent();

        // Botones de la cabecera
        EscanearButton.Classes.Add("secondary");
        CzRefrescarButton.Classes.Add("icon-btn");
        BuscarButton.Classes.Add("secondary");
        CobrarButton.Classes.Add("primary");
        CommitButton.Classes.Add("primary");

        // Filas del Resumen clicables → scroll al bloque del cliente; los clics de las filas,
        // de envío y de contacto se atienden aquí, en la View.
        if (this.FindControl<ItemsControl>("Bloques") is ItemsControl bloques
            && this.FindControl<ScrollViewer>("ScrollBloques") is ScrollViewer scroll)
        {
            // Al abrir el modal, el foco pasa a su detalle.
            CobranzaViewModel? vmm = null;
            // Reacts only when `ModalAbierto` has changed and is now true; every other property
            // change is ignored.
            void AlCambiarVm(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
            {
                if (e.PropertyName != nameof(CobranzaViewModel.ModalAbierto) || sender is not CobranzaViewModel { ModalAbierto: true }) return;
                // Posting the call puts focus off until the current work on the UI thread is done,
                // after the modal has been updated.
                Dispatcher.UIThread.Post(() => ModalDetalle.Focus());
            }
            DataContextChanged += (_, _) =>
            {
                // The old view model is unsubscribed first, so a change of `DataContext` does not
                // leave handlers on both view models.
                if (vmm != null) vmm.PropertyChanged -= AlCambiarVm;
                vmm = DataContext as CobranzaViewModel;
                if (vmm != null) vmm.PropertyChanged += AlCambiarVm;
            };
            // This handler is added only when both `Bloques` and `ScrollBloques` are found, and it
            // gets clicks from any button below the view, including buttons made by templates.
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Visual origen) return;

                // The click source may be an element inside a button, such as a `TextBlock`, so
                // the code walks up to the nearest `Button`, starting with the source itself.
                Button? b = origen.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                if (b == null || DataContext is not CobranzaViewModel vm) return;

                if (b.Classes.Contains("fila-resumen") && b.Tag is ClienteCobrarRow cli)
                {
                    // Finds the first block whose `Cliente` equals the row's client, and does
                    // nothing if there is no such block.
                    var bloque = vm.Bloques.FirstOrDefault(b => b.Cliente == cli.Cliente);
                    if (bloque is null) return;
                    int idx = vm.Bloques.IndexOf(bloque);
                    // `ContainerFromIndex` can return null, for example when no container has been
                    // made for that block, and then there is no scroll.
                    var cont = bloques.ContainerFromIndex(idx);
                    if (cont != null) cont.BringIntoView();
                    return;
                }

                if (b.Classes.Contains("fila-doc") && b.Tag is DocumentoCobrarRow doc)
                {
                    // The selection is set before the command runs, so the detail opens for this
                    // document.
                    vm.DocumentoSel = doc;
                    vm.AbrirDetalleCommand.Execute(null);
                    return;
                }

                // With no selected document, the code goes on to the later checks instead of
                // returning.
                if (b.Classes.Contains("factura-envio"))
                {
                    if (vm.DocumentoSel is { } d)
                    {
                        // The "Ver" option is offered only when `TieneFacturaSii` is true, and
                        // both the WhatsApp and email actions use the selected document `d`.
                        MenuEnvio.Mostrar(b, new OpcionesEnvio
                        {
                            TextoVer = "Ver factura",
                            Ver = vm.TieneFacturaSii ? vm.VerFacturaSii : null,
                            Telefonos = EnvioDocumento.Telefonos(d.TelefonosCli),
                            WhatsApp = tel => vm.CobrarPorWhatsApp(d, tel),
                            Llamar = d.HayTelefonos,
                            Email = d.Email,
                            Correo = servicio => vm.CobrarPorCorreo(d, servicio)
                        });
                        return;
                    }
                }

                if (b.Classes.Contains("contacto-tel") || b.Classes.Contains("contacto-correo"))
                {
                    if (vm.DocumentoSel is { } d)
                    {
                        // Both contact classes share one menu. The phone class turns on WhatsApp
                        // and calling, and email sending is offered only when `HayEmail` is true.
                        bool tel = b.Classes.Contains("contacto-tel");
                        MenuEnvio.Mostrar(b, new OpcionesEnvio
                        {
                            Telefonos = EnvioDocumento.Telefonos(d.TelefonosCli),
                            WhatsApp = tel ? n => vm.CobrarPorWhatsApp(d, n) : null,
                            Llamar = tel,
                            Email = d.Email,
                            Correo = d.HayEmail ? servicio => vm.CobrarPorCorreo(d, servicio) : null
                        });
                        return;
                    }
                }

                if (b.Classes.Contains("volver-arriba"))
                    scroll.ScrollToHome();
            });
        }
    }
}
