/*
 * Wires user input on the quotations view to its view model. A bubbling click handler dispatches
 * the grid and line buttons by style class and Tag, a tap on a grid row opens editing, Escape
 * closes the topmost open layer, and Enter in the product search adds the typed text. The
 * document-type and payment-method buttons write their values to the view model. A PropertyChanged
 * subscription, made when the DataContext changes, then repaints their "accent" class. Every
 * handler re-reads DataContext and does nothing unless it is a CotizacionesViewModel.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class CotizacionesView : UserControl
    {
        public CotizacionesView()
        {
            // Must run first, because the handlers below attach to named controls such as
            // TablaPedidos, BuscadorProducto and LineasScroll.
            InitializeComponent();

            // Click en los botones de cada fila del grid (usa Tag guardado en la fila).
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Avalonia.Visual v) return;
                // The click source may be content inside the button, such as its text, so walk up
                // from the source to the nearest Button, the source itself included.
                var b = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                if (b == null) return;
                if (DataContext is not CotizacionesViewModel vm) return;
                // Each branch needs both the class and a Tag of the matching type, and the first
                // match returns, so one click runs at most one action. Seleccionado is set before
                // the command runs because the commands are executed with a null parameter.
                if (b.Classes.Contains("accion-editar") && b.Tag is CotRow rowE) { vm.Seleccionado = rowE; vm.AbrirEdicionCommand.Execute(null); return; }
                if (b.Classes.Contains("accion-anular") && b.Tag is CotRow rowA) { vm.Seleccionado = rowA; vm.AnularCommand.Execute(null); return; }
                if (b.Classes.Contains("sugerencia") && b.Tag is CotizacionesViewModel.SugerenciaProd sp) { vm.AgregarProducto(sp); return; }
                if (b.Classes.Contains("quitar-linea") && b.Tag is CotizacionesViewModel.LineaEdit le) { vm.QuitarLinea(le); }
            }, Avalonia.Interactivity.RoutingStrategies.Bubble);

            // Tapped: si el clic cayó sobre una FILA del grid (DataGridRow), abre
            // la edición. Los clics sobre botones/casillas se ignoran.
            TablaPedidos.Tapped += (_, e) =>
            {
                if (e.Source is not Avalonia.Visual src) return;
                if (DataContext is not CotizacionesViewModel vm) return;
                var vs = src.GetSelfAndVisualAncestors().ToList();
                // Si fue sobre un boton o la casilla de seleccionar, no edita
                if (vs.OfType<Button>().Any() || vs.OfType<CheckBox>().Any()) return;
                // The row's DataContext is its item; a tap outside any row, or on a row whose item
                // is not a CotRow, does nothing.
                var row = vs.OfType<DataGridRow>().FirstOrDefault()?.DataContext as CotRow;
                if (row == null) return;
                vm.Seleccionado = row;
                vm.AbrirEdicionCommand.Execute(null);
            };

            // Esc cierra lo que esté abierto.
            AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Avalonia.Input.Key.Escape) return;
                if (DataContext is not CotizacionesViewModel vm) return;

                // Each Escape press closes only one layer, in this order: confirmation,
                // SmartMatch, then the edit modal. When nothing is open, Handled stays false and
                // the key keeps bubbling.
                if (vm.ConfirmAbierto) { vm.CancelarConfirmacionCommand.Execute(null); e.Handled = true; return; }
                if (vm.SmartMatch.Abierto) { vm.SmartMatch.CerrarCommand.Execute(null); e.Handled = true; return; }
                if (vm.ModalAbierto)
                {
                    // Si hay un autocompletado abierto, primero Esc cierra sólo él
                    if (vm.Sugerencias.Count > 0) vm.Sugerencias.Clear();
                    else vm.CerrarEdicionCommand.Execute(null);
                    e.Handled = true;
                }
            }, Avalonia.Interactivity.RoutingStrategies.Bubble);

            // Entrada rápida en el buscador: Enter agrega lo tipeado.
            BuscadorProducto.KeyDown += (_, e) =>
            {
                if (e.Key != Avalonia.Input.Key.Enter) return;
                if (DataContext is not CotizacionesViewModel vm) return;
                vm.AgregarPorTexto();
                // Marked handled so the Enter press does not bubble past the search box.
                e.Handled = true;
            };

            // Mantiene el panel de líneas al ancho del viewport (mínimo 700)
            LineasScroll.PropertyChanged += (_, ev) =>
            {
                // Viewport can still be zero before layout, so Bounds changes are watched too and
                // AjustarAnchoLineas falls back on them.
                if (ev.Property == Avalonia.Visual.BoundsProperty || ev.Property == ScrollViewer.ViewportProperty)
                    AjustarAnchoLineas();
            };

            // Toggles TIPO DOC y MEDIO PAGO (botones togglean su valor; se ven
            // "accent" cuando su valor coincide con la eleccion del VM).
            WireToggle("BtnTipoBoleta", "BOLETA", esTipo: true);
            WireToggle("BtnTipoFactura", "FACTURA", esTipo: true);
            WireToggle("BtnMedioEfectivo", "EFECTIVO", esTipo: false);
            WireToggle("BtnMedioTarjetas", "TARJETAS (DEB. CRED.)", esTipo: false);
            WireToggle("BtnMedioCheque", "CHEQUE", esTipo: false);
            WireToggle("BtnMedioTransfer", "TRANSFERENCIA", esTipo: false);
            WireToggle("BtnMedioDebe", "DEBE", esTipo: false);

            DataContextChanged += (_, _) =>
            {
                if (DataContext is CotizacionesViewModel vm)
                {
                    // Repaints the toggles whenever the chosen type or payment method changes,
                    // whether the change came from these buttons or from the view model. Focus is
                    // posted to the UI dispatcher so that it runs after the modal-open change has
                    // been handled.
                    vm.PropertyChanged += (_, pe) =>
                    {
                        if (pe.PropertyName == nameof(CotizacionesViewModel.TipoElegido)
                            || pe.PropertyName == nameof(CotizacionesViewModel.MedioElegido))
                            RefrescarMarcados();
                        else if (pe.PropertyName == nameof(CotizacionesViewModel.ModalAbierto) && vm.ModalAbierto)
                        {
                            // Tras abrir el modal, le lleva el foco
                            Dispatcher.UIThread.Post(() =>
                                ModalEdicion.Focus());
                        }
                    };
                }
            };
        }

        private void WireToggle(string nombre, string valor, bool esTipo)
        {
            // The button is looked up by name once, when the handler is wired.
            this.FindControl<Button>(nombre).Click += (_, _) =>
            {
                if (DataContext is not CotizacionesViewModel vm) return;
                if (esTipo)
                {
                    if (vm.ModoSii) return; // SII: tipo doc fijo
                    // Clicking the chosen type clears it. With BOLETA chosen, a click on BOLETA
                    // gives "" and a click on FACTURA gives FACTURA.
                    vm.TipoElegido = vm.TipoElegido == valor ? "" : valor;
                }
                else
                {
                    // A payment-method click can only select its own method, so some method stays
                    // chosen once one has been set.
                    if (vm.MedioElegido != valor) vm.MedioElegido = valor;
                    // el medio nunca se desmarca (uno siempre activo)
                }
            };
        }

        private void RefrescarMarcados()
        {
            if (DataContext is not CotizacionesViewModel vm) return;
            // These literals must match the values passed to WireToggle exactly, "TARJETAS (DEB.
            // CRED.)" included, or the button never shows as active.
            Toggle("BtnTipoBoleta", vm.TipoElegido == "BOLETA");
            Toggle("BtnTipoFactura", vm.TipoElegido == "FACTURA");
            Toggle("BtnMedioEfectivo", vm.MedioElegido == "EFECTIVO");
            Toggle("BtnMedioTarjetas", vm.MedioElegido == "TARJETAS (DEB. CRED.)");
            Toggle("BtnMedioCheque", vm.MedioElegido == "CHEQUE");
            Toggle("BtnMedioTransfer", vm.MedioElegido == "TRANSFERENCIA");
            Toggle("BtnMedioDebe", vm.MedioElegido == "DEBE");
        }

        private void AjustarAnchoLineas()
        {
            // If Viewport is 0 and Bounds is 650, the width becomes 700. If Viewport is 900, the
            // width becomes 900. If both are 0, the width is left as it was.
            double ancho = LineasScroll.Viewport.Width > 0 ? LineasScroll.Viewport.Width : LineasScroll.Bounds.Width;
            if (ancho > 0)
                LineasPanel.Width = System.Math.Max(700, ancho);
        }

        private void Toggle(string nombre, bool activo)
        {
            var b = this.FindControl<Button>(nombre);
            // "accent" is the class that marks the button whose value matches the view model's
            // choice.
            if (activo) b.Classes.Add("accent");
            else b.Classes.Remove("accent");
        }
    }
}
