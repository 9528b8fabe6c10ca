// Lo propio de PrototipoComprasViewModel.ListasPrecios.cs, que queda fuera porque repite los campos de
// PrototipoComprasViewModel.cs y .Documentos.cs (desde _pestania hasta _filtroCategoria).
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using static PrivoRix.Services.PrototipoCompras;

namespace PrivoRix.ViewModels;

public partial class PrototipoComprasViewModel : ViewModelBase, IRefrescable
{
    /// <summary>
    /// Loads a supplier spreadsheet and opens the mapping dialog; on a read failure the dialog
    /// stays closed and only a notice is shown.
    /// </summary>
    public void AbrirPlanilla(string ruta)
    {
        try
        {
            _planilla = PrivoRix.Services.ListasProveedor.Leer(ruta);
            _planillaArchivo = System.IO.Path.GetFileName(ruta);
            ListaError = "";

            ListaProveedores.Clear();
            var vistos = PrivoRix.Services.ListasProveedor.ProveedoresConocidos();
            // Suppliers from loaded documents are added only when their cleaned RUT is not already
            // known, so the picker offers every supplier the shop has dealt with.
            foreach (var p in _todos
                        .Select(t => new PrivoRix.Services.PrototipoCompras.Proveedor(
                            PrivoRix.Services.PrototipoCompras.RutLimpio(t.D.ProveedorRut),
                            t.D.ProveedorNombre.Trim()))
                        .Where(p => vistos.All(c => c.Rut != p.Rut)))
                vistos.Add(p);
            // A RUT can appear in both sources; grouping keeps the first entry, so a name from the
            // known-supplier list wins over one taken from loaded documents.
            foreach (var p in vistos.GroupBy(c => c.Rut).Select(g => g.First())
                        .OrderBy(c => c.Nombre, StringComparer.OrdinalIgnoreCase))
                ListaProveedores.Add(p);
            // Clears any choice from a previous spreadsheet so its supplier is never saved with
            // this one.
            ListaProveedorSel = null;
            ListaRutNuevo = "";
            ListaNombreNuevo = "";

            ListaColumnas.Clear();
            // The first option means "no column", letting a field be left unmapped.
            ListaColumnas.Add(SinColumna);
            // Column letters stop at Z: from the 27th header on, every label shows Z, so only the
            // header text tells those columns apart.
            for (int i = 0; i < _planilla.Encabezados.Count; i++)
                ListaColumnas.Add(
                    $"{(char)('A' + Math.Min(i, 25))} · {(_planilla.Encabezados[i].Length > 0 ? _planilla.Encabezados[i] : "(sin título)")}");

            // Preselects the columns the reader detected; each label must match an entry built
            // above for the picker to show it.
            ColCodigoSel      = Etiqueta(_planilla.ColCodigo);
            ColDescripcionSel = Etiqueta(_planilla.ColDescripcion);
            ColEanSel         = Etiqueta(_planilla.ColEan);
            ColPrecioSel      = Etiqueta(_planilla.ColPrecio);

            PintarVistaLista();
            ListaModalAbierta = true;
        }
        catch (Exception e)
        {
            Avisar("No se pudo leer la planilla: " + e.Message, true);
        }
    }
    [RelayCommand]
    private void CerrarListaModal()
    {
        ListaModalAbierta = false;
        _planilla = null;
    }

    [RelayCommand]
    private void GuardarLista()
    {
        // A picked supplier takes precedence; the typed RUT and name are used only when nothing is
        // selected.
        string rut  = ListaProveedorSel?.Rut    ?? PrivoRix.Services.PrototipoCompras.RutLimpio(ListaRutNuevo);
        string nom  = ListaProveedorSel?.Nombre ?? ListaNombreNuevo.Trim();
        if (rut.Length == 0)
        {
            ListaError = "Elige el proveedor de la lista, o escribe su RUT y su nombre.";
            return;
        }
        // A RUT must carry its check digit after a hyphen, as in 11111111-1.
        if (!rut.Contains('-'))
        {
            ListaError = "Escribe el RUT con guion, por ejemplo 11111111-1.";
            return;
        }
        if (nom.Length == 0)
        {
            ListaError = "Escribe el nombre del proveedor.";
            return;
        }
        try
        {
            // A failed save keeps the dialog and spreadsheet open and shows the error there, so
            // the user can correct the input and retry.
            var (nuevos, actualizados, quitados) =
                PrivoRix.Services.ListasProveedor.Guardar(rut, nom, _planillaArchivo, ItemsPlanilla());
            ListaModalAbierta = false;
            _planilla = null;
            CargarListas();
            Avisar($"Lista de {nom}: {nuevos} nuevos, {actualizados} actualizados, {quitados} quitados. " +
                   "Sus facturas ya la usan.", false);
        }
        catch (Exception e)
        {
            ListaError = e.Message;
        }
    }
    [RelayCommand]
    private void VerLista(PrivoRix.Services.ListasProveedor.Resumen r)
    {
        if (r == null) return;
        ListaVerFilas.Clear();
        foreach (var it in PrivoRix.Services.ListasProveedor.De(r.Rut))
            ListaVerFilas.Add(it);
        // Product counts use the Cl culture, so 1234 shows with that culture's group separator.
        ListaVerTitulo = $"{r.Proveedor} · {r.Productos.ToString("#,##0", PrivoRix.Services.PrototipoCompras.Cl)} productos · {r.Archivo}";
        ListaVerAbierta = true;
    }

    [RelayCommand]
    private void CerrarListaVer()
        => ListaVerAbierta = false;

    public bool ConfirmandoQuitarLista => PorQuitarLista != null;
    public string TextoQuitarLista => PorQuitarLista == null ? ""
        : "¿Quitar la lista de " + PorQuitarLista.Proveedor + "? Los códigos ya guardados en las fichas se quedan.";

    [RelayCommand]
    private void PedirQuitarLista(PrivoRix.Services.ListasProveedor.Resumen r)
        => PorQuitarLista = r;

    [RelayCommand]
    private void NoQuitarLista()
        => PorQuitarLista = null;

    [RelayCommand]
    private void QuitarLista()
    {
        // The pending item is cleared before removal so the confirmation closes even when nothing
        // was pending.
        var r = PorQuitarLista;
        PorQuitarLista = null;
        if (r == null) return;
        PrivoRix.Services.ListasProveedor.Quitar(r.Rut);
        CargarListas();
        Avisar("Se quitó la lista de " + r.Proveedor + ".", false);
    }
}
