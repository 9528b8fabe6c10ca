using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

/// <summary>
/// Precios por cliente (sólo productos de producción). Pantalla grilla: una fila por producto, con la
/// columna que importa (neto sin IVA) primero; el precio se escribe ahí mismo y se guarda todo junto.
/// Sin precio especial = precio de lista (ese no se guarda).
/// </summary>
public partial class PreciosClienteViewModel : ViewModelBase
{
    // IVA de la empresa: los precios graban en neto (sin IVA) y se muestran también con IVA.
    private readonly double _iva;
    private List<PrecioClienteRow> _todas = new();

    public PreciosClienteViewModel()
    {
        using var cn = Db.Open();
        _iva = Db.Scalar<double>(cn, "SELECT iva FROM config_empresa WHERE id = 1");
        // A zero or negative IVA in the company config is treated as unset, so the shown with-IVA
        // price falls back to a 19% rate.
        if (_iva <= 0) _iva = 0.19;

        Clientes = InvComun.Tabla("SELECT id, razon_social AS nombre FROM clientes WHERE estado = 'Activo' ORDER BY razon_social",
                                  "(Seleccione)");
        // Assigning ClienteSel runs OnClienteSelChanged, which calls Cargar. Nothing is edited
        // yet, so it loads straight away. Only an Id above 0 counts as a real customer.
        ClienteSel = Clientes[0];
        CopiarDesdeSel = Clientes[0];
    }

    public List<ComboItem> Clientes { get; }

    public ObservableCollection<PrecioClienteRow> Filas { get; } = new();

    [ObservableProperty] private ComboItem? _clienteSel;
    [ObservableProperty] private ComboItem? _copiarDesdeSel;

    /// <summary>Ver todos los productos o sólo los de producción.</summary>
    [ObservableProperty] private bool _verTodos;

    /// <summary>Filtro de la grilla (nombre o código).</summary>
    [ObservableProperty] private string _buscar = "";

    [ObservableProperty] private string _mensaje = "Elige el cliente.";
    [ObservableProperty] private string  _estado = "";
    [ObservableProperty] private bool    _estadoEsError;              // rojo (error) vs verde (ok)

    /// <summary>Precios especiales guardados de este cliente.</summary>
    public int CantidadEspeciales => _todas.Count(f => f.Precio.HasValue);

    public string Resumen => ClienteSel is { Id: > 0 }
        ? (CantidadEspeciales == 0
            ? "Este cliente paga los precios de lista."
            : $"{CantidadEspeciales} producto(s) con precio especial; el resto, a precio de lista.")
        : "";

    /// <summary>Hay celdas cambiadas que todavía no se guardan.</summary>
    public bool HayCambios => _todas.Any(f => f.Cambiado);

    partial void OnClienteSelChanged(ComboItem? oldValue, ComboItem? newValue)
    {
        // Set while ClienteSel is being put back below, so the handler fired by that put-back
        // returns at once instead of loading or asking again.
        if (_volviendo) return;
        // Con cambios sin guardar, preguntar ANTES de botar lo editado (Cargar los descarta).
        if (HayCambios && oldValue is not null)
        {
            // This is the customer the user picked. It is applied once the edits are saved or
            // discarded, and dropped if the user keeps editing.
            _clientePendiente = newValue;          // después de guardar/descartar, adónde ir
            _volviendo = true;
            // The combo goes back to the edited customer so the grid under the dialog still
            // matches its rows.
            ClienteSel = oldValue;                 // vuelve atrás y muestra la pregunta
            _volviendo = false;
            ConfirmCambioAbierto = true;
            return;
        }
        Cargar();
    }
    partial void OnBuscarChanged(string value) => Filtrar();
    partial void OnVerTodosChanged(bool value)
    {
        // Al ocultar los que no son de producción, no botar precios escritos sin guardar en ellos.
        if (!value && HayCambios && ClienteSel is { Id: > 0 } c)
        {
            var prod = ProduccionService.PreciosCliente(c.Id, false).Select(p => p.ProductoId).ToHashSet();
            if (_todas.Any(f => f.Cambiado && !prod.Contains(f.ProductoId)))
            {
                VerTodos = true;                   // vuelve a mostrar todos (recarga sin perder lo escrito)
                Aviso("Hay precios sin guardar en productos que no son de producción. Guárdalos o quítalos antes de ocultarlos.", true);
                return;
            }
        }
        Cargar();
    }

