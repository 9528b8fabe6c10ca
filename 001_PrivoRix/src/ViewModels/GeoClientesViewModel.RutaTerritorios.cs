/*
 * Backs the map screen's side dialogs: tasks and activities, drawing and saving sales territories,
 * planning a route between client pins, saved filter combinations, export and printing, and the
 * Escape key. Dialog-bound properties are checked and then passed to CrmTareas, CrmActividades or
 * SQL on territorios_venta; failures are shown as dialog or toast messages. The route takes the
 * selected client pins, orders them by nearest neighbour plus 2-opt, asks OSRM for a street path,
 * and DibujarRuta turns the result into numbered stop pins and a map frame. Saved filters are JSON
 * in Prefs under ClaveFiltros and are read, changed and rewritten whole on each edit.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;
using Microsoft.Data.Sqlite;

namespace PrivoRix.ViewModels;

public partial class GeoClientesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // -- Tareas ---------------------------------------------------------------

    [RelayCommand]
    private void GuardarTarea()
    {
        // Trimming first means a title of only spaces is rejected as empty.
        string titulo = TareaTitulo.Trim();
        if (titulo.Length == 0) { TareaError = "Título es obligatorio"; return; }
        // A missing date and an hour that LeerHora cannot read both get the same generic message.
        if (!TareaFecha.HasValue || !LeerHora(TareaHora, out TimeSpan h))
        { TareaError = "Faltan campos obligatorios (cliente o lead, título, fecha)"; return; }
        // Keeps only the date's day and adds the parsed time, so a picked day plus 14:30 becomes
        // that day at 14:30.
        DateTime vencimiento = TareaFecha.Value.Date + h;
        // Picking the "Yo" entry stores no assignee; blank text is also turned into null in the
        // call below.
        string asignado = TareaAsignado == Yo ? null : TareaAsignado;
        // Crear returns (id, error); only the error text is kept here. With nothing selected, type
        // falls back to "otro" and priority to "media".
        string err = CrmTareas.Crear(_tareaClienteId, TareaTipo ?? "otro", titulo, TareaDescripcion,
            vencimiento, string.IsNullOrWhiteSpace(asignado) ? null : asignado, TareaPrioridad?.Valor ?? "media").Item2;
        // On failure the dialog stays open with the error so the user can correct it.
        if (err != null) { TareaError = err; return; }
        TareaAbierta = false;
        MostrarAviso("Tarea creada para " + titulo);
    }

    /// <summary>Crea una tarea (la usa cerrar oportunidad → ir a entregar).</summary>
    public static long CrearTarea(long clienteId, string tipo, string titulo, string descripcion,
        DateTime vencimiento, string asignado, string prioridad) =>
        CrmTareas.Crear(clienteId, tipo, titulo, descripcion, vencimiento, asignado, prioridad).Item1;

    // -- Actividades ----------------------------------------------------------

    [RelayCommand]
    private void NuevaActividad()
    {
        // Works from the client card currently shown; with no card open the command does nothing.
        var u = TarjetaCliente;
        if (u == null) { return; }
        // The client id goes into a field because GuardarActividad reads it later, after the user
        // fills in the form.
        _actClienteId = u.ClienteId;
        ActClienteNombre = u.Nombre.Length > 0 ? u.Nombre : "Cliente";
        // Resets to the first activity type, so TiposActividad must not be empty.
        ActTipo = TiposActividad[0];
        ActFecha = DateTime.Today;
        ActDescripcion = "";
        ActResultado = "";
        ActSeguimiento = false;
        ActividadAbierta = true;
    }

    [RelayCommand]
    private void CerrarActividad() => ActividadAbierta = false;

    [RelayCommand]
    private void GuardarActividad()
    {
        // With no type selected the activity is stored as "nota".
        string tipo = ActTipo?.Valor ?? "nota";
        string descripcion = ActDescripcion.Trim();
        // A cleared date picker falls back to today.
        string error = CrmActividades.Crear(_actClienteId, tipo, descripcion, ActResultado,
            ActFecha ?? DateTime.Today).Item2;
        // An error keeps the dialog open and shows the message as an error toast.
        if (error != null) { MostrarAviso(error, true); return; }
        ActividadAbierta = false;

        // "Crear seguimiento" levanta una tarea vinculada al cliente.
        if (ActSeguimiento)
        {
            // The follow-up task is only created after the activity saved; its own result is not
            // checked. It goes to the session user, or to nobody when the user name is empty.
            CrmTareas.Crear(_actClienteId, "Seguimiento", "Seguimiento de " + tipo, descripcion,
                CrmActividades.VencimientoSeguimiento(null),
                Session.Usuario.Length > 0 ? Session.Usuario : null, "media");
        }
        MostrarAviso("Actividad registrada");
    }

    // -- Guardar / eliminar territorio ----------------------------------------

    public bool TerrPuedeEliminar => TerrId > 0 && PuedeEditar;

    // -- Dibujar territorio ---------------------------------------------------

    [RelayCommand]
    private void AlternarDibujo()
    {
        // Permission is checked only when turning drawing on; turning it off is always allowed.
        if (!Dibujando && !PuedeEditar)
        {
            Dialogo.Avisar("No tiene permiso para realizar esta acción.");
            return;
        }
        CerrarTarjeta();
        Dibujando = !Dibujando;
    }

    /// <summary>El mapa entregó el polígono ya dibujado.</summary>
    public void DibujoTerminado(IReadOnlyList<GeoPunto> puntos)
    {
        // Drawing mode ends even when the shape is discarded.
        Dibujando = false;
        // Fewer than three vertices cannot form a polygon, so the shape is dropped without a
        // message.
        if (puntos.Count < 3) { return; }
        // A null id opens the dialog as a new territory carrying the drawn polygon as GeoJSON.
        AbrirTerritorio(null, GeoMat.PoligonoGeoJson(puntos));
    }

    public void TerritorioPulsado(TerritorioMapa t) => AbrirTerritorio(t.Id, null);

    private void AbrirTerritorio(long? id, string geojson)
    {
        // fila is (territory, seller id, notes, polygon). For a null or unknown id it is the
        // default tuple, every member null, so the fields below fall back to empty values and
        // TerrId becomes 0, meaning a new territory.
        var fila = id.HasValue ? _territorios.FirstOrDefault(x => x.Item1.Id == id) : default;
        using (var cn = Db.Open())
        {
            // Sellers are reloaded on every open so the seller lookup below matches current data.
            CargarVendedores(cn);
        }
        TerrId = fila.Item1?.Id ?? 0;
        TerrNombre = fila.Item1?.Nombre ?? "";
        TerrColor = fila.Item1?.Color ?? "#0a84ff";
        TerrNotas = fila.Item3 ?? "";
        // Null when no seller is assigned or the id is no longer in the list; saving then asks for
        // one.
        TerrVendedor = Vendedores.FirstOrDefault(v => v.Id == fila.Item2);
        // A freshly drawn polygon takes precedence over the stored one.
        _terrPoligono = geojson ?? fila.Item4 ?? "";
        TerrError = "";
        TerritorioAbierto = true;
    }

    public void ElegirColorTerritorio(string color) => TerrColor = color;

    [RelayCommand]
    private void CerrarTerritorio() => TerritorioAbierto = false;

    [RelayCommand]
    private void GuardarTerritorio()
    {
        // Checks run in order: permission, seller, name and polygon, polygon parse. The first
        // failure is shown and nothing is written.
        if (!PuedeEditar)
        {
            TerrError = "No tiene permiso para realizar esta acción.";
            return;
        }
        if (TerrVendedor == null)
        {
            TerrError = "Debes asignar un vendedor";
            return;
        }
        string nombre = TerrNombre.Trim();
        if (nombre.Length == 0 || _terrPoligono.Length == 0)
        {
            TerrError = "Nombre y polígono obligatorios";
            return;
        }
        // LeerPoligono returning null means the stored text does not parse as a polygon.
        if (GeoMat.LeerPoligono(_terrPoligono) == null)
        {
            TerrError = "Polígono inválido";
            return;
        }
        // Color de la paleta o #0a84ff; así el registro siempre trae un color válido.
        string color = TerrColor.Trim();
        if (!Avalonia.Media.Color.TryParse(color, out _)) { color = "#0a84ff"; }
        using var cn = Db.Open();
        long id;
        // A positive TerrId updates the existing row; 0 inserts a new one.
        if (TerrId > 0)
        {
            PrivoRix.Data.Db.Execute(cn,
                @"UPDATE territorios_venta SET nombre = $n, vendedor_id = $v, color = $c, notas = $no, poligono = $p,
                                        updated_at = datetime('now','localtime') WHERE id = $id",
                ("$n", nombre), ("$v", TerrVendedor.Id), ("$c", color),
                ("$no", TerrNotas.Trim()), ("$p", _terrPoligono), ("$id", TerrId));
            id = TerrId;
        }
        else
        {
            // New rows start with estado 1; deleting sets it to 0.
            PrivoRix.Data.Db.Execute(cn,
                @"INSERT INTO territorios_venta (nombre, vendedor_id, color, notas, poligono, estado)
                                 VALUES ($n, $v, $c, $no, $p, 1)",
                ("$n", nombre), ("$v", TerrVendedor.Id), ("$c", color),
                ("$no", TerrNotas.Trim()), ("$p", _terrPoligono));
            // Read on the same connection straight after the insert so it returns this row's id.
            id = PrivoRix.Data.Db.LastInsertId(cn);
        }
        // Reloads territories before closing so IrAZona can find the saved id, including a new
        // one.
        CargarTerritorios(cn);
        TerritorioAbierto = false;
        IrAZona(id);
    }

    [RelayCommand]
    private void EliminarTerritorio()
    {
        // Unsaved territories or users without permission get no response.
        if (TerrId <= 0 || !PuedeEditar) { return; }
        // The id is captured now because TerrId may change before the user confirms.
        long id = TerrId;
        Dialogo.Confirmar("", "¿Eliminar territorio?", () =>
        {
            using var cn = Db.Open();
            // Soft delete: the row stays, only estado and updated_at change.
            PrivoRix.Data.Db.Execute(cn,
                "UPDATE territorios_venta SET estado = 0, updated_at = datetime('now','localtime') WHERE id = $id",
                ("$id", id));
            CargarTerritorios(cn);
            TerritorioAbierto = false;
        }, "Eliminar", "Cancelar", true);
    }

    // -- Ruta ------------------------------------------------------------------

    public bool HayRuta => Ruta != null;
    /// <summary>
    /// True when there are no clients at all, unlike the next flag, which means clients exist but
    /// the search hides every one.
    /// </summary>
    public bool RutaSinClientes => _rutaClientes.Count == 0;
    public bool RutaSinCoincidencias => _rutaClientes.Count > 0 && RutaClientesVisibles.Count == 0;

    [RelayCommand]
    private void AbrirRuta()
    {
        // Handlers are detached from the old entries before the list is rebuilt so they stop
        // triggering recounts.
        foreach (var c in _rutaClientes) { c.PropertyChanged -= AlMarcarRuta; }
        _rutaClientes.Clear();
        int i = 0;
        // Each client pin's Datos is a UbicacionGeo. The display name comes from _clientesRapidos
        // by client id, else from the pin, and the list is sorted by it under es-CL rules,
        // ignoring case.
        foreach (var x in _pinesClientes.Select(p => (p, (UbicacionGeo)p.Datos))
            .Select(x => (x.p, x.Item2, Nombre: _clientesRapidos.FirstOrDefault(c => c.Item1 == x.Item2.ClienteId).Item2 ?? x.Item2.Nombre))
            .OrderBy(x => x.Nombre, StringComparer.Create(new CultureInfo("es-CL"), true)))
        {
            // Indice follows the sorted position; an empty name becomes "Cliente " plus the id,
            // such as "Cliente 42".
            var c = new ClienteRutaGeo
            {
                Indice = i++, Id = x.Item2.ClienteId,
                Nombre = string.IsNullOrEmpty(x.Nombre) ? "Cliente " + x.Item2.ClienteId : x.Nombre,
                Punto = x.p.Punto,
            };
            c.PropertyChanged += AlMarcarRuta;
            _rutaClientes.Add(c);
        }
        // The search is cleared and the visible list and counter are rebuilt for the new entries
        // before the dialog opens.
        RutaBuscar = "";
        FiltrarRuta();
        ContarRuta();
        RutaAbierta = true;
    }

    /// <summary>
    /// Only changes to Elegido affect the counter.
    /// </summary>
    private void AlMarcarRuta(object s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ClienteRutaGeo.Elegido)) { ContarRuta(); }
    }

    private void FiltrarRuta()
    {
        // Case-insensitive substring match, so "ana" matches "Mariana"; an empty query shows
        // everyone.
        string q = RutaBuscar.ToLowerInvariant().Trim();
        RutaClientesVisibles.Clear();
        foreach (var c in _rutaClientes.Where(c => q.Length == 0 || c.Nombre.ToLowerInvariant().Contains(q)))
        {
            RutaClientesVisibles.Add(c);
        }
        // Raised by hand because both flags are computed from collections that do not notify them.
        OnPropertyChanged(nameof(RutaSinClientes));
        OnPropertyChanged(nameof(RutaSinCoincidencias));
    }

    private void ContarRuta()
    {
        int n = _rutaClientes.Count(c => c.Elegido);
        // 1 gives "1 seleccionado"; 0 or 3 gives "0 seleccionados" or "3 seleccionados".
        RutaContador = $"{n} seleccionado{(n == 1 ? "" : "s")}";
    }

    [RelayCommand]
    private void LimpiarBuscarRuta() => RutaBuscar = "";

    [RelayCommand]
    private void RutaTodos()
    {
        // Selects only the clients the search shows, while RutaNinguno clears every client, hidden
        // ones included.
        foreach (var c in RutaClientesVisibles) { c.Elegido = true; }
    }

    [RelayCommand]
    private void RutaNinguno()
    {
        foreach (var c in _rutaClientes) { c.Elegido = false; }
    }

    [RelayCommand]
    private void CerrarRuta() => RutaAbierta = false;

    [RelayCommand]
    private async Task CalcularRuta()
    {
        // Selection is taken from the whole list, so clients hidden by the search still count.
        var sel = _rutaClientes.Where(c => c.Elegido).ToList();
        if (sel.Count < 2)
        {
            Dialogo.Avisar("Selecciona al menos 2 clientes");
            return;
        }
        // Orden: vecino más cercano + 2-opt.
        var orden = GeoMat.DosOpt(GeoMat.VecinoMasCercano(sel, c => c.Punto), c => c.Punto);
        // The dialog closes and the busy flag is set before awaiting; the finally block clears the
        // flag on every exit.
        RutaAbierta = false;
        CalculandoRuta = true;
        try
        {
            // Points go in the optimized order; on failure the previous route is left as it was.
            var (trazado, ok) = await GeoServicios.RutaOsrm(orden.Select(c => c.Punto).ToList());
            if (!ok)
            {
                Dialogo.Avisar("No se pudo calcular la ruta. Inténtalo nuevamente.");
                return;
            }
            DibujarRuta(orden, trazado);
        }
        finally { CalculandoRuta = false; }
    }

    /// <summary>Dibuja la ruta poniéndole el orden a cada cliente.</summary>
    public void DibujarRuta(IReadOnlyList<ClienteRutaGeo> orden, List<GeoPunto> trazado)
    {
        // Stop pins from an earlier route are replaced, not added to.
        _pinesRuta.Clear();
        // Sin trazado de calles se dibuja el zigzag recto entre los paraderos.
        RutaRecta = trazado == null;
        // Ruta holds either the street path or, when there is none, the stop coordinates in
        // visiting order.
        Ruta = trazado ?? orden.Select(c => c.Punto).ToList();
        for (int i = 0; i < orden.Count; i++)
        {
            _pinesRuta.Add(new PinMapa
            {
                Tipo = TipoPin.Parada,
                Lat = orden[i].Punto.Lat,
                Lng = orden[i].Punto.Lng,
                Texto = (i + 1).ToString(CultureInfo.InvariantCulture),
                Titulo = orden[i].Nombre,
                Color = "#0a84ff",
            });
        }
        PublicarPines();
        // Frames the map on the box around the whole route, not only the stops.
        Encuadre = new EncuadreMapa(GeoCaja.De(Ruta)!.Value, 18, 0.1);
    }

    [RelayCommand]
    private void LimpiarRuta()
    {
        // Setting Ruta to null also makes HayRuta false.
        Ruta = null;
        _pinesRuta.Clear();
        PublicarPines();
        RutaAbierta = false;
    }

    // -- Filtros guardados ----------------------------------------------------

    private void EscribirFiltros(List<FiltroGeo> l) =>
        Prefs.SetTexto(ClaveFiltros, JsonSerializer.Serialize(
            l.Select(f => new { nombre = f.Nombre, filtros = new { categoria = f.Categoria, texto = f.NombreFiltro, comuna = f.Comuna } }),
            new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));

    /// <summary>Las combinaciones guardadas (lo que escribe <see cref="EscribirFiltros"/>); vacía si no hay o no se lee.</summary>
    private List<FiltroGeo> LeerFiltros()
    {
        var l = new List<FiltroGeo>();
        try
        {
            // With no stored value, "[]" gives an empty list; invalid JSON is caught below and
            // also yields an empty list.
            using var doc = JsonDocument.Parse(Prefs.GetTexto(ClaveFiltros, "[]"));
            if (doc.RootElement.ValueKind != JsonValueKind.Array) return l;
            // Returns "" for a missing key, a non-string value or an element that is not an
            // object.
            static string T(JsonElement e, string k) =>
                e.ValueKind == JsonValueKind.Object && e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            foreach (var e in doc.RootElement.EnumerateArray())
            {
                // An entry without "filtros" gets a default element, so every filter field reads
                // as "".
                var f = e.TryGetProperty("filtros", out var fi) ? fi : default;
                var cat = T(f, "categoria");
                l.Add(new FiltroGeo
                {
                    Nombre = T(e, "nombre"),
                    Categoria = cat.Length > 0 ? cat : "all",
                    NombreFiltro = T(f, "texto"),
                    Comuna = T(f, "comuna"),
                });
            }
        }
        catch (JsonException) { }
        return l;
    }

    private void MostrarFiltros()
    {
        var l = LeerFiltros();
        for (int i = 0; i < l.Count; i++)
        {
            var f = l[i];
            // Indice records the position in the stored list so EliminarFiltroGuardado removes the
            // right entry.
            f.Indice = i;
            var partes = new List<string>();
            // ClaveSinEstado shows as "Sin estado"; other keys are matched to category ids, and
            // unknown ids are left out.
            foreach (string cat in LeerEstados(f.Categoria))
            {
                if (cat == ClaveSinEstado) partes.Add("Sin estado");
                else
                {
                    var cn = _categorias.FirstOrDefault(c => c.Item1.ToString(CultureInfo.InvariantCulture) == cat);
                    if (cn.Item2 != null) partes.Add(Emoji(cn.Item3) + " " + cn.Item2);
                }
            }
            var co = _comunas.FirstOrDefault(c => c.Item1.ToString(CultureInfo.InvariantCulture) == f.Comuna);
            // The commune chip only appears when the stored id matches a known commune.
            if (f.Comuna.Length > 0 && co.Item2 != null) partes.Add(co.Item2);
            if (f.NombreFiltro.Length > 0) partes.Add("\"" + f.NombreFiltro + "\"");
            // Chips are joined with " · ", e.g. a commune plus text ana gives the commune name ·
            // "ana"; with none it reads "sin filtros".
            f.Chips = partes.Count > 0 ? string.Join(" · ", partes) : "sin filtros";
        }
        FiltrosGuardados = l;
        // Raised explicitly so the bound list refreshes after being replaced.
        OnPropertyChanged(nameof(FiltrosGuardados));
    }

    [RelayCommand]
    private void AbrirFiltros()
    {
        FiltroNuevoNombre = "";
        FiltrosError = "";
        MostrarFiltros();
        FiltrosAbierto = true;
    }

    [RelayCommand]
    private void CerrarFiltros() => FiltrosAbierto = false;

    [RelayCommand]
    private void GuardarFiltro()
    {
        string nombre = FiltroNuevoNombre.Trim();
        if (nombre.Length == 0) { FiltrosError = "Indica un nombre"; return; }
        // Read, append, rewrite: the new entry goes at the end, and repeated names are allowed.
        var l = LeerFiltros();
        l.Add(new FiltroGeo
        {
            Nombre = nombre, Categoria = FiltroCategoria,
            NombreFiltro = FiltroNombre.ToLowerInvariant().Trim(), Comuna = _filtroComuna,
        });
        EscribirFiltros(l);
        FiltroNuevoNombre = "";
        FiltrosError = "";
        MostrarFiltros();
    }

    public void AplicarFiltroGuardado(FiltroGeo f)
    {
        // The flag stays up while several filter properties are set, and the filters are then
        // applied once with AplicarFiltros(true).
        _sincronizandoFiltros = true;
        FiltroCategoria = f.Categoria;
        FiltroNombre = f.NombreFiltro;
        _filtroComuna = f.Comuna;
        // Commune text is looked up from the stored id; unknown ids leave it empty.
        ComunaTexto = _comunas.FirstOrDefault(c => c.Item1.ToString(System.Globalization.CultureInfo.InvariantCulture) == f.Comuna).Item2 ?? "";
        _sincronizandoFiltros = false;
        FiltrosAbierto = false;
        AplicarFiltros(true);
    }

    public void EliminarFiltroGuardado(FiltroGeo f)
    {
        var l = LeerFiltros();
        // An out-of-range index removes nothing, but the list is still rewritten and redisplayed.
        if (f.Indice >= 0 && f.Indice < l.Count) { l.RemoveAt(f.Indice); }
        EscribirFiltros(l);
        MostrarFiltros();
    }

    // -- Exportar / imprimir --------------------------------------------------

    public Func<string, bool> GuardarImagenMapa { get; set; }

    [RelayCommand]
    private void AbrirExportar() => ExportarAbierto = true;

    [RelayCommand]
    private void CerrarExportar() => ExportarAbierto = false;

    /// <summary>
    /// Rows are (id, lowercased name, lat, lng, category id, commune id); ids of 0 or less become
    /// empty text.
    /// </summary>
    private IEnumerable<(long, string, double, double, string, string)> Visibles() =>
        _pinesClientes.Select(p => (UbicacionGeo)p.Datos).Select(u =>
            (u.ClienteId, u.Nombre.ToLowerInvariant(), u.Lat, u.Lng,
             u.CategoriaId > 0 ? u.CategoriaId.ToString(CultureInfo.InvariantCulture) : "",
             u.ComunaId > 0 ? u.ComunaId.ToString(CultureInfo.InvariantCulture) : ""));

    public string TextoCsv()
    {
        // Header first; each row is added after a "\n", so the file has no trailing newline.
        var sb = new StringBuilder("cliente_id,nombre,lat,lng,categoria_id,comuna_id");
        foreach (var (id, nombre, lat, lng, cat, com) in Visibles())
        {
            // The name is quoted with inner quotes doubled, so Casa "Sol" becomes "casa ""sol""";
            // "R" with invariant culture keeps full precision and a dot decimal.
            sb.Append('\n').Append(id).Append(",\"").Append(nombre.Replace("\"", "\"\"")).Append("\",")
              .Append(lat.ToString("R", CultureInfo.InvariantCulture)).Append(',')
              .Append(lng.ToString("R", CultureInfo.InvariantCulture)).Append(',')
              .Append(cat).Append(',').Append(com);
        }
        return sb.ToString();
    }

    public string TextoGeoJson()
    {
        // GeoJSON points list longitude before latitude, hence Item4 then Item3.
        var features = Visibles().Select(d => new
        {
            type = "Feature",
            geometry = new { type = "Point", coordinates = new[] { d.Item4, d.Item3 } },
            properties = new { id = d.Item1, nombre = d.Item2, categoria = d.Item5, comuna = d.Item6 },
        });
        return JsonSerializer.Serialize(
            new { type = "FeatureCollection", features },
            new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    private void Guardar(string nombre, string ext, string contenido)
    {
        // Any exception, from choosing the path, writing or handing over the file, becomes an
        // error toast; a failed write leaves the dialog open.
        try
        {
            string ruta = Carpetas.RutaLibre(nombre, ext);
            // UTF-8 without a byte order mark.
            File.WriteAllText(ruta, contenido, new System.Text.UTF8Encoding(false));
            ExportarAbierto = false;
            MostrarAviso("Archivo guardado en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta));
            Plataforma.EntregarArchivo(ruta);
        }
        catch (Exception ex) { MostrarAviso("No se pudo exportar: " + ex.Message, true); }
    }

    [RelayCommand]
    private void ExportarCsv() => Guardar("geoclientes", ".csv", TextoCsv());

    [RelayCommand]
    private void ExportarGeoJson() => Guardar("geoclientes", ".geojson", TextoGeoJson());

    [RelayCommand]
    private void ImprimirMapa()
    {
        ExportarAbierto = false;
        // GuardarImagenMapa is set from outside; when it is unset the dialog just closes.
        if (GuardarImagenMapa == null) { return; }
        // The name carries day-month-year and hour-minute of the current local time.
        string ruta = Carpetas.RutaLibre(
            "geoclientes_mapa_" + DateTime.Now.ToString("dd-MM-yyyy_HHmm"), ".png");
        // The delegate reports whether the image was written to the given path.
        if (GuardarImagenMapa(ruta))
        {
            Plataforma.AbrirEnSistema(ruta);
            MostrarAviso("Imagen del mapa guardada en " + Carpetas.DescargasNombre + ": " + Path.GetFileName(ruta));
        }
        else { MostrarAviso("No se pudo generar la imagen del mapa.", true); }
    }

    // -- Escape ---------------------------------------------------------------

    public void Escape()
    {
        // Each press undoes one layer in priority order: drawing, then moving a pin, then editing
        // the card, then closing it.
        if (Dibujando) { Dibujando = false; }
        else if (PinMoviendo != null) { CancelarMover(); }
        else if (EditandoTarjeta) { EditandoTarjeta = false; }
        else if (PinSeleccionado != null) { CerrarTarjeta(); }
    }
}
