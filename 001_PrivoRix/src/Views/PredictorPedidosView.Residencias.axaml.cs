using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PrivoRix.Models;
using PrivoRix.Services;
using Avalonia.Threading;

namespace PrivoRix.Views;

public partial class PredictorPedidosView : UserControl
{
    public PredictorPedidosView()
    {
        InitializeComponent();
        TxtBuscar.TextChanged += (s, e) => Aplicar(TxtBuscar.Text ?? "");
        // Doble click para editar (mantenemos manual por compatibilidad)
        TablaPedidos.DoubleTapped += (s, e) => EditarPedido();

        // Construir tabla dinámica con el modelo vigente (días = curva 35 días)
        RecrearTabla(_dias);
        CargarResidencias();
    }

    private void CargarResidencias()
    {
        CmbResidencia.Items.Clear();
        // At most 500 residences are listed; the combo is rebuilt from scratch on every call,
        // including after an upload.
        var residencias = AppService.BuscarResidencias("", 500);
        CmbResidencia.Items.Add(new ComboBoxItem
        {
            Content = "(Todas)",
            Tag = 0,
        });
        foreach (var r in residencias)
        {
            // A row without an id gets Tag 0, so selecting it behaves like "(Todas)".
            int id = r.TryGetValue("id", out var v) && v != null ? Convert.ToInt32(v) : 0;
            string codigo = r.TryGetValue("codigo", out var c) ? c?.ToString() ?? "" : "";
            string nombre = r.TryGetValue("nombre", out var n) ? n?.ToString() ?? "" : "";
            // With no name only the code is shown, e.g. "R12" instead of "R12 — Name".
            string etiqueta = string.IsNullOrWhiteSpace(nombre) ? codigo : $"{codigo} — {nombre}";
            CmbResidencia.Items.Add(new ComboBoxItem
            {
                Content = etiqueta,
                Tag = id,
            });
        }
        CmbResidencia.Items.Add(new ComboBoxItem
        {
            Content = "➕ Subir listas nuevas…",
            Tag = -1,
        });
        // Setting the index raises the selection change, which may refresh the summary before the
        // explicit call below does it again.
        CmbResidencia.SelectedIndex = 0;
        RefrescarResumenResidencia();
    }

    /// <summary>
    /// Tag values: 0 is "(Todas)", -1 is the upload entry, any other value is a residence id taken
    /// from the loaded rows.
    /// </summary>
    private void CmbResidencia_Changed(object? sender, SelectionChangedEventArgs e)
    {
        // Si el usuario eligió la opción "Subir listas nuevas", abrimos el importador.
        if (CmbResidencia.SelectedItem is ComboBoxItem it && it.Tag is int tag && tag == -1)
        {
            // Volvemos a "(todas)" y abrimos el diálogo de subida
            CmbResidencia.SelectedIndex = 0;
            // Fire-and-forget so the selection handler returns at once; SubirListasAsync catches
            // its own exceptions, so none escape here.
            _ = SubirListasAsync();
            return;
        }
        RefrescarResumenResidencia();
    }

    /// <summary>
    /// Lee las Pautas de Administración del año en curso y muestra a la derecha
    /// del selector el resumen alimentario de la residencia. Si la lectura
    /// fallara por cualquier motivo, el resumen se queda vacío (sin romper).
    /// </summary>
    private void RefrescarResumenResidencia()
    {
        // The summary controls may be null; in that case nothing is refreshed and no error text is
        // shown.
        if (_resumenAlimentoVacia == null || _resumenAlimentoItems == null) return;
        _resumenAlimentoItems.Clear();
        try
        {
            int idRes = IdResidenciaSeleccionada();
            var (nombreRes, lineas) = AppService.ResumenPautasAlimentoAnyoActual(idRes);
            if (string.IsNullOrEmpty(nombreRes)) nombreRes = "(Todas)";
            PedidosAlimento.Views.PautasAlimentoView.RellenarResumenPanelMirador(
                _resumenAlimentoItems, lineas);
            _resumenAlimentoVacia.Text = ""; // ya tenemos datos
            System.Console.Error.WriteLine($"[Predictor res-select] résumen '{nombreRes}' → {lineas.Count} lin");
        }
        catch (Exception rex)
        {
            System.Console.Error.WriteLine($"[Predictor res-select] résumen ERROR: {rex.GetType().Name}: {rex.Message}");
            if (_resumenAlimentoVacia != null)
                _resumenAlimentoVacia.Text = "⚠ No se pudo leer la pauta.";
        }
    }

    /// <summary>
    /// Devuelve el id de la residencia seleccionada en el combo o 0 si seleccionó
    /// "(Todas)".
    /// </summary>
    private int IdResidenciaSeleccionada()
    {
        // Both "(Todas)" and the upload entry map to 0, since only positive tags count as a
        // residence.
        if (CmbResidencia.SelectedItem is ComboBoxItem it && it.Tag is int tag && tag > 0)
            return tag;
        return 0;
    }

    /// <summary>
    /// Abre el diálogo estándar de subida (con drag&amp;drop) y, tras cerrar con éxito,
    /// recarga el combo de residencias para que aparezca la nueva.
    /// </summary>
    private async System.Threading.Tasks.Task SubirListasAsync()
    {
        try
        {
            var dlg = new Views.DialogoSubidaListas();
            var win = TopLevel.GetTopLevel(this) as Window;
            if (win != null) await dlg.ShowDialog(win); else dlg.Show();

            // History is written only when the dialog returns at least one residence; the combo is
            // reloaded in every case.
            if (dlg.Resultado != null && dlg.Resultado.Count > 0)
            {
                // The history write is not awaited, so its failure is not caught by this try
                // block.
                _ = AppService.EscribirHistoricoSubidaListasAsync(
                    "gescom:mirador:subir-listas",
                    $"{dlg.Resultado.Count} residencias · {dlg.Resultado.Sum(r => r.Personas.Count)} personas",
                    dlg.Resultado.Sum(r => r.Personas.Count));
            }

            CargarResidencias();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Error subir listas: {ex.Message}");
        }
    }
}
