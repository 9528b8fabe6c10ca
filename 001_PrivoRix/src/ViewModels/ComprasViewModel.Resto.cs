using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

// Lo propio de las piezas de ComprasViewModel que quedan fuera por repetir campos y métodos de las
// demás: Guardar (registrar la compra) de ComprasViewModel.EscaneoIa.cs, las colecciones de
// ComprasViewModel.CamposRegistro.cs, la cultura y el encargo pendiente de ComprasViewModel.Comandos.cs, y BuscarSii, que ninguna pieza trae entero (.Comandos la llama con
// EjecutarAsync y BuscarSiiAsync, que no existen).
public partial class ComprasViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// Chilean culture, used for number and date formatting and parsing.
    /// </summary>
    private static readonly CultureInfo Clp = CultureInfo.GetCultureInfo("es-CL");

    /// <summary>
    /// Static, so it is shared by every instance of this view model and keeps its value between
    /// them.
    /// </summary>
    public static string EncargoAlEntrar { get; set; } = "";

    public System.Collections.ObjectModel.ObservableCollection<LineaCompraVM> DetalleLineas { get; } = new();

    public System.Collections.ObjectModel.ObservableCollection<ResultadoBusqueda> AddResultados { get; } = new();

    [RelayCommand]
    private void Guardar()
    {
        // Set to error before the checks so every early return shows its message as an error. It
        // is cleared only once the save succeeds.
        EstadoEsError = true;
        if (Lineas.Count == 0) { Estado = "Agrega al menos una línea."; return; }
        if (RazonProveedor.Trim().Length == 0) { Estado = "Indica el proveedor."; return; }
        // One line whose quantity or net text does not parse blocks the whole save, and the first
        // such line is named.
        var invalida = Lineas.FirstOrDefault(l => l.TextoInvalido);
        if (invalida is not null)
        {
            Estado = $"Revisa la cantidad y el neto de «{invalida.Descripcion}»: no son un número.";
            return;
        }
        var lineas = Lineas.Select(l => new LineaCompra
        {
            ProductoId = l.ProductoId,
            Descripcion = l.Descripcion,
            Cantidad = l.Cantidad,
            NetoUnitario = l.NetoUnitario
        }).ToList();
        // If no date is picked, today is used. The date is sent as ISO "yyyy-MM-dd", independent
        // of culture.
        var (id, error) = CompraService.Guardar((Fecha ?? DateTime.Today).ToString("yyyy-MM-dd"),
            RutProveedor, RazonProveedor, TipoDocSel, Folio, PagoSel, MedioSel, Nota, lineas, ExtrasValor);
        if (error is not null) { Estado = error; return; }
        EstadoEsError = false;
        Estado = $"Compra registrada (interno #{id}). Stock y costos actualizados.";
        // Only the lines, folio, note, extras and supplier are reset. Date, document type, payment
        // and medium stay for the next purchase.
        Lineas.Clear();
        Folio = "";
        Nota = "";
        Extras = "0";
        RutProveedor = "";
        RazonProveedor = "";
        ProveedorSel = null;
        // Refreshes the screen after the save, because stock and costs have just changed.
        Refrescar();
    }

    /// <summary>Busca en el SII: trae páginas hasta cubrir «Desde» (o la primera, sin fecha), aparea
    /// con el Registro de Compras y pinta la lista.</summary>
    [RelayCommand]
    private async Task BuscarSii()
    {
        if (SiiCargando) return;
        SiiCargando = true;
        try
        {
            SiiEstadoEsError = false;
            SiiEstado = "Buscando en el SII…";
            if (_siiDocs.Count == 0) await CargarPaginaSii();
            // Más páginas mientras lo más antiguo traído sea posterior a «Desde» (fechas yyyy-MM-dd).
            while (!SiiSinMas && DesdeIso.Length > 0 && string.CompareOrdinal(MasAntiguo, DesdeIso) > 0)
                if (await CargarPaginaSii() == 0) break;
            await CargarRcvSii();
            SiiEstado = "";
        }
        catch (Exception ex) { SiiEstadoEsError = true; SiiEstado = "No se pudo traer la lista del SII: " + ex.Message; return; }
        finally { SiiCargando = false; }
        PintarSii();
    }
}
