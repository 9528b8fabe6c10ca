/*
 * Nested helper classes supply filters and a selector for ProcesoView, each holding the values its
 * method compares against, which must be set before the method is used. They match text boxes by
 * style class and Tag, find the step row owning a control row, and pick visible drop targets.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PrivoRix.ViewModels;
using System;

namespace PrivoRix.Views;

public partial class ProcesoView : UserControl
{
    private sealed class LayoutLambdas
    {
        public static Func<Avalonia.Controls.Panel, bool> PanelFilter;

        public static Func<ValueTuple<Avalonia.Controls.Control, Rect?>, double> AreaSelector;
        public static readonly ProcesoView.LayoutLambdas Instance = new ProcesoView.LayoutLambdas();


        /// <summary>
        /// Width times height of the bounds. Item2 must have a value, or Value throws. A 40 by 10
        /// rect gives 400.
        /// </summary>
        internal double GetArea(ValueTuple<Avalonia.Controls.Control, Avalonia.Rect?> x)
        {
            return x.Item2.Value.Width * x.Item2.Value.Height;
        }
    }

    private sealed class ControlOwnerMatch
    {
        public ViewModels.ControlEditRow Control;


        internal bool ContainsControl(ViewModels.PasoEditRow p)
        {
            return p.Controles.Contains(Control);
        }
    }

    private sealed class TareaMatch
    {
        public ViewModels.PasoEditRow r;
        public ProcesoView View;
        public Func<TextBox, bool> TareaFilter;


        internal bool IsTareaBox(TextBox t)
        {
            if (t.Classes.Contains("pr-tarea"))
            {
                // Reference match against row r, so r must be set first.
                return t.Tag == r;
            }
            return false;
        }
    }

    private sealed class CantidadMatch
    {
        public long padre;
        public long insumo;
        public ProcesoView View;
        public Func<TextBox, bool> CantidadFilter;


        internal bool IsCantidadBox(TextBox t)
        {
            // Both parent and product ids must match. Boxes whose Tag is not a NodoEditRow fail.
            if (t.Classes.Contains("pr-cantidad") && t.Tag is ViewModels.NodoEditRow nodoEditRow && nodoEditRow.PadreId == padre)
            {
                return nodoEditRow.ProductoId == insumo;
            }
            return false;
        }
    }

    private sealed class DestinoMatch
    {
        public ProcesoView View;
        public Point pos;

        internal bool IsDestino(Avalonia.Controls.Control c)
        {
            if (c.Classes.Contains("dd-destino") && c.IsEffectivelyVisible)
            {
                // Leaves out the control held in the view's _fuenteCtl.
                return c != View._fuenteCtl;
            }
            return false;
        }
    }
}