    // "Tiene cambios sin guardar, ¿qué hago?"
    private ComboItem? _clientePendiente;
    private bool _volviendo;
    [ObservableProperty] private bool _confirmCambioAbierto;

    [RelayCommand]
    private void GuardarYCambiar()
    {
        ConfirmCambioAbierto = false;
        // If validation or the save fails, the pending customer is kept and the screen stays on
        // the current one.
        if (!GuardarPrecios()) return;             // no se guardó (validación) → quedarse donde está
        CambiarAlPendiente();
    }

    [RelayCommand]
    private void DescartarYCambiar()
    {
        ConfirmCambioAbierto = false;
        // Uses the same "0.##" format as Num, so each text matches what Cargar shows for the
        // stored price. The row is then unchanged, and the ClienteSel change that follows loads
        // without asking.
        foreach (var f in _todas) f.PrecioTxt = f.Original?.ToString("0.##", InvComun.Cl) ?? "";
        CambiarAlPendiente();
    }

    [RelayCommand]
    private void SeguirEditando()
    {
        ConfirmCambioAbierto = false;
        _clientePendiente = null;                  // se queda como está, editando
    }

    [RelayCommand]
    private void Cargar()
    {
        // Cleared here, so any message meant to outlive a reload must be set after calling Cargar.
        Estado = "";
        // The previous rows are kept so that typed but unsaved prices survive a reload, for
        // example when toggling VerTodos.
        var anteriores = _todas;
        _todas = new();
        if (ClienteSel is { Id: > 0 } c)
        {
            try
            {
                // lo que está escrito sin guardar (si se vuelve a Cargar no se pierde)
                var enCurso = anteriores.Where(f => f.Cambiado).ToDictionary(f => f.ProductoId, f => f.PrecioTxt);

                foreach (var f in ProduccionService.PreciosCliente(c.Id, VerTodos))
                {
                    var fila = new PrecioClienteRow
                    {
                        ProductoId = f.ProductoId, Codigo = f.Codigo, Nombre = f.Nombre, Unidad = f.Unidad,
                        Exento = f.Exento, PrecioLista = f.PrecioLista, Iva = _iva,
                        Original = f.PrecioCliente,
                        PrecioTxt = enCurso.TryGetValue(f.ProductoId, out var txt) ? txt
                                    : f.PrecioCliente is { } v ? Num(v) : "",
                    };
                    // Each new row reports text edits so HayCambios and Resumen refresh live. Rows
                    // from earlier loads are simply dropped.
                    fila.PropertyChanged += (_, e) =>
                    {
                        if (e.PropertyName != nameof(PrecioClienteRow.PrecioTxt)) return;
                        OnPropertyChanged(nameof(HayCambios));
                        OnPropertyChanged(nameof(Resumen));
                    };
                    _todas.Add(fila);
                }
            }
            catch (Exception ex) { Aviso("No se pudieron leer los precios: " + ex.Message, true); }
        }

        // Runs even after a failed read, so the grid and the message always reflect the current
        // _todas.
        Filtrar();
        OnPropertyChanged(nameof(HayCambios));
        OnPropertyChanged(nameof(Resumen));
    }

