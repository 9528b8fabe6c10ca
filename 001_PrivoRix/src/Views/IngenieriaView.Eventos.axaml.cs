/*
 * Connects this view's input events to an IngenieriaViewModel from code-behind. One bubbling click
 * handler routes clicks to view-model actions, keyed on the row object in a control's Tag plus a
 * style class. A file picker passes the chosen local path to the view model, a double tap on the
 * documents grid opens the selected row, and Escape closes the open detail. Every handler reads
 * DataContext when it fires, so nothing happens until an IngenieriaViewModel is set.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using PrivoRix.ViewModels;
using System;
using System.Linq;

namespace PrivoRix.Views
{
    public partial class IngenieriaView : UserControl
    {
        public IngenieriaView()
        {
            // Must run before the FindControl lookups below, or the named controls would not be
            // found.
            InitializeComponent();

            // Clicks en botones con acción y checks (delegado en la vista).
            AddHandler(Button.ClickEvent, (_, e) =>
            {
                if (e.Source is not Visual v || DataContext is not IngenieriaViewModel vm) return;
                // A CheckBox is itself a Button, so check boxes are tested first; otherwise a
                // done-check would fall into the button switch below.
                var chk = v.GetSelfAndVisualAncestors().OfType<CheckBox>().FirstOrDefault();
                if (chk?.Tag is TareaCambioRow tr && chk.Classes.Contains("ig-hecha"))
                {
                    // A null or indeterminate IsChecked counts as not done.
                    vm.MarcarTarea(tr, chk.IsChecked == true);
                    e.Handled = true;
                    return;
                }
                var btn = v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault();
                // Both the Tag's type and a class must match, so one RevisionRow tag can drive
                // open, approve or remove depending on the button's class.
                switch (btn?.Tag)
                {
                    case CambioRow c when btn.Classes.Contains("ig-cambio"):
                        vm.AbrirCambio(c);
                        break;
                    case DocumentoRow d when btn.Classes.Contains("ig-doc"):
                        vm.AbrirDocumento(d);
                        break;
                    case TareaCambioRow t when btn.Classes.Contains("ig-quitar-t"):
                        vm.QuitarTarea(t);
                        break;
                    case RevisionRow r when btn.Classes.Contains("ig-abrir"):
                        vm.AbrirArchivo(r);
                        break;
                    case RevisionRow r when btn.Classes.Contains("ig-aprobar"):
                        vm.AprobarRevision(r);
                        break;
                    case RevisionRow r when btn.Classes.Contains("ig-quitar-r"):
                        vm.QuitarRevision(r);
                        break;
                    default:
                        // Unrecognised clicks stay unhandled, so other handlers still receive
                        // them.
                        return;
                }
                e.Handled = true;
            }, RoutingStrategies.Bubble);

            // Elegir archivo del diálogo de revisión.
            var elegir = this.FindControl<Button>("ElegirArchivo");
            if (elegir is not null) elegir.Click += async (_, _) =>
            {
                if (DataContext is not IngenieriaViewModel vm) return;
                var sp = TopLevel.GetTopLevel(this)?.StorageProvider;
                if (sp is null) return;
                var files = await sp.OpenFilePickerAsync(new()
                {
                    Title = "Archivo de la revisión",
                    AllowMultiple = false,
                    FileTypeFilter = new FilePickerFileType[]
                    {
                        new("PDF o imagen") { Patterns = new[] { "*.pdf", "*.jpg", "*.jpeg", "*.png", "*.dwg", "*.dxf" } },
                        FilePickerFileTypes.All,
                    },
                });
                // Only the first file is used, and a file with no local path is ignored.
                if (files.Count > 0 && files[0].TryGetLocalPath() is { } p) vm.ArchivoElegido(p);
            };

            // Doble clic abre el documento.
            foreach (var (nombre, abrir) in new (string, Action<object?>)[]
            {
                ("TablaDocs", x => { if (x is DocumentoRow d && DataContext is IngenieriaViewModel vm) vm.AbrirDocumento(d); })})
            {
                // A missing grid is skipped, and SelectedItem is read at tap time, so a tap with
                // no selection passes null and opens nothing.
                var g = this.FindControl<DataGrid>(nombre);
                if (g is not null)
                    g.DoubleTapped += (_, _) => abrir(g.SelectedItem);
            }

            // Escape cierra el detalle (del cambio o del documento) abierto.
            AddHandler(KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Escape || DataContext is not IngenieriaViewModel vm) return;
                // An open change detail wins over an open document; with neither open, Escape is
                // left unhandled.
                if (vm.CambioAbierto) vm.CerrarCambioCommand.Execute(null);
                else if (vm.DocAbierto) vm.CerrarDocumentoCommand.Execute(null);
                else return;
                e.Handled = true;
            }, RoutingStrategies.Bubble);
        }
    }
}
