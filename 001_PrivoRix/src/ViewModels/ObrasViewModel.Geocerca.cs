/*
 * Backs the obra detail screen with several dialogs: changing the payment-state status, placing a
 * geofence on a map, editing terrain data (zones, towers, contact and protocols), picking a
 * client, and listing or returning materials. Each dialog follows the same pattern: an Abrir
 * method fills bound properties and sets an …Abierto flag, and a Confirmar or save method
 * validates, calls ObrasService or TerrenoService, and reloads the detail. Services and save
 * helpers report failure as a message string and success as null. GAbrir and GGuardar call
 * GAbrirTerreno and GGuardarTerreno, so the geofence and terrain data load and save together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Data;
using PrivoRix.Models;
using PrivoRix.Services;

namespace PrivoRix.ViewModels;

public partial class ObrasViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    #region Estados de pago de la obra

    /// <summary>
    /// Lists only target states that differ from the current one. For a state currently named
    /// "Emitido", the options are Pagado and Anulado, and Pagado is preselected. The dialog also
    /// resets the reason, error and date.
    /// </summary>
    [RelayCommand]
    private void AbrirCambioEstado()
    {
        if (EpFicha == null) return;
        if (!PuedeCobrar) { AvisoEp("Cambiar el estado pide el permiso «Estados de pago».", true); return; }
        // Solo las salidas que tienen sentido desde el estado que tiene.
        EpCambioOpciones.Clear();
        foreach (var c in new[] { "Emitido", "Pagado", "Anulado" })
            if (!string.Equals(c, ObrasService.NombreEstadoEp(EpFicha.E.Estado), StringComparison.Ordinal))
                EpCambioOpciones.Add(c);
        EpFormasPago = ObrasService.FormasPago();
        // The new list is announced explicitly here so the bound payment-form selector reads it
        // again.
        OnPropertyChanged(nameof(EpFormasPago));
        EpCambioEstado = EpCambioOpciones.FirstOrDefault() ?? "";
        EpCambioMotivo = "";
        EpCambioError  = "";
        EpCambioFecha  = DateTime.Today;
        // The payment form falls back in order: the one already stored on the record, then the
        // first form containing "Transfer" in any case, then the first form, then empty text.
        EpCambioForma  = EpFicha.E.FormaPago.Length > 0 ? EpFicha.E.FormaPago
            : EpFormasPago.FirstOrDefault(f => f.Contains("Transfer", StringComparison.OrdinalIgnoreCase))
              ?? (EpFormasPago.FirstOrDefault() ?? "");
        EpCambioAbierto = true;
    }

    [RelayCommand]
    private void CerrarCambioEstado() { EpCambioAbierto = false; }

    [RelayCommand]
    private void ConfirmarCambioEstado()
    {
        if (EpFicha == null) return;
        // Maps the displayed label to the stored code. Any other label, including an empty one,
        // becomes EMITIDO.
        var code = EpCambioEstado switch { "Pagado" => "PAGADO", "Anulado" => "ANULADO", _ => "EMITIDO" };
        var err  = ObrasService.CambiarEstadoEp(EpFicha.E.Id, code, EpCambioMotivo, EpCambioFecha, EpCambioForma);
        // On failure the dialog stays open and shows the service's message.
        if (err != null) { EpCambioError = err; return; }
        EpCambioAbierto = false;
        // The detail and then its payment-state data are reloaded before the notice, so the screen
        // already shows the new state.
        RecargarFicha();
        CargarEpFicha();
        AvisoEp($"Estado cambiado a «{EpCambioEstado}». Quedó registrado en la auditoría.", false);
    }

    #endregion

    #region Geocerca

    public double AnchoDatos => ConGeocerca ? 920 : 500;

    /// <summary>
    /// A NaN in either coordinate means there is no geofence. GQuitar and GAbrir use this to
    /// represent "none".
    /// </summary>
    public bool GHayGeocerca => !double.IsNaN(GLat) && !double.IsNaN(GLng);

    public string GAyudaMapa => GHayGeocerca
        ? "Arrastra el centro para moverla y el punto del borde para cambiar el radio."
        : "Haz clic en el mapa donde está la obra para poner la geocerca.";

    public string GResumen => GHayGeocerca
        ? "Geocerca puesta · radio de " + InvComun.N0(GRadioM) + " m"
        : "Sin geocerca: en esta obra no se podrá marcar la llegada desde el teléfono.";

    /// <summary>
    /// Call this after GLat or GLng changes, so bindings read the three computed texts that depend
    /// on them again.
    /// </summary>
    private void GAvisar()
    {
        OnPropertyChanged(nameof(GHayGeocerca));
        OnPropertyChanged(nameof(GAyudaMapa));
        OnPropertyChanged(nameof(GResumen));
    }

    private void GEncuadrar(double lat, double lng, double radio, int zoom = 17)
    {
        // Builds a square box about twice the radius wide. At latitude -41 with a 150 m radius,
        // dLat ≈ 0.00135° and dLng ≈ 0.00135/0.755 ≈ 0.00179°. Radii under 60 m are framed as 60,
        // and the cosine is floored at 0.05 so the division cannot blow up near the poles.
        var dLat = Math.Max(radio, 60) / 111320.0;                       // metros → grados de latitud
        var dLng = dLat / Math.Max(Math.Cos(lat * Math.PI / 180), 0.05);
        GEncuadre = new EncuadreMapa(new GeoCaja(lat - dLat, lng - dLng, lat + dLat, lng + dLng), zoom, 0.45);
    }

    /// <summary>
    /// Does nothing when the geofence feature is off. It also loads the terrain fields, clears the
    /// address search and returns the map to the non-satellite view.
    /// </summary>
    private void GAbrir(long? obraId)
    {
        if (!ConGeocerca) return;
        GAbrirTerreno(obraId);
        GBuscar = "";
        GBuscarEstado = "";
        GSatelite = false;
        // A new obra (null id) starts with no coordinates and a 150 m radius.
        var (lat, lng, radio) = obraId is { } id ? TerrenoService.GeocercaDe(id) : (null, null, 150d);
        GRadioM = radio;
        GRadio  = InvComun.N0(radio);
        GLat    = lat ?? double.NaN;
        GLng    = lng ?? double.NaN;
        // With a stored geofence the map frames it and stops here. Otherwise the map framing falls
        // through to the last located obra.
        if (lat is { } la && lng is { } lo) { GEncuadrar(la, lo, radio); return; }
        // Sin geocerca: el mapa parte donde está la última obra ubicada, o en la zona por defecto.
        using var conn = Db.Open();
        var ultima = TerrenoService.Obras(conn, false).LastOrDefault(x => x.TieneGeocerca);
        // The last obra that has a geofence gives a box of ±0.05 in latitude and ±0.07 in
        // longitude at zoom 13. With none, a fixed default box at zoom 10 is used.
        GEncuadre = ultima == null
            ? new EncuadreMapa(new GeoCaja(-41.6, -73.4, -40.4, -72.6), 10, 0.1)
            : new EncuadreMapa(new GeoCaja(ultima.Latitud.Value - 0.05, ultima.Longitud.Value - 0.07,
                                           ultima.Latitud.Value + 0.05, ultima.Longitud.Value + 0.07), 13, 0.1);
    }

    /// <summary>
    /// Returns null when the feature is off or everything saved. The terrain data is saved first,
    /// and the ?? means the geofence is written only if that save returned no error.
    /// </summary>
    private string? GGuardar(long obraId)
    {
        if (!ConGeocerca) return null;
        if (!InvComun.LeerNumero(GRadio, out var radio))
            return "El radio de la geocerca es un número (en metros).";
        return GGuardarTerreno(obraId)
            ?? TerrenoService.FijarGeocerca(obraId, GHayGeocerca ? GLat : null, GHayGeocerca ? GLng : null, radio);
    }

    #endregion

    #region Terreno: zonas, contacto y protocolotos

    public bool GSinProtocolos => GProtocolos.Count == 0;

    /// <summary>
    /// Loads the protocol checklist and the terrain fields. For a null id every list is empty, so
    /// active protocols appear unmarked and the documents panel is shown for id 0.
    /// </summary>
    private void GAbrirTerreno(long? obraId)
    {
        GProtocolos.Clear();
        using var conn = Db.Open();
        var obra = obraId is { } id ? TerrenoService.Obras(conn, soloVigentes: false).FirstOrDefault(x => x.Id == id) : null;
        var suyos = obra == null ? new List<long>() : TerrenoService.ProtocolosDeObra(conn, obra.Id);
        var reps  = obra == null ? new Dictionary<long, int>() : TerrenoService.RepeticionesDeObra(conn, obra.Id);
        // Activos o marcados para esta obra (una obra antigua puede lucir uno que después apagaron).
        foreach (var p in TerrenoService.Protocolos(conn).Where(p => p.Activo || suyos.Contains(p.Id)))
            GProtocolos.Add(new ProtocoloMarca(p.Id, p.Nombre)
            {
                Marcado = suyos.Contains(p.Id),
                Repite  = p.RepiteNombre,
                Referencia = p.Referencia,
                Veces   = reps.TryGetValue(p.Id, out var n) && n > 0 ? n.ToString() : "",
            });
        DocumentosObra.PuedeEditar = PuedeEditar;
        DocumentosObra.Mostrar("obra", obra?.Id ?? 0L);
        OnPropertyChanged(nameof(GSinProtocolos));
        GTorres        = obra?.Torres ?? "";
        GPisos         = obra is { Pisos: > 0 } ? obra.Pisos.ToString() : "";
        GContacto      = obra?.Contacto ?? "";
        GContactoFono  = obra?.ContactoFono ?? "";
        // The contact email is read with its own query on the same connection, and NULL becomes
        // empty text.
        GContactoEmail = obra == null ? "" : Db.Scalar<string>(conn,
            "SELECT IFNULL(contacto_email,'') FROM obras WHERE id = $i", ("$i", obra.Id)) ?? "";
    }

    // De qué obra se trata, para el asunto cuando se manda un correo o un WhatsApp desde esta pantalla.
    private string AsuntoContacto => $"{DCodigo} · {DNombre}".Trim(' ', '·');

    [RelayCommand]
    private void LlamarContacto()
    {
        // Keeps only digits and '+'. For example "(02) 123-4567" becomes "021234567", and anything
        // under six characters is rejected before dialing.
        var digitos = new string(GContactoFono.Where(ch => char.IsDigit(ch) || ch == '+').ToArray());
        if (digitos.Length < 6) { DatosError = "Escribe el teléfono del contacto para llamarlo."; return; }
        DatosError = "";
        try { Plataforma.AbrirEnSistema("tel:" + digitos); }
        catch (Exception ex) { DatosError = "No se pudo iniciar la llamada: " + ex.Message; }
    }

    [RelayCommand]
    private void WhatsAppContacto()
    {
        // A null from NumeroWsp means the number is rejected for WhatsApp, and nothing is opened.
        if (EnvioDocumento.NumeroWsp(GContactoFono) == null)
        {
            DatosError = "El teléfono del contacto no parece un celular: revísalo para escribirle por WhatsApp.";
            return;
        }
        DatosError = "";
        try
        {
            // Greets by the first word of the contact name with a leading space, or with plain
            // "Hola" when the name is blank.
            var primero = GContacto.Trim().Length > 0 ? " " + GContacto.Trim().Split(' ')[0] : "";
            EnvioDocumento.WhatsApp(GContactoFono, $"Hola{primero}, te escribo por la obra {AsuntoContacto}.");
        }
        catch (Exception ex) { DatosError = "No se pudo abrir WhatsApp: " + ex.Message; }
    }

    /// <summary>
    /// Returns the trimmed address only if it has an '@' and no space. Otherwise it sets DatosError
    /// and returns null, which CorreoContacto checks before sending.
    /// </summary>
    public string CorreoDelContacto()
    {
        var dir = GContactoEmail.Trim();
        if (!dir.Contains('@') || dir.Contains(' '))
        {
            DatosError = "Escribe el correo del contacto para escribirle.";
            return null!;
        }
        DatosError = "";
        return dir;
    }

    public void CorreoContacto(EnvioDocumento.ServicioCorreo servicio)
    {
        var dir = CorreoDelContacto();
        if (dir == null) return;
        // Opens a draft with the obra as subject and an empty body through the chosen mail
        // service.
        try { EnvioDocumento.Correo(servicio, dir, "Obra " + AsuntoContacto, ""); }
        catch (Exception ex) { DatosError = "No se pudo abrir el correo: " + ex.Message; }
    }

    /// <summary>
    /// A blank zones field saves as 0, and a value outside 0–200 stops the save. Towers are split
    /// on commas, trimmed, and cleared of empties and duplicates, so " A, B,,A " is stored as
    /// "A,B".
    /// </summary>
    private string? GGuardarTerreno(long obraId)
    {
        var pisos = 0;
        if (GPisos.Trim().Length > 0 && (!int.TryParse(GPisos.Trim(), out pisos) || pisos < 0 || pisos > 200))
            return "Las zonas van de 0 a 200.";
        var torres = string.Join(",", GTorres.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct());
        using var conn = Db.Open();
        // Returning before Commit disposes the transaction without committing it. An invalid
        // protocol count therefore discards the obras UPDATE already run.
        using var tx = conn.BeginTransaction();
        var correo = GContactoEmail.Trim();
        if (correo.Length > 0 && (!correo.Contains('@') || correo.Contains(' ')))
            return "El correo del contacto no parece un correo.";
        Db.Execute(conn, "UPDATE obras SET torres = $t, pisos = $p, contacto = $c, contacto_fono = $f, contacto_email = $e WHERE id = $i",
            ("$t", torres), ("$p", pisos), ("$c", GContacto.Trim()), ("$f", GContactoFono.Trim()), ("$e", correo), ("$i", obraId));
        // Every marked protocol with a count is validated before the protocol links are touched.
        foreach (var p in GProtocolos.Where(p => p.Marcado && p.PideVeces && p.Veces.Trim().Length > 0))
            if (!int.TryParse(p.Veces.Trim(), out var n) || n < 0 || n > 200) return $"«{p.Nombre}»: la cantidad de {p.RepitePlural} va de 0 a 200.";
        // Stores the marked set first, then writes counts on the same connection for protocols
        // that ask for them, with a blank count saved as 0.
        TerrenoService.FijarProtocolos(conn, obraId, GProtocolos.Where(p => p.Marcado).Select(p => p.Id));
        foreach (var p in GProtocolos.Where(p => p.Marcado && p.PideVeces))
            Db.Execute(conn, "UPDATE terr_obra_protocolos SET repeticiones = $n WHERE obra_id = $o AND protocolo_id = $p",
                ("$n", int.TryParse(p.Veces.Trim(), out var q) ? q : 0), ("$o", obraId), ("$p", p.Id));
        tx.Commit();
        return null;
    }

    #endregion

    #region Cliente

    public string DClienteTexto =>
        DCliente is { Id: > 0 } c ? c.Nombre : "(Sin cliente)";
    /// <summary>
    /// Only an Id above zero is a real client. The empty entry does not count.
    /// </summary>
    public bool DHayCliente => DCliente is { Id: > 0 };

    [RelayCommand]
    private void AbrirCliente()
    {
        CBuscar = "";
        CBuscarAhora();
        ClienteAbierto = true;
    }

    [RelayCommand]
    private void CerrarCliente() { ClienteAbierto = false; }

    [RelayCommand]
    private void QuitarCliente()
    {
        // Clients[0] must remain the empty entry for this to clear the selection.
        DCliente = Clientes[0];          // el ítem vacío
        ClienteAbierto = false;
    }

    [RelayCommand]
    private void ElegirCliente(ClienteItem? c)
    {
        if (c == null) return;
        // Shows "RazonSocial · Rut" when a RUT exists, and fills the obra address from the client
        // only when the obra has none.
        DCliente = new ComboItem(c.Id, c.Rut.Trim().Length > 0 ? $"{c.RazonSocial} · {c.Rut}" : c.RazonSocial);
        if (DDireccion.Trim().Length == 0 && c.Direccion.Trim().Length > 0) DDireccion = c.Direccion.Trim();
        ClienteAbierto = false;
    }

    /// <summary>
    /// Loads every active, non-deleted client sorted by name and filters in memory. A name matches
    /// when every search word appears in the accent-stripped razón social, and a RUT matches on
    /// digits and K only.
    /// </summary>
    private void CBuscarAhora()
    {
        CResultados.Clear();
        var texto = (CBuscar ?? "").Trim();
        var palabras = BusquedaTexto.Palabras(texto);
        // Sin puntos ni guiones del RUT, y el dígito verificador en mayúscula, para escribirlo como uno lo lee.
        var sinPuntos = new string(texto.Where(ch => char.IsDigit(ch) || ch is 'K' or 'k').ToArray()).ToUpperInvariant();
        using var conn = Db.Open();
        var filas = Db.Query(conn, @"SELECT id, IFNULL(rut,'') AS rut, IFNULL(razon_social,'') AS razon_social, IFNULL(direccion,'') AS direccion
                                     FROM clientes WHERE IFNULL(borrado,0) = 0 AND IFNULL(estado,'Activo') = 'Activo' ORDER BY razon_social COLLATE NOCASE");
        int total = 0;
        foreach (var f in filas)
        {
            var rs = Convert.ToString(f["razon_social"]) ?? "";
            var rut = Convert.ToString(f["rut"]) ?? "";
            if (texto.Length > 0)
            {
                var plano = BusquedaTexto.SinTildes(rs);
                bool porNombre = palabras.Count > 0 && palabras.All(p => plano.Contains(p));
                bool porRut = sinPuntos.Length >= 2 && new string(rut.Where(ch => char.IsDigit(ch) || ch is 'K' or 'k').ToArray()).ToUpperInvariant().Contains(sinPuntos);
                if (!porNombre && !porRut) continue;
            }
            // Every match is counted, but only the first 40 are listed, so the notice can report
            // how many were left out.
            total++;
            if (CResultados.Count < 40)
                CResultados.Add(new ClienteItem { Id = Convert.ToInt64(f["id"]), Rut = rut, RazonSocial = rs, Direccion = Convert.ToString(f["direccion"]) ?? "" });
        }
        // With no matches the message tells an empty search apart from a search that found
        // nothing. When the list is cut at 40, the message asks the user to narrow the search.
        CAviso = total == 0
            ? (texto.Length == 0 ? "Todavía no hay clientes: se crean en el menú Clientes." : "Ningún cliente con ese RUT o ese nombre.")
            : total > CResultados.Count ? $"Se muestran {CResultados.Count} de {InvComun.N0(total)}: sigue escribiendo para acotar."
            : "";
    }

    #endregion

    [RelayCommand]
    private void GQuitar()                 // la obra vuelve a no tener geocerca
    {
        // The radius is kept, so placing the geofence again reuses it.
        GLat = double.NaN;
        GLng = double.NaN;
    }

    [RelayCommand]
    private void GCentrar()                // vuelve a encuadrar la geocerca, sin moverla
    {
        if (GHayGeocerca)
            GEncuadrar(GLat, GLng, GRadioM);
    }

    // Busca la dirección escrita —o la del cliente, si no se tipeó otra— y pone la geocerca
    [RelayCommand]
    private async Task GBuscarEnMapa()
    {
        // The typed search wins, otherwise the obra address is used. Fewer than three characters
        // is refused without calling the service.
        var consulta = GBuscar.Trim().Length > 0 ? GBuscar.Trim() : DDireccion.Trim();
        if (consulta.Length < 3) { GBuscarEstado = "Escribe una dirección o un lugar."; return; }
        GBuscando = true;
        GBuscarEstado = "Buscando…";
        try
        {
            var (punto, texto, error) = await GeoServicios.BuscarDireccion(consulta);
            // No point means not found, and the service's own error message is preferred when it
            // gives one.
            if (punto is not GeoPunto p) { GBuscarEstado = error ?? "No se encontró esa dirección."; return; }
            if (!GHayGeocerca)                 // si ya estaba ubicada, la búsqueda solo lleva a ella
            {
                GLat = p.Lat;
                GLng = p.Lng;
            }
            // Frames the found point even when an existing geofence was not moved.
            GEncuadrar(p.Lat, p.Lng, GRadioM);
            GBuscarEstado = texto;
        }
        catch (Exception ex) { GBuscarEstado = "No se pudo buscar: " + ex.Message; }
        finally { GBuscando = false; }
    }

    #region Materiales de la obra

    public bool SinMateriales => MaterialesObra.Count == 0;

    public bool PuedeMaterialDirecto => Session.HasPerm("obr_material");

    private void CargarMateriales()
    {
        if (Obra == null) return;
        MaterialesObra.Clear();
        foreach (var m in ObrasService.MaterialesObra(Obra.Id))
            MaterialesObra.Add(new MaterialObraRow { M = m });
        // Reports the material count with the plural, the summed cost, and how many rows have
        // returns when there are any.
        MatResumen = MaterialesObra.Count == 0 ? ""
            : $"{MaterialesObra.Count} material{(MaterialesObra.Count == 1 ? "" : "es")} · costo en la obra ${InvComun.N0(MaterialesObra.Sum(m => m.M.Costo))}"
              + (MaterialesObra.Any(m => m.M.Devuelto > 0) ? $" · {MaterialesObra.Count(m => m.M.Devuelto > 0)} con devoluciones" : "");
        OnPropertyChanged(nameof(SinMateriales));
    }

    [RelayCommand]
    private void IrADespensa()
    {
        // Without a navigation callback the user only gets a notice saying where to go.
        if (_irA == null) { AvisoFicha("El material se entrega en Despensa → Entregar material.", false); return; }
        FichaAbierta = false;                      // cierra la ficha
        _irA("Entregar material");                 // a Despensa → Entregar material
    }

    [RelayCommand]
    private void AlternarMaterialDirecto()
    {
        // Only toggles the panel. The permission is checked each time it is opened or closed.
        if (!PuedeMaterialDirecto) { AvisoFicha("Cargar material directo a la obra pide el permiso «Cargar material directo a la obra (sin pasar por Despensa)».", true); return; }
        MatDirectoAbierto = !MatDirectoAbierto;
    }

    public void VerMovimientosMaterial(MaterialObraRow m)
    {
        if (Obra == null) return;
        MatMovimientos.Clear();
        // Loads the movement history of one product in this obra, and builds the header from that
        // row's formatted delivered, returned and on-site amounts.
        foreach (var mv in ObrasService.MovimientosMaterial(Obra.Id, m.M.ProductoId))
            MatMovimientos.Add(new MovimientoMaterialRow { M = mv });
        MatHistTitulo = m.Nombre + (m.Codigo.Length > 0 ? " · " + m.Codigo : "");
        MatHistResumen = $"Llegó {m.EntregadoTxt} {m.Unidad} · volvió {(m.M.Devuelto > 0 ? m.DevueltoTxt : "0")} · en la obra {m.EnObraTxt} {m.Unidad} · costo {m.CostoTxt}";
        MatHistAbierto = true;
    }

    [RelayCommand]
    private void CerrarMatHist() { MatHistAbierto = false; }
    #endregion

    #region Devolver material de la obra

    public IReadOnlyList<string> DestinosDevolucion => ObrasService.DestinosDevolucion;

    /// <summary>
    /// Requires edit permission. Defaults are the first return destination and the current date and
    /// time as "HH:mm", and the row is kept in _devMaterial for ConfirmarDevolucion.
    /// </summary>
    public void AbrirDevolucion(MaterialObraRow m)
    {
        if (Obra == null) return;
        if (!PuedeEditar) { AvisoFicha("Devolver material pide el permiso «Presupuesto, avance y gastos».", true); return; }
        _devMaterial = m;
        DevTitulo = "Devolver " + m.Nombre;
        DevAyuda = $"En la obra hay {m.EnObraTxt} {m.Unidad}. Vuelve al stock y su costo sale de la obra.";
        DevCantidadTxt = "";
        DevDestino = ObrasService.DestinosDevolucion[0];
        DevQuien = "";
        DevFecha = DateTime.Today;
        DevHora = DateTime.Now.ToString("HH:mm");
        DevMotivo = "";
        DevError = "";
        DevAbierto = true;
    }

    [RelayCommand]
    private void CerrarDevolucion() { DevAbierto = false; }

    [RelayCommand]
    private void ConfirmarDevolucion()
    {
        if (Obra == null || _devMaterial == null) return;
        if (!InvComun.LeerNumero(DevCantidadTxt, out var cantidad))
        { DevError = "Escribe cuánto se devuelve."; return; }
        // "14:30" is accepted. Any parsed value that is negative or reaches one day is refused.
        if (!TimeSpan.TryParse(DevHora.Trim(), out var hh) || hh < TimeSpan.Zero || hh >= TimeSpan.FromDays(1))
        { DevError = "Escribe la hora como 14:30."; return; }
        // A missing date means today, so "14:30" becomes today at 14:30.
        var cuando = (DevFecha ?? DateTime.Today).Date + hh;
        var err = ObrasService.DevolverMaterial(Obra.Id, _devMaterial.M.ProductoId, cantidad, DevDestino, DevQuien, cuando, DevMotivo);
        // A service error keeps the dialog open with its message.
        if (err != null) { DevError = err; return; }
        DevAbierto = false;
        RecargarFicha();
        // A destination containing "maestranza" in any case is reported as the maestranza
        // workshop, and any other as Despensa.
        AvisoFicha($"{_devMaterial.Nombre}: {cantidad.ToString("#,##0.##", InvComun.Cl)} {_devMaterial.Unidad} devuelto a {(DevDestino.Contains("maestranza", StringComparison.OrdinalIgnoreCase) ? "el taller de maestranza" : "la Despensa")}.", false);
    }

    public void ElegirMotivoDevolucion(string motivo) { DevMotivo = motivo; }
    #endregion
}
