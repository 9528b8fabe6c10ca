using System;
using Avalonia.Controls;

namespace PrivoRix.Views
{
    public partial class EtiquetadorView : UserControl
    {
        // Observador sencillo que pasa cada valor recibido a una acción.
        private sealed class Observador<T> : IObserver<T>
        {
            private readonly Action<T> _a;
            public Observador(Action<T> a) { _a = a; }
            /// <summary>
            /// Completion and errors are ignored, so the action only ever sees values delivered
            /// through OnNext.
            /// </summary>
            public void OnCompleted() { }
            public void OnError(Exception error) { }
            /// <summary>
            /// Runs the action synchronously on whichever thread the source raises the
            /// notification.
            /// </summary>
            public void OnNext(T value) => _a(value);
        }
    }
}
