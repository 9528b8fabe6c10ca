/*
 * Shows the day's employees who have an entry with no exit, and lets the user close one such
 * entry. The constructor installs a single click handler and starts a first load. RecargarAsync
 * fetches the list and passes it to RenderLista, or shows a status text if the fetch fails. A
 * click asks for confirmation, closes the entry through JornadasRepo, reports the outcome and
 * reloads.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using PrivoRix.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoRix.Views;

/// <summary>
/// Panel de atrasos del día: lista las entradas sin cerrar y permite
/// cerrarlas a la hora actual.
/// </summary>
public partial class AtrasosView : UserControl
{
    /// <summary>
    /// Stays true while a load is in progress, so a call made during that time returns 0 at once
    /// without fetching.
    /// </summary>
    private bool _cargando;

    public AtrasosView()
    {
        InitializeComponent();
        // One handler on the whole control receives Click events bubbling up from every button
        // inside it, including the buttons in each row, so the handler has to filter them.
        AddHandler(Button.ClickEvent, AlPulsarCerrar);
        MostrarEstado("Cargando…");
        // The task is not awaited; RecargarAsync catches and logs its own exceptions.
        _ = RecargarAsync();
    }

    /// <summary>Permite recargar desde fuera (por ejemplo tras
    /// cerrar fichajes desde otra vista o al cambiar de día).</summary>
    public new async Task<int> RecargarAsync()
    {
        // A skipped load also returns 0, the same value as an empty list.
        if (_cargando) return 0;
        _cargando = true;
        try
        {
            var lista = await ReportesRepo.EmpleadosEnAlertaHoyAsync();
            RenderLista(lista);
            return lista.Count;
        }
        catch (Exception ex)
        {
            WriteLog($"AtrasosView: {ex.Message}");
            MostrarEstado("(no se pudieron cargar los atrasos)");
            return 0;
        }
        finally { _cargando = false; }
    }

    private void RenderLista(IReadOnlyList<AtrasoInfo> lista)
    {
        ListContainer.ItemsSource = null;
        if (lista.Count == 0)
        {
            MostrarEstado("Sin atrasos pendientes hoy. 👍");
            return;
        }
        EstadoLabel.IsVisible = false;
        ListContainer.ItemsSource = lista;
    }

    private void MostrarEstado(string texto)
    {
        EstadoLabel.Text      = texto;
        EstadoLabel.IsVisible = true;
        ListContainer.ItemsSource = null;
    }

    private async void AlPulsarCerrar(object? sender, RoutedEventArgs e)
    {
        // The handler ignores any button without the at-cerrar class or without an AtrasoInfo in
        // its Tag.
        if (e.Source is not Button btn || !btn.Classes.Contains("at-cerrar") || btn.Tag is not AtrasoInfo info) return;

        // Confirma con dialogo simple: super-sencillo (YesNo MessageBox).
        var ok = await DialogService.PreguntarSiNoAsync(
            "Cerrar atraso",
            $"¿Estás seguro que quieres cerrar la jornada de hoy a la hora actual?\n\n" +
            $"Esta accion finaliza a las {info.HoraActualTexto} la entrada sin salida registrada.\n" +
            $"La operación queda auditada.");
        if (!ok) return;

        // Disabling the button blocks a second close on the same row while the call is pending;
        // the finally block enables it again.
        btn.IsEnabled = false;
        try
        {
            var nuevo = await JornadasRepo.CerrarFichajeAsync(info.FichajeEntradaId);
            // A result of zero or less counts as nothing closed.
            if (nuevo <= 0)
            {
                await DialogService.MostrarAsync("No se pudo cerrar",
                    "El fichaje ya estaba cerrado o no se encontro.");
            }
            else
            {
                await DialogService.MostrarAsync("Atraso cerrado",
                    $"Se ha cerrado la entrada sin salida. Hora de cierre: {info.HoraActualTexto}.");
            }
            // Recargamos la lista (si quedan casos, siguen aqui).
            await RecargarAsync();
        }
        catch (Exception ex)
        {
            WriteLog($"AlPulsarCerrar: {ex.Message}");
            await DialogService.MostrarAsync("Error", ex.Message);
        }
        finally { btn.IsEnabled = true; }
    }
}
