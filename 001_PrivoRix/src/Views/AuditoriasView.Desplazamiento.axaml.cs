using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views
{
    public partial class AuditoriasView : UserControl
    {
        public AuditoriasView()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        // Se suscribe a pedido (evento del ViewModel) para scrollear a la sección que
        // vence, con la sección ya expandida y la altura estable.
        private void OnLoaded(object? sender, RoutedEventArgs e)
        {
            // Subscribes only if the DataContext is already the view model when Loaded fires.
            if (DataContext is AuditoriasViewModel vm)
                vm.PedirScrollA += OnPedirScrollA;
        }

        private void OnPedirScrollA(object? sender, Control destino)
        {
            // Targets outside this view's visual tree are ignored.
            if (!TryGetDescendant(this, destino, out var ruta))
                return;
            // 1 nivel -> la propia sección (anclada arriba). 2 niveles (la pregunta
            // dentro de su sección) -> también la sección, para verla entera.
            ((ruta.Count >= 2 ? ruta[^2] : ruta[0]) as Control)
                ?.BringIntoView(new Rect(0, 0, 10, 40));
        }

        /// <summary>
        /// Depth-first search. On success the path runs from root down to target, both included; on
        /// failure it is empty.
        /// </summary>
        private bool TryGetDescendant(Control? root, Control target, out List<Visual> path)
        {
            path = new List<Visual>();
            if (root == null) return false;
            if (ReferenceEquals(root, target)) { path.Add(root); return true; }
            foreach (var child in root.GetVisualChildren())
            {
                if (child is Control cc && TryGetDescendant(cc, target, out var hijo))
                {
                    // Root goes first so the list stays ordered top-down, which makes ruta[^2] the
                    // target's direct visual parent.
                    path.Add(root); path.AddRange(hijo); return true;
                }
            }
            return false;
        }

        // Enter confirma la pregunta/guardar no conformidad en lugar de insertar
        // salto de línea en descripciones y evidencias (que son multilínea).
        private void OnPregKeyDown(object? sender, KeyEventArgs e)
        {
            // Shift+Enter falls through so the TextBox still inserts a line break.
            if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
            if (DataContext is AuditoriasViewModel vm
                && vm.BloqueSeleccionado?.Contenido is AuditoriaPregunta p)
            {
                // Enter is consumed only when the selected block holds a question; otherwise the
                // TextBox gets it.
                e.Handled = true;
                p.ConfirmarPreguntaCommand.Execute(null);
            }
        }
    }
}
