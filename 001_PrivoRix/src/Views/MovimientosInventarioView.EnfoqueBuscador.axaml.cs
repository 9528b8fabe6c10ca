/*
 * Two private helpers for the inventory movements view: one puts keyboard focus on the search
 * TextBox once it joins the visual tree and whenever the view model reports PedirFocoBuscador, and
 * the other normalizes an origin row when its quantity box loses focus. buscador and vista start
 * as null! and must be assigned before any handler runs.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class MovimientosInventarioView : UserControl
{
    /// <summary>
    /// Da el foco al buscador al montarse y cada vez que el ViewModel avisa vía
    /// PedirFocoBuscador; el Post del Dispatcher lo aplaza al siguiente hueco.
    /// </summary>
    private sealed class EnfoqueBuscador
    {
        public Avalonia.Controls.TextBox buscador = null!;
        public MovimientosInventarioView vista = null!;
        internal void AlCambiarDataContext(object? sender, System.EventArgs e)
        {
            if (vista.DataContext is not MovimientosInventarioViewModel vm) return;
            // A DataContext that is null or of another type is ignored; the delegate is built once
            // and cached, so every subscription reuses the same instance.
            vm.PropertyChanged += alCambiarPropiedad ?? (alCambiarPropiedad = new System.ComponentModel.PropertyChangedEventHandler(AlCambiarPropiedad));
        }
        public System.Action? enfocarTrasAviso;
        public System.ComponentModel.PropertyChangedEventHandler? alCambiarPropiedad;
        internal void AlCambiarPropiedad(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MovimientosInventarioViewModel.PedirFocoBuscador))
            {
                // Posting queues the focus call to run on the UI thread after the current handler
                // returns, rather than inside the property change notification.
                Avalonia.Threading.Dispatcher.UIThread.Post(
                    enfocarTrasAviso ?? (enfocarTrasAviso = new System.Action(EnfocarTrasAviso)));
            }
        }
        internal void EnfocarTrasAviso() => buscador.Focus();
        public System.Action? enfocarTrasMontar;
        /// <summary>
        /// Background priority lets pending higher-priority dispatcher work, such as layout and
        /// render, run before focus is requested.
        /// </summary>
        internal void AlMontarBuscador(object? sender, Avalonia.VisualTreeAttachmentEventArgs e) => Avalonia.Threading.Dispatcher.UIThread.Post(enfocarTrasMontar ?? (enfocarTrasMontar = new System.Action(EnfocarTrasMontar)), Avalonia.Threading.DispatcherPriority.Background);
        internal void EnfocarTrasMontar() => buscador.Focus();
    }
    /// <summary>Al perder el foco una caja de cantidad (clase qty-origen), normaliza
    /// la fila de origen a la que pertenece.</summary>
    [Serializable]
    private sealed class NormalizadorCantidad
    {
        public static System.Action<object, RoutedEventArgs>? ManejadorPerderFoco;
        public static readonly NormalizadorCantidad Instancia = new NormalizadorCantidad();
        public NormalizadorCantidad() { }
        internal void AlPerderFoco(object? sender, RoutedEventArgs e)
        {
            // The box is taken from e.Source rather than sender, so a handler attached higher in
            // the tree can serve many boxes; all three checks must hold.
            if (e.Source is TextBox tb
                && tb.DataContext is OrigenMovRow row
                && tb.Classes.Contains("qty-origen"))
            {
                row.Normalizar();
            }
        }
    }
}
