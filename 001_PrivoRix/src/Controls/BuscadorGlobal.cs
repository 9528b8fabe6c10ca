/*
 * Keeps one product-search view model per top-level window and builds its view on first use inside
 * that window's overlay layer, sized to cover the layer. Abrir and AbrirEnLista both go through
 * Del, which creates the view when it is missing, while De only looks up an existing one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using PrivoRix.ViewModels;
using PrivoRix.Views;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace PrivoRix.Controls
{
    public static class BuscadorGlobal
    {
        /// <summary>
        /// Adapts a plain callback to IObserver so a bounds subscription reruns it on every new
        /// value; errors and completion are ignored.
        /// </summary>
        private sealed class Observador : IObserver<Rect>
        {
            private Action _cambio;
            public Observador(Action cambio) { _cambio = cambio; }
            public void OnNext(Rect value) { _cambio(); }
            public void OnError(Exception error) {}
            public void OnCompleted() {}
        }

        /// <summary>
        /// Keyed weakly by window, so an entry does not keep its window alive.
        /// </summary>
        private static readonly ConditionalWeakTable<TopLevel, BuscadorProductosViewModel> _vms = new();
        /// <summary>
        /// Unlike Del, this never creates anything and returns null until a search has been opened
        /// in that window.
        /// </summary>
        public static BuscadorProductosViewModel? De(Visual desde)
        {
            var top = TopLevel.GetTopLevel(desde);
            return top != null && _vms.TryGetValue(top, out var vm) ? vm : null;
        }
        public static void Abrir(Visual desde, string titulo, string? inicial, bool permiteLibre,
            Action<ProductoHallado, string>? alElegir)
            => Del(desde)?.Abrir(titulo, inicial, alElegir, permiteLibre,
                "Usar «{0}» tal como está escrito (no es del maestro)");

        public static void AbrirEnLista(Visual desde, string titulo, System.Collections.IEnumerable items,
            string inicial, Action<object> alElegir)
            => Del(desde)?.AbrirEnLista(titulo, items, SelectorDeLista.TextoDe, SelectorDeLista.CodigoDe, inicial, alElegir);

        /// <summary>
        /// Returns null when desde has no top-level or no overlay layer, so the callers' ?. calls
        /// then do nothing.
        /// </summary>
        private static BuscadorProductosViewModel? Del(Visual desde)
        {
            var top = TopLevel.GetTopLevel(desde);
            if (top != null)
            {
                if (OverlayLayer.GetOverlayLayer(desde) is { } capa)
                {
                    if (!_vms.TryGetValue(top, out var vm))
                    {
                        vm = new BuscadorProductosViewModel();
                        var vista = new BuscadorProductos { DataContext = vm };
                        void ajustar()
                        {
                            vista.Width = capa.Bounds.Width;
                            vista.Height = capa.Bounds.Height;
                        }
                        // Resizes the view on each later bounds change; the direct call below
                        // sizes it right away.
                        capa.GetObservable(Visual.BoundsProperty).Subscribe(new Observador(ajustar));
                        ajustar();
                        capa.Children.Add(vista);
                        _vms.Add(top, vm);
                    }
                    return vm;
                }
            }
            return null;
        }
    }
}
