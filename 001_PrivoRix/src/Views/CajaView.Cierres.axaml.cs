using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views;

public partial class CajaView : UserControl
{
    // Posición del bloque de cierre (Resumen + Movimientos del día, hermanos en
    // PilaCaja) antes de llevarlo a HostCierreModal, para devolverlo a su sitio.
    private int _indiceBloques;

    public CajaView()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Enganchar al VM actual y refrescar las píldoras del filtro.
            if (DataContext is not CajaViewModel vm) return;
            RefrescarPildoras(vm);
            // Places the blocks for a VM whose detail is already open when it arrives.
            UbicarBloquesCierre(vm);
            vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CajaViewModel.HistFiltro))
                    RefrescarPildoras(vm);
                else if (e.PropertyName == nameof(CajaViewModel.DetalleCierreAbierto))
                {
                    UbicarBloquesCierre(vm);
                    // Llevar el foco al modal de detalle para que atienda las teclas.
                    if (vm.DetalleCierreAbierto)
                        Dispatcher.UIThread.Post(() => ModalCierre.Focus());
                }
            };
        };

        // Clic en una fila de Historial de cierres → ver el detalle. Se busca la fila
        // subiendo por el árbol visual desde el origen del clic. Se ignora si se pulsó
        // un botón de la celda (ya tienen su propia acción).
        TablaCierres.Tapped += (_, e) =>
        {
            if (!(e.Source is Visual v)) return;
            if (!(DataContext is CajaViewModel vm)) return;
            var chain = v.GetSelfAndVisualAncestors().ToList();
            if (chain.OfType<Button>().Any()) return;
            var row = chain.OfType<DataGridRow>().FirstOrDefault();
            if (row?.DataContext is not CierreRow r) return;
            vm.VerCierreCommand.Execute(r);
        };

        // Escape cierra el modal abierto, del más interno al más externo.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Escape || DataContext is not CajaViewModel vm) return;
            if (vm.ImprimirAbierto) vm.CerrarImprimirCommand.Execute(null);
            else if (vm.MovAbierto) vm.CerrarMovCommand.Execute(null);
            else if (vm.CierreAbierto) vm.CerrarCierreCommand.Execute(null);
            else if (vm.DetalleCierreAbierto) vm.CerrarDetalleCierreCommand.Execute(null);
            else return;
            // Set only when a dialog was closed, so any other Escape keeps bubbling.
            e.Handled = true;
        }, RoutingStrategies.Bubble);

        // La celda del concepto SOLO se edita en las filas manuales: en las automáticas
        // es de solo lectura, para no reescribir el histórico.
        var gridMov = this.FindControl<DataGrid>("GridMovimientos");
        if (gridMov is not null)
            gridMov.BeginningEdit += (_, e) =>
            {
                // Also cancels when the row is not a MovDiaRow.
                if (e.Row.DataContext is not MovDiaRow { EsManual: true })
                    e.Cancel = true;
            };
    }

    /// <summary>
    /// Al abrir el detalle de un cierre, el bloque de cierre (Resumen + Movimientos del
    /// día) se saca de PilaCaja y se lleva a HostCierreModal; al cerrarlo, se limpia el
    /// host y el bloque vuelve a su posición en la pila.
    /// </summary>
    private void UbicarBloquesCierre(CajaViewModel vm)
    {
        var abierto = vm.DetalleCierreAbierto;
        // Already in the right place when the host's containment of BloqueResumen matches the
        // flag. This also makes the first call with the detail closed do nothing, and stops a
        // repeated notification from moving the blocks twice.
        if (abierto == HostCierreModal.Children.Contains(BloqueResumen)) return;
        if (abierto)
        {
            // Read before the removals. On return Movimientos goes straight after Resumen, so the
            // original order is kept only while both sit together in the pila.
            _indiceBloques = PilaCaja.Children.IndexOf(BloqueResumen);
            // Removed from PilaCaja before being added to the host, since Avalonia rejects a
            // control that still has a parent.
            PilaCaja.Children.Remove(BloqueResumen);
            PilaCaja.Children.Remove(BloqueMovimientos);
            HostCierreModal.Children.Add(BloqueResumen);
            HostCierreModal.Children.Add(BloqueMovimientos);
            return;
        }
        // Clear detaches both blocks from the host before they are inserted back into the pila.
        HostCierreModal.Children.Clear();
        // Guards against a pila that shrank in the meantime. With index 5 and 3 children the
        // blocks are appended at 3 and 4.
        var indice = Math.Clamp(_indiceBloques, 0, PilaCaja.Children.Count);
        PilaCaja.Children.Insert(indice, BloqueResumen);
        PilaCaja.Children.Insert(indice + 1, BloqueMovimientos);
    }

    private void RefrescarPildoras(CajaViewModel vm)
    {
        Aplicar("BtnHistHoy", "hoy");
        Aplicar("BtnHistSemana", "semana");
        Aplicar("BtnHistMes", "mes");
        Aplicar("BtnHistRango", "rango");
        void Aplicar(string nombre, string valor)
        {
            if (this.FindControl<Button>(nombre) is not {} b) return;
            if (vm.HistFiltro == valor) b.Classes.Add("accent"); else b.Classes.Remove("accent");
        }
    }
}
