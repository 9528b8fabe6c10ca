using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrivoRix.Services;
using System.Linq;
using System.Threading.Tasks;

namespace PrivoRix.ViewModels;

public partial class ConfigTiendaViewModel : ViewModelBase, IEnVivo, IRefrescable
{
    // ---- Opciones de envío y pago ------------------------------------
    [RelayCommand]
    private void NuevaOpcionEnvio()
    {
        EnvioId = 0; EnvioClave = ""; EnvioTipo = "flat"; EnvioEtiqueta = "";
        EnvioDescripcion = ""; EnvioCosto = 0; EnvioCompraMinima = 0;
        EnvioGratisDesde = 0; EnvioActiva = true; EnvioPideDireccion = true;
        // A new option starts with the first dispatch product and no branches selected.
        EnvioProducto = ProductosDespacho.FirstOrDefault();
        foreach (var s in SucursalesEnvio) s.Elegida = false;
        EstadoEnvio = ""; EstadoEnvioEsError = false;
        ModalEnvioAbierto = true;
    }

    [RelayCommand]
    private void EditarOpcionEnvio(OpcionEnvio? o)
    {
        if (o is null) return;
        EnvioId = o.Id; EnvioClave = o.OptionKey;
        // El pago contra entrega llega como "pay_on_delivery"; en pantalla se usa "cod".
        EnvioTipo = o.Tipo == "pay_on_delivery" ? "cod" : o.Tipo;
        EnvioEtiqueta = o.Etiqueta; EnvioDescripcion = o.Descripcion;
        EnvioCosto = o.Costo; EnvioCompraMinima = o.CompraMinima;
        EnvioGratisDesde = o.EnvioGratisDesde;
        EnvioActiva = o.Activa; EnvioPideDireccion = o.PideDireccion;
        // A null product id is looked up as 0. If no product matches, the first dispatch product
        // is used, as for a new option.
        EnvioProducto = ProductosDespacho.FirstOrDefault(p => p.Id == (o.ProductoDespachoId ?? 0))
            ?? ProductosDespacho.FirstOrDefault();
        foreach (var s in SucursalesEnvio) s.Elegida = o.Sucursales.Contains(s.Id);
        EstadoEnvio = ""; EstadoEnvioEsError = false;
        ModalEnvioAbierto = true;
    }

    [RelayCommand]
    private void CerrarModalEnvio() => ModalEnvioAbierto = false;

    [RelayCommand]
    private void GuardarOpcionEnvio()
    {
        // A single check: saving is refused only when both the label and the key are blank after
        // trimming.
        if (EnvioEtiqueta.Trim().Length == 0 && EnvioClave.Trim().Length == 0)
        { EstadoEnvio = "La opción necesita un nombre."; EstadoEnvioEsError = true; return; }
        var o = new OpcionEnvio
        {
            Id = EnvioId, OptionKey = EnvioClave, Tipo = EnvioTipo,
            Etiqueta = EnvioEtiqueta, Descripcion = EnvioDescripcion,
            Costo = EnvioCosto, CompraMinima = EnvioCompraMinima,
            EnvioGratisDesde = EnvioGratisDesde,
            ProductoDespachoId = EnvioProducto is { Id: > 0 } p ? p.Id : null,
            Activa = EnvioActiva, PideDireccion = EnvioPideDireccion,
            Sucursales = SucursalesEnvio.Where(s => s.Elegida).Select(s => s.Id).ToList()
        };
        var err = TiendaService.GuardarOpcionEnvio(o);
        if (err != null) { EstadoEnvio = err; EstadoEnvioEsError = true; return; }
        ModalEnvioAbierto = false;
        // The list is reloaded only after a successful save. On error the modal stays open and
        // shows the message.
        CargarEnvios();
        Aviso("Opción de envío guardada correctamente.");
    }

    [RelayCommand]
    private void EliminarOpcionEnvio(OpcionEnvio? o)
    {
        if (o is null) return;
        var err = TiendaService.EliminarOpcionEnvio(o.Id);
        // The list is reloaded even when deletion fails, and the notice then shows the error.
        CargarEnvios();
        Aviso(err ?? $"Opción «{o.Etiqueta}» eliminada.", err != null);
    }

