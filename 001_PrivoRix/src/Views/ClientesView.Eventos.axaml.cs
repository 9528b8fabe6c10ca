using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Controls;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ClientesView : UserControl
{
    private void FondoGrafico_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ClientesViewModel vm)
            vm.GraficoHistAbierto = false;
    }

    public ClientesView()
    {
        InitializeComponent();

        // Las tarjetas de los totales cuelgan a la derecha de la última pestaña, a su altura:
        // como están fuera del rectángulo de las pestañas se reposicionan desde el código de la vista,
        // con los márgenes redondeados.
        var pestanias = this.FindControl<TabControl>("Pestanias");
        var tarjetas = this.FindControl<StackPanel>("TarjetasTotales");
        if (pestanias is not null && tarjetas is not null)
            pestanias.LayoutUpdated += (_, _) =>
            {
                // With no tabs the index is -1 and there is no container, so nothing is moved.
                var ultima = pestanias.ContainerFromIndex(pestanias.ItemCount - 1);
                if (ultima is null) return;
                var derecha = ultima.TranslatePoint(new Point(ultima.Bounds.Width, 0), pestanias);
                if (derecha is null) return;
                var izq = Math.Round(derecha.Value.X + 28);
                // Clamped to 0 so that cards taller than the tab are not pushed above the top of
                // the tab control.
                var arriba = Math.Max(0, Math.Round(derecha.Value.Y + (ultima.Bounds.Height - tarjetas.Bounds.Height) / 2));
                // Setting Margin here triggers another layout pass and another LayoutUpdated, so
                // the 0.5 tolerance keeps it from reassigning on every pass once the cards are in
                // place.
                if (Math.Abs(tarjetas.Margin.Left - izq) > 0.5 || Math.Abs(tarjetas.Margin.Top - arriba) > 0.5)
                    tarjetas.Margin = new Thickness(izq, arriba, 0, 0);
            };

        // Un pinchazo en una fila abre su ficha.
        ModalRegistro.AbrirAlPinchar(TablaClientes, fila => { if (fila is ClienteRow r && DataContext is ClientesViewModel vm) vm.Editar(r); });
        ModalRegistro.AbrirAlPinchar(TablaCategorias, fila => { if (fila is CategoriaClienteRow r && DataContext is ClientesViewModel vm) vm.EditarCategoria(r); });
        ModalRegistro.AbrirAlPinchar(TablaGiros, fila => { if (fila is GiroRow r && DataContext is ClientesViewModel vm) vm.EditarGiro(r); });

        // La ficha crece con la ventana hasta un tope, y el cuerpo agranda los espacios entre filas
        // con su altura, también hasta un tope.
        SizeChanged += (_, e) => TarjetaFicha.Height = Math.Min(e.NewSize.Height * 0.90, 760);
        CuerpoDatos.SizeChanged += (_, e) =>
        {
            // Spacing grows one unit per 9 px of body height above 590 and stays within 6 to 12.
            // For example, a height of 626 gives 6 + 4 = 10, and anything from 644 up gives 12.
            GrillaDatos.RowSpacing = 6 + Math.Clamp((e.NewSize.Height - 590) / 9, 0, 6);
            GrillaDatos.MinHeight = e.NewSize.Height;
        };

        // Escape cierra la modal en capas: primero un diálogo apilado, luego la ficha de giro o de
        // categoría, luego la tarjeta de ubicaciones o el alta de un pin, luego la ficha. Devuelve false si
        // no había nada abierto, para que el MainWindow cierre su propia capa.
        ModalRegistro.CerrarConEscape(this, () =>
        {
            if (DataContext is not ClientesViewModel vm) return false;
            // The checks run from the topmost layer down, so each Escape press closes only one
            // layer. The location card and the pin checks apply only while the record form is
            // open.
            if (vm.Dialogo.Abierto) { vm.Dialogo.NoCommand.Execute(null); return true; }
            if (vm.ModalGiroAbierto) { vm.CerrarGiroCommand.Execute(null); return true; }
            if (vm.ModalCategoriaAbierto) { vm.CerrarCategoriaCommand.Execute(null); return true; }
            if (vm.ModalAbierto && vm.Ubicaciones.TarjetaAbierta) { vm.Ubicaciones.CerrarTarjeta(); return true; }
            if (vm.ModalAbierto && vm.Ubicaciones.AgregandoPin) { vm.Ubicaciones.Agregar(); return true; }
            if (vm.ModalAbierto) { vm.CerrarFichaCommand.Execute(null); return true; }
            return false;
        });

        // A single bubbling handler serves every button in the view, including those generated
        // inside grid rows.
        AddHandler(Button.ClickEvent, async (_, e) =>
        {
            if (e.Source is not Visual src) return;
            // The click source can be an inner visual such as text or an icon, so the handler
            // walks up to the nearest Button, which holds the class and Tag.
            if (src.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault() is not { } btn) return;
            if (DataContext is not ClientesViewModel vm) return;
            if (btn.Classes.Contains("abrir-url") && btn.Tag is string direccion && direccion.Length > 0)
            {
                // dirección / teléfono de una ubicación: mapa o llamada en el programa por defecto
                if (TopLevel.GetTopLevel(this) is { } tl
                    && Uri.TryCreate(direccion, UriKind.Absolute, out var uri))
                {
                    // puede no haber app por defecto que lo abra (tel: sin gestor de llamadas, etc.) — se ignora
                    try { await tl.Launcher.LaunchUriAsync(uri); }
                    catch { /* sin app registrada para el esquema */ }
                }
            }
            else if (btn.Classes.Contains("accion-editar") && btn.Tag is ClienteRow fila) vm.Editar(fila);
            else if (btn.Classes.Contains("accion-toggle") && btn.Tag is ClienteRow cli) vm.AlternarEstado(cli);
            else if (btn.Classes.Contains("cat-editar") && btn.Tag is CategoriaClienteRow cat) vm.EditarCategoria(cat);
            else if (btn.Classes.Contains("cat-eliminar") && btn.Tag is CategoriaClienteRow catDel) vm.EliminarCategoria(catDel);
            else if (btn.Classes.Contains("cat-pin") && btn.Tag is PinItem pinEl) vm.ElegirPin(pinEl);
            else if (btn.Classes.Contains("giro-editar") && btn.Tag is GiroRow giroEd) vm.EditarGiro(giroEd);
            else if (btn.Classes.Contains("giro-toggle") && btn.Tag is GiroRow giro) vm.AlternarGiro(giro);
            else if (btn.Classes.Contains("hist-sugerencia") && btn.Tag is ClienteRow cliH) vm.ElegirHistCliente(cliH);
            else if (btn.Classes.Contains("pagos-sugerencia") && btn.Tag is ClienteRow cliP) vm.ElegirPagosCliente(cliP);
        }, RoutingStrategies.Bubble);
    }
}
