/*
 * Code-behind for a field-staff view whose event handlers read the row or map indicator that
 * raised an event and hand the work to a PersonalTerrenoViewModel taken from DataContext. Handlers
 * return quietly when the sender's Tag is not a row or DataContext is not that view model. Several
 * handlers open dialogs or read the database first and then reload the view model's rows. Clicking
 * a map indicator changes its state, refreshes the matching grid row and, for states "V" or "C",
 * may open a search dialog that can clear other rows bearing the same numeric code.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PrivoRix.Models;
using PrivoRix.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using PaCa = PrivoRix.Services.PapeletaMuestreo;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace PrivoRix.Views;

public partial class PersonalTerrenoView : UserControl
{
    public PersonalTerrenoView()
    {
        InitializeComponent();
    }

    private async void OnRegistrarObra(object? sender, RoutedEventArgs e)
    {
        // delegar a la ventana VentasIngresoWindow (ya existe) ajustada para que proponga y al registrar actualice Valcode.
        var w = new VentasIngresoWindow();
        // Pushes the client chosen in the dialog into the view model while the dialog is still
        // open.
        w.ClienteSeleccionado += (s, id) => { if (DataContext is PersonalTerrenoViewModel v) v.ClienteSeleccionado = id; };
        w.Titulo = "Registrar venta de campo";
        // Proponer piscina recién creada (último código que empiece por C o P)
        await using var conn = GescomDatabase.Db.Abrir();
        // Proposes the most recent id_embarcacion by FechaAlta; with an empty table the proposal
        // becomes an empty string.
        var ult = await conn.QueryFirstOrDefaultAsync<string?>(
            "SELECT id_embarcacion FROM ltemb ORDER BY FechaAlta DESC LIMIT 1");
        w.PropuestaEmbarcacion = ult ?? "";
        var r = await w.ShowDialog<bool?>((TopLevel.GetTopLevel(this) as Avalonia.Controls.Window)!);
        // The view reloads only when the dialog closes with true; a cancel or a null result leaves
        // the rows as they are.
        if (r == true && DataContext is PersonalTerrenoViewModel vm)
            await vm.RecargarVisible();
    }

    private async void OnLinkear(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control ctl || ctl.Tag is not PersonalTerrenoFilaVM f) return;
        if (DataContext is not PersonalTerrenoViewModel vm) return;
        var r = await vm.LinkearPosicionAsync(f.CodAlternativo);
        // An empty or null link result means nothing was linked, so the name lookup and reload are
        // skipped.
        if (!string.IsNullOrEmpty(r))
        {
            await vm.ResolverNombreEmbarcacion(f.CodAlternativo);
            vm.RecargarVisibleComando.Execute(null);
        }
    }

    private void OnResaltarPendientes(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not PersonalTerrenoViewModel vm) return;
        vm.Pendientes.Clear();
        var rows = vm.Rows;
        // Scans a window from one row before the cursor to 19 rows after it, clamped to the list,
        // e.g. cursor 10 with 25 rows gives indexes 9 to 24, and cursor 0 gives 0 to 19.
        for (int i = Math.Max(0, vm.PosicionCursor - 1); i < Math.Min(rows.Count, vm.PosicionCursor + 20); i++)
        {
            // Rows at indexes 0 to 5 are never marked pending.
            if (i < 6) continue;
            var f = rows[i];
            if (!f.TieneCodigo && !f.TieneVenta)
                vm.Pendientes.Add(f);
        }
    }



    private async void OnIndicadorClick(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control ctl) return;
        var ind = ctl.GetVisualAncestors().OfType<MapaIndicador>().FirstOrDefault();
        var vm = DataContext as PersonalTerrenoViewModel;
        if (ind == null || vm == null || string.IsNullOrEmpty(ind.CodAlternativo)) return;
        
        var nuevoEstado = await vm.CicloEstado(ind.CodAlternativo);
        // The indicator shows the state returned by the view model, so both stay in step.
        ind.Estado = nuevoEstado;
        
        // REAL-TIME REFRESH: Sincronizar DataGrid
        var fila = vm.Rows.FirstOrDefault(r => r.CodAlternativo == ind.CodAlternativo);
        if (fila != null)
        {
            // Hacer dummy-set para disparar OnPropertyChanged y redibujar
            fila.Sucursal = fila.Sucursal; 
        }

        // TRACK 5: Obtenemos la ventana raíz soportando VisualRoot de forma segura
        var parentVisual = ind.Parent as Avalonia.Visual;
        // Null when the indicator has no parent or its root is not a Window, which later stops the
        // search dialog from opening.
        var root = parentVisual?.VisualRoot as Avalonia.Controls.Window;

        // Auto-tracción de los códigos enlazados si uno tiene código o venta
        if (nuevoEstado is "V" or "C" && int.TryParse(ind.CodAlternativo, out var idOrigen))
        {
            // Counts linked rows left untouched because they are locked; only the clearing step
            // below adds to it.
            int salteoIds = 0;
            // Runs synchronously, so the calling thread stays blocked for the GPS read, the TCP
            // poll and the 1.5 s pause before the single retry. It returns true when raw data
            // arrives or the poll reports "actualizado" or "ya_fresco"; any exception gives false.
            Func<int, bool> tryAutotraccionar = id => {
                try {
                    var prog = new System.Progress<bool?>();
                    // Botón "Buscar en terreno": leer el paquete (un GPS tarda su ronda) y
                    // enlazar SOLO lo que el remoto ya envió — mostrando la cola por puerto.
                    var crudo = GpsLecturaCruda.LeerTodoYDescargarEnLinea(null, 12000, id, msg =>
                    {
                        // Progress text is posted to the UI thread because the read may report
                        // from another thread.
                        try { Avalonia.Threading.Dispatcher.UIThread.Post(() => vm.Status = msg); } catch { }
                    });
                    if (crudo != null) return true;
                    // Operario confirmó ir a la oficina: el código existe y está VIVO en la
                    // central (lo vio en el TCP o de antes); base vacía no es motivo (la
                    // plantilla vuelve a enviarlo, o el operario avisa). No pillado: mensaje claro.
                    var repollTcp = PrivoRix.Services.GpsProtocolo.ActualizarRepollEnTcpAsync(id).GetAwaiter().GetResult();
                    if (repollTcp is "no_pillado" or "central_apagada")
                    {
                        System.Threading.Thread.Sleep(1500);
                        repollTcp = PrivoRix.Services.GpsProtocolo.ActualizarRepollEnTcpAsync(id).GetAwaiter().GetResult();
                    }
                    bool vivo = repollTcp is "actualizado" or "ya_fresco";
                    try { Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                        vm.Status = repollTcp == "actualizado" ? $"Posición de la piscina {id} actualizada"
                                  : repollTcp == "ya_fresco"   ? $"La posición de la piscina {id} ya era reciente"
                                  : vivo                       ? $"Sin datos de la piscina {id} todavía — vaya a la oficina para que llegue"
                                  : $"La piscina {id} no responde y no se pudo pillar"); } catch { }
                    return vivo;
                } catch { return false; }
            };

            System.Action limpiarPoolDeOrigen = () => {
                // Picks rows whose code text differs from the indicator's yet parses to the same
                // number, e.g. "07" when the indicator holds "7".
                var vmAdjacentes = vm.Rows.Where(r => r.CodAlternativo != ind.CodAlternativo && int.TryParse(r.CodAlternativo, out var v) && v == idOrigen).ToList();
                foreach(var z in vmAdjacentes) {
                    if (z.IsLocked) { salteoIds++; continue; }
                    z.CodAlternativo = ""; z.Sucursal = "FALTA POR ELEGIR"; z.IdEmbarcacion = null; z.Nombre = null; z.EstadoActuacion = null;
                    // The new linker gets an empty code because CodAlternativo was cleared just
                    // above; its callback reads z.CodAlternativo each time it runs.
                    z.Linkeador = new GpsLinkeadorVM(z.CodAlternativo ?? "", async () => await vm.ResolverNombreEmbarcacion(z.CodAlternativo), z.Notificador);
                }
            };

            try
            {
                await using var conn = GescomDatabase.Db.Abrir();
                // Adds the installed-seal count and the sales-header count for the code, both
                // compared as text; the dialog opens only when the total is above zero.
                var count = await conn.QueryFirstAsync<int>(
                    "SELECT (SELECT Count(*) FROM PrecintosInstalados WHERE CAST(CodAlternativoPiscina AS TEXT)=@o) + " +
                    "(SELECT Count(*) FROM ltventcab WHERE CAST(CodAlternativo AS TEXT)=@o)",
                    new { o = idOrigen });

                // TRACK 5: Modal "Buscar en terreno" (ventana hija del módulo de Preaviso)
                if (count > 0 && root != null)
                {
                    var ventana = new Gescom.Desktop.Views.BuscarEnTerrenoWindow(idOrigen, tryAutotraccionar);
                    await ventana.ShowDialog(root);
                    // Rows are cleared only when the dialog reports Descolgado after it closes.
                    if (ventana.Descolgado)
                    {
                        limpiarPoolDeOrigen();
                    }
                }
            }
            catch { }
        }

        // Posted to the UI thread and reached on every path past the first check, including when
        // the query throws and the error is swallowed.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ind.Dispose());
    }

    private void OnFormatoChanged(object? sender, Avalonia.Controls.SelectionChangedEventArgs e)
    {
        // Only items whose Tag parses as an integer change the row width; other selections are
        // ignored.
        if (e.AddedItems.Count > 0 && e.AddedItems[0] is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var n))
        {
            this.mapaPreview.NumeroPorFila = n;
        }
    }

    private async void OnEditarSuministro(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control ctl || ctl.Tag is not PersonalTerrenoFilaVM fila) return;
        // Rows with a non-numeric code do not navigate.
        if (!int.TryParse(fila.CodAlternativo, out var id)) return;
        var param = new Dictionary<string, string?> { ["codAltPos"] = fila.CodAlternativo, ["campo"] = "SUMINISTROS" };
        // The row code and the field name go to navigation target 10 as parameters.
        App.NavegarParam(10, param);
    }

    private async void OnEditarLlamada(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control ctl || ctl.Tag is not PersonalTerrenoFilaVM fila) return;
        // Same check and navigation as the supply editor, with LLAMADA as the field.
        if (!int.TryParse(fila.CodAlternativo, out var id)) return;
        var param = new Dictionary<string, string?> { ["codAltPos"] = fila.CodAlternativo, ["campo"] = "LLAMADA" };
        App.NavegarParam(10, param);
    }

    private async void OnRecoger(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control ctl || ctl.Tag is not PersonalTerrenoFilaVM fila) return;
        if (DataContext is PersonalTerrenoViewModel context)
        {
            // Force UI update
            fila.Sucursal = fila.Sucursal;
        }
    }

    private void OnCancelar(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control ctl || ctl.Tag is not PersonalTerrenoFilaVM fila) return;
        if (DataContext is not PersonalTerrenoViewModel vm) return;
        // A null code is passed as an empty string.
        var nuevoEstado = vm.CiclarEstadoLocal(fila.CodAlternativo ?? "");
    }
}