    // ===================== DISEÑO =====================

    // El modal de tema se titula según se crea o se edita uno.
    public string TituloModalTema => TemaEsNuevo ? "Nuevo tema de color" : "Editar tema de color";

    // Los botones y el texto siguen a la paleta elegida en la galería.
    public bool ElegidaEsPropia => PaletaElegida?.EsPropia == true;
    public string TextoDuplicar => $"Duplicar «{PaletaElegida?.Nombre}»";
    public string TextoEliminarTema =>
        $"¿Eliminar el tema «{PaletaElegida?.Nombre}»? Si la tienda lo está usando, "
        + "vuelve a la paleta por omisión.";

    private static OpcionDiseno OpcionDeTema(TemaPropio t)
    {
        var claro = t.Claro();
        // Keys missing from the light colours fall back to fixed defaults, so the gallery tile
        // always has three colours.
        string V(string k, string d) => claro.TryGetValue(k, out var v) ? v : d;
        return new OpcionDiseno(t.Id, t.Nombre, "Tema propio · claro y oscuro",
            V("bg", "#ffffff"), V("text", "#111111"), V("accent", "#1f6fe0"))
        { EsPropia = true };
    }
    private void CargarTemasPropios(Dictionary<string, string> local)
    {
        TemasPropios.Clear();
        // With no stored value, an empty string is passed to DeJson.
        var json = local.TryGetValue("diseno.temas_propios", out var v) ? v : "";
        foreach (var t in TemaPropio.DeJson(json)) TemasPropios.Add(t);
        foreach (var t in TemasPropios) Paletas.Add(OpcionDeTema(t));
    }

    // Recarga los temas propios al final de la galería (vuelve a leer los
    // colores y el título) y deja elegida la paleta pedida o la que ya lo estaba.
    // Así la maqueta se entera.
    private void RefrescarPropiasEnGaleria(string? elegirId)
    {
        var id = elegirId ?? PaletaElegida?.Id;
        // Copy the own-theme entries with ToList before removing them, because removing from
        // Paletas while enumerating it directly would throw.
        foreach (var vieja in Paletas.Where(p => p.EsPropia).ToList()) Paletas.Remove(vieja);
        foreach (var t in TemasPropios) Paletas.Add(OpcionDeTema(t));
        // If the requested id no longer exists, fall back to the default palette and then to the
        // first entry. PaletaElegida stays null only when the gallery is empty.
        PaletaElegida = Paletas.FirstOrDefault(p => p.Id == id)
                        ?? Paletas.FirstOrDefault(p => p.Id == _paletaDefecto)
                        ?? Paletas.FirstOrDefault();
    }

    // Punto de partida al crear o duplicar: los colores del tema propio del
    // que se parte o los de la paleta.
    private TemaPropio TemaDesde(OpcionDiseno? p, string nombre)
    {
        // The new id is checked against every id in the gallery, built-in palettes included, so a
        // theme id never collides with a palette id.
        var nuevo = new TemaPropio { Id = TemasTienda.NuevoId(Paletas.Select(x => x.Id)), Nombre = nombre };
        var origen = p is { EsPropia: true }
            ? TemasPropios.FirstOrDefault(x => x.Id == p.Id) : null;
        // Order of sources: the own theme's light and dark colours, then the chosen or default
        // built-in palette, and only when neither is found, an empty set.
        if (origen != null) nuevo.Fijar(origen.Claro(), origen.Oscuro());
        else if (TemasTienda.Paleta(p?.Id ?? _paletaDefecto, _paletasTienda) is var d && d != null)
            nuevo.Fijar(d.Value.Item1, d.Value.Item2);
        else nuevo.Fijar(new Dictionary<string, string>());
        return nuevo;
    }

    private void AbrirEditorTema(TemaPropio t, bool nuevo)
    {
        TemaEditando = t; TemaEsNuevo = nuevo;
        EstadoTema = nuevo ? "Parte con los colores de la paleta elegida. Cambia los que quieras: la maqueta muestra cómo queda."
                           : "";
        EstadoTemaEsError = false;
        ModalTemaAbierto = true;
    }

