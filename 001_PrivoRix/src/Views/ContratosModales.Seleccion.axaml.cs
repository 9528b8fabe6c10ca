/*
 * Keeps a remembered selection of the template text box so that toolbar buttons, combos and
 * quick-block buttons can insert or wrap markup at that range even after the click moves focus
 * away. Selection changes are recorded only while the box has focus. Switching data context, or a
 * change to the template modal flag, drops the record so that edits land at the end of the text.
 * Every edit ends in Escribir, which writes the text, restores the selection and refocuses the
 * box.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Services;
using PrivoRix.ViewModels;

namespace PrivoRix.Views;

public partial class ContratosModales : UserControl
{
    /// <summary>
    /// The last known selection in the content box; while _selValida is false, Rango ignores it and
    /// returns the end of the text.
    /// </summary>
    int _selIni, _selFin; bool _selValida;

    public ContratosModales()
    {
        InitializeComponent();
        CajaContenido.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.SelectionStartProperty
                || e.Property == TextBox.SelectionEndProperty
                || e.Property == TextBox.CaretIndexProperty)
            {
                // Clicking a toolbar button takes focus from the box, and any selection change
                // after that is skipped, so the user's range survives.
                if (!CajaContenido.IsFocused) return;
                _selIni  = CajaContenido.SelectionStart;
                _selFin  = CajaContenido.SelectionEnd;
                _selValida = true;
            }
        };
        DataContextChanged += (_, _) =>
        {
            _selValida = false;
            if (DataContext is ContratosViewModel c)
                c.PropertyChanged += (_, ev) =>
                {
                    if (ev.PropertyName == nameof(ContratosViewModel.ModalPlantillaAbierto))
                        _selValida = false;
                };
        };
        BtnNegrita.Click   += (_, _) => Envolver("**", "**");
        BtnSubrayado.Click += (_, _) => Envolver("__", "__");
        BtnCursiva.Click   += (_, _) => Envolver("*", "*");
        BtnVineta.Click    += (_, _) => Insertar("\n- ");
        BtnNumerada.Click  += (_, _) => Insertar("\n1. ");
        FormatoCombo.SelectionChanged += (_, _) =>
        {
            var modo = FormatoCombo.SelectedIndex;
            // Index 0 is the neutral entry. Resetting to it below fires this handler again, and
            // this guard stops that second call.
            if (modo <= 0) return;
            var (ini, fin) = Rango();
            var nuevo = Contratos.CambiarCaja(CajaContenido.Text!, ini, fin, modo == 1);
            FormatoCombo.SelectedIndex = 0;
            // The changed range stays selected, from ini to fin, with the caret at fin.
            Escribir(nuevo, fin, ini, fin);
        };
        MarcadorCombo.SelectionChanged += (_, _) =>
        {
            if (MarcadorCombo.SelectedItem is not MarcadorContratoItem it) return;
            // Clearing the selection lets the same marker be chosen again. The re-entry this
            // causes has no item, so the type check drops it.
            MarcadorCombo.SelectedIndex = -1;
            Insertar(it.Texto);
        };
        Bloques.AddHandler(Button.ClickEvent, (_, e) =>
        {
            if (e.Source is not Visual v) return;
            // The click source can be content inside the button, so the code walks up to the
            // nearest Button to read the block from its Tag.
            if ((v.GetSelfAndVisualAncestors().OfType<Button>().FirstOrDefault()
                    ?.Tag) is not BloqueRapido bl) return;
            // A leading newline is added only when the box already holds text.
            var pre = string.IsNullOrWhiteSpace(CajaContenido.Text) ? "" : "\n";
            Insertar(pre + bl.Contenido + "\n");
        }, RoutingStrategies.Bubble);
        BtnCopiar.Click += async (_, _) =>
        {
            if (DataContext is not ContratosViewModel vm
                || vm.GenPreview.Trim().Length == 0) return;
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard == null) return;
            try
            {
                await clipboard.SetTextAsync(vm.GenPreview);
                vm.GenEsError = false;
                vm.GenMsg = "Contrato copiado al portapapeles.";
            }
            catch (Exception ex) { Bitacora.Escribir("Contratos.Copiar", ex); }
        };
    }

    // Rango seleccionado o, sin foco registrado, insertar al final.
    (int ini, int fin) Rango()
    {
        var n = (CajaContenido.Text ?? "").Length;
        if (!_selValida) return (n, n);
        // The text may have shrunk since the selection was recorded; with a stored 50 and 30
        // characters, both ends clamp to 30.
        return (Math.Clamp(_selIni, 0, n), Math.Clamp(_selFin, 0, n));
    }

    void Insertar(string texto)
    {
        var (ini, fin) = Rango();
        var (nuevo, cursor) = Contratos.Insertar(CajaContenido.Text!, ini, fin, texto);
        Escribir(nuevo, cursor, cursor, cursor);
    }

    void Envolver(string prefijo, string sufijo)
    {
        var (ini, fin) = Rango();
        var (nuevo, cursor) = Contratos.Envolver(CajaContenido.Text!, ini, fin,
            prefijo, sufijo);
        Escribir(nuevo, cursor, cursor, cursor);
    }

    void Escribir(string texto, int cursor, int selIni, int selFin)
    {
        // Con ContratosViewModel como contexto escribe en él;
        // en caso contrario, directamente en el TextBox.
        if (DataContext is ContratosViewModel vm) vm.PlantillaContenido = texto;
        else CajaContenido.Text = texto;
        // The selection is stored here directly, because the change handler records nothing unless
        // Focus succeeds.
        _selIni  = selIni;
        _selFin  = selFin;
        _selValida = true;
        CajaContenido.Focus();
        CajaContenido.CaretIndex  = cursor;
        CajaContenido.SelectionStart = selIni;
        CajaContenido.SelectionEnd   = selFin;
    }
}
