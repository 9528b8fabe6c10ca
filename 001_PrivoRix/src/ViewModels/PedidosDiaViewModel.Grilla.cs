using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Pedidos del día: UNA grilla donde los productos son COLUMNAS y los despachos son FILAS (cliente + hora).
/// En cada despacho se escribe lo que pidió: al guardar, cada despacho con cantidades se convierte en SU propia orden de
/// venta; los despachos ya producidos aparecen bloqueados. Fila TOTAL con la suma de cada producto.
/// </summary>
public partial class PedidosDiaViewModel : ObservableObject
{
    private readonly Action<string>? _irA;
    private readonly List<long> _extras = new(); // productos agregados a mano (columnas extra), además de los que ya tienen movimiento el día

    public ObservableCollection<ProductoGrilla> Productos { get; } = new();
    public ObservableCollection<FilaPedidoDiaRow> Filas { get; } = new();

    [ObservableProperty] private DateTime? _fecha = DateTime.Today;
    [ObservableProperty] private string _origen = "";
    [ObservableProperty] private string _resumen = "";
    [ObservableProperty] private string _estado = "";
    [ObservableProperty] private bool _estadoEsError;
    [ObservableProperty] private ComboItem? _clienteNuevaFila; // para quién es la fila nueva (0 = aún sin elegir)
    [ObservableProperty] private string _horaNuevaFila = ""; // hora de esa fila (HH:mm)
    // cambiar de día con cambios sin guardar pide confirmación
    [ObservableProperty] private bool _confirmFechaAbierto;
    [ObservableProperty] private string _confirmFechaTexto = "";
    [ObservableProperty][NotifyPropertyChangedFor(nameof(PuedeRefrescarSolo))] private bool _hayCambios;
    /// <summary>Se puede recargar sin preguntar: nada sin guardar ni confirmación abierta.</summary>
    public bool PuedeRefrescarSolo => !HayCambios && !ConfirmFechaAbierto;
    /// <summary>Recarga el día sin tocar el árbol: solo si no hay nada sin guardar.</summary>
    public void Refrescar() { if (PuedeRefrescarSolo) Cargar(); }
    /// <summary>Recarga silenciosa al entrar: si el día ya está abierto con cambios a medio armar, NO se recarga
    /// sola (se perderían); el botón Recargar ofrece guardar o descartar.</summary>
    public void AlEntrar() { if (!Cargado || PuedeRefrescarSolo) Cargar(); }

    [RelayCommand]
    private void Recargar()
    {
        if (HayCambios)
        {
            // Pending day equals the current one, so DescartarYCambiar reloads in place and
            // GuardarYCambiar keeps the same day.
            _fechaPendiente = Fecha;
            ConfirmFechaTexto = "Tienes cambios sin guardar. ¿Los guardas o los descartas antes de volver a cargar el día?";
            ConfirmFechaAbierto = true;
            return;
        }
        Cargar();
    }

    [ObservableProperty] private bool _cargado;
    [ObservableProperty] private bool _desdeHabituales;