    [RelayCommand]
    private void NuevoTema()
    {
        // Takes the first unused "Mi tema n". For example, with "Mi tema 1" and "Mi tema 2" taken,
        // the new name is "Mi tema 3".
        var n = 1;
        while (TemasPropios.Any(t => t.Nombre == $"Mi tema {n}")) n++;
        AbrirEditorTema(TemaDesde(PaletaElegida, $"Mi tema {n}"), nuevo: true);
    }

    [RelayCommand]
    private void DuplicarTema(OpcionDiseno? p)
    {
        p ??= PaletaElegida;
        if (p is null) return;
        var nombre = $"{p.Nombre} (copia)";
        var n = 2;
        while (TemasPropios.Any(t => t.Nombre == nombre)) nombre = $"{p.Nombre} (copia {n++})";
        AbrirEditorTema(TemaDesde(p, nombre), nuevo: true);
    }

    [RelayCommand]
    private void EditarTema(OpcionDiseno? p)
    {
        p ??= PaletaElegida;
        var origen = p is { EsPropia: true } ? TemasPropios.FirstOrDefault(x => x.Id == p.Id) : null;
        if (origen is null)
        {
            Aviso("Solo los temas propios se editan. Duplica esta paleta para crear uno a partir de ella.", true);
            return;
        }
        // The editor works on a copy, so closing the modal without saving leaves the stored theme
        // in TemasPropios unchanged.
        AbrirEditorTema(origen.Copia(), nuevo: false);
    }

    [RelayCommand]
    private void CerrarModalTema() => ModalTemaAbierto = false;

    [RelayCommand]
    private void CalcularOscuroTema()
    {
        if (TemaEditando is null) return;
        TemaEditando.CalcularOscuro();
        EstadoTema = "Modo oscuro calculado a partir de los colores claros. Puedes ajustar cualquiera a mano.";
        EstadoTemaEsError = false;
    }

    [RelayCommand]
    private void GuardarTema()
    {
        var t = TemaEditando;
        if (t is null) return;
        t.Nombre = (t.Nombre ?? "").Trim();
        if (t.Nombre.Length == 0) { EstadoTema = "Ponle un nombre al tema."; EstadoTemaEsError = true; return; }
        // Names must be unique, ignoring case, among the other own themes (same id excluded, so
        // renaming in place is allowed) and the built-in palettes.
        if (TemasPropios.Any(x => x.Id != t.Id && x.Nombre.Equals(t.Nombre, StringComparison.OrdinalIgnoreCase))
            || Paletas.Any(x => !x.EsPropia && x.Nombre.Equals(t.Nombre, StringComparison.OrdinalIgnoreCase)))
        { EstadoTema = "Ya hay una paleta o un tema con ese nombre."; EstadoTemaEsError = true; return; }
        // Cada código, claro y oscuro, debe ser un color real: si no, el tema
        // guarda un valor que en la vista previa y en la tienda no sirve.
        // Se revisa aquí, junto con el nombre.
        var malos = t.Colores
            .Where(c => TemasTienda.Hex(c.Claro) == null || TemasTienda.Hex(c.Oscuro) == null)
            .Select(c => c.Etiqueta).ToList();
        if (malos.Count > 0)
        { EstadoTema = $"Revisa estos colores (formato #rrggbb): {string.Join(", ", malos)}."; EstadoTemaEsError = true; return; }
        // FindIndex needs a List, so take a snapshot. Replacing at index i keeps an edited theme
        // in its position, and a new one goes at the end.
        var i = TemasPropios.ToList().FindIndex(x => x.Id == t.Id);
        if (i >= 0) TemasPropios[i] = t; else TemasPropios.Add(t);
        // The whole list of own themes is written as one JSON value on every save, not just the
        // theme that changed.
        var err = TiendaWeb.GuardarContenido(new Dictionary<string, string> { ["diseno.temas_propios"] = TemaPropio.AJson(TemasPropios) });
        if (err != null) { EstadoTema = err; EstadoTemaEsError = true; return; }
        ModalTemaAbierto = false;
        // Aparece ya en la galería (al final, donde van los temas propios) y queda elegido.
        RefrescarPropiasEnGaleria(t.Id);
        Aviso($"Tema «{t.Nombre}» guardado y elegido. Pulsa «Aplicar diseño» para que la tienda lo use.");
    }

