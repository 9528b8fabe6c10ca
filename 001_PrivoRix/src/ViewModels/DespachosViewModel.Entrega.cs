/*
 * Keeps the open dispatch sheet's line grid in step with delivery marking and line removal, and
 * also holds the sheet's save flow, per-user filter persistence and the delivery-profile editor.
 * Commands read the rows of Contenido that are both Marcada and Marcable, pass their LineaId
 * values to DespachoService, and on success refresh the sheet, reload the lines and reload the
 * history if it was already loaded. Risky steps go through PedirConfirmacion, which stores one
 * pending action in _alConfirmar for AceptarConfirmar to run. The flags _marcandoEntrega,
 * _cargando and _armandoEditor are raised around programmatic assignments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;
public partial class DespachosViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    /// <summary>
    /// Recomputes the delivery summary from Contenido; N counts rows whose Entrega equals the given
    /// text. Example: 2 marked rows, 5 delivered and 1 pending gives "2 marcada(s) · 5
    /// entregada(s), 1 pendiente(s)". The not-delivered and annulled parts are appended only when
    /// their counts are nonzero.
    /// </summary>
    private void ActualizarEntrega()
    {
        int marcables = Contenido.Count(c => c.Marcable);
        int marcadas = Contenido.Count(c => c.Marcada && c.Marcable);
        int N(string e) => Contenido.Count(c => c.Entrega == e);
        // The global check becomes true only when there is at least one markable row and every
        // markable row is marked; the flag stays raised only during that assignment.
        _marcandoEntrega = true;
        MarcaGlobalEntrega = marcables > 0 && marcadas == marcables;
        _marcandoEntrega = false;
        HayMarcables = marcables > 0;
        HayMarcadasEntrega = marcadas > 0;
        ResumenEntrega = (marcadas > 0 ? $"{marcadas} marcada(s) · " : "Marca líneas para cambiar su entrega · ")
                         + $"{N("ENTREGADO")} entregada(s), {N("PENDIENTE")} pendiente(s)"
                         + (N("NO ENTREGADO") > 0 ? $", {N("NO ENTREGADO")} no entregada(s)" : "")
                         + (N("ANULADO") > 0 ? $", {N("ANULADO")} anulada(s)" : "");
        // Annulled rows are counted only while delivery is editable, so otherwise the count is 0
        // and HayAnuladasContenido is false.
        int anuladas = FichaEntregaEditable ? Contenido.Count(c => c.Anulada) : 0;
        HayAnuladasContenido = anuladas > 0;
        TextoQuitarAnulados = $"Quitar anulados ({anuladas})";
    }

    [RelayCommand]
    private void QuitarMarcadas()
    {
        // Only rows that are both marked and markable count; with none it shows an error and opens
        // no dialog.
        if (_ficha is null || !FichaEntregaEditable) return;
        var marcadas = Contenido.Where(c => c.Marcada && c.Marcable).Select(c => c.LineaId).ToList();
        if (marcadas.Count == 0)
        {
            EstadoFicha = "Marca al menos una línea.";
            EstadoFichaEsError = true;
            return;
        }
        PedirQuitar(marcadas, $"¿Quitar {marcadas.Count} línea(s) del despacho?");
    }

    [RelayCommand]
    private void QuitarAnulados()
    {
        if (_ficha is null || !FichaEntregaEditable) return;
        var anuladas = Contenido.Where(c => c.Anulada).Select(c => c.LineaId).ToList();
        // With no annulled rows it returns without any message, unlike QuitarMarcadas.
        if (anuladas.Count == 0) return;
        PedirQuitar(anuladas, $"¿Quitar las {anuladas.Count} línea(s) de documentos anulados?");
    }

    private void PedirQuitar(List<long> ids, string titulo)
    {
        // Every first removal request runs with anular false; the captured ids list is reused if
        // the removal must be retried as an annulment.
        PedirConfirmacion(titulo, TextoQuitarConfirmar, "Sí, quitar", destructiva: true, () => EjecutarQuitar(ids, false));
    }

    /// <summary>
    /// If the service reports that the dispatch would be left empty, the same ids are offered again
    /// with anular true behind a second confirmation, and nothing else is updated this time.
    /// </summary>
    public void EjecutarQuitar(IReadOnlyCollection<long> ids, bool anular)
    {
        if (_ficha is null) return;
        var r = DespachoService.Quitar(_ficha.Id, ids, anular);
        // Nunca vamos a anular en silencio: vaciar un despacho pide confirmación aparte.
        if (r.QuedariaVacio)
        {
            PedirConfirmacion("¿Anular el despacho?",
                "El despacho quedaría sin líneas. Si lo anulas, sus líneas vuelven a «Por despachar» y puedes agregarlas a otro despacho.",
                "Sí, anular", destructiva: true, () => EjecutarQuitar(ids, true));
            return;
        }
        if (r.Error != null)
        {
            EstadoFicha = r.Error;
            EstadoFichaEsError = true;
            return;
        }
        RefrescarFicha();
        // Builds the status from up to three parts and drops the empty ones; when the dispatch
        // ended up annulled the removed-lines sentence is omitted and only skipped reasons and the
        // state change remain.
        EstadoFicha = string.Join(" ", new[]
        {
            r.Anulado ? "" : $"{r.Quitadas} línea(s) quitada(s): vuelven a «Por despachar».",
            r.Omitidas > 0 ? $"{r.Omitidas} no se quitaron: {string.Join("; ", r.Motivos)}." : "",
            TextoCambioEstado(r.EstadoAnterior, r.Estado),
        }.Where(t => t.Length > 0));
        EstadoFichaEsError = false;
        CargarLineas();
        if (_historialCargado) CargarHistorial();
    }

    /// <summary>Cambia la entrega de las líneas marcadas.</summary>
    [RelayCommand]
    private void MarcarEntregado() => AplicarEntrega("ENTREGADO");

    [RelayCommand]
    private void MarcarNoEntregado() => AplicarEntrega("NO ENTREGADO");

    [RelayCommand]
    private void MarcarPendiente() => AplicarEntrega("PENDIENTE");

    /// <summary>Aplica una entrega a las líneas marcadas.</summary>
    public void AplicarEntrega(string estado)
    {
        // Same selection rule as QuitarMarcadas; the marks are sent as one batch for the given
        // delivery state.
        if (_ficha is null || !FichaEntregaEditable) return;
        var ids = Contenido.Where(c => c.Marcada && c.Marcable).Select(c => c.LineaId).ToList();
        if (ids.Count == 0)
        {
            EstadoFicha = "Marca al menos una línea.";
            EstadoFichaEsError = true;
            return;
        }
        var (cambiadas, omitidas, motivos, error) = DespachoService.MarcarEntrega(_ficha.Id, ids, estado);
        if (error != null)
        {
            EstadoFicha = error;
            EstadoFichaEsError = true;
            return;
        }
        // La marca puede mover el estado general (todo entregado → «entregado»; alguna no
        // entregada → «con incidencia»). Mostramos el cambio para que no llame la atención.
        var antes = RefrescarFicha();
        // RefrescarFicha returns the state before reloading, and it is compared with the reloaded
        // _ficha state so the message mentions any change in the overall state.
        string msgEstado = TextoCambioEstado(antes, _ficha?.Estado ?? "");
        // Example: 3 changed and 1 skipped gives "3 línea(s) marcada(s) como «…». 1 no se
        // cambiaron: …." plus the state change text when there is one.
        EstadoFicha = $"{cambiadas} línea(s) marcada(s) como «{DespachoService.EntregaTexto(estado)}»."
                      + (omitidas > 0 ? $" {omitidas} no se cambiaron: {string.Join("; ", motivos)}." : "")
                      + (msgEstado.Length > 0 ? " " + msgEstado : "");
        EstadoFichaEsError = false;
        CargarLineas();
        if (_historialCargado) CargarHistorial();
    }

    /// <summary>Doble clic en una línea: marca o desmarca SOLO esa para quitarla del despacho.</summary>
    public void AlternarQuitar(ContenidoDespachoRow fila)
    {
        // The toggled Quitada flag is only local; Guardar later sends every Quitada row to the
        // service.
        if (!FichaEditable) return;
        fila.Quitada = !fila.Quitada;
    }

    [RelayCommand]
    private void CerrarFicha()
    {
        // Also hides the confirmation dialog so it does not stay open over a closed sheet.
        FichaAbierta = false;
        ConfirmarAbierto = false;
    }

    /// <summary>Manifiesto en PDF, directo desde la ficha (el general lo tiene la pestaña).</summary>
    [RelayCommand]
    private void ManifiestoFicha()
    {
        if (_ficha is null) return;
        var (ok, msg) = ImprimirManifiesto(_ficha.Id);
        EstadoFicha = msg;
        EstadoFichaEsError = !ok;
    }

    /// <summary>Abre el diálogo de confirmación; al aceptar se ejecuta <paramref name="alConfirmar"/>.</summary>
    private void PedirConfirmacion(string titulo, string texto, string boton, bool destructiva, Action alConfirmar)
    {
        // Only one pending action exists; a new request overwrites any earlier one that was
        // neither accepted nor cancelled.
        ConfirmarTitulo = titulo;
        ConfirmarTexto = texto;
        ConfirmarBoton = boton;
        ConfirmarEsAnular = destructiva;
        _alConfirmar = alConfirmar;
        ConfirmarAbierto = true;
    }

    [RelayCommand]
    private void GuardarFicha()
    {
        if (_ficha is null || !FichaEditable) return;
        // With nothing selected the state defaults to "PREPARADO". Only a change to ENTREGADO or
        // ANULADO from a different current state asks first; any other save runs at once.
        string estado = FichaEstadoSel?.Valor ?? "PREPARADO";
        if ((estado == "ENTREGADO" || estado == "ANULADO") && estado != _ficha.Estado)
        {
            PedirConfirmacion(
                estado == "ENTREGADO" ? "¿Marcar como entregado?" : "¿Anular el despacho?",
                estado == "ENTREGADO"
                    ? "Las líneas pendientes quedan entregadas y los datos ya no se podrán editar (la entrega de cada línea sí)."
                    : "Sus líneas vuelven a «Pendientes de despacho» y el despacho ya no se podrá editar.",
                "Sí, guardar", destructiva: estado == "ANULADO", Guardar);
            return;
        }
        Guardar();
    }

    [RelayCommand]
    private void CancelarConfirmar()
    {
        ConfirmarAbierto = false;
        _alConfirmar = null;
    }

    [RelayCommand]
    private void AceptarConfirmar()
    {
        // With no stored action it falls back to Guardar. The action is cleared and the dialog
        // closed before running it, so an action that itself calls PedirConfirmacion, as
        // EjecutarQuitar does for an empty dispatch, keeps its new dialog and action.
        var alConfirmar = _alConfirmar ?? Guardar;
        _alConfirmar = null;
        ConfirmarAbierto = false;
        alConfirmar();
    }

    private void Guardar()
    {
        if (_ficha is null) return;
        long id = _ficha.Id;
        // Rows flagged by AlternarQuitar are removed as part of the same save; the date falls back
        // to the sheet's stored dispatch date.
        var quitar = Contenido.Where(c => c.Quitada).Select(c => c.LineaId).ToList();
        string? err = DespachoService.Guardar(id, FichaFecha ?? _ficha.FechaDespacho,
            FichaEstadoSel?.Valor ?? "PREPARADO", FichaResponsable, FichaVehiculo, FichaObs, quitar);
        if (err != null)
        {
            EstadoFicha = err;
            EstadoFichaEsError = true;
            return;
        }
        // The number is kept in a local before the sheet is closed and the lists reloaded, and
        // then used in the tab-level notice.
        long numero = _ficha.Numero;
        FichaAbierta = false;
        CargarHistorial();
        CargarLineas();
        Aviso($"Despacho N° {numero} guardado.");
    }

    /// <summary>
    /// Writes to the tab-level status, not to the sheet's EstadoFicha.
    /// </summary>
    private void Aviso(string texto, bool error = false)
    {
        Estado = texto;
        EstadoEsError = error;
    }


    /// <summary>Id del perfil elegido en «Paquete», o 0 si es «Todos».</summary>
    public long PerfilActivoId => long.TryParse(PerfilRepartoSel?.Valor, out var id) ? id : 0;

    /// <summary>Visible solo si hay al menos un perfil creado.</summary>
    public bool HayPerfiles => PerfilesReparto.Count > 1;

    /// <summary>Rehace la lista de perfiles del combo; opcionalmente con uno recién creado/editado seleccionado.</summary>
    private void CargarPerfilesReparto(long elegir = -1)
    {
        string antes = elegir >= 0
            ? elegir.ToString(CultureInfo.InvariantCulture)
            : (PerfilRepartoSel?.Valor ?? "");
        if (elegir == 0) antes = "";
        List<DespachoPerfilService.Perfil> perfiles;
        try { perfiles = DespachoPerfilService.Listar(); }
        catch (Exception ex) { Bitacora.Escribir("DespachosViewModel.CargarPerfilesReparto", ex); perfiles = []; }
        var nuevos = new List<ComboItemTexto> { PerfilTodos };
        nuevos.AddRange(perfiles.Select(p => new ComboItemTexto(p.Id.ToString(CultureInfo.InvariantCulture), p.Nombre)));

        // _cargando is raised while the combo is rebuilt so GuardarFiltros does not save; the
        // previous value is restored instead of false so an outer load stays marked.
        bool cargandoAntes = _cargando;
        _cargando = true;
        // The collection is rebuilt only when its items differ, which avoids clearing the bound
        // combo on every call.
        if (!PerfilesReparto.SequenceEqual(nuevos))
        {
            PerfilesReparto.Clear();
            foreach (var p in nuevos) PerfilesReparto.Add(p);
        }
        PerfilRepartoSel = PerfilesReparto.FirstOrDefault(p => p.Valor == antes) ?? PerfilTodos;
        _cargando = cargandoAntes;
        // HayPerfiles is computed from the collection, so its change is announced here.
        OnPropertyChanged(nameof(HayPerfiles));
    }

    /// <summary>Clave de settings de los filtros, por usuario.</summary>
    private string ClaveFiltros => "despachos.filtros.u" + Session.UserId.ToString(CultureInfo.InvariantCulture);

    /// <summary>Lee los filtros guardados; el rango de fechas es RELATIVO A HOY (la app
    /// suele quedarse abierta más de un día, y filtros fechados rancios son una trampa).</summary>
    private void LeerFiltros()
    {
        try
        {
            // With nothing stored, "{}" parses to an empty object, so the text filters become
            // empty and the combos take their first entries.
            using var doc = JsonDocument.Parse(Prefs.GetTexto(ClaveFiltros, "{}"));
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            // Dias yields null for a missing key, a non-number, or a number that is not a 32-bit
            // integer.
            int? Dias(string k) => doc.RootElement.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number
                && e.TryGetInt32(out var n) ? n : null;
            string Txt(string k) => doc.RootElement.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String
                ? (e.GetString() ?? "") : "";
            // Dates are stored as days before today and applied only when both are present, desde
            // is not later than hasta, and both lie within 3660 days; example desde 30, hasta 0
            // gives today minus 30 days through today.
            if (Dias("desde") is { } desde && Dias("hasta") is { } hasta && desde >= hasta && desde <= 3660 && hasta >= -3660)
            {
                Desde = DateTime.Today.AddDays(-desde);
                Hasta = DateTime.Today.AddDays(-hasta);
            }
            FiltroCliente = Txt("cliente");
            FiltroProducto = Txt("producto");
            // Stored values that no longer match an option fall back to the first entry.
            EstadoEntregaSel = EstadosEntrega.FirstOrDefault(e => e.Valor == Txt("estado")) ?? EstadosEntrega[0];
            PagoSel = CondicionesPago.FirstOrDefault(p => p.Valor == Txt("pago")) ?? CondicionesPago[0];
            // Only a literal JSON true turns the public filter on.
            IncluirPublico = doc.RootElement.TryGetProperty("publico", out var pub) && pub.ValueKind == JsonValueKind.True;
            // The profile matches only entries already in PerfilesReparto, so the profiles must be
            // loaded before the filters are read.
            PerfilRepartoSel = PerfilesReparto.FirstOrDefault(p => p.Valor == Txt("perfil")) ?? PerfilTodos;
        }
        catch { /* filtros corruptos → se quedan los por defecto */ }
    }

    private void GuardarFiltros()
    {
        // Nothing is saved while _cargando is raised, e.g. while CargarPerfilesReparto rebuilds
        // the combo.
        if (_cargando) return;
        try
        {
            var hoy = DateTime.Today;
            var dto = new Dictionary<string, object>
            {
                ["desde"] = (int)(hoy - (Desde ?? hoy.AddDays(-30)).Date).TotalDays,
                ["hasta"] = (int)(hoy - (Hasta ?? hoy).Date).TotalDays,
                ["cliente"] = FiltroCliente ?? "",
                ["producto"] = FiltroProducto ?? "",
                ["estado"] = EstadoEntregaSel?.Valor ?? "pendiente",
                ["pago"] = PagoSel?.Valor ?? "",
                ["publico"] = IncluirPublico,
                ["perfil"] = PerfilRepartoSel?.Valor ?? "",
            };
            string json = JsonSerializer.Serialize(dto);
            // Prefs are written only when the JSON differs from the last successful save;
            // _filtrosGuardados is updated only after the write.
            if (json == _filtrosGuardados) return;
            Prefs.SetTexto(ClaveFiltros, json);
            _filtrosGuardados = json;
        }
        catch (Exception ex) { Bitacora.Escribir("DespachosViewModel.GuardarFiltros", ex); }
    }

    // ---------------- Perfiles de reparto (CRUD) ----------------

    [RelayCommand]
    private void AbrirPerfiles()
    {
        CargarPerfilesEditor();
        // Opens on the active profile when one is selected (id above 0); otherwise on the
        // PerfilNuevo entry.
        var de = PerfilesEditor.FirstOrDefault(
            p => p.Valor == PerfilActivoId.ToString(CultureInfo.InvariantCulture) && PerfilActivoId > 0)
            ?? PerfilNuevo;
        _armandoEditor = true;
        PerfilEditorSel = de;
        _armandoEditor = false;
        // The chosen entry's key is parsed back to an id and its data is loaded into the editor.
        CargarPerfilEnEditor(long.Parse(de.Valor, CultureInfo.InvariantCulture));
        EstadoPerfiles = "";
        PerfilesAbierto = true;
    }

    [RelayCommand]
    private void CerrarPerfiles()
    {
        PerfilesAbierto = false;
        ConfirmarAbierto = false;
    }

    private void CargarPerfilesEditor()
    {
        // The editor list is rebuilt from scratch: PerfilNuevo first, then each profile with its
        // Productos value in parentheses. Here exceptions from Listar are not caught.
        PerfilesEditor.Clear();
        PerfilesEditor.Add(PerfilNuevo);
        foreach (var p in DespachoPerfilService.Listar())
            PerfilesEditor.Add(new ComboItemTexto(
                p.Id.ToString(CultureInfo.InvariantCulture), $"{p.Nombre} ({p.Productos})"));
    }

    /// <summary>Arma el editor: nombre, productos marcados del perfil, filas del catálogo
    /// y el árbol de categorías y subcategorías con el nodo inicial elegido.</summary>
    private void CargarPerfilEnEditor(long id)
    {
        // An id of 0 or less is treated as a new profile with no marked products and an empty
        // name.
        _perfilEditId = id;
        _perfilSel.Clear();
        if (id > 0)
            foreach (var pid in DespachoPerfilService.ProductosDe(id)) _perfilSel.Add(pid);

        var perfil = id > 0 ? DespachoPerfilService.Listar().FirstOrDefault(p => p.Id == id) : null;
        PerfilNombre = perfil?.Nombre ?? "";
        PerfilExistente = perfil != null;
        TituloPerfiles = perfil != null ? $"Perfil de reparto «{perfil.Nombre}»" : "Nuevo perfil de reparto";

        // Filas del checklist de la derecha (una por producto).
        var cat = DespachoPerfilService.Catalogo(_perfilSel);
        // One row per catalog product, keyed by product id; each row's AlMarcar closure captures
        // that same row.
        _filasCatalogo.Clear();
        foreach (var p in cat)
        {
            var fila = new ProductoPerfilRow(p) { Marcado = _perfilSel.Contains(p.Id) };
            fila.AlMarcar = () => AlMarcarProductoPerfil(fila);
            _filasCatalogo[p.Id] = fila;
        }

        // Árbol de la izquierda: «Todos los productos», cada categoría y cada subcategoria.
        var comparer = StringComparer.Create(InvComun.Cl, true);
        string? nodoAntes = NodoSel?.Clave;
        NodosCatalogo.Clear();
        NodosCatalogo.Add(new NodoCatalogoRow("todos", "Todos los productos", 0, cat.Count));
        foreach (var porCat in cat.GroupBy(p => (p.CategoriaId, p.Categoria))
                     .OrderBy(g => g.Key.CategoriaId == 0 ? 1 : 0).ThenBy(g => g.Key.Categoria, comparer))
        {
            string nomCat = porCat.Key.CategoriaId == 0 ? "Sin categoría" : porCat.Key.Categoria;
            NodosCatalogo.Add(new NodoCatalogoRow(
                $"c:{porCat.Key.CategoriaId}", nomCat, 0, porCat.Count()));
            // Products without a category get only their category node and no subcategory nodes.
            if (porCat.Key.CategoriaId == 0) continue; // sus productos solo por «Todos»
            foreach (var porSub in porCat.GroupBy(p => (p.SubcategoriaId, p.Subcategoria))
                         .OrderBy(g => g.Key.SubcategoriaId == 0 ? 1 : 0).ThenBy(g => g.Key.Subcategoria, comparer))
            {
                string nomSub = porSub.Key.SubcategoriaId == 0 ? "Sin subcategoría" : porSub.Key.Subcategoria;
                // A subcategory with id 0 gets the key "c:{category}:sin" so EnNodo can match it
                // to products of that category with no subcategory; example: category 3 gives
                // "c:3:sin".
                string clave = porSub.Key.SubcategoriaId != 0
                    ? $"s:{porSub.Key.SubcategoriaId}"
                    : $"c:{porCat.Key.CategoriaId}:sin";
                NodosCatalogo.Add(new NodoCatalogoRow(clave, nomSub, 1, porSub.Count())
                { TextoOpcion = $"{nomCat} › {nomSub} ({porSub.Count().ToString("N0", InvComun.Cl)})" });
            }
        }

        // Nodo inicial: el que estaba (salvo «todos» si hay un producto marcado); si no, la
        // subcategoria (o categoría) del primer producto marcado; si no, todos.
        var marcado = cat.FirstOrDefault(p => _perfilSel.Contains(p.Id));
        string claveInicial =
            nodoAntes is not null && NodosCatalogo.Any(n => n.Clave == nodoAntes) &&
            !(nodoAntes == "todos" && marcado != null)
            ? nodoAntes
            : marcado == null ? "todos"
            : marcado.SubcategoriaId > 0 ? $"s:{marcado.SubcategoriaId}"
            : $"c:{marcado.CategoriaId}" + (marcado.CategoriaId > 0 ? ":sin" : "");
        // The node and the search box are set with the flag raised, and then the product list and
        // the profile grid are filled explicitly once.
        _armandoEditor = true;
        NodoSel = NodosCatalogo.FirstOrDefault(n => n.Clave == claveInicial) ?? NodosCatalogo[0];
        BuscarProductoPerfil = ""; // sin esto la grilla quedaba filtrada según el perfil elegido antes
        _armandoEditor = false;
        MostrarProductosNodo();
        LlenarProductosPerfil();
    }

    /// <summary>¿El producto cae dentro de la clave de nodo?</summary>
    private static bool EnNodo(DespachoPerfilService.ProductoCatalogo p, string clave)
    {
        // "s:" keys compare only the subcategory id; ":sin" keys need the category to match and no
        // subcategory; plain "c:" keys match every product in the category. Example: a product in
        // category 1 with no subcategory matches "c:1" and "c:1:sin".
        if (clave == "todos") return true;
        if (clave.StartsWith("s:", StringComparison.Ordinal)) return "s:" + p.SubcategoriaId == clave;
        if (clave.EndsWith(":sin", StringComparison.Ordinal)) // "c:1:sin" → categoría, sin subcat
            return $"c:{p.CategoriaId}:sin" == clave && p.SubcategoriaId == 0;
        return "c:" + p.CategoriaId == clave;
    }
}
