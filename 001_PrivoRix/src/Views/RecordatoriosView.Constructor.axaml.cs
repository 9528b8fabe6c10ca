using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

/// <summary>
/// Cliques y teclas vía routed events en lugar de handlers en los
/// templates XAML. Los handlers declarados en
/// DataTemplate se filtran entre distintos itens de la lista y
/// borran la fila equivocada. Aquí se resuelve DataContext (item) y
/// VM (página) por separado, por clase CSS del control, sin
/// referencias de nombre.
/// </summary>
public partial class RecordatoriosView : UserControl
{
    public RecordatoriosView()
    {
        InitializeComponent();
        // Needed so Focus() on the view can take focus away from a title box.
        Focusable = true;

        // Cualquier clic en los botones de recordatorios, listas y colores.
        AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            if (DataContext is not RecordatoriosViewModel vm) return;
            // The nearest Button going up from the source wins, so a click on an icon or text
            // inside a button counts as that button's click.
            var carril = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
            switch (carril?.Tag)
            {
                case FichaRecordatorio f when carril.Classes.Contains("rc-ficha"): vm.Elegir(f.Clave); break;
                case FilaLista fl when carril.Classes.Contains("rc-editar-lista"): vm.EditarListaFila(fl); break;
                case FilaLista fl when carril.Classes.Contains("rc-borrar-lista"): vm.PedirBorrarLista(fl); break;
                case FilaLista fl when carril.Classes.Contains("rc-fila"): vm.Elegir(fl.Clave); break;
                case ItemRecordatorio it when carril.Classes.Contains("rc-check"): vm.AlternarTerminado(it); break;
                case ItemRecordatorio it when carril.Classes.Contains("rc-abrir"): vm.Abrir(it); break;
                case ItemRecordatorio it when carril.Classes.Contains("rc-prioridad"): vm.CambiarPrioridad(it); break;
                case ItemRecordatorio it when carril.Classes.Contains("rc-bandera"): vm.AlternarBandera(it); break;
                case ItemRecordatorio it when carril.Classes.Contains("rc-sub"): vm.NuevaSubtarea(it); break;
                case ItemRecordatorio it when carril.Classes.Contains("rc-quitar"): vm.Quitar(it); break;
                case ColorWidget c when carril.Classes.Contains("rc-color"): vm.ElegirColorLista(c); break;
                default: return;
            }
            // Marked handled only when a case matched; other buttons keep bubbling to their own
            // handlers.
            e.Handled = true;
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Menú de categoría
        AddHandler(MenuItem.ClickEvent, (_, e) =>
        {
            if (e.Source is MenuItem mi && mi.Tag is FilaLista fl && DataContext is RecordatoriosViewModel vm)
            {
                if (mi.Classes.Contains("rc-menu-editar")) vm.EditarListaFila(fl);
                else if (mi.Classes.Contains("rc-menu-borrar")) vm.PedirBorrarLista(fl);
                else return;
                e.Handled = true;
            }
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Enter en el título de un recordatorio con texto crea el
        // siguiente; en una subtarea, o con el título vacío, el foco
        // pasa a la vista.
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Tunnel lets this run before the TextBox handles Enter itself.
            if (e.Key is not Key.Enter ||
                e.Source is not TextBox tb || !tb.Classes.Contains("rc-titulo")) return;
            if (DataContext is not RecordatoriosViewModel vm) return;
            if (tb.Tag is not ItemRecordatorio it) return;
            // The text is copied first so the empty check below sees what was typed, not the
            // item's last value.
            it.Titulo = tb.Text ?? "";
            // Moving focus to the view takes it off the title, which raises LostFocus and so saves
            // the title.
            if (it.EsSubtarea || !it.Editable || it.Titulo.Trim().Length == 0)
                Focus();
            else
                vm.NuevoRecordatorio();
            e.Handled = true;
        }, RoutingStrategies.Tunnel, handledEventsToo: false);

        // Cuando el foco sale de un cuadro de `Título`
        AddHandler(InputElement.LostFocusEvent, (_, e) =>
        {
            if (e.Source is TextBox tb && tb.Classes.Contains("rc-titulo") &&
                tb.Tag is ItemRecordatorio it &&
                DataContext is RecordatoriosViewModel vm)
            {
                // Background priority defers the save until the focus change and pending input
                // have been processed.
                Dispatcher.UIThread.Post(() => vm.SalioDe(it),
                    DispatcherPriority.Background);
            }
        }, RoutingStrategies.Bubble, handledEventsToo: false);

        // Seguir los cambios del VM actual
        DataContextChanged += (_, _) =>
        {
            // Unsubscribing keeps a replaced view model from still calling Cambio.
            if (_vm != null) _vm.PropertyChanged -= Cambio;
            _vm = DataContext as RecordatoriosViewModel;
            if (_vm != null) _vm.PropertyChanged += Cambio;
        };
    }

    private void Cambio(object? s, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(RecordatoriosViewModel.Nuevo) ||
            _vm?.Nuevo is not { } nuevo) return;
        // Loaded priority waits until the new item's TextBox has been created; if none matches,
        // nothing is focused.
        Dispatcher.UIThread.Post(() =>
        {
            var tb = this.GetVisualDescendants().OfType<TextBox>()
                .FirstOrDefault(x => ReferenceEquals(x.Tag, nuevo));
            tb?.Focus();
            tb?.SelectAll();
        }, DispatcherPriority.Loaded);
    }

    private RecordatoriosViewModel? _vm;
}
