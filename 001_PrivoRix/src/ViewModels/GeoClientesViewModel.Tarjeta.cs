using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Collections;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

/// <summary>
/// Mapa geográfico de clientes (NB.1): un pin por ubicación activa, coloreado por
/// categoría, con tarjeta de resumen, edición rápida, creación de ubicación
/// (clic en el mapa → cliente CRM) y filtros. El render/zoom/pan vive en
/// MapaControl; aquí solo el estado, SQL y la orquestación.
/// </summary>
public partial class GeoClientesViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // Campos de solo lectura: el telefono y la nota son texto libre y suelen
    // venir vacios -> un campo vacio no deja ver que existe ni para que sirve.
    public string VContacto => Guion(TarjetaCliente?.Contacto ?? "");
    public string VEmail => Guion(TarjetaCliente?.Email ?? "");
    public string VTelefono => Guion(TarjetaCliente?.Telefono ?? "");
    public string VNota => Guion(TarjetaCliente?.Nota ?? "");

    /// <summary>
    /// A client card wins over a lead card; with neither, the phone is empty and every contact link
    /// is hidden.
    /// </summary>
    string TelefonoTarjeta => TarjetaCliente?.Telefono ?? TarjetaLead?.Telefono ?? "";

    // Acciones de contacto (pestaña NA.1): enlaces para abrir marcador/WhatsApp/SMS/
    // correo en el sistema. WhatsApp usa solo los dígitos del teléfono (regla del
    // proyecto: +56XXXXXXXXX o 9 dígitos).
    string Digitos => new string(TelefonoTarjeta.Where(char.IsDigit).ToArray());
    public string UrlLlamar =>
        TelefonoTarjeta.Trim().Length > 0 ? "tel:" + TelefonoTarjeta.Trim().Replace(" ", "") : "";
    public string UrlWhatsApp => Digitos.Length > 0 ? "https://wa.me/" + Digitos : "";
    public string UrlSms =>
        TelefonoTarjeta.Trim().Length > 0 ? "sms:" + TelefonoTarjeta.Trim().Replace(" ", "") : "";
    public string UrlEmail =>
        (TarjetaCliente?.Email ?? "").Trim().Length > 0 ? "mailto:" + TarjetaCliente!.Email.Trim() : "";
    public string UrlIr => PinSeleccionado is { } pin
        ? "https://www.google.com/maps/dir/?api=1&destination="
          + pin.Lat.ToString("0.######", CultureInfo.InvariantCulture) + ","
          + pin.Lng.ToString("0.######", CultureInfo.InvariantCulture) : "";
    public string UrlMapa => PinSeleccionado is { } pm
        ? "https://www.google.com/maps/search/?api=1&query="
          + pm.Lat.ToString("0.######", CultureInfo.InvariantCulture) + ","
          + pm.Lng.ToString("0.######", CultureInfo.InvariantCulture) : "";

    /// <summary>Texto que se comparte: nombre + dirección + enlace a Google Maps.</summary>
    public string TextoCompartir => PinSeleccionado is { } pin
        ? string.Join("\n", new[]
        {
            TarjetaTitulo, TarjetaLead?.Direccion ?? TarjetaCliente?.Ciudad ?? "", UrlMapa
        }.Where(x => !string.IsNullOrWhiteSpace(x)))
        : "";
    public string UrlCompartirWhatsApp => TextoCompartir.Length > 0
        ? "https://wa.me/?text=" + System.Uri.EscapeDataString(TextoCompartir) : "";
    public string UrlCompartirEmail => TextoCompartir.Length > 0
        ? "mailto:?subject=" + System.Uri.EscapeDataString("Ubicación: " + TarjetaTitulo)
          + "&body=" + System.Uri.EscapeDataString(TextoCompartir) : "";

    /// <summary>Compartir nativo del SO (hoja de compartir): en Android/iOS.</summary>
    public bool CompartirConHoja => Plataforma.CompartirTexto != null;
    /// <summary>Sin hoja nativa (escritorio): menú WhatsApp/correo/copiar.</summary>
    public bool CompartirConMenu => Plataforma.CompartirTexto == null;

    [RelayCommand]
    void Compartir()
    {
        if (TextoCompartir.Length > 0) Plataforma.CompartirTexto?.Invoke(TextoCompartir);
    }

    // El portapapeles lo inyecta la vista (ApplicationPage.Clipboard). El
    // ViewModel no referencia Avalonia (regla del proyecto) → delegate.
    public System.Func<string, System.Threading.Tasks.Task>? CopiarTexto { get; set; }

    [RelayCommand]
    async Task CopiarUbicacion()
    {
        // Does nothing when there is no pin or the view has not injected the clipboard.
        if (TextoCompartir.Length == 0 || CopiarTexto == null) return;
        try
        {
            await CopiarTexto(TextoCompartir);
            MostrarAviso("Ubicación copiada: pégala en WhatsApp, un correo o donde quieras.", false, true);
        }
        catch { MostrarAviso("No se pudo copiar la ubicación.", error: true); }
    }

    [RelayCommand]
    void AbrirEnlace(string? url)
    {
        if (!string.IsNullOrEmpty(url)) Plataforma.AbrirEnSistema(url);
    }
    public string UrlBuscarWeb => TarjetaLead is { } ld
        ? "https://duckduckgo.com/?q=" + System.Uri.EscapeDataString(ld.Nombre + " " + ld.Direccion) : "";
    public string UrlWeb => TarjetaLead?.Website ?? "";
    public bool HayLlamar => UrlLlamar.Length > 0;
    public bool HayWhatsApp => UrlWhatsApp.Length > 0;
    public bool HaySms => UrlSms.Length > 0;
    public bool HayEmail => UrlEmail.Length > 0;
    public bool LeadYaCliente => TarjetaLead?.YaEsCliente == true;
    /// <summary>
    /// Hides the convert actions for leads already matched to a client and for users who cannot
    /// edit.
    /// </summary>
    public bool LeadNuevo => TarjetaLead != null && !LeadYaCliente && PuedeEditar;
    public bool LeadHayDireccion => (TarjetaLead?.Direccion ?? "").Length > 0;
    public bool LeadHayTelefono => (TarjetaLead?.Telefono ?? "").Length > 0;
    public bool LeadHayWeb => UrlWeb.Length > 0;

    void NotificarTarjeta()
    {
        // The card properties are all computed, so each one must be raised here; a new computed
        // card property has to be added to this list or the view will not refresh it.
        foreach (var p in new[] { nameof(TarjetaCliente), nameof(TarjetaLead), nameof(HayTarjetaCliente),
                                  nameof(HayTarjetaLead), nameof(HayTarjetaDireccion), nameof(VerTarjeta),
                                  nameof(VerEdicion), nameof(TarjetaColor), nameof(TarjetaTitulo),
                                  nameof(TarjetaSubtitulo), nameof(PinDeTotal), nameof(VAlias),
                                  nameof(VCategoria), nameof(VContacto), nameof(VEmail),
                                  nameof(VTelefono), nameof(VNota), nameof(UrlLlamar), nameof(UrlWhatsApp),
                                  nameof(UrlSms), nameof(UrlEmail), nameof(UrlIr), nameof(UrlMapa),
                                  nameof(TextoCompartir), nameof(UrlCompartirWhatsApp), nameof(UrlCompartirEmail),
                                  nameof(UrlBuscarWeb), nameof(UrlWeb), nameof(HayLlamar), nameof(HayWhatsApp),
                                  nameof(HaySms), nameof(HayEmail), nameof(LeadYaCliente), nameof(LeadNuevo),
                                  nameof(LeadHayDireccion), nameof(LeadHayTelefono), nameof(LeadHayWeb) })
            OnPropertyChanged(p);
    }

    // ---- tarjeta ----
    public void SeleccionarPin(PinMapa pin)
    {
        // While a pin is being dragged, clicks on other pins must not open a card.
        if (PinMoviendo != null) return;
        EditandoTarjeta = false;
        PinSeleccionado = pin;
    }

    [RelayCommand]
    public void CerrarTarjeta()
    {
        EditandoTarjeta = false;
        PinSeleccionado = null;
    }

    [RelayCommand]
    void EditarTarjeta()
    {
        if (TarjetaCliente is not { } u || !PuedeEditar) return;
        EdAlias = u.Alias;
        // Falls back to the first category when the client's category is no longer in the combo.
        EdCategoria = CategoriasCombo.FirstOrDefault(c => c.Id == u.CategoriaId) ?? CategoriasCombo.FirstOrDefault();
        EdContacto = u.Contacto;
        EdEmail = u.Email;
        EdTelefono = u.Telefono;
        EdNota = u.Nota;
        EditandoTarjeta = true;
    }

    [RelayCommand]
    void CancelarEdicion() => EditandoTarjeta = false;

    /// <summary>Devuelve el id de la ubicación de la tarjeta, creándola si aún
    /// viene de la query sin ubicación (LocId == null). work-decisions #3.</summary>
    long AsegurarUbicacion(SqliteConnection cn, UbicacionGeo u, int estado = 1)
    {
        if (u.LocId is { } id) return id;
        // FirstOrDefault on the category list may yield a default entry whose Color is null; that,
        // like an empty string, is stored as SQL NULL below.
        var color = _categorias.FirstOrDefault(c => c.Id == u.CategoriaId).Color;
        Db.Execute(cn, @"INSERT INTO clientes_ubicaciones (cliente_id, lat, lng, alias, color, estado)
                         VALUES ($c, $lat, $lng, 'Principal', $col, $e)",
            ("$c", u.ClienteId), ("$lat", u.Lat), ("$lng", u.Lng), ("$col", string.IsNullOrEmpty(color) ? null : color),
            ("$e", estado));
        // LocId is written back onto the card data so later calls in the same session (move,
        // delete, rename) update this row instead of inserting another 'Principal'.
        u.LocId = Db.LastInsertId(cn);
        return u.LocId.Value;
    }

    [RelayCommand]
    void GuardarTarjeta()
    {
        if (TarjetaCliente is not { } u || !PuedeEditar) return;
        // A category with Id 0 or less means "no category" and is stored as NULL.
        long? catId = EdCategoria is { Id: > 0 } c ? c.Id : null;
        using (var cn = Db.Open())
        using (var tx = cn.BeginTransaction())
        {
            Db.Execute(cn, @"UPDATE clientes SET telefono = $tel, categoria_id = $cat, contacto = $con,
                                    email = $mail, notas = $nota WHERE id = $id",
                ("$tel", EdTelefono.Trim()), ("$cat", catId), ("$con", EdContacto.Trim()),
                ("$mail", EdEmail.Trim()), ("$nota", EdNota.Trim()), ("$id", u.ClienteId));
            // La ubicación sigue a la categoría: así el pin recorre las capas y
            // el mapa respeta los filtros. Si no hay categoría, conserva la
            // suya (los filtros ocultan sus ocultas).
            string color = catId != null
                ? Db.Scalar<string>(cn, "SELECT color FROM categories WHERE id = $x", ("$x", catId)) ?? ""
                : "";
            // An empty color means no category or a category without a color; in that case every
            // location of the client keeps its current color instead of being blanked.
            if (color.Length > 0)
                Db.Execute(cn, "UPDATE clientes_ubicaciones SET color = $col WHERE cliente_id = $cid",
                    ("$col", color), ("$cid", u.ClienteId));
            // This runs after the color UPDATE on purpose: a location created here takes its color
            // from the category in _categorias, not from the new one, so the UPDATE above must not
            // be relied on to reach a row that does not exist yet.
            long locId = AsegurarUbicacion(cn, u);
            Db.Execute(cn, "UPDATE clientes_ubicaciones SET alias = $a WHERE id = $id",
                ("$a", EdAlias.Trim()), ("$id", locId));
            tx.Commit();
        }
        EditandoTarjeta = false;
        // Reloaded without reframing so the map stays where the user was.
        Cargar(encuadrar: false);
    }

    [RelayCommand]
    void EliminarUbicacion()
    {
        if (TarjetaCliente is not { } u || !PuedeEditar) return;
        Dialogo.Confirmar("", "¿Eliminar esta ubicación?", () =>
        {
            // El AsegurarUbicacion puede crear una ubicación si aún viene de la
            // query sin fila; igual se desactiva (work-decisions #3).
            using (var cn = Db.Open())
            {
                // Only a card that never had a location row gets one here, inserted directly with
                // estado 0, so the pin disappears without a second UPDATE; an existing row is
                // deactivated in place instead of being deleted.
                if (u.LocId == null) AsegurarUbicacion(cn, u, estado: 0);
                else Db.Execute(cn, "UPDATE clientes_ubicaciones SET estado = 0, updated_at = datetime('now','localtime') WHERE id = $id", ("$id", u.LocId));
            }
            CerrarTarjeta();
            Cargar(encuadrar: false);
        }, "Eliminar", "Cancelar");
    }

    // ---- mover pin (mapa arrastrable) ----
    // Clic sobre un pin seleccionado activa modo "mover" (cursor de arrastre),
    // el usuario arrastra o hace clic en el destino, y suelta. Sin diálogos.
    [RelayCommand]
    void MoverPin()
    {
        if (PinSeleccionado is not { Tipo: TipoPin.Cliente } pin || !PuedeEditar) return;
        // Saved so that both a failed save and CancelarMover can put the pin back where it was.
        _posAntesDeMover = (pin.Lat, pin.Lng);   // respaldo: si falla, vuelve acá
        EditandoTarjeta = false;
        // The card is closed while moving so its links and share text do not point at the old
        // coordinates.
        PinSeleccionado = null;
        PinMoviendo = pin;                       // MapaControl toma el desplazamiento
    }

    /// <summary>El usuario soltó el pin en su destino: persiste el cambio.</summary>
    public void PinSoltado(PinMapa pin, GeoPunto destino)
    {
        // A drop is ignored unless it belongs to the pin that entered move mode, so a stale or
        // different pin can never write coordinates.
        if (pin != PinMoviendo || pin.Datos is not UbicacionGeo u) return;
        try
        {
            using var cn = Db.Open();
            long locId = AsegurarUbicacion(cn, u);   // work-decisions #3
            Db.Execute(cn, "UPDATE clientes_ubicaciones SET lat = $lat, lng = $lng, updated_at = datetime('now','localtime') WHERE id = $id",
                ("$lat", destino.Lat), ("$lng", destino.Lng), ("$id", locId));
            // The in-memory coordinates are updated only after the UPDATE succeeds; on failure the
            // catch puts the pin back at the position saved by MoverPin.
            u.Lat = destino.Lat;
            u.Lng = destino.Lng;
            // PinMoviendo must be cleared before SeleccionarPin, which returns without doing
            // anything while a move is in progress.
            PinMoviendo = null;
            SeleccionarPin(pin);
        }
        catch (System.Exception ex)
        {
            pin.Lat = _posAntesDeMover.lat;
            pin.Lng = _posAntesDeMover.lng;
            PinMoviendo = null;
            Dialogo.Avisar("No se pudo mover el pin: " + ex.Message);
        }
    }

    /// <summary>Clic en el mapa fuera de un pin/destino válido: vuelve atrás.</summary>
    public void CancelarMover()
    {
        if (PinMoviendo is not { } pin) return;
        pin.Lat = _posAntesDeMover.lat;
        pin.Lng = _posAntesDeMover.lng;
        PinMoviendo = null;
    }

    [RelayCommand]
    void AbrirFicha()   // "crear/ver cliente"
    {
        if (TarjetaCliente is not { } u) return;
        ClientesViewModel.FichaPendiente = u.ClienteId;
        _irA?.Invoke("Lista de clientes");
    }

    /// <summary>Recarga pines y categorías sin cerrar la app (botón Refrescar).</summary>
    [RelayCommand]
    void RefrescarPines()
    {
        // Pins are rebuilt below, so a card left open would point at a pin no longer on the map.
        CerrarTarjeta();   // evita tarjetas colgadas a pines recién recreados
        using var cn = Db.Open();
        CargarCategorias(cn);
        CargarClientesRapidos(cn);
        CargarUbicaciones(cn);
        AplicarFiltros(encuadrar: true);
    }

    /// <summary>Alterna la capa de calor sobre el mapa. Requiere pines con el mapa
    /// abierto (si no, dejaría el calor encendido sin nada pintado).</summary>
    [RelayCommand]
    void AlternarCalor() => MapaCalor = !MapaCalor && _pinesClientes.Count > 0;

    /// <summary>Alterna el mapa entre la vista normal y pantalla completa (esconde
    /// los paneles laterales para usarlo de tablero).</summary>
    [RelayCommand]
    void AlternarPantallaCompleta() => PantallaCompleta = !PantallaCompleta;

    /// <summary>Controles de zoom (+ / −) sobre el mapa; acotados al rango del mapa.</summary>
    [RelayCommand]
    void AcercarMapa() => Zoom = System.Math.Min(Zoom + 1, 20);

    [RelayCommand]
    void AlejarMapa() => Zoom = System.Math.Max(Zoom - 1, 2);

    // ---- búsqueda de dirección ----
    [RelayCommand]
    async Task BuscarDireccion()
    {
        var q = DireccionTexto.Trim();
        // Also blocks a second search while one is running, since the button can be pressed again
        // during the await.
        if (q.Length == 0 || BuscandoDireccion) return;
        BuscandoDireccion = true;
        try
        {
            var (punto, etiqueta, error) = await GeoServicios.BuscarDireccion(q);
            if (punto == null)
            {
                // error != null ⇒ no hubo conexión (nunca contamina el caché);
                // error == null ⇒ la dirección no existe.
                MostrarAviso(error is null ? "No encontrado" : "Sin conexión: no se pudo buscar la dirección.", error: true);
                return;
            }
            var p = punto.Value;
            _pinDireccion = new PinMapa
            {
                Tipo = TipoPin.Direccion, Lat = p.Lat, Lng = p.Lng, Color = "#d9534f", Titulo = etiqueta
            };
            PublicarPines();
            const double ventana = 0.2;   // ~15–20 km alrededor: contexto barrial
            // A single point box: the zoom 16 and the 0.2 degree window decide what is shown
            // around it.
            Encuadre = new EncuadreMapa(
                new GeoCaja(p.Lat, p.Lng, p.Lat, p.Lng), 16, ventana);
            PinSeleccionado = _pinDireccion;
        }
        finally { BuscandoDireccion = false; }
    }

    [RelayCommand]
    void QuitarDireccion()
    {
        // The card is closed only if it shows the address pin, so a selected client card stays
        // open.
        if (PinSeleccionado == _pinDireccion) CerrarTarjeta();
        _pinDireccion = null;
        DireccionTexto = "";
        PublicarPines();
    }

    // ---- POIs (leads) ----
    public bool HayLeads => _pinesLeads.Count > 0;

    public bool EsYaCliente(string? nombre)
    {
        string n = GeoServicios.NormNombre(nombre);
        return n.Length > 0 && _clientesRapidos.Any(c => GeoServicios.NormNombre(c.Nombre) == n);
    }

    [RelayCommand]
    async Task BuscarNegocios()
    {
        // The term is lowercased before trimming and sent to both sources in that form.
        string term = PoiTexto.ToLowerInvariant().Trim();
        if (term.Length == 0 || BuscandoPoi) return;
        string? barrera = Limite.Revisar();
        if (barrera != null) { Dialogo.Avisar(barrera); return; }
        // Overpass sin límite de tamaño: caja expandida (map:85384) y reducida
        // al centro si es enorme (map:408087) para no tumbar el servidor.
        var vistaCaja = Vista.Diagonal > 0
            ? Vista : new GeoCaja(CentroLat - 1, CentroLng - 1, CentroLat + 1, CentroLng + 1);
        var (caja, acotada) = GeoServicios.RestringirSiEnorme(
            GeoServicios.ExpandirSiChica(vistaCaja), new GeoPunto(CentroLat, CentroLng));
        if (acotada)
            MostrarAviso("Zona muy grande: busco alrededor del centro (~220 km)", error: false, positivo: true);
        BuscandoPoi = true;
        // The limit is spent before the request, so a search that fails still counts.
        Limite.Consumir();
        try
        {
            // Fuentes en paralelo: cuando una cae, la otra sigue entregando.
            Task<GeoServicios.ResultadoFuente> tOp = GeoServicios.Overpass(term, caja);
            Task<GeoServicios.ResultadoFuente> tNom = GeoServicios.NominatimArea(term, caja);
            // Both tasks are awaited together, so one source being slow delays the result, but one
            // failing does not stop the other's items from being shown.
            await Task.WhenAll(tOp, tNom);
            string? aviso = MostrarLeads(tOp.Result, tNom.Result);
            if (aviso != null) Dialogo.Avisar(aviso);
        }
        catch (System.Exception ex)
        {
            Dialogo.Avisar("Error al buscar POIs: " + ex.Message);
        }
        finally { BuscandoPoi = false; }
    }

    /// <summary>Fusiona las dos fuentes de leads, les marca los que ya son
    /// cliente y los muestra como pines intencionales. Devuelve null si hay
    /// resultados; si no, el aviso para mostrar.</summary>
    public string? MostrarLeads(GeoServicios.ResultadoFuente op, GeoServicios.ResultadoFuente nom)
    {
        LimpiarLeads();
        var leads = GeoServicios.Deduplicar(op.Items.Concat(nom.Items));
        if (leads.Count == 0)
            // Solo si ambas fuentes fallaron se culpa a la conexión.
            return op.Error == null || nom.Error == null
                ? "Sin resultados en esta zona. Haz zoom out o usa un término más general."
                : "Los servidores OSM están ocupados o sin conexión. Espera unos segundos y reintenta.";
        foreach (var l in leads)
        {
            // Matching against clients is by normalized name only, so two different businesses
            // with the same name both show as already a client.
            l.YaEsCliente = EsYaCliente(l.Nombre);
            _pinesLeads.Add(new PinMapa
            {
                Tipo = TipoPin.Lead, Lat = l.Lat, Lng = l.Lng,
                Color = l.YaEsCliente ? "#8e8e93" : "#ff9500",
                Titulo = l.Nombre, Datos = l
            });
        }
        PublicarPines();
        OnPropertyChanged(nameof(HayLeads));
        // Centrar en los leads dentro de ~15–20 km alrededor
        Encuadre = new EncuadreMapa(GeoCaja.De(_pinesLeads.Select(p => p.Punto))!.Value, 16, 0.15);
        MostrarAviso($"{leads.Count} leads ({op.Items.Count} OSM + {nom.Items.Count} Nominatim)",
                     error: false, positivo: true);
        return null;
    }

    [RelayCommand]
    void LimpiarLeads()
    {
        // cerrar la tarjeta si era de uno de los leads
        if (PinSeleccionado?.Tipo == TipoPin.Lead) CerrarTarjeta();
        _pinesLeads.Clear();
        PublicarPines();
        OnPropertyChanged(nameof(HayLeads));
    }

    [RelayCommand]
    void CrearClienteLead() => AbrirLead(conTarea: false);

    [RelayCommand]
    void CrearClienteLeadYTarea() => AbrirLead(conTarea: true);

    void AbrirLead(bool conTarea)
    {
        if (TarjetaLead is not { } l || !PuedeEditar) return;
        LeadRazon = l.Nombre;
        LeadDireccion = l.Direccion;
        LeadTelefono = l.Telefono;
        LeadEmail = l.Email;
        LeadContacto = "";
        LeadCategoria = CategoriasCombo.FirstOrDefault();
        LeadNotas = l.Website.Length > 0 ? "Web: " + l.Website : "";
        _leadPunto = new GeoPunto(l.Lat, l.Lng);
        _leadConTarea = conTarea;
        LeadError = "";
        LeadAbierto = true;
    }

    [RelayCommand]
    void CerrarLead() => LeadAbierto = false;

    [RelayCommand]
    void GuardarLead()
    {
        string razon = LeadRazon.Trim();
        // A point at exactly 0 latitude or 0 longitude is treated as "no coordinates", so a lead
        // on the equator or the prime meridian cannot be saved.
        if (razon.Length == 0 || _leadPunto.Lat == 0 || _leadPunto.Lng == 0)
        { LeadError = "Razón social, lat y lng son obligatorios"; return; }
        long? catId = LeadCategoria is { Id: > 0 } c ? c.Id : null;
        long clienteId;
        using (var cn = Db.Open())
        using (var tx = cn.BeginTransaction())
        {
            // Client row and its location are inserted in one transaction so a failure never
            // leaves a client without a pin; rut is left empty and seguimiento is set to 1 for
            // leads.
            Db.Execute(cn, @"INSERT INTO clientes (rut, razon_social, direccion, categoria_id, contacto, telefono, email, notas, estado, seguimiento)
                             VALUES ('', $rs, $dir, $cat, $con, $tel, $mail, $not, 'Activo', 1)",
                ("$rs", razon), ("$dir", LeadDireccion.Trim()), ("$cat", catId),
                ("$con", LeadContacto.Trim()), ("$tel", LeadTelefono.Trim()),
                ("$mail", LeadEmail.Trim()), ("$not", LeadNotas.Trim()));
            // Read right after the insert and before the location insert, which would change the
            // last inserted id.
            clienteId = Db.LastInsertId(cn);
            string? color = catId is { } cat
                ? Db.Scalar<string>(cn, "SELECT color FROM categories WHERE id = $c", ("$c", cat)) : null;
            Db.Execute(cn, @"INSERT INTO clientes_ubicaciones (cliente_id, lat, lng, alias, color, estado)
                             VALUES ($cid, $lat, $lng, 'Principal', $col, 1)",
                ("$cid", clienteId), ("$lat", _leadPunto.Lat), ("$lng", _leadPunto.Lng), ("$col", string.IsNullOrEmpty(color) ? null : color));
            tx.Commit();
        }
        LeadAbierto = false;
        // el lead pasa a ser cliente: su pin se reclasifica en el overlay
        foreach (var p in _pinesLeads)
            if (p.Datos is LeadGeo ld && GeoServicios.NormNombre(ld.Nombre) == GeoServicios.NormNombre(razon))
            { ld.YaEsCliente = true; p.Color = "#8e8e93"; }
        CerrarTarjeta();
        // The quick-client list is reloaded too, so EsYaCliente recognizes the new client in later
        // searches.
        using (var cn2 = Db.Open()) { CargarClientesRapidos(cn2); CargarUbicaciones(cn2); }
        AplicarFiltros(encuadrar: false);
        MostrarAviso("Cliente creado: " + razon, error: false, positivo: false);

        // The task form opens last, after the map is reloaded, using the id captured inside the
        // transaction.
        if (_leadConTarea) AbrirTarea(clienteId, razon);
    }

    // ---- tareas CRM ----
    [RelayCommand]
    void NuevaTarea()
    {
        if (TarjetaCliente is { } u) AbrirTarea(u.ClienteId, u.Nombre);
    }

    /// <summary>Abre el formulario de tarea para el cliente: mañana a las 10:00,
    /// prioridad media, asignada a uno mismo.</summary>
    public void AbrirTarea(long clienteId, string nombre)
    {
        _tareaClienteId = clienteId;
        TareaClienteNombre = string.IsNullOrWhiteSpace(nombre) ? "Cliente" : nombre;
        TareaTitulo = "";
        TareaDescripcion = "";
        // Index 1 of the priority list is the middle one; TareaTipos is read as non-empty, and its
        // first entry is the default.
        TareaPrioridad = Prioridades[1];
        TareaFecha = System.DateTime.Today.AddDays(1);
        TareaHora = "10:00";
        using (var cn = Db.Open())
            TareaTipos = CrmTareas.NombresTipos(cn);
        TareaTipo = TareaTipos[0];
        // The current user always comes first, so the default assignee is at index 0.
        Asignables = new List<string> { Yo };
        Asignables.AddRange(Vendedores.Select(v => v.Nombre));
        OnPropertyChanged(nameof(Asignables));
        TareaAsignado = Yo;
        TareaError = "";
        TareaAbierta = true;
    }

    [RelayCommand]
    void CerrarTarea() => TareaAbierta = false;

    /// <summary>Lee una hora "h:mm" o "hh:mm" dentro del día.</summary>
    public static bool LeerHora(string? texto, out System.TimeSpan hora) =>
        System.TimeSpan.TryParseExact((texto ?? "").Trim(), new[] { "h\\:mm", "hh\\:mm" },
            CultureInfo.InvariantCulture, out hora) && hora < System.TimeSpan.FromDays(1);
}