    [RelayCommand]
    private void PedirEliminarTema()
    {
        // Deleting is offered only for own themes. Built-in palettes never reach the confirmation.
        if (!ElegidaEsPropia) return;
        ConfirmarTemaAbierto = true;
    }

    [RelayCommand]
    private void CancelarEliminarTema() => ConfirmarTemaAbierto = false;

    [RelayCommand]
    private void ConfirmarEliminarTema()
    {
        // The confirmation closes first, so it also closes when the chosen palette turns out not
        // to be an own theme.
        ConfirmarTemaAbierto = false;
        var p = PaletaElegida;
        var t = p is { EsPropia: true } ? TemasPropios.FirstOrDefault(x => x.Id == p.Id) : null;
        if (t is null) return;
        TemasPropios.Remove(t);
        // The remaining themes are saved together with, when needed, a cleared active palette, all
        // in one GuardarContenido call.
        var cambios = new Dictionary<string, string> { ["diseno.temas_propios"] = TemaPropio.AJson(TemasPropios) };
        // Si era el activo, la tienda vuelve a la paleta por omisión.
        if (TiendaWeb.Contenido().TryGetValue("diseno.paleta", out var act) && act == t.Id)
            cambios["diseno.paleta"] = "";
        var err = TiendaWeb.GuardarContenido(cambios);
        // The gallery is rebuilt and the default palette chosen even when saving returned an
        // error. The theme has already been removed from TemasPropios.
        RefrescarPropiasEnGaleria(_paletaDefecto);
        Aviso(err ?? $"Tema «{t.Nombre}» eliminado.", err != null);
    }

    // ---- Vista previa con el diseño vigente ----------------
    // El panel de vista previa pinta la tienda con los valores que hay en
    // pantalla. Así el negocio ve dónde aparece cada cosa antes de guardar.

    /// <summary>Pestañas con panel de vista previa (de la primera a la cuarta).</summary>
    public bool PestaniaConVistaPrevia { get { var i = Pestania; return i >= 0 && i <= 3; } }

    /// <summary>El panel está mostrado: la pestaña lo admite y no se ha ocultado.</summary>
    public bool MostrarPanelVistaPrevia => PestaniaConVistaPrevia && VistaPreviaAbierta;

    /// <summary>Botón de mostrarlo: la pestaña lo admite y está oculto.</summary>
    public bool MostrarBotonVistaPrevia => PestaniaConVistaPrevia && !VistaPreviaAbierta;

    private void AvisarPanel()
    {
        // The three flags derive from Pestania and VistaPreviaAbierta, so they must be raised
        // whenever either of those changes.
        OnPropertyChanged(nameof(PestaniaConVistaPrevia));
        OnPropertyChanged(nameof(MostrarPanelVistaPrevia));
        OnPropertyChanged(nameof(MostrarBotonVistaPrevia));
    }

    [RelayCommand]
    private void AlternarVistaPrevia() => VistaPreviaAbierta = !VistaPreviaAbierta;

    [RelayCommand]
    private void VistaPreviaClara() => VistaPreviaOscura = false;

    [RelayCommand]
    private void VistaPreviaEnOscuro() => VistaPreviaOscura = true;

