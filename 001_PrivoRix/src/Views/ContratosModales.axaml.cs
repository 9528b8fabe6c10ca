/*
 * Code-behind for a contract-editing modal, where toolbar, format-combo and marker-combo handlers
 * turn clicks into edits of CajaContenido through Contratos helpers. A separate handler copies the
 * view model's generated preview to the clipboard. Every edit targets the range from Rango: the
 * stored selection when _selValida is set, otherwise the end of the text. Opening the modal, or
 * any later ModalPlantillaAbierto change, clears that flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using PrivoRix.Services;
using PrivoRix.ViewModels;
using System;
using Avalonia.Controls.Primitives;

namespace PrivoRix.Views;

public partial class ContratosModales : UserControl
{
    private int _selIni;
    private int _selFin;
    private bool _selValida;

    // Rango de inserción: selección conservada o cursor final (estilo Word).
    private (int inicio, int fin) Rango()
    {
        // Clamping to the current length keeps a stale selection inside the text. For example, a
        // stored 5..12 on an 8-character text becomes 5..8.
        int n = (CajaContenido.Text ?? "").Length;
        return _selValida
            ? (Math.Clamp(_selIni, 0, n), Math.Clamp(_selFin, 0, n))
            : (n, n);
    }

    private void Insertar(string texto)
    {
        var (ini, fin) = Rango();
        var (nuevo, pos) = Contratos.Insertar(CajaContenido.Text, ini, fin, texto);
        Escribir(nuevo, pos, pos, pos);
    }

    private void Envolver(string prefijo, string sufijo)
    {
        var (ini, fin) = Rango();
        var (nuevo, pos) = Contratos.Envolver(
            CajaContenido.Text, ini, fin, prefijo, sufijo);
        Escribir(nuevo, pos, pos, pos);
    }

    private void AlAbrirModal(object? sender, EventArgs e)
    {
        _selValida = false;
        if (DataContext is ContratosViewModel vm)
            vm.PropertyChanged += (_, ev) =>
            {
                if (ev.PropertyName == nameof(ContratosViewModel.ModalPlantillaAbierto))
                    _selValida = false;
            };
    }

    // ===== Toolbar (formato) =====
    private void UpNegrita(object? s, RoutedEventArgs e) => Envolver("**", "**");
    private void UpCursiva(object? s, RoutedEventArgs e) => Envolver("__", "__");
    private void UpSubrayado(object? s, RoutedEventArgs e) => Envolver("*", "*");
    private void UpLista(object? s, RoutedEventArgs e) => Insertar("\n- ");
    private void UpNumerada(object? s, RoutedEventArgs e) => Insertar("\n1. ");

    private void UpCaja(object? s, SelectionChangedEventArgs e)
    {
        int idx = FormatoCombo.SelectedIndex;
        // Index 0 counts as no choice, so the reset to 0 below, which raises this handler again,
        // stops here. Index 1 passes true to CambiarCaja, and any higher index passes false.
        if (idx <= 0) return;
        var (ini, fin) = Rango();
        var nuevo = Contratos.CambiarCaja(CajaContenido.Text, ini, fin, idx == 1);
        FormatoCombo.SelectedIndex = 0;
        Escribir(nuevo, fin, ini, fin);
    }

    // ===== Biblioteca de marcadores =====
    private void UpMarcador(object? sender, SelectionChangedEventArgs e)
    {
        if (MarcadorCombo.SelectedItem is not MarcadorContratoItem item) return;

        // Clearing the selection lets the same marker be picked twice in a row. The handler then
        // runs again with a null item and returns at the check above.
        MarcadorCombo.SelectedIndex = -1;
        Insertar(item.Texto);
    }

    // Copia al portapapeles el contrato generado.
    private async void UpCopiar(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ContratosViewModel vm
            || string.IsNullOrWhiteSpace(vm.GenPreview))
            return;

        // Without a top-level or a clipboard, the copy is skipped without a message.
        var portapapeles = TopLevel.GetTopLevel(this)?.Clipboard;
        if (portapapeles == null) return;
        try
        {
            await portapapeles.SetTextAsync(vm.GenPreview);
            vm.GenEsError = false;
            vm.GenMsg = "Contrato copiado al portapapeles.";
        }
        catch (Exception ex)
        {
            // A failure is only logged, and GenMsg and GenEsError keep their previous values.
            Bitacora.Escribir("Contratos.Copiar", ex);
        }
    }
}