    public PedidosDiaViewModel(Action<string> irA, IReadOnlyList<ComboItem> clientes)
    {
        _irA = irA;
        // HaySugerenciasColumna is derived from the collection, so it is raised on every
        // collection change.
        SugerenciasColumna.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HaySugerenciasColumna));
        ClientesFila = new List<ComboItem> { new ComboItem(0L, "(Elige para quién)") };
        ClientesFila.AddRange(clientes);
        ClienteNuevaFila = ClientesFila[0];
    }

    // Nielsen #3: «Día anterior/siguiente», salto a Hoy/Mañana
    public string TituloDia => (Fecha ?? DateTime.Today).Date == DateTime.Today ? "Hoy"
        : (Fecha ?? DateTime.Today).Date == DateTime.Today.AddDays(1) ? "Mañana"
        : (Fecha ?? DateTime.Today).ToString("dddd dd-MM-yyyy", InvComun.Cl);

    [RelayCommand] private void DiaHoy() => Fecha = DateTime.Today;
    [RelayCommand] private void DiaManana() => Fecha = DateTime.Today.AddDays(1);
    [RelayCommand] private void DiaAnterior() => Fecha = (Fecha ?? DateTime.Today).AddDays(-1);
    [RelayCommand] private void DiaSiguiente() => Fecha = (Fecha ?? DateTime.Today).AddDays(1);
    [RelayCommand] private void SeguirEditando() { ConfirmFechaAbierto = false; _fechaPendiente = null; }
    [RelayCommand] private void DescartarYCambiar()
    {
        // HayCambios is cleared before Fecha is set, so OnFechaChanged loads the new day instead
        // of asking again.
        ConfirmFechaAbierto = false; HayCambios = false; // descartar: volver al día anterior sin avisar más
        var pend = _fechaPendiente; _fechaPendiente = null;
        // If the pending day equals the current one (as when Recargar asked), assigning Fecha
        // raises no change, so Cargar is called directly.
        if (pend == Fecha) Cargar(); else Fecha = pend;
    }
    [RelayCommand] private void GuardarYCambiar()
    {
        ConfirmFechaAbierto = false;
        var pend = _fechaPendiente; _fechaPendiente = null;
        // GuardarCambios already reloads on success; Fecha is set only afterwards, so a failed
        // save leaves the same day and its edits on screen.
        if (!GuardarCambios()) return;                 // SEGURIDAD DE DATOS: si no se pudo guardar, no se cambia de día
        Fecha = pend;
    }
    private bool _cargando;            // true mientras se arma la grilla (o se guarda): nada de eso es un cambio del usuario
    private bool _revirtiendoFecha;    // true mientras se vuelve al día anterior tras preguntar
    private DateTime? _fechaPendiente; // a dónde quería ir el usuario, mientras se le pregunta si guardar

    /// <summary>
    /// Setting Fecha back to oldValue re-enters this handler; _revirtiendoFecha makes that nested
    /// call return at once, so it neither reloads nor reopens the confirmation.
    /// </summary>
    partial void OnFechaChanged(DateTime? oldValue, DateTime? newValue)
    {
        OnPropertyChanged(nameof(TituloDia));
        // While loading or saving, a date change is not the user's, so it must not ask or reload
        // again.
        if (_revirtiendoFecha || _cargando) return;
        if (HayCambios)
        {
            _fechaPendiente = newValue;
            _revirtiendoFecha = true;
            // Puts back the day whose edits are still on screen; the day the user wanted waits in
            // _fechaPendiente until they choose to save, discard or keep editing.
            Fecha = oldValue;
            _revirtiendoFecha = false;
            ConfirmFechaTexto = $"Tienes cambios sin guardar en los pedidos del {oldValue ?? DateTime.Today:dd-MM-yyyy}. "
                + $"¿Qué hago antes de pasar al {newValue ?? DateTime.Today:dd-MM-yyyy}?";
            ConfirmFechaAbierto = true;
            return;
        }
        Cargar();
    }

    partial void OnOrigenChanged(string value) => OnPropertyChanged(nameof(VerOrigenAbajo));

    public FilaPedidoDiaRow? FilaTotal { get; private set; }

    /// <summary>Las filas reales (las que representan despachos a un cliente), sin contar el TOTAL.</summary>
    public IEnumerable<FilaPedidoDiaRow> Despachos => Filas.Where(f => !f.EsTotal);

    /// <summary>La tabla avisa a la vista cuando hay columnas nuevas o quitadas (para prearmar la grilla a una buena altura).</summary>
    public event Action? ColumnasCambiaron;
    /// <summary>Pide a la vista que ponga el cursor en una celda de una fila (cantidad de una fila nueva o columna recién agregada).</summary>
    public event Action<FilaPedidoDiaRow, int>? PedirFoco;

    public bool HayFilas => Despachos.Any();
    public bool VerOrigenAbajo => HayFilas && Origen.Length > 0;

    // ---------- carga ----------

    public void Cargar()
    {
        var dia = Fecha ?? DateTime.Today;
        _cargando = true;
        try
        {
            var (productos, despachos, sinPlan) = ProduccionService.PedidosDelDia(dia, _extras);
            Productos.Clear(); foreach (var p in productos) Productos.Add(p);
            // Handlers are removed before clearing so old rows and cells no longer call back into
            // this model.
            foreach (var f in Filas) Desenganchar(f);
            Filas.Clear();
            foreach (var d in despachos) Filas.Add(CrearFila(d));

            // TOTAL is built after the rows and appended last; Despachos skips it through EsTotal,
            // so it never counts as a delivery.
            FilaTotal = new FilaPedidoDiaRow { Cliente = "TOTAL", EsTotal = true };
            foreach (var p in Productos) FilaTotal.Celdas.Add(new CeldaPedidoRow { ProductoId = p.Id });
            Filas.Add(FilaTotal);

            // Counts as preloaded only when the day had no plan yet and habitual orders actually
            // produced rows.
            DesdeHabituales = sinPlan && despachos.Count > 0;
            Origen = DesdeHabituales
                ? "Precargado con los pedidos habituales de este día: revisa las cantidades y presiona «Guardar» para crear las órdenes."
                : despachos.Count == 0 ? "No hay pedidos para este día. Agrega una fila por cada despacho (cliente y hora)." : "";

            RecalcularTodo();
            // Set after RecalcularTodo, which rewrites TOTAL cells; _cargando also keeps those
            // writes from marking changes.
            HayCambios = false; Cargado = true;
            ColumnasCambiaron?.Invoke();
        }
        catch (Exception e) { Aviso("No se pudo cargar el día: " + e.Message, true); }
        finally { _cargando = false; }
    }

    private FilaPedidoDiaRow CrearFila(DespachoDia d)
    {
        var f = new FilaPedidoDiaRow
        {
            OrdenId = d.OrdenId,
            Numero = d.Numero,
            Version = d.Version,
            ClienteId = d.ClienteId,
            Cliente = d.Cliente,
            Etapa = d.Etapa,
            DesdeHabitual = d.DesdeHabitual,
            HoraTxt = d.Hora,
        };
        foreach (var p in Productos)
            f.Celdas.Add(new CeldaPedidoRow { ProductoId = p.Id, Texto = d.Cantidades.TryGetValue(p.Id, out var c) && c != 0 ? Num(c) : "" });
        Enganchar(f);
        return f;
    }

    // cantidades con el formato local
    internal static string Num(double v) => v.ToString("#,##0.#########", InvComun.Cl);

    // Nielsen #8: toda celda vuelve a calcular el total de su fila y de su columna
    private void Enganchar(FilaPedidoDiaRow f)
    {
        f.PropertyChanged += AlCambiarFila;
        foreach (var c in f.Celdas) c.PropertyChanged += AlCambiarCelda;
    }

    private void Desenganchar(FilaPedidoDiaRow f)
    {
        f.PropertyChanged -= AlCambiarFila;
        foreach (var c in f.Celdas) c.PropertyChanged -= AlCambiarCelda;
    }

    private void AlCambiarFila(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(FilaPedidoDiaRow.HoraTxt) || _cargando) return;
        HayCambios = true;
    }

    private void AlCambiarCelda(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(CeldaPedidoRow.Texto) || _cargando) return;
        HayCambios = true;
        // The sender is matched by reference; a cell from a row already removed finds no row, so
        // only the column totals are refreshed.
        Filas.FirstOrDefault(f => f.Celdas.Contains(sender as CeldaPedidoRow))?.RecalcularTotal(Productos);
        RecalcularColumnas();
    }

    private void RecalcularTodo()
    {
        foreach (var f in Despachos) f.RecalcularTotal(Productos);
        RecalcularColumnas();
    }

    private void RecalcularColumnas()
    {
        if (FilaTotal is null) return;
        for (var i = 0; i < FilaTotal.Celdas.Count; i++)
        {
            // Cells are matched by column index, so every row must keep its cells in the same
            // order as Productos; the bound check treats a shorter row as 0.
            var suma = Despachos.Sum(f => i < f.Celdas.Count ? f.Celdas[i].Valor : 0);
            // A column with no positive total shows "0" rather than an empty cell.
            FilaTotal.Celdas[i].Texto = suma > 0 ? Num(suma) : "0";
        }
        FilaTotal.RecalcularTotal(Productos);

        var d = Despachos.ToList();
        Resumen = d.Count == 0 ? ""
            : $"{d.Count} despacho(s) · {d.Select(f => ProduccionService.NormalizarHora(f.HoraTxt) ?? f.HoraTxt).Distinct().Count()} hora(s) de salida"
              + (d.Count(f => f.Bloqueada) > 0 ? $" · {d.Count(f => f.Bloqueada)} ya producida(s), bloqueada(s)" : "");
        OnPropertyChanged(nameof(HayFilas));
        OnPropertyChanged(nameof(VerOrigenAbajo));
    }

    // ---------- filas (despachos) ----------

    public List<ComboItem> ClientesFila { get; } // ítem 0 = «(Elige para quién)», luego los clientes

    [RelayCommand]
    private void AgregarFila()
    {
        // Item 0 of ClientesFila has Id 0 and means nobody has been chosen.
        if (ClienteNuevaFila is not { } cli || cli.Id == 0) { Aviso("Elige para quién es la fila: el local o un cliente.", true); return; }
        var hora = ProduccionService.NormalizarHora(HoraNuevaFila);
        if (hora is null) { Aviso(ProduccionService.ErrorHora(HoraNuevaFila), true); return; }
        // Only editable rows count as duplicates, so a locked row at the same customer and hour
        // does not block a new one.
        var ya = Despachos.FirstOrDefault(f => f.Editable && f.ClienteId == cli.Id && (ProduccionService.NormalizarHora(f.HoraTxt) ?? f.HoraTxt) == hora);
        if (ya is not null)
        {
            // ya existe: se escribe en esa
            Aviso($"Ya hay una fila para {ya.Cliente} a las {ProduccionService.TextoHora(hora)}: escribe en esa.", true);
            PedirFoco?.Invoke(ya, 0);
            return;
        }
        var nueva = CrearFila(new DespachoDia { ClienteId = cli.Id, Cliente = cli.Nombre, Hora = hora });
        // empieza en 0 (sin orden todavía): la columna TOTAL no se mueve hasta que escriba
        var pos = Despachos.Count(f => string.CompareOrdinal(ProduccionService.ClaveHora(ProduccionService.NormalizarHora(f.HoraTxt) ?? f.HoraTxt), ProduccionService.ClaveHora(hora)) <= 0);
        Filas.Insert(pos, nueva);
        HayCambios = true;
        HoraNuevaFila = "";
        RecalcularTodo();
        Aviso($"Fila agregada: {cli.Nombre} · {ProduccionService.TextoHora(hora)}. Escribe las cantidades.", false);
        PedirFoco?.Invoke(nueva, 0); // el mozo sigue escribiendo sin tocar más la pantalla
    }

    public void QuitarFila(FilaPedidoDiaRow fila)
    {
        if (fila.EsTotal) return;
        if (fila.Bloqueada) { Aviso($"La orden N° {fila.Numero} ya está {fila.Etapa}: no se quita desde aquí (si hace falta, anúlala en Órdenes).", true); return; }
        // A row without a saved order is simply removed; a row with an order cannot vanish, so its
        // cells are emptied and the save step handles the zero.
        if (fila.OrdenId <= 0)
        {
            Desenganchar(fila);
            Filas.Remove(fila);
            HayCambios = true;
            RecalcularTodo();
            Aviso($"Se quitó la fila de {fila.Cliente}.", false);
            return;
        }
        // tenía una orden ya guardada que ahora quedó en 0: al guardar se anula
        foreach (var c in fila.Celdas) c.Texto = "";
        Aviso($"La orden N° {fila.Numero} ({fila.Cliente}) quedó en 0: se anulará al guardar.", false);
    }

    /// <summary>Agrega a la grilla los pedidos habituales del día que todavía no están (mismo cliente y hora).</summary>
    [RelayCommand]
    private void TraerHabituales()
    {
        List<DespachoDia> habituales;
        using (var cx = Db.Open())
            habituales = ProduccionService.HabitualesDelDia(cx, Fecha ?? DateTime.Today);
        // A habitual order is missing when no row has the same customer and normalized hour; Hora
        // from HabitualesDelDia is compared as given.
        var faltan = habituales.Where(h => !Despachos.Any(f => f.ClienteId == h.ClienteId && (ProduccionService.NormalizarHora(f.HoraTxt) ?? f.HoraTxt) == h.Hora)).ToList();
        if (faltan.Count == 0) { Aviso("Todos los pedidos habituales de este día ya están en la grilla.", false); return; }
        // los productos que piden y aún no son columna
        foreach (var id in faltan.SelectMany(h => h.Cantidades.Keys).Where(id => Productos.All(p => p.Id != id)).Distinct().ToList())
        {
            var prod = ProduccionService.ProductoParaGrilla(id);
            // Product ids for which ProductoParaGrilla returns null get no column, and those
            // quantities are not shown.
            if (prod is not null) AgregarColumnaInterna(prod);
        }
        foreach (var h in faltan)
        {
            var fila = CrearFila(h);
            var clave = ProduccionService.ClaveHora(h.Hora);
            // Each inserted row is counted by the next iteration, so rows with equal hour keep
            // their order from HabitualesDelDia.
            var pos = Despachos.Count(f => string.CompareOrdinal(ProduccionService.ClaveHora(ProduccionService.NormalizarHora(f.HoraTxt) ?? f.HoraTxt), clave) <= 0);
            Filas.Insert(pos, fila);
        }
        HayCambios = true;
        RecalcularTodo();
        Aviso($"Se agregaron {faltan.Count} despacho(s) de los pedidos habituales. Revisa y guarda.", false);
    }

    // ---------- guardado ----------

    [RelayCommand]
    private void Guardar() => GuardarCambios();

    /// <summary>
    /// Guarda los despachos editables. Devuelve false si NO se pudo guardar, para no seguir con una orden
    /// que no quedó guardada.
    /// </summary>
    public bool GuardarCambios()
    {
        // Locked (already produced) rows are never sent for saving.
        var filas = Despachos.Where(f => f.Editable).ToList();
        // si hay una celda mal escrita, no se guarda nada y se le señala a dónde está el error
        foreach (var f in filas)
        {
            var mala = f.Celdas.FirstOrDefault(c => c.Invalida);
            if (mala is null) continue;
            var nombre = Productos.FirstOrDefault(p => p.Id == mala.ProductoId)?.Nombre ?? "";
            Aviso($"Revisa «{mala.Texto}» en {f.Cliente} {ProduccionService.TextoHora(f.HoraTxt)} · {nombre}: escribe una cantidad (ej. 5 o 2,5).", true);
            PedirFoco?.Invoke(f, f.Celdas.IndexOf(mala));
            return false;
        }
        // New rows with quantities are saved even when HayCambios is false, such as a day
        // preloaded from habitual orders.
        if (!HayCambios && !filas.Any(f => f.OrdenId <= 0 && f.Total > 0)) { Aviso("No hay cambios que guardar.", false); return true; } // no hay órdenes nuevas ni cambios pendientes
        var datos = filas.Select(f => new DespachoDia
        {
            OrdenId = f.OrdenId,
            Numero = f.Numero,
            ClienteId = f.ClienteId,
            Cliente = f.Cliente,
            Hora = f.HoraTxt,
            Etapa = f.Etapa,
            Cantidades = f.Celdas.ToDictionary(c => c.ProductoId, c => c.Valor),
        }).ToList();
        var (nuevas, cambiadas, anuladas, avisos, error) = ProduccionService.GuardarPedidosDia(Fecha ?? DateTime.Today, datos);
        // On error HayCambios and the grid stay as they are, so nothing typed is lost.
        if (error is not null) { Aviso("No se guardó: " + error, true); return false; }
        HayCambios = false;
        // Reloading picks up new order ids, numbers and stages; that call also clears the status,
        // so the message is written after it.
        Cargar();               // recarga la grilla del día
        var texto = nuevas + cambiadas + anuladas == 0
            ? "No había nada que guardar (las filas en 0 sin orden no crean nada)."
            : $"Pedidos del {Fecha ?? DateTime.Today:dd-MM-yyyy} guardados: {nuevas} orden(es) nueva(s), {cambiadas} cambiada(s)"
              + (anuladas > 0 ? $", {anuladas} anulada(s)" : "") + ".";
        if (avisos.Count > 0) texto += "\n" + string.Join("\n", avisos);
        Aviso(texto, false);
        return true;
    }

    // ---------- hoja de producción ----------

    public List<HojaProduccionPdf.Reparto> RepartoHoja()
    {
        // los códigos de control se leen de cada orden guardada
        var codigos = new Dictionary<long, string>();
        using (var cx = Db.Open())
            foreach (var id in Despachos.Where(f => f.OrdenId > 0).Select(f => f.OrdenId).Distinct())
                codigos[id] = ProduccionService.CodigoControl(cx, id);
        return Despachos
            .SelectMany(f => f.Celdas.Select((c, i) => new { c.Valor, i }).Where(x => x.Valor > 0 && x.i < Productos.Count)
                .Select(x => new HojaProduccionPdf.Reparto(f.Cliente, Productos[x.i].Nombre, x.Valor, Productos[x.i].Unidad, Productos[x.i].Id, ProduccionService.NormalizarHora(f.HoraTxt) ?? "", codigos.GetValueOrDefault(f.OrdenId, ""))))
            .ToList();
    }

    public List<HojaProduccionPdf.Linea> LineasHoja() =>
        RepartoHoja().GroupBy(r => (r.ProductoId, r.Producto, r.Unidad)).Select(g => new HojaProduccionPdf.Linea(g.Key.ProductoId, g.Key.Producto, g.Sum(r => r.Cantidad), g.Key.Unidad))
            .OrderBy(l => l.Nombre, StringComparer.CurrentCulture).ToList();

    [RelayCommand]
    private void ImprimirHoja()
    {
        // La hoja lleva el código de control de las órdenes guardadas: con cambios sin guardar no cuadraría.
        if (HayCambios) { Aviso("Guarda los cambios antes de imprimir: la hoja lleva el código de control de cada orden y debe coincidir con lo guardado.", true); return; }
        var lineas = LineasHoja();
        if (lineas.Count == 0) { Aviso("No hay nada que producir en la grilla: escribe las cantidades primero.", true); return; }
        try
        {
            var arch = HojaProduccionPdf.Generar("Pedidos del día", Fecha ?? DateTime.Today,
                "todos los despachos del día", lineas, "", RepartoHoja(), "");
            OrdenesProduccionViewModel.AbrirArchivo(arch);
            Aviso("Hoja del día guardada en " + Carpetas.DescargasNombre + ".", false);
        }
        catch (Exception e) { Aviso("No se pudo generar la hoja: " + e.Message, true); }
    }

    [RelayCommand]
    private void VerOrdenes() => _irA?.Invoke("Órdenes");

    // ---------- edición en la propia grilla ----------

    /// <summary>Al salir de la celda de hora: la deja normalizada (7 → 07:00) o la rechaza sin cambiar nada.</summary>
    public void RevisarHora(FilaPedidoDiaRow fila)
    {
        if (fila.EsTotal || fila.Bloqueada) return;
        if (ProduccionService.NormalizarHora(fila.HoraTxt) is not { } h)
        { Aviso(fila.Cliente + ": " + ProduccionService.ErrorHora(fila.HoraTxt), true); return; }
        // Assigned only when it differs, since setting HoraTxt marks changes through
        // AlCambiarFila.
        if (h != fila.HoraTxt) fila.HoraTxt = h;
        RecalcularColumnas(); // el resumen cuenta las horas de salida distintas
    }

    /// <summary>Dónde cae el cursor con cada tecla dentro de la grilla armada del día: Tab y Enter avanzan
    /// con productos en columnas y despachos en filas, en el orden natural. Sin movimiento posible, null.</summary>
    public (FilaPedidoDiaRow Fila, int Col)? Destino(FilaPedidoDiaRow fila, int columna, string? tecla)
    {
        // Locked rows and TOTAL are left out, so the cursor skips over them.
        var filas = Filas.Where(f => f.Editable).ToList();
        int n = Productos.Count, i = filas.IndexOf(fila);
        if (i < 0 || n == 0) return null;
        switch (tecla)
        {
            case "tab": case "enter": case "right":
                if (columna + 1 < n) return (fila, columna + 1);
                // Right stops at the row's last column; Tab and Enter move to column 0 of the next
                // editable row.
                return tecla != "right" && i + 1 < filas.Count ? (filas[i + 1], 0) : null;
            case "shifttab": case "left":
                if (columna > 0) return (fila, columna - 1);
                // Shift+Tab at column 0 goes to the last column of the row above; Left stops.
                return tecla == "shifttab" && i > 0 ? (filas[i - 1], n - 1) : null;
            case "down": return i + 1 < filas.Count ? (filas[i + 1], columna) : null;
            case "up": return i > 0 ? (filas[i - 1], columna) : null;
            default: return null;
        }
    }

    // ---------- agregar columna ----------

    [ObservableProperty] private string _buscarColumna = "";

    public ObservableCollection<SugerenciaMov> SugerenciasColumna { get; } = new();
    public bool HaySugerenciasColumna => SugerenciasColumna.Count > 0;

    [ObservableProperty] private int _sugerenciaColumnaIndice = -1;

    public void MoverSugerenciaColumna(int paso)
    {
        if (SugerenciasColumna.Count == 0) return;
        SugerenciaColumnaIndice = Math.Clamp(SugerenciaColumnaIndice + paso, 0, SugerenciasColumna.Count - 1);
    }

    public void ElegirColumnaConEnter()
    {
        if (SugerenciasColumna.Count == 0) return;
        // With no highlighted item, Enter takes the first suggestion.
        ElegirColumna(SugerenciasColumna[SugerenciaColumnaIndice >= 0 ? SugerenciaColumnaIndice : 0]);
    }

    public void CerrarSugerenciasColumna() { SugerenciasColumna.Clear(); SugerenciaColumnaIndice = -1; }

    partial void OnBuscarColumnaChanged(string value)
    {
        SugerenciasColumna.Clear();
        SugerenciaColumnaIndice = -1;
        var t = value.Trim();
        if (t.Length == 0) return;
        using var cx = Db.Open();
        foreach (var r in Db.Query(cx, @"
            SELECT p.id, p.codigo, p.nombre, COALESCE(NULLIF(u.abreviatura,''), u.nombre, '') AS unidad
              FROM productos p LEFT JOIN unidades u ON u.id = p.unidad_id
             WHERE p.activo = 1
               AND (p.codigo LIKE '%' || $t || '%' OR p.nombre LIKE '%' || $t || '%')
             ORDER BY (p.codigo = $t) DESC, p.nombre LIMIT 10", ("$t", (object)t)))
        {
            var id = Convert.ToInt64(r["id"]);
            if (Productos.Any(p => p.Id == id)) continue; // ya está en la grilla
            SugerenciasColumna.Add(new SugerenciaMov
            {
                Id = id,
                Codigo = Convert.ToString(r["codigo"]) ?? "",
                Nombre = Convert.ToString(r["nombre"]) ?? "",
                Unidad = Convert.ToString(r["unidad"]) ?? "",
            });
        }
    }

    public void ElegirColumna(SugerenciaMov s)
    {
        // Clearing the search raises OnBuscarColumnaChanged, which also empties the suggestions.
        BuscarColumna = "";
        CerrarSugerenciasColumna();
        if (Productos.Any(p => p.Id == s.Id)) { Aviso(s.Nombre + " ya está en la grilla.", false); return; }
        var prod = ProduccionService.ProductoParaGrilla(s.Id);
        if (prod is null) return;
        AgregarColumnaInterna(prod); // columna nueva vacía en cada fila (incluida TOTAL)
        RecalcularTodo();
        ColumnasCambiaron?.Invoke();
        Aviso($"Columna agregada: {prod.Nombre} ({prod.Unidad}).", false);
    }

    /// <summary>Agrega una columna (producto) en su lugar alfabético, vacía en cada fila —incluida la de TOTAL— y se engancha al recálculo.</summary>
    private void AgregarColumnaInterna(ProductoGrilla prod)
    {
        // Remembered so that Cargar asks for this column again when the day reloads, even if no
        // row uses it.
        if (!_extras.Contains(prod.Id)) _extras.Add(prod.Id);
        // Inserts after every name that sorts at or before the new one in the current culture, and
        // the same index is used for every row's cells, which keeps column positions aligned.
        var pos = Productos.Count(x => string.Compare(x.Nombre, prod.Nombre, StringComparison.CurrentCulture) <= 0);
        Productos.Insert(pos, prod);
        foreach (var f in Filas)
        {
            var celda = new CeldaPedidoRow { ProductoId = prod.Id };
            f.Celdas.Insert(pos, celda);
            // TOTAL cells get no handler: their text is written by RecalcularColumnas and must not
            // mark changes.
            if (!f.EsTotal) celda.PropertyChanged += AlCambiarCelda;
        }
    }

    // ---------- utilitarios ----------

    private void Aviso(string texto, bool error)
    {
        Estado = texto;
        EstadoEsError = error;
    }
}