    private void Filtrar()
    {
        Filas.Clear();
        var q = (Buscar ?? "").Trim();
        // An empty or blank search shows every row. Matching ignores case and checks both name and
        // code.
        foreach (var f in _todas.Where(f => q.Length == 0
            || f.Nombre.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || f.Codigo.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
            Filas.Add(f);

        Mensaje = ClienteSel is not { Id: > 0 }      ? "Elige el cliente."
                : _todas.Count == 0                  ? "No hay productos de producción. Marca «Ver todos los productos» para ponerle precio a cualquiera."
                : Filas.Count == 0                   ? "Ningún producto coincide con la búsqueda."
                : "";
    }

    private static string Num(double v) => v.ToString("0.##", InvComun.Cl);

    // ---- acciones de arriba ---------------------------------------------------------------------
    [RelayCommand]
    private void Copiar()
    {
        if (ClienteSel is not { Id: > 0 } a) { Aviso("Elige primero el cliente al que le pondrás los precios.", true); return; }
        if (CopiarDesdeSel is not { Id: > 0 } de || de.Id == a.Id) { Aviso("Elige de qué otro cliente copiar.", true); return; }

        // los precios del otro cliente (sin importar qué productos están visibles acá)
        var deOtro = ProduccionService.PreciosCliente(de.Id, true)
                                      .Where(p => p.PrecioCliente.HasValue)
                                      .ToDictionary(p => p.ProductoId, p => p.PrecioCliente!.Value);
        if (deOtro.Count == 0) { Aviso(de.Nombre + " no tiene precios especiales.", true); return; }

        // el que se copia puede no estar en la tabla actual: mostramos todos para que se vea qué pasó
        if (!VerTodos && deOtro.Keys.Any(id => _todas.All(f => f.ProductoId != id)))
            VerTodos = true;

        int n = 0;
        // Only products present in the current table are filled in, and n counts just those.
        foreach (var f in _todas.Where(f => deOtro.ContainsKey(f.ProductoId)))
        {
            // Copying only changes the text in the grid. Nothing is written until Guardar.
            f.PrecioTxt = Num(deOtro[f.ProductoId]);
            n++;
        }
        Aviso($"Se copiaron {n} precio(s) de {de.Nombre}. Revisa y presiona «Guardar».", false);
    }

    [RelayCommand]
    private void QuitarEspeciales()
    {
        // Empty text means list price, so every row goes back to list price once saved.
        foreach (var f in _todas) f.PrecioTxt = "";
        Aviso("Todos quedan a precio de lista. Presiona «Guardar» para confirmarlo.", false);
    }

    [RelayCommand]
    private void QuitarFila(PrecioClienteRow? fila)
    {
        if (fila is not null) fila.PrecioTxt = "";
    }

    // ---- guardar --------------------------------------------------------------------------------
    [RelayCommand]
    private void Guardar() => GuardarPrecios();

    /// <summary>Guarda los cambios pendientes. true si quedó guardado (o no había nada); false si falló.</summary>
    public bool GuardarPrecios()
    {
        if (ClienteSel is not { Id: > 0 } c) { Aviso("Elige el cliente.", true); return false; }

        // The first invalid cell stops the whole save, so nothing is written partially.
        var error = _todas.FirstOrDefault(f => f.Invalido);
        if (error is not null)
        { Aviso($"Revisa el precio de {error.Nombre}: escribe un número (ej. 2500).", true); return false; }

        var cambios = _todas.Where(f => f.Cambiado).Select(f => (f.ProductoId, f.Precio)).ToList();
        // Returns true so GuardarYCambiar can still move to the pending customer.
        if (cambios.Count == 0) { Aviso("No hay cambios que guardar.", false); return true; }

        var err = ProduccionService.GuardarPreciosCliente(c.Id, cambios);
        if (err is not null) { Aviso("No se guardó: " + err, true); return false; }

        // The reload picks up the saved values as Original, which clears the changed state. The
        // notice comes after it because Cargar empties Estado.
        Cargar();
        Aviso($"Precios de {c.Nombre} guardados ({cambios.Count} cambio(s)). La prefactura y la factura ya los usan.", false);
        return true;
    }

    private void CambiarAlPendiente()
    {
        var pendiente = _clientePendiente;
        // Cleared before assigning, because the assignment re-enters OnClienteSelChanged, which
        // may set it again.
        _clientePendiente = null;
        if (pendiente is not null) ClienteSel = pendiente;   // ya no hay cambios → cambia y carga el cliente nuevo
    }

    private void Aviso(string texto, bool error) { EstadoEsError = error; Estado = texto; }
}
