/*
 * Wraps a callback as an observer for the view, and each value pushed to it runs that callback.
 */
using System;
using Avalonia.Controls;

namespace PrivoRix.Views;

public partial class EtiquetadorView : UserControl
{
    private sealed class Observador<T>
        : System.IObserver<T>
    {
        private readonly Action<T> _a;
        public Observador(Action<T> a) { _a = a; }
        /// <summary>
        /// Completion and errors are ignored, not passed on.
        /// </summary>
        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void OnNext(T value) { _a(value); }
    }
}
