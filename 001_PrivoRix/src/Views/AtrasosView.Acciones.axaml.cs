using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>View de atrasos: code-behind sin lógica — dispara los comandos del VM
/// (Ver / Proceder a cierre) y reanuda/detiene el VM al entrar/salir del árbol visual.</summary>
public partial class AtrasosView : UserControl
{
    public AtrasosView()
    {
        InitializeComponent();

        // Botones de fila (Ver / Proceder a cierre). El PersonaAtrasoRow va en Tag; la rama de cierre
        // se decide por la clase «at-cerrar». Routed → no hay que enganchar cada fila.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            // Source may be the button's inner content, so climb to the Button; clicks without a
            // PersonaAtrasoRow Tag or AtrasosViewModel are ignored.
            if (e.Source is Control c && c.FindAncestorOfType<Button>(includeSelf: true) is { } b && b.Tag is PersonaAtrasoRow r
                && DataContext is AtrasosViewModel vm)
            {
                // Any row button lacking «at-cerrar» opens the working day.
                if (b.Classes.Contains("at-cerrar")) vm.PedirCerrar(r);
                else vm.VerJornada(r);
            }
        }, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // DataContext is read per event; when it is null, nothing resumes or stops.
        AttachedToVisualTree += (_, _) => (DataContext as AtrasosViewModel)?.Reanudar();
        DetachedFromVisualTree += (_, _) => (DataContext as AtrasosViewModel)?.Detener();
    }
}