    // Un cambio en cualquier valor del diseño o del contenido rehace la maqueta.
    // Elegir el tema claro u oscuro de la tienda cambia también el modo de la maqueta.
    private void ConectarVistaPrevia()
    {
        // Handlers are attached only once. Without this guard, each call would add another
        // subscription and one change would rebuild the mock-up several times.
        if (_conectada) return;
        _conectada = true;
        foreach (var c in TodosLosCampos())
            c.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(CampoWeb.Valor)) ActualizarVistaPrevia(); };
        var tema = Campo("diseno.tema");
        if (tema != null)
        {
            tema.PropertyChanged += (_, e) =>
            {
                // Only "light" and "dark" switch the preview mode. Any other value leaves the
                // current mode as it is.
                if (e.PropertyName == nameof(CampoWeb.Valor) && tema.Valor is "light" or "dark")
                    VistaPreviaOscura = tema.Valor == "dark";
            };
        }
    }

    // Texto vigente de un campo para la maqueta: lo escrito o, si va en blanco,
    // el texto por omisión del campo; si tampoco hay, un texto de ejemplo.
    private string TextoVigente(string clave)
    {
        var c = Campo(clave);
        string fuente = c == null
            ? "" : !string.IsNullOrWhiteSpace(c.Valor) ? c.Valor
            : c.Defecto;
        if (fuente.Length > 0) return fuente;
        // Placeholders appear only when the field is missing or both its value and its default are
        // empty. Unlisted keys give an empty string.
        return clave switch
        {
            "inicio.hero.eyebrow" => "Tienda en línea",
            "inicio.hero.titulo" => "El titular de tu portada",
            "inicio.hero.bajada" => "Una o dos líneas que cuentan qué vendes y por qué comprar aquí.",
            "inicio.hero.cta_principal" => "Ver catálogo",
            "inicio.hero.cta_secundario" => "Ofertas",
            "inicio.banner.eyebrow" => "Servicio técnico",
            "inicio.banner.titulo" => "La franja destacada de la portada",
            "inicio.banner.texto" => "Un bloque de color para invitar a conversar.",
            "inicio.banner.cta" => "Conversemos",
            _ => ""
        };
    }

    // Juego de colores con que se arma la maqueta: los del tema propio elegido
    // (claro u oscuro) o, si no, los de la paleta elegida, con una paleta de
    // reserva si esa no se encuentra.
    public Dictionary<string, string> ColoresPaletaElegida(bool oscuro)
    {
        var p = PaletaElegida;
        if (p is { EsPropia: true } && TemasPropios.FirstOrDefault(t => t.Id == p.Id) is { } prop)
            return TemasTienda.Completar(oscuro ? prop.Oscuro() : prop.Claro(), oscuro);
        // If the palette isn't found, "nordavan" is tried, and after that default, so Completar
        // gets the tuple's default value.
        var paleta = TemasTienda.Paleta(p?.Id ?? _paletaDefecto, _paletasTienda)
                     ?? TemasTienda.Paleta("nordavan") ?? default;
        return TemasTienda.Completar(oscuro ? paleta.Item2 : paleta.Item1, oscuro);
    }

    public void ActualizarVistaPrevia()
    {
        // Rebuilds are skipped while values load, so a burst of field changes doesn't redraw the
        // mock-up once per field.
        if (_cargando) return;
        var colores = ColoresPaletaElegida(VistaPreviaOscura);
        var vt = new VistaTema(colores);
        VistaPrevia = Armar(vt, VistaPreviaOscura);
        // Colores sugeridos: los de la paleta elegida, sin repetir.
        SugeridosPaleta = SugeridosDe(colores);
        // Muestra de cada fila de letra: el color de su grupo (o el de la
        // variable de tema que le corresponde) resuelto para el panel activo.
        foreach (var r in Roles)
        {
            r.MuestraFondo = vt.Bg;
            var grupo = GruposColor.FirstOrDefault(x => x.Roles.Contains(r.Clave));
            // An explicit group colour wins. Otherwise the role picks a theme variable: lead and
            // body use Muted, eyebrow Accent2, btn Accent, and everything else Text.
            r.MuestraColor = TemasTienda.Hex(grupo?.Color)
                ?? r.Clave switch { "lead" or "body" => vt.Muted, "eyebrow" => vt.Accent2, "btn" => vt.Accent, _ => vt.Text };
        }
        if (TemaEditando != null) ActualizarPreviasTema();
    }

    // Una maqueta con unos colores y un modo: el panel de vista previa y los
    // del tema en edición son la MISMA maqueta rellenada distinto.
    private VistaPreviaTienda Armar(VistaTema colores, bool oscuro)
    {
        // An empty or missing "diseno.radio" is drawn as "suave".
        return VistaPreviaTienda.Armar(
            colores, oscuro, Campo("diseno.radio")?.Valor is { Length: > 0 } radio ? radio : "suave",
            FuenteElegida, Roles, GruposColor, TextoVigente);
    }

    // Colores sugeridos de una paleta: los de texto, acento y fondos, en ese
    // orden y sin repetir.
    private static IReadOnlyList<string> SugeridosDe(IReadOnlyDictionary<string, string> c)
        => new[] { "text", "muted", "accent", "accent2", "accentDeep", "bg", "bg2", "surf", "nav", "cta", "footer" }
            .Select(k => c.TryGetValue(k, out var v) ? v : null).OfType<string>().Distinct().ToList();

    // Cambios en el tema en edición: los paneles de los dos modos se rehacen
    // solos con los colores que se van eligiendo.
    private void TemaEditandoCambio(object? s, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(TemaPropio.VistaClaro) or nameof(TemaPropio.VistaOscuro))
            ActualizarPreviasTema();
    }
    private void ActualizarPreviasTema()
    {
        var t = TemaEditando;
        if (t == null) return;
        PreviaTemaClaro = Armar(t.VistaClaro, false);
        PreviaTemaOscuro = Armar(t.VistaOscuro, true);
        // Both modes' colours, keeping only valid hex codes, without duplicates and capped at 18
        // suggestions.
        SugeridosTema = t.Colores.SelectMany(c => new[] { c.Claro, c.Oscuro })
            .Select(TemasTienda.Hex).Where(h => h != null).Select(h => h!)
            .Distinct().Take(18).ToList();
    }

    // ---- Vista previa en el navegador -----------------------------------

    /// <summary>Lo escrito en pantalla, listo para mostrarlo en el navegador.</summary>
    public Dictionary<string, string> ContenidoBorrador()
    {
        var c = new Dictionary<string, string>();
        foreach (var campo in TodosLosCampos())
            if (campo.Clave != "ajustes.estado")
                c[campo.Clave] = campo.ColumnaConfig.Length > 0
                    // Los campos HTML se pasan tal cual, sin recortar.
                    ? campo.Tipo == TipoCampoWeb.Html ? campo.Valor : campo.Valor.Trim()
                    : campo.ValorAGuardar();
        foreach (var l in TodasLasListas()) c[l.Clave] = l.ValorAGuardar();
        foreach (var (key, val) in ValoresDiseno()) c[key] = val;
        return c;
    }

    /// <summary>
    /// Abre el navegador con la tienda tal como queda SI se guarda lo escrito
    /// en pantalla: pasa el borrador al servidor, recibe una dirección de un
    /// solo uso que vence a las 2 horas, y la abre con el navegador del equipo.
    /// Si no se guarda, lo que ven los clientes sigue siendo lo de antes.
    /// </summary>
    [RelayCommand]
    private async Task VistaPreviaNavegador()
    {
        // Guards against a second click while a request is in progress. The finally block clears
        // the flag on every exit path.
        if (AbriendoNavegador) return;
        if (!NubeService.Conectada)
        {
            EstadoVistaPrevia = "Para verla en el navegador, este equipo tiene que estar conectado a la nube de la empresa.";
            EstadoVistaPreviaEsError = true;
            return;
        }
        AbriendoNavegador = true;
        EstadoVistaPrevia = "Preparando la vista previa…";
        EstadoVistaPreviaEsError = false;
        try
        {
            // The draft is read from the screen fields before Task.Run, and only the cloud call
            // runs off the UI thread.
            var borrador = ContenidoBorrador();
            var (url, err) = await Task.Run(() => NubeService.VistaPreviaTienda(borrador));
            // A missing url counts as failure even when no error text comes back, and then the
            // generic message is shown.
            if (err != null || url == null)
            {
                EstadoVistaPrevia = err ?? "No se pudo preparar la vista previa.";
                EstadoVistaPreviaEsError = true;
                return;
            }
            Plataforma.AbrirEnSistema(url);
            EstadoVistaPrevia = "Se abrió la tienda con tus cambios sin guardar. El enlace vence en 2 horas y los clientes no lo ven.";
        }
        finally { AbriendoNavegador = false; }
    }
}
